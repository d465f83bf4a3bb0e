using System;

namespace PriveVel
{
    /// <summary>
    /// Bot: w tle czyta klienta, sprawdza alarmy i naciska skróty klienta (leczenie, mikstury,
    /// wsparcie, zamiany, atak, targeting).
    /// </summary>
    public sealed partial class BotEngine : IDisposable
    {
        public Func<DateTime> Now = () => DateTime.UtcNow;
        public Func<ClientWindow, KeyStroke, bool> SendKey;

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

        public static bool ShouldAct(bool enabled, Snapshot s, Profile p) { throw new NotImplementedException(); }

        public void Start() { throw new NotImplementedException(); }
        public void Configure(ClientWindow client, GameReader reader, ClientHotkeys hotkeys, Profile profile) { throw new NotImplementedException(); }
        public void SetProfile(Profile profile) { throw new NotImplementedException(); }
        public void SetHotkeys(ClientHotkeys hotkeys) { throw new NotImplementedException(); }
        public bool PressOnce(string key) { throw new NotImplementedException(); }
        public void ResetCounters() { throw new NotImplementedException(); }

        public void ActForTest(Snapshot s, ClientWindow client, ClientHotkeys hotkeys, Profile profile) { throw new NotImplementedException(); }
        public void PollChatKeys(IntPtr foreground, bool escape, bool enter, bool numEnter, bool clientInFront, DateTime now) { throw new NotImplementedException(); }

        public void Dispose() { }
    }
}
