using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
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
            Assert.True(frigo.Group2 == "special" && frigo.Group2Cooldown == 8000 && GameData.Spell("exori tera").Group2 == "");
            Assert.Equal(600000, GameData.Spell("exura gran ico").Cooldown);
            Assert.Equal(2000, GameData.Rune(3155).Cooldown);
            Assert.Null(GameData.Rune(3081));
            Assert.Equal("stone skin amulet", GameData.ItemName(3081));
            Assert.Equal("ultimate mana potion", GameData.ItemName(23373));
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
                SpellInfo flam = GameData.Spell("exori flam"), vita = GameData.Spell("exura vita"), wall = GameData.Rune(3180);
                GameData.Server = "ultra";
                SpellInfo flamU = GameData.Spell("exori flam");
                Assert.True(flamU.Cooldown == 1000 && flamU.GroupCooldown == 1000 && flam.Cooldown == 2000);
                Assert.Same(flamU, GameData.Spell("EXORI FLAM"));
                Assert.Equal(flam.Mana, flamU.Mana);
                SpellInfo frigoU = GameData.Spell("exori gran frigo");
                Assert.True(frigoU.Cooldown == 4000 && frigoU.Group2Cooldown == 4000);
                Assert.Equal(20000, GameData.Spell("exevo gran mas flam").Cooldown);
                Assert.True(GameData.Rune(3155).Cooldown == 1000 && GameData.Rune(3155).GroupCooldown == 1000);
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

        /// <summary>
        /// GameData drops unknown vocations and unknown Ultra keys without a word, so a typo in the
        /// files would pass unnoticed: read the files as GameData does and check them whole.
        /// </summary>
        [Fact]
        public void DataFilesAreConsistent()
        {
            var spells = Json("spells.json");
            foreach (var kv in spells)
            {
                var d = (Dictionary<string, object>)kv.Value;
                var voc = ((object[])d["voc"]).Cast<string>().ToList();
                Assert.True(voc.Count > 0 && voc.All(v => SpellInfo.BaseVoc(v) != ""), kv.Key);
                Assert.Contains((string)d["group"], new[] { "healing", "attack", "support" });
                Assert.True(d.ContainsKey("group2") == d.ContainsKey("group2Cooldown"), kv.Key);
                Assert.Equal(kv.Key, GameData.Spell(kv.Key).Words);
            }
            var ids = spells.Values.Select(v => (int)((Dictionary<string, object>)v)["id"]).Where(i => i > 0).ToList();
            Assert.Equal(ids.Count, ids.Distinct().Count());
            foreach (string voc in new[] { "knight", "paladin", "sorcerer", "druid", "monk" })
                foreach (string group in new[] { "healing", "attack", "support" })
                    Assert.True(spells.Keys.Any(w => GameData.Spell(w).Group == group && GameData.Spell(w).Voc.Contains(voc)), voc + " " + group);

            foreach (var key in Json("cd_ultra.json").Keys)
                Assert.True(key.StartsWith("rune ") ? GameData.Rune(int.Parse(key.Substring(5))) != null : spells.ContainsKey(key), key);
            foreach (var key in Json("runes.json").Keys)
                Assert.DoesNotContain("#", GameData.ItemName(int.Parse(key)));
            foreach (var line in Text("equip.txt").Split('\n').Where(l => l.Trim().Length > 0))
                Assert.All(line.Trim().Split(';'), id => Assert.DoesNotContain("#", GameData.ItemName(int.Parse(id))));
        }

        private static string Text(string name)
        {
            using (var r = new StreamReader(typeof(GameData).Assembly.GetManifestResourceStream(name)))
                return r.ReadToEnd();
        }

        private static Dictionary<string, object> Json(string name)
        {
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Text(name));
        }
    }
}
