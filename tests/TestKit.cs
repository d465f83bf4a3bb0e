using System.Collections.Generic;
using System.Linq;
using System.Reflection;

// GameData, Offsets and the profile folder are process-wide: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PriveVel.Tests
{
    /// <summary>
    /// Reaches the author's own SelfTest helpers (Snap, Mon, FakeHotkeys, FakeProfile, Run), so the
    /// tests drive the engine exactly as SelfTest does.
    /// </summary>
    internal static class Kit
    {
        private static object Call(string name, params object[] args)
        {
            return typeof(SelfTest).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
                .First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(null, args);
        }

        /// <summary>The hotkey set of tests/data/clientoptions.json, read by ClientHotkeys.Load.</summary>
        public static readonly string ClientOptions = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(new System.Uri(typeof(Kit).Assembly.CodeBase).LocalPath), "data", "clientoptions.json");

        public static ClientHotkeys LoadClientOptions()
        {
            ClientHotkeys h = ClientHotkeys.Load(ClientOptions, out string err);
            Xunit.Assert.True(h != null, err);
            return h;
        }

        public static ClientHotkeys FakeHotkeys() { return (ClientHotkeys)Call("FakeHotkeys"); }
        public static Profile FakeProfile() { return (Profile)Call("FakeProfile"); }
        public static CreatureInfo Mon(uint id, string name, int dx, int dy) { return (CreatureInfo)Call("Mon", id, name, dx, dy); }

        public static Snapshot Snap(int hpPct, int manaPct, PlayerStates st, uint attack, params CreatureInfo[] others)
        {
            return (Snapshot)Call("Snap", hpPct, manaPct, st, attack, others);
        }

        /// <summary>SelfTest.Run(Snapshot, ms, profile): the keys sent, one frame every 40 ms.</summary>
        public static List<string> Run(Snapshot s, int ms, Profile p = null) { return (List<string>)Call("Run", s, ms, p); }

        /// <summary>The engine of the last Run.</summary>
        public static BotEngine LastEngine
        {
            get { return (BotEngine)typeof(SelfTest).GetField("_lastEngine", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
        }
    }
}
