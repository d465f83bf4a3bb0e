using System;

namespace PriveVel
{
    /// <summary>Dźwięki alarmu, startu i stopu dołączone do programu.</summary>
    public static class Sound
    {
        public static void Beep() { throw new NotImplementedException(); }
        public static void Started() { throw new NotImplementedException(); }
        public static void Stopped() { throw new NotImplementedException(); }
        public static bool SelfCheck() { throw new NotImplementedException(); }
    }
}
