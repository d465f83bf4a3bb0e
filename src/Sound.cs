using System;
using System.IO;
using System.Media;
using System.Reflection;
using System.Text;

namespace PriveVel
{
    /// <summary>Dźwięki alarmu, startu i stopu dołączone do programu.</summary>
    public static class Sound
    {
        private static readonly string[] Names = { "alarm.wav", "start.wav", "stop.wav" };
        private static readonly SoundPlayer[] _players = new SoundPlayer[3];

        public static void Beep() => Play(0);
        public static void Started() => Play(1);
        public static void Stopped() => Play(2);

        /// <summary>True when all three embedded sounds are valid PCM WAV data.</summary>
        public static bool SelfCheck()
        {
            foreach (var n in Names)
                if (!IsPcmWav(Load(n))) return false;
            return true;
        }

        private static void Play(int i)
        {
            try
            {
                // The player is kept, so its loaded data stays alive while it plays.
                if (_players[i] == null)
                {
                    var p = new SoundPlayer(new MemoryStream(Load(Names[i])));
                    p.Load();
                    _players[i] = p;
                }
                _players[i].Play();     // gra w tle, nie blokuje wywołującego
            }
            catch (Exception ex) { Logger.Error("dzwiek " + Names[i], ex); }
        }

        /// <summary>The embedded resource's bytes, or null when it is missing.</summary>
        private static byte[] Load(string name)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) return null;
                var m = new MemoryStream();
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        /// <summary>
        /// Checks the RIFF/WAVE header, a PCM fmt chunk (format 1, 1-2 channels, 8 or 16 bits)
        /// and a non-empty data chunk that fits in the data, in whole sample frames.
        /// </summary>
        internal static bool IsPcmWav(byte[] d)
        {
            if (d == null || d.Length < 12 || Tag(d, 0) != "RIFF" || Tag(d, 8) != "WAVE") return false;
            // Rozmiar RIFF musi zgadzać się z długością danych.
            if (BitConverter.ToUInt32(d, 4) + 8L != d.Length) return false;
            int align = 0;
            for (long pos = 12; pos + 8 <= d.Length;)
            {
                string id = Tag(d, (int)pos);
                long size = BitConverter.ToUInt32(d, (int)pos + 4);
                if (pos + 8 + size > d.Length) return false;
                if (id == "fmt ")
                {
                    if (size < 16) return false;
                    int format = BitConverter.ToUInt16(d, (int)pos + 8);
                    int channels = BitConverter.ToUInt16(d, (int)pos + 10);
                    int bits = BitConverter.ToUInt16(d, (int)pos + 22);
                    if (format != 1 || channels < 1 || channels > 2 || (bits != 8 && bits != 16)) return false;
                    align = channels * bits / 8;
                    if (BitConverter.ToUInt16(d, (int)pos + 20) != align) return false;
                }
                else if (id == "data")
                    return align > 0 && size > 0 && size % align == 0;   // fmt musi poprzedzać dane
                pos += 8 + size + (size & 1);   // fragmenty wyrównane do 2 bajtów
            }
            return false;
        }

        private static string Tag(byte[] d, int at) => Encoding.ASCII.GetString(d, at, 4);
    }
}
