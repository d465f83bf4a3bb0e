using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PriveVel.Tests
{
    /// <summary>Engine II: support and buffs, amulet and ring swaps, attack rotation, targeting.</summary>
    public class FightTests
    {
        private const uint Dragon = 0x50000001;

        private static Snapshot Inv(int hp, int neck, int ring, PlayerStates st = PlayerStates.Haste)
        {
            Snapshot s = Kit.Snap(hp, 100, st, 0);
            s.InventoryKnown = true;
            s.Slots[2] = neck != 0; s.SlotItem[2] = neck;
            s.Slots[9] = ring != 0; s.SlotItem[9] = ring;
            return s;
        }

        private static Profile Quiet()
        {
            Profile p = Kit.FakeProfile();
            foreach (HealRule h in p.Heal) h.Enabled = false;
            foreach (PotionRule u in p.Potions) u.Enabled = false;
            p.Support.Clear();
            return p;
        }

        [Fact]
        public void Support_ParalysisThenHaste_RingOnEmptySlotOnly_BuffNeedsMonsters()
        {
            List<string> r = Kit.Run(Kit.Snap(100, 100, PlayerStates.Paralyze, 0), 500);
            Assert.Equal(new[] { "F8", "F5" }, r.Take(2));
            Assert.Equal(r.Count(x => x == "F8" || x == "F5"), Kit.LastEngine.CountSupport);

            Profile p = Quiet();
            p.Support.Add(new SupportRule { Slot = "ring", Key = "F10", Trigger = "Brak pierścienia", Seconds = 2, NotInPz = false });
            Assert.Equal(new[] { "F10" }, Kit.Run(Inv(100, 0, 0), 300, p));
            Assert.Empty(Kit.Run(Inv(100, 0, 3051), 1000, p));                  // nie zdejmuje
            Snapshot unknown = Inv(100, 0, 0);
            unknown.InventoryKnown = false;
            Assert.Empty(Kit.Run(unknown, 1000, p));

            Profile b = Quiet();
            b.Attack.Clear();
            b.Targeting.Enabled = false;
            b.Buffs.Add(new SupportRule { Slot = "buff", Key = "F11", Trigger = "Co X sekund", Seconds = 10, MinMonsters = 2 });
            Assert.Empty(Kit.Run(Kit.Snap(100, 100, PlayerStates.Haste, 0, Kit.Mon(Dragon, "Dragon", 2, 0)), 500, b));
            Assert.Equal(new[] { "F11" }, Kit.Run(Kit.Snap(100, 100, PlayerStates.Haste, 0, Kit.Mon(Dragon, "Dragon", 2, 0),
                                                            Kit.Mon(Dragon + 1, "Dragon", -2, 1)), 500, b));
        }

        [Fact]
        public void ProtectionZone_HoldsNotInPzRules_AttacksAndTargeting_OthersGoOn()
        {
            Assert.Empty(Kit.Run(Kit.Snap(100, 100, PlayerStates.ProtectionZone, Dragon, Kit.Mon(Dragon, "Dragon", 1, 0)), 1000));
            Profile p = Quiet();
            p.Support.Add(new SupportRule { Slot = "ring", Key = "F10", Trigger = "Brak pierścienia", Seconds = 2, NotInPz = false });
            Assert.Equal(new[] { "F10" }, Kit.Run(Inv(100, 0, 0, PlayerStates.ProtectionZone | PlayerStates.Haste), 300, p));
        }

        [Fact]
        public void Support_ExanaPoxWaitsForTheHealingLock()
        {
            ClientHotkeys h = SelfTest.HotkeysWith(new[] { ("F6", "exura vita"), ("F8", "exana pox") });
            Profile p = SelfTest.FakeProfileBase();
            p.Heal.Add(new HealRule { Key = "F6", HpBelow = 60 });
            p.Support.Add(new SupportRule { Slot = "poison2", Key = "F8", Trigger = "Zatrucie", Seconds = 1 });
            List<(int, string)> c = SelfTest.Cooldown(h, p, i => Kit.Snap(i < 500 ? 50 : 100, 100, PlayerStates.Poison | PlayerStates.Haste, 0), 3000);
            Assert.Equal(new[] { (0, "F6"), (1000, "F8") }, c.Take(2));
        }

        [Fact]
        public void Swap_LowAndHighItem_NothingBetween_EquivalentIds_UnknownLeftAlone_TriesThenPause()
        {
            Profile p = Quiet();
            p.AmuletSwap = new SwapRule { Enabled = true, LowKey = "Shift+F1", LowBelow = 40, HighKey = "Shift+F2", HighAbove = 80 };
            Assert.Equal("Shift+F1", Kit.Run(Inv(30, 54511, 0), 300, p).FirstOrDefault());
            Assert.Empty(Kit.Run(Inv(30, 3081, 0), 2000, p));
            Assert.Equal("Shift+F2", Kit.Run(Inv(90, 3081, 0), 300, p).FirstOrDefault());
            Assert.Empty(Kit.Run(Inv(60, 3081, 0), 2000, p));
            Assert.Equal("Shift+F1", Kit.Run(Inv(30, 0, 0), 300, p).FirstOrDefault());   // pusty slot
            Assert.Equal(3, Kit.Run(Inv(30, 54511, 0), 20000, p).Count(x => x == "Shift+F1"));
            Assert.Equal(3, Kit.LastEngine.CountSupport);

            Profile q = Quiet();
            q.RingSwap = new SwapRule { Enabled = true, LowKey = "Shift+F3", LowBelow = 40, HighKey = "Shift+F4", HighAbove = 80 };
            Assert.Empty(Kit.Run(Inv(95, 0, 3088), 2000, q));                      // 3088 = 3051
            Assert.Equal("Shift+F3", Kit.Run(Inv(20, 0, 3088), 300, q).FirstOrDefault());
            Snapshot unknown = Inv(20, 0, 0);
            unknown.Slots[9] = true;
            Assert.Empty(Kit.Run(unknown, 1000, q));
            q.RunSwap = false;
            Assert.Empty(Kit.Run(Inv(20, 0, 3088), 1000, q));
        }

        [Fact]
        public void Attack_RotationByKnownCooldowns_OnePerGroupLock_RangeAndMonsterCount()
        {
            ClientHotkeys h = Kit.FakeHotkeys();
            foreach ((string key, int cd) in new[] { ("F9", 18000), ("F10", 6000), ("F11", 8000), ("F12", 4000) })
                h.ChatOff.First(x => x.Key == key).SuggestedCooldown = cd;
            Profile p = SelfTest.FakeProfileBase();
            p.Attack.Add(new AttackRule { Key = "F9", CooldownSec = 0, Range = 5, NeedTarget = true });
            foreach (string key in new[] { "F10", "F11", "F12" }) p.Attack.Add(new AttackRule { Key = key, CooldownSec = 0, Range = 2, NeedTarget = false });
            List<(int, string)> c = SelfTest.Cooldown(h, p, i => Kit.Snap(100, 100, PlayerStates.Haste, Dragon, Kit.Mon(Dragon, "Dragon", 1, 0)), 20000);
            Assert.Equal(new[] { "F9", "F10", "F11", "F12", "F10", "F12", "F11", "F10", "F12", "F9" }, c.Select(x => x.Item2));
            Assert.All(c, x => Assert.Equal(0, x.Item1 % 2000));

            // fala tylko przy 3 potworach obok
            Assert.DoesNotContain("F12", Kit.Run(Kit.Snap(100, 100, PlayerStates.Haste, Dragon, Kit.Mon(Dragon, "Dragon", 1, 0)), 4100));
            Assert.Equal("F12", Kit.Run(Kit.Snap(100, 100, PlayerStates.Haste, Dragon, Kit.Mon(Dragon, "Dragon", 1, 0),
                                                 Kit.Mon(Dragon + 1, "Dragon", 0, 1), Kit.Mon(Dragon + 2, "Dragon", -1, -1)), 4100).FirstOrDefault());
            // „+ Dodaj atak” (co 2 s) na exori max frigo (30 s): raz w 10 s
            Profile d = SelfTest.FakeProfileBase();
            d.ChatMode = "off";
            d.Attack.Add(new AttackRule { Key = "Ctrl+F1" });
            Assert.Single(SelfTest.Cooldown(Kit.LoadClientOptions(), d, i => Kit.Snap(100, 100, PlayerStates.Haste, Dragon, Kit.Mon(Dragon, "Dragon", 1, 0)), 10000));

            Profile off = Kit.FakeProfile();
            off.RunAttack = false;
            Assert.Empty(Kit.Run(Kit.Snap(100, 100, PlayerStates.Haste, Dragon, Kit.Mon(Dragon, "Dragon", 1, 0)), 1000, off));
        }

        [Fact]
        public void Attack_StrongSpellSkippedOnWeakTarget_TargetBeyondRange()
        {
            Profile p = Kit.FakeProfile();
            p.Attack.Clear();
            p.Targeting.Enabled = false;
            p.Attack.Add(new AttackRule { Key = "F10", CooldownSec = 2, MinTargetHp = 40 });
            p.Attack.Add(new AttackRule { Key = "F4", CooldownSec = 2 });
            CreatureInfo m = Kit.Mon(Dragon, "Dragon", 1, 0);
            m.HpPercent = 10;
            Assert.Equal("F4", Kit.Run(Kit.Snap(100, 100, PlayerStates.Haste, Dragon, m), 300, p).FirstOrDefault());
            m.HpPercent = 80;
            Assert.Equal("F10", Kit.Run(Kit.Snap(100, 100, PlayerStates.Haste, Dragon, m), 300, p).FirstOrDefault());
            m.X = 102;                                                            // poza zasięgiem 1
            Assert.Empty(Kit.Run(Kit.Snap(100, 100, PlayerStates.Haste, Dragon, m), 300, p));
        }

        [Fact]
        public void Attack_SpecialLockKeepsStrongHits8sApart_ExoriTeraBetween()
        {
            ClientHotkeys h = SelfTest.HotkeysWith(new[] { ("F8", "exori gran frigo"), ("F9", "exori gran tera"), ("F4", "exori tera") });
            Profile p = SelfTest.FakeProfileBase();
            foreach (string key in new[] { "F8", "F9", "F4" }) p.Attack.Add(new AttackRule { Key = key, CooldownSec = 0 });
            List<(int, string)> c = SelfTest.Cooldown(h, p, i => Kit.Snap(100, 100, PlayerStates.Haste, Dragon, Kit.Mon(Dragon, "Dragon", 1, 0)), 20000);
            List<int> strong = c.Where(x => x.Item2 != "F4").Select(x => x.Item1).ToList();
            Assert.Equal(new[] { 0, 8000, 16000 }, strong);
            Assert.Contains((2000, "F4"), c);
        }

        [Fact]
        public void Targeting_NoTarget_IgnoreList_PlayerTarget_FarTargetKept()
        {
            Assert.Equal("Space", Kit.Run(Kit.Snap(100, 100, PlayerStates.Haste, 0, Kit.Mon(Dragon, "Dragon", 3, 2)), 300).FirstOrDefault());
            Assert.Equal(1, Kit.LastEngine.CountTarget);
            Assert.Empty(Kit.Run(Kit.Snap(100, 100, PlayerStates.Haste, 0, Kit.Mon(Dragon, "Rat", 1, 1)), 1000));
            CreatureInfo player = new CreatureInfo { Id = 0x10000009, Name = "Gracz", X = 101, Y = 101, Z = 7, Kind = CreatureKind.Player, HpPercent = 100 };
            Assert.DoesNotContain("Space", Kit.Run(Kit.Snap(100, 100, PlayerStates.Haste, player.Id, Kit.Mon(Dragon, "Dragon", 1, 0), player), 300));

            Profile p = Kit.FakeProfile();
            p.Targeting.Range = 2;
            Assert.DoesNotContain("Space", Kit.Run(Kit.Snap(100, 100, PlayerStates.Haste, Dragon, Kit.Mon(Dragon, "Dragon", 5, 0),
                                                               Kit.Mon(Dragon + 1, "Dragon", 1, 0), Kit.Mon(Dragon + 2, "Dragon", 0, 1)), 3000, p));
            p.Targeting.Enabled = false;
            Assert.Empty(Kit.Run(Kit.Snap(100, 100, PlayerStates.Haste, 0, Kit.Mon(Dragon, "Dragon", 1, 1)), 300, p));
        }

        [Fact]
        public void Targeting_PriorityUnlessTargetIsWeak()
        {
            Profile p = Kit.FakeProfile();
            p.Targeting.Priority = "Orc, dragon lord";
            p.Targeting.KeepBelowPct = 30;
            foreach (AttackRule a in p.Attack) a.Enabled = false;
            CreatureInfo target = Kit.Mon(Dragon, "Dragon", 1, 0);
            target.HpPercent = 15;
            Assert.Empty(Kit.Run(Kit.Snap(100, 100, PlayerStates.Haste, Dragon, target, Kit.Mon(Dragon + 2, "Dragon Lord", 2, 0)), 1000, p));
            target.HpPercent = 90;
            Assert.Equal(new[] { "Space" }, Kit.Run(Kit.Snap(100, 100, PlayerStates.Haste, Dragon, target, Kit.Mon(Dragon + 2, "Dragon Lord", 2, 0)), 300, p));
            target.Name = "Dragon Lord";
            Assert.Empty(Kit.Run(Kit.Snap(100, 100, PlayerStates.Haste, Dragon, target, Kit.Mon(Dragon + 2, "Dragon Lord", 2, 0)), 1000, p));
        }

        [Fact]
        public void Targeting_PausesWhenTheTargetNeverTakes()
        {
            // cel nigdy się nie łapie: 6 prób, potem 30 s przerwy
            List<string> r = Kit.Run(Kit.Snap(100, 100, PlayerStates.Haste, 0, Kit.Mon(Dragon, "Dragon", 3, 2)), 30000);
            Assert.Equal(6, r.Count(x => x == "Space"));
            // priorytet, którego nie da się złapać: tak samo
            Profile p = Kit.FakeProfile();
            p.Targeting.Priority = "Dragon Lord";
            r = Kit.Run(Kit.Snap(100, 100, PlayerStates.Haste, Dragon, Kit.Mon(Dragon, "Dragon", 1, 0), Kit.Mon(Dragon + 2, "Dragon Lord", 3, 0)), 30000, p);
            Assert.Equal(6, r.Count(x => x == "Space"));
            // cel nigdy nie widać w pamięci: po 12 naciśnięciach długa przerwa
            r = Kit.Run(Kit.Snap(100, 100, PlayerStates.Haste, 0, Kit.Mon(Dragon, "Dragon", 1, 0)), 120000);
            Assert.Equal(12, r.Count(x => x == "Space"));
        }
    }
}
