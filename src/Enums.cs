using System;

namespace PriveVel
{
    /// <summary>Rodzaj stworzenia na liście klienta.</summary>
    public enum CreatureKind { Player, Monster, Npc, Summon }

    /// <summary>Flagi stanu postaci (ikony pod paskiem HP), tak jak trzyma je klient.</summary>
    [Flags]
    public enum PlayerStates : uint
    {
        None = 0,
        Poison = 1 << 0,
        Burn = 1 << 1,
        Energy = 1 << 2,
        Drunk = 1 << 3,
        ManaShield = 1 << 4,
        Paralyze = 1 << 5,
        Haste = 1 << 6,
        InBattle = 1 << 7,
        Bleeding = 1 << 15,
        Cursed = 1 << 11,
        PartyBuff = 1 << 12,
        PzBlock = 1 << 13,
        ProtectionZone = 1 << 14,
        NewManaShield = 1 << 24,
    }

    /// <summary>Co robi skrót klienta — od tego zależy grupa i kolejność na listach klawiszy.</summary>
    public enum ActionKind { HealSpell, AttackSpell, SupportSpell, Potion, Equip, Text, ClientAction, Movement }
}
