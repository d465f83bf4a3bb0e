using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PriveVel
{
    /// <summary>
    /// Położenie pól w obiektach klienta (TCreatureStorage, TPlayerData). Wartości domyślne w kodzie,
    /// nadpisywane plikiem offsetów.
    /// </summary>
    public static class Offsets
    {
        public static int StorageAttackId = 0x24;
        public static int StorageFollowId = 0x28;
        public static int CreatureHp = 0xE4;
        public static int TargetObj = 0;        // 0 = TCreatureStorage, 1 = TPlayerData
        public static int TargetIsPtr = 0;      // 1 = pole trzyma adres stworzenia, nie id

        /// <summary>The offsets file in the program's data folder.</summary>
        public static string DefaultFile { get { return Path.Combine(Logger.Folder, "offsety.txt"); } }

        /// <summary>Znacznik starej automatycznej zamiany pól (1.3.1/1.3.2), pomijany przy wczytaniu.</summary>
        internal const string SwapMarker = "ZamianaCelFollow=1";
        /// <summary>Nagłówek pliku ze złej samokalibracji 1.3.2: taki plik jest pomijany w całości.</summary>
        internal const string OldCalibrationHeader = "# zapisane automatycznie przez PRIVEVEL (samokalibracja pola celu";
        /// <summary>Nagłówek pliku, który zapisuje obecna samokalibracja (wczytywany normalnie).</summary>
        internal const string CalibrationHeader = "# PRIVEVEL 1.3.3: pole celu z samokalibracji";

        /// <summary>
        /// Name=value lines, hex or decimal, # comments; bad lines are skipped. Any public static
        /// int field of this class can be set by its name. The swap marker and a whole file
        /// written by the old 1.3.2 calibration are ignored. A missing file changes nothing.
        /// </summary>
        public static void LoadOverrides(string path)
        {
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch (Exception) { return; }
            if (lines.Any(l => l.TrimStart().StartsWith(OldCalibrationHeader, StringComparison.Ordinal))) return;
            foreach (string line in lines)
            {
                string name, value;
                if (!Split(line, out name, out value) || name + "=" + value == SwapMarker) continue;
                FieldInfo f = typeof(Offsets).GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
                int v;
                if (f == null || f.FieldType != typeof(int) || f.IsLiteral || f.IsInitOnly) continue;
                bool hex = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
                if (hex ? int.TryParse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)
                        : int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                    f.SetValue(null, v);
            }
        }

        /// <summary>Splits a "Name=value # comment" line; false for comments, blanks and lines without '='.</summary>
        internal static bool Split(string line, out string name, out string value)
        {
            int hash = line.IndexOf('#');
            string s = (hash >= 0 ? line.Substring(0, hash) : line).Trim();
            int eq = s.IndexOf('=');
            name = eq > 0 ? s.Substring(0, eq).Trim() : "";
            value = eq > 0 ? s.Substring(eq + 1).Trim() : "";
            return name.Length > 0 && value.Length > 0;
        }
    }
}
