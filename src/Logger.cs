using System;
using System.IO;

namespace PriveVel
{
    /// <summary>Dziennik programu w jego własnym folderze danych (%APPDATA%\PRIVEVEL).</summary>
    public static class Logger
    {
        private static readonly object _lock = new object();
        private static string _folder;

        /// <summary>False turns writing off (SelfTest).</summary>
        public static bool Enabled = true;

        /// <summary>The program's data folder, created on first use.</summary>
        public static string Folder
        {
            get
            {
                if (_folder == null)
                {
                    var f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PRIVEVEL");
                    Directory.CreateDirectory(f);
                    _folder = f;
                }
                return _folder;
            }
        }

        public static void Write(string text)
        {
            if (!Enabled) return;
            try
            {
                lock (_lock)
                    File.AppendAllText(Path.Combine(Folder, "privevel.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss  ") + text + Environment.NewLine);
            }
            catch { }   // dziennik nie może wywrócić bota
        }

        public static void Error(string where, Exception ex)
        {
            Write("BŁĄD (" + where + "): " + ex);
        }
    }
}
