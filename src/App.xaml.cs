using System.Windows;
using System.Windows.Threading;

namespace PriveVel
{
    public partial class App : Application
    {
        public App()
        {
            // Błąd w pętli okna trafia do dziennika, a program działa dalej.
            DispatcherUnhandledException += OnUnhandled;
        }

        private static void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Logger.Error("okno", e.Exception);
            e.Handled = true;
        }
    }
}
