/*
 * Exercises ClientHotkeys loaded from the client options fixture. It holds two tables that map key
 * names to HotkeyAction entries: the bool argument of Resolve, Find, EquipItem, KeyForIdent and
 * KeyForAction picks the chat-on table (true) or the chat-off table (false). WithLive lays
 * action-bar buttons read from the running client over a new object and leaves the loaded one
 * untouched. The tests also cover KeyStroke parsing of client key names, the forbidden and known
 * key checks, ConfigCheck warnings for a Profile, and the KeyOrder sorting used for key lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Keys = System.Windows.Forms.Keys;

namespace PriveVel.Tests
{
    public class HotkeysTests
    {
        /// <summary>
        /// Every test loads its own instance, so changes made in one test never reach another.
        /// </summary>
        private static ClientHotkeys Load() { return Kit.LoadClientOptions(); }

        [Fact]
        public void LoadResolvesEveryKeyOfTheCurrentSet()
        {
            var h = Load();
            Assert.Equal("Druid", h.SetName);
            Assert.True(h.ChatModeOn);

            // The key name is trimmed and matched without regard to case.
            var potion = h.Resolve(" f2 ", false);                       // przez przycisk 1.2 paska akcji
            Assert.Equal((ActionKind.Potion, 268, "UseOnYourself"), (potion.Kind, potion.ItemId, potion.UseType));
            Assert.EndsWith(" (na siebie)", potion.What);
            Assert.Equal("item:268", ClientHotkeys.IdentOf(potion));
            Assert.EndsWith(" (na cel)", h.Resolve("Ctrl+Shift+F3", false).What);
            Assert.Equal(ActionKind.Text, h.Resolve("F6", false).Kind);
            Assert.Equal("SelectUseTarget", h.Resolve("F4", false).UseType);

            // ten sam klawisz, inne tabele czatu
            Assert.Equal(3081, h.EquipItem("Shift+F1", false));
            Assert.Equal(3048, h.EquipItem("shift+f1", true));
            // F2 holds a potion rather than equipment, so EquipItem returns 0 for it.
            Assert.Equal(0, h.EquipItem("F2", false));
            Assert.Equal(7876, h.Resolve("F1", true).ItemId);
            // KeyForIdent searches only the chosen table. The same item id is therefore F1 with
            // chat on and Ctrl+Shift+F3 with chat off.
            Assert.Equal("F1", h.KeyForIdent("item:7876", true));
            Assert.Equal("Ctrl+Shift+F3", h.KeyForIdent("item:7876", false));

            Assert.Equal("Ctrl+Space", h.KeyForAction("AttackNextTarget", false));
            // The chat-on table has no key for this action, and the lookup gives null rather than
            // borrowing the key from the other table.
            Assert.Null(h.KeyForAction("AttackNextTarget", true));
            Assert.True(h.Find("Ctrl+Space", false).Selectable);
            // Shift+F12 is present in the table but cannot be chosen; the same key is also on the
            // forbidden list in ForbiddenAndKnownKeys.
            Assert.False(h.Find("Shift+F12", false).Selectable);
            Assert.Equal(ActionKind.Movement, h.Find("W", false).Kind);

            // pusty przycisk: klawisz jest w tabeli, ale nic nie odpala i nie trafia na listy
            Assert.NotNull(h.Find("F5", false));
            // Find still returns the empty entry while Resolve gives null. Resolve is the call to
            // use when the key must actually do something.
            Assert.Null(h.Resolve("F5", false));
            Assert.False(h.Find("F5", false).Selectable);
            Assert.Equal(0, h.KnownCooldownMs("F5", false));
            Assert.Equal("", ClientHotkeys.IdentOf(h.Find("F5", false)));
        }

        [Fact]
        public void SpellsGetKindAndFollowTheLiveBar()
        {
            var h = Load();
            var vita = h.Resolve("F1", false);                            // tekst „exura vita” na przycisku 1.1
            Assert.Equal((ActionKind.HealSpell, "exura vita"), (vita.Kind, vita.SpellWords));
            Assert.Equal("F1", h.KeyForIdent("spell:exura vita", false));

            // A live Kind 1 button with a SpellId resolves as a spell. The LiveBar test pairs Kind
            // 2 with an item and its UseCode, and Kind 3 with text.
            var live = h.WithLive(new List<ActionButtonLive> { new ActionButtonLive { Bar = 1, Button = 1, Kind = 1, SpellId = 2 } });
            Assert.Equal("spell:exura gran", ClientHotkeys.IdentOf(live.Resolve("F1", false)));
            // Once the live bar replaces button 1.1, the spell from the file is no longer
            // reachable through any key.
            Assert.Null(live.KeyForIdent("spell:exura vita", false));
        }

        [Fact]
        public void SettingsCheckWarnsFromTheLoadedKeys()
        {
            var p = new Profile { ChatMode = "off" };
            p.Attack.Add(new AttackRule { Key = "F4" });
            p.Heal.Add(new HealRule { Key = "F13", HpBelow = 50 });
            var w = ConfigCheck.Analyze(p, Load());
            Assert.Contains(w, x => x.Contains("F4") && x.Contains("Use on target"));      // SelectUseTarget
            Assert.Contains(w, x => x.Contains("F4") && x.Contains("WYŁĄCZONYM"));         // klient ma czat włączony
            Assert.Contains(w, x => x.Contains("F13") && x.Contains("nie ma w skrótach"));
        }

        [Fact]
        public void SettingsCheck_KeyTwice_NoKey_FullThreshold_SpellBeyondTheCharacter_CleanProfileSilent()
        {
            // FakeHotkeys returns a mutable fixture; First throws if the fixture has no F7 entry.
            var h = Kit.FakeHotkeys();
            h.ChatOff.First(x => x.Key == "F7").SpellWords = "exori max frigo";      // poziom 250, 100 many
            var p = SelfTest.FakeProfileBase();
            p.Heal.Add(new HealRule { Key = "F3", HpBelow = 70 });
            p.Potions.Add(new PotionRule { Key = "F1", Stat = "HP", Below = 50 });
            p.Attack.Add(new AttackRule { Key = "F7" });
            // With level 250 and mana unchanged, the first pass must give no warnings at all. That
            // baseline makes every warning in the second pass attributable to one of the changes
            // below.
            var me = Kit.Snap(100, 100, PlayerStates.None, 0);
            me.Level = 250;
            Assert.Empty(ConfigCheck.Analyze(p, h, me));

            // Each change adds exactly one warning, five in total: lower level, lower max mana,
            // "f1" colliding with the potion's "F1" despite the different case, a 100% heal
            // threshold, and a potion rule without a key.
            me.Level = 100;
            me.MaxMana = 50;
            p.Heal.Add(new HealRule { Key = "f1", HpBelow = 100 });
            p.Potions.Add(new PotionRule { Key = "", Stat = "Mana", Below = 40 });
            var w = ConfigCheck.Analyze(p, h, me);
            // The duplicate-key message lists the heal rule first and uses its spelling, "f1".
            Assert.Contains(w, x => x.StartsWith("Klawisz f1 jest w kilku regułach naraz: Leczenie (HP ≤ 100%), Mikstura HP (≤ 50%)"));
            Assert.Contains("Mikstura Mana (≤ 40%) jest włączone, ale nie ma wybranego klawisza.", w);
            Assert.Contains(w, x => x.StartsWith("Leczenie z progiem HP ≤ 100%"));
            Assert.Contains(w, x => x.Contains("„exori max frigo” (Atak) wymaga poziomu 250, a postać ma 100"));
            Assert.Contains(w, x => x.Contains("„exori max frigo” (Atak) kosztuje 100 many, a postać ma maks. 50"));
            Assert.Equal(5, w.Count);
        }

        [Fact]
        public void MissingBrokenOrSetlessFileGivesNullAndError()
        {
            // A random file name in the temp folder is sure to be missing. Load reports this by
            // returning null and an error text in the out parameter, without throwing.
            Assert.Null(ClientHotkeys.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"), out string e1));
            Assert.Contains("Nie znaleziono", e1);
            string bad = Path.GetTempFileName();
            try
            {
                File.WriteAllText(bad, "{ nie json");
                Assert.Null(ClientHotkeys.Load(bad, out string e2));
                Assert.Contains("Nie udało się odczytać", e2);
                // The JSON is valid, but currentHotkeySetName names a set missing from hotkeySets.
                // Load fails, and the error quotes the missing name.
                File.WriteAllText(bad, "{\"hotkeyOptions\":{\"currentHotkeySetName\":\"X\",\"hotkeySets\":{\"Y\":{}}}}");
                Assert.Null(ClientHotkeys.Load(bad, out string e3));
                Assert.Contains("„X”", e3);
            }
            finally { File.Delete(bad); }
        }

        [Fact]
        public void LiveBarReplacesMappedKeysAndKeepsBlocks()
        {
            var file = Load();
            var live = file.WithLive(new List<ActionButtonLive>
            {
                new ActionButtonLive { Bar = 1, Button = 5, Kind = 2, ItemId = 3155, UseCode = 2 },   // pusty w pliku
                new ActionButtonLive { Bar = 1, Button = 2, Kind = 3, Text = "hej" },
                new ActionButtonLive { Bar = 2, Button = 1, Kind = 3, Text = "nikt tego nie mapuje" },
            });

            // A live button fills its key in both chat tables: F5 is empty in the file, yet it
            // resolves with chat on. The bar 2 button is mapped to no key and is not counted.
            var f5 = live.Resolve("F5", true);
            Assert.True(f5.Live && f5.Selectable);
            Assert.Equal((3155, "UseOnTarget"), (f5.ItemId, f5.UseType));
            Assert.Equal(ActionKind.Text, live.Resolve("F2", false).Kind);
            Assert.Equal(2, live.LiveButtons);                        // F5 (oba tryby) i F2
            // Keys that no live button covers keep their file entries, with Live false.
            Assert.False(live.Find("Shift+F1", false).Live);
            // Forbidden keys stay forbidden after the live overlay.
            Assert.True(live.IsForbiddenKey("W") && live.IsForbiddenKey("Ctrl+W"));

            // plik zostaje bez zmian
            Assert.Null(file.Resolve("F5", true));
            Assert.Equal(268, file.Resolve("F2", false).ItemId);
            Assert.Equal(0, file.LiveButtons);
        }

        [Fact]
        public void ForbiddenAndKnownKeys()
        {
            var h = Load();
            // Movement keys, arrows, numpad moves and hard-blocked combinations are all forbidden.
            // The input is trimmed and its case ignored, as " w" shows.
            foreach (var k in new[] { " w", "Shift+F12", "Ctrl+W", "Alt+F4", "Shift+Alt+F4", "Ctrl+L", "Up", "Num+8" })
                Assert.True(h.IsForbiddenKey(k), k);
            foreach (var k in new[] { "F1", "Ctrl+Space", "Num+5", "F13" })
                Assert.False(h.IsForbiddenKey(k), k);

            Assert.True(h.IsKnownKey("ctrl+w"));                       // tylko w tabeli czatu
            // Modifiers match regardless of the order in which they are written.
            Assert.True(h.IsKnownKey("Shift+Ctrl+F3"));                // modyfikatory w innej kolejności
            Assert.False(h.IsKnownKey("F13"));
            Assert.False(h.IsKnownKey(""));
        }

        [Fact]
        public void ParsesClientKeyNames()
        {
            // Parse trims the text and ignores the case and order of modifiers.
            var k = KeyStroke.Parse(" shift+CTRL+f1 ");
            Assert.Equal((Keys.F1, true, true, false), (k.Vk, k.Ctrl, k.Shift, k.Alt));
            var names = new Dictionary<string, Keys>
            {
                { "F12", Keys.F12 }, { "q", Keys.Q }, { "7", Keys.D7 }, { "Space", Keys.Space }, { "Enter", Keys.Return },
                { "Escape", Keys.Escape }, { "Left", Keys.Left }, { "[", Keys.OemOpenBrackets }, { "]", Keys.OemCloseBrackets },
                { "Num+0", Keys.NumPad0 }, { "Num+9", Keys.NumPad9 }, { "Alt++", Keys.Oemplus },
            };
            foreach (var n in names) Assert.Equal(n.Value, KeyStroke.Parse(n.Key).Vk);
            // Num+Enter gives the same virtual key as Enter but is flagged Extended, which tells
            // the two apart.
            Assert.True(KeyStroke.Parse("Num+Enter").Extended && KeyStroke.Parse("Num+Enter").Vk == Keys.Return);
            Assert.False(KeyStroke.Parse("Enter").Extended);
            // Bad input, including null, yields a KeyStroke with IsValid false instead of
            // throwing.
            foreach (var bad in new[] { "", null, "Ctrl+", "Foo", "F0", "Num+X" })
                Assert.False(KeyStroke.Parse(bad).IsValid, bad ?? "null");

            // Arrows and numpad moves count even with modifiers held. Num+5 is not a move and W is
            // not either.
            Assert.True(KeyStroke.Parse("Down").IsArrowOrNumpadMove && KeyStroke.Parse("Ctrl+Num+1").IsArrowOrNumpadMove);
            Assert.False(KeyStroke.Parse("Num+5").IsArrowOrNumpadMove || KeyStroke.Parse("W").IsArrowOrNumpadMove);

            // Hard blocking needs Alt with F4, or Ctrl with L; extra modifiers keep it blocked,
            // while Shift+F4, L and Alt+L are not blocked.
            Assert.True(KeyStroke.Parse("Ctrl+Alt+Shift+F4").IsHardBlocked && KeyStroke.Parse("Ctrl+Shift+L").IsHardBlocked);
            Assert.False(KeyStroke.Parse("Shift+F4").IsHardBlocked || KeyStroke.Parse("L").IsHardBlocked || KeyStroke.Parse("Alt+L").IsHardBlocked);

            // Keys that type text are printable keys pressed alone or with Shift, numpad digits
            // included. Ctrl or Alt combinations, function keys, Enter and arrows do not type
            // text.
            foreach (var t in new[] { "R", "Shift+R", "1", "Space", "]", "Num+3" }) Assert.True(KeyStroke.Parse(t).TypesText, t);
            foreach (var t in new[] { "F1", "Ctrl+R", "Alt+1", "Enter", "Up" }) Assert.False(KeyStroke.Parse(t).TypesText, t);
        }

        [Fact]
        public void KeyListOrder()
        {
            // KeySort produces strings that are compared ordinally. The expected order is plain
            // function keys by number (F2 before F10), then other plain keys, then Shift
            // combinations, then Ctrl combinations.
            var sorted = new[] { "Ctrl+F1", "F10", "A", "F2", "Shift+F1", "F1", "]", "Shift+A" }
                .OrderBy(KeyOrder.KeySort, StringComparer.Ordinal);
            Assert.Equal("F1,F2,F10,A,],Shift+F1,Shift+A,Ctrl+F1", string.Join(",", sorted));
            Assert.True(KeyOrder.Group(ActionKind.HealSpell) < KeyOrder.Group(ActionKind.Potion) &&
                        KeyOrder.Group(ActionKind.AttackSpell) < KeyOrder.Group(ActionKind.Text));
        }
    }
}
