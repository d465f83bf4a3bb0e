using System;
using System.Linq;

namespace PriveVel
{
    /// <summary>Start programu: okno albo samotest (--selftest).</summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Aplikacja najpierw — statyczne pędzle okna czytają jej zasoby.
            var app = new App();
            app.InitializeComponent();
            if (args.Contains("--selftest"))
            {
                string report = SelfTest.Run();
                Native.AttachConsole(-1);   // WinExe nie ma własnej konsoli: raport idzie do cmd/PowerShell albo do przekierowania
                Console.Write(report);
                return report.TrimEnd().EndsWith("WSZYSTKO OK") ? 0 : 1;
            }
            return app.Run(new MainWindow());
        }
    }
}
