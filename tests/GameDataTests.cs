/*
 * Checks the static GameData lookups: spells by their spoken words or numeric id, runes and item
 * names by item id, SameItem pairing, and how the static Server setting swaps in per-server copies
 * of spell data. The second test changes that shared static value, so it saves it first and
 * restores it in a finally block.
 */
using Xunit;

namespace PriveVel.Tests
{
    public class GameDataTests
    {
        [Fact]
        public void SpellsRunesAndItemsResolve()
        {
            Assert.Equal("Heal Friend", GameData.Spell("exura sio \"Nick\"").Name);
            Assert.Equal("exura sio", GameData.Spell(" exura sio ").Words);
            Assert.Equal("exura", GameData.Spell("exura siox").Words);
            Assert.Null(GameData.Spell("exuraa"));
            Assert.Equal("exura gran", GameData.SpellById(2).Words);
            Assert.Equal("exori con", GameData.SpellById(111).Words);
            SpellInfo vita = GameData.Spell("exura vita");
            Assert.True(vita.Level == 30 && vita.Mana == 160 && vita.Group == "healing");
            Assert.Equal(new[] { "druid", "sorcerer" }, vita.Voc);
            SpellInfo frigo = GameData.Spell("exori gran frigo");
            // A spell without a second group has Group2 as an empty string, not null.
            Assert.True(frigo.Group2 == "special" && frigo.Group2Cooldown == 8000 && GameData.Spell("exori tera").Group2 == "");
            Assert.Equal(600000, GameData.Spell("exura gran ico").Cooldown);
            Assert.Equal(2000, GameData.Rune(3155).Cooldown);
            // Rune returns null for an item that is not a rune, yet ItemName on the next line
            // still names the same id.
            Assert.Null(GameData.Rune(3081));
            Assert.Equal("stone skin amulet", GameData.ItemName(3081));
            Assert.Equal("ultimate mana potion", GameData.ItemName(23373));
            // An unknown id gets a fallback name built from the id instead of null.
            Assert.Equal("przedmiot #999999", GameData.ItemName(999999));
            Assert.True(GameData.SameItem(3051, 3088) && GameData.SameItem(3089, 3052) && GameData.SameItem(3048, 3048));
            Assert.False(GameData.SameItem(3051, 3052) || GameData.SameItem(3048, 3081) || GameData.SameItem(0, 3088));
        }

        [Fact]
        public void UltraGivesCopiesAndLeavesTheRestAlone()
        {
            string server = GameData.Server;
            try
            {
                GameData.Server = "";
                // These base-server objects are taken while Server is empty so that their identity
                // can be compared after switching servers.
                SpellInfo flam = GameData.Spell("exori flam"), vita = GameData.Spell("exura vita"), wall = GameData.Rune(3180);
                GameData.Server = "ultra";
                SpellInfo flamU = GameData.Spell("exori flam");
                // On "ultra", exori flam's cooldown and group cooldown drop from 2000 to 1000
                // while the base object keeps 2000, so the server gets its own copy.
                Assert.True(flamU.Cooldown == 1000 && flamU.GroupCooldown == 1000 && flam.Cooldown == 2000);
                // The same instance comes back for upper-case words, so the copy is cached and the
                // lookup ignores case.
                Assert.Same(flamU, GameData.Spell("EXORI FLAM"));
                Assert.Equal(flam.Mana, flamU.Mana);
                SpellInfo frigoU = GameData.Spell("exori gran frigo");
                Assert.True(frigoU.Cooldown == 4000 && frigoU.Group2Cooldown == 4000);
                Assert.Equal(20000, GameData.Spell("exevo gran mas flam").Cooldown);
                Assert.True(GameData.Rune(3155).Cooldown == 1000 && GameData.Rune(3155).GroupCooldown == 1000);
                // Spells and runes the server does not change come back as the very same base
                // objects.
                Assert.Same(vita, GameData.Spell("exura vita"));
                Assert.Same(wall, GameData.Rune(3180));
                GameData.Server = "";
                Assert.Same(flam, GameData.Spell("exori flam"));
            }
            finally
            {
                GameData.Server = server;
            }
        }
    }
}
