using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PriveVel.Tests
{
    public class AlarmsTests
    {
        private DateTime _t = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        private BotEngine Engine(List<string> alarms)
        {
            BotEngine e = new BotEngine();
            e.Now = () => _t;
            e.Alarm += m => alarms.Add(m);
            return e;
        }

        private static Snapshot Low(CreatureInfo[] others)
        {
            Snapshot s = Kit.Snap(30, 10, PlayerStates.ProtectionZone, 0, others);
            s.Capacity = 50;
            s.Stamina = 780;
            return s;
        }

        private static Profile AllAlarms()
        {
            Profile p = Kit.FakeProfile();
            p.Alarms.LowMana = p.Alarms.LowCap = p.Alarms.LowStamina = p.Alarms.WatchPlayers = p.Alarms.WatchMonsters = true;
            p.Alarms.WatchPlayerNames = "Wrog, Inny";
            p.Alarms.WatchMonsterNames = "demodras";
            return p;
        }

        private static readonly CreatureInfo[] Watched =
        {
            new CreatureInfo { Id = 0x10000077, Name = "wrog", X = 102, Y = 100, Z = 7, Kind = CreatureKind.Player },
            new CreatureInfo { Id = 0x50000009, Name = "Demodras", X = 103, Y = 100, Z = 7, Kind = CreatureKind.Monster },
        };

        [Fact]
        public void EachAlarmOnce_ThenAgainOnlyAfterItCleared()
        {
            List<string> al = new List<string>();
            BotEngine e = Engine(al);
            Profile p = AllAlarms();
            for (int i = 0; i < 50; i++) { e.CheckAlarmsForTest(Low(Watched), p); _t = _t.AddMilliseconds(100); }
            Assert.Equal(6, al.Count);
            foreach (string w in new[] { "HP", "many", "capu", "stamina", "gracz z listy: wrog", "potwór z listy: Demodras" })
                Assert.Single(al, x => x.Contains(w));

            // Everything clears; a minute later only mana drops again and alarms once more.
            al.Clear();
            Snapshot fine = Kit.Snap(100, 100, PlayerStates.None, 0);
            fine.Capacity = 500; fine.Stamina = 2400;
            e.CheckAlarmsForTest(fine, p);
            _t = _t.AddMinutes(1);
            fine.Mana = 100;
            e.CheckAlarmsForTest(fine, p);
            e.CheckAlarmsForTest(fine, p);
            Assert.Single(al);
            Assert.Contains("many", al[0]);
        }

        [Fact]
        public void LowHpThreshold_IsTheLowestEnabledHeal()
        {
            List<string> al = new List<string>();
            BotEngine e = Engine(al);
            Profile p = Kit.FakeProfile();            // leczenie 70%, 40% i 90%
            e.CheckAlarmsForTest(Kit.Snap(45, 100, PlayerStates.None, 0), p);
            Assert.Empty(al);
            e.CheckAlarmsForTest(Kit.Snap(35, 100, PlayerStates.None, 0), p);
            Assert.Single(al, x => x.Contains("HP"));
        }

        [Fact]
        public void Mute_SilencesUntilItEnds()
        {
            List<string> al = new List<string>();
            BotEngine e = Engine(al);
            e.MutedUntil = _t.AddMinutes(5);
            Profile p = AllAlarms();
            e.CheckAlarmsForTest(Low(Watched), p);
            _t = _t.AddMinutes(4);
            e.CheckAlarmsForTest(Low(Watched), p);
            Assert.Empty(al);
            _t = _t.AddMinutes(2);
            e.CheckAlarmsForTest(Low(Watched), p);
            Assert.Equal(6, al.Count);
        }

        [Fact]
        public void Death_StopsOnceEvenMuted_ClientClosedStops()
        {
            List<string> al = new List<string>();
            BotEngine e = Engine(al);
            e.Enabled = true;
            e.MutedUntil = _t.AddMinutes(5);
            Snapshot dead = Kit.Snap(0, 50, PlayerStates.None, 0);
            e.CheckAlarmsForTest(dead, AllAlarms());
            e.CheckAlarmsForTest(dead, AllAlarms());
            Assert.False(e.Enabled);
            Assert.Single(al);
            Assert.Contains("zginęła", al[0]);

            // Alive again, then dead again: a new death alarm.
            e.CheckAlarmsForTest(Kit.Snap(100, 100, PlayerStates.None, 0), Kit.FakeProfile());
            e.CheckAlarmsForTest(dead, Kit.FakeProfile());
            Assert.Equal(2, al.Count(x => x.Contains("zginęła")));

            e.Enabled = true;
            e.ClientClosed(Kit.FakeProfile());
            Assert.False(e.Enabled);
            Assert.Contains("zamknięty", al.Last());
        }

        [Fact]
        public void OffsetsFile_LoadSwapAndCalibrationFiles()
        {
            int attack = Offsets.StorageAttackId, follow = Offsets.StorageFollowId, hp = Offsets.CreatureHp, obj = Offsets.TargetObj, ptr = Offsets.TargetIsPtr;
            string f = Path.Combine(Path.GetTempPath(), "privevel_off_" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                Offsets.LoadOverrides(f);             // brak pliku: nic
                File.WriteAllText(f, "CreatureHp=0xe8 # uwaga\nStorageFollowId=44\nCreatureHp=zle\nNieMaTakiego=1\n=5\nbez znaku\n# TargetObj=1\n");
                Offsets.LoadOverrides(f);
                Assert.Equal(0xE8, Offsets.CreatureHp);
                Assert.Equal(44, Offsets.StorageFollowId);
                Assert.Equal(0, Offsets.TargetObj);

                File.WriteAllText(f, "# reczne\nCreatureHp=0xE8\n");
                GameReader.SwapTargetFields(f);
                Assert.Equal(44, Offsets.StorageAttackId);
                Assert.Equal(attack, Offsets.StorageFollowId);
                Assert.Equal(new[] { "# reczne", "CreatureHp=0xE8", "ZamianaCelFollow=1" }, File.ReadAllLines(f));
                Offsets.StorageAttackId = attack;
                Offsets.LoadOverrides(f);             // znacznik pomijany
                Assert.Equal(attack, Offsets.StorageAttackId);
                GameReader.SwapTargetFields(f);
                Assert.Equal(new[] { "# reczne", "CreatureHp=0xE8" }, File.ReadAllLines(f));

                File.WriteAllText(f, "# zapisane automatycznie przez PRIVEVEL (samokalibracja pola celu 2026-11-04 11:30)\nTargetObj=1\nStorageAttackId=0x2C\nTargetIsPtr=1\n");
                Offsets.StorageAttackId = attack;
                Offsets.LoadOverrides(f);
                Assert.Equal(attack, Offsets.StorageAttackId);
                Assert.Equal(0, Offsets.TargetObj);

                File.WriteAllText(f, "# PRIVEVEL 1.3.3: pole celu z samokalibracji (2026-11-04 11:30)\nTargetObj=1\nStorageAttackId=0x58\nTargetIsPtr=1\n");
                Offsets.LoadOverrides(f);
                Assert.Equal(new[] { 1, 0x58, 1 }, new[] { Offsets.TargetObj, Offsets.StorageAttackId, Offsets.TargetIsPtr });
            }
            finally
            {
                Offsets.StorageAttackId = attack; Offsets.StorageFollowId = follow; Offsets.CreatureHp = hp;
                Offsets.TargetObj = obj; Offsets.TargetIsPtr = ptr;
                File.Delete(f);
            }
        }
    
        [Theory]
        [InlineData(0, 0x30, false, "TCreatureStorage+0x30 (ID)", true)]
        [InlineData(1, 0x58, true, "TPlayerData+0x58 (adres)", true)]
        [InlineData(0, 0x30, false, "TCreatureStorage+0x30 (ID)", false)]
        public void Calibration_FindsAdoptsAndSavesTheField(int obj, int offset, bool isPtr, string field, bool adopts)
        {
            int attack = Offsets.StorageAttackId, tobj = Offsets.TargetObj, ptr = Offsets.TargetIsPtr;
            string f = Path.Combine(Path.GetTempPath(), "privevel_cal_" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                File.WriteAllText(f, "CreatureHp=0xE8\n");
                CreatureInfo[] mons = { Kit.Mon(0x50000001, "Dragon", 1, 0), Kit.Mon(0x50000002, "Dragon", 0, 1), Kit.Mon(0x50000003, "Dragon", -1, 0) };
                for (int i = 0; i < 3; i++) mons[i].Address = 0x7000000UL + (ulong)i * 0x1000UL;
                int cur = -1, after = 0;
                BotEngine e = new BotEngine { OffsetsFile = f, CalibrationAdopts = adopts };
                List<string> log = new List<string>();
                e.Log += log.Add;
                e.Now = () => _t;
                // Attack Next moves the fake target to the next monster.
                e.SendKey = (c, k) =>
                {
                    if (k.Vk == System.Windows.Forms.Keys.Space) { cur = (cur + 1) % 3; if (e.CalibratedTargetField != null) after++; }
                    return true;
                };
                Profile p = Kit.FakeProfile();
                p.Heal.Clear(); p.Potions.Clear(); p.Support.Clear(); p.Attack.Clear();
                for (int ms = 0; ms < 30000; ms += 40)
                {
                    Snapshot s = Kit.Snap(100, 100, PlayerStates.Haste, 0, mons);
                    s.StorageRaw = new byte[512];
                    s.PlayerRaw = new byte[512];
                    if (cur >= 0)
                        (isPtr ? BitConverter.GetBytes(mons[cur].Address) : BitConverter.GetBytes(mons[cur].Id)).CopyTo(obj == 0 ? s.StorageRaw : s.PlayerRaw, offset);
                    // The engine sees the target only through the current Offsets.
                    byte[] read = Offsets.TargetObj == 0 ? s.StorageRaw : s.PlayerRaw;
                    ulong q = BitConverter.ToUInt64(read, Offsets.StorageAttackId);
                    s.AttackId = Offsets.TargetIsPtr == 1 ? mons.FirstOrDefault(m => m.Address == q)?.Id ?? 0 : (uint)q;
                    e.ActForTest(s, new ClientWindow { Hwnd = (IntPtr)1 }, Kit.FakeHotkeys(), p);
                    _t = _t.AddMilliseconds(40);
                }
                Assert.Equal(field, e.CalibratedTargetField);
                if (!adopts)
                {
                    // tak działa program: pole tylko w dzienniku, plik offsetów bez zmian
                    Assert.Contains(log, x => x.StartsWith("Samokalibracja: cel widać w polu " + field + " (nieprzyjęte)"));
                    Assert.Equal("CreatureHp=0xE8\n", File.ReadAllText(f));
                    Assert.Equal(new[] { tobj, attack, ptr }, new[] { Offsets.TargetObj, Offsets.StorageAttackId, Offsets.TargetIsPtr });
                    return;
                }
                Assert.True(after <= 1, after + " presses after calibration");
                Assert.True(e.TargetFieldConfirmed);
                Assert.Equal(new[] { obj, offset, isPtr ? 1 : 0 }, new[] { Offsets.TargetObj, Offsets.StorageAttackId, Offsets.TargetIsPtr });
                string text = File.ReadAllText(f);
                Assert.Contains("CreatureHp=0xE8", text);
                Assert.Contains("StorageAttackId=0x" + offset.ToString("X"), text);
                // The saved file loads back.
                Offsets.StorageAttackId = attack; Offsets.TargetObj = tobj; Offsets.TargetIsPtr = ptr;
                Offsets.LoadOverrides(f);
                Assert.Equal(new[] { obj, offset, isPtr ? 1 : 0 }, new[] { Offsets.TargetObj, Offsets.StorageAttackId, Offsets.TargetIsPtr });
            }
            finally
            {
                Offsets.StorageAttackId = attack; Offsets.TargetObj = tobj; Offsets.TargetIsPtr = ptr;
                File.Delete(f);
            }
        }
    }
}
