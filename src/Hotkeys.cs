using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Keys = System.Windows.Forms.Keys;

namespace PriveVel
{
    /// <summary>Jeden skrót klienta: klawisz i to, co pod nim jest (czar, przedmiot, akcja klienta).</summary>
    public sealed class HotkeyAction
    {
        public string Key;
        public string Action;           // akcja klienta, np. GoNorth, Logout, AttackNextTarget
        public string What;             // opis po polsku
        public string UseType;          // UseOnYourself, UseOnTarget, Equip, SelectUseTarget...
        public string SpellWords;
        public ActionKind Kind;
        public int ItemId;
        public int SuggestedCooldown;   // ms
        public SpellInfo Spell;
        public bool Live;               // z paska akcji odczytanego z gry
        internal string Button;         // przycisk paska akcji ("1.3"), gdy klawisz go wyzwala
        internal bool Empty;            // pusty przycisk paska: naciśnięcie nic nie robi

        /// <summary>Movement, logout and other client actions the bot must never press.</summary>
        public bool IsForbidden
        {
            get { return Kind == ActionKind.Movement || (Kind == ActionKind.ClientAction && Action != "AttackNextTarget"); }
        }

        /// <summary>Whether a rule may pick this action (not forbidden, not an empty bar button).</summary>
        public bool Selectable { get { return !IsForbidden && !Empty; } }

        private Tuple<string, KeyStroke> _stroke;   // klawisz i jego rozbiór (jeden obiekt: czytają dwa wątki)
        /// <summary>The parsed Key, kept until Key changes.</summary>
        internal KeyStroke Stroke
        {
            get
            {
                var s = _stroke;
                if (s == null || s.Item1 != Key) _stroke = s = Tuple.Create(Key, KeyStroke.Parse(Key));
                return s.Item2;
            }
        }

        internal HotkeyAction Copy() { return (HotkeyAction)MemberwiseClone(); }

        // Opis akcji po polsku; ustawia Kind, What, SpellWords, ItemId, UseType, Spell, cooldown.
        internal static HotkeyAction Make(string key, string action, string text, int item, string useType)
        {
            var a = new HotkeyAction { Key = key };
            if (!string.IsNullOrEmpty(action))
            {
                a.Action = action;
                if (action.StartsWith("Go", StringComparison.OrdinalIgnoreCase) || action.StartsWith("Turn", StringComparison.OrdinalIgnoreCase))
                { a.Kind = ActionKind.Movement; a.What = "chodzenie (" + action + ")"; }
                else
                {
                    a.Kind = ActionKind.ClientAction;
                    a.What = action == "AttackNextTarget" ? "Attack Next Target (następny cel)"
                           : action == "Logout" ? "wylogowanie (Logout)" : "akcja klienta: " + action;
                }
            }
            else if (item > 0)
            {
                a.ItemId = item;
                a.UseType = string.IsNullOrEmpty(useType) ? "Use" : useType;
                a.What = GameData.ItemName(item) + UseText(a.UseType);
                var rune = GameData.Rune(item);
                if (a.UseType == "Equip") a.Kind = ActionKind.Equip;
                else if (rune != null) { a.Spell = rune; a.Kind = SpellKind(rune); a.SuggestedCooldown = rune.Cooldown; }
                else a.Kind = ActionKind.Potion;
            }
            else if (!string.IsNullOrWhiteSpace(text))
            {
                text = text.Trim();
                var s = GameData.Spell(text);
                if (s != null) { a.SpellWords = text; a.Spell = s; a.Kind = SpellKind(s); a.SuggestedCooldown = s.Cooldown; a.What = text; }
                else { a.Kind = ActionKind.Text; a.What = "tekst: " + text; }
            }
            else { a.Kind = ActionKind.Text; a.Empty = true; a.What = "pusty przycisk paska akcji"; }
            return a;
        }

        private static ActionKind SpellKind(SpellInfo s)
        {
            return s.Group == "healing" ? ActionKind.HealSpell : s.Group == "attack" ? ActionKind.AttackSpell : ActionKind.SupportSpell;
        }

        private static string UseText(string useType)
        {
            switch (useType)
            {
                case "UseOnYourself": return " (na siebie)";
                case "UseOnTarget": return " (na cel)";
                case "Equip": return " (załóż)";
                case "SelectUseTarget": return " (wybór celu kursorem)";
                default: return " (użyj)";
            }
        }
    }

    /// <summary>Skróty klienta z jego pliku ustawień (oba tryby czatu) i z paska akcji gry.</summary>
    public sealed class ClientHotkeys
    {
        public string SetName;
        public bool ChatModeOn;
        public List<HotkeyAction> ChatOff = new List<HotkeyAction>();
        public List<HotkeyAction> ChatOn = new List<HotkeyAction>();
        public DateTime FileTime;

        /// <summary>Keys (in either table) whose action comes from the live action bar.</summary>
        public int LiveButtons
        {
            get { return ChatOff.Concat(ChatOn).Where(a => a.Live).Select(a => (a.Key ?? "").Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count(); }
        }

        // Kody użycia przedmiotu z paska gry (UseCode) → useType z pliku klienta.
        private static readonly string[] UseCodes = { "Use", "UseOnYourself", "UseOnTarget", "SelectUseTarget", "Equip" };

        /// <summary>
        /// Reads the current hotkey set of the client's options file. Returns null with a Polish
        /// error text when the file is missing, unreadable or has no such set.
        /// </summary>
        public static ClientHotkeys Load(string path, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                error = "Nie znaleziono pliku ustawień klienta" + (string.IsNullOrEmpty(path) ? "" : " (" + path + ")") +
                        ". Uruchom klienta, otwórz Options i zamknij je przyciskiem OK — klient zapisze wtedy skróty.";
                return null;
            }
            try
            {
                var h = new ClientHotkeys { FileTime = File.GetLastWriteTimeUtc(path) };
                string json;
                // klient może akurat pisać do pliku
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var r = new StreamReader(fs)) json = r.ReadToEnd();
                var root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json) as Dictionary<string, object>;
                var opts = Dict(root, "hotkeyOptions");
                h.SetName = Get(opts, "currentHotkeySetName") as string ?? "";
                var set = Dict(Dict(opts, "hotkeySets"), h.SetName);
                if (set == null)
                {
                    error = "W pliku ustawień klienta (" + path + ") nie ma zestawu skrótów „" + h.SetName + "”.";
                    return null;
                }
                h.ChatModeOn = FindChatMode(root, 0) ?? false;

                // przyciski paska akcji: "bar.button" → ustawienie akcji
                var bar = new Dictionary<string, Dictionary<string, object>>();
                foreach (var m in List(Get(Dict(set, "actionBarOptions"), "mappings")).OfType<Dictionary<string, object>>())
                    bar[Int(Get(m, "actionBar")) + "." + Int(Get(m, "actionButton"))] = Dict(m, "actionsetting");

                foreach (var (name, list) in new[] { ("chatOff", h.ChatOff), ("chatOn", h.ChatOn) })
                    foreach (var e in List(Get(set, name)).OfType<Dictionary<string, object>>())
                    {
                        string key = (Get(e, "keysequence") as string ?? "").Trim();
                        if (key.Length == 0) continue;
                        var s = Dict(e, "actionsetting");
                        string action = Get(s, "action") as string;
                        string button = null;
                        if (action != null && action.StartsWith("TriggerActionButton_", StringComparison.Ordinal))
                        {
                            button = action.Substring("TriggerActionButton_".Length);
                            bar.TryGetValue(button, out s);
                            action = null;
                        }
                        var a = HotkeyAction.Make(key, action, Get(s, "chatText") as string, Int(Get(s, "useObject")), Get(s, "useType") as string);
                        a.Button = button;
                        list.Add(a);
                    }
                return h;
            }
            catch (Exception ex)
            {
                error = "Nie udało się odczytać skrótów z pliku ustawień klienta (" + path + "): " + ex.Message;
                return null;
            }
        }

        private static object Get(Dictionary<string, object> d, string name)
        {
            object o = null;
            if (d != null) d.TryGetValue(name, out o);
            return o;
        }
        private static Dictionary<string, object> Dict(Dictionary<string, object> d, string name) { return Get(d, name) as Dictionary<string, object>; }
        private static IEnumerable<object> List(object o) { return o as object[] ?? Enumerable.Empty<object>(); }
        private static int Int(object o)
        {
            int v;
            if (o is string str) return int.TryParse(str, out v) ? v : 0;
            return o is int || o is long || o is decimal || o is double ? Convert.ToInt32(o) : 0;
        }

        // Ostatnio zapisany tryb czatu: pierwsza wartość logiczna o nazwie z „chatmode” albo „chaton”.
        private static bool? FindChatMode(object node, int depth)
        {
            if (depth > 6) return null;
            if (node is Dictionary<string, object> d)
                foreach (var kv in d)
                {
                    string n = kv.Key.ToLowerInvariant();
                    if (kv.Value is bool b && (n.Contains("chatmode") || n == "chaton")) return b;
                    var r = FindChatMode(kv.Value, depth + 1);
                    if (r != null) return r;
                }
            return null;
        }

        /// <summary>"spell:&lt;words&gt;", "item:&lt;id&gt;", or "" for client actions and nothing.</summary>
        public static string IdentOf(HotkeyAction a)
        {
            if (a == null) return "";
            if (!string.IsNullOrEmpty(a.SpellWords)) return "spell:" + a.SpellWords;
            if (a.ItemId > 0) return "item:" + a.ItemId;
            return "";
        }

        /// <summary>
        /// A copy in which each action button the game reports replaces what the file says for
        /// the keys that trigger that button.
        /// </summary>
        public ClientHotkeys WithLive(List<ActionButtonLive> buttons)
        {
            var live = new Dictionary<string, ActionButtonLive>();
            foreach (var b in buttons ?? new List<ActionButtonLive>()) live[b.Bar + "." + b.Button] = b;
            var h = new ClientHotkeys { SetName = SetName, ChatModeOn = ChatModeOn, FileTime = FileTime };
            foreach (var (from, to) in new[] { (ChatOff, h.ChatOff), (ChatOn, h.ChatOn) })
                foreach (var a in from)
                {
                    ActionButtonLive b;
                    if (a.Button == null || !live.TryGetValue(a.Button, out b)) { to.Add(a.Copy()); continue; }
                    HotkeyAction n;
                    if (b.Kind == 1)
                    {
                        var s = GameData.SpellById(b.SpellId);
                        n = s != null ? HotkeyAction.Make(a.Key, null, s.Words, 0, null)
                                      : new HotkeyAction { Key = a.Key, Kind = ActionKind.Text, What = "czar nr " + b.SpellId };
                    }
                    else if (b.Kind == 2)
                        n = HotkeyAction.Make(a.Key, null, null, b.ItemId, b.UseCode >= 0 && b.UseCode < UseCodes.Length ? UseCodes[b.UseCode] : "Use");
                    else if (b.Kind == 3) n = HotkeyAction.Make(a.Key, null, b.Text, 0, null);
                    else { to.Add(a.Copy()); continue; }
                    n.Button = a.Button;
                    n.Live = true;
                    to.Add(n);
                }
            return h;
        }

        public IEnumerable<HotkeyAction> For(bool chatOn) { return chatOn ? ChatOn : ChatOff; }

        // Ten sam klawisz: ta sama nazwa (bez spacji i wielkości liter) albo ten sam rozebrany klawisz.
        private static bool Same(HotkeyAction a, string key, KeyStroke k)
        {
            if (string.Equals((a.Key ?? "").Trim(), key, StringComparison.OrdinalIgnoreCase)) return true;
            var s = a.Stroke;
            return k.IsValid && s.IsValid && s.Vk == k.Vk && s.Ctrl == k.Ctrl && s.Shift == k.Shift && s.Alt == k.Alt && s.Extended == k.Extended;
        }

        private static IEnumerable<HotkeyAction> Bound(IEnumerable<HotkeyAction> list, string key)
        {
            key = (key ?? "").Trim();
            if (key.Length == 0) return Enumerable.Empty<HotkeyAction>();
            var k = KeyStroke.Parse(key);
            return list.Where(a => Same(a, key, k));
        }

        /// <summary>The entry the key is bound to in that chat mode's table, or null.</summary>
        public HotkeyAction Find(string key, bool chatOn) { return Bound(For(chatOn), key).FirstOrDefault(); }

        /// <summary>What pressing the key fires in that chat mode; null for nothing or an empty bar button.</summary>
        public HotkeyAction Resolve(string key, bool chatOn)
        {
            var a = Find(key, chatOn);
            return a != null && !a.Empty ? a : null;
        }

        /// <summary>Item id of the key's Equip action, 0 when it equips nothing.</summary>
        public int EquipItem(string key, bool chatOn)
        {
            var a = Resolve(key, chatOn);
            return a != null && a.Kind == ActionKind.Equip ? a.ItemId : 0;
        }

        /// <summary>The spell's cooldown under the key in ms, 0 when unknown.</summary>
        public int KnownCooldownMs(string key, bool chatOn)
        {
            var a = Resolve(key, chatOn);
            return a != null ? Math.Max(0, a.SuggestedCooldown) : 0;
        }

        /// <summary>Key bound to the client action (e.g. AttackNextTarget), or null.</summary>
        public string KeyForAction(string action, bool chatOn)
        {
            return For(chatOn).FirstOrDefault(a => string.Equals(a.Action, action, StringComparison.OrdinalIgnoreCase))?.Key;
        }

        /// <summary>Key whose action has this ident ("spell:…"/"item:…"), or null.</summary>
        public string KeyForIdent(string ident, bool chatOn)
        {
            if (string.IsNullOrEmpty(ident)) return null;
            return For(chatOn).FirstOrDefault(a => a.Selectable && IdentOf(a) == ident)?.Key;
        }

        /// <summary>
        /// Bound to a forbidden action in either table, hard-blocked (Alt+F4, Ctrl+L…), or an
        /// arrow/numpad move.
        /// </summary>
        public bool IsForbiddenKey(string key)
        {
            var k = KeyStroke.Parse(key);
            if (k.IsHardBlocked || k.IsArrowOrNumpadMove) return true;
            return Bound(ChatOff.Concat(ChatOn), key).Any(a => a.IsForbidden);
        }

        /// <summary>Bound in either chat mode's table.</summary>
        public bool IsKnownKey(string key) { return Bound(ChatOff.Concat(ChatOn), key).Any(); }
    }

    /// <summary>Klawisz z modyfikatorami, rozebrany z nazwy, jaką zapisuje klient.</summary>
    public sealed class KeyStroke
    {
        public bool Ctrl, Shift, Alt, Extended;
        public Keys Vk;

        public bool IsValid { get { return Vk != Keys.None; } }

        /// <summary>Arrows and the numpad walking keys, with any modifiers.</summary>
        public bool IsArrowOrNumpadMove
        {
            get
            {
                return Vk == Keys.Up || Vk == Keys.Down || Vk == Keys.Left || Vk == Keys.Right ||
                       (Vk >= Keys.NumPad1 && Vk <= Keys.NumPad9 && Vk != Keys.NumPad5);
            }
        }

        /// <summary>Combinations that close or log out the client: Alt+F4, Ctrl+L, Ctrl+Q with any other modifiers.</summary>
        public bool IsHardBlocked
        {
            get { return (Alt && Vk == Keys.F4) || (Ctrl && (Vk == Keys.L || Vk == Keys.Q)); }
        }

        /// <summary>Would type into an open chat: letters, digits, Space, punctuation, without Ctrl/Alt.</summary>
        public bool TypesText
        {
            get
            {
                if (Ctrl || Alt) return false;
                return (Vk >= Keys.A && Vk <= Keys.Z) || (Vk >= Keys.D0 && Vk <= Keys.D9) || Vk == Keys.Space ||
                       (Vk >= Keys.NumPad0 && Vk <= Keys.Divide && Vk != Keys.Separator) || Punct.ContainsValue(Vk);
            }
        }

        private static readonly Dictionary<string, Keys> Punct = new Dictionary<string, Keys>
        {
            { "[", Keys.OemOpenBrackets }, { "]", Keys.OemCloseBrackets }, { ";", Keys.OemSemicolon }, { "'", Keys.OemQuotes },
            { ",", Keys.Oemcomma }, { ".", Keys.OemPeriod }, { "/", Keys.OemQuestion }, { "\\", Keys.OemPipe },
            { "`", Keys.Oemtilde }, { "-", Keys.OemMinus }, { "=", Keys.Oemplus }, { "+", Keys.Oemplus },
        };

        private static readonly Dictionary<string, Keys> Named = new Dictionary<string, Keys>(StringComparer.OrdinalIgnoreCase)
        {
            { "Space", Keys.Space }, { "Enter", Keys.Return }, { "Return", Keys.Return }, { "Escape", Keys.Escape }, { "Esc", Keys.Escape },
            { "Tab", Keys.Tab }, { "Backspace", Keys.Back }, { "Pause", Keys.Pause },
            { "Up", Keys.Up }, { "Down", Keys.Down }, { "Left", Keys.Left }, { "Right", Keys.Right },
            { "Insert", Keys.Insert }, { "Delete", Keys.Delete }, { "Home", Keys.Home }, { "End", Keys.End },
            { "PageUp", Keys.PageUp }, { "PageDown", Keys.PageDown },
            { "Num+Enter", Keys.Return }, { "Num++", Keys.Add }, { "Num+-", Keys.Subtract }, { "Num+*", Keys.Multiply },
            { "Num+/", Keys.Divide }, { "Num+.", Keys.Decimal }, { "Num+,", Keys.Decimal },
        };

        // Klawisze rozszerzone (bit 24 w lParam): strzałki, blok Insert/Delete, Enter i / z numerycznej.
        private static readonly HashSet<string> ExtendedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "Up", "Down", "Left", "Right", "Insert", "Delete", "Home", "End", "PageUp", "PageDown", "Num+Enter", "Num+/" };

        /// <summary>
        /// Parses a client key name such as "Shift+F1", "ctrl+space", "]" or "Num+Enter".
        /// What cannot be mapped gives a stroke with IsValid false.
        /// </summary>
        public static KeyStroke Parse(string text)
        {
            var k = new KeyStroke();
            string s = (text ?? "").Trim();
            // modyfikatory w dowolnej kolejności; reszta to sam klawisz (może być „+” albo „Num++”)
            for (bool more = true; more;)
            {
                more = false;
                foreach (var m in new[] { "Ctrl+", "Shift+", "Alt+" })
                    if (s.Length > m.Length && s.StartsWith(m, StringComparison.OrdinalIgnoreCase))
                    {
                        if (m == "Ctrl+") k.Ctrl = true; else if (m == "Shift+") k.Shift = true; else k.Alt = true;
                        s = s.Substring(m.Length).Trim();
                        more = true;
                    }
            }
            Keys vk;
            int n;
            if (s.Length == 1 && char.IsLetter(s[0]) && s[0] < 128) k.Vk = Keys.A + (char.ToUpperInvariant(s[0]) - 'A');
            else if (s.Length == 1 && s[0] >= '0' && s[0] <= '9') k.Vk = Keys.D0 + (s[0] - '0');
            else if (Punct.TryGetValue(s, out vk) || Named.TryGetValue(s, out vk)) k.Vk = vk;
            else if (s.Length > 1 && (s[0] == 'F' || s[0] == 'f') && int.TryParse(s.Substring(1), out n) && n >= 1 && n <= 24 && s[1] != '0')
                k.Vk = Keys.F1 + (n - 1);
            else if (s.StartsWith("Num+", StringComparison.OrdinalIgnoreCase) && s.Length == 5 && s[4] >= '0' && s[4] <= '9')
                k.Vk = Keys.NumPad0 + (s[4] - '0');
            k.Extended = k.Vk != Keys.None && ExtendedNames.Contains(s);
            return k;
        }
    }

    /// <summary>Kolejność na listach klawiszy.</summary>
    public static class KeyOrder
    {
        private static readonly ActionKind[] Order =
        {
            ActionKind.HealSpell, ActionKind.Potion, ActionKind.SupportSpell, ActionKind.AttackSpell,
            ActionKind.Equip, ActionKind.ClientAction, ActionKind.Text, ActionKind.Movement,
        };

        /// <summary>Rank of an action kind on the key lists: healing first, then potions, support, attack… text, movement.</summary>
        public static int Group(ActionKind kind) { return Array.IndexOf(Order, kind); }

        /// <summary>
        /// Ordinal sort key: plain keys before Shift, Ctrl, Alt; F-keys by number, then letters,
        /// digits and the rest. F1, F2, F10, ], Shift+F1.
        /// </summary>
        public static string KeySort(string key)
        {
            var k = KeyStroke.Parse(key);
            if (!k.IsValid) return "9" + (key ?? "").Trim().ToUpperInvariant();
            int mods = (k.Shift ? 1 : 0) + (k.Ctrl ? 2 : 0) + (k.Alt ? 4 : 0);
            string rest = k.Vk >= Keys.F1 && k.Vk <= Keys.F24 ? "0" + ((int)(k.Vk - Keys.F1)).ToString("D2")
                        : k.Vk >= Keys.A && k.Vk <= Keys.Z ? "1" + k.Vk
                        : k.Vk >= Keys.D0 && k.Vk <= Keys.D9 ? "2" + k.Vk
                        : "3" + ((int)k.Vk).ToString("D3");
            return mods + rest;
        }
    }
}
