using System;

namespace PriveVel
{
    /// <summary>Alarmy, śmierć, samokontrola i samokalibracja pola celu.</summary>
    public sealed partial class BotEngine
    {
        /// <summary>Client vanished while attached: the engine stops and says so.</summary>
        public void ClientClosed(Profile profile) { throw new NotImplementedException(); }

        /// <summary>The same alarm check the loop runs every frame, with the time from Now.</summary>
        public void CheckAlarmsForTest(Snapshot s, Profile profile) { CheckAlarms(s, profile); }

        /// <summary>Alarms and death; the loop calls it every frame, before acting.</summary>
        private void CheckAlarms(Snapshot s, Profile p) { }

        /// <summary>
        /// Called by Act every frame (before targeting) while targeting is on: watches where the
        /// target shows up after the engine's own Attack Next presses (self-check, calibration).
        /// </summary>
        private void WatchTargetField(Snapshot s) { }

        /// <summary>Called by targeting right after it pressed Attack Next.</summary>
        private void TargetPressed(Snapshot s) { }
    }
}
