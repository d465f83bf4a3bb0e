using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Web.Script.Serialization;

namespace PriveVel
{
    /// <summary>Leczenie czarem poniżej progu HP.</summary>
    public sealed class HealRule
    {
        public bool Enabled { get; set; } = true;
        public string Key { get; set; } = "";
        public int HpBelow { get; set; } = 70;
        public string Ident { get; set; } = "";     // czar/przedmiot zapamiętany przy klawiszu
    }

    /// <summary>Mikstura HP albo many poniżej progu.</summary>
    public sealed class PotionRule
    {
        public bool Enabled { get; set; } = true;
        public string Key { get; set; } = "";
        public string Stat { get; set; } = "HP";    // "HP" albo "Mana"
        public int Below { get; set; } = 50;
        public string Ident { get; set; } = "";
    }

    /// <summary>Leczenie przyjaciela (exura sio) poniżej jego progu HP.</summary>
    public sealed class FriendHealRule
    {
        public bool Enabled { get; set; } = true;
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public int HpBelow { get; set; } = 60;
    }

    /// <summary>Czar ataku w rotacji.</summary>
    public sealed class AttackRule
    {
        public bool Enabled { get; set; } = true;
        public string Key { get; set; } = "";
        public int CooldownSec { get; set; } = 2;
        public int MinMonsters { get; set; } = 1;
        public int Range { get; set; } = 1;
        public int MinTargetHp { get; set; }
        public bool NeedTarget { get; set; } = true;
    }

    /// <summary>Wsparcie: stały slot (paraliż, haste, pierścień, amulet, zatrucie) albo buff.</summary>
    public sealed class SupportRule
    {
        public bool Enabled { get; set; } = true;
        public string Key { get; set; } = "";
        public string Trigger { get; set; } = "";
        public string Slot { get; set; } = "";
        public int Seconds { get; set; } = 1;
        public int ManaPct { get; set; }
        public int MinMonsters { get; set; }
        public bool NotInPz { get; set; } = true;
    }

    /// <summary>Zamiana amuletu albo pierścienia zależnie od HP (z histerezą).</summary>
    public sealed class SwapRule
    {
        public bool Enabled { get; set; }
        public string LowKey { get; set; } = "";
        public string HighKey { get; set; } = "";
        public int LowBelow { get; set; } = 40;
        public int HighAbove { get; set; } = 80;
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

        [ScriptIgnore] public string PausedParts { get { throw new NotImplementedException(); } }
        [ScriptIgnore] public bool IsEmpty { get { throw new NotImplementedException(); } }
        [ScriptIgnore] public SupportRule AmuletRule { get { throw new NotImplementedException(); } }
        [ScriptIgnore] public SupportRule RingRule { get { throw new NotImplementedException(); } }
        [ScriptIgnore] public SupportRule HasteRule { get { throw new NotImplementedException(); } }

        public SupportRule SlotRule(string slot) { throw new NotImplementedException(); }
        public IEnumerable<SupportRule> SupportInOrder() { throw new NotImplementedException(); }
        public IEnumerable<KeyRef> KeyRefs() { throw new NotImplementedException(); }
        public bool EnsureSupportSlots() { throw new NotImplementedException(); }
        public AutoResult AutoSetup(ClientHotkeys hk, bool chatOn, int level, int maxMana, string vocation) { throw new NotImplementedException(); }
        public int SuggestFrom(ClientHotkeys hk, bool chatOn) { throw new NotImplementedException(); }
        public Profile CloneFor(string character) { throw new NotImplementedException(); }
        public string ToExportJson() { throw new NotImplementedException(); }
        public bool Save() { throw new NotImplementedException(); }
        public void Backup(string tag) { throw new NotImplementedException(); }

        public static string FriendName(string words) { throw new NotImplementedException(); }
        public static Profile FromExportJson(string json, string character) { throw new NotImplementedException(); }
        public static Profile Load(string character, string server) { throw new NotImplementedException(); }
        public static Profile LoadExisting(string character, string server) { throw new NotImplementedException(); }
        public static IEnumerable<string> SavedCharacters(string server) { throw new NotImplementedException(); }
        public static string FolderFor(string server) { throw new NotImplementedException(); }
    }
}
