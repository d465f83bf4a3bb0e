/*
 * Finds game client windows by process rather than by title. FindAll collects the PIDs of
 * processes with the listed names, each tagged with a server, then walks all top-level windows and
 * keeps the visible, unowned windows of those PIDs whose title starts with "Tibia". Each kept
 * window records its handle, title, executable path and server tag. Title drives CharacterName and
 * ToString, ExePath drives ClientFolder and OptionsPath, and Refresh re-reads the title while the
 * handle is still a window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace PriveVel
{
    /// <summary>
    /// Jedno okno klienta. Znajdujemy je po PROCESIE (a nie po nazwie okna), bo po zalogowaniu klient
    /// zmienia tytuł na „Tibia - &lt;postać&gt;".
    /// </summary>
    public sealed class ClientWindow
    {
        /// <summary>
        /// These names are matched by Process.GetProcessesByName, and ServerOfProcess maps each one
        /// to a server tag.
        /// </summary>
        public static readonly string[] ProcessNames = { "XXXOTS", "XXXOTSULTRA" };

        public int Pid;
        public IntPtr Hwnd;
        public string Title;
        public string ExePath;              // z niego wyprowadzamy, gdzie leży konfiguracja klienta
        public string Server { get; set; } = "";   // "" = zwykły XXXOTS, "ultra" = XXXOTS ULTRA

        public string CharacterName
        {
            get
            {
                // A null title or one without the prefix, such as the login screen, gives "". For
                // example, "Tibia - Foo " gives "Foo".
                if (Title == null || !Title.StartsWith("Tibia - ")) return "";
                return Title.Substring("Tibia - ".Length).Trim();
            }
        }

        public string ClientFolder
        {
            get
            {
                // The executable sits in a bin folder, so the client folder is two levels up. For
                // example, ...\Game\bin\client.exe gives ...\Game.
                if (string.IsNullOrEmpty(ExePath)) return null;
                var exeDir = Path.GetDirectoryName(ExePath);   // ...\bin
                return exeDir == null ? null : Path.GetDirectoryName(exeDir);
            }
        }

        public string OptionsPath
        {
            // This stays null whenever ClientFolder is null, for example when ExePathOf could not
            // read the path.
            get { return ClientFolder == null ? null : Path.Combine(ClientFolder, "conf", "clientoptions.json"); }
        }

        /// <summary>Klient serwera Ultra.</summary>
        public bool IsUltra { get { return Server == "ultra"; } }

        /// <summary>
        /// Only the Ultra name gives "ultra", compared case-insensitively. Every other name gives
        /// "".
        /// </summary>
        public static string ServerOfProcess(string processName)
        {
            // zwykły XXXOTS nie deklaruje serwera
            if (string.Equals(processName, "XXXOTSULTRA", StringComparison.OrdinalIgnoreCase)) return "ultra";
            return "";
        }

        public override string ToString()
        {
            var ch = CharacterName;
            return (ch.Length > 0 ? ch : "(ekran logowania)") + (IsUltra ? "  (ULTRA)" : "") + "  [PID " + Pid + "]";
        }

        public static string WindowTitle(IntPtr hwnd)
        {
            // GetWindowTextLength excludes the terminator, hence the +1. The floor of 2 keeps the
            // buffer usable when the length is 0.
            var sb = new StringBuilder(Math.Max(Native.GetWindowTextLength(hwnd) + 1, 2));
            Native.GetWindowText(hwnd, sb, sb.Capacity);
            return sb.ToString();
        }

        /// <summary>Odśwież tytuł okna (i wykryj, że okno zostało zamknięte).</summary>
        public bool Refresh()
        {
            // When the window is gone, Title keeps its last value and false tells the caller to
            // drop this entry.
            if (!Native.IsWindow(Hwnd)) return false;
            Title = WindowTitle(Hwnd);
            return true;
        }

        public static List<ClientWindow> FindAll()
        {
            // A PID seen under both names ends up with the tag of the name processed later.
            var pids = new Dictionary<int, string>();   // PID -> nazwa serwera
            foreach (var name in ProcessNames)
                foreach (var p in Process.GetProcessesByName(name))
                    using (p) { pids[p.Id] = ServerOfProcess(name); }

            var result = new List<ClientWindow>();
            // With no matching process there is no window to accept, so enumeration is skipped.
            if (pids.Count == 0) return result;

            Native.EnumWindows(delegate (IntPtr h, IntPtr l)
            {
                int pid;
                Native.GetWindowThreadProcessId(h, out pid);
                // Each rejection returns true so that EnumWindows keeps going through all windows.
                if (!pids.ContainsKey(pid) || !Native.IsWindowVisible(h)) return true;

                // pomijamy okna, które mają właściciela — klawisze mają iść do głównego okna gry
                if (Native.GetWindow(h, 4) != IntPtr.Zero) return true;   // 4 = GW_OWNER

                var title = WindowTitle(h);
                // The bare "Tibia" prefix accepts both the login screen and "Tibia - <name>"
                // titles.
                if (!title.StartsWith("Tibia")) return true;

                result.Add(new ClientWindow { Pid = pid, Hwnd = h, Title = title, ExePath = ExePathOf(pid), Server = pids[pid] });
                return true;
            }, IntPtr.Zero);

            return result;
        }

        private static string ExePathOf(int pid)
        {
            // If opening with limited query rights fails, ExePath becomes null and the folder
            // properties follow.
            var h = Native.OpenProcess(0x1000, false, pid);   // PROCESS_QUERY_LIMITED_INFORMATION
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                // size goes in as the buffer capacity and comes back as the number of characters
                // written, hence ToString(0, size).
                return Native.QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
            }
            finally { Native.CloseHandle(h); }
        }
    }
}
