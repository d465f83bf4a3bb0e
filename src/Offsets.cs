using System;
using System.IO;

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

        /// <summary>Name=value lines, hex or decimal, # comments; bad lines are skipped.</summary>
        public static void LoadOverrides(string path) { throw new NotImplementedException(); }
    }
}
