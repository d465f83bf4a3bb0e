using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PriveVel
{
    /// <summary>
    /// Położenie pól w obiektach klienta (TCreatureStorage, TPlayerData). Wartości domyślne w kodzie,
    /// nadpisywane plikiem offsetów. The defaults of the layout beyond the target fields are a plain
    /// placeholder layout, not read off a real client: set the real values in offsety.txt.
    /// </summary>
    public static class Offsets
    {
        public static int StorageAttackId = 0x24;
        public static int StorageFollowId = 0x28;
        public static int CreatureHp = 0xE4;
        public static int TargetObj = 0;        // 0 = TCreatureStorage, 1 = TPlayerData
        public static int TargetIsPtr = 0;      // 1 = pole trzyma adres stworzenia, nie id

        // Adresy względem początku modułu klienta: w każdym leży wskaźnik na obiekt gry.
        public static int StorageBase = 0x01C8E3A0;     // -> TCreatureStorage
        public static int PlayerBase = 0x01C8E3A8;      // -> TPlayerData
        public static int ActionBarBase = 0x01C8E3B0;   // -> TActionBar

        // TCreatureStorage: tablica wskaźników na stworzenia i jej długość.
        public static int StorageList = 0x10;
        public static int StorageCount = 0x18;

        // Stworzenie (TCreature): id, imię (tekst w miejscu, do 32 bajtów), pozycja, rodzaj
        // (0 gracz, 1 potwór, 2 NPC, 3 przywołaniec), HP w procentach (CreatureHp).
        public static int CreatureId = 0x08;
        public static int CreatureName = 0x10;
        public static int CreatureX = 0x30;
        public static int CreatureY = 0x34;
        public static int CreatureZ = 0x38;
        public static int CreatureType = 0x3C;

        // TPlayerData: statystyki, stany, profesja (tekst w miejscu) i ekwipunek
        // (id przedmiotów slotów 1–10 po 4 bajty: 2 szyja, 9 pierścień, 10 amunicja).
        public static int PlayerId = 0x10;
        public static int PlayerHp = 0x18;
        public static int PlayerMaxHp = 0x1C;
        public static int PlayerMana = 0x20;
        public static int PlayerMaxMana = 0x24;
        public static int PlayerExperience = 0x28;
        public static int PlayerLevel = 0x30;
        public static int PlayerSoul = 0x34;
        public static int PlayerCapacity = 0x38;
        public static int PlayerStamina = 0x3C;         // w minutach
        public static int PlayerFlags = 0x40;            // PlayerStates
        public static int PlayerVocation = 0x60;
        public static int PlayerInventory = 0x80;

        // TActionBar: tablica przycisków i ich liczba; przycisk to rekord stałej długości.
        public static int ActionBarList = 0x10;
        public static int ActionBarCount = 0x18;
        public static int ButtonSize = 0x60;
        public static int ButtonBar = 0x00;
        public static int ButtonIndex = 0x04;
        public static int ButtonKind = 0x08;            // 1 czar, 2 przedmiot, 3 tekst
        public static int ButtonSpellId = 0x0C;
        public static int ButtonItemId = 0x10;
        public static int ButtonUseCode = 0x14;
        public static int ButtonText = 0x18;            // tekst w miejscu, do 64 bajtów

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
                if (!Split(line, out name, out value) || IsSwapMarker(line)) continue;
                FieldInfo f = typeof(Offsets).GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
                int v;
                if (f == null || f.FieldType != typeof(int) || f.IsLiteral || f.IsInitOnly) continue;
                bool hex = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
                if (hex ? int.TryParse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)
                        : int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                    f.SetValue(null, v);
            }
        }

        /// <summary>Whether the line is the ZamianaCelFollow=1 marker.</summary>
        internal static bool IsSwapMarker(string line)
        {
            string name, value;
            return Split(line, out name, out value) && name + "=" + value == SwapMarker;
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
