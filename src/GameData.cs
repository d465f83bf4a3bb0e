using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Web.Script.Serialization;

namespace PriveVel
{
    /// <summary>
    /// Parametry czaru albo runy — z danych dołączonych do programu.
    /// </summary>
    public sealed class SpellInfo
    {
        /// <summary>
        /// An empty array means ConfigCheck applies no vocation limit.
        /// </summary>
        public string[] Voc = new string[0];     // rozpisane na rodziny (z „sorcerer or master sorcerer”
                                                 // robi się sorcerer)
        public bool NeedTarget;

        /// <summary>Rodzina profesji z jej nazwy: knight, paladin, sorcerer, druid, monk.</summary>
        public static string BaseVoc(string v)
        {
            // Null becomes "". An unrecognised name returns "", which Parse drops from Voc.
            v = (v ?? "").ToLowerInvariant();
            if (v.Contains("knight")) return "knight";
            if (v.Contains("paladin")) return "paladin";
            if (v.Contains("sorcerer")) return "sorcerer";
            if (v.Contains("druid")) return "druid";
            if (v.Contains("monk")) return "monk";
            return "";
        }
        public string Words;
        public string Name;
        public string Group;        // healing / attack / support / none
        public string Group2;       // wspólna blokada z inną grupą
        public int Id;              // identyfikator czaru
        public int Cooldown;        // cooldown własny
        public int GroupCooldown;   // cooldown grupowy
        public int Group2Cooldown;
        public int Mana;            // koszt
        public int Level;           // wymagany poziom
        internal SpellInfo WithCooldowns(int cooldown, int groupCooldown, int group2Cooldown)
        {
            // The clone is shallow, so the copy shares the Voc array with the base entry.
            var c = (SpellInfo)MemberwiseClone();
            c.Cooldown = cooldown; c.GroupCooldown = groupCooldown; c.Group2Cooldown = group2Cooldown;
            return c;
        }

        /// <summary>
        /// Czas blokady grupowej. Gdy dane go nie podają: leczenie 1000 ms, atak i wsparcie 2000 ms.
        /// Zbyt długi znaczy tylko wolniej, zbyt krótki znaczyłby rzucanie, którego gra nie przyjmie.
        /// </summary>
        public int GroupLockMs
        {
            get
            {
                // Returns 0 for group "none" or any unknown group.
                if (GroupCooldown > 0) return GroupCooldown;
                if (Group == "healing") return 1000;
                if (Group == "attack" || Group == "support") return 2000;
                return 0;
            }
        }
    }

    /// <summary>
    /// Rodzaj serwera, bo to, co wiemy o XXXOTS, nie działa na XXXOTS ULTRA i odwrotnie.
    /// </summary>
    public static class ServerRules
    {
        /// <summary>
        /// Currently returns true for every server.
        /// </summary>
        public static bool TargetingAllowed(string server) { return true; }

        public static string Name(string server) { return server == "ultra" ? "XXXOTS ULTRA" : "XXXOTS"; }
    }

    /// <summary>
    /// Słowniki czarów, run i przedmiotów (id→nazwa) oraz par zamienników + cooldowny serwera Ultra —
    /// to wszystko idzie wraz z programem, żeby pokazywać nazwę zamiast liczby i odróżniać zamienniki.
    /// </summary>
    public static class GameData
    {
        private static Dictionary<string, SpellInfo> _spells;
        private static Dictionary<int, SpellInfo> _runes;
        private static Dictionary<int, SpellInfo> _spellById;
        private static Dictionary<int, string> _items;
        private static Dictionary<int, int> _equipGroup;

        // cooldowny serwera Ultra — używane tylko, gdy serwer to Ultra; zwykły serwer zostaje bez zmian.
        private static Dictionary<string, int[]> _ultraCd;                       // nazwa czaru/runy -> {cooldown, groupCooldown, group2Cooldown}
        /// <summary>
        /// Keyed by the base SpellInfo instance, since SpellInfo does not override Equals. Each
        /// base entry gets one Ultra copy, and repeat lookups return that same copy. Dictionary
        /// writes are not safe concurrently, hence the lock.
        /// </summary>
        private static readonly Dictionary<SpellInfo, SpellInfo> _ultraCache = new Dictionary<SpellInfo, SpellInfo>();

        /// <summary>
        /// Serwer tego klienta — Ultra dzieli cooldowny inaczej niż zwykły XXXOTS.
        /// </summary>
        private static volatile string _server = "";
        public static string Server { get { return _server; } set { _server = value ?? ""; } }

        private static SpellInfo ForServer(SpellInfo s, string key)
        {
            // With no Ultra server or no Ultra table, the base entry is returned unchanged.
            // Switching Server back therefore yields base cooldowns again.
            if (s == null || _server != "ultra" || _ultraCd == null) return s;     // zwykły serwer zostaje BEZ ZMIAN
            int[] cd;
            // Spells are keyed by their words and runes by "rune <id>", matched
            // case-insensitively.
            if (!_ultraCd.TryGetValue(key, out cd)) return s;
            lock (_ultraCache)
            {
                SpellInfo t;
                if (!_ultraCache.TryGetValue(s, out t)) { t = s.WithCooldowns(cd[0], cd[1], cd[2]); _ultraCache[s] = t; }
                return t;
            }
        }

        private static string Resource(string name)
        {
            // A missing resource makes the stream null, and the StreamReader constructor then
            // throws.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (var r = new StreamReader(s))
                return r.ReadToEnd();
        }

        /// <summary>
        /// Missing values become 0. Convert.ToInt32 rounds doubles and throws on non-numeric
        /// strings.
        /// </summary>
        private static int Int(object o) { return o == null ? 0 : Convert.ToInt32(o); }

        private static SpellInfo Parse(Dictionary<string, object> d, string words)
        {
            object name, group, cd, gcd, g2, g2cd, id, voc, target, mana, level;
            d.TryGetValue("name", out name); d.TryGetValue("group", out group); d.TryGetValue("cooldown", out cd);
            d.TryGetValue("groupCooldown", out gcd); d.TryGetValue("group2", out g2); d.TryGetValue("group2Cooldown", out g2cd);
            d.TryGetValue("id", out id); d.TryGetValue("voc", out voc); d.TryGetValue("needTarget", out target);
            d.TryGetValue("mana", out mana); d.TryGetValue("level", out level);
            // Words comes from the JSON key, not from a field. Unknown vocations are dropped and
            // families are deduplicated, so "sorcerer" and "master sorcerer" yield one entry.
            return new SpellInfo
            {
                Words = words,                                      // z klucza
                Name = name as string ?? words,
                Group = group as string ?? "",
                Cooldown = Int(cd),
                GroupCooldown = Int(gcd),
                Group2 = g2 as string ?? "",
                Group2Cooldown = Int(g2cd),
                Id = Int(id),
                Voc = ((voc as object[]) ?? new object[0]).Select(x => SpellInfo.BaseVoc(x as string)).Where(x => x.Length > 0).Distinct().ToArray(),
                NeedTarget = target is bool b && b,
                Mana = Int(mana),
                Level = Int(level),
            };
        }

        public static SpellInfo SpellById(int id)
        {
            Load();
            SpellInfo s;
            return _spellById.TryGetValue(id, out s) ? ForServer(s, s.Words) : null;
        }

        public static SpellInfo Spell(string words)
        {
            Load();
            if (string.IsNullOrWhiteSpace(words)) return null;
            words = words.Trim();
            SpellInfo s;
            if (_spells.TryGetValue(words, out s)) return ForServer(s, s.Words);

            // czar z parametrem po słowach, np. „exura sio "nick"” → „exura sio”; wygrywa najdłuższe dopasowanie
            SpellInfo best = null;
            // The trailing space prevents a partial-word match. For "exura sio x", "exura sio"
            // beats "exura" because its key is longer.
            foreach (var kv in _spells)
                if (words.StartsWith(kv.Key + " ", StringComparison.OrdinalIgnoreCase))
                    if (best == null || kv.Key.Length > best.Words.Length) best = kv.Value;
            // When nothing matches, best is null and ForServer returns null.
            return ForServer(best, best != null ? best.Words : null);
        }

        public static SpellInfo Rune(int itemId)
        {
            Load();
            SpellInfo s;
            return _runes.TryGetValue(itemId, out s) ? ForServer(s, "rune " + itemId) : null;
        }

        /// <summary>
        /// Czy dwa przedmioty są zamiennikami: to samo id albo ta sama grupa z listy par zamienników.
        /// </summary>
        public static bool SameItem(int a, int b)
        {
            Load();
            if (a == b) return true;
            // Id 0 never pairs with a different item.
            if (a == 0 || b == 0) return false;
            int ga, gb;
            return _equipGroup.TryGetValue(a, out ga) && _equipGroup.TryGetValue(b, out gb) && ga == gb;
        }

        public static string ItemName(int itemId)
        {
            Load();
            string n;
            return _items.TryGetValue(itemId, out n) ? n : "przedmiot #" + itemId;
        }

        private static void Load()
        {
            // Every table is assigned before _spells, so a non-null _spells means the others are
            // set.
            if (_spells != null) return;

            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

            var spells = new Dictionary<string, SpellInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in (Dictionary<string, object>)ser.DeserializeObject(Resource("spells.json")))
                spells[kv.Key] = Parse((Dictionary<string, object>)kv.Value, kv.Key);

            var runes = new Dictionary<int, SpellInfo>();
            foreach (var kv in (Dictionary<string, object>)ser.DeserializeObject(Resource("runes.json")))
                runes[int.Parse(kv.Key)] = Parse((Dictionary<string, object>)kv.Value, kv.Key);

            var items = new Dictionary<int, string>();
            foreach (var line in Resource("items.txt").Split('\n'))
            {
                // sep > 0 skips lines with no ';' or an empty id. Trim removes a trailing '\r'
                // from the name.
                int sep = line.IndexOf(';'), id;
                if (sep > 0 && int.TryParse(line.Substring(0, sep), out id)) items[id] = line.Substring(sep + 1).Trim();
            }

            // grupy zamienników: pary z equip.txt łączone przechodnio, każda grupa wskazuje na swój korzeń
            var group = new Dictionary<int, int>();
            Func<int, int> Find = null;
            // Follows parent links up to the root of the group, recursively.
            Find = delegate (int x) { int p; return group.TryGetValue(x, out p) && p != x ? Find(p) : x; };
            foreach (var line in Resource("equip.txt").Split('\n'))
            {
                var parts = line.Trim().Split(';');
                int a, b;
                if (parts.Length != 2 || !int.TryParse(parts[0], out a) || !int.TryParse(parts[1], out b)) continue;
                // Joins the two groups under a's root. E.g. pairs 1;2 then 2;3: the root of 2 is
                // 1, and 3 gets parent 1, so all three end up in group 1. When ra == rb, nothing
                // changes.
                int ra = Find(a), rb = Find(b);
                if (!group.ContainsKey(ra)) group[ra] = ra;
                if (!group.ContainsKey(rb)) group[rb] = rb;
                group[rb] = ra;
            }
            var equipGroup = new Dictionary<int, int>();
            // Flattens every entry to its root so SameItem compares single values. Items absent
            // from equip.txt have no group, so they match only themselves.
            foreach (var x in group.Keys.ToList()) equipGroup[x] = Find(x);
            _equipGroup = equipGroup;
            _items = items;
            _runes = runes;

            // cooldowny Ultra — tylko wpisy oznaczone „ultra”: true
            var ultra = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in (Dictionary<string, object>)ser.DeserializeObject(Resource("cd_ultra.json")))
            {
                var e = (Dictionary<string, object>)kv.Value;
                object act, cdv, gcdv, g2cdv;
                // Entries without "ultra": true are ignored.
                if (e.TryGetValue("ultra", out act) && act is bool a && a)
                {
                    e.TryGetValue("cooldown", out cdv); e.TryGetValue("groupCooldown", out gcdv); e.TryGetValue("group2Cooldown", out g2cdv);
                    ultra[kv.Key] = new[] { Int(cdv), Int(gcdv), Int(g2cdv) };
                }
            }
            _ultraCd = ultra;

            // czary po identyfikatorze — przy powtórzonym id zostaje pierwszy
            var byId = new Dictionary<int, SpellInfo>();
            // Id 0 is skipped. "First" follows the dictionary's enumeration order.
            foreach (var s in spells.Values) if (s.Id > 0 && !byId.ContainsKey(s.Id)) byId[s.Id] = s;
            _spellById = byId;

            _spells = spells;
        }
    }
}
