using System;
using System.IO;
using Xunit;

namespace PriveVel.Tests
{
    public class SoundTests
    {
        [Fact]
        public void EmbeddedSoundsArePcmWavAndDamagedDataIsRejected()
        {
            Assert.True(Sound.SelfCheck());

            byte[] wav;
            using (var s = typeof(Sound).Assembly.GetManifestResourceStream("start.wav"))
            using (var m = new MemoryStream()) { s.CopyTo(m); wav = m.ToArray(); }
            Assert.True(Sound.IsPcmWav(wav));

            // ucięte dane: rozmiar RIFF i fragmentu data nie zgadzają się z długością
            var cut = new byte[wav.Length - 10];
            Array.Copy(wav, cut, cut.Length);
            Assert.False(Sound.IsPcmWav(cut));
            // format 3 (float) to nie PCM
            var fl = (byte[])wav.Clone();
            fl[20] = 3;
            Assert.False(Sound.IsPcmWav(fl));
            Assert.False(Sound.IsPcmWav(null));
        }
    }
}
