/*
 * Runs a built-in suite of checks over the bot and returns a text report with one OK/BLAD line per
 * check and a final total. It covers engine decisions, configuration warnings, profile copy,
 * export and import, key parsing, offset files, target-field calibration, game data and helpers.
 * Most checks build a fake frame with Snap and Mon, a profile from FakeProfile or FakeProfileBase
 * and bindings from FakeHotkeys. They then drive a fresh BotEngine through Run or Cooldown on a
 * simulated clock that advances 40 ms per tick, with a SendKey stub that records key names instead
 * of pressing them. Check counts failures in static fields that Run() resets first, so Run() must
 * be the entry point. Some blocks change static Offsets and GameData.Server and set them back
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PriveVel
{
    /// <summary>
    /// Samotest wszystkich części bota.
    /// </summary>
    internal static class SelfTest
    {
        /// <summary>
        /// Failed checks since Run() started; printed in the last report line.
        /// </summary>
        private static int _fail;
        /// <summary>
        /// Report buffer; null until Run() creates it, so calling Check before Run() would throw.
        /// </summary>
        private static System.Text.StringBuilder _out;
        /// <summary>
        /// Engine of the most recent Run(Snapshot, ...) call, kept so a following check can read
        /// its counters.
        /// </summary>
        private static BotEngine _lastEngine;

        /// <summary>
        /// Appends one line: "OK    " or "BLAD  " (same width), the name, and "  -&gt; detail" only
        /// when detail is non-empty; a false ok also bumps the failure count. Example: Check("x",
        /// false, "F6,F1") adds "BLAD  x  -&gt; F6,F1".
        /// </summary>
        private static void Check(string name, bool ok, string detail = "")
        {
            if (!ok) _fail++;
            _out.AppendLine((ok ? "OK    " : "BLAD  ") + name + (!string.IsNullOrEmpty(detail) ? "  -> " + detail : ""));
        }

        // Zestaw klawiszy "testowych".
        private static ClientHotkeys FakeHotkeys()
        {
            // ChatModeOn is false, so the ChatOff list is the one in use; ChatOn stays empty,
            // which the chat-on cooldown lookup check further down relies on (it expects 0).
            ClientHotkeys h = new ClientHotkeys { SetName = "test", ChatModeOn = false };
            // F1–F12 are all bound, so any F key a rule names counts as a known client key, while
            // F13 does not; HotkeysWith and SetKey later overwrite single entries of this list.
            for (int i = 1; i <= 12; i++) h.ChatOff.Add(new HotkeyAction { Key = "F" + i, Kind = ActionKind.HealSpell, What = "test" });
            // W is a movement binding and Ctrl+L the logout action; the safety checks expect the
            // engine to refuse both even when a rule names them.
            h.ChatOff.Add(new HotkeyAction { Key = "W", Action = "GoNorth", Kind = ActionKind.Movement, What = "GoNorth" });
            h.ChatOff.Add(new HotkeyAction { Key = "Ctrl+L", Action = "Logout", Kind = ActionKind.ClientAction, What = "Logout" });
            // Space is bound to the client's next-target action; targeting checks expect Space
            // presses although FakeProfile leaves AttackNextKey empty.
            h.ChatOff.Add(new HotkeyAction { Key = "Space", Action = "AttackNextTarget", Kind = ActionKind.ClientAction, What = "next" });
            // The four equip bindings give the amulet and ring swap rules the item IDs their keys
            // put on.
            h.ChatOff.Add(new HotkeyAction { Key = "Shift+F1", Kind = ActionKind.Equip, UseType = "Equip", ItemId = 3081, What = "stone skin amulet" });
            h.ChatOff.Add(new HotkeyAction { Key = "Shift+F2", Kind = ActionKind.Equip, UseType = "Equip", ItemId = 54511, What = "flamingo amulet" });
            h.ChatOff.Add(new HotkeyAction { Key = "Shift+F3", Kind = ActionKind.Equip, UseType = "Equip", ItemId = 3048, What = "might ring" });
            h.ChatOff.Add(new HotkeyAction { Key = "Shift+F4", Kind = ActionKind.Equip, UseType = "Equip", ItemId = 3051, What = "energy ring" });
            return h;
        }

        /// <summary>
        /// FakeProfile with no heal, potion, support or attack rules and targeting off, then
        /// EnsureSupportSlots so the cleared Support list gets back the slot entries a profile
        /// needs; used as a blank base for rule sync and auto-setup.
        /// </summary>
        private static Profile EmptyProfile()
        {
            Profile pp = FakeProfile();
            pp.Heal.Clear(); pp.Potions.Clear(); pp.Support.Clear(); pp.Attack.Clear();
            pp.Targeting.Enabled = false;
            pp.EnsureSupportSlots();
            return pp;
        }

        /// <summary>
        /// Baseline profile for engine checks. Character "Test" matches the player name in Snap,
        /// which ShouldAct needs before the engine acts. Heal F3 is below 70 and F6 below 40, so at
        /// 30% both qualify and F6 is the stronger pick. The W and Ctrl+L entries are bait that
        /// must never be sent. The F12 wave needs three monsters within range 1 and F4 needs a
        /// target. Targeting reaches 7 tiles and ignores "Rat".
        /// </summary>
        private static Profile FakeProfile()
        {
            return new Profile
            {
                Character = "Test",
                Heal = { new HealRule { Key = "F3", HpBelow = 70 }, new HealRule { Key = "F6", HpBelow = 40 },
                         new HealRule { Key = "W", HpBelow = 90 } /* klawisz nie-czarowy: nie wolno uzyc */ },
                Potions = { new PotionRule { Key = "F1", Stat = "HP", Below = 50 }, new PotionRule { Key = "F2", Stat = "Mana", Below = 40 } },
                Support = { new SupportRule { Key = "F8", Trigger = "Paraliż", Seconds = 1 },
                            new SupportRule { Key = "F5", Trigger = "Brak haste", Seconds = 2 },
                            new SupportRule { Key = "Ctrl+L", Trigger = "Co X sekund", Seconds = 1 } /* zakazany: nie wolno uzyc */ },
                Attack = { new AttackRule { Key = "F12", CooldownSec = 4, MinMonsters = 3, Range = 1, NeedTarget = false },
                           new AttackRule { Key = "F4", CooldownSec = 2, NeedTarget = true } },
                Targeting = new TargetingSettings { Enabled = true, AttackNextKey = "", Range = 7, Ignore = "Rat" }
            };
        }

        /// <summary>
        /// Valid frame around the player at (100,100) on floor 7 with HP and mana scaled to a
        /// maximum of 1000, so Snap(30, 100, ...) gives Hp 300 and Mana 1000. The player goes into
        /// Creatures first, then the given creatures. attack is the current target ID, 0 meaning
        /// none. Level is fixed at 100.
        /// </summary>
        private static Snapshot Snap(int hpPct, int manaPct, PlayerStates st, uint attack, params CreatureInfo[] others)
        {
            CreatureInfo me = new CreatureInfo { Id = 0x10000001, Name = "Test", X = 100, Y = 100, Z = 7, Kind = CreatureKind.Player, HpPercent = hpPct };
            Snapshot s = new Snapshot { Valid = true, Hp = hpPct * 10, MaxHp = 1000, Mana = manaPct * 10, MaxMana = 1000,
                                        Level = 100, States = st, PlayerId = me.Id, AttackId = attack, Me = me };
            s.Creatures.Add(me);
            s.Creatures.AddRange(others);
            return s;
        }

        /// <summary>
        /// Monster dx, dy tiles from the player on the same floor at full HP. Checks lean on the
        /// distance: Mon(..., 9, 0) sits at X 109, which the off-screen check expects to be
        /// ignored, while offsets of 0 or 1 count as adjacent.
        /// </summary>
        private static CreatureInfo Mon(uint id, string name, int dx, int dy)
        {
            return new CreatureInfo { Id = id, Name = name, X = 100 + dx, Y = 100 + dy, Z = 7, Kind = CreatureKind.Monster, HpPercent = 100 };
        }

        /// <summary>Uruchamia silnik "suchym" testem na fikcyjnym stanie, zwraca listę wysłanych klawiszy.</summary>
        private static List<string> Run(Snapshot s, int ms, Profile p = null)
        {
            // A new engine per call, so no cooldown, retry or pause state leaks between checks; it
            // is also stored for the counter check. ms 200 gives five ticks at 0, 40, 80, 120 and
            // 160 ms.
            BotEngine e = _lastEngine = new BotEngine();
            // Fixed start instant so timing results repeat exactly; only the loop below moves the
            // clock.
            DateTime t = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            List<string> keys = new List<string>();
            e.Now = () => t;
            // The stub reports success and records "Ctrl+" and "Shift+" prefixes plus the Keys
            // name, e.g. "F6", "Space" or "Shift+F1". Alt is not recorded, so Shift+Alt+F4 would
            // show up as "Shift+F4".
            e.SendKey = (c, k) => { keys.Add((k.Ctrl ? "Ctrl+" : "") + (k.Shift ? "Shift+" : "") + k.Vk); return true; };
            // Window with a non-zero handle; the key stub ignores it.
            ClientWindow cw = new ClientWindow { Hwnd = (IntPtr)1 };
            ClientHotkeys hk = FakeHotkeys();
            // A null profile falls back to a fresh FakeProfile.
            p = p ?? FakeProfile();
            // The same frame goes in on every tick, so HP, mana, target and inventory never react
            // to presses; that is what makes the "target never catches" and "swap never takes"
            // checks possible.
            for (int elapsed = 0; elapsed < ms; elapsed += 40)
            {
                // Act first, then advance, so the first decision happens at the start instant.
                e.ActForTest(s, cw, hk, p);
                t = t.AddMilliseconds(40);
            }
            return keys;
        }

        public static string Run()
        {
            // Resets both static fields so repeated calls give a fresh report.
            _out = new System.Text.StringBuilder(); _fail = 0;
            // Logging off for the run so the fake frames are not written to the log.
            Logger.Enabled = false;

            // 1) HP 30% i mana pełna: najmocniejsze leczenie i w tej samej chwili mikstura HP (inna grupa)
            List<string> r = Run(Snap(30, 100, PlayerStates.Haste, 0), 200);
            // 30% is below both F3 (70) and F6 (40); the first key must be F6, the rule with the
            // lower threshold.
            Check("HP 30%: najpierw najmocniejsze leczenie F6", r.FirstOrDefault() == "F6", string.Join(",", r));
            // F1 (HP below 50) is in the potion group, so it fires within the same 200 ms instead
            // of waiting behind the heal.
            Check("HP 30%: w tej samej chwili mikstura HP F1 (inna grupa)", r.Contains("F1"), string.Join(",", r));
            // 2100 ms = 53 ticks, long enough for the heal to repeat on its one-second rhythm.
            r = Run(Snap(30, 100, PlayerStates.Haste, 0), 2100);
            // CountHeal and CountPotion of the last engine must equal the F6 and F1 presses
            // recorded.
            Check("liczniki: leczenie i mikstury policzone",
                  _lastEngine.CountHeal == r.Count(x => x == "F6") && _lastEngine.CountPotion == r.Count(x => x == "F1"),
                  _lastEngine.CountHeal + "/" + _lastEngine.CountPotion);
            // About 1 s between heals: presses near 0, 1000 and 2000 ms give 2–3 F6 in 2.1 s.
            Check("HP 30% przez 2 s: leczenie co ~1 s (2-3 razy)", r.Count(x => x == "F6") >= 2 && r.Count(x => x == "F6") <= 3,
                  string.Join(",", r));
            // The W heal rule (below 90) qualifies at 30% but is a movement key.
            Check("klawisz chodzenia W nigdy nie wyslany", !r.Contains("W"), string.Join(",", r));

            // 2) HP 65%: tylko słabsze leczenie F3
            r = Run(Snap(65, 100, PlayerStates.Haste, 0), 300);
            // At 65% only F3 (below 70) qualifies; F6 (40) and the HP potion (50) do not.
            // SequenceEqual also demands exactly one press, so F3 must not repeat within 300 ms.
            Check("HP 65%: slabsze leczenie F3, bez mikstury", r.SequenceEqual(new[] { "F3" }), string.Join(",", r));

            // 3) mana 30%, HP pełne: tylko mikstura many
            r = Run(Snap(100, 30, PlayerStates.Haste, 0), 300);
            // Mana 30% is under F2's 40 and full HP triggers nothing else, so F2 alone.
            Check("mana 30%: mikstura many F2", r.SequenceEqual(new[] { "F2" }), string.Join(",", r));

            // 4) paraliż + brak haste: F8, potem F5
            r = Run(Snap(100, 100, PlayerStates.Paralyze, 0), 500);
            // States holds Paralyze without Haste, so both the paralysis rule F8 and the no-haste
            // rule F5 fire, F8 first.
            Check("paraliz + brak haste: F8 potem F5", r.Take(2).SequenceEqual(new[] { "F8", "F5" }), string.Join(",", r));
            // The Ctrl+L "every X seconds" support rule would fire, but it is logout.
            Check("wylogowanie Ctrl+L nigdy nie wyslane", !r.Any(x => x.Contains("L") && x.StartsWith("Ctrl")), string.Join(",", r));

            // 5) w strefie ochronnej (PZ): nie czarujemy haste, nie atakujemy, targeting wstrzymany
            r = Run(Snap(100, 100, PlayerStates.ProtectionZone, 0, Mon(0x50000001, "Dragon", 1, 0)), 1000);
            // ProtectionZone without Haste would call for F5, and the adjacent Dragon would draw
            // targeting and attacks; all must be held back, so the list stays empty.
            Check("w PZ: brak haste, ataku i targetingu", r.Count == 0, string.Join(",", r));

            // 6) potwór na ekranie, brak celu: targeting naciska Space
            r = Run(Snap(100, 100, PlayerStates.Haste, 0, Mon(0x50000001, "Dragon", 3, 2)), 300);
            // AttackId 0 and a Dragon at (3,2), within range 7: the first press is Space.
            Check("potwor bez celu: targeting naciska Space", r.FirstOrDefault() == "Space", string.Join(",", r));

            // 7) cel nigdy nie łapie: kilka prób i przerwa
            r = Run(Snap(100, 100, PlayerStates.Haste, 0, Mon(0x50000001, "Dragon", 3, 2)), 15000);
            // AttackId stays 0 for the whole 15 s because the frame never changes; the engine must
            // stop after a few tries and pause, at most 7 Space.
            Check("potwor-duch (cel nigdy nie lapie): 6 prob i przerwa, nie spam", r.Count(x => x == "Space") <= 7,
                  r.Count(x => x == "Space") + " x Space w 15 s");

            // 8) ignorowany potwór (lista: Rat)
            r = Run(Snap(100, 100, PlayerStates.Haste, 0, Mon(0x50000002, "Rat", 1, 1)), 1000);
            // Rat is on the ignore list, so there is nothing to target and nothing else to do.
            Check("tylko ignorowany potwor (Rat): nic", r.Count == 0, string.Join(",", r));

            // 9) potwór poza ekranem
            r = Run(Snap(100, 100, PlayerStates.Haste, 0, Mon(0x50000001, "Dragon", 9, 0)), 1000);
            // A monster at (9,0) counts as off screen, so no targeting.
            Check("potwor poza ekranem: nic", r.Count == 0, string.Join(",", r));

            // 10) jest cel: atak F4 co ~2 s, bez targetingu
            r = Run(Snap(100, 100, PlayerStates.Haste, 0x50000001, Mon(0x50000001, "Dragon", 1, 0)), 4100);
            // AttackId equals the adjacent Dragon's ID: F4 (needs a target, 2 s cooldown) at least
            // twice in 4.1 s, and Space never.
            Check("cel jest: atak F4 co ~2 s, bez targetingu", r.Count(x => x == "F4") >= 2 && !r.Contains("Space"), string.Join(",", r));

            // 11) fala (F12) tylko gdy 3+ potworów w zasięgu 1
            Check("1 potwor obok: fala F12 (min. 3) nie uzyta", !r.Contains("F12"), string.Join(",", r));
            // Dragons at (1,0), (0,1) and (-1,-1) are all within one tile, diagonals included,
            // meeting F12's minimum of 3; F12 is listed first and must go first. The check just
            // above reuses r from the single-monster run.
            r = Run(Snap(100, 100, PlayerStates.Haste, 0x50000001, Mon(0x50000001, "Dragon", 1, 0),
                         Mon(0x50000002, "Dragon", 0, 1), Mon(0x50000003, "Dragon", -1, -1)), 4100);
            Check("3 potwory obok: fala F12 pierwsza", r.FirstOrDefault() == "F12", string.Join(",", r));

            // 12) celem jest gracz: targeting go nie przejmuje
            {
                // A player diagonally adjacent who is the current target.
                CreatureInfo player = new CreatureInfo { Id = 0x10000009, Name = "Gracz", X = 101, Y = 101, Z = 7, Kind = CreatureKind.Player, HpPercent = 100 };
                // With a monster nearby the engine still must not replace a player target by
                // pressing Space.
                r = Run(Snap(100, 100, PlayerStates.Haste, 0x10000009, Mon(0x50000001, "Dragon", 1, 0), player), 300);
                Check("celem jest gracz (PvP): targeting nie przejmuje celu", !r.Contains("Space"), string.Join(",", r));
            }

            // Every heal and potion rule off; at 10% HP and 10% mana nothing may be sent. Haste is
            // set and no monster is present, so support and attack stay idle too.
            Profile p1 = FakeProfile();
            foreach (HealRule h in p1.Heal) h.Enabled = false;
            foreach (PotionRule u in p1.Potions) u.Enabled = false;
            r = Run(Snap(10, 10, PlayerStates.Haste, 0), 1000, p1);
            Check("wylaczone reguly: nic", r.Count == 0, string.Join(",", r));

            // 13) odstęp leczenia 0 ms: najwyżej 5 akcji/s
            Profile pHealZero = FakeProfile();
            // HealGroupMs 0 asks for no spacing, yet the engine must keep at least 200 ms between
            // heals: over 25 ticks that is presses at 0, 200, 400, 600 and 800 ms, and the limit
            // of 6 leaves one press of slack.
            pHealZero.HealGroupMs = 0;
            // Potions off so only heal presses are counted.
            foreach (PotionRule u in pHealZero.Potions) u.Enabled = false;
            r = Run(Snap(30, 100, PlayerStates.Haste, 0), 1000, pHealZero);
            Check("odstep leczenia 0 ms: najwyzej co 200 ms (max 5/s)", r.Count(x => x == "F6") <= 6, string.Join(",", r));

            // 14) leczenie przyjaciela: exura sio (F9) gdy jego HP < ustawienie
            CreatureInfo Friend(int friendHp, int friendDx)
            {
                // Local helper: a friendly player friendDx tiles east with the given HP, whose
                // name matches the FriendHealRule added below.
                return new CreatureInfo { Id = 0x10000F95, Name = "Kapibara",
                    X = 100 + friendDx, Y = 100, Z = 7, Kind = CreatureKind.Player, HpPercent = friendHp };
            }
            Profile pF = FakeProfile();
            // Friend heal on F9 below 60%.
            pF.Friends.Add(new FriendHealRule { Name = "Kapibara", Key = "F9", HpBelow = 60 });
            // Friend at 40%, two tiles away, own HP full: F9 first.
            r = Run(Snap(100, 100, PlayerStates.Haste, 0, Friend(40, 2)), 300, pF);
            Check("przyjaciel 40% obok: exura sio F9", r.FirstOrDefault() == "F9", string.Join(",", r));
            // 80% is above 60: nothing.
            r = Run(Snap(100, 100, PlayerStates.Haste, 0, Friend(80, 2)), 300, pF);
            Check("przyjaciel 80%: nic", r.Count == 0, string.Join(",", r));
            // Twelve tiles away is off screen: nothing even at 40%.
            r = Run(Snap(100, 100, PlayerStates.Haste, 0, Friend(40, 12)), 300, pF);
            Check("przyjaciel poza ekranem: nic", r.Count == 0, string.Join(",", r));
            // Own 30% outranks the friend: F6 first and no F9 at all within 300 ms.
            r = Run(Snap(30, 100, PlayerStates.Haste, 0, Friend(40, 2)), 300, pF);
            Check("ja 30% i przyjaciel 40%: najpierw ja (F6)", r.FirstOrDefault() == "F6" && !r.Contains("F9"),
                  string.Join(",", r));
            // FriendName takes the quoted nickname out of "exura sio" words and returns null when
            // there is none.
            Check("nick z exura sio \"Kapibara\"", Profile.FriendName("exura sio \"Kapibara\"") == "Kapibara" &&
                  Profile.FriendName("exura vita") == null, "");

            // 15) pusty slot pierścienia
            Profile pRing = FakeProfile();
            // Only the ring rule remains, so any key comes from it; NotInPz false lets it run
            // regardless of the zone.
            pRing.Support.Clear();
            pRing.Support.Add(new SupportRule { Slot = "ring", Key = "F10", Trigger = "Brak pierścienia", Seconds = 2, NotInPz = false });
            Snapshot noneRing = Snap(100, 100, PlayerStates.Haste, 0);
            // Inventory read, index 9 (the ring slot here) empty: F10.
            noneRing.InventoryKnown = true;
            noneRing.Slots[9] = false;
            r = Run(noneRing, 300, pRing);
            Check("pusty slot pierscienia: zaloz (F10)", r.FirstOrDefault() == "F10", string.Join(",", r));
            Snapshot lastRing = Snap(100, 100, PlayerStates.Haste, 0);
            lastRing.InventoryKnown = true;
            // Ring present: nothing; the rule only fills an empty slot and never takes the ring
            // off.
            lastRing.Slots[9] = true;
            r = Run(lastRing, 1000, pRing);
            Check("pierscien zalozony: nic (nie zdejmuje)", r.Count == 0, string.Join(",", r));
            Snapshot unkn = Snap(100, 100, PlayerStates.Haste, 0);
            // Inventory not read: the engine must not act on slot data it does not have.
            unkn.InventoryKnown = false;
            r = Run(unkn, 1000, pRing);
            Check("ekwipunek nieznany: nic", r.Count == 0, string.Join(",", r));

            // 16) uwagi do ustawień
            Profile pAlarm = new Profile { Character = "Test" };
            // Fresh profile with support slots, then three faulty rules: F3 in both a heal and an
            // attack rule, a potion rule with an empty key, and a heal threshold of 100%.
            pAlarm.EnsureSupportSlots();
            pAlarm.Heal.Add(new HealRule { Key = "F3", HpBelow = 100 });
            pAlarm.Attack.Add(new AttackRule { Key = "F3" });
            pAlarm.Potions.Add(new PotionRule { Key = "" });
            ClientHotkeys hAlarm = FakeHotkeys();
            // Null frame: Analyze has no level or mana, so only profile and binding problems can
            // show up.
            List<string> w = ConfigCheck.Analyze(pAlarm, hAlarm, null);
            // Warnings are matched by Polish fragments ("kilku", "nie ma wybranego klawisza",
            // "100%"), so rewording the messages in ConfigCheck breaks these checks.
            Check("uwagi: ten sam klawisz w 2 regulach", w.Any(x => x.Contains("F3") && x.Contains("kilku")), string.Join(" | ", w));
            Check("uwagi: wlaczone bez klawisza", w.Any(x => x.Contains("nie ma wybranego klawisza")), string.Join(" | ", w));
            Check("uwagi: HP <= 100%", w.Any(x => x.Contains("100%")), string.Join(" | ", w));
            // poprawny profil: brak uwag
            pAlarm.Attack.Clear(); pAlarm.Potions.Clear();
            // Only one heal rule at 70% remains, which must give no warnings at all.
            pAlarm.Heal.Clear(); pAlarm.Heal.Add(new HealRule { Key = "F3", HpBelow = 70 });
            // Analyze runs a second time only to put the warnings into the detail text.
            Check("poprawne ustawienia: brak uwag", ConfigCheck.Analyze(pAlarm, hAlarm, null).Count == 0,
                  string.Join(" | ", ConfigCheck.Analyze(pAlarm, hAlarm, null)));

            // 17) alarm niskiej many i wyciszenie
            BotEngine alarm = new BotEngine();
            // Alarm checks call CheckAlarmsForTest directly on a separate engine with its own
            // clock; no keys are involved.
            DateTime ta = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            alarm.Now = () => ta;
            List<string> alarms = new List<string>();
            // Every message raised through the Alarm event is collected.
            alarm.Alarm += m => alarms.Add(m);
            Profile pA = FakeProfile();
            // Low-mana alarm at 20% with the HP alarm off, so the mana message is the only one
            // expected.
            pA.Alarms.LowMana = true; pA.Alarms.LowManaPct = 20; pA.Alarms.LowHp = false;
            // Mana 10% < 20%: an alarm whose text contains "many".
            alarm.CheckAlarmsForTest(Snap(100, 10, PlayerStates.Haste, 0), pA);
            Check("alarm: mana 10% przy progu 20%", alarms.Any(x => x.Contains("many")), string.Join(",", alarms));
            alarms.Clear();
            // Muted for five minutes; the same condition 10 s later must stay silent.
            alarm.MutedUntil = ta.AddMinutes(5); // wyciszony: cisza mimo tego samego warunku
            ta = ta.AddSeconds(10);
            alarm.CheckAlarmsForTest(Snap(100, 10, PlayerStates.Haste, 0), pA);
            Check("alarm wyciszony: cisza", alarms.Count == 0, string.Join(",", alarms));

            // mikstura bez wybranego klawisza nie blokuje mikstury many
            Profile pB = FakeProfile();
            // Potions rebuilt: an HP rule with an empty key (HP 50 is below its 60) listed first,
            // the mana rule F2 second.
            pB.Potions.Clear();
            pB.Potions.Add(new PotionRule { Key = "", Stat = "HP", Below = 60 });
            pB.Potions.Add(new PotionRule { Key = "F2", Stat = "Mana", Below = 40 });
            // Heals off, since HP 50 would trigger F3 (below 70).
            foreach (HealRule h in pB.Heal) h.Enabled = false;
            // Mana 30 < 40: F2 must still go out even though the keyless HP rule qualifies earlier
            // in the list.
            r = Run(Snap(50, 30, PlayerStates.Haste, 0), 300, pB);
            Check("mikstura bez klawisza nie blokuje many (F2)", r.Contains("F2"), string.Join(",", r));

            // priorytet celu, który nie chce się złapać: ograniczona liczba zmian
            Profile pN = FakeProfile();
            // The priority name is on screen while the target is a plain Dragon; the frame never
            // shows a switch, so Space presses must stop after a few tries, at most 7 in 15 s.
            pN.Targeting.Priority = "Dragon Lord";
            r = Run(Snap(100, 100, PlayerStates.Haste, 0x50000001,
                         Mon(0x50000001, "Dragon", 1, 0), Mon(0x50000002, "Dragon", 2, 0),
                         Mon(0x50000003, "Dragon Lord", 3, 0)), 15000, pN);
            Check("priorytet-duch: najwyzej 6 zmian celu, potem spokoj",
                  r.Count(x => x == "Space") <= 7, r.Count(x => x == "Space") + " x Space w 15 s");

            // bez skrótów klienta (lub z pustymi) bot nic nie naciska
            Profile pG = FakeProfile();
            // Heal rule on the logout key with a threshold of 99 that 30% meets.
            pG.Heal.Add(new HealRule { Key = "Ctrl+L", HpBelow = 99 });
            // One engine shared by three loops; sent keeps growing, so each later check also
            // requires the earlier loops to have sent nothing.
            BotEngine eg = new BotEngine();
            DateTime tg = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            eg.Now = () => tg;
            List<string> sent = new List<string>();
            // Records only the Keys name, without modifiers.
            eg.SendKey = (c, k) => { sent.Add(k.Vk.ToString()); return true; };
            // Local helper: frame with inventory read, index 2 (neck here) and 9 (ring here)
            // filled when the given item ID is non-zero and the IDs stored in SlotItem; used by
            // the swap checks below.
            Snapshot Inv(int invHp, int neck, int ring)
            {
                Snapshot inv = Snap(invHp, 100, PlayerStates.Haste, 0);
                inv.InventoryKnown = true;
                inv.Slots[2] = neck != 0;
                inv.SlotItem[2] = neck;
                inv.Slots[9] = ring != 0;
                inv.SlotItem[9] = ring;
                return inv;
            }
            ClientWindow cwG = new ClientWindow { Hwnd = (IntPtr)1 };
            ClientHotkeys hEmpty = new ClientHotkeys();
            // Null bindings: 20 ticks of 100 ms at 30% HP, and the engine must send nothing
            // without the client's bindings.
            for (int i = 0; i < 20; i++) { eg.ActForTest(Snap(30, 100, PlayerStates.Haste, 0), cwG, null, pG); tg = tg.AddMilliseconds(100); }
            Check("brak skrotow klienta: bot nic nie naciska", sent.Count == 0, string.Join(",", sent));
            // An empty ClientHotkeys must behave the same way.
            for (int i = 0; i < 20; i++) { eg.ActForTest(Snap(30, 100, PlayerStates.Haste, 0), cwG, hEmpty, pG); tg = tg.AddMilliseconds(100); }
            Check("puste skroty klienta: bot nic nie naciska", sent.Count == 0, string.Join(",", sent));
            // A profile whose only rule is the Ctrl+L heal; with the full bindings logout must
            // still be blocked.
            Profile pLogout = new Profile { Character = "T" }; pLogout.EnsureSupportSlots();
            pLogout.Heal.Add(new HealRule { Key = "Ctrl+L", HpBelow = 99 }); // wylogowanie zawsze zabronione
            for (int i = 0; i < 20; i++) { eg.ActForTest(Snap(30, 100, PlayerStates.Haste, 0), cwG, FakeHotkeys(), pLogout); tg = tg.AddMilliseconds(100); }
            Check("Ctrl+L (wylogowanie) zablokowane zawsze", sent.Count == 0, string.Join(",", sent));

            // zamiana amuletu
            Profile pSwap = FakeProfile();
            // Everything but the amulet swap is off.
            foreach (HealRule h in pSwap.Heal) h.Enabled = false;
            foreach (PotionRule u in pSwap.Potions) u.Enabled = false;
            pSwap.Support.Clear();
            // Below 40% HP wear the Shift+F1 item (3081 in FakeHotkeys), above 80% the Shift+F2
            // item (54511); between 40 and 80 nothing changes.
            pSwap.AmuletSwap = new SwapRule { Enabled = true, LowKey = "Shift+F1", LowBelow = 40, HighKey = "Shift+F2", HighAbove = 80 };
            // 30% while wearing 54511: Shift+F1.
            r = Run(Inv(30, 54511, 0), 300, pSwap);
            Check("zamiana: HP 30% i zwykly amulet -> SSA (Shift+F1)", r.FirstOrDefault() == "Shift+F1", string.Join(",", r));
            // Already wearing the low item: nothing for 2 s.
            r = Run(Inv(30, 3081, 0), 2000, pSwap);
            Check("zamiana: HP 30% i SSA juz zalozony -> nic", r.Count == 0, string.Join(",", r));
            // 90% while wearing 3081: Shift+F2.
            r = Run(Inv(90, 3081, 0), 300, pSwap);
            Check("zamiana: HP 90% -> powrot do zwyklego (Shift+F2)", r.FirstOrDefault() == "Shift+F2", string.Join(",", r));
            // 60% lies between the thresholds: no swap either way.
            r = Run(Inv(60, 3081, 0), 2000, pSwap);
            Check("zamiana: HP 60% (miedzy progami) -> nic", r.Count == 0, string.Join(",", r));
            // The worn item never changes in this frame, so attempts must be limited: at most 6
            // presses in 20 s.
            r = Run(Inv(30, 54511, 0), 20000, pSwap);
            Check("zamiana: SSA nie chce sie zalozyc -> 3 proby i przerwa", r.Count(x => x == "Shift+F1") <= 6,
                  r.Count(x => x == "Shift+F1") + " prob w 20 s");

            // zamiana pierścienia
            Profile pRingSwap = FakeProfile();
            foreach (HealRule h in pRingSwap.Heal) h.Enabled = false;
            foreach (PotionRule u in pRingSwap.Potions) u.Enabled = false;
            pRingSwap.Support.Clear();
            // Ring swap: Shift+F3 (item 3048) below 40%, Shift+F4 (item 3051) above 80%.
            pRingSwap.RingSwap = new SwapRule { Enabled = true, LowKey = "Shift+F3", LowBelow = 40, HighKey = "Shift+F4", HighAbove = 80 };
            // A worn 3088 counts as the Shift+F4 item through GameData.SameItem, so at 95% no
            // swap.
            r = Run(Inv(95, 0, 3088), 2000, pRingSwap);
            Check("zamiana: energy ring zalozony (ID 3088 = 3051) -> nic", r.Count == 0, string.Join(",", r));
            // At 20% with that ring: Shift+F3.
            r = Run(Inv(20, 0, 3088), 300, pRingSwap);
            Check("zamiana: HP 20% i energy ring -> might ring (Shift+F3)", r.FirstOrDefault() == "Shift+F3", string.Join(",", r));
            // Ring slot marked occupied but with ID 0; an unidentified item must be left alone.
            Snapshot unknownItem = Inv(20, 0, 0);
            unknownItem.Slots[9] = true;
            unknownItem.SlotItem[9] = 0;
            r = Run(unknownItem, 1000, pRingSwap);
            Check("zamiana: nieznany przedmiot w slocie -> nie ruszamy", r.Count == 0, string.Join(",", r));

            // Data lookups: spells by words, a rune by item ID, an item name by ID.
            Check("dane serwera kompletne (czary, runy, nazwy)", GameData.Spell("exura vita") != null && GameData.Spell("exori gran") != null &&
                  GameData.Rune(3155) != null && GameData.ItemName(3081) == "stone skin amulet", "");
            // SameItem treats 3051 and 3088 as one item but 3051 and 3052 as different.
            Check("ten sam przedmiot: energy ring 3051 = 3088", GameData.SameItem(3051, 3088) && !GameData.SameItem(3051, 3052), "");

            // samokontrola pola celu
            {
                // Only targeting stays active in this block, so every press is a targeting press.
                BotEngine es = new BotEngine();
                DateTime ts = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
                es.Now = () => ts;
                bool pressed = false;
                es.SendKey = (c, k) => { pressed = true; return true; };
                Profile ks = FakeProfile();
                foreach (HealRule h in ks.Heal) h.Enabled = false;
                foreach (PotionRule u in ks.Potions) u.Enabled = false;
                ks.Support.Clear();
                ks.Attack.Clear();
                ClientWindow cwS = new ClientWindow { Hwnd = (IntPtr)1 };
                ClientHotkeys hkS = FakeHotkeys();
                CreatureInfo mon = Mon(0x50000001, "Dragon", 2, 1);
                // Up to four rounds, stopping early if the engine asks for a field swap.
                for (int round = 0; round < 4 && !es.TargetFieldSwapRequested; round++)
                {
                    pressed = false;
                    // 100 ms ticks until the engine presses something, at most 20.
                    for (int step = 0; step < 20 && !pressed; step++)
                    {
                        es.ActForTest(Snap(100, 100, PlayerStates.Haste, 0, mon), cwS, hkS, ks);
                        ts = ts.AddMilliseconds(100);
                    }
                    // After the press the monster appears in FollowId while AttackId stays 0, as
                    // if the client had put the target into the follow field.
                    Snapshot follow = Snap(100, 100, PlayerStates.Haste, 0, mon);
                    follow.FollowId = mon.Id;
                    es.ActForTest(follow, cwS, hkS, ks);
                    // Two seconds before the next round.
                    ts = ts.AddSeconds(2);
                }
                // Despite the repeated mismatch no automatic field swap may be requested.
                Check("samokontrola: cel w polu follow -> od 1.3.3 BEZ automatycznej zamiany pol (tylko dziennik)", !es.TargetFieldSwapRequested, "");
                // Second engine continuing from ts: after six 100 ms ticks the monster shows up in
                // AttackId; three such rounds must confirm the target field without requesting a
                // swap.
                BotEngine ok = new BotEngine();
                DateTime tOk = ts;
                ok.Now = () => tOk;
                ok.SendKey = (c, k) => true;
                for (int round = 0; round < 3; round++)
                {
                    for (int step = 0; step < 6; step++)
                    {
                        ok.ActForTest(Snap(100, 100, PlayerStates.Haste, 0, mon), cwS, hkS, ks);
                        tOk = tOk.AddMilliseconds(100);
                    }
                    ok.ActForTest(Snap(100, 100, PlayerStates.Haste, mon.Id, mon), cwS, hkS, ks);
                    tOk = tOk.AddSeconds(2);
                }
                Check("samokontrola: cel w polu celu -> potwierdzone, bez zamiany", ok.TargetFieldConfirmed && !ok.TargetFieldSwapRequested, "");
            }

            // śmierć: bot zatrzymany i jeden alarm
            {
                // Engine enabled and muted for five minutes before it sees the death frame.
                BotEngine st = new BotEngine();
                DateTime td = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
                st.Now = () => td;
                List<string> al = new List<string>();
                st.Alarm += m => al.Add(m);
                st.Enabled = true;
                st.MutedUntil = td.AddMinutes(5);
                // States None, so no zone; HP 0 is the death condition.
                Snapshot dead = Snap(0, 50, PlayerStates.None, 0);
                dead.Hp = 0;
                // Two calls with the same dead frame: the engine must disable itself and raise
                // exactly one alarm containing "zginęła", ignoring the mute, and the second call
                // must not repeat it.
                st.CheckAlarmsForTest(dead, FakeProfile());
                st.CheckAlarmsForTest(dead, FakeProfile());
                Check("smierc: bot zatrzymany + jeden alarm (mimo wyciszenia)", !st.Enabled && al.Count == 1 && al[0].Contains("zginęła"),
                      string.Join(",", al));
            }

            // dobijanie celu zamiast przełączania na ważniejszego
            {
                Profile up = FakeProfile();
                // Priority target on screen with KeepBelowPct 30: a current target under 30% keeps
                // focus.
                up.Targeting.Priority = "Dragon Lord";
                up.Targeting.KeepBelowPct = 30;
                // Attack rules off so only targeting keys appear.
                foreach (AttackRule ar in up.Attack) ar.Enabled = false;
                CreatureInfo weak = Mon(0x50000001, "Dragon", 1, 0);
                weak.HpPercent = 15;
                // Target at 15%: no Space.
                r = Run(Snap(100, 100, PlayerStates.Haste, weak.Id, weak, Mon(0x50000003, "Dragon Lord", 2, 0)), 1000, up);
                Check("cel ma 15%: nie przelacza na waznejszego (dobija)", !r.Contains("Space"), string.Join(",", r));
                CreatureInfo healthy = Mon(0x50000001, "Dragon", 1, 0);
                healthy.HpPercent = 90;
                // Same setup at 90%: the engine switches, so Space appears.
                r = Run(Snap(100, 100, PlayerStates.Haste, healthy.Id, healthy, Mon(0x50000003, "Dragon Lord", 2, 0)), 300, up);
                Check("cel ma 90%: przelacza na Dragon Lorda", r.Contains("Space"), string.Join(",", r));
            }

            // mocny czar tylko na cel z dużym HP
            {
                Profile pMin = FakeProfile();
                pMin.Attack.Clear();
                pMin.Targeting.Enabled = false;
                // F10 only when the target has at least 40% HP; it is listed before F4, so it goes
                // first whenever it qualifies.
                pMin.Attack.Add(new AttackRule { Key = "F10", CooldownSec = 2, MinTargetHp = 40 });
                pMin.Attack.Add(new AttackRule { Key = "F4", CooldownSec = 2 });
                CreatureInfo low = Mon(0x50000001, "Dragon", 1, 0);
                low.HpPercent = 10;
                // Target at 10%: F10 is skipped and F4 comes first.
                r = Run(Snap(100, 100, PlayerStates.Haste, low.Id, low), 300, pMin);
                Check("cel 10%: mocny czar (cel HP >= 40%) pominiety, zwykly F4", r.FirstOrDefault() == "F4", string.Join(",", r));
                CreatureInfo high = Mon(0x50000001, "Dragon", 1, 0);
                high.HpPercent = 80;
                // Target at 80%: F10 first.
                r = Run(Snap(100, 100, PlayerStates.Haste, high.Id, high), 300, pMin);
                Check("cel 80%: mocny czar F10", r.FirstOrDefault() == "F10", string.Join(",", r));
            }

            // buff przy liczbie potworów
            {
                Profile pBuff = FakeProfile();
                foreach (HealRule h in pBuff.Heal) h.Enabled = false;
                foreach (PotionRule u in pBuff.Potions) u.Enabled = false;
                pBuff.Support.Clear();
                pBuff.Attack.Clear();
                pBuff.Targeting.Enabled = false;
                // Buff every 10 s, not in the zone, only with at least 2 monsters around.
                pBuff.Buffs.Add(new SupportRule { Slot = "buff", Key = "F11", Trigger = "Co X sekund", Seconds = 10, NotInPz = true, MinMonsters = 2 });
                // One Dragon two tiles away is below that count.
                r = Run(Snap(100, 100, PlayerStates.Haste, 0, Mon(0x50000001, "Dragon", 2, 0)), 500, pBuff);
                Check("buff: 1 potwor przy progu 2 -> nic", r.Count == 0, string.Join(",", r));
                // Two Dragons: F11 first.
                r = Run(Snap(100, 100, PlayerStates.Haste, 0, Mon(0x50000001, "Dragon", 2, 0), Mon(0x50000002, "Dragon", -2, 1)), 500, pBuff);
                Check("buff: 2 potwory -> F11", r.FirstOrDefault() == "F11", string.Join(",", r));
            }

            // alarmy capu i staminy, uwagi z poziomem postaci, kopia, eksport i import profilu
            {
                // Capacity and stamina alarms on one engine with its own clock.
                BotEngine ec = new BotEngine();
                DateTime tc = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
                ec.Now = () => tc;
                List<string> al = new List<string>();
                ec.Alarm += m => al.Add(m);
                Profile pCap = FakeProfile();
                pCap.Alarms.LowHp = false;
                // Cap alarm below 100, stamina alarm below 14 hours.
                pCap.Alarms.LowCap = true;
                pCap.Alarms.LowCapValue = 100;
                pCap.Alarms.LowStamina = true;
                pCap.Alarms.LowStaminaHours = 14;
                Snapshot sCap = Snap(100, 100, PlayerStates.Haste, 0);
                sCap.Capacity = 50;
                // Stamina is in minutes, as the 780 = 13:00 case below shows: 2400 is 40 h, above
                // 14 h, so this frame expects only the cap alarm (50 < 100).
                sCap.Stamina = 2400;
                ec.CheckAlarmsForTest(sCap, pCap);
                Check("alarm: cap 50 < 100", al.Any(x => x.Contains("capu")), string.Join(",", al));
                al.Clear();
                tc = tc.AddSeconds(1);
                Snapshot sStamina = Snap(100, 100, PlayerStates.Haste, 0);
                sStamina.Capacity = 500;
                // 780 minutes = 13 h < 14 h: stamina alarm; cap 500 clears the cap condition.
                sStamina.Stamina = 780;
                ec.CheckAlarmsForTest(sStamina, pCap);
                Check("alarm: stamina 13:00 < 14 h", al.Any(x => x.Contains("stamina")), string.Join(",", al));
                al.Clear();
                // Five seconds later the same condition must not alarm again.
                tc = tc.AddSeconds(5);
                ec.CheckAlarmsForTest(sStamina, pCap);
                Check("alarm staminy nie powtarza sie co chwile", al.Count == 0, string.Join(",", al));

                // Bindings with real spell words so ConfigCheck can look up spell requirements.
                ClientHotkeys hVita = new ClientHotkeys();
                hVita.ChatOff.Add(new HotkeyAction { Key = "F3", Kind = ActionKind.HealSpell, SpellWords = "exura vita", What = "exura vita" });
                hVita.ChatOff.Add(new HotkeyAction { Key = "F4", Kind = ActionKind.HealSpell, SpellWords = "exura infir ico", What = "exura infir ico" });
                Profile pVita = new Profile { Character = "T" };
                pVita.EnsureSupportSlots();
                pVita.Heal.Add(new HealRule { Key = "F3", HpBelow = 60 });
                Snapshot lowLevel = Snap(100, 100, PlayerStates.Haste, 0);
                // Level 20 and 100 max mana: the exura vita rule must draw warnings naming level
                // 30 and 160 mana.
                lowLevel.Level = 20;
                lowLevel.MaxMana = 100;
                List<string> lowWarnings = ConfigCheck.Analyze(pVita, hVita, lowLevel);
                Check("uwagi: exura vita (poziom 30, 160 many) przy poziomie 20 i 100 many",
                      lowWarnings.Any(x => x.Contains("poziomu 30")) && lowWarnings.Any(x => x.Contains("160 many")), string.Join(" | ", lowWarnings));
                Snapshot highLevel = Snap(100, 100, PlayerStates.Haste, 0);
                // Level 300 and 5000 mana: no warning about exura vita.
                highLevel.Level = 300;
                highLevel.MaxMana = 5000;
                Check("uwagi: wysoki poziom -> brak uwag o czarze", !ConfigCheck.Analyze(pVita, hVita, highLevel).Any(x => x.Contains("exura vita")), "");

                Profile orig = FakeProfile();
                orig.EnsureSupportSlots();
                orig.Friends.Add(new FriendHealRule { Name = "Kapibara", Key = "F9" });
                orig.AmuletSwap = new SwapRule { Enabled = true, LowKey = "Shift+F1" };
                // CloneFor copies rules, friends and swap settings under a new character name.
                Profile copy = orig.CloneFor("Inna Postac");
                // Changing the copy must leave the original's HpBelow as it was, so the copy holds
                // its own rule objects.
                copy.Heal[0].HpBelow = 11;
                Check("kopia: ta sama liczba regul i nowa nazwa", copy.Character == "Inna Postac" && copy.Heal.Count == orig.Heal.Count &&
                      copy.Friends.Count == 1 && copy.AmuletSwap.LowKey == "Shift+F1", "");
                Check("kopia: niezalezna od oryginalu", orig.Heal[0].HpBelow != 11, "");

                Profile pExport = FakeProfile();
                pExport.Character = "Moj EK";
                pExport.EnsureSupportSlots();
                // The export leaves out the character name; the import sets the name passed in.
                string json = pExport.ToExportJson();
                Check("eksport: bez nazwy postaci", !json.Contains("Moj EK"), "");
                Profile pImport = Profile.FromExportJson(json, "Nowy");
                Check("import: te same reguly, nowa postac", pImport != null && pImport.Character == "Nowy" &&
                      pImport.Heal.Count == pExport.Heal.Count && pImport.Attack.Count == pExport.Attack.Count, "");
                // JSON without the expected structure and text that is not JSON both return null.
                Check("import: zly plik -> odrzucony", Profile.FromExportJson("{\"cos\":1}", "X") == null && Profile.FromExportJson("nie json", "X") == null, "");
                // KeySort builds a key that is compared ordinally; the expected order F1, F2, F10,
                // ], Shift+F1 puts F keys in numeric order and modified keys last.
                string[] sorted = new[] { "F10", "F2", "Shift+F1", "F1", "]" }.OrderBy(x => KeyOrder.KeySort(x), StringComparer.Ordinal).ToArray();
                Check("sortowanie klawiszy: F1, F2, F10, ], Shift+F1", string.Join(",", sorted) == "F1,F2,F10,],Shift+F1", string.Join(",", sorted));
            }

            // Group numbers put heal before attack before text.
            Check("grupy: leczenie przed atakiem przed tekstem", KeyOrder.Group(ActionKind.HealSpell) < KeyOrder.Group(ActionKind.AttackSpell) &&
                  KeyOrder.Group(ActionKind.AttackSpell) < KeyOrder.Group(ActionKind.Text), "");
            // 30 in 10 minutes = 30 / (1/6 h) = 180 per hour, formatted with a leading space and a
            // tilde.
            Check("mikstury/h: 30 w 10 min = ~180/h", MainWindow.PerHour(30, TimeSpan.FromMinutes(10)) == " (~180/h)", MainWindow.PerHour(30, TimeSpan.FromMinutes(10)));
            // A 2-minute span must give an empty string.
            Check("mikstury/h: przed 5 min nic", MainWindow.PerHour(30, TimeSpan.FromMinutes(2)) == "", "");

            // przelogowanie, śmierć i klawisze zabronione
            {
                // ShouldAct allows acting for the profile whose name matches the frame's player
                // and refuses another character's profile.
                Snapshot alive = Snap(80, 80, PlayerStates.None, 0);
                Profile mine = FakeProfile();
                Profile other = FakeProfile();
                other.Character = "Inna";
                Check("przelogowanie: profil innej postaci -> bot nic nie robi", !BotEngine.ShouldAct(true, alive, other) && BotEngine.ShouldAct(true, alive, mine), "");
                Snapshot deadSnap = Snap(0, 80, PlayerStates.None, 0);
                // HP 0 blocks acting even though enabled is passed as true.
                Check("po smierci (HP 0) bot nic nie robi, nawet wlaczony ponownie", !BotEngine.ShouldAct(true, deadSnap, mine), "");
                ClientHotkeys hf = FakeHotkeys();
                // IsForbiddenKey ignores surrounding spaces and letter case: " W", "w" and "W "
                // all match the movement binding.
                Check("blokada po rozbiorze klawisza: \" W\", \"w\" = chodzenie", hf.IsForbiddenKey(" W") && hf.IsForbiddenKey("w") && hf.IsForbiddenKey("W "), "");
                // IsHardBlocked holds for Shift+Alt+F4 and Ctrl+Shift+L regardless of bindings;
                // plain F4 is not blocked.
                Check("Shift+Alt+F4 i Ctrl+Shift+L tez zablokowane", KeyStroke.Parse("Shift+Alt+F4").IsHardBlocked &&
                      KeyStroke.Parse("Ctrl+Shift+L").IsHardBlocked && !KeyStroke.Parse("F4").IsHardBlocked, "");
                // IsKnownKey: F13 has no binding, while " f3" matches F3 after trimming and case
                // folding.
                Check("klawisz spoza klienta nie jest znany (F13), F3 jest", !hf.IsKnownKey("F13") && hf.IsKnownKey("F3") && hf.IsKnownKey(" f3"), "");
                Profile pBad = FakeProfile();
                pBad.Heal.Clear(); pBad.Potions.Clear(); pBad.Support.Clear(); pBad.Attack.Clear();
                pBad.Targeting.Enabled = false;
                // Three heal rules with a padded walking key, a hard-blocked combination and an
                // unbound key; none may be sent at 30% HP.
                pBad.Heal.Add(new HealRule { Key = " W", HpBelow = 90 });
                pBad.Heal.Add(new HealRule { Key = "Shift+Alt+F4", HpBelow = 90 });
                pBad.Heal.Add(new HealRule { Key = "F13", HpBelow = 90 });
                List<string> rb = Run(Snap(30, 100, PlayerStates.None, 0), 600, pBad);
                Check("bot nie wysyla \" W\", Shift+Alt+F4 ani klawisza spoza klienta", rb.Count == 0, string.Join(",", rb));
                ClientHotkeys hChat = FakeHotkeys();
                // Shift+F1 is bound in chat-on mode to 3048, while chat-off keeps 3081.
                hChat.ChatOn.Add(new HotkeyAction { Key = "Shift+F1", Kind = ActionKind.Equip, UseType = "Equip", ItemId = 3048, What = "might ring" });
                // EquipItem picks the list by the chat flag and returns 0 for an unbound key.
                Check("zamiana: ten sam klawisz w trybach czatu = rozne przedmioty", hChat.EquipItem("Shift+F1", false) == 3081 &&
                      hChat.EquipItem("Shift+F1", true) == 3048 && hChat.EquipItem("Shift+F9", true) == 0, "");
                // Import with null list entries and null sections: nulls are dropped, missing
                // sections are created, and support slots are filled in.
                Profile pPartial = Profile.FromExportJson("{\"Heal\":[null,{\"Key\":\"F3\",\"HpBelow\":70}],\"Potions\":[null],\"Targeting\":null,\"Attack\":null,\"Support\":[null]}", "Nowy");
                Check("import: puste wpisy usuniete, brakujace czesci uzupelnione", pPartial != null && pPartial.Heal.Count == 1 && pPartial.Heal[0] != null &&
                      pPartial.Potions.Count == 0 && pPartial.Targeting != null && pPartial.Attack != null &&
                      pPartial.Support.All(x => x != null) && pPartial.Support.Count > 0, "");
            }

            // plik offsetów
            string dir = Path.Combine(Path.GetTempPath(), "privevel_selftest_" + Guid.NewGuid().ToString("N"));
            // A unique temporary folder for the offset files.
            Directory.CreateDirectory(dir);
            try
            {
                // Saves current offsets so this block can put them back.
                int attackId = Offsets.StorageAttackId;
                int followId = Offsets.StorageFollowId;
                int creatureHp = Offsets.CreatureHp;
                string offFile = Path.Combine(dir, "offsety.txt");
                // One valid line with a trailing # comment, a non-numeric value, an unknown name
                // and a line without '='; loading must not throw and only CreatureHp may change.
                File.WriteAllText(offFile, "CreatureHp=0xE8 # uwaga\r\nCreatureX=zle\r\nNieMaTakiego=1\r\nbez znaku rownosci\r\n");
                bool crashed = false;
                // Any exception from LoadOverrides counts as a crash.
                try { Offsets.LoadOverrides(offFile); }
                catch { crashed = true; }
                Check("offsety.txt z blednymi liniami: bez wywrotki, dobra linia z komentarzem wczytana", !crashed && Offsets.CreatureHp == 0xE8, "");
                // A file with one hand-written line before the swap.
                File.WriteAllText(offFile, "# reczne\r\nCreatureHp=0xE8\r\n");
                // SwapTargetFields exchanges StorageAttackId and StorageFollowId in memory and
                // writes the marker ZamianaCelFollow=1 into the file, keeping the hand-written
                // line.
                GameReader.SwapTargetFields(offFile);
                string offText = File.ReadAllText(offFile);
                bool swapped = Offsets.StorageAttackId == followId && Offsets.StorageFollowId == attackId;
                // Offsets restored, then reloaded: a file carrying the marker must not re-apply
                // the swap on load.
                Offsets.StorageAttackId = attackId;
                Offsets.StorageFollowId = followId;
                Offsets.LoadOverrides(offFile);
                bool swappedAfterLoad = Offsets.StorageAttackId == followId && Offsets.StorageFollowId == attackId;
                Check("plik z automatyczna zamiana pol (1.3.1/1.3.2) ignorowany przy wczytaniu, reczne linie zostaja",
                      swapped && !swappedAfterLoad && Offsets.StorageAttackId == attackId && offText.Contains("ZamianaCelFollow=1") && offText.Contains("CreatureHp=0xE8"),
                      offText.Replace("\r\n", " | "));
                // A second swap on the marked file removes the marker; after restoring and
                // reloading, the offsets are the originals.
                GameReader.SwapTargetFields(offFile);
                Offsets.StorageAttackId = attackId;
                Offsets.StorageFollowId = followId;
                Offsets.LoadOverrides(offFile);
                Check("druga zamiana usuwa znacznik", Offsets.StorageAttackId == attackId && Offsets.StorageFollowId == followId &&
                      !File.ReadAllText(offFile).Contains("ZamianaCelFollow"), "");
                // A file from automatic calibration that sets StorageAttackId to 0x2C must be
                // ignored on load; the check also asserts the field stays 0x24.
                File.WriteAllText(offFile, "# zapisane automatycznie przez PRIVEVEL (samokalibracja pola celu 2026-11-04 11:30)\r\nTargetObj=0\r\nStorageAttackId=0x2C\r\nTargetIsPtr=0\r\n");
                Offsets.LoadOverrides(offFile);
                Check("zly plik z samokalibracji 1.3.2 (+0x2C) ignorowany - pole celu zostaje +0x24", Offsets.StorageAttackId == attackId && attackId == 0x24,
                      "0x" + Offsets.StorageAttackId.ToString("X"));
                // Puts all three offsets back so later checks see the values from before this
                // block.
                Offsets.StorageAttackId = attackId;
                Offsets.StorageFollowId = followId;
                Offsets.CreatureHp = creatureHp;
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot change the report.
                try { Directory.Delete(dir, true); }
                catch { }
            }

            // rotacja ataków, odnowienia czarów i puste mikstury
            {
                // Known cooldowns for the rotation: F9 18 s, F10 6 s, F11 8 s, F12 4 s.
                ClientHotkeys hRot = FakeHotkeys();
                foreach ((string key, int cd) in new[] { ("F9", 18000), ("F10", 6000), ("F11", 8000), ("F12", 4000) })
                    hRot.ChatOff.First(x => x.Key == key).SuggestedCooldown = cd;
                Profile pRot = FakeProfile();
                pRot.Heal.Clear(); pRot.Potions.Clear(); pRot.Support.Clear(); pRot.Attack.Clear();
                pRot.Targeting.Enabled = false;
                // CooldownSec 0 on every rule, so spacing comes only from the known cooldowns and
                // the shared attack group.
                pRot.Attack.Add(new AttackRule { Key = "F9", CooldownSec = 0, MinMonsters = 1, Range = 5, NeedTarget = true });
                pRot.Attack.Add(new AttackRule { Key = "F10", CooldownSec = 0, MinMonsters = 1, Range = 1, NeedTarget = false });
                pRot.Attack.Add(new AttackRule { Key = "F11", CooldownSec = 0, MinMonsters = 1, Range = 2, NeedTarget = false });
                pRot.Attack.Add(new AttackRule { Key = "F12", CooldownSec = 0, MinMonsters = 1, Range = 2, NeedTarget = false });
                BotEngine er = new BotEngine();
                DateTime tr = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
                er.Now = () => tr;
                List<string> kr = new List<string>();
                // Records only the Keys name.
                er.SendKey = (c, k) => { kr.Add(k.Vk.ToString()); return true; };
                // Two adjacent Dragons with the first as target, so every rule's range and monster
                // count is met.
                Snapshot sRot = Snap(100, 100, PlayerStates.Haste, 0x50000001, Mon(0x50000001, "Dragon", 1, 0), Mon(0x50000002, "Dragon", 0, 1));
                for (int elapsed = 0; elapsed < 20000; elapsed += 40)
                {
                    er.ActForTest(sRot, new ClientWindow { Hwnd = (IntPtr)1 }, hRot, pRot);
                    tr = tr.AddMilliseconds(40);
                }
                // Over 20 s (500 ticks) each of the four keys must appear.
                Check("rotacja z 'co ile s' = 0: w 20 s uzyte wszystkie 4 czary", kr.Contains("F9") && kr.Contains("F10") && kr.Contains("F11") && kr.Contains("F12"),
                      string.Join(",", kr));
                // F9's 18 s cooldown allows one press near the start and another only after 18 s:
                // at most 2.
                Check("rotacja: exori amp kor (18 s) najwyzej 2 razy w 20 s, nie co 2 s", kr.Count(x => x == "F9") <= 2, kr.Count(x => x == "F9") + " x F9");
                // Attacks are spaced by the group interval of about 2 s: 20 s / 2 s ≈ 10, accepted
                // from 9 to 11.
                Check("rotacja: atak co ~2 s (grupa), ok. 10 w 20 s", kr.Count >= 9 && kr.Count <= 11, kr.Count + " atakow");

                Profile pRange = FakeProfile();
                // Targeting range 2 while the current target stands five tiles away and two others
                // are adjacent: the engine must keep the existing target.
                pRange.Targeting.Range = 2;
                r = Run(Snap(100, 100, PlayerStates.Haste, 0x50000005, Mon(0x50000005, "Dragon", 5, 0), Mon(0x50000006, "Dragon", 1, 0),
                             Mon(0x50000007, "Dragon", 0, 1)), 3000, pRange);
                Check("cel 5 kratek dalej (zasieg 2), obok 2 inne: bez przelaczania celu", !r.Contains("Space"), string.Join(",", r));
                // Three adjacent Dragons with AttackId 0 for 90 s; Space presses must stop at 12.
                r = Run(Snap(100, 100, PlayerStates.Haste, 0, Mon(0x50000001, "Dragon", 1, 0), Mon(0x50000002, "Dragon", 0, 1),
                             Mon(0x50000003, "Dragon", -1, 0)), 90000);
                Check("cel niewidoczny w pamieci: targeting wstrzymany po 12 nacisnieciach (90 s)", r.Count(x => x == "Space") <= 12,
                      r.Count(x => x == "Space") + " x Space");

                ClientHotkeys hPlain = FakeHotkeys();
                // KnownCooldownMs gives the suggested cooldown of a chat-off binding, 0 for a
                // binding without one, and 0 in chat-on mode where hRot has no bindings.
                Check("znany czas odnowienia klawisza (F9 = 18 s), nieznany = 0", hRot.KnownCooldownMs("F9", false) == 18000 &&
                      hPlain.KnownCooldownMs("F9", false) == 0 && hRot.KnownCooldownMs("F9", true) == 0, "");

                // exura gran ico w F5 (40%) i exura vita w F6 (60%)
                ClientHotkeys hCool = HotkeysWith(new[] { ("F5", "exura gran ico"), ("F6", "exura vita") });
                // F5 below 40 and F6 below 60, with spell data from GameData; at 30% both qualify.
                Profile pC = FakeProfileBase();
                pC.Heal.Add(new HealRule { Key = "F5", HpBelow = 40 });
                pC.Heal.Add(new HealRule { Key = "F6", HpBelow = 60 });
                // Over 10 s F5 fires exactly once because of its long cooldown, while F6 repeats
                // about every second, at least 8 times.
                List<(int, string)> c1 = Cooldown(hCool, pC, i => Snap(30, 100, PlayerStates.Haste, 0), 10000);
                Check("leczenie: exura gran ico (10 min) raz, potem exura vita co 1 s",
                      c1.Count(x => x.Item2 == "F5") == 1 && c1.Count(x => x.Item2 == "F6") >= 8,
                      c1.Count(x => x.Item2 == "F5") + " x F5, " + c1.Count(x => x.Item2 == "F6") + " x F6");
                // za mało many na exura vita: exura zamiast vita
                ClientHotkeys hCool2 = HotkeysWith(new[] { ("F6", "exura vita"), ("F3", "exura") });
                // Mana 10% is 100 of 1000, under the 160 that the earlier warning check names for
                // exura vita, so the engine must skip F6 and keep using F3.
                Profile pC2 = FakeProfileBase();
                pC2.Heal.Add(new HealRule { Key = "F6", HpBelow = 50 });
                pC2.Heal.Add(new HealRule { Key = "F3", HpBelow = 80 });
                List<(int, string)> c1b = Cooldown(hCool2, pC2, i => Snap(30, 10, PlayerStates.Haste, 0), 3000);
                Check("za malo many na exura vita: bot uzywa exura, nie naciska vita w kolko",
                      !c1b.Any(x => x.Item2 == "F6") && c1b.Count(x => x.Item2 == "F3") >= 2,
                      string.Join(",", c1b.Select(x => x.Item2)));

                // mocne uderzenia: wspólna grupa 'special' 8 s
                ClientHotkeys hSpecial = HotkeysWith(new[] { ("F8", "exori gran frigo"), ("F9", "exori gran tera"), ("F4", "exori tera") });
                // Three attack rules that need a target and have no own cooldown.
                Profile pSpecial = FakeProfileBase();
                foreach (string key in new[] { "F8", "F9", "F4" })
                    pSpecial.Attack.Add(new AttackRule { Key = key, CooldownSec = 0, NeedTarget = true });
                // 30 s against one adjacent target.
                List<(int, string)> cs = Cooldown(hSpecial, pSpecial,
                    i => Snap(100, 100, PlayerStates.Haste, 0x50000001, Mon(0x50000001, "Dragon", 1, 0)), 30000);
                // Press times of the two strong spells that share the 'special' group.
                List<int> strong = cs.Where(x => x.Item2 == "F8" || x.Item2 == "F9").Select(x => x.Item1).ToList();
                // Gaps between consecutive strong presses: presses at 0, 8000 and 16000 ms give
                // gaps of 8000 and pass, while 0 and 6000 would fail. A list of one or none has no
                // gaps, which is why at least 3 strong presses are also required.
                bool spaced = strong.Zip(strong.Skip(1), (first, second) => second - first).All(gap => gap >= 8000);
                Check("mocne uderzenia (grupa 'special' 8 s): zadne dwa blizej niz 8 s, exori tera miedzy nimi",
                      spaced && cs.Any(x => x.Item2 == "F4") && strong.Count >= 3,
                      string.Join(",", cs.Select(x => x.Item2 + "@" + (x.Item1 / 1000d))));

                // exana pox w grupie leczenia
                ClientHotkeys hPox = HotkeysWith(new[] { ("F6", "exura vita"), ("F8", "exana pox") });
                // Vita below 60% and the poison cure on F8, triggered by the Poison state.
                Profile pPox = FakeProfileBase();
                pPox.Heal.Add(new HealRule { Key = "F6", HpBelow = 60 });
                pPox.Support.Add(new SupportRule { Slot = "poison2", Key = "F8", Trigger = "Zatrucie", Seconds = 1, Enabled = true });
                // HP 50% for the first 1500 ms, then 100%, with Poison set throughout: vita fires
                // first, and the cure must wait at least 1 s because both share the heal group.
                List<(int, string)> cp = Cooldown(hPox, pPox,
                    i => Snap(i < 1500 ? 50 : 100, 100, PlayerStates.Poison | PlayerStates.Haste, 0), 4000);
                // DefaultIfEmpty(-1) turns a missing press into -1, which fails the vitaAt >= 0
                // test.
                int vitaAt = cp.Where(x => x.Item2 == "F6").Select(x => x.Item1).DefaultIfEmpty(-1).First();
                int poxAt = cp.Where(x => x.Item2 == "F8").Select(x => x.Item1).DefaultIfEmpty(-1).First();
                Check("exana pox najwczesniej 1 s po exura vita (wspolna grupa leczenia)", vitaAt >= 0 && poxAt >= vitaAt + 1000,
                      string.Join(",", cp.Select(x => x.Item2 + "@" + x.Item1)));

                // zasięg czaru na cel
                ClientHotkeys hAmp = HotkeysWith(new[] { ("F9", "exori amp kor") });
                Profile pAmp = FakeProfileBase();
                // Range 5 on the attack rule.
                pAmp.Attack.Add(new AttackRule { Key = "F9", CooldownSec = 0, Range = 5, NeedTarget = true });
                // Target six tiles away with another monster adjacent: nothing, because the
                // adjacent one is not the target.
                List<(int, string)> far = Cooldown(hAmp, pAmp,
                    i => Snap(100, 100, PlayerStates.Haste, 0x50000001, Mon(0x50000001, "Dragon", 6, 0), Mon(0x50000002, "Dragon", 1, 0)), 3000);
                // Target four tiles away: exactly one F9 in 3 s.
                List<(int, string)> near = Cooldown(hAmp, pAmp,
                    i => Snap(100, 100, PlayerStates.Haste, 0x50000001, Mon(0x50000001, "Dragon", 4, 0)), 3000);
                Check("exori amp kor (zasieg 5): cel 6 kratek dalej -> nie naciska; 4 kratki -> naciska",
                      far.Count == 0 && near.Count(x => x.Item2 == "F9") == 1, far.Count + " / " + near.Count);

                // pusta mikstura: po 3 próbach następna i jeden alarm
                Profile pEmpty = FakeProfileBase();
                // Two HP potions, F1 below 50 and F7 below 60; at a constant 30% HP, F1 never
                // shows any effect.
                pEmpty.Potions.Add(new PotionRule { Key = "F1", Stat = "HP", Below = 50 });
                pEmpty.Potions.Add(new PotionRule { Key = "F7", Stat = "HP", Below = 60 });
                List<string> emptyAlarms = new List<string>();
                List<(int, string)> ce = Cooldown(FakeHotkeys(), pEmpty, i => Snap(30, 100, PlayerStates.Haste, 0), 10000, emptyAlarms);
                int f7At = ce.Where(x => x.Item2 == "F7").Select(x => x.Item1).DefaultIfEmpty(-1).First();
                // Exactly three F1 presses must come before the first F7.
                Check("pusta mikstura F1: po 3 naciśnięciach bez efektu kolejke dostaje F7",
                      f7At >= 0 && ce.TakeWhile(x => x.Item2 != "F7").Count(x => x.Item2 == "F1") == 3,
                      string.Join(",", ce.Select(x => x.Item2)));
                // One alarm naming "Mikstura [F1]", not one per press.
                Check("pusta mikstura: alarm „skończyły się?” (jeden na miksturę)", emptyAlarms.Count(x => x.Contains("Mikstura [F1]")) == 1,
                      string.Join(" | ", emptyAlarms));
                List<string> workingAlarms = new List<string>();
                Profile pWorking = FakeProfileBase();
                pWorking.Potions.Add(new PotionRule { Key = "F1", Stat = "HP", Below = 50 });
                // HP = 20 + (i % 1000) / 100 rises by 1 every 100 ms and drops back each second,
                // e.g. i = 440 gives 24 and i = 1000 gives 20; a rise after a press counts as an
                // effect, so no alarm is expected.
                Cooldown(FakeHotkeys(), pWorking, i => Snap(20 + i % 1000 / 100, 100, PlayerStates.Haste, 0), 9000, workingAlarms);
                Check("dzialajaca mikstura (HP rosnie po nacisnieciu): bez alarmu", workingAlarms.Count == 0, string.Join(" | ", workingAlarms));
            }

            // Words with a quoted nickname resolve to the Heal Friend spell, not to plain exura.
            Check("exura sio \"Nick\" = Heal Friend (nie zwykle exura)", GameData.Spell("exura sio \"Nick\"")?.Name == "Heal Friend",
                  GameData.Spell("exura sio \"Nick\"")?.Name);
            // Group2 name and Group2Cooldown of the strong frost spell.
            Check("dane: exori gran frigo ma grupe 'special' 8 s", GameData.Spell("exori gran frigo")?.Group2 == "special" &&
                  GameData.Spell("exori gran frigo")?.Group2Cooldown == 8000, "");

            // samokalibracja pola celu
            foreach ((int obj, int offset, bool isPtr, string field) in new[] {
                (0, 0x30, false, "TCreatureStorage+0x30 (ID)"),
                (1, 0x58, true, "TPlayerData+0x58 (adres)") })
            {
                // Two cases: the target stored as an ID at +0x30 in the storage object, and as an
                // address at +0x58 in the player object. The three offsets calibration may change
                // are saved first.
                int savedAttackId = Offsets.StorageAttackId;
                int savedTargetObj = Offsets.TargetObj;
                int savedTargetIsPtr = Offsets.TargetIsPtr;
                // Calibration results are written to this file through OffsetsFile; the name is
                // unique per case.
                string calFile = Path.Combine(Path.GetTempPath(), "privevel_cal_" + Guid.NewGuid().ToString("N") + ".txt");
                try
                {
                    CreatureInfo[] mons = { Mon(0x50000001, "Dragon", 1, 0), Mon(0x50000002, "Dragon", 0, 1), Mon(0x50000003, "Dragon", -1, 0) };
                    // Fake addresses 0x7000000, 0x7001000 and 0x7002000, so pointer-mode reads can
                    // be mapped back to a monster.
                    for (int idx = 0; idx < mons.Length; idx++) mons[idx].Address = 0x7000000UL + (ulong)idx * 0x1000UL;
                    // Index of the client's current target; -1 until the first Space.
                    int cur = -1;
                    // CalibrationAdopts lets the engine switch to the calibrated field during the
                    // run.
                    BotEngine e = new BotEngine { OffsetsFile = calFile, CalibrationAdopts = true };
                    DateTime t = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
                    e.Now = () => t;
                    int presses = 0;
                    int pressesAfter = 0;
                    e.SendKey = (c, k) =>
                    {
                        // Each Space moves the client's target to the next monster, wrapping from
                        // 2 back to 0; presses made after calibration are counted separately.
                        if (k.Vk == System.Windows.Forms.Keys.Space)
                        {
                            cur = (cur + 1) % mons.Length;
                            presses++;
                            if (e.CalibratedTargetField != null) pressesAfter++;
                        }
                        return true;
                    };
                    Profile pCal = FakeProfile();
                    pCal.Heal.Clear(); pCal.Potions.Clear(); pCal.Support.Clear(); pCal.Attack.Clear();
                    // 60 s = 1500 frames.
                    for (int elapsed = 0; elapsed < 60000; elapsed += 40)
                    {
                        Snapshot frame = Snap(100, 100, PlayerStates.Haste, 0, mons);
                        // Zeroed 512-byte buffers stand in for the raw memory of both objects on
                        // every frame.
                        frame.StorageRaw = new byte[512];
                        frame.PlayerRaw = new byte[512];
                        byte[] raw = obj == 0 ? frame.StorageRaw : frame.PlayerRaw;
                        // The true target is written only at the case's offset, as an 8-byte
                        // address or a 4-byte ID in the machine's byte order.
                        if (cur >= 0)
                        {
                            if (isPtr) BitConverter.GetBytes(mons[cur].Address).CopyTo(raw, offset);
                            else BitConverter.GetBytes(mons[cur].Id).CopyTo(raw, offset);
                        }
                        // AttackId is read back through the current Offsets, as the game reader
                        // would. Until the right object, offset and mode are adopted, the read
                        // gives zero, so targeting keeps pressing Space and the calibration gets
                        // changing targets to match.
                        byte[] read = Offsets.TargetObj == 0 ? frame.StorageRaw : frame.PlayerRaw;
                        if (Offsets.TargetIsPtr == 1)
                        {
                            // Pointer mode: the 8 bytes are an address, mapped back to the
                            // monster's ID, or 0 when none matches.
                            ulong q = BitConverter.ToUInt64(read, Offsets.StorageAttackId);
                            frame.AttackId = mons.FirstOrDefault(m => m.Address == q)?.Id ?? 0;
                        }
                        else
                        {
                            frame.AttackId = BitConverter.ToUInt32(read, Offsets.StorageAttackId);
                        }
                        e.ActForTest(frame, new ClientWindow { Hwnd = (IntPtr)1 }, FakeHotkeys(), pCal);
                        t = t.AddMilliseconds(40);
                    }
                    // Empty text when no file was saved, which fails the check.
                    string savedText = File.Exists(calFile) ? File.ReadAllText(calFile) : "";
                    // A pass needs the reported field name, at most one Space after calibration,
                    // and the file holding the offset in hex (e.g. "StorageAttackId=0x58") plus
                    // the pointer flag.
                    Check("samokalibracja: cel w " + field + " znaleziony i uzywany, targeting przestaje przelaczac",
                          e.CalibratedTargetField == field && pressesAfter <= 1 && savedText.Contains("StorageAttackId=0x" + offset.ToString("X")) &&
                          savedText.Contains("TargetIsPtr=" + (isPtr ? 1 : 0)),
                          (e.CalibratedTargetField ?? "nie znaleziono") + ", nacisniec " + presses + " (po kalibracji " + pressesAfter + "), " + e.CalibrationDebug);
                }
                finally
                {
                    // Offsets are restored whatever the result, so later checks read with the
                    // usual fields.
                    Offsets.StorageAttackId = savedAttackId;
                    Offsets.TargetObj = savedTargetObj;
                    Offsets.TargetIsPtr = savedTargetIsPtr;
                    try { File.Delete(calFile); }
                    catch { }
                }
            }

            // pasek akcji odczytany z gry ma pierwszeństwo przed plikiem ustawień
            string optFile = Path.Combine(Path.GetTempPath(), "privevel_opt_" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                // Options file: bar 1 button 3 holds the chat text "exura san", and button 2 uses
                // item 23373 on oneself. In chatOff, "[" and "]" trigger those buttons, "F"
                // triggers button 6, which the file leaves unmapped, and "W" is bound to GoNorth.
                File.WriteAllText(optFile, "{\"hotkeyOptions\":{\"currentHotkeySetName\":\"T\",\"hotkeySets\":{\"T\":{\"actionBarOptions\":{\"mappings\":[{\"actionBar\":1,\"actionButton\":3,\"actionsetting\":{\"chatText\":\"exura san\"}},{\"actionBar\":1,\"actionButton\":2,\"actionsetting\":{\"useObject\":23373,\"useType\":\"UseOnYourself\"}}]},\"chatOff\":[{\"keysequence\":\"[\",\"actionsetting\":{\"action\":\"TriggerActionButton_1.3\"}},{\"keysequence\":\"]\",\"actionsetting\":{\"action\":\"TriggerActionButton_1.2\"}},{\"keysequence\":\"F\",\"actionsetting\":{\"action\":\"TriggerActionButton_1.6\"}},{\"keysequence\":\"W\",\"actionsetting\":{\"action\":\"GoNorth\"}}],\"chatOn\":[]}}}}");
                ClientHotkeys loaded = ClientHotkeys.Load(optFile, out string loadError);
                // The bar as read from the game: button 3 with spell 2, button 2 with item 268,
                // button 6 with the text "exori con".
                List<ActionButtonLive> live = new List<ActionButtonLive>
                {
                    new ActionButtonLive { Bar = 1, Button = 3, Kind = 1, SpellId = 2 },
                    new ActionButtonLive { Bar = 1, Button = 2, Kind = 2, ItemId = 268, UseCode = 1 },
                    new ActionButtonLive { Bar = 1, Button = 6, Kind = 3, Text = "exori con" }
                };
                // WithLive merges the live bar into the loaded bindings, and live entries take
                // precedence over the file.
                ClientHotkeys merged = loaded.WithLive(live);
                HotkeyAction open = merged.Find("[", false);
                HotkeyAction close = merged.Find("]", false);
                HotkeyAction fKey = merged.Find("F", false);
                HotkeyAction walk = merged.Find("W", false);
                // "[" becomes exura gran from spell ID 2, flagged Live and classed as a heal
                // spell.
                Check("pasek z gry: [ = exura gran (plik mowi exura san)",
                      open != null && open.Live && open.SpellWords == "exura gran" && open.Kind == ActionKind.HealSpell, open?.What);
                // "]" takes the live item 268 as a potion used on oneself, replacing the file's
                // item.
                Check("pasek z gry: ] = mana potion na siebie (plik: ultimate)",
                      close != null && close.ItemId == 268 && close.UseType == "UseOnYourself" && close.Kind == ActionKind.Potion, close?.What);
                // "F" gets the live text and is classed as an attack spell.
                Check("pasek z gry: F = exori con (w pliku pusty przycisk)",
                      fKey != null && fKey.SpellWords == "exori con" && fKey.Kind == ActionKind.AttackSpell, fKey?.What);
                // Merging must not unblock the movement binding.
                Check("pasek z gry: klawisz chodzenia dalej zablokowany", walk != null && walk.IsForbidden && merged.IsForbiddenKey("W"), "");
                Check("dane: czar nr 2 = exura gran, nr 111 = exori con",
                      GameData.SpellById(2)?.Words == "exura gran" && GameData.SpellById(111)?.Words == "exori con", "");
            }
            finally
            {
                try { File.Delete(optFile); }
                catch { }
            }

            // alarmy obserwowanych graczy i potworów, czat, synchronizacja reguł, automatyczne ustawienie, serwer ULTRA
            {
                // Watch lists: a comma-separated list of player names and one monster name.
                Profile pWatch = FakeProfile();
                pWatch.Alarms.WatchPlayers = true;
                pWatch.Alarms.WatchPlayerNames = "Wrog, Inny";
                pWatch.Alarms.WatchMonsters = true;
                pWatch.Alarms.WatchMonsterNames = "Demodras";
                BotEngine ew = new BotEngine();
                DateTime tw = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
                ew.Now = () => tw;
                List<string> al = new List<string>();
                ew.Alarm += m => al.Add(m);
                // The player's name differs from its list entry only in letter case.
                CreatureInfo enemy = new CreatureInfo { Id = 0x10000077, Name = "wrog", X = 102, Y = 100, Z = 7, Kind = CreatureKind.Player, HpPercent = 100 };
                // The player stands in the protection zone, which must not suppress watch alarms.
                Snapshot sWatch = Snap(100, 100, PlayerStates.ProtectionZone, 0, enemy, Mon(0x50000009, "Demodras", 3, 0));
                // Fifty checks 100 ms apart (5 s) must give exactly one alarm per watched
                // creature.
                for (int i = 0; i < 50; i++)
                {
                    ew.CheckAlarmsForTest(sWatch, pWatch);
                    tw = tw.AddMilliseconds(100);
                }
                Check("alarm: gracz z listy na ekranie (też w PZ, wielkość liter bez znaczenia), raz",
                      al.Count(x => x.Contains("gracz z listy: wrog")) == 1, string.Join(" | ", al));
                Check("alarm: potwór z listy na ekranie, raz", al.Count(x => x.Contains("potwór z listy: Demodras")) == 1, string.Join(" | ", al));

                BotEngine eChat = new BotEngine();
                // Real UTC time is fine here because PollChatKeys takes the time as an argument.
                DateTime t0 = DateTime.UtcNow;
                // The third argument carries the Enter state and the fifth the same-window flag.
                // Release then press opens the chat, and a held press changes nothing. Release
                // then press again closes it. A press with the fifth argument false leaves it
                // closed. Only a change from released to pressed toggles.
                eChat.PollChatKeys(IntPtr.Zero, false, false, false, true, t0);
                eChat.PollChatKeys(IntPtr.Zero, false, true, false, true, t0.AddMilliseconds(25));
                bool chatOpened = eChat.ChatOpen;
                eChat.PollChatKeys(IntPtr.Zero, false, true, false, true, t0.AddMilliseconds(50));
                eChat.PollChatKeys(IntPtr.Zero, false, false, false, true, t0.AddMilliseconds(75));
                eChat.PollChatKeys(IntPtr.Zero, false, true, false, true, t0.AddMilliseconds(100));
                bool chatAfterSecond = eChat.ChatOpen;
                eChat.PollChatKeys(IntPtr.Zero, false, false, false, true, t0.AddMilliseconds(125));
                eChat.PollChatKeys(IntPtr.Zero, false, true, false, false, t0.AddMilliseconds(150));
                bool chatOtherWindow = eChat.ChatOpen;
                Check("czat: Enter otwiera, drugi Enter zamyka, Enter w innym oknie nic", chatOpened && !chatAfterSecond && !chatOtherWindow, "");
                // TypesText holds for plain letters, digits, Space and "]", but not for F keys or
                // Ctrl combinations.
                Check("klawisze, ktore pisza tekst: R, 1, Spacja, ] tak; F1, Ctrl+R nie",
                      KeyStroke.Parse("R").TypesText && KeyStroke.Parse("1").TypesText && KeyStroke.Parse("Space").TypesText &&
                      KeyStroke.Parse("]").TypesText && !KeyStroke.Parse("F1").TypesText && !KeyStroke.Parse("Ctrl+R").TypesText, "");

                ClientHotkeys hSync1 = FakeHotkeys();
                // In the first bar F3 carries exura vita and F5 exura gran.
                hSync1.ChatOff.First(x => x.Key == "F3").SpellWords = "exura vita";
                hSync1.ChatOff.First(x => x.Key == "F5").SpellWords = "exura gran";
                Profile pSync = EmptyProfile();
                pSync.Heal.Add(new HealRule { Key = "F3", HpBelow = 50 });
                // known carries state between SyncRuleKeys calls, and every step below depends on
                // passing this same instance.
                Dictionary<object, string> known = new Dictionary<object, string>();
                // The first sync records the rule's spell as Ident "spell:exura vita".
                MainWindow.SyncRuleKeys(pSync, hSync1, false, known);
                Check("regula: zapamietany czar pod klawiszem", pSync.Heal[0].Ident == "spell:exura vita", pSync.Heal[0].Ident);
                // The second bar moves exura vita to F7.
                ClientHotkeys hSync2 = FakeHotkeys();
                hSync2.ChatOff.First(x => x.Key == "F7").SpellWords = "exura vita";
                hSync2.ChatOff.First(x => x.Key == "F5").SpellWords = "exura gran";
                // The rule follows its spell to F7 and exactly one change message comes back.
                List<string> changes = MainWindow.SyncRuleKeys(pSync, hSync2, false, known);
                Check("regula poszla za czarem: F3 -> F7", pSync.Heal[0].Key == "F7" && changes.Count == 1,
                      pSync.Heal[0].Key + " | " + string.Join(" | ", changes));
                // A manual key change to F5: the next sync keeps F5 and re-records Ident as the
                // spell now on F5.
                pSync.Heal[0].Key = "F5";
                MainWindow.SyncRuleKeys(pSync, hSync2, false, known);
                Check("gracz sam zmienil klawisz - regula zapamietuje nowy czar", pSync.Heal[0].Key == "F5" && pSync.Heal[0].Ident == "spell:exura gran",
                      pSync.Heal[0].Ident);
                // A bar without spell words: the first sync reports once, the second stays silent,
                // and the key stays F5.
                ClientHotkeys hSync3 = FakeHotkeys();
                List<string> gone1 = MainWindow.SyncRuleKeys(pSync, hSync3, false, known);
                List<string> gone2 = MainWindow.SyncRuleKeys(pSync, hSync3, false, known);
                Check("czar zniknal z paska: jedna informacja, regula bez zmian", pSync.Heal[0].Key == "F5" && gone1.Count == 1 && gone2.Count == 0,
                      string.Join(" | ", gone1));

                ClientHotkeys hAuto = FakeHotkeys();
                // Local helper that rebinds one FakeHotkeys entry to the given kind, words, item
                // and use type; Spell is looked up from the words, and What falls back to the
                // words, then to "".
                void SetKey(string key, ActionKind kind, string words = null, int item = 0, string use = null, string what = null)
                {
                    HotkeyAction action = hAuto.ChatOff.First(x => x.Key == key);
                    action.Kind = kind;
                    action.SpellWords = words;
                    action.ItemId = item;
                    action.UseType = use;
                    action.Spell = words != null ? GameData.Spell(words) : null;
                    action.What = what ?? words ?? "";
                }
                // A bar mixing two potions used on oneself, two heals, a support spell and attack
                // spells of several vocations.
                SetKey("F1", ActionKind.Potion, null, 7876, "UseOnYourself", "small health potion (na siebie)");
                SetKey("F2", ActionKind.Potion, null, 268, "UseOnYourself", "mana potion (na siebie)");
                SetKey("F3", ActionKind.HealSpell, "exura gran");
                SetKey("F4", ActionKind.AttackSpell, "exori tera");
                SetKey("F5", ActionKind.SupportSpell, "utani gran hur");
                SetKey("F6", ActionKind.AttackSpell, "exori con");
                SetKey("F7", ActionKind.AttackSpell, "exori san");
                SetKey("F8", ActionKind.AttackSpell, "exori gran frigo");
                SetKey("F9", ActionKind.AttackSpell, "exori gran tera");
                SetKey("F10", ActionKind.AttackSpell, "exori max frigo");
                SetKey("F11", ActionKind.AttackSpell, "exevo frigo hur");
                SetKey("F12", ActionKind.HealSpell, "exura");
                Profile pAuto = EmptyProfile();
                // With an empty vocation argument the vocation comes from the bar.
                Profile.AutoResult auto = pAuto.AutoSetup(hAuto, false, 100, 1260, "");
                // Expected vocation: druid.
                Check("auto: profesja druid z paska", auto.Vocation == "druid", auto.Vocation);
                // exori con and exori san land in Skipped and get no attack rule.
                Check("auto: exori con / exori san (paladyn) pominiete", auto.Skipped.Any(x => x.Contains("exori con")) &&
                      auto.Skipped.Any(x => x.Contains("exori san")) && !pAuto.Attack.Any(x => x.Key == "F6" || x.Key == "F7"),
                      string.Join(" | ", auto.Skipped));
                // exori max frigo is skipped at level 100.
                Check("auto: exori max frigo (poziom 250) pominiety na poz. 100", auto.Skipped.Any(x => x.Contains("exori max frigo")) &&
                      !pAuto.Attack.Any(x => x.Key == "F10"), "");
                // Exactly two heal rules, both enabled, with exura gran at a lower threshold than
                // exura.
                Check("auto: leczenie exura gran nizej niz exura, wlaczone", pAuto.Heal.Count == 2 && pAuto.Heal.All(x => x.Enabled) &&
                      pAuto.Heal.First(x => x.Key == "F3").HpBelow < pAuto.Heal.First(x => x.Key == "F12").HpBelow, "");
                // Exactly two potion rules: HP on F1, and mana on F2 at 55%.
                Check("auto: mikstury HP i mana wlaczone, mana dla maga 55%", pAuto.Potions.Count == 2 &&
                      pAuto.Potions.Any(x => x.Stat == "HP" && x.Key == "F1") &&
                      pAuto.Potions.Any(x => x.Stat == "Mana" && x.Key == "F2" && x.Below == 55), "");
                // The area spell on F11 needs no target and at least 3 monsters.
                Check("auto: fala (exevo frigo hur) bez celu, min. 3 potwory", pAuto.Attack.Any(x => x.Key == "F11" && !x.NeedTarget && x.MinMonsters == 3), "");
                // The strong F8 rule comes before F4 in the Attack list; list order decides which
                // eligible rule goes first, as the F10/F4 check showed.
                Check("auto: mocne uderzenia przed exori tera",
                      pAuto.Attack.ToList().FindIndex(x => x.Key == "F8") < pAuto.Attack.ToList().FindIndex(x => x.Key == "F4"), "");
                // F5's support spell serves both the haste rule and the paralyze slot; targeting
                // is enabled on Space.
                Check("auto: haste i paraliz na utani gran hur, targeting na Spacji", pAuto.HasteRule.Key == "F5" && pAuto.HasteRule.Enabled &&
                      pAuto.SlotRule("paralyze").Key == "F5" && pAuto.Targeting.Enabled && pAuto.Targeting.AttackNextKey == "Space", "");
                Profile pSorc = EmptyProfile();
                // A remembered vocation passed in wins over inference: no F8 or F11 rule is
                // created, while F4 is.
                Profile.AutoResult sorc = pSorc.AutoSetup(hAuto, false, 100, 1260, "sorcerer");
                Check("auto: profesja z pamieci (sorcerer) ma pierwszenstwo - czary druida pominiete", sorc.Vocation == "sorcerer" &&
                      !pSorc.Attack.Any(x => x.Key == "F8" || x.Key == "F11") && pSorc.Attack.Any(x => x.Key == "F4"),
                      string.Join(" | ", sorc.Skipped));
                // Every heal rule's Ident starts with "spell:" and every potion rule's with
                // "item:".
                Check("auto: reguly pamietaja czar (Ident)", pAuto.Heal.All(x => x.Ident.StartsWith("spell:")) &&
                      pAuto.Potions.All(x => x.Ident.StartsWith("item:")), "");

                // GameData.Server is static; it is saved here and restored in finally so later
                // checks see the original setting.
                string server = GameData.Server;
                try
                {
                    // Default server: references are captured before switching.
                    GameData.Server = "";
                    SpellInfo flam = GameData.Spell("exori flam");
                    SpellInfo vita = GameData.Spell("exura vita");
                    SpellInfo sd = GameData.Rune(3155);
                    SpellInfo frigo = GameData.Spell("exori gran frigo");
                    // The other server value: faster attack timings, unchanged heals, and lookups
                    // that return separate objects.
                    GameData.Server = "ultra";
                    SpellInfo flamU = GameData.Spell("exori flam");
                    SpellInfo vitaU = GameData.Spell("exura vita");
                    SpellInfo sdU = GameData.Rune(3155);
                    SpellInfo wallU = GameData.Rune(3180);
                    SpellInfo frigoU = GameData.Spell("exori gran frigo");
                    SpellInfo masFlamU = GameData.Spell("exevo gran mas flam");
                    SpellInfo sioU = GameData.Spell("exura sio \"Nick\"");
                    // exori flam has 2000/2000 ms by default and 1000/1000 on the other server.
                    Check("ULTRA: exori flam 1 s / grupa 1 s (BRIBETEC 2 s / 2 s)", flam.Cooldown == 2000 && flam.GroupCooldown == 2000 &&
                          flamU.Cooldown == 1000 && flamU.GroupCooldown == 1000, flamU.Cooldown + "/" + flamU.GroupCooldown);
                    // Strong frost spell: special group 8000 ms by default, 4000 on the other
                    // server with an own cooldown of 4000.
                    Check("ULTRA: exori gran frigo special 4 s (BRIBETEC 8 s)", frigo.Group2Cooldown == 8000 && frigoU.Group2Cooldown == 4000 &&
                          frigoU.Cooldown == 4000, frigoU.Cooldown + "/" + frigoU.Group2Cooldown);
                    Check("ULTRA: exevo gran mas flam 20 s", masFlamU.Cooldown == 20000, masFlamU.Cooldown.ToString());
                    // Heals are unchanged, and words with a nickname resolve to the base "exura
                    // sio" with its group cooldown.
                    Check("ULTRA: leczenie bez zmian (exura vita, exura sio z nickiem)", vitaU.Cooldown == vita.Cooldown &&
                          vitaU.GroupCooldown == vita.GroupCooldown && sioU != null && sioU.Words == "exura sio" &&
                          sioU.GroupCooldown == GameData.Spell("exura sio").GroupCooldown, "");
                    // Rune 3155 drops from 2000 to 1000 ms, while rune 3180 stays at 2000.
                    Check("ULTRA: SD 1 s (BRIBETEC 2 s), magic wall dalej 2 s", sd.Cooldown == 2000 && sdU.Cooldown == 1000 && sdU.GroupCooldown == 1000 &&
                          wallU.Cooldown == 2000 && wallU.GroupCooldown == 2000, "");
                    // The other server's lookup returns a different object, leaves the default
                    // one's values unchanged, and returns the same object on repeat lookups.
                    Check("ULTRA: dane BRIBETEC nietkniete (kopia, nie zmiana)", !ReferenceEquals(GameData.Spell("exori flam"), flam) &&
                          flam.Cooldown == 2000 && ReferenceEquals(GameData.Spell("exori flam"), flamU), "");
                    // Switching back returns the very same default object.
                    GameData.Server = "";
                    Check("XXXOTS po ULTRA: znowu 2 s", GameData.Spell("exori flam").Cooldown == 2000 && ReferenceEquals(GameData.Spell("exori flam"), flam), "");
                }
                finally
                {
                    GameData.Server = server;
                }
                // Targeting is allowed for both server values.
                Check("ULTRA: zasady jak na XXXOTS (targeting dozwolony)", ServerRules.TargetingAllowed("ultra") && ServerRules.TargetingAllowed(""), "");
                // A process name with the extra suffix maps to the other server, the plain name to
                // ""; a window on that server shows a server tag in ToString.
                Check("klient ULTRA rozpoznany po nazwie procesu", ClientWindow.ServerOfProcess("XXXOTSULTRA") == "ultra" &&
                      ClientWindow.ServerOfProcess("XXXOTS") == "" &&
                      new ClientWindow { Pid = 5, Title = "Tibia - Nick", Server = "ultra" }.ToString().Contains("(ULTRA)"), "");
                // Server is left out of the exported JSON but kept by CloneFor.
                Profile pUltra = new Profile { Character = "Nick", Server = "ultra" };
                Check("profil ULTRA: serwer nie trafia do pliku, kopia go zachowuje", !pUltra.ToExportJson().Contains("ultra") &&
                      pUltra.CloneFor("Inny").Server == "ultra", "");

                Profile pTrain = FakeProfile();
                // Obsolete mana-training entries placed in both Support and Buffs.
                pTrain.Support.Add(new SupportRule { Slot = "mana", Enabled = true, Key = "F9", Trigger = "Mana powyżej % (trening)", ManaPct = 90 });
                pTrain.Buffs.Add(new SupportRule { Slot = "buff", Enabled = true, Key = "F9", Trigger = "Mana powyżej % (trening)", ManaPct = 90 });
                // EnsureSupportSlots returns true when it removed them.
                bool cleaned = pTrain.EnsureSupportSlots();
                Check("trening many: stare pozycje usuniete z profilu", cleaned &&
                      !pTrain.Support.Any(x => x.Slot == "mana" || x.Trigger == "Mana powyżej % (trening)") &&
                      !pTrain.Buffs.Any(x => x.Trigger == "Mana powyżej % (trening)"), "");
                // The trigger is no longer among those offered.
                Check("trening many: nie ma go na liscie wyzwalaczy", !SupportTriggers.All.Contains("Mana powyżej % (trening)"), "");
                Profile pFresh = new Profile();
                // A new profile gets no "mana" slot.
                pFresh.EnsureSupportSlots();
                Check("trening many: nowy profil bez karty treningu", !pFresh.Support.Any(x => x.Slot == "mana"), "");
            }

            // mały tryb: wyłączanie części bota
            {
                Profile pPart = FakeProfile();
                // RunHeal off: heal spells stop, while the HP potion still fires at 30%.
                pPart.RunHeal = false;
                List<string> rp = Run(Snap(30, 100, PlayerStates.Haste, 0), 300, pPart);
                Check("maly tryb: leczenie wylaczone - bez F6/F3, mikstura dalej", !rp.Contains("F6") && !rp.Contains("F3") && rp.Contains("F1"), string.Join(",", rp));
                pPart = FakeProfile();
                // RunPotions off at HP and mana 30%: no F1 or F2, but F6 still goes out.
                pPart.RunPotions = false;
                rp = Run(Snap(30, 30, PlayerStates.Haste, 0), 300, pPart);
                Check("maly tryb: mikstury wylaczone - bez F1/F2, leczenie dalej", !rp.Contains("F1") && !rp.Contains("F2") && rp.Contains("F6"), string.Join(",", rp));
                pPart = FakeProfile();
                // RunSupport off under paralysis: no F8 or F5.
                pPart.RunSupport = false;
                rp = Run(Snap(100, 100, PlayerStates.Paralyze, 0), 500, pPart);
                Check("maly tryb: wsparcie wylaczone - bez haste/paralizu", !rp.Contains("F8") && !rp.Contains("F5"), string.Join(",", rp));
                pPart = FakeProfile();
                // Targeting off: no Space.
                pPart.Targeting.Enabled = false;
                rp = Run(Snap(100, 100, PlayerStates.Haste, 0, Mon(0x50000001, "Dragon", 3, 2)), 300, pPart);
                Check("maly tryb: targeting wylaczony - bez Space", !rp.Contains("Space"), string.Join(",", rp));
                // RunHeal through RunAlarms default to true and PausedParts to "".
                Check("maly tryb: nowy profil ma wszystko wlaczone", new Profile().RunHeal && new Profile().RunPotions && new Profile().RunSwap &&
                      new Profile().RunSupport && new Profile().RunAttack && new Profile().RunAlarms && new Profile().PausedParts == "", "");
                // JavaScriptSerializer round trip: RunAttack false persists and PausedParts names
                // the paused part "atak". A stored profile without these fields keeps the
                // defaults, all on.
                System.Web.Script.Serialization.JavaScriptSerializer js = new System.Web.Script.Serialization.JavaScriptSerializer();
                Profile pStored = js.Deserialize<Profile>(js.Serialize(new Profile { RunAttack = false }));
                Profile pOld = js.Deserialize<Profile>("{\"Character\":\"X\",\"Heal\":[]}");
                Check("maly tryb: wylacznik zapisuje sie w profilu, stary plik = wszystko wlaczone", !pStored.RunAttack && pStored.RunHeal &&
                      pOld.RunAttack && pOld.RunHeal && pStored.PausedParts == "atak", "");
            }

            // Sound.SelfCheck validates the alarm, start and stop sounds as WAV data.
            Check("dzwieki alarmu/startu/stopu to poprawne WAV", Sound.SelfCheck(), "");
            // Experience table spot checks: level 1 is 0, 2 is 100, 8 is 4200, 276 is 342870000.
            Check("exp na poziom: 1=0, 2=100, 8=4200, 276=342 870 000", MainWindow.ExpForLevel(1) == 0 && MainWindow.ExpForLevel(2) == 100 &&
                  MainWindow.ExpForLevel(8) == 4200 && MainWindow.ExpForLevel(276) == 342870000,
                  MainWindow.ExpForLevel(8) + " / " + MainWindow.ExpForLevel(276));
            // Parser: a modifier with a named key, numpad Enter as Return with Extended set, "]"
            // as valid, and F12.
            Check("parser: Ctrl+Space", KeyStroke.Parse("Ctrl+Space").Ctrl && KeyStroke.Parse("Ctrl+Space").Vk == System.Windows.Forms.Keys.Space, "");
            Check("parser: Num+Enter", KeyStroke.Parse("Num+Enter").Vk == System.Windows.Forms.Keys.Return && KeyStroke.Parse("Num+Enter").Extended, "");
            Check("parser: ]", KeyStroke.Parse("]").IsValid, "");
            Check("parser: F12", KeyStroke.Parse("F12").Vk == System.Windows.Forms.Keys.F12, "");
            // Arrow keys and numpad digits count as movement.
            Check("strzalki zablokowane", KeyStroke.Parse("Up").IsArrowOrNumpadMove && KeyStroke.Parse("Num+8").IsArrowOrNumpadMove, "");
            // Last line: "WSZYSTKO OK" when no check failed, otherwise the failure count.
            _out.AppendLine(_fail == 0 ? "WSZYSTKO OK" : "BLEDOW: " + _fail);
            return _out.ToString();
        }

        // Kiedy (ms od startu) i jaki klawisz naciśnięto (silnik co 40 ms przez symulowany zegar).
        internal static List<(int, string)> Cooldown(ClientHotkeys h, Profile pp, Func<int, Snapshot> snap, int ms, List<string> alarms = null)
        {
            // Like Run(Snapshot, ...), but the frame comes from a callback given the elapsed ms,
            // so state can change over time, and each press is stored with its time since start; a
            // press on the third tick is (80, "F6").
            BotEngine e = new BotEngine();
            DateTime t0 = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            DateTime t = t0;
            e.Now = () => t;
            List<(int, string)> press = new List<(int, string)>();
            // Records Shift but not Ctrl.
            e.SendKey = (c, k) => { press.Add(((int)(t - t0).TotalMilliseconds, (k.Shift ? "Shift+" : "") + k.Vk)); return true; };
            // Alarms are collected only when a list is passed.
            if (alarms != null) e.Alarm += a => alarms.Add(a);
            for (int elapsed = 0; elapsed < ms; elapsed += 40)
            {
                e.ActForTest(snap(elapsed), new ClientWindow { Hwnd = (IntPtr)1 }, h, pp);
                t = t.AddMilliseconds(40);
            }
            return press;
        }

        /// <summary>
        /// Same contents as EmptyProfile: FakeProfile without heal, potion, support and attack
        /// rules, targeting off and support slots ensured, so callers add only the rules under
        /// test.
        /// </summary>
        internal static Profile FakeProfileBase()
        {
            Profile pp = FakeProfile();
            pp.Heal.Clear(); pp.Potions.Clear(); pp.Support.Clear(); pp.Attack.Clear();
            pp.Targeting.Enabled = false;
            pp.EnsureSupportSlots();
            return pp;
        }

        /// <summary>
        /// Starts from FakeHotkeys and attaches GameData spell data to each named key, setting
        /// SuggestedCooldown to the spell's cooldown. Kind, SpellWords and What stay as FakeHotkeys
        /// set them. Each key must exist in the ChatOff list, or First throws. The words must be
        /// known to GameData, since a null Spell throws on .Cooldown.
        /// </summary>
        internal static ClientHotkeys HotkeysWith((string key, string words)[] spells)
        {
            ClientHotkeys h = FakeHotkeys();
            foreach ((string key, string words) in spells)
            {
                HotkeyAction a = h.ChatOff.First(x => x.Key == key);
                a.Spell = GameData.Spell(words);
                a.SuggestedCooldown = a.Spell.Cooldown;
            }
            return h;
        }
    }
}
