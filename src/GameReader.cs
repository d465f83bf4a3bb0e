using System;
using System.Collections.Generic;

namespace PriveVel
{
    /// <summary>Przycisk paska akcji odczytany z pamięci gry.</summary>
    public sealed class ActionButtonLive
    {
        public int Bar, Button;
        public int Kind;        // 1 czar, 2 przedmiot, 3 tekst
        public int SpellId, ItemId, UseCode;
        public string Text;

        public override string ToString()
        {
            return Bar + "." + Button + ":" + Kind + ":" + SpellId + ":" + ItemId + ":" + UseCode + ":" + Text;
        }
    }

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

        public static void LoadOverrides(string path) { throw new NotImplementedException(); }
    }

    /// <summary>Czyta pamięć klienta: postać, stworzenia, cel, ekwipunek i pasek akcji.</summary>
    public sealed class GameReader : IDisposable
    {
        public static GameReader Attach(int pid, out string error) { throw new NotImplementedException(); }
        public static void SwapTargetFields(string offsetsFile) { throw new NotImplementedException(); }

        public Snapshot Read() { throw new NotImplementedException(); }
        public List<ActionButtonLive> ReadActionBar() { throw new NotImplementedException(); }

        public void Dispose() { }
    }
}
