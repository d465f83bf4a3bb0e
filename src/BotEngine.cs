using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace PriveVel
{
    /// <summary>
    /// Bot: w tle czyta klienta, sprawdza alarmy i naciska skróty klienta (leczenie, mikstury,
    /// wsparcie, zamiany, atak, targeting).
    /// </summary>
    public sealed partial class BotEngine : IDisposable
    {
        public Func<DateTime> Now = () => DateTime.UtcNow;
        public Func<ClientWindow, KeyStroke, bool> SendKey = PostKey;

        public event Action<string> Log;
        public event Action<string> Alarm;

        public string OffsetsFile { get; set; }
        public bool CalibrationAdopts { get; set; }
        public bool Enabled { get; set; }
        public DateTime MutedUntil { get; set; }
        public Snapshot Last { get; private set; }
        public bool ChatOpen { get; private set; }
        public bool TargetFieldConfirmed { get; private set; }
        public bool TargetFieldSwapRequested { get; private set; }
        public string CalibratedTargetField { get; private set; }
        public string CalibrationDebug { get; private set; }
        public int CountHeal { get; private set; }
        public int CountPotion { get; private set; }
        public int CountAttack { get; private set; }
        public int CountTarget { get; private set; }
        public int CountSupport { get; private set; }

        private const int FrameMs = 50;
        private const int PotionMs = 1000;          // blokada mikstur (osobna grupa)
        private const int MinHealMs = 200;          // leczenie najwyżej 5 razy na sekundę

        // Ustawione przez okno (Configure/SetProfile/SetHotkeys) albo przez ActForTest.
        private readonly object _sync = new object();
        private ClientWindow _client;
        private GameReader _reader;
        private ClientHotkeys _hotkeys;
        private Profile _profile;

        private Thread _thread;
        private volatile bool _stop;
        private string _lastError;
        private bool _enterDown, _escapeDown;

        // Bieżąca klatka: czas, okno, skróty i tryb czatu, z których korzysta naciskanie.
        private DateTime _now;
        private ClientWindow _cw;
        private ClientHotkeys _hk;
        private bool _chatOn;

        private readonly Dictionary<string, DateTime> _groupUntil = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, DateTime> _keyUntil = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _refusedLogged = new HashSet<string>();
        private volatile bool _forgetRefusals;     // nowe ustawienia: odmowy znowu trafiają do dziennika
        private readonly Dictionary<string, PotionState> _potion = new Dictionary<string, PotionState>(StringComparer.OrdinalIgnoreCase);

        private readonly SwapState _amuletSwap = new SwapState(), _ringSwap = new SwapState();
        private int _targetTries, _targetUnseen;    // naciśnięcia Attack Next bez skutku / bez celu w pamięci
        private DateTime _targetNext;

        /// <summary>Tries of one amulet or ring swap.</summary>
        private sealed class SwapState
        {
            public string Key;
            public int Tries;
            public DateTime Next;
        }

        /// <summary>Whether a potion still raises its stat.</summary>
        private sealed class PotionState
        {
            public bool Mana;
            public int StatAtPress, NoRise;
            public DateTime EmptyUntil;
            public bool Alarmed;
        }

        /// <summary>Enabled, a living character in a valid reading, and the profile is that character's.</summary>
        public static bool ShouldAct(bool enabled, Snapshot s, Profile p)
        {
            return enabled && s != null && s.Valid && s.Hp > 0 && s.Me != null && p != null &&
                   string.Equals((p.Character ?? "").Trim(), (s.Me.Name ?? "").Trim(), StringComparison.Ordinal);
        }

        /// <summary>Starts the background loop (once).</summary>
        public void Start()
        {
            if (_thread != null) return;
            _stop = false;
            _thread = new Thread(Loop) { IsBackground = true, Name = "PriveVel bot" };
            _thread.Start();
        }

        public void Configure(ClientWindow client, GameReader reader, ClientHotkeys hotkeys, Profile profile)
        {
            lock (_sync)
            {
                if (client == null || _client == null || client.Pid != _client.Pid) ChatOpen = false;
                _client = client; _reader = reader; _hotkeys = hotkeys; _profile = profile;
            }
            _forgetRefusals = true;
        }

        public void SetProfile(Profile profile)
        {
            lock (_sync) { _profile = profile; }
            _forgetRefusals = true;
        }

        public void SetHotkeys(ClientHotkeys hotkeys)
        {
            lock (_sync) { _hotkeys = hotkeys; }
            _forgetRefusals = true;
        }

        /// <summary>One press through the key gate, for the settings' test buttons; the reason of a failure goes to the log.</summary>
        public bool PressOnce(string key)
        {
            ClientWindow cw; ClientHotkeys hk; Profile p;
            lock (_sync) { cw = _client; hk = _hotkeys; p = _profile; }
            Snapshot s = Last;
            string why = string.IsNullOrWhiteSpace(key) ? "nie wybrano klawisza"
                       : cw == null ? "nie połączono z klientem"
                       : s == null || !s.Valid ? "postać nie jest zalogowana"
                       : s.Hp <= 0 ? "postać nie żyje"
                       : Refusal(key, hk, ChatTable(p, hk));
            if (why == null && !SendKey(cw, KeyStroke.Parse(key))) why = "klient nie przyjął klawisza";
            Say("Test klawisza [" + (key ?? "").Trim() + "]: " + (why ?? "wysłano") + ".");
            return why == null;
        }

        public void ResetCounters()
        {
            CountHeal = CountPotion = CountAttack = CountTarget = CountSupport = 0;
        }

        /// <summary>The acting part of one loop frame on the given state, with the time from Now (no alarms).</summary>
        public void ActForTest(Snapshot s, ClientWindow client, ClientHotkeys hotkeys, Profile profile)
        {
            lock (_sync) { _client = client; _hotkeys = hotkeys; _profile = profile; }
            Last = s;
            Act(s, client, hotkeys, profile);
        }

        /// <summary>
        /// Follows the client's chat line: Enter (main or numpad) opens it and closes it again,
        /// Escape closes it; a held key counts once; presses while the client is not in front
        /// change nothing.
        /// </summary>
        public void PollChatKeys(IntPtr foreground, bool escape, bool enter, bool numEnter, bool clientInFront, DateTime now)
        {
            bool enterNow = enter || numEnter;
            if (clientInFront)
            {
                if (enterNow && !_enterDown) ChatOpen = !ChatOpen;
                else if (escape && !_escapeDown) ChatOpen = false;
            }
            _enterDown = enterNow;
            _escapeDown = escape;
        }

        public void Dispose()
        {
            _stop = true;
            Thread t = _thread;
            if (t != null && t != Thread.CurrentThread) t.Join(1000);
            _thread = null;
        }

        private void Loop()
        {
            while (!_stop)
            {
                try { Frame(); }
                catch (Exception ex)
                {
                    // ta sama usterka co klatkę trafia do dziennika raz
                    if (ex.Message != _lastError)
                    {
                        _lastError = ex.Message;
                        Logger.Error("BotEngine", ex);
                        Say("Błąd bota: " + ex.Message);
                    }
                }
                Thread.Sleep(FrameMs);
            }
        }

        private void Frame()
        {
            ClientWindow cw; GameReader rd; ClientHotkeys hk; Profile p;
            lock (_sync) { cw = _client; rd = _reader; hk = _hotkeys; p = _profile; }
            if (rd == null) { Last = null; return; }
            Snapshot s = rd.Read();
            Last = s;
            if (cw != null)
            {
                IntPtr front = Native.GetForegroundWindow();
                // GetAsyncKeyState nie odróżnia Enter z klawiatury numerycznej
                PollChatKeys(front, Down(Keys.Escape), Down(Keys.Return), false, front == cw.Hwnd, Now());
            }
            if (s != null && p != null) CheckAlarms(s, p);
            if (ShouldAct(Enabled, s, p)) Act(s, cw, hk, p);
            _lastError = null;
        }

        private static bool Down(Keys k) { return (Native.GetAsyncKeyState((int)k) & 0x8000) != 0; }

        /// <summary>Everything the bot presses in one frame, part by part.</summary>
        private void Act(Snapshot s, ClientWindow cw, ClientHotkeys hk, Profile p)
        {
            if (s == null || !s.Valid || s.Me == null || hk == null || p == null) return;
            _now = Now();
            _cw = cw;
            _hk = hk;
            _chatOn = ChatTable(p, hk);
            if (!hk.For(_chatOn).Any()) return;         // bez skrótów klienta nic
            if (_forgetRefusals) { _forgetRefusals = false; _refusedLogged.Clear(); }
            WatchPotions(s);

            bool pz = (s.States & PlayerStates.ProtectionZone) != 0;
            if (p.RunHeal && !HealSelf(s, p)) HealFriends(s, p);
            if (p.RunPotions) DrinkPotions(s, p);
            if (p.RunSupport) CastSupport(s, p, pz);
            if (p.RunSwap) { SwapItem(s, p.AmuletSwap, 2, _amuletSwap); SwapItem(s, p.RingSwap, 9, _ringSwap); }
            if (p.RunAttack && !pz) AttackRotation(s, p);
            if (p.Targeting.Enabled) SelectTarget(s, p.Targeting, pz);
        }

        /// <summary>Which of the client's hotkey tables is in use: the profile's choice, or on "auto" the client's.</summary>
        private static bool ChatTable(Profile p, ClientHotkeys hk)
        {
            string mode = p == null ? "auto" : p.ChatMode;
            return mode == "on" || (mode == "auto" && hk != null && hk.ChatModeOn);
        }

        // ---------- bramka klawiszy ----------

        /// <summary>Why the key must not be pressed, or null when it may.</summary>
        private string Refusal(string key, ClientHotkeys hk, bool chatOn)
        {
            if (hk == null || !hk.For(chatOn).Any()) return "brak skrótów klienta";
            KeyStroke k = KeyStroke.Parse(key);
            if (k == null || !k.IsValid) return "nieznany klawisz";
            if (hk.IsForbiddenKey(key)) return "klawisz zabroniony (chodzenie, wylogowanie, zamknięcie)";
            HotkeyAction a = hk.Find(key, chatOn);
            if (a == null) return hk.IsKnownKey(key) ? "klawisz działa tylko w drugim trybie czatu" : "klient nie ma takiego skrótu";
            if (a.UseType == "SelectUseTarget") return "wybór celu kursorem — ustaw w kliencie „Use on target” albo „Use on yourself”";
            if (ChatOpen && k.TypesText) return "czat otwarty, klawisz pisałby tekst";
            return null;
        }

        /// <summary>Gate of the current frame; a refusal is logged once per key and reason.</summary>
        private bool Refused(string key)
        {
            string why = Refusal(key, _hk, _chatOn);
            if (why == null) return false;
            if (_refusedLogged.Add(key.Trim() + "|" + why)) Say("Zablokowano [" + key.Trim() + "]: " + why + ".");
            return true;
        }

        private bool Press(string key)
        {
            return !Refused(key) && SendKey(_cw, KeyStroke.Parse(key));
        }

        private static bool HasKey(string key) { return !string.IsNullOrWhiteSpace(key); }

        private bool Locked(string group)
        {
            DateTime t;
            return group != null && _groupUntil.TryGetValue(group, out t) && _now < t;
        }

        private void Lock(string group, int ms)
        {
            if (group != null && ms > 0) _groupUntil[group] = _now.AddMilliseconds(ms);
        }

        /// <summary>The spell (or rune) the key fires in the current table, or null.</summary>
        private SpellInfo SpellAt(string key)
        {
            HotkeyAction a = _hk.Resolve(key, _chatOn);
            if (a == null) return null;
            if (a.Spell != null) return a.Spell;
            if (!string.IsNullOrEmpty(a.SpellWords)) return GameData.Spell(a.SpellWords);
            return a.ItemId > 0 ? GameData.Rune(a.ItemId) : null;
        }

        /// <summary>The key's own cooldown: known from the hotkey, else from the spell data, else 0.</summary>
        private int KnownMs(string key, SpellInfo sp)
        {
            int known = _hk.KnownCooldownMs(key, _chatOn);
            return known > 0 ? known : sp != null ? sp.Cooldown : 0;
        }

        /// <summary>
        /// Presses a spell key when its group locks (and the spell's second group) are free, its
        /// own cooldown is over and the character has the mana; then sets those locks.
        /// </summary>
        private bool Cast(string key, Snapshot s, SpellInfo sp, string group, int groupMs, int ownMs)
        {
            string group2 = sp != null && !string.IsNullOrEmpty(sp.Group2) && sp.Group2 != "none" ? sp.Group2 : null;
            DateTime ready;
            if (Locked(group) || Locked(group2) || (_keyUntil.TryGetValue(key.Trim(), out ready) && _now < ready)) return false;
            if (sp != null && sp.Mana > s.Mana) return false;
            if (!Press(key)) return false;
            Lock(group, groupMs);
            Lock(group2, sp != null ? sp.Group2Cooldown : 0);
            if (ownMs > 0) _keyUntil[key.Trim()] = _now.AddMilliseconds(ownMs);
            return true;
        }

        private void Say(string text) { Log?.Invoke(text); }

        // ---------- leczenie ----------

        /// <summary>
        /// The strongest heal whose threshold applies (lowest first), falling back to the next one
        /// while a spell cools down or costs too much mana. True when the character needs healing.
        /// </summary>
        private bool HealSelf(Snapshot s, Profile p)
        {
            bool needed = false;
            foreach (HealRule r in p.Heal.Where(x => x != null && x.Enabled && HasKey(x.Key) && s.HpPercent < x.HpBelow).OrderBy(x => x.HpBelow))
            {
                if (Refused(r.Key)) continue;
                needed = true;
                if (Heal(r.Key, s, p)) break;
            }
            return needed;
        }

        /// <summary>A friend on screen below the rule's threshold, by the rule's name or the name in the spell.</summary>
        private void HealFriends(Snapshot s, Profile p)
        {
            foreach (FriendHealRule r in p.Friends.Where(x => x != null && x.Enabled && HasKey(x.Key)))
            {
                string name = r.Name;
                if (!HasKey(name))
                {
                    string words = _hk.Resolve(r.Key, _chatOn)?.SpellWords;
                    name = words == null ? null : Profile.FriendName(words);
                }
                if (!HasKey(name)) continue;
                bool low = s.OnScreen().Any(c => string.Equals((c.Name ?? "").Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase) && c.HpPercent < r.HpBelow);
                if (low && Heal(r.Key, s, p)) return;
            }
        }

        /// <summary>A heal in the healing group: the spell's group cooldown, else HealGroupMs, at least 200 ms.</summary>
        private bool Heal(string key, Snapshot s, Profile p)
        {
            SpellInfo sp = SpellAt(key);
            int groupMs = Math.Max(MinHealMs, sp != null && sp.GroupCooldown > 0 ? sp.GroupCooldown : p.HealGroupMs);
            if (!Cast(key, s, sp, "healing", groupMs, KnownMs(key, sp))) return false;
            CountHeal++;
            return true;
        }

        // ---------- mikstury ----------

        /// <summary>
        /// HP potions before mana potions, each by threshold; one potion per potion lock. A potion
        /// pressed 3 times without its stat rising counts as empty: the next rule takes over and
        /// one alarm names it.
        /// </summary>
        private void DrinkPotions(Snapshot s, Profile p)
        {
            if (Locked("potion")) return;
            foreach (PotionRule r in p.Potions.Where(x => x != null && x.Enabled && HasKey(x.Key) && Stat(s, IsMana(x), true) < x.Below)
                                              .OrderBy(x => IsMana(x)).ThenBy(x => x.Below))
            {
                PotionState st;
                if (!_potion.TryGetValue(r.Key.Trim(), out st)) _potion[r.Key.Trim()] = st = new PotionState();
                if (_now < st.EmptyUntil) continue;
                if (st.NoRise >= 3)
                {
                    st.NoRise = 0;
                    st.EmptyUntil = _now.AddMinutes(1);
                    string text = "Mikstura [" + r.Key.Trim() + "] nie podnosi " + (IsMana(r) ? "many" : "HP") +
                                  " po 3 naciśnięciach — skończyły się? Używam następnej.";
                    Say(text);
                    if (!st.Alarmed && _now >= MutedUntil) Alarm?.Invoke(text);
                    st.Alarmed = true;
                    continue;
                }
                if (!Press(r.Key)) continue;
                st.Mana = IsMana(r);
                st.StatAtPress = Stat(s, st.Mana, false);
                st.NoRise++;
                Lock("potion", PotionMs);
                CountPotion++;
                return;
            }
        }

        /// <summary>A stat that rose since its potion was pressed shows the potion works.</summary>
        private void WatchPotions(Snapshot s)
        {
            foreach (PotionState st in _potion.Values)
                if (st.NoRise > 0 && Stat(s, st.Mana, false) > st.StatAtPress) { st.NoRise = 0; st.Alarmed = false; }
        }

        private static bool IsMana(PotionRule r) { return string.Equals(r.Stat, "Mana", StringComparison.OrdinalIgnoreCase); }

        private static int Stat(Snapshot s, bool mana, bool percent)
        {
            return mana ? (percent ? s.ManaPercent : s.Mana) : (percent ? s.HpPercent : s.Hp);
        }

        // ---------- wsparcie i buffy ----------

        /// <summary>
        /// The first support slot or buff whose trigger holds and whose spell is ready (one per
        /// frame); buffs need their monsters on screen; NotInPz rules wait in a protection zone.
        /// </summary>
        private void CastSupport(Snapshot s, Profile p, bool pz)
        {
            int monsters = Monsters(s, int.MaxValue).Count;
            foreach (SupportRule r in p.SupportInOrder())
            {
                if (r == null || !r.Enabled || !HasKey(r.Key) || (pz && r.NotInPz) || monsters < r.MinMonsters || !Triggered(r, s)) continue;
                if (Refused(r.Key)) continue;
                SpellInfo sp = SpellAt(r.Key);
                string group = GroupOf(sp);
                int ownMs = Math.Max(MinHealMs, Math.Max(r.Seconds * 1000, KnownMs(r.Key, sp)));
                if (Cast(r.Key, s, sp, group, group == null ? 0 : sp.GroupLockMs, ownMs)) { CountSupport++; return; }
            }
        }

        private static bool Triggered(SupportRule r, Snapshot s)
        {
            switch (r.Trigger)
            {
                case "Paraliż": return (s.States & PlayerStates.Paralyze) != 0;
                case "Brak haste": return (s.States & PlayerStates.Haste) == 0;
                case "Brak pierścienia": return s.InventoryKnown && !s.Slots[9];
                case "Brak amuletu": return s.InventoryKnown && !s.Slots[2];
                case "Zatrucie": return (s.States & PlayerStates.Poison) != 0;
                case "Co X sekund": return true;
                default: return false;
            }
        }

        /// <summary>The spell's lock group, or null when the spell is unknown or has none.</summary>
        private static string GroupOf(SpellInfo sp)
        {
            return sp == null || string.IsNullOrEmpty(sp.Group) || sp.Group == "none" ? null : sp.Group;
        }

        // ---------- zamiana amuletu i pierścienia ----------

        /// <summary>
        /// Below LowBelow% the low-HP item, above HighAbove% the other, nothing in between; an
        /// unidentified item in the slot is left alone; 3 tries without the item showing up, then
        /// a 30 s pause.
        /// </summary>
        private void SwapItem(Snapshot s, SwapRule r, int slot, SwapState st)
        {
            if (r == null || !r.Enabled || !s.InventoryKnown) return;
            string key = s.HpPercent < r.LowBelow ? r.LowKey : s.HpPercent > r.HighAbove ? r.HighKey : null;
            if (!HasKey(key)) return;
            int want = _hk.EquipItem(key, _chatOn);
            int worn = s.Slots[slot] ? s.SlotItem[slot] : 0;
            if (want == 0 || (s.Slots[slot] && worn == 0)) return;
            if (GameData.SameItem(worn, want)) { st.Tries = 0; return; }
            if (st.Key != key) { st.Key = key; st.Tries = 0; st.Next = _now; }
            if (_now < st.Next) return;
            if (st.Tries >= 3)
            {
                st.Tries = 0;
                st.Next = _now.AddSeconds(30);
                Say("Zamiana [" + key.Trim() + "]: " + GameData.ItemName(want) + " nie pojawia się w slocie — przerwa 30 s.");
                return;
            }
            if (!Press(key)) return;
            st.Tries++;
            st.Next = _now.AddSeconds(1);
            CountSupport++;
        }

        // ---------- atak ----------

        /// <summary>
        /// The first enabled attack, in order, whose conditions hold and whose cooldown, attack
        /// group lock (and the spell's second lock, e.g. "special") are over.
        /// </summary>
        private void AttackRotation(Snapshot s, Profile p)
        {
            CreatureInfo target = s.Target;
            if (target != null && (target.Id == s.Me.Id || target.Z != s.Me.Z)) target = null;
            foreach (AttackRule r in p.Attack)
            {
                if (r == null || !r.Enabled || !HasKey(r.Key)) continue;
                int range = Math.Max(1, r.Range);
                if (r.NeedTarget ? target == null || s.Me.DistanceTo(target) > range : Monsters(s, range).Count < Math.Max(1, r.MinMonsters)) continue;
                if (r.MinTargetHp > 0 && target != null && target.HpPercent < r.MinTargetHp) continue;
                if (Refused(r.Key)) continue;
                SpellInfo sp = SpellAt(r.Key);
                int groupMs = sp != null && sp.GroupLockMs > 0 ? sp.GroupLockMs : 2000;
                int ownMs = Math.Max(r.CooldownSec * 1000, KnownMs(r.Key, sp));
                if (Cast(r.Key, s, sp, GroupOf(sp) ?? "attack", groupMs, ownMs)) { CountAttack++; return; }
            }
        }

        /// <summary>Monsters on screen within the range of the character.</summary>
        private static List<CreatureInfo> Monsters(Snapshot s, int range)
        {
            return s.OnScreen().Where(c => c.Kind == CreatureKind.Monster && s.Me.DistanceTo(c) <= range).ToList();
        }

        // ---------- targeting ----------

        /// <summary>
        /// Presses Attack Next when monsters are in range and there is no target, or to reach a
        /// priority monster unless the target is weak; never over a player target. 6 presses
        /// without effect give a 30 s pause, 12 without any target in memory a 5 min pause.
        /// </summary>
        private void SelectTarget(Snapshot s, TargetingSettings t, bool pz)
        {
            WatchTargetField(s);
            if (s.AttackId != 0) _targetUnseen = 0;
            if (pz) return;
            string key = HasKey(t.AttackNextKey) ? t.AttackNextKey : _hk.KeyForAction("AttackNextTarget", _chatOn);
            if (!HasKey(key)) return;
            CreatureInfo target = s.Target;
            if (target != null && target.Kind == CreatureKind.Player) return;     // PvP: cel gracza zostaje
            List<CreatureInfo> mons = Monsters(s, t.Range).Where(c => !Listed(t.Ignore, c.Name)).ToList();
            bool need = target == null ? mons.Count > 0
                      : !Listed(t.Priority, target.Name) && target.HpPercent >= t.KeepBelowPct && mons.Any(c => Listed(t.Priority, c.Name));
            if (!need) { _targetTries = 0; return; }
            if (_now < _targetNext) return;
            if (_targetUnseen >= 12 || _targetTries >= 6)
            {
                bool unseen = _targetUnseen >= 12;
                _targetNext = _now.AddSeconds(unseen ? 300 : 30);
                _targetTries = 0;
                if (unseen) _targetUnseen = 0;
                Say(unseen ? "Targeting: po 12 naciśnięciach cel nie pojawił się w pamięci — przerwa 5 min (sprawdź pole celu w pliku offsetów)."
                           : "Targeting: cel się nie łapie — przerwa 30 s.");
                return;
            }
            if (!Press(key)) return;
            CountTarget++;
            _targetTries++;
            _targetUnseen++;
            _targetNext = _now.AddSeconds(1);
            TargetPressed(s);
        }

        /// <summary>Whether the name is on a comma list (case ignored).</summary>
        private static bool Listed(string list, string name)
        {
            return !string.IsNullOrEmpty(name) && (list ?? "").Split(',').Any(x => string.Equals(x.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // ---------- wysyłanie do okna klienta ----------

        private const uint WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;

        /// <summary>
        /// Posts the keystroke to the client window (works while it is minimized or behind other
        /// windows): modifiers down, the key down and up, modifiers up.
        /// </summary>
        private static bool PostKey(ClientWindow c, KeyStroke k)
        {
            if (c == null || c.Hwnd == IntPtr.Zero || k == null || !k.IsValid) return false;
            List<Keys> mods = new List<Keys>();
            if (k.Ctrl) mods.Add(Keys.ControlKey);
            if (k.Shift) mods.Add(Keys.ShiftKey);
            if (k.Alt) mods.Add(Keys.Menu);
            bool ok = true;
            foreach (Keys m in mods) ok &= Post(c.Hwnd, m, false, false, k.Alt);
            ok &= Post(c.Hwnd, k.Vk, k.Extended, false, k.Alt);
            ok &= Post(c.Hwnd, k.Vk, k.Extended, true, k.Alt);
            for (int i = mods.Count - 1; i >= 0; i--) ok &= Post(c.Hwnd, mods[i], false, true, k.Alt);
            return ok;
        }

        private static bool Post(IntPtr hwnd, Keys vk, bool extended, bool up, bool alt)
        {
            uint scan = Native.MapVirtualKey((uint)vk, 0) & 0xFF;
            // lParam: powtórzenia 1, kod skanowania, flaga rozszerzona, Alt, stan poprzedni i przejście przy puszczeniu
            uint lp = 1u | (scan << 16) | (extended ? 1u << 24 : 0) | (alt ? 1u << 29 : 0) | (up ? 0xC0000000u : 0);
            uint msg = alt ? (up ? WM_SYSKEYUP : WM_SYSKEYDOWN) : (up ? WM_KEYUP : WM_KEYDOWN);
            return Native.PostMessage(hwnd, msg, (IntPtr)(int)vk, (IntPtr)unchecked((int)lp));
        }
    }
}
