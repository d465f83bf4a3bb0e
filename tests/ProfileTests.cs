/*
 * Tests Profile storage and setup. This covers saving and loading per server folder, backups, and
 * export/import JSON without character identity. It also covers independent clones, support-slot
 * normalization, and the AutoSetup and SuggestFrom routines that build rules from a hotkey bar.
 * Bar() builds a fixed fake bar on Kit.FakeHotkeys that the last two tests share. Tests that write
 * to disk use unique names and delete their files in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PriveVel.Tests
{
    public class ProfileTests
    {
        /// <summary>Kit.FakeHotkeys with F1..F12 set like SelfTest's SetKey.</summary>
        private static ClientHotkeys Bar()
        {
            ClientHotkeys h = Kit.FakeHotkeys();
            // Set overwrites an existing chat-off entry and throws if the key is not in the
            // fixture. The caller chooses the kind, while the Spell data is taken from GameData by
            // the words.
            void Set(string key, ActionKind kind, string words, int item = 0, string what = null)
            {
                HotkeyAction a = h.ChatOff.First(x => x.Key == key);
                a.Kind = kind; a.SpellWords = words; a.Spell = words != null ? GameData.Spell(words) : null; a.ItemId = item; a.What = what ?? words ?? "";
                a.UseType = item > 0 ? "UseOnYourself" : null;
            }
            Set("F1", ActionKind.Potion, null, 266, "health potion");
            Set("F2", ActionKind.Potion, null, 268, "mana potion");
            Set("F3", ActionKind.HealSpell, "exura gran");
            Set("F4", ActionKind.AttackSpell, "exori tera");
            Set("F5", ActionKind.SupportSpell, "utani gran hur");
            Set("F6", ActionKind.AttackSpell, "exori con");
            Set("F7", ActionKind.AttackSpell, "exori max frigo");
            Set("F8", ActionKind.AttackSpell, "exori gran frigo");
            Set("F9", ActionKind.AttackSpell, "exevo frigo hur");
            Set("F10", ActionKind.HealSpell, "exana pox");
            Set("F11", ActionKind.HealSpell, "exura sio \"Kapibara\"");
            Set("F12", ActionKind.HealSpell, "exura");
            h.ChatOff.RemoveAll(x => x.Key == "Shift+F2" || x.Key == "Shift+F4");   // jeden amulet, jeden pierścień
            h.ChatOff.Add(new HotkeyAction { Key = "Shift+F5", Kind = ActionKind.Potion, ItemId = 3577, UseType = "Use", What = "meat" });
            h.ChatOff.Add(new HotkeyAction { Key = "Shift+F6", Kind = ActionKind.AttackSpell, ItemId = 3155, UseType = "UseOnTarget",
                                             Spell = GameData.Rune(3155), What = "sudden death rune" });
            return h;
        }

        [Fact]
        public void SavedProfileLoadsBacksUpAndIsListedPerServer()
        {
            // The unique suffix keeps this profile from clashing with real profiles or other runs.
            string name = "ProfTest " + Guid.NewGuid().ToString("N").Substring(0, 8);
            string file = Path.Combine(Profile.FolderFor(""), name + ".json");
            string backups = Path.Combine(Profile.FolderFor(""), "kopie");
            try
            {
                Profile p = Kit.FakeProfile();
                p.Character = name;
                p.RunAttack = false;
                p.Heal[1].Enabled = false;
                p.AmuletSwap.LowKey = "Shift+F1";
                Assert.True(p.Save());
                Assert.Contains(name, Profile.SavedCharacters(""));
                // SavedCharacters lists only the given server's folder.
                Assert.DoesNotContain(name, Profile.SavedCharacters("ultra"));

                Profile back = Profile.Load(name, "");
                Assert.Equal(name, back.Character);
                Assert.Equal(p.Heal.Select(h => (h.Key, h.Enabled)), back.Heal.Select(h => (h.Key, h.Enabled)));
                Assert.Equal("Shift+F1", back.AmuletSwap.LowKey);
                // RunAttack = false comes back as the paused part "atak".
                Assert.Equal("atak", back.PausedParts);
                Assert.Equal("F8", back.Support[0].Key);            // stary wpis „Paraliż” trafia do swojego slotu

                // Ta sama nazwa na ULTRA to osobny, nowy profil; LoadExisting bez pliku daje null.
                Profile ultra = Profile.Load(name, "ultra");
                Assert.True(ultra.IsEmpty);
                Assert.Equal("ultra", ultra.Server);
                Assert.Null(Profile.LoadExisting(name, "ultra"));

                p.Backup("przed-testem");
                Assert.Contains(Directory.GetFiles(backups, name + "*"), f => f.Contains("przed-testem"));

                File.WriteAllText(file, "{ uszkodzony");
                // Load returns null for a corrupt file, whereas a missing file gives an empty
                // profile.
                Assert.Null(Profile.Load(name, ""));
                Assert.Null(Profile.LoadExisting(name, ""));

                // Plik, którego nie da się zapisać (w jego miejscu jest folder).
                File.Delete(file);
                // A directory at the file's path makes Save fail; the finally block removes either
                // form.
                Directory.CreateDirectory(file);
                Assert.False(p.Save());
            }
            finally
            {
                if (Directory.Exists(file)) Directory.Delete(file);
                if (File.Exists(file)) File.Delete(file);
                foreach (string f in Directory.GetFiles(backups, name + "*")) File.Delete(f);
            }
        }

        [Fact]
        public void ExportLeavesOutCharacterAndImportRejectsOtherFiles()
        {
            Profile p = Kit.FakeProfile();
            p.Character = "Moj EK";
            p.Server = "ultra";
            p.Friends.Add(new FriendHealRule { Name = "Kapibara", Key = "F9" });
            // The export leaves out the character name and the server.
            string json = p.ToExportJson();
            Assert.False(json.Contains("Moj EK") || json.Contains("Character") || json.Contains("ultra"));

            Profile q = Profile.FromExportJson(json, "Nowy");
            // The import takes the new character name and always has an empty server.
            Assert.Equal(("Nowy", "", 3, "Kapibara"), (q.Character, q.Server, q.Heal.Count, q.Friends[0].Name));
            // Support is filled up to the five fixed slots, in this order.
            Assert.Equal(new[] { "paralyze", "haste", "ring", "amulet", "poison" }, q.Support.Take(5).Select(s => s.Slot));

            // A partial export is filled in: a heal rule without HpBelow gets 70, null buff
            // entries are dropped, null sections become objects, and Support gets its five slots.
            Profile part = Profile.FromExportJson("{\"Buffs\":[null],\"Alarms\":null,\"RingSwap\":null,\"Heal\":[{\"Key\":\"F3\"}]}", "X");
            Assert.Equal((70, 0, 5), (part.Heal.Single().HpBelow, part.Buffs.Count, part.Support.Count));
            Assert.True(part.Alarms != null && part.RingSwap != null);

            // JSON with no profile section, anything that is not an object, or a file with only
            // Character is rejected with null.
            foreach (string bad in new[] { "{\"cos\":1}", "nie json", "[1,2]", "null", "\"Heal\"", "{\"Character\":\"A\"}" })
                Assert.Null(Profile.FromExportJson(bad, "X"));
        }

        [Fact]
        public void CloneIsIndependentAndKeepsServer()
        {
            Profile p = Kit.FakeProfile();
            p.Server = "ultra";
            p.EnsureSupportSlots();
            // CloneFor copies deeply, so clearing lists and changing nested objects in the clone
            // leaves the original as it was.
            Profile c = p.CloneFor("Inna");
            c.Heal.Clear();
            c.Support[0].Key = "F1";
            c.Targeting.Ignore = "Dragon";
            c.Alarms.LowCap = true;
            c.RingSwap.LowKey = "Shift+F3";
            Assert.Equal(("Inna", "ultra"), (c.Character, c.Server));
            Assert.Equal((3, "F8", "Rat", false, ""), (p.Heal.Count, p.Support[0].Key, p.Targeting.Ignore, p.Alarms.LowCap, p.RingSwap.LowKey));
        }

        [Fact]
        public void SupportSlotsStandInPlaceAndTrainingIsRemoved()
        {
            Profile p = Kit.FakeProfile();   // wpisy bez slotu: F8 Paraliż, F5 Brak haste, Ctrl+L Co X sekund
            p.Support.Insert(0, new SupportRule { Slot = "amulet", Key = "Shift+F1", Trigger = "Brak amuletu" });
            p.Support.Add(new SupportRule { Slot = "mana", Key = "F9", Trigger = "Mana powyżej % (trening)" });
            p.Buffs.Add(new SupportRule { Slot = "buff", Key = "F9", Trigger = "Mana powyżej % (trening)" });
            p.Buffs.Add(new SupportRule { Slot = "buff", Key = "F11", Trigger = "Co X sekund" });

            // The call returns true because it changed the list. Unslotted rules move into the
            // paralyze and haste slots by their trigger, and the amulet rule moves from the front
            // into its slot. Ring and poison become empty, disabled slots, and the timed rule
            // stays after them with an empty slot. Training rules vanish from both Support and
            // Buffs.
            Assert.True(p.EnsureSupportSlots());
            Assert.Equal(new[] { "F8", "F5", "", "Shift+F1", "", "Ctrl+L" }, p.Support.Select(s => s.Key));
            Assert.Equal(new[] { "paralyze", "haste", "ring", "amulet", "poison", "" }, p.Support.Select(s => s.Slot));
            Assert.False(p.Support[2].Enabled || p.Support[4].Enabled);
            Assert.True(p.HasteRule == p.Support[1] && p.AmuletRule == p.Support[3]);
            Assert.Equal("F11", p.Buffs.Single().Key);

            // A second call finds nothing to change and returns false.
            Assert.False(p.EnsureSupportSlots());
            Assert.Equal(6, p.Support.Count);
        }

        [Fact]
        public void AutoSetupBuildsRulesFromTheBar()
        {
            Profile p = Kit.FakeProfile();
            p.Alarms.LowCap = true;
            p.RingSwap.Enabled = true;
            p.RingSwap.LowKey = "Shift+F3";
            // The empty vocation argument makes AutoSetup deduce druid from the bar's spells.
            // Spells of other vocations, spells beyond the level and non-combat items are reported
            // as skipped.
            Profile.AutoResult r = p.AutoSetup(Bar(), false, 100, 1000, "");

            Assert.Equal("druid", r.Vocation);
            Assert.Contains(r.Skipped, s => s.Contains("exori con") && s.Contains("paladin"));
            Assert.Contains(r.Skipped, s => s.Contains("exori max frigo") && s.Contains("250"));
            Assert.Contains(r.Skipped, s => s.StartsWith("Shift+F5 meat"));
            Assert.True(p.Alarms.LowCap);                // alarmy zostają
            // Only healing spells go to Heal, with the stronger one at the lower threshold. Exana
            // pox goes to the poison slot, and the quoted heal goes to Friends.
            Assert.Equal(new[] { "F3", "F12" }, p.Heal.Select(h => h.Key));
            Assert.True(p.Heal[0].HpBelow < p.Heal[1].HpBelow);
            Assert.Equal("Kapibara", p.Friends.Single().Name);
            Assert.Equal(55, p.Potions.Single(x => x.Stat == "Mana").Below);
            // fala (bez celu, 3 potwory), mocne uderzenie, zwykłe (runa na cel na końcu: 0 many)
            Assert.Equal(new[] { "F9", "F8", "F4", "Shift+F6" }, p.Attack.Select(a => a.Key));
            Assert.Equal((false, 3), (p.Attack[0].NeedTarget, p.Attack[0].MinMonsters));
            // F5 fills both the paralyze and haste slots. The ring slot takes the RingSwap key but
            // stays disabled, because ring swapping is on.
            Assert.Equal(new[] { "F5", "F5", "Shift+F3", "Shift+F1", "F10" }, p.Support.Select(s => s.Key));
            Assert.False(p.RingRule.Enabled);            // zamiana pierścienia jest włączona
            Assert.True(p.AmuletRule.Enabled && p.SlotRule("poison").Enabled && p.SlotRule("paralyze").Enabled);
            Assert.Equal(("Space", "Space", true), (r.TargetKey, p.Targeting.AttackNextKey, p.Targeting.Enabled));
            Assert.Equal((3, 2, 4, 5), (r.Heal, r.Potions, r.Attack, r.Support));
            Assert.Equal(("spell:exori tera", "item:3155", true), (p.Attack[2].Ident, p.Attack[3].Ident, p.Attack[3].NeedTarget));
            // Analyze with null hotkeys runs without key data, and the new profile raises neither
            // a ring warning nor a missing-key warning.
            Assert.DoesNotContain(ConfigCheck.Analyze(p, null), w => w.Contains("pierścienia") || w.Contains("nie ma wybranego klawisza"));

            // Profesja z gry wygrywa; rycerz: mikstura many 35%, bez czarów druida, runa zostaje.
            Profile k = Kit.FakeProfile();
            // The vocation text from the game overrides the bar. As a knight, every druid spell is
            // dropped and only the rune attack remains.
            k.AutoSetup(Bar(), false, 0, 0, "Elite Knight");
            Assert.Equal("Shift+F6", k.Attack.Single().Key);
            Assert.Equal(35, k.Potions.Single(x => x.Stat == "Mana").Below);
        }

        [Fact]
        public void SuggestionsAddOnlyWhatTheProfileLacksAndStayOff()
        {
            ClientHotkeys bar = Bar();
            Profile p = new Profile { Character = "T" };
            p.Heal.Add(new HealRule { Key = "F3" });                                   // klawisz już użyty
            p.Attack.Add(new AttackRule { Key = "F2", Ident = "spell:exori tera" });   // czar już w regule
            // SuggestFrom skips keys the profile already uses and idents already in a rule. For
            // example, exori tera is not added under F4 because a rule under F2 already names it.
            int n = p.SuggestFrom(bar, false);

            Assert.Equal(new[] { "F3", "F12" }, p.Heal.Select(h => h.Key));
            Assert.DoesNotContain(p.Attack, a => a.Key == "F4");
            Assert.Contains(p.Attack, a => a.Key == "F7");                            // bez filtra poziomu
            Assert.Equal("F5", p.HasteRule.Key);
            Assert.False(p.Heal.Skip(1).Any(h => h.Enabled) || p.Attack.Skip(1).Any(a => a.Enabled) ||
                         p.Potions.Any(x => x.Enabled) || p.Support.Any(s => s.Enabled) || p.Friends.Any(f => f.Enabled));
            Assert.Equal(13, n);   // F12, sio, mikstura HP (F2 zajęty), 4 czary ataku, runa, haste+paraliż, pox, pierścień, amulet
            // A second call finds nothing left to add.
            Assert.Equal(0, p.SuggestFrom(bar, false));
        }
    }
}
