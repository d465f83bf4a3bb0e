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

    /// <summary>Czyta pamięć klienta: postać, stworzenia, cel, ekwipunek i pasek akcji.</summary>
    public sealed class GameReader : IDisposable
    {
        public static GameReader Attach(int pid, out string error) { throw new NotImplementedException(); }

        public Snapshot Read() { throw new NotImplementedException(); }
        public List<ActionButtonLive> ReadActionBar() { throw new NotImplementedException(); }

        public void Dispose() { }

        /// <summary>Swaps the attack and follow fields and toggles the ZamianaCelFollow=1 marker in the file.</summary>
        public static void SwapTargetFields(string offsetsFile)
        {
            int a = Offsets.StorageAttackId;
            Offsets.StorageAttackId = Offsets.StorageFollowId;
            Offsets.StorageFollowId = a;
            // Znacznik przełącza się: jest -> usuń, nie ma -> dopisz; ręczne linie zostają.
            List<string> lines = System.IO.File.Exists(offsetsFile) ? new List<string>(System.IO.File.ReadAllLines(offsetsFile)) : new List<string>();
            string name, value;
            int removed = lines.RemoveAll(l => Offsets.Split(l, out name, out value) && name + "=" + value == Offsets.SwapMarker);
            if (removed == 0) lines.Add(Offsets.SwapMarker);
            System.IO.File.WriteAllLines(offsetsFile, lines);
        }
    }
}
