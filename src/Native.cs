/*
 * Declares the Windows API functions the program calls through P/Invoke: finding and inspecting
 * windows, global hotkeys, taskbar flashing, key state and posted messages from user32, and
 * opening, naming and reading other processes from kernel32. The class holds no state, and a
 * handle returned by OpenProcess belongs to the caller, who must release it with CloseHandle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PriveVel
{
    /// <summary>Wywołania Windows (user32, kernel32): okna, skróty globalne, pamięć procesu, klawisze.</summary>
    internal static class Native
    {
        /// <summary>
        /// EnumWindows calls this once for each top-level window; returning false stops the
        /// enumeration early.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Sequential layout keeps the fields in the order of the Win32 FLASHWINFO structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FLASHWINFO
        {
            /// <summary>
            /// Must hold the marshalled size of this struct before the call to FlashWindowEx.
            /// </summary>
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        public const uint FLASHW_ALL = 3;
        /// <summary>
        /// Combined with FLASHW_ALL (3 | 12 = 15), the window flashes until it comes to the
        /// foreground.
        /// </summary>
        public const uint FLASHW_TIMERNOFG = 12;
        /// <summary>
        /// Holding the key down does not repeat the hotkey message.
        /// </summary>
        public const uint MOD_NOREPEAT = 0x4000;
        public const uint PROCESS_VM_READ = 0x0010;
        public const uint PROCESS_QUERY_INFORMATION = 0x0400;

        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int pid);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowTextLength(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int max);
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        [DllImport("user32.dll")] public static extern bool FlashWindowEx(ref FLASHWINFO info);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        /// <summary>
        /// The returned short is negative while the key is held down.
        /// </summary>
        [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);
        [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] public static extern uint MapVirtualKey(uint code, uint mapType);

        [DllImport("kernel32.dll", SetLastError = true)] public static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")] public static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll")] public static extern bool AttachConsole(int pid);   // -1: konsola procesu, który nas uruchomił
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadProcessMemory(IntPtr process, IntPtr address, byte[] buffer, IntPtr size, out IntPtr read);
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool IsWow64Process(IntPtr process, out bool wow64);
    }
}
