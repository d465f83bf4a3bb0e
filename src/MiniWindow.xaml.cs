using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace PriveVel
{
    /// <summary>Małe okno: to samo sterowanie w kompaktowej formie.</summary>
    public partial class MiniWindow : Window
    {
        public event Action ToggleRequested, RestoreRequested, CloseRequested;

        private static string PositionFile => Path.Combine(Logger.Folder, "mini.json");
        private static readonly Brush StartFill = (Brush)Application.Current.TryFindResource("StartFill");
        private static readonly Brush StopFill = (Brush)Application.Current.TryFindResource("StopFill");

        public MiniWindow()
        {
            InitializeComponent();
            RestorePosition();
            UpdateState(null, false, Brushes.Gray, "", "");
        }

        /// <summary>Binds the part switches to the profile (two-way).</summary>
        public void SetProfile(Profile p)
        {
            // Profile has no change notifications: resetting DataContext re-reads the switches,
            // also when the same profile comes back after the main window changed it.
            DataContext = null;
            DataContext = p;
        }

        /// <summary>Shows the character, HP/mana, status and the START/STOP state. s may be null or invalid.</summary>
        public void UpdateState(Snapshot s, bool enabled, Brush dot, string text, string character)
        {
            NameText.Text = string.IsNullOrEmpty(character) ? "PRIVEVEL" : character;
            StatusDot.Fill = dot;
            StatusText.Text = text ?? "";
            bool ok = s != null && s.Valid;
            HpScale.ScaleX = ok ? Math.Min(1.0, s.HpPercent / 100.0) : 0;
            ManaScale.ScaleX = ok ? Math.Min(1.0, s.ManaPercent / 100.0) : 0;
            HpText.Text = ok ? "HP " + s.Hp + " / " + s.MaxHp : "HP —";
            ManaText.Text = ok ? "MP " + s.Mana + " / " + s.MaxMana : "MP —";

            StartText.Text = enabled ? "■  STOP" : "▶  START";
            StartBtn.Background = enabled ? StopFill : StartFill;
            StartText.Foreground = enabled
                ? Brushes.White
                : new SolidColorBrush(Color.FromRgb(0x2B, 0x1A, 0x05));   // #2b1a05 na złocie
        }

        /// <summary>Writes the window position to mini.json in the data folder.</summary>
        public void SaveNow()
        {
            try
            {
                var r = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
                File.WriteAllText(PositionFile, new JavaScriptSerializer().Serialize(new Position { Left = r.Left, Top = r.Top }));
            }
            catch (Exception ex) { Logger.Error("mini.json", ex); }
        }

        private void RestorePosition()
        {
            try
            {
                if (!File.Exists(PositionFile)) return;
                var p = new JavaScriptSerializer().Deserialize<Position>(File.ReadAllText(PositionFile));
                // Pozycja — tylko gdy zapisana i nadal leży na ekranie (jak w oknie głównym).
                if (p == null || double.IsNaN(p.Left) || double.IsNaN(p.Top)
                    || p.Left + 100 <= SystemParameters.VirtualScreenLeft
                    || p.Top < SystemParameters.VirtualScreenTop - 10
                    || p.Left + 100 >= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
                    || p.Top + 50 >= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
                    return;
                // Without Manual, CenterScreen would override the restored Left and Top.
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = p.Left;
                Top = p.Top;
            }
            catch (Exception ex) { Logger.Error("mini.json", ex); }
        }

        public class Position
        {
            public double Left { get; set; } = double.NaN;
            public double Top { get; set; } = double.NaN;
        }

        // Okno bez ramki: przeciąganie za dowolne miejsce poza przyciskami.
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void Toggle_Click(object sender, RoutedEventArgs e) => ToggleRequested?.Invoke();
        private void Restore_Click(object sender, RoutedEventArgs e) => RestoreRequested?.Invoke();
        private void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();
    }
}
