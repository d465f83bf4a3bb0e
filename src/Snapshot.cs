using System.Collections.Generic;
using System.Linq;

namespace PriveVel
{
    /// <summary>Jeden odczyt klienta: postać, stworzenia, cel i ekwipunek w danej chwili.</summary>
    public sealed class Snapshot
    {
        public bool Valid;
        public string Problem;
        public int Hp, MaxHp, Mana, MaxMana, Level, Soul, Capacity;
        public int Stamina;                 // w minutach
        public long Experience;
        public PlayerStates States;
        public uint PlayerId, AttackId, FollowId;
        public CreatureInfo Me;
        public List<CreatureInfo> Creatures = new List<CreatureInfo>();   // razem z samą postacią
        public bool InventoryKnown;
        public bool[] Slots = new bool[11];
        public int[] SlotItem = new int[11];     // 2 = szyja, 9 = pierścień, 10 = amunicja
        public byte[] StorageRaw, PlayerRaw;     // surowe obiekty do samokalibracji pola celu
        public string VocationName = "";

        public int HpPercent { get { return MaxHp > 0 ? Hp * 100 / MaxHp : 0; } }
        public int ManaPercent { get { return MaxMana > 0 ? Mana * 100 / MaxMana : 0; } }

        /// <summary>The creature whose id is AttackId, or null.</summary>
        public CreatureInfo Target { get { return AttackId == 0 ? null : Creatures.FirstOrDefault(c => c.Id == AttackId); } }

        /// <summary>
        /// Other creatures on the player's floor inside the visible game area (15×11 tiles, so up
        /// to 7 tiles left or right and 5 up or down).
        /// </summary>
        public IEnumerable<CreatureInfo> OnScreen()
        {
            if (Me == null) return Enumerable.Empty<CreatureInfo>();
            return Creatures.Where(c => c != null && c.Id != Me.Id && c.Z == Me.Z &&
                                        System.Math.Abs(c.X - Me.X) <= 7 && System.Math.Abs(c.Y - Me.Y) <= 5);
        }
    }
}
