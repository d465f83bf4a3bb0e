using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Web.Script.Serialization;

namespace PriveVel
{
    /// <summary>Włącznik i klawisz reguły; wiersze okna pokazują ich zmianę w miejscu (SyncRuleKeys, SuggestFrom).</summary>
    public abstract class KeyedRule : INotifyPropertyChanged
    {
        private bool _enabled = true;
        private string _key = "";
        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, string name)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public bool Enabled { get { return _enabled; } set { Set(ref _enabled, value, nameof(Enabled)); } }
        public string Key { get { return _key; } set { Set(ref _key, value, nameof(Key)); } }
    }

    /// <summary>Leczenie czarem poniżej progu HP.</summary>
    public sealed class HealRule : KeyedRule
    {
        public int HpBelow { get; set; } = 70;
        public string Ident { get; set; } = "";     // czar/przedmiot zapamiętany przy klawiszu
    }

    /// <summary>Mikstura HP albo many poniżej progu.</summary>
    public sealed class PotionRule : KeyedRule
    {
        public string Stat { get; set; } = "HP";    // "HP" albo "Mana"
        public int Below { get; set; } = 50;
        public string Ident { get; set; } = "";
    }

    /// <summary>Leczenie przyjaciela (exura sio) poniżej jego progu HP.</summary>
    public sealed class FriendHealRule : KeyedRule
    {
        public string Name { get; set; } = "";
        public int HpBelow { get; set; } = 60;
        public string Ident { get; set; } = "";
    }

    /// <summary>Czar ataku w rotacji.</summary>
    public sealed class AttackRule : KeyedRule
    {
        public int CooldownSec { get; set; } = 2;
        public int MinMonsters { get; set; } = 1;
        public int Range { get; set; } = 1;
        public int MinTargetHp { get; set; }
        public bool NeedTarget { get; set; } = true;
        public string Ident { get; set; } = "";
    }

    /// <summary>Wsparcie: stały slot (paraliż, haste, pierścień, amulet, zatrucie) albo buff.</summary>
    public sealed class SupportRule : KeyedRule
    {
        public string Trigger { get; set; } = "";
        public string Slot { get; set; } = "";
        public int Seconds { get; set; } = 1;
        public int ManaPct { get; set; }
        public int MinMonsters { get; set; }
        public bool NotInPz { get; set; } = true;
        public string Ident { get; set; } = "";
    }

    /// <summary>Zamiana amuletu albo pierścienia zależnie od HP (z histerezą).</summary>
    public sealed class SwapRule
    {
        public bool Enabled { get; set; }
        public string LowKey { get; set; } = "";
        public string HighKey { get; set; } = "";
        public int LowBelow { get; set; } = 40;
        public int HighAbove { get; set; } = 80;
        public string LowIdent { get; set; } = "";
        public string HighIdent { get; set; } = "";
    }

    /// <summary>Automatyczne wybieranie celu.</summary>
    public sealed class TargetingSettings
    {
        public bool Enabled { get; set; }
        public string AttackNextKey { get; set; } = "";
        public int Range { get; set; } = 7;
        public string Ignore { get; set; } = "";
        public string Priority { get; set; } = "";
        public int KeepBelowPct { get; set; } = 30;
    }

    /// <summary>Ustawienia alarmów.</summary>
    public sealed class AlarmSettings
    {
        public bool LowHp { get; set; } = true;
        public bool LowMana { get; set; }
        public bool LowCap { get; set; }
        public bool LowStamina { get; set; }
        public bool WatchPlayers { get; set; }
        public bool WatchMonsters { get; set; }
        public int LowManaPct { get; set; } = 20;
        public int LowCapValue { get; set; } = 100;
        public int LowStaminaHours { get; set; } = 14;
        public string WatchPlayerNames { get; set; } = "";
        public string WatchMonsterNames { get; set; } = "";
    }

    /// <summary>Klawisz jednej reguły i zapamiętana przy nim akcja (czar/przedmiot).</summary>
    public sealed class KeyRef
    {
        public object Owner;
        public string Slot;
        public string Label;
        internal Func<string> Getter, IdentGetter;
        internal Action<string> Setter, IdentSetter;

        public string Get() { return Getter(); }
        public void Set(string key) { Setter(key); }
        public string GetIdent() { return IdentGetter(); }
        public void SetIdent(string ident) { IdentSetter(ident); }
    }

    /// <summary>Wyzwalacze wsparcia, które zna silnik.</summary>
    public static class SupportTriggers
    {
        public static readonly string[] All = { "Paraliż", "Brak haste", "Brak pierścienia", "Brak amuletu", "Zatrucie", "Co X sekund" };
    }

    /// <summary>Ustawienia jednej postaci na jednym serwerze.</summary>
    public sealed class Profile
    {
        public string Character { get; set; } = "";
        public string Server { get; set; } = "";
        public string ChatMode { get; set; } = "auto";
        public string PauseKey { get; set; } = "Pause";
        public int HealGroupMs { get; set; } = 1000;

        public bool RunHeal { get; set; } = true;
        public bool RunPotions { get; set; } = true;
        public bool RunSwap { get; set; } = true;
        public bool RunSupport { get; set; } = true;
        public bool RunAttack { get; set; } = true;
        public bool RunAlarms { get; set; } = true;

        // Listy są powiązane z oknem i zmieniane w trakcie, więc powiadamiają o zmianach;
        // odczyt z JSON (List<T>) trafia przez setter, który gubi puste wpisy.
        private ObservableCollection<HealRule> _heal = new ObservableCollection<HealRule>();
        private ObservableCollection<PotionRule> _potions = new ObservableCollection<PotionRule>();
        private ObservableCollection<FriendHealRule> _friends = new ObservableCollection<FriendHealRule>();
        private ObservableCollection<AttackRule> _attack = new ObservableCollection<AttackRule>();
        private ObservableCollection<SupportRule> _support = new ObservableCollection<SupportRule>();
        private ObservableCollection<SupportRule> _buffs = new ObservableCollection<SupportRule>();
        private TargetingSettings _targeting = new TargetingSettings();
        private SwapRule _amuletSwap = new SwapRule(), _ringSwap = new SwapRule();
        private AlarmSettings _alarms = new AlarmSettings();

        private static ObservableCollection<T> Rules<T>(IEnumerable<T> v) where T : class
        {
            return new ObservableCollection<T>((v ?? Enumerable.Empty<T>()).Where(x => x != null));
        }

        public IList<HealRule> Heal { get { return _heal; } set { _heal = Rules(value); } }
        public IList<PotionRule> Potions { get { return _potions; } set { _potions = Rules(value); } }
        public IList<FriendHealRule> Friends { get { return _friends; } set { _friends = Rules(value); } }
        public IList<AttackRule> Attack { get { return _attack; } set { _attack = Rules(value); } }
        public IList<SupportRule> Support { get { return _support; } set { _support = Rules(value); } }
        public IList<SupportRule> Buffs { get { return _buffs; } set { _buffs = Rules(value); } }
        public TargetingSettings Targeting { get { return _targeting; } set { _targeting = value ?? new TargetingSettings(); } }
        public SwapRule AmuletSwap { get { return _amuletSwap; } set { _amuletSwap = value ?? new SwapRule(); } }
        public SwapRule RingSwap { get { return _ringSwap; } set { _ringSwap = value ?? new SwapRule(); } }
        public AlarmSettings Alarms { get { return _alarms; } set { _alarms = value ?? new AlarmSettings(); } }

        /// <summary>Wyniki „Ustaw automatycznie”.</summary>
        public sealed class AutoResult
        {
            public string Vocation = "";
            public List<string> Skipped = new List<string>();
            public int Heal, Potions, Attack, Support;
            public string TargetKey;
        }

        // Stałe sloty wsparcia: Support[0]..[4] w tej kolejności (MainWindow.xaml).
        private static readonly string[][] FixedSlots =
        {
            new[] { "paralyze", "Paraliż" }, new[] { "haste", "Brak haste" }, new[] { "ring", "Brak pierścienia" },
            new[] { "amulet", "Brak amuletu" }, new[] { "poison", "Zatrucie" },
        };
        private const string Training = "Mana powyżej % (trening)";

        /// <summary>Polish names of the parts switched off in the mini mode, comma-joined; "" when all run.</summary>
        [ScriptIgnore] public string PausedParts
        {
            get
            {
                var off = new List<string>();
                if (!RunHeal) off.Add("leczenie");
                if (!RunPotions) off.Add("mikstury");
                if (!RunSwap) off.Add("zamiany");
                if (!RunSupport) off.Add("wsparcie");
                if (!RunAttack) off.Add("atak");
                if (!RunAlarms) off.Add("alarmy");
                return string.Join(", ", off);
            }
        }

        /// <summary>No rules at all: only empty, disabled support slots and targeting off.</summary>
        [ScriptIgnore] public bool IsEmpty
        {
            get
            {
                return Heal.Count == 0 && Potions.Count == 0 && Friends.Count == 0 && Attack.Count == 0 && Buffs.Count == 0 &&
                       Support.All(r => !r.Enabled && string.IsNullOrEmpty(r.Key)) &&
                       !Targeting.Enabled && !AmuletSwap.Enabled && !RingSwap.Enabled;
            }
        }

        [ScriptIgnore] public SupportRule AmuletRule { get { return SlotRule("amulet"); } }
        [ScriptIgnore] public SupportRule RingRule { get { return SlotRule("ring"); } }
        [ScriptIgnore] public SupportRule HasteRule { get { return SlotRule("haste"); } }

        /// <summary>
        /// The support rule of a fixed slot; a rule without a slot (older profiles) counts when its
        /// trigger is the slot's trigger. Null when neither exists.
        /// </summary>
        public SupportRule SlotRule(string slot)
        {
            string trigger = FixedSlots.Where(x => x[0] == slot).Select(x => x[1]).FirstOrDefault();
            return Support.FirstOrDefault(r => r.Slot == slot) ??
                   Support.FirstOrDefault(r => string.IsNullOrEmpty(r.Slot) && trigger != null && r.Trigger == trigger);
        }

        /// <summary>Support rules (fixed slots first) and then buffs, in the order the engine checks them.</summary>
        public IEnumerable<SupportRule> SupportInOrder() { return Support.Concat(Buffs); }

        /// <summary>Every key the profile uses, with the action remembered for it.</summary>
        public IEnumerable<KeyRef> KeyRefs()
        {
            var list = new List<KeyRef>();
            void Add(object owner, string slot, string label, Func<string> get, Action<string> set, Func<string> getId, Action<string> setId)
            {
                list.Add(new KeyRef { Owner = owner, Slot = slot, Label = label, Getter = get, Setter = set, IdentGetter = getId, IdentSetter = setId });
            }
            foreach (var r in Heal) Add(r, "key", "Leczenie (HP ≤ " + r.HpBelow + "%)", () => r.Key, k => r.Key = k, () => r.Ident, i => r.Ident = i);
            foreach (var r in Friends) Add(r, "key", "Leczenie przyjaciela " + r.Name, () => r.Key, k => r.Key = k, () => r.Ident, i => r.Ident = i);
            foreach (var r in Potions) Add(r, "key", "Mikstura " + r.Stat + " (≤ " + r.Below + "%)", () => r.Key, k => r.Key = k, () => r.Ident, i => r.Ident = i);
            foreach (var r in Attack) Add(r, "key", "Atak", () => r.Key, k => r.Key = k, () => r.Ident, i => r.Ident = i);
            foreach (var r in SupportInOrder()) Add(r, "key", "Wsparcie: " + r.Trigger, () => r.Key, k => r.Key = k, () => r.Ident, i => r.Ident = i);
            // „Attack Next Target” to akcja klienta — nie ma czego zapamiętać.
            Add(Targeting, "next", "Targeting", () => Targeting.AttackNextKey, k => Targeting.AttackNextKey = k, () => "", i => { });
            foreach (var (sw, what) in new[] { (AmuletSwap, "amuletu"), (RingSwap, "pierścienia") })
            {
                Add(sw, "low", "Zamiana " + what + " (niskie HP)", () => sw.LowKey, k => sw.LowKey = k, () => sw.LowIdent, i => sw.LowIdent = i);
                Add(sw, "high", "Zamiana " + what + " (wysokie HP)", () => sw.HighKey, k => sw.HighKey = k, () => sw.HighIdent, i => sw.HighIdent = i);
            }
            return list;
        }

        /// <summary>
        /// Puts the five fixed support slots at Support[0]..[4] (missing ones disabled, without a
        /// key) and removes obsolete mana-training entries; true when it removed any.
        /// </summary>
        public bool EnsureSupportSlots()
        {
            bool removed = false;
            foreach (var list in new[] { _support, _buffs })
                foreach (var r in list.Where(x => x.Slot == "mana" || x.Trigger == Training).ToList())
                    removed |= list.Remove(r);
            for (int i = 0; i < FixedSlots.Length; i++)
            {
                string slot = FixedSlots[i][0];
                SupportRule r = SlotRule(slot) ?? new SupportRule
                {
                    Enabled = false, Trigger = FixedSlots[i][1], Seconds = slot == "paralyze" || slot == "poison" ? 1 : 2, NotInPz = slot == "haste",
                };
                r.Slot = slot;
                int at = _support.IndexOf(r);
                if (at < 0) _support.Insert(i, r);
                else if (at != i) _support.Move(at, i);
            }
            return removed;
        }

        /// <summary>
        /// Rebuilds heal, potion, attack, support and targeting rules from the action bar (alarms
        /// and swaps stay). A known vocation wins over the one guessed from the bar.
        /// </summary>
        public AutoResult AutoSetup(ClientHotkeys hk, bool chatOn, int level, int maxMana, string vocation)
        {
            var r = new AutoResult();
            if (hk == null) return r;
            r.Vocation = SpellInfo.BaseVoc(vocation);
            if (r.Vocation.Length == 0) r.Vocation = VocationOfBar(hk.For(chatOn));
            Heal.Clear(); Potions.Clear(); Friends.Clear(); Attack.Clear(); Support.Clear(); Buffs.Clear();
            EnsureSupportSlots();
            AddFromBar(hk, chatOn, level, maxMana, r.Vocation, true, a => true, r);
            r.TargetKey = hk.KeyForAction("AttackNextTarget", chatOn);
            Targeting.Enabled = r.TargetKey != null;
            Targeting.AttackNextKey = r.TargetKey ?? "";
            r.Heal = Heal.Count + Friends.Count;
            r.Potions = Potions.Count;
            r.Attack = Attack.Count;
            r.Support = Support.Count(x => !string.IsNullOrEmpty(x.Key)) + Buffs.Count;
            return r;
        }

        /// <summary>Adds disabled rules for bar spells and items the profile has no rule for; returns how many.</summary>
        public int SuggestFrom(ClientHotkeys hk, bool chatOn)
        {
            if (hk == null) return 0;
            EnsureSupportSlots();
            var refs = KeyRefs().ToList();
            var idents = new HashSet<string>(refs.Select(x => x.GetIdent() ?? ""));
            var keys = new HashSet<string>(refs.Select(x => x.Get() ?? ""), StringComparer.OrdinalIgnoreCase);
            return AddFromBar(hk, chatOn, 0, 0, "", false, a => !idents.Contains(ClientHotkeys.IdentOf(a)) && !keys.Contains(a.Key), null);
        }

        /// <summary>The vocation most of the bar's spells belong to; "" on a tie or without spells.</summary>
        private static string VocationOfBar(IEnumerable<HotkeyAction> bar)
        {
            var count = bar.Where(a => a != null && !string.IsNullOrEmpty(a.SpellWords))
                .Select(a => a.Spell ?? GameData.Spell(a.SpellWords)).Where(s => s != null)
                .SelectMany(s => s.Voc).GroupBy(v => v).OrderByDescending(g => g.Count()).ToList();
            return count.Count == 0 || count.Count > 1 && count[1].Count() == count[0].Count() ? "" : count[0].Key;
        }

        /// <summary>
        /// One rule per usable spell or item on the bar that <paramref name="take"/> accepts;
        /// spells of another vocation, a higher level or more mana go to r.Skipped. Returns the
        /// number of rules added or slots filled.
        /// </summary>
        private int AddFromBar(ClientHotkeys hk, bool chatOn, int level, int maxMana, string voc, bool enable,
                               Func<HotkeyAction, bool> take, AutoResult r)
        {
            var heals = new List<(HealRule rule, int mana)>();
            var attacks = new List<(AttackRule rule, int order, int mana)>();
            HotkeyAction haste = null;
            int hasteMana = -1, added = 0;
            bool mage = voc == "sorcerer" || voc == "druid";
            var seen = new HashSet<string>();
            foreach (var a in hk.For(chatOn))
            {
                if (a == null || !a.Selectable || a.Kind == ActionKind.ClientAction) continue;
                string id = ClientHotkeys.IdentOf(a);
                if (id.Length == 0 || !seen.Add(id) || !take(a)) continue;
                string words = (a.SpellWords ?? "").Trim().ToLowerInvariant();
                SpellInfo s = words.Length > 0 ? a.Spell ?? GameData.Spell(words) : a.Spell ?? GameData.Rune(a.ItemId);
                string label = a.Key + " " + (words.Length > 0 ? a.SpellWords : a.What);
                // Profesja, poziom i mana — tylko dla czarów (runy może użyć każdy).
                string why = s == null || words.Length == 0 ? null
                    : voc.Length > 0 && s.Voc.Length > 0 && !s.Voc.Contains(voc) ? "czar innej profesji (" + string.Join("/", s.Voc) + ")"
                    : level > 0 && s.Level > level ? "wymaga poziomu " + s.Level
                    : maxMana > 0 && s.Mana > maxMana ? "wymaga " + s.Mana + " many" : null;
                if (why != null) { r?.Skipped.Add(label + " — " + why); continue; }

                int mana = s?.Mana ?? 0;
                string friend = FriendName(a.SpellWords);
                string item = ((a.What ?? "") + " " + (a.ItemId > 0 ? GameData.ItemName(a.ItemId) : "")).ToLowerInvariant();
                if (friend != null)
                { Friends.Add(new FriendHealRule { Enabled = enable, Key = a.Key, Name = friend, Ident = id }); added++; }
                else if (words.StartsWith("exana pox"))
                    added += Fill("poison", a, id, enable);
                else if (words.StartsWith("utani") && words.EndsWith("hur") || words == "utamo tempo san")
                { if (mana > hasteMana) { haste = a; hasteMana = mana; } }
                // Przedmioty tylko „na siebie” (mikstury, leczące runy) albo „na cel” (runy ataku).
                else if (a.Kind == ActionKind.HealSpell && (words.Length > 0 || a.UseType == "UseOnYourself"))
                    heals.Add((new HealRule { Enabled = enable, Key = a.Key, Ident = id }, mana));
                else if (a.Kind == ActionKind.Potion && a.UseType == "UseOnYourself")
                {
                    bool isMana = item.Contains("mana");
                    Potions.Add(new PotionRule { Enabled = enable, Key = a.Key, Ident = id, Stat = isMana ? "Mana" : "HP",
                                                 Below = isMana ? (mage ? 55 : 35) : 50 });
                    added++;
                }
                else if (a.Kind == ActionKind.AttackSpell && (words.Length > 0 || a.UseType == "UseOnTarget"))
                {
                    bool target = words.Length == 0 || s == null || s.NeedTarget;
                    // Kolejność: fale (gdy są 3 potwory), mocne uderzenia, reszta; w grupie droższe pierwsze.
                    int order = !target ? 0 : !string.IsNullOrEmpty(s?.Group2) ? 1 : 2;
                    attacks.Add((new AttackRule { Enabled = enable, Key = a.Key, Ident = id, NeedTarget = target,
                        MinMonsters = target ? 1 : 3, Range = target ? 3 : 1,
                        CooldownSec = s != null && s.Cooldown > 0 ? (s.Cooldown + 999) / 1000 : 2 }, order, mana));
                }
                else if (a.Kind == ActionKind.SupportSpell && words.Length > 0)
                {
                    // Buffy bez znanego czasu działania: wyłączone, gracz włącza sam.
                    Buffs.Add(new SupportRule { Enabled = false, Key = a.Key, Ident = id, Slot = "buff", Trigger = "Co X sekund",
                                                Seconds = Math.Max(30, (s?.Cooldown ?? 0) / 1000), NotInPz = true });
                    added++;
                }
                else if (a.Kind == ActionKind.Equip && item.Contains("ring"))
                    added += Fill("ring", a, id, enable && !RingSwap.Enabled);
                else if (a.Kind == ActionKind.Equip && (item.Contains("amulet") || item.Contains("necklace")))
                    added += Fill("amulet", a, id, enable && !AmuletSwap.Enabled);
                else r?.Skipped.Add(label + " — nie wiem, kiedy tego użyć");
            }
            if (haste != null) added += Fill("haste", haste, ClientHotkeys.IdentOf(haste), enable) + Fill("paralyze", haste, ClientHotkeys.IdentOf(haste), enable);

            // Najmocniejsze leczenie najniżej (50%), najsłabsze najwyżej (85%); jedno: 70%.
            var hs = heals.OrderByDescending(x => x.mana).Select(x => x.rule).ToList();
            for (int i = 0; i < hs.Count; i++)
            {
                hs[i].HpBelow = hs.Count == 1 ? 70 : 50 + 35 * i / (hs.Count - 1);
                Heal.Add(hs[i]);
            }
            foreach (var x in attacks.OrderBy(x => x.order).ThenByDescending(x => x.mana)) Attack.Add(x.rule);
            return added + hs.Count + attacks.Count;
        }

        /// <summary>Gives an empty fixed slot the bar's key; 1 when filled.</summary>
        private int Fill(string slot, HotkeyAction a, string id, bool enable)
        {
            SupportRule r = SlotRule(slot);
            if (r == null || !string.IsNullOrEmpty(r.Key)) return 0;
            r.Key = a.Key;
            r.Ident = id;
            r.Enabled = enable;
            return 1;
        }

        /// <summary>Deep copy for another character; the server stays.</summary>
        public Profile CloneFor(string character)
        {
            var js = new JavaScriptSerializer();
            Profile p = js.Deserialize<Profile>(js.Serialize(this));
            p.Character = character ?? "";
            p.Server = Server;
            p.EnsureSupportSlots();
            return p;
        }

        /// <summary>The settings as JSON without Character and Server, to hand to another player.</summary>
        public string ToExportJson()
        {
            var js = new JavaScriptSerializer();
            var d = js.Deserialize<Dictionary<string, object>>(js.Serialize(this));
            d.Remove(nameof(Character));
            d.Remove(nameof(Server));
            return js.Serialize(d);
        }

        private string FilePath { get { return PathFor(Character, Server); } }

        private static string PathFor(string character, string server)
        {
            string name = string.Join("_", (character ?? "").Split(System.IO.Path.GetInvalidFileNameChars()));
            return System.IO.Path.Combine(FolderFor(server), name + ".json");
        }

        /// <summary>Writes the profile file; false when it cannot be written.</summary>
        public bool Save()
        {
            if (string.IsNullOrEmpty(Character)) return false;
            try
            {
                System.IO.File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this), System.Text.Encoding.UTF8);
                return true;
            }
            catch (Exception ex) { Logger.Error("zapis profilu", ex); return false; }
        }

        /// <summary>Keeps a copy of the current profile file in the "kopie" subfolder; its name holds the tag.</summary>
        public void Backup(string tag)
        {
            try
            {
                if (string.IsNullOrEmpty(Character) || !System.IO.File.Exists(FilePath)) return;
                string dir = System.IO.Path.Combine(FolderFor(Server), "kopie");
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.Copy(FilePath, System.IO.Path.Combine(dir, System.IO.Path.GetFileNameWithoutExtension(FilePath) +
                    "_" + tag + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json"), true);
            }
            catch (Exception ex) { Logger.Error("kopia profilu", ex); }
        }

        /// <summary>The friend's name in "exura sio "Name"", or null for any other words.</summary>
        public static string FriendName(string words)
        {
            words = (words ?? "").Trim();
            if (!words.StartsWith("exura sio ", StringComparison.OrdinalIgnoreCase)) return null;
            string name = words.Substring(10).Trim().Trim('"').Trim();
            return name.Length > 0 ? name : null;
        }

        /// <summary>A profile from a settings export for this character; null for anything else.</summary>
        public static Profile FromExportJson(string json, string character)
        {
            try
            {
                // Eksport to obiekt z choć jedną znaną częścią ustawień.
                var d = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                if (d == null || !d.Keys.Any(k => k != nameof(Character) && k != nameof(Server) && typeof(Profile).GetProperty(k)?.CanWrite == true))
                    return null;
                Profile p = Read(json);
                p.Character = character ?? "";
                p.Server = "";
                return p;
            }
            catch { return null; }
        }

        // Pliki JSON: brakujące części odtwarzają settery, sloty wsparcia — EnsureSupportSlots.
        private static Profile Read(string json)
        {
            Profile p = new JavaScriptSerializer().Deserialize<Profile>(json) ?? new Profile();
            p.EnsureSupportSlots();
            return p;
        }

        /// <summary>The saved profile, a new one when there is no file, null when the file cannot be read.</summary>
        public static Profile Load(string character, string server)
        {
            if (!System.IO.File.Exists(PathFor(character, server)))
            {
                var p = new Profile { Character = character ?? "", Server = server ?? "" };
                p.EnsureSupportSlots();
                return p;
            }
            return LoadExisting(character, server);
        }

        /// <summary>The saved profile; null when the file is missing or cannot be read.</summary>
        public static Profile LoadExisting(string character, string server)
        {
            try
            {
                Profile p = Read(System.IO.File.ReadAllText(PathFor(character, server), System.Text.Encoding.UTF8));
                p.Character = character ?? "";
                p.Server = server ?? "";
                return p;
            }
            catch (Exception ex) { Logger.Error("odczyt profilu " + character, ex); return null; }
        }

        /// <summary>Characters with a profile file on this server.</summary>
        public static IEnumerable<string> SavedCharacters(string server)
        {
            try
            {
                return System.IO.Directory.GetFiles(FolderFor(server), "*.json")
                    .Where(f => System.IO.Path.GetExtension(f) == ".json")
                    .Select(System.IO.Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (Exception ex) { Logger.Error("lista profili", ex); return new List<string>(); }
        }

        /// <summary>The profile folder of a server under Logger.Folder ("profile", "profile-ultra"), created on use.</summary>
        public static string FolderFor(string server)
        {
            string dir = System.IO.Path.Combine(Logger.Folder, string.IsNullOrEmpty(server) ? "profile" : "profile-" + server);
            System.IO.Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
