/*
 * Runs the main window of a game bot front end. It finds game client windows, attaches a
 * GameReader and the BotEngine to the selected one, and shows the engine's latest Snapshot. The
 * engine raises Log and Alarm events from its own thread into two concurrent queues. A 200 ms
 * DispatcherTimer (UiTick) drains those queues on the UI thread; it also rescans clients, reloads
 * hotkeys, reads the live action bar, switches profiles when the logged-in character or server
 * changes, and redraws status, stats and the creature list. A 2 s timer writes the per-character
 * Profile only when its serialized JSON differs from the last saved baseline. The window also
 * keeps a mini window, a tray icon, a global pause hotkey, a per-process mutex that lets only one
 * instance drive a given client, and the window geometry stored in okno.json.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace PriveVel
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Created with the window and started in the constructor. Its Log and Alarm handlers only
        /// enqueue, because they may run off the UI thread.
        /// </summary>
        private readonly BotEngine _engine = new BotEngine();
        /// <summary>
        /// Holds log lines that already carry their "HH:mm:ss  " prefix. UiTick inserts them at the
        /// top of LogList and trims the list to 300 items.
        /// </summary>
        private readonly ConcurrentQueue<string> _logQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Holds raw alarm texts. UiTick writes every alarm to the list and the file log, but
        /// passes only the last one of a tick on to the status line, beep, taskbar flash and tray
        /// balloon.
        /// </summary>
        private readonly ConcurrentQueue<string> _alarmQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Bound to CreatureList once in the constructor. UiTick reuses these row objects in place
        /// instead of replacing the collection.
        /// </summary>
        private readonly ObservableCollection<CreatureRow> _creatures = new ObservableCollection<CreatureRow>();
        /// <summary>
        /// This single timer drives UiTick. Slower jobs are throttled inside it by UTC timestamps:
        /// client scan every 3 s, options file check every 5 s, live bar read and config check
        /// every 2 s.
        /// </summary>
        private readonly DispatcherTimer _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        /// <summary>
        /// Drives SaveIfChanged. A save that fails leaves the baseline untouched, so the next tick
        /// tries again.
        /// </summary>
        private readonly DispatcherTimer _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };

        /// <summary>
        /// Stays null while no client is attached, including while GameReader.Attach is still
        /// running in the background. UiTick shows the "no client" state in that case.
        /// </summary>
        private ClientWindow _client;
        private GameReader _reader;
        private ClientHotkeys _hotkeys;
        /// <summary>
        /// An empty Character means no character is loaded yet. Saves are then skipped, and actions
        /// such as import, copy and auto setup refuse to run.
        /// </summary>
        private Profile _profile = new Profile { Character = "" };
        /// <summary>
        /// JSON of the profile as last bound or saved. Setting it to "" makes the next
        /// SaveIfChanged see a difference and write the profile again.
        /// </summary>
        private string _savedJson = "";
        /// <summary>
        /// True while the background attach is running. It blocks a second AttachSelected call and
        /// keeps ScanClients from retrying until the attach finishes.
        /// </summary>
        private bool _attaching;
        /// <summary>
        /// Set while ScanClients refills the combo, so the SelectionChanged events raised by Clear
        /// and Add do not start an attach.
        /// </summary>
        private bool _loadingClients;
        private DateTime _nextClientScan;
        private DateTime _nextHotkeyCheck;
        /// <summary>
        /// Stays null until OnSourceInitialized. Until then RegisterPauseKey returns early; the
        /// constructor's BindProfile call therefore registers nothing, and the hook setup registers
        /// the key later.
        /// </summary>
        private HwndSource _hwnd;
        /// <summary>
        /// Passed to both RegisterHotKey and UnregisterHotKey, and checked in WndProc to recognise
        /// this window's own hotkey.
        /// </summary>
        private const int HotkeyId = 0x5842;
        /// <summary>
        /// The Windows message that a registered global hotkey posts to its window.
        /// </summary>
        private const int WM_HOTKEY = 0x0312;

        // Wartość spoza flag — pierwszy odczyt zawsze odrysuje stany postaci.
        private PlayerStates _shownStates = (PlayerStates)uint.MaxValue;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised with nameof(Profile) to make every binding rooted at Profile re-read its values,
        /// for example after rules are added outside the bound collections or a key is changed.
        /// </summary>
        private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Filled and reordered in place by RebuildKeyChoices. The key combo boxes bind to this one
        /// instance, so it is never replaced.
        /// </summary>
        public ObservableCollection<KeyChoice> KeyChoices { get; } = new ObservableCollection<KeyChoice>();
        public string[] StatChoices { get; } = { "HP", "Mana" };
        public string[] TriggerChoices { get; } = SupportTriggers.All;
        /// <summary>
        /// RegisterPauseKey maps the first four entries to keys. The last entry falls into its
        /// default branch, so no hotkey is registered for it.
        /// </summary>
        public string[] PauseKeys { get; } = { "Pause", "Scroll", "F12", "Insert", "brak" };
        /// <summary>
        /// The Key values "auto", "off" and "on" are the strings that ChatOn and the new-profile
        /// path in UiTick compare with ChatMode.
        /// </summary>
        public List<KeyChoice> ChatModes { get; } = new List<KeyChoice>
        {
            new KeyChoice { Key = "auto", Display = "auto (jak w ustawieniach klienta)" },
            new KeyChoice { Key = "off", Display = "gram z wyłączonym czatem (Chat Off)" },
            new KeyChoice { Key = "on", Display = "gram z włączonym czatem (Chat On)" },
        };

        // ---- mini-okno -------------------------------------------------------
        private MiniWindow _mini;
        /// <summary>
        /// True while the mini window is shown and the main window is hidden. It is saved as
        /// SavedWindow.Mini, and Info and SetStatus use it to target the visible window.
        /// </summary>
        private bool _miniMode;
        /// <summary>
        /// Set at the start of OnClosing, so the mini window's Closing handler lets that window
        /// close instead of turning the close into a close of the whole app.
        /// </summary>
        private bool _closingAll;

        public MainWindow()
        {
            // DataContext is this window itself, so XAML bindings reach Profile, KeyChoices and
            // the choice arrays directly.
            InitializeComponent();
            DataContext = this;
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            string ver = v.ToString(v.Build > 0 ? 3 : 2);     // 1.2.0
            VersionText.Text = "wersja " + ver + " (Alpha Test)";
            TitleVersion.Text = "  •  " + ver + "  •  ALPHA TEST  •  bot XXXOTS i XXXOTS ULTRA";
            CreatureList.ItemsSource = _creatures;

            // Margines, gdy okno jest zmaksymalizowane.
            StateChanged += (s, e) => Root.Margin = WindowState == WindowState.Maximized
                ? new Thickness(7) : new Thickness(0);
            // Zminimalizowane okno schowaj do zasobnika (ikona obok zegara)
            StateChanged += (s, e) =>
            {
                // This second StateChanged handler hides to the tray only when the user has turned
                // that on; otherwise minimizing behaves as usual.
                if (WindowState == WindowState.Minimized && TrayEnabled) HideToTray();
            };

            // Silnik czyta pamięć w tle i sam naciska klawisze — bez przerywania UI.
            _engine.Log += m => _logQueue.Enqueue(DateTime.Now.ToString("HH:mm:ss  ") + m);
            // Alarm texts are queued without a timestamp; UiTick adds one when it shows them.
            _engine.Alarm += m => _alarmQueue.Enqueue(m);
            // The engine is started before the timers, so its events can already queue lines
            // before the first UiTick.
            _engine.Start();

            // All UI refreshing happens in UiTick on the dispatcher thread, so no locking is
            // needed for the controls.
            _uiTimer.Tick += (s, e) => UiTick();
            _uiTimer.Start();
            // Saving runs on its own 2 s timer, separate from the 200 ms UI tick.
            _saveTimer.Tick += (s, e) => SaveIfChanged();
            _saveTimer.Start();

            // Debug (env PRIVEVEL_H): wysokość okna + samotestowanie zakładek.
            if (int.TryParse(Environment.GetEnvironmentVariable("PRIVEVEL_H"), out int h) && h > 600)
                Height = h;                       // tylko do zrzutu/testu, nie zmienia ustawień
            // Test hook: after the first render it turns the tray on and minimizes the window,
            // which runs the StateChanged handler into HideToTray.
            if (Environment.GetEnvironmentVariable("PRIVEVEL_TRAYTEST") == "1")
            {
                // The handler is attached to ContentRendered, so it runs only once the window has
                // been shown.
                ContentRendered += (s, e) => { TrayEnabled = true; WindowState = WindowState.Minimized; };
            }
            // Test hook that scrolls the listed pages to their end after the first render.
            if (Environment.GetEnvironmentVariable("PRIVEVEL_SCROLL") == "1")
            {
                // Przewinięcie na koniec — do zrzutu/testu.
                ContentRendered += (s, e) =>
                {
                    // Page0 is left out of this list, so only the other six pages are scrolled.
                    foreach (var sv in new[] { Page1, Page2, Page3, Page4, Page5, Page6 }) sv.ScrollToEnd();
                };
            }
            // Test hook that opens the tab whose Tag matches the number. Setting IsChecked runs
            // Nav_Checked, which shows that page. A number that matches no tag is ignored.
            if (int.TryParse(Environment.GetEnvironmentVariable("PRIVEVEL_TAB"), out int startTab))
            {
                // Tabs are matched by their Tag string, not by their position among Nav's
                // children.
                var r = Nav.Children.OfType<RadioButton>().FirstOrDefault(x => (string)x.Tag == startTab.ToString());
                if (r != null) r.IsChecked = true;
            }

            // The profile is bound before clients are scanned, because attaching configures the
            // engine with _profile. RestoreWindow comes last, and PRIVEVEL_TAB skips it.
            BindProfile(_profile);
            // force bypasses the 3 s throttle. It may start a background attach right away, which
            // is why the profile must already be bound.
            ScanClients(force: true);
            RestoreWindow();
        }

        /// <summary>Przełączenie na mini-okno: to samo sterowanie w kompaktowej formie.</summary>
        private void Mini_Click(object sender, RoutedEventArgs e) => EnterMini();

        /// <summary>
        /// Creates the mini window on the first call only and reuses it afterwards. Its events are
        /// wired once to toggling the bot, returning to the full window and closing the app.
        /// </summary>
        private void EnterMini()
        {
            if (_mini == null)
            {
                _mini = new MiniWindow();
                _mini.ToggleRequested += ToggleBot;
                _mini.RestoreRequested += ExitMini;
                _mini.CloseRequested += Close;
                // Closing the mini window is cancelled and replaced by a posted Close of this
                // window. OnClosing then sets _closingAll and closes the mini window again, and
                // this time it is allowed to close.
                _mini.Closing += (s, e) =>
                {                                   // zamknięcie mini-okna zamyka całą aplikację
                    // BeginInvoke defers Close until the current Closing handler has returned,
                    // instead of starting a second close inside it.
                    if (!_closingAll) { e.Cancel = true; Dispatcher.BeginInvoke((Action)Close); }
                };
            }
            // The profile is passed again on every entry, because BindProfile may have swapped it
            // since the mini window was last shown.
            _mini.SetProfile(_profile);
            _miniMode = true;
            _mini.Show();
            if (_mini.WindowState == WindowState.Minimized) _mini.WindowState = WindowState.Normal;
            _mini.Activate();
            // The main window is only hidden, not closed, so its timers keep running and keep
            // feeding the mini window through SetStatus.
            Hide();
            Logger.Write("Maly tryb: wlaczony");
        }

        /// <summary>
        /// Reverses EnterMini. The mini window is hidden rather than closed, so it can be reused.
        /// </summary>
        private void ExitMini()
        {
            _miniMode = false;
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            _mini?.Hide();
            Changed(nameof(Profile));                       // odśwież powiązania z profilem
            Logger.Write("Maly tryb: wylaczony");
        }

        // ---- zasobnik systemowy (zegar) ----
        public bool TrayEnabled { get; set; }

        private Forms.NotifyIcon _tray;
        private Forms.ToolStripMenuItem _trayStart;

        /// <summary>
        /// Builds the tray icon and its menu once, the first time the window is hidden to the tray.
        /// The icon is read from the packed resource. Menu and double-click handlers run their work
        /// through Dispatcher.Invoke on the WPF dispatcher.
        /// </summary>
        private void EnsureTray()
        {
            if (_tray != null) return;
            System.Drawing.Icon ic;
            using (var s = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/icon.ico")).Stream)
                ic = new System.Drawing.Icon(s);
            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("Pokaż PRIVEVEL", null, (s, e) => Dispatcher.Invoke(ShowFromTray));
            _trayStart = new Forms.ToolStripMenuItem("START / STOP", null, (s, e) => Dispatcher.Invoke(() =>
            {
                // Uses the same check as the pause hotkey. The toggle runs only when the bot is
                // already running or a valid snapshot exists, so the tray never triggers
                // ToggleBot's "start the client first" message box.
                if (_engine.Enabled || (_engine.Last != null && _engine.Last.Valid)) ToggleBot();
            }));
            menu.Items.Add(_trayStart);
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add("Zamknij PRIVEVEL", null, (s, e) => Dispatcher.Invoke(Close));
            // Created hidden; HideToTray makes it visible and ShowFromTray hides it again.
            _tray = new Forms.NotifyIcon { Icon = ic, Text = "PRIVEVEL", ContextMenuStrip = menu, Visible = false };
            _tray.DoubleClick += (s, e) => Dispatcher.Invoke(ShowFromTray);
        }

        /// <summary>
        /// Brings the window back from the tray and hides the icon, so the icon is visible only
        /// while the window is hidden.
        /// </summary>
        private void ShowFromTray()
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            if (_tray != null) _tray.Visible = false;
        }

        /// <summary>
        /// EnsureTray must run first, because _tray is null until then.
        /// </summary>
        private void HideToTray()
        {
            EnsureTray();
            _tray.Visible = true;
            Hide();
            Logger.Write("Okno schowane do zasobnika");
        }

        /// <summary>
        /// Called on every UiTick and does nothing unless the tray icon is showing. It keeps the
        /// tooltip and the START/STOP menu text in step with the engine.
        /// </summary>
        private void UpdateTray(string alarm)
        {
            if (_tray == null || !_tray.Visible) return;
            string tip = "PRIVEVEL — " + (_engine.Enabled ? "BOT DZIAŁA" : "zatrzymany") +
                         (string.IsNullOrEmpty(_profile.Character) ? "" : " — " + _profile.Character);
            // NotifyIcon rejects tooltip text longer than 63 characters, so a 70-character tip
            // keeps only its first 63.
            _tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;   // limit długości podpowiedzi ikony
            _trayStart.Text = _engine.Enabled ? "STOP (zatrzymaj bota)" : "START (włącz bota)";
            // A balloon appears only on a tick that dequeued an alarm, and it shows that tick's
            // last alarm.
            if (alarm != null)
                _tray.ShowBalloonTip(4000, "PRIVEVEL — alarm", alarm, Forms.ToolTipIcon.Warning);
        }

        // ---- pamięć okna (rozmiar + zakładka) ----
        private static string WindowFile => System.IO.Path.Combine(Logger.Folder, "okno.json");

        /// <summary>
        /// Restores size, position, maximized and mini state, tray and topmost settings, and the
        /// selected tab from okno.json. Any exception is logged and leaves the defaults in place.
        /// </summary>
        private void RestoreWindow()
        {
            if (Environment.GetEnvironmentVariable("PRIVEVEL_TAB") != null) return;  // debug zachowuje okno
            try
            {
                if (!System.IO.File.Exists(WindowFile)) return;
                var w = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<SavedWindow>(System.IO.File.ReadAllText(WindowFile));
                if (w == null) return;
                // A saved size smaller than MinWidth or MinHeight is ignored and the XAML size is
                // kept.
                if (w.Width >= MinWidth && w.Height >= MinHeight)
                {
                    // Width and Height are set before any maximize, so the normal-state size is
                    // right when the window is restored.
                    Width = w.Width;
                    Height = w.Height;
                }
                // Pozycja — tylko gdy zapisana i nadal leży na ekranie (np. wyjęty monitor wraca).
                if (!double.IsNaN(w.Left) && !double.IsNaN(w.Top)
                    && w.Left + 100 > SystemParameters.VirtualScreenLeft
                    && w.Top >= SystemParameters.VirtualScreenTop - 10
                    && w.Left + 100 < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
                    && w.Top + 50 < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = w.Left;
                    Top = w.Top;
                }
                if (w.Maximized) WindowState = WindowState.Maximized;   // po ustawieniu rozmiaru
                // Entering mini mode waits for ContentRendered, so the main window exists on
                // screen before it is hidden.
                if (w.Mini) ContentRendered += (s, e) => EnterMini();
                TrayEnabled = w.Tray;
                // SetTopmost also updates the pin button's opacity and tooltip, which setting
                // Topmost directly would not do.
                SetTopmost(w.Topmost);
                // Setting the check box raises TrayCheck_Changed, which sets TrayEnabled to the
                // same value again.
                TrayCheck.IsChecked = w.Tray;
                // zakładkę wybieramy po nazwie (Tag), nie po indeksie
                var rb = Nav.Children.OfType<RadioButton>().FirstOrDefault(x => (string)x.Tag == w.Tab.ToString());
                // Checking the radio button raises Nav_Checked, which switches the visible page.
                if (rb != null) rb.IsChecked = true;
            }
            catch (Exception ex) { Logger.Error("okno.json", ex); }
        }

        /// <summary>
        /// Writes the current window state to okno.json. Failures are only logged.
        /// </summary>
        private void SaveWindow()
        {
            try
            {
                // Przywracamy rozmiar z trybu "normal", nie z maksymalizacji.
                var rect = WindowState == WindowState.Normal
                    ? new Rect(Left, Top, Width, Height) : RestoreBounds;
                var checkedTab = Nav.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true);
                var state = new SavedWindow
                {
                    Left = rect.Left,
                    Top = rect.Top,
                    Width = rect.Width,
                    Height = rect.Height,
                    Maximized = WindowState == WindowState.Maximized,
                    Tab = checkedTab != null ? int.Parse((string)checkedTab.Tag) : 0,
                    Tray = TrayEnabled,
                    Topmost = Topmost,
                    Mini = _miniMode,
                };
                System.IO.File.WriteAllText(WindowFile,
                    new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(state));
            }
            catch (Exception ex) { Logger.Error("okno.json", ex); }
        }

        /// <summary>
        /// Serialized form of okno.json. Left and Top default to NaN, so a file without them leaves
        /// the position unset and RestoreWindow skips placing the window.
        /// </summary>
        public class SavedWindow
        {
            public double Width { get; set; }
            public double Height { get; set; }
            public bool Maximized { get; set; }
            public int Tab { get; set; }
            public bool Tray { get; set; }
            public bool Topmost { get; set; }
            public bool Mini { get; set; }
            public double Left { get; set; } = double.NaN;
            public double Top { get; set; } = double.NaN;
        }

        private void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void Pin_Click(object sender, RoutedEventArgs e) => SetTopmost(!Topmost);

        /// <summary>
        /// Keeps the Topmost property and the pin button's look and tooltip in step; both the pin
        /// button and RestoreWindow use it.
        /// </summary>
        private void SetTopmost(bool on)
        {
            Topmost = on;                                        // nad WSZYSTKIE okna (także gra)
            PinBtn.Opacity = on ? 1.0 : 0.45;                    // widać, że ta funkcja działa
            PinBtn.ToolTip = "Zawsze na wierzchu: " + (on ? "włączone" : "wyłączone");
        }

        private void Max_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Shows the page whose index equals the checked button's Tag (0 to 6) and collapses the
        /// others.
        /// </summary>
        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            // Page0 can still be null when a Checked event fires while the XAML is loading; those
            // events are skipped.
            if (sender is RadioButton rb && Page0 != null)
            {
                int index = int.Parse((string)rb.Tag);
                var pages = new FrameworkElement[] { Page0, Page1, Page2, Page3, Page4, Page5, Page6 };
                for (int i = 0; i < pages.Length; i++)
                    pages[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // ---- klawisz pauzy (globalny skrót) ----
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The native window handle exists only from this point on, so the message hook and the
            // global pause hotkey are set up here rather than in the constructor.
            _hwnd = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            _hwnd.AddHook(WndProc);
            RegisterPauseKey();
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Reacts only to WM_HOTKEY carrying this window's HotkeyId. Every other message passes
            // through unhandled, with IntPtr.Zero returned.
            if (msg == WM_HOTKEY && wParam.ToInt32() == HotkeyId)
            {
                // Przełącza bota, gdy jest włączony albo postać jest gotowa do startu.
                if (_engine.Enabled || (_engine.Last != null && _engine.Last.Valid)) ToggleBot();
                handled = true;
            }
            return IntPtr.Zero;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Set before anything else, so the mini window's Closing handler does not cancel the
            // mini.Close() call below.
            _closingAll = true;
            // With PRIVEVEL_TAB set, the window file is neither read nor written.
            if (Environment.GetEnvironmentVariable("PRIVEVEL_TAB") == null) SaveWindow();
            // SaveWindow runs before the mini window closes, while _miniMode still shows whether
            // the app was in mini mode. SaveNow lets the mini window store its own state.
            if (_mini != null) { _mini.SaveNow(); _mini.Close(); }
            _uiTimer.Stop();
            // The bot is switched off before the last profile save and before the engine and
            // reader are disposed.
            _engine.Enabled = false;
            SaveIfChanged();
            if (_hwnd != null) Native.UnregisterHotKey(_hwnd.Handle, HotkeyId);
            if (_tray != null) { _tray.Visible = false; _tray.Dispose(); _tray = null; }
            _engine.Dispose();
            _reader?.Dispose();
            // The client mutex is released last, so another instance can attach to this client
            // only after this one has stopped.
            ReleaseClientLock();
            base.OnClosing(e);
        }

        // ---- profil postaci ----
        public Profile Profile
        {
            get => _profile;
            // Goes through Changed, so setting a new profile refreshes every binding rooted at
            // Profile.
            private set { _profile = value; Changed(nameof(Profile)); }
        }

        /// <summary>
        /// Makes p the active profile everywhere: UI bindings, mini window, engine and pause
        /// hotkey. The save baseline is set to p's JSON, so binding by itself causes no write.
        /// </summary>
        private void BindProfile(Profile p)
        {
            // Key tracking and the action bar baseline refer to the previous profile's rules.
            // Clearing them makes the next ApplyHotkeys treat every rule as seen for the first
            // time and take a new baseline without reporting "new on the bar" actions.
            _keySeen.Clear();
            _barIdents = null;
            // Profile sprzed automatu mogą nie mieć listy wsparcia — dodaj puste sloty.
            p.EnsureSupportSlots();
            Profile = p;
            _mini?.SetProfile(p);
            _savedJson = Serialize(p);
            // The key list depends on the profile's own keys and ChatMode, so it is rebuilt after
            // the new profile is bound.
            RebuildKeyChoices();
            _engine.SetProfile(p);
            // The pause key is stored per profile, so it is registered again on every profile
            // change.
            RegisterPauseKey();
        }

        /// <summary>
        /// Returns "" when serialization throws. SaveIfChanged then compares "" with the baseline.
        /// </summary>
        private static string Serialize(Profile p)
        {
            try { return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(p); }
            catch { return ""; }
        }

        /// <summary>
        /// Runs every 2 s. It serializes the profile and writes it only when the JSON differs from
        /// _savedJson. Profiles without a character are never written.
        /// </summary>
        private void SaveIfChanged()
        {
            if (string.IsNullOrEmpty(_profile.Character)) return;
            var json = Serialize(_profile);
            if (json == _savedJson) return;
            // Za zapisane uznajemy dopiero udany zapis — przy zajętym pliku profilu ponowimy za 2 s.
            if (_profile.Save()) _savedJson = json;
        }

        /// <summary>
        /// "on" is always true and "auto" follows the chat mode the client saved last. Any other
        /// value, such as "off", gives false, and so does "auto" while no hotkeys are loaded.
        /// </summary>
        private bool ChatOn =>
            _profile.ChatMode == "on" ||
            (_profile.ChatMode == "auto" && _hotkeys != null && _hotkeys.ChatModeOn);

        /// <summary>
        /// Rebuilds the key choices from the client's selectable hotkeys in both chat modes, keeps
        /// keys that rules already use, fills the default Attack Next Target key, and shows or
        /// hides the targeting warning.
        /// </summary>
        private void RebuildKeyChoices()
        {
            // Listę klawiszy bierzemy ze SKRÓTÓW klienta (oba tryby czatu), posortowaną
            // według rodzaju akcji i klawisza.
            var choices = new List<KeyChoice>();
            // The entry with an empty key is the "choose a key" placeholder; the removal loop
            // below never removes it.
            choices.Add(new KeyChoice { Key = "", Display = "(wybierz klawisz)" });

            if (_hotkeys != null)
            {
                var off = _hotkeys.ChatOff.Where(h => h.Selectable).ToList();
                var on = _hotkeys.ChatOn.Where(h => h.Selectable).ToList();
                // Keys are merged without regard to case, then sorted by the action group of their
                // hotkey (taken from the chat-off list when it has one) and then by
                // KeyOrder.KeySort.
                foreach (var key in off.Select(h => h.Key).Concat(on.Select(h => h.Key))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(k => KeyOrder.Group((off.FirstOrDefault(h => h.Key == k) ?? on.First(h => h.Key == k)).Kind))
                    .ThenBy(k => KeyOrder.KeySort(k), StringComparer.Ordinal))
                {
                    var o = off.FirstOrDefault(h => string.Equals(h.Key, key, StringComparison.OrdinalIgnoreCase));
                    var n = on.FirstOrDefault(h => string.Equals(h.Key, key, StringComparison.OrdinalIgnoreCase));
                    // A key with the same action in both modes shows that action once. Different
                    // actions show both, marked by chat mode. A key present in only one mode gets
                    // a suffix naming that mode.
                    string what = o != null && n != null
                        ? (o.What == n.What ? o.What : o.What + " (czat wył.) / " + n.What + " (czat wł.)")
                        : (o != null ? o.What + "   · tylko przy wyłączonym czacie"
                                     : n.What + "   · tylko przy włączonym czacie");
                    choices.Add(new KeyChoice { Key = key, Display = key + "  —  " + what });
                }
            }

            // Klawisze już użyte w regułach zostają na liście, nawet gdy nie ma ich w skrótach klienta.
            var mine = _profile.Heal.Select(r => r.Key)
                .Concat(_profile.Friends.Select(r => r.Key))
                .Concat(_profile.Potions.Select(r => r.Key))
                .Concat(_profile.Attack.Select(r => r.Key))
                .Concat(_profile.Support.Select(r => r.Key))
                .Concat(_profile.Buffs.Select(r => r.Key))
                .Concat(new[] { _profile.Targeting.AttackNextKey,
                                _profile.AmuletSwap.LowKey, _profile.AmuletSwap.HighKey,
                                _profile.RingSwap.LowKey, _profile.RingSwap.HighKey });
            foreach (var key in mine.Where(k => !string.IsNullOrEmpty(k)))
            {
                // A key that is already listed from the client hotkeys is skipped; otherwise it is
                // added with a warning that the client has no such hotkey.
                if (choices.Any(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase))) continue;
                choices.Add(new KeyChoice { Key = key, Display = key + "  —  (brak w skrótach klienta!)" });
            }

            // Bez Clear: zmiana trybu czatu nie rozrzuca komboboksów po liście.
            for (int i = KeyChoices.Count - 1; i >= 0; i--)
                if (!choices.Any(x => x.Key == KeyChoices[i].Key && x.Display == KeyChoices[i].Display)
                    && !mine.Contains(KeyChoices[i].Key) && KeyChoices[i].Key != "")
                    KeyChoices.RemoveAt(i);
            for (int i = 0; i < choices.Count; i++)
            {
                var c = choices[i];
                // Existing KeyChoice objects are updated and moved rather than replaced, so the
                // objects referenced by bound selections stay the same.
                var existing = KeyChoices.FirstOrDefault(x => x.Key == c.Key);
                // Math.Min keeps the insert index valid while KeyChoices is shorter than the new
                // list.
                if (existing == null) KeyChoices.Insert(Math.Min(i, KeyChoices.Count), c);
                else
                {
                    existing.Display = c.Display;
                    int from = KeyChoices.IndexOf(existing);
                    // Entries are moved only to positions that already exist. Leftover entries
                    // that rules still use and that the new list lacks stay at the end.
                    if (from != i && i < KeyChoices.Count) KeyChoices.Move(from, i);
                }
            }

            // Targeting: domyślny klawisz w aktualnym trybie czatu.
            if (string.IsNullOrEmpty(_profile.Targeting.AttackNextKey) && _hotkeys != null)
                _profile.Targeting.AttackNextKey = _hotkeys.KeyForAction("AttackNextTarget", ChatOn) ?? "";
            // Needed because the code above may change Targeting.AttackNextKey directly.
            Changed(nameof(Profile));

            // Ostrzeżenie, gdy „Attack Next Target” nie ma w kliencie w jednym albo obu trybach czatu.
            var chosenOff = _hotkeys?.KeyForAction("AttackNextTarget", chatOn: false);
            var chosenOn = _hotkeys?.KeyForAction("AttackNextTarget", chatOn: true);
            // Nothing is shown while no hotkeys are loaded. One message covers a missing key in
            // both chat modes, and a second names the single mode that has it.
            if (_hotkeys != null && (string.IsNullOrEmpty(chosenOff) || string.IsNullOrEmpty(chosenOn)))
            {
                TargetWarn.Text = (string.IsNullOrEmpty(chosenOff) && string.IsNullOrEmpty(chosenOn))
                    ? "Uwaga: w kliencie nie ma klawisza „Attack Next Target”. Ustaw go: Options → Hotkeys → Attack Next Target (np. Ctrl+Space), a potem w Ustawieniach bota kliknij „Wczytaj skróty z klienta ponownie”."
                    : "Uwaga: „Attack Next Target” masz tylko " +
                      (string.IsNullOrEmpty(chosenOn) ? "przy WYŁĄCZONYM czacie (" + chosenOff + ")" : "przy WŁĄCZONYM czacie (" + chosenOn + ")") +
                      ". Jeśli grasz też w drugim trybie, dodaj w kliencie klawisz działający w obu (np. Ctrl+Space) i wybierz go powyżej.";
                TargetWarnBox.Visibility = Visibility.Visible;
            }
            else TargetWarnBox.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The button's Tag picks the list to add to. An unknown tag adds nothing. Buff rules start
        /// with their slot, a timed trigger of 30 seconds and NotInPz set.
        /// </summary>
        private void AddRule_Click(object sender, RoutedEventArgs e)
        {
            switch ((string)((FrameworkElement)sender).Tag)
            {
                case "heal": _profile.Heal.Add(new HealRule()); break;
                case "potion": _profile.Potions.Add(new PotionRule()); break;
                case "friend": _profile.Friends.Add(new FriendHealRule()); break;
                case "attack": _profile.Attack.Add(new AttackRule()); break;
                case "buff": _profile.Buffs.Add(new SupportRule { Slot = "buff", Trigger = "Co X sekund", Seconds = 30, NotInPz = true }); break;
            }
        }

        /// <summary>
        /// Removes the row's rule from the list that matches its type. A SupportRule is removed
        /// from Buffs only.
        /// </summary>
        private void DeleteRule_Click(object sender, RoutedEventArgs e)
        {
            var rule = ((FrameworkElement)sender).DataContext;
            if (rule is HealRule hr) _profile.Heal.Remove(hr);
            else if (rule is PotionRule pr) _profile.Potions.Remove(pr);
            else if (rule is FriendHealRule fr) _profile.Friends.Remove(fr);
            else if (rule is AttackRule ar) _profile.Attack.Remove(ar);
            else if (rule is SupportRule sr) _profile.Buffs.Remove(sr);
        }

        private void TestSwapKey_Click(object sender, RoutedEventArgs e)
            => TestKey(((FrameworkElement)sender).Tag as string);

        /// <summary>
        /// Reads a string property named Key from the row's DataContext by reflection, so any rule
        /// type with a Key property works. A context without one gives null, which TestKey answers
        /// with "choose a key first".
        /// </summary>
        private void TestRule_Click(object sender, RoutedEventArgs e)
        {
            var ctx = ((FrameworkElement)sender).DataContext;
            TestKey(ctx?.GetType().GetProperty("Key")?.GetValue(ctx) as string);
        }

        /// <summary>
        /// Naciska klawisz raz i mówi wprost, czy się udało — powód porażki trafia do dziennika bota.
        /// </summary>
        public void TestKey(string key)
        {
            // The engine's PressOnce reports success or failure; the reason for a failure is
            // written to the engine log.
            if (string.IsNullOrEmpty(key)) { Info("Najpierw wybierz klawisz."); return; }
            if (!_engine.PressOnce(key))
                Info("Nie udało się nacisnąć klawisza — postać musi być zalogowana i żywa, " +
                     "a klawisz przypisany w kliencie (powód w dzienniku bota).");
        }

        private void Info(string text)
        {
            // W małym trybie okno jest schowane — wyskakujący nad nim komunikat byłby niewidoczny.
            var owner = _miniMode && _mini != null ? (Window)_mini : this;
            MessageBox.Show(owner, text, "PRIVEVEL", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void TestSound_Click(object sender, RoutedEventArgs e) => Sound.Beep();

        /// <summary>
        /// Works as a toggle. While muted, MutedUntil is reset to MinValue; otherwise it is set to
        /// five minutes from now. UiTick puts the button text back when the five minutes are over.
        /// </summary>
        private void Mute_Click(object sender, RoutedEventArgs e)
        {
            var muted = DateTime.UtcNow < _engine.MutedUntil;
            _engine.MutedUntil = muted ? DateTime.MinValue : DateTime.UtcNow.AddMinutes(5);
            MuteBtn.Content = muted ? "🔇 Wycisz na 5 min" : "🔔 Włącz alarmy";
        }

        /// <summary>Miga przyciskiem PRIVEVEL w pasku zadań, gdy okno nie jest aktywne.</summary>
        private void FlashTaskbar()
        {
            // Nothing flashes while the window is active or before its handle exists.
            if (_hwnd == null || IsActive) return;                     // skupiony — i tak widzi
            var fi = new Native.FLASHWINFO
            {
                hwnd = _hwnd.Handle,
                dwFlags = Native.FLASHW_ALL | Native.FLASHW_TIMERNOFG, // aż do przejścia na okno
                uCount = 0,
                dwTimeout = 0,                                         // systemowy rytm migania
            };
            // FlashWindowEx needs cbSize set to the structure's size, so it is filled in after the
            // other fields.
            fi.cbSize = (uint)Marshal.SizeOf(fi);
            Native.FlashWindowEx(ref fi);
        }

        private void ChatMode_Changed(object sender, SelectionChangedEventArgs e)
        {
            // IsLoaded skips the SelectionChanged events raised while bindings are first applied.
            // Changing the mode relabels keys and can change the default targeting key.
            if (IsLoaded) RebuildKeyChoices();
        }

        private void PauseKey_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Registers the newly chosen pause key right away; the IsLoaded check skips the
            // initial binding.
            if (IsLoaded) RegisterPauseKey();
        }

        /// <summary>
        /// force reloads the options file even when its write time has not changed.
        /// </summary>
        private void ReloadHotkeys_Click(object sender, RoutedEventArgs e) => LoadHotkeys(force: true);

        /// <summary>
        /// Changing the check box takes effect on the next minimize.
        /// </summary>
        private void TrayCheck_Changed(object sender, RoutedEventArgs e) => TrayEnabled = TrayCheck.IsChecked == true;

        // ---- Ustaw automatycznie: bot układa reguły postaci sam, po nazwach z paska akcji ----

        private void AutoSetup_Click(object sender, RoutedEventArgs e)
        {
            // Auto setup needs a character and loaded hotkeys, because it builds rules from the
            // action bar.
            if (string.IsNullOrEmpty(_profile.Character) || _hotkeys == null)
            {
                Info("Najpierw zaloguj postać — bot musi widzieć Twój pasek akcji.");
                return;
            }
            // The confirmation is asked only when the profile already has settings. An empty
            // profile is set up without asking.
            if (!_profile.IsEmpty && MessageBox.Show(this,
                "Ułożyć od nowa reguły postaci „" + _profile.Character + "” z paska akcji?\n\n" +
                "Leczenie, mikstury, ataki, wsparcie i targeting zostaną zastąpione (alarmy zostają). " +
                "Obecne ustawienia zapiszę w kopii zapasowej.",
                "PRIVEVEL", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // Najpierw zapis ręcznych korekt („Zapisz pozycję" itp.), potem kopia.
            SaveIfChanged();
            // Pending edits are saved first, so the backup holds the latest state.
            _profile.Backup("przed-auto");

            var s = _engine.Last;
            // Without a valid snapshot, level and max mana are passed as 0 and the vocation as "".
            int level = s != null && s.Valid ? s.Level : 0;
            int mp = s != null && s.Valid ? s.MaxMana : 0;
            var r = _profile.AutoSetup(_hotkeys, ChatOn, level, mp, s != null && s.Valid ? s.VocationName : "");

            // Na serwerze, którego regulamin zabrania automatycznego wybierania celu, targeting
            // zawsze zostaje wyłączony.
            bool banned = !ServerRules.TargetingAllowed(_client?.Server ?? "");
            // Targeting is switched off after AutoSetup, so whatever AutoSetup set there is
            // overridden on such a server.
            if (banned) _profile.Targeting.Enabled = false;

            // Ponowne powiązanie profilu odświeża listy klawiszy i silnik.
            _keySeen.Clear();
            // Binding the same profile again rebuilds the key list, pushes the new rules to the
            // engine and sets the save baseline to the new JSON.
            BindProfile(_profile);
            // When the immediate save fails, clearing the baseline makes the 2 s timer retry.
            if (!_profile.Save()) _savedJson = "";

            var txt = new StringBuilder();
            txt.AppendLine("Ustawione" + (r.Vocation.Length > 0 ? " (profesja: " + r.Vocation + ")" : "") + ":");
            txt.AppendLine("• leczenie: " + r.Heal + "   • mikstury: " + r.Potions +
                           "   • ataki: " + r.Attack + "   • wsparcie: " + r.Support);
            // The targeting line reports the rules ban first, then the key AutoSetup chose, and
            // otherwise a missing Attack Next Target hotkey.
            txt.AppendLine("• targeting: " + (banned
                ? "wyłączony — na XXXOTS ULTRA regulamin zabrania automatycznego wybierania celu"
                : r.TargetKey != null ? "włączony (" + r.TargetKey + ")"
                                      : "wyłączony — w kliencie nie ma klawisza „Attack Next Target”"));
            if (r.Skipped.Count > 0)
            {
                txt.AppendLine();
                txt.AppendLine("Pominąłem:");
                // At most 12 skipped items are listed, so the message box stays readable; the file
                // log records the full count.
                foreach (var it in r.Skipped.Take(12)) txt.AppendLine("• " + it);
            }
            txt.AppendLine();
            txt.Append("Sprawdź progi w zakładkach Leczenie i Atak, potem START.");

            Logger.Write("Ustaw automatycznie: " + _profile.Character + " voc=" + r.Vocation +
                         " heal=" + r.Heal + " pot=" + r.Potions + " atk=" + r.Attack +
                         " sup=" + r.Support + " pominiete=" + r.Skipped.Count);
            _logQueue.Enqueue(DateTime.Now.ToString("HH:mm:ss  ") + "Ustawiono automatycznie: leczenie " +
                r.Heal + ", mikstury " + r.Potions + ", ataki " + r.Attack + ", wsparcie " + r.Support + ".");
            Info(txt.ToString());
        }

        /// <summary>
        /// Adds rules built from the action bar to the current profile and returns their count.
        /// There is no save here; the 2 s timer writes the change.
        /// </summary>
        private void Suggest_Click(object sender, RoutedEventArgs e)
        {
            if (_hotkeys == null || string.IsNullOrEmpty(_profile.Character))
            {
                Info("Najpierw zaloguj postać w kliencie.");
                return;
            }
            int n = _profile.SuggestFrom(_hotkeys, ChatOn);
            // Rebuilt so the new rules' keys appear in the combo lists, and Changed(Profile)
            // refreshes the bound rule lists.
            RebuildKeyChoices();
            Info(n > 0
                ? "Dodałem " + n + " reguł (wyłączonych). Włącz te, których chcesz, i ustaw progi."
                : "Nie znalazłem nowych czarów ani przedmiotów na pasku akcji.");
        }

        /// <summary>Lista postaci JUŻ mających profil (osobno na ULTRA i XXXOTS) —
        /// do kopiowania ich ustawień przy zakupie nowej postaci.</summary>
        private void CopyFromCombo_Opened(object sender, EventArgs e)
        {
            // Najpierw postacie z tego samego serwera, potem z drugiego (z dopiskiem serwera).
            var sel = CopyFromCombo.SelectedItem as SavedProfileItem;
            // Server strings are "" or "ultra". Example: on "" the other list comes from "ultra"
            // with an ULTRA tag; on "ultra" it comes from "".
            string here = _profile.Server ?? "";
            string other = here == "ultra" ? "" : "ultra";
            // The current character is left out of its own server's list but not of the other
            // server's list.
            var items = PriveVel.Profile.SavedCharacters(here)
                .Where(n => !string.Equals(n, _profile.Character, StringComparison.OrdinalIgnoreCase))
                .Select(n => new SavedProfileItem { Name = n, Server = here, Label = n })
                .ToList();
            items.AddRange(PriveVel.Profile.SavedCharacters(other).Select(n =>
                new SavedProfileItem { Name = n, Server = other,
                    Label = n + (other == "ultra" ? "  [ULTRA]" : "  [XXXOTS]") }));
            // New item objects are built on every opening, so the previous selection is found
            // again by name and server.
            CopyFromCombo.ItemsSource = items;
            if (sel != null) CopyFromCombo.SelectedItem =
                items.FirstOrDefault(i => i.Name == sel.Name && i.Server == sel.Server);
        }

        /// <summary>
        /// Replaces the current character's settings with a copy of another saved profile. The
        /// backup is made only after the user has confirmed and the source has loaded, so a failed
        /// load changes nothing.
        /// </summary>
        private void CopyProfile_Click(object sender, RoutedEventArgs e)
        {
            var src = CopyFromCombo.SelectedItem as SavedProfileItem;
            string fromName = src != null ? src.Label : null;
            if (string.IsNullOrEmpty(_profile.Character))
            {
                Info("Najpierw zaloguj postać, do której chcesz skopiować ustawienia.");
                return;
            }
            if (src == null)
            {
                Info("Wybierz postać, z której skopiować ustawienia.");
                return;
            }
            if (MessageBox.Show(this,
                "Zastąpić WSZYSTKIE ustawienia postaci „" + _profile.Character +
                "” ustawieniami postaci „" + fromName + "”?\n\n" +
                "Obecne ustawienia zostaną zapisane w kopii zapasowej w folderze profili.",
                "PRIVEVEL", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            var source = PriveVel.Profile.LoadExisting(src.Name, src.Server);
            if (source == null)
            {
                Info("Nie mogę odczytać profilu „" + fromName + "” (brak pliku, plik uszkodzony albo zajęty) — nic nie zmieniłem.");
                return;
            }

            // Najpierw zapis ręcznych korekt („Zapisz pozycję" itp.), potem kopia.
            SaveIfChanged();
            _profile.Backup("przed-kopia");

            // Kopia zostaje na SWOIM serwerze.
            var copy = source.CloneFor(_profile.Character);
            // The copy is renamed for the current character and keeps the current character's
            // server, even when the source came from the other server.
            copy.Server = _profile.Server;
            BindProfile(copy);
            // As with auto setup, a failed save clears the baseline so the timer retries.
            if (!copy.Save()) _savedJson = "";
            _logQueue.Enqueue(DateTime.Now.ToString("HH:mm:ss  ") + "Skopiowano ustawienia z postaci " + fromName + ".");
            Logger.Write("Kopia ustawien: " + fromName + " -> " + copy.Character);
        }

        /// <summary>
        /// Writes the profile's export JSON to a file the user picks. Cancelling the dialog does
        /// nothing; a write error is logged and reported.
        /// </summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // Dialog zapisu: nazwa domyślna = postać, można wpisać dowolną.
            var dlg = new SaveFileDialog
            {
                Title = "Eksport ustawień PRIVEVEL",
                FileName = (string.IsNullOrEmpty(_profile.Character) ? "ustawienia" : _profile.Character) + ".privevel.json",
                Filter = "Ustawienia PRIVEVEL (*.json)|*.json",
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                System.IO.File.WriteAllText(dlg.FileName, _profile.ToExportJson(), Encoding.UTF8);
                Info("Zapisano ustawienia do pliku:\n" + dlg.FileName +
                     "\n\nPlik nie zawiera nazwy postaci — możesz go dać innemu graczowi.");
            }
            catch (Exception ex)
            {
                Logger.Error("eksport", ex);
                Info("Nie udało się zapisać pliku: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads settings from an export file for the current character. Both a read or parse
        /// exception and a null result count as "not a settings file".
        /// </summary>
        private void Import_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_profile.Character))
            {
                Info("Najpierw zaloguj postać, dla której chcesz wczytać ustawienia.");
                return;
            }
            var dlg = new OpenFileDialog
            {
                Title = "Import ustawień PRIVEVEL",
                Filter = "Ustawienia PRIVEVEL (*.json)|*.json|Wszystkie pliki|*.*",
            };
            if (dlg.ShowDialog(this) != true) return;
            Profile imported;
            try { imported = PriveVel.Profile.FromExportJson(System.IO.File.ReadAllText(dlg.FileName), _profile.Character); }
            catch (Exception ex) { Logger.Error("import", ex); imported = null; }
            if (imported == null)
            {
                Info("To nie jest plik ustawień PRIVEVEL.");
                return;
            }
            // The imported profile takes the current server before the user is asked; if the user
            // declines, it is dropped without being saved.
            imported.Server = _profile.Server;
            if (MessageBox.Show(this,
                "Zastąpić WSZYSTKIE ustawienia postaci „" + _profile.Character +
                "” ustawieniami z pliku?\n\n" + System.IO.Path.GetFileName(dlg.FileName) +
                "\n\nObecne ustawienia zostaną zapisane w kopii zapasowej. Klawisze z pliku muszą pasować " +
                "do Twojego paska akcji — sprawdź je potem w zakładkach.",
                "PRIVEVEL", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // Najpierw zapis ręcznych korekt („Zapisz pozycję" itp.), potem kopia.
            SaveIfChanged();
            _profile.Backup("przed-importem");
            // BindProfile sets the baseline to the imported JSON, so the timer saves it only after
            // later edits or when the save below fails.
            BindProfile(imported);
            if (!imported.Save()) _savedJson = "";
            _logQueue.Enqueue(DateTime.Now.ToString("HH:mm:ss  ") + "Wczytano ustawienia z pliku " +
                System.IO.Path.GetFileName(dlg.FileName) + ".");
            Logger.Write("Import ustawien z " + dlg.FileName + " -> " + imported.Character);
        }

        private void OpenProfiles_Click(object sender, RoutedEventArgs e)
        {
            // Folder profili serwera, na którym gra postać.
            try { System.Diagnostics.Process.Start("explorer.exe", PriveVel.Profile.FolderFor(_profile.Server)); }
            catch { }
        }

        /// <summary>
        /// True when the pause key is registered or no key is chosen. The footer shows "taken"
        /// while it is false.
        /// </summary>
        private bool _pauseKeyOk = true;

        private void Refresh_Click(object sender, RoutedEventArgs e) => ScanClients(force: true);

        private void ClientCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while ScanClients refills the combo; a selection made by the user attaches
            // right away.
            if (!_loadingClients) AttachSelected();
        }

        /// <summary>
        /// Refreshes the client combo from ClientWindow.FindAll. Unless forced it runs at most
        /// every 3 s. Clients count as equal when Pid, Hwnd and Title all match.
        /// </summary>
        private void ScanClients(bool force)
        {
            if (!force && DateTime.UtcNow < _nextClientScan) return;
            _nextClientScan = DateTime.UtcNow.AddSeconds(3);

            var found = ClientWindow.FindAll();
            var current = ClientCombo.Items.Cast<ClientWindow>().ToList();
            if (found.Count == current.Count && found.All(f => current.Any(c => c.Pid == f.Pid && c.Hwnd == f.Hwnd && c.Title == f.Title)))
            {
                // Ta sama lista — jeśli bot nie jest jeszcze podłączony, spróbuj podłączyć wybranego klienta.
                if (_client == null && !_attaching && ClientCombo.SelectedItem != null) AttachSelected();
                return;
            }

            _loadingClients = true;
            try
            {
                // The attached client's pid is kept so the selection survives repopulating the
                // list. PRIVEVEL_PID is used only when nothing is attached.
                int selPid = _client != null ? _client.Pid : 0;
                ClientCombo.Items.Clear();
                foreach (var c in found) ClientCombo.Items.Add(c);

                // The environment pid is used only when nothing is attached, so it cannot pull the
                // selection away from an attached client.
                if (selPid == 0 && int.TryParse(Environment.GetEnvironmentVariable("PRIVEVEL_PID"), out int envPid))
                    selPid = envPid;

                // Selection order: the attached or environment pid, then the first client whose
                // character name is not empty, then the first client at all. An empty list selects
                // null.
                ClientCombo.SelectedItem = found.FirstOrDefault(c => c.Pid == selPid)
                    ?? found.FirstOrDefault(c => c.CharacterName.Length > 0)
                    ?? found.FirstOrDefault();
            }
            finally
            {
                _loadingClients = false;
            }

            var sel = ClientCombo.SelectedItem as ClientWindow;
            // No clients detaches, a different pid or window attaches, and the same client only
            // takes the new object so a changed title is picked up.
            if (sel == null) DetachClient();
            else if (_client == null || sel.Pid != _client.Pid || sel.Hwnd != _client.Hwnd) AttachSelected();
            else _client = sel;                       // ta sama — odśwież tytuł (zmiana postaci)
        }

        // ---- drugi bot na tym samym kliencie: dwa boty naciskałyby klawisze podwójnie ----
        private System.Threading.Mutex _clientLock;
        private int _lockedOutPid;

        /// <summary>
        /// Takes a named mutex for this pid in the current session. created is false only when the
        /// name already exists; because this instance's own lock is released first, that means
        /// another instance holds it.
        /// </summary>
        private bool LockClient(int pid)
        {
            ReleaseClientLock();
            // Local\ — w obrębie bieżącej sesji Windows.
            var mutex = new System.Threading.Mutex(true, @"Local\PRIVEVEL_client_" + pid, out bool created);
            if (!created)
            {
                // On failure the handle is closed at once; the caller records the pid, and UiTick
                // shows the conflict.
                mutex.Dispose();
                return false;
            }
            _clientLock = mutex;
            return true;
        }

        /// <summary>
        /// Releases and closes the held mutex. A ReleaseMutex error, for example when this thread
        /// does not own it, is ignored so the handle is still disposed.
        /// </summary>
        private void ReleaseClientLock()
        {
            if (_clientLock == null) return;
            try { _clientLock.ReleaseMutex(); } catch { }
            _clientLock.Dispose();
            _clientLock = null;
        }

        /// <summary>
        /// Drops the client: releases the lock, clears hotkeys and reader, hands the engine null
        /// client objects, and stops the bot if it was running.
        /// </summary>
        private void DetachClient()
        {
            // Okno klienta już nie istnieje — silnik dostaje o tym znać.
            if (_client != null && !Native.IsWindow(_client.Hwnd))
                _engine.ClientClosed(_profile);

            ReleaseClientLock();
            _hotkeys = null;
            _engine.Configure(null, null, null, _profile);
            _reader?.Dispose();
            _reader = null;
            _client = null;
            if (_engine.Enabled) ToggleBot();
        }

        /// <summary>
        /// Attaches to the selected client. The same pid with an existing reader only refreshes the
        /// client object. Otherwise the old client is detached, the lock is taken and
        /// GameReader.Attach runs on the thread pool.
        /// </summary>
        private void AttachSelected()
        {
            var sel = ClientCombo.SelectedItem as ClientWindow;
            if (sel == null || _attaching) return;
            // This shortcut reuses the current reader and hotkeys; there is no reattach and no
            // lock change.
            if (_client != null && sel.Pid == _client.Pid && _reader != null)
            {
                _client = sel;                        // odśwież tytuł bez ponownego łączenia
                _engine.Configure(sel, _reader, _hotkeys, _profile);
                return;
            }
            DetachClient();
            if (!LockClient(sel.Pid))
            {
                // The pid is remembered so UiTick can explain that another instance owns this
                // client.
                _lockedOutPid = sel.Pid;
                return;
            }
            _lockedOutPid = 0;
            _attaching = true;
            StatusSub.Text = "Łączę się z klientem (PID " + sel.Pid + ")...";
            System.Threading.Tasks.Task.Run(() =>
            {
                // The attach runs off the UI thread; its result is applied back on the dispatcher
                // through BeginInvoke.
                var rd = GameReader.Attach(sel.Pid, out string err);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _attaching = false;
                    // On failure the error text goes to the status line and _client stays null, so
                    // ScanClients retries on its next run.
                    if (rd == null) { StatusSub.Text = err; return; }
                    _client = sel;
                    _reader = rd;
                    GameData.Server = sel.Server;     // baza przedmiotów zależna od serwera klienta
                    // Live bar state from the previous client is cleared, so its buttons are not
                    // overlaid on the new client's hotkeys.
                    _liveButtons = null;
                    _liveSig = "";
                    _fileHotkeys = null;
                    // Hotkeys are loaded before Configure, so the engine starts with this client's
                    // keys and not the previous ones.
                    LoadHotkeys(force: true);
                    _engine.Configure(sel, rd, _hotkeys, _profile);
                }));
            });
        }

        /// <summary>
        /// The last live action bar read from the game. LoadHotkeys overlays it on a freshly loaded
        /// options file.
        /// </summary>
        private List<ActionButtonLive> _liveButtons;
        /// <summary>
        /// A string built from the sorted buttons. An empty value means no live bar has been
        /// applied yet for this client.
        /// </summary>
        private string _liveSig = "";
        private DateTime _nextLiveBar;
        /// <summary>
        /// Hotkeys as read from the options file alone; the live bar is always overlaid on this
        /// copy, not on the merged set.
        /// </summary>
        private ClientHotkeys _fileHotkeys;

        /// <summary>
        /// Co ~2 s czyta pasek akcji z pamięci gry i nakłada go na skróty z pliku klienta —
        /// zmiany na pasku widać od razu, bez wychodzenia z gry.
        /// </summary>
        private void RefreshLiveActionBar()
        {
            // Needs a reader and loaded file hotkeys, and runs at most every 2 s. A failed read is
            // logged and an empty read is ignored, so the last applied bar stays in use.
            if (_reader == null || _fileHotkeys == null || DateTime.UtcNow < _nextLiveBar) return;
            _nextLiveBar = DateTime.UtcNow.AddSeconds(2);
            List<ActionButtonLive> live;
            try { live = _reader.ReadActionBar(); }
            catch (Exception ex) { Logger.Error("pasek akcji", ex); return; }
            if (live == null || live.Count == 0) return;

            // Sorting by bar and then button makes the signature independent of read order, so
            // only a real change re-applies hotkeys.
            string sig = string.Join("|", live.OrderBy(b => b.Bar).ThenBy(b => b.Button).Select(b => b.ToString()));
            if (sig == _liveSig) return;
            // The first application is logged without the "change" note.
            bool first = _liveSig.Length == 0;
            _liveSig = sig;
            _liveButtons = live;
            ApplyHotkeys(_fileHotkeys.WithLive(live));
            Logger.Write("Pasek akcji z gry: " + live.Count + " przyciskow" + (first ? "" : " (zmiana)"));
        }

        /// <summary>
        /// Reguły pamiętają obok klawisza NAZWĘ akcji (Ident). Przy pierwszym spojrzeniu albo
        /// ręcznej zmianie klawisza nazwa jest brana z aktualnego skrótu; gdy później akcja
        /// trafi pod inny klawisz, reguła idzie za nią. Gdy akcji nie ma już na pasku,
        /// klawisz zostaje bez zmian, a zwracana lista zawiera ostrzeżenie.
        /// </summary>
        internal static List<string> SyncRuleKeys(Profile prof, ClientHotkeys hk,
            bool chatOn, Dictionary<object, string> keySeen)
        {
            // Returns the notes to log. There is nothing to do without a profile or hotkeys.
            var notes = new List<string>();
            if (prof == null || hk == null) return notes;
            foreach (var c in prof.KeyRefs())
            {
                string cur = c.Get() ?? "";
                // Tuples compare by value, so the same rule object and slot always reach the same
                // keySeen entry.
                var id = new Tuple<object, string>(c.Owner, c.Slot);
                // An empty key is recorded and skipped; there is no action to follow.
                if (cur.Length == 0) { keySeen[id] = cur; continue; }
                // The ident of the action currently bound to this key in the active chat mode;
                // empty when the key resolves to nothing.
                string actual = ClientHotkeys.IdentOf(hk.Resolve(cur, chatOn));

                bool firstLook = string.IsNullOrEmpty(c.GetIdent());
                // A manual change means this key differs from the one recorded on the previous
                // call for the same rule and slot.
                bool manualChange = keySeen.TryGetValue(id, out string seenKey) && seenKey != cur;
                if (firstLook || manualChange)
                {
                    // Pierwsze spojrzenie albo gracz zmienił klawisz: utrwalamy nazwę z aktywnej strony skrótów.
                    if (actual.Length > 0) c.SetIdent(actual);
                    keySeen[id] = cur;
                    continue;
                }

                // From here on the key is unchanged since the last call, so a different ident
                // means the bar itself changed.
                keySeen[id] = cur;                                  // klawisz tej klatki
                if (actual == c.GetIdent()) continue;               // nazwa zgodna
                // Pod tym klawiszem jest co innego → poszukaj akcji i przestaw klawisz pod nią.
                string moved = hk.KeyForIdent(c.GetIdent(), chatOn);
                // The name shown in notes is the part after the first ':'. An ident without ':'
                // gives IndexOf −1, so the whole ident is used.
                string nm = c.GetIdent().Substring(c.GetIdent().IndexOf(':') + 1);
                if (moved != null && moved != cur)
                {
                    c.Set(moved);
                    // The moved key is recorded as seen, so the next call does not treat the move
                    // as a manual change.
                    keySeen[id] = moved;                            // nowy klawisz, nie porównuj
                    notes.Add(c.Label + ": „" + nm + "” jest teraz pod " + moved +
                              " (było " + cur + ") — przestawiłem regułę.");
                }
                else if (moved == null)
                {
                    // Jedno ostrzeżenie na regułę i nazwę akcji — bez tego komunikat
                    // powtarzałby się co 2 s.
                    if (!keySeen.TryGetValue(new Tuple<object, string>(c.Owner, c.Slot + "!missing"), out string warned)
                        || warned != c.GetIdent())
                    {
                        keySeen[new Tuple<object, string>(c.Owner, c.Slot + "!missing")] = c.GetIdent();
                        notes.Add(c.Label + ": „" + nm + "” nie ma już na pasku akcji — reguła z klawiszem " +
                                  cur + " nie zadziała, dopóki go nie wrócisz.");
                    }
                }
            }
            return notes;
        }

        /// <summary>
        /// Shared between calls to SyncRuleKeys and cleared by BindProfile, because its keys are
        /// rule objects of the bound profile.
        /// </summary>
        private readonly Dictionary<object, string> _keySeen = new Dictionary<object, string>();

        /// <summary>
        /// Idents seen on the bar at the last ApplyHotkeys; null means no baseline yet, so nothing
        /// is reported as new.
        /// </summary>
        private HashSet<string> _barIdents;

        /// <summary>
        /// Makes hk the active hotkeys for the engine and the UI, moves rule keys after their
        /// actions, reports actions new on the bar, updates the info text and rebuilds the key
        /// list.
        /// </summary>
        private void ApplyHotkeys(ClientHotkeys hk)
        {
            _hotkeys = hk;
            _engine.SetHotkeys(_hotkeys);
            if (_hotkeys != null && !string.IsNullOrEmpty(_profile.Character))
            {
                // Reguły idą za nazwą akcji pod nowy klawisz (komunikaty trafiają do dziennika).
                foreach (var msg in SyncRuleKeys(_profile, _hotkeys, ChatOn, _keySeen))
                    _logQueue.Enqueue(DateTime.Now.ToString("HH:mm:ss  ") + msg);
                // Na pasku akcji pojawił się nowy spel/przedmiot, którego nie ma w profilu —
                // informujemy o tym. Akcje samego klienta (np. „Attack Next Target”) pomijamy.
                {
                    var curIdents = new HashSet<string>(_hotkeys.For(ChatOn)
                        .Where(h => h.Selectable && h.Kind != ActionKind.ClientAction)
                        .Select(h => ClientHotkeys.IdentOf(h))
                        .Where(x => x.Length > 0));
                    // Only actions absent from the previous set and not referenced by any rule's
                    // ident are reported, so each newly placed action is reported once.
                    if (_barIdents != null)
                        foreach (var h in _hotkeys.For(ChatOn)
                            .Where(h => h.Selectable && h.Kind != ActionKind.ClientAction
                                     && !_barIdents.Contains(ClientHotkeys.IdentOf(h))))
                        {
                            string id = ClientHotkeys.IdentOf(h);
                            if (id.Length > 0 && !_profile.KeyRefs().Any(r => r.GetIdent() == id))
                                _logQueue.Enqueue(DateTime.Now.ToString("HH:mm:ss  ") +
                                    "Nowe na pasku akcji: " + h.What + " [" + h.Key + "] — " +
                                    "dodaj regułę albo kliknij „Ustaw automatycznie”.");
                        }
                    // The current set becomes the baseline for the next comparison.
                    _barIdents = curIdents;
                }
                // Refreshes bindings, because SyncRuleKeys may have changed rule keys directly.
                Changed(nameof(Profile));
            }
            if (_hotkeys != null)
                HotkeyInfo.Text = "Zestaw „" + _hotkeys.SetName + "”, ostatnio zapisany tryb czatu: " +
                    (_hotkeys.ChatModeOn ? "włączony" : "wyłączony") + ".\n" +
                    (_hotkeys.LiveButtons > 0
                        ? "Pasek akcji czytany na żywo z gry (" + _hotkeys.LiveButtons + " klawiszy) — zmiany na pasku widać od razu."
                        : "Pasek akcji z pliku klienta: " + _client?.OptionsPath + " (klient zapisuje go po zamknięciu opcji).")
                    + "\nKlawisze (który klawisz = który przycisk) bot bierze z pliku — po zmianie klawiszy w opcjach kliknij „Wczytaj skróty z klienta ponownie”.";
            // Also runs when hk is null, so the key list and targeting warning follow the loss of
            // hotkeys.
            RebuildKeyChoices();
        }

        private void LoadHotkeys(bool force)
        {
            // The options path comes from the attached client, so nothing is loaded while
            // detached.
            if (_client == null) return;
            string path = _client.OptionsPath;
            // Unless forced, the file is parsed again only when its last write time differs from
            // the one stored with the file hotkeys.
            if (!force && _fileHotkeys != null && System.IO.File.Exists(path)
                && System.IO.File.GetLastWriteTimeUtc(path) == _fileHotkeys.FileTime) return;

            var file = ClientHotkeys.Load(path, out string fileErr);
            if (file != null)
            {
                _fileHotkeys = file;
                // A live bar that was already read is overlaid again, so reloading the file does
                // not drop live buttons.
                ApplyHotkeys(_liveButtons != null && _liveButtons.Count > 0 ? file.WithLive(_liveButtons) : file);
                return;
            }
            // Pliku nie udało się odczytać — zostają poprzednio wczytane skróty.
            _engine.SetHotkeys(_hotkeys);
            if (_hotkeys != null)
                HotkeyInfo.Text = "Zestaw „" + _hotkeys.SetName + "”, ostatnio zapisany tryb czatu: " +
                    (_hotkeys.ChatModeOn ? "włączony" : "wyłączony") + ".\n" + path +
                    "\nKlient zapisuje skróty po zamknięciu okna opcji — po zmianie skrótów kliknij „Wczytaj skróty z klienta ponownie”.";
            else HotkeyInfo.Text = fileErr ?? "";
            RebuildKeyChoices();
        }

        private void Start_Click(object sender, RoutedEventArgs e) => ToggleBot();

        /// <summary>Włącza/wyłącza bota. Używane przez przycisk, klawisz pauzy, zasobnik i mini-okno.</summary>
        private void ToggleBot()
        {
            if (!_engine.Enabled && (_reader == null || _engine.Last == null || !_engine.Last.Valid))
            {
                Info("Najpierw uruchom klienta XXXOTS i zaloguj postać.");
                return;
            }
            // Last is known to be non-null here whenever the bot is off, because the check above
            // would have returned otherwise.
            if (!_engine.Enabled && _engine.Last.Hp <= 0)
            {
                Info("Postać nie żyje — zaloguj ją ponownie, potem włącz bota.");
                return;
            }
            _engine.Enabled = !_engine.Enabled;
            UpdateStartButton();
            _logQueue.Enqueue(DateTime.Now.ToString("HH:mm:ss  ") + (_engine.Enabled ? "Bot włączony." : "Bot zatrzymany."));
            if (_engine.Enabled) Sound.Started(); else Sound.Stopped();
        }

        /// <summary>
        /// The Enabled value the button currently shows. UiTick compares it with the engine to
        /// catch changes made without UpdateStartButton, such as in DetachClient.
        /// </summary>
        private bool _shownEnabled;

        /// <summary>
        /// Updates the START/STOP button's text, icon, background and text colour from the engine's
        /// Enabled flag.
        /// </summary>
        private void UpdateStartButton()
        {
            _shownEnabled = _engine.Enabled;
            StartText.Text = _engine.Enabled ? "STOP" : "START";
            StartIcon.Text = _engine.Enabled ? "■" : "▶";
            StartBtn.Background = _engine.Enabled ? StopFill : StartFill;

            var fg = _engine.Enabled
                ? Brushes.White
                : new SolidColorBrush(Color.FromRgb(0x2B, 0x1A, 0x05));   // #2b1a05 na złocie
            StartText.Foreground = fg;
            StartIcon.Foreground = fg;
        }

        /// <summary>
        /// Replaces the registered pause hotkey with the profile's choice. The old registration is
        /// removed first, so switching keys never leaves two registered.
        /// </summary>
        private void RegisterPauseKey()
        {
            if (_hwnd == null) return;
            Native.UnregisterHotKey(_hwnd.Handle, HotkeyId);
            _pauseKeyOk = true;
            Forms.Keys k;
            switch (_profile.PauseKey)
            {
                case "Pause": k = Forms.Keys.Pause; break;
                case "Scroll": k = Forms.Keys.Scroll; break;
                case "F12": k = Forms.Keys.F12; break;
                case "Insert": k = Forms.Keys.Insert; break;
                // This branch also covers unexpected values, which leave no hotkey registered and
                // _pauseKeyOk true.
                default: return;   // „brak" = brak skrótu klawiszowego
            }
            // MOD_NOREPEAT keeps a held key from toggling the bot over and over. Registration
            // fails when another program already holds the key.
            _pauseKeyOk = Native.RegisterHotKey(_hwnd.Handle, HotkeyId, Native.MOD_NOREPEAT, (uint)k);
            if (!_pauseKeyOk)
                _logQueue.Enqueue(DateTime.Now.ToString("HH:mm:ss  ") + "Klawisz pauzy „" + _profile.PauseKey + "” jest zajęty przez inny program — wybierz inny w Ustawieniach.");
        }

        /// <summary>
        /// Sets the status dot and headline. A null sub keeps the previous sub line, such as an
        /// attach error.
        /// </summary>
        private void SetStatus(Brush dot, string text, string sub)
        {
            StatusDot.Fill = dot;
            StatusPillText.Text = text;
            if (sub != null) StatusSub.Text = sub;

            // W małym trybie stan trafia też do mini-okna (alarm ma pierwszeństwo przed tekstem).
            if (_miniMode && _mini != null)
                _mini.UpdateState(_engine.Last, _engine.Enabled, dot,
                                  sub != null && sub.StartsWith("ALARM") ? sub : text,
                                  _profile.Character);
        }

        /// <summary>
        /// Starts with a placeholder entry, so the first Analyze result, even an empty one, differs
        /// and the check widgets are set up.
        /// </summary>
        private List<string> _warnings = new List<string> { "?" };
        private DateTime _nextCheck;

        /// <summary>
        /// Runs ConfigCheck.Analyze at most every 2 s and updates the list, the OK marker and the
        /// counter.
        /// </summary>
        private void UpdateConfigCheck()
        {
            if (DateTime.UtcNow < _nextCheck) return;
            _nextCheck = DateTime.UtcNow.AddSeconds(2);
            var warn = ConfigCheck.Analyze(_profile, _hotkeys, _engine.Last);
            // Odświeżamy widżety tylko, gdy uwagi się zmieniły — bez migotania listy.
            if (warn.SequenceEqual(_warnings)) return;
            _warnings = warn;
            CheckList.ItemsSource = warn;
            CheckList.Visibility = warn.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            CheckOk.Visibility = warn.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            CheckCount.Text = warn.Count > 0 ? warn.Count + " uwag" : "OK";
            CheckCount.Foreground = warn.Count > 0 ? DotOrange : DotGreen;
        }

        // exp sesji: różnica doświadczenia od startu bota (albo od ostatniego reseta).
        private long _sessionExp0 = -1;
        private DateTime _sessionStart;
        private string _sessionChar;

        /// <summary>
        /// Restarts the experience session and clears the engine's counters. UpdateSession does not
        /// clear the counters a second time for the same character.
        /// </summary>
        private void ResetSession_Click(object sender, RoutedEventArgs e)
        {
            _sessionExp0 = -1;
            _engine.ResetCounters();
        }

        /// <summary>Doświadczenie wymagane na start podanego poziomu.</summary>
        internal static long ExpForLevel(long lvl) => (50 * lvl * lvl * lvl - 300 * lvl * lvl + 850 * lvl - 600) / 3;

        /// <summary>Liczba skrócona: 1 234 567 → „1.23 kk".</summary>
        private static string Short(double v)
        {
            // Examples: 1 234 567 gives "1.23 kk", 1 500 gives "1.5 k", 999 gives "999".
            if (v >= 1e9) return (v / 1e9).ToString("0.##") + " kkk";
            if (v >= 1e6) return (v / 1e6).ToString("0.##") + " kk";
            if (v >= 1e3) return (v / 1e3).ToString("0.#") + " k";
            return v.ToString("0");
        }

        /// <summary>
        /// Shows session experience, hourly rate, elapsed time, engine counters and progress to the
        /// next level for one valid snapshot.
        /// </summary>
        private void UpdateSession(Snapshot s)
        {
            var now = DateTime.UtcNow;
            // A new session starts when none is running, the character name changes, or experience
            // drops below the starting value.
            if (_sessionExp0 < 0 || _sessionChar != s.Me.Name || s.Experience < _sessionExp0)
            {
                // Nowa postać albo spadek doświadczenia zeruje liczniki silnika; pierwszy
                // start licznika dla tej samej postaci ich nie rusza.
                if (_sessionChar != s.Me.Name || _sessionExp0 >= 0) _engine.ResetCounters();
                _sessionExp0 = s.Experience;
                _sessionStart = now;
                _sessionChar = s.Me.Name;
            }
            var elapsed = now - _sessionStart;
            long gained = s.Experience - _sessionExp0;
            // The rate stays 0 during the first minute. Example: 50 000 gained in 30 minutes gives
            // 100 000 per hour, shown as "100 k".
            double perHour = elapsed.TotalMinutes >= 1 ? gained / elapsed.TotalHours : 0;

            ExpSessionText.Text = Short(gained);
            CountersText.Text = "Bot w tej sesji:  leczenie " + _engine.CountHeal +
                "  •  mikstury " + _engine.CountPotion + PerHour(_engine.CountPotion, elapsed) +
                "  •  ataki " + _engine.CountAttack + "  •  zmiana celu " + _engine.CountTarget +
                "  •  wsparcie " + _engine.CountSupport;
            ExpHourText.Text = elapsed.TotalMinutes >= 1 ? Short(perHour) : "liczę...";
            // Hours are not wrapped at 24, so 25 h 5 min shows as "25:05".
            SessionTimeText.Text = ((int)elapsed.TotalHours) + ":" + elapsed.Minutes.ToString("00");

            // poziom: postęp od bieżącego poziomu do następnego
            long lvl = ExpForLevel(s.Level);          // start bieżącego poziomu
            long next = ExpForLevel(s.Level + 1);     // start następnego poziomu
            // Example: level 2 starts at 100 and level 3 at 200, so 150 experience gives 0.5,
            // shown as 50.0% with 50 missing. The value is clamped to 0..1.
            double pct = next > lvl ? Math.Max(0, Math.Min(1, (double)(s.Experience - lvl) / (next - lvl))) : 0;
            LevelScale.ScaleX = pct;
            // The time estimate is the missing experience divided by the hourly rate, and is shown
            // only once a positive rate exists.
            string eta = perHour > 0 ? "  •  za ~" + FormatHours((next - s.Experience) / perHour) : "";
            LevelText.Text = "poziom " + (s.Level + 1) + ":  " + (pct * 100).ToString("0.0") +
                "%   (brakuje " + Short(Math.Max(0, next - s.Experience)) + ")" + eta;
        }

        /// <summary>„(~123/h)" — średnia na godzinę; bez sensu zaraz po starcie i przy zerach.</summary>
        internal static string PerHour(int count, TimeSpan elapsed)
        {
            // Nothing is shown before 5 minutes or for a zero count. Example: 30 potions in 30
            // minutes gives " (~60/h)".
            if (elapsed.TotalMinutes < 5 || count <= 0) return "";
            return " (~" + Math.Round(count / elapsed.TotalHours) + "/h)";
        }

        private static string SlotName(Snapshot s, int slot)
        {
            // An empty slot shows a dash, and an occupied slot whose item id was not read shows a
            // separate placeholder.
            if (!s.Slots[slot]) return "—";                // slot pusty
            if (s.SlotItem[slot] <= 0) return "(nieznany)"; // przedmiot nieodczytany
            return GameData.ItemName(s.SlotItem[slot]);
        }

        private static string FormatHours(double h)
        {
            // Estimates above 999 hours are shown as "999+ h".
            if (h > 999) return "999+ h";   // bez sensu przy praktycznie zerowych zdobyczach
            var ts = TimeSpan.FromHours(h);
            // Example: 1.5 gives "1 h 30 min" and 0.25 gives "15 min".
            if (ts.TotalHours >= 1) return ((int)ts.TotalHours) + " h " + ts.Minutes + " min";
            return ts.Minutes + " min";
        }

        private bool _crashTestDone;

        /// <summary>
        /// Runs every 200 ms on the UI thread. It performs the throttled background jobs, drains
        /// the queues, updates footer and checks, handles the attached client's state and profile
        /// switch, then redraws the character, target and creature panels.
        /// </summary>
        private void UiTick()
        {
            // Debug: wymuszony wyjątek — test odporności pętli UI.
            if (!_crashTestDone && Environment.GetEnvironmentVariable("PRIVEVEL_CRASHTEST") == "1")
            {
                // The test exception is thrown only once per run, because the flag is set before
                // throwing.
                _crashTestDone = true;
                throw new InvalidOperationException("test odpornosci");
            }

            ScanClients(force: false);

            if (DateTime.UtcNow >= _nextHotkeyCheck)
            {
                _nextHotkeyCheck = DateTime.UtcNow.AddSeconds(5);
                LoadHotkeys(force: false);
            }
            RefreshLiveActionBar();

            // Log do pliku — tylko istotne zdarzenia (i wszystkie alarmy).
            string alarm = null;
            while (_logQueue.TryDequeue(out var line))
            {
                // Only lines containing these phrases reach the file log. Substring(10) drops the
                // "HH:mm:ss  " prefix, which is 10 characters long.
                if (line.Contains("Bot włączony") || line.Contains("Bot zatrzymany") ||
                    line.Contains("Profil postaci") || line.Contains("Zablokowano") ||
                    line.Contains("Błąd"))
                    Logger.Write(line.Length > 10 ? line.Substring(10) : line);
                LogList.Items.Insert(0, line);
                while (LogList.Items.Count > 300) LogList.Items.RemoveAt(LogList.Items.Count - 1);
            }
            while (_alarmQueue.TryDequeue(out var a))
            {
                alarm = a;                            // tylko ostatni — komunikat zostaje dłużej
                Logger.Write("ALARM: " + a);
                LogList.Items.Insert(0, DateTime.Now.ToString("HH:mm:ss  ") + "ALARM: " + a);
            }
            // Beep and taskbar flash happen once per tick that had alarms, however many arrived.
            if (alarm != null) { Sound.Beep(); FlashTaskbar(); }
            UpdateTray(alarm);

            // Once the mute time has passed, the button text goes back to "mute", whichever way
            // the mute ended.
            if (DateTime.UtcNow >= _engine.MutedUntil && (string)MuteBtn.Content != "🔇 Wycisz na 5 min")
                MuteBtn.Content = "🔇 Wycisz na 5 min";    // wyciszenie właśnie minęło

            UpdateConfigCheck();
            if (_shownEnabled != _engine.Enabled) UpdateStartButton();

            // Ekran pierwszych kroków, dopóki żadna reguła ani targeting nie są włączone.
            bool empty = !_profile.Heal.Any(r => r.Enabled) && !_profile.Friends.Any(r => r.Enabled) &&
                         !_profile.Potions.Any(r => r.Enabled) && !_profile.Attack.Any(r => r.Enabled) &&
                         !_profile.Support.Any(r => r.Enabled) && !_profile.Buffs.Any(r => r.Enabled) &&
                         !_profile.Targeting.Enabled;
            bool quick = empty && !string.IsNullOrEmpty(_profile.Character);
            QuickStart.Visibility = quick ? Visibility.Visible : Visibility.Collapsed;
            LogTitle.Text = quick ? "Pierwsze kroki" : "Co robi bot";

            // The footer is rebuilt on every tick from the config warnings, profile name, parts
            // paused in mini mode and pause key state.
            FooterText.Text =
                (_warnings.Count > 0 ? "⚠ " + _warnings.Count + " uwag do ustawień (zakładka Ustawienia)     •     " : "") +
                "Profil: " + (string.IsNullOrEmpty(_profile.Character) ? "—" : _profile.Character) +
                (_profile.PausedParts.Length > 0 ? "     •     wyłączone w małym trybie: " + _profile.PausedParts : "") +
                "     •     klawisz pauzy: " + _profile.PauseKey +
                (_pauseKeyOk ? "" : " (ZAJĘTY — zmień w Ustawieniach)") +
                "     •     ustawienia zapisują się same";

            var s = _engine.Last;
            // Without a client, the conflict message is shown only while the pid that lost the
            // lock is still the selected one.
            if (_client == null)
            {
                CharName.Text = "Brak klienta";
                CharLevel.Text = "uruchom grę przez launcher XXXOTS";
                _creatures.Clear();
                if (_lockedOutPid != 0)
                {
                    var sel = ClientCombo.SelectedItem as ClientWindow;
                    if (sel != null && sel.Pid == _lockedOutPid)
                    {
                        SetStatus(DotOrange, "Ten klient obsługuje już inny PRIVEVEL", "Dwa boty naciskałyby klawisze podwójnie. Zamknij drugi PRIVEVEL — ten podłączy się sam.");
                        return;
                    }
                }
                SetStatus(DotGray, "Brak klienta", "Uruchom grę przez launcher XXXOTS i zaloguj postać.");
                return;
            }
            // A client exists but the reader or the first snapshot is not ready yet; null keeps
            // the current sub line, such as "connecting".
            if (_reader == null || s == null) { SetStatus(DotGray, "Łączenie...", null); return; }
            // The client runs without a logged-in character; the snapshot's own problem text is
            // shown unless an alarm arrived.
            if (!s.Valid)
            {
                SetStatus(DotOrange, "Klient bez postaci", alarm != null ? "ALARM: " + alarm : (s.Problem ?? "Zaloguj postać."));
                CharName.Text = "Brak postaci";
                CharLevel.Text = "zaloguj się w kliencie — bot sam ją znajdzie";
                _creatures.Clear();
                return;
            }

            // Zmiana postaci albo serwera w tym samym kliencie → osobny profil
            // (ta sama postać na dwóch serwerach to dwa profile).
            var currentChar = s.Me?.Name ?? "";
            var currentSrv = _client?.Server ?? "";
            // A different character or a different server both count as a new profile; the saved
            // profile of the old one is kept first.
            if (currentChar.Length > 0 && (currentChar != _profile.Character || currentSrv != (_profile.Server ?? "")))
            {
                SaveIfChanged();                      // ostatni profil nie ginie
                var prof = PriveVel.Profile.Load(currentChar, currentSrv);
                // A failed load returns and is retried on the next tick, because the names still
                // differ.
                if (prof == null) return;             // odczyt nieudany
                // Postać bez ustawień: od razu zaproponuj reguły z paska akcji.
                int suggested = 0;
                bool unsaved = false;
                if (prof.IsEmpty && _hotkeys != null)
                {
                    // Computed from the new profile's own ChatMode, because ChatOn still reads the
                    // old profile.
                    bool chatOn = prof.ChatMode == "on" || (prof.ChatMode == "auto" && _hotkeys.ChatModeOn);
                    suggested = prof.SuggestFrom(_hotkeys, chatOn);
                    // Podpowiedzi od razu na dysk, zanim profil trafi do silnika.
                    if (suggested > 0) unsaved = !prof.Save();
                }
                BindProfile(prof);
                // Nieudany zapis podpowiedzi: pusta linia bazowa, więc timer zapisze je za 2 s.
                if (unsaved) _savedJson = "";
                _logQueue.Enqueue(DateTime.Now.ToString("HH:mm:ss  ") + "Profil postaci: " + currentChar +
                                  (currentSrv == "ultra" ? " (ULTRA)" : ""));
                if (suggested > 0)
                    _logQueue.Enqueue(DateTime.Now.ToString("HH:mm:ss  ") + "Podpowiedziałem " + suggested +
                        " reguł z Twojego paska akcji — są wyłączone, włącz te, których chcesz.");
            }

            if (_engine.Enabled)
                SetStatus(DotGreen, "BOT DZIAŁA", alarm != null ? "ALARM: " + alarm : (currentChar + " — pauza klawiszem " + _profile.PauseKey));
            else
                SetStatus(DotGold, "W grze — bot zatrzymany", alarm != null ? "ALARM: " + alarm : (currentChar + " — kliknij START"));
            // While the game window is minimized, a note is appended to the sub line.
            if (Native.IsIconic(_client.Hwnd))
                StatusSub.Text += "   (okno gry zminimalizowane — bot działa dalej)";

            CharName.Text = currentChar;
            CharLevel.Text = "poziom " + s.Level;
            HpText.Text = s.Hp.ToString("N0") + " / " + s.MaxHp.ToString("N0") + "   (" + s.HpPercent + "%)";
            ManaText.Text = s.Mana.ToString("N0") + " / " + s.MaxMana.ToString("N0") + "   (" + s.ManaPercent + "%)";
            HpScale.ScaleX = Math.Max(0, Math.Min(1, s.MaxHp > 0 ? (double)s.Hp / s.MaxHp : 0));
            ManaScale.ScaleX = Math.Max(0, Math.Min(1, s.MaxMana > 0 ? (double)s.Mana / s.MaxMana : 0));
            SoulText.Text = s.Soul.ToString();
            CapText.Text = s.Capacity.ToString("N0");
            // Stamina is in minutes, so 2 520 shows as "42:00".
            StaminaText.Text = (s.Stamina / 60) + ":" + (s.Stamina % 60).ToString("00");
            PosText.Text = s.Me.X + ", " + s.Me.Y + ", " + s.Me.Z;

            // The state chips are rebuilt only when the flags change; the initial sentinel value
            // forces the first build.
            if (s.States != _shownStates) { _shownStates = s.States; ShowStates(s.States); }
            UpdateSession(s);

            // Slots 2, 9 and 10 are shown as amulet, ring and ammunition; while the inventory is
            // unknown these texts are left empty or show "?".
            InventoryText.Text = s.InventoryKnown
                ? "Amulet: " + SlotName(s, 2) + "    Pierścień: " + SlotName(s, 9) + "    Amunicja: " + SlotName(s, 10)
                : "";

            AmuletNow.Text = "Teraz założony amulet: " + (s.InventoryKnown ? SlotName(s, 2) : "?");
            RingNow.Text = "Teraz założony pierścień: " + (s.InventoryKnown ? SlotName(s, 9) : "?");

            var t = s.Target;
            // Without a resolved target creature but with a non-zero attack id, the id is shown in
            // hexadecimal.
            TargetName.Text = (t != null ? t.Name : (s.AttackId != 0 ? "#" + s.AttackId.ToString("X") : "brak"))
                              + (_engine.TargetFieldConfirmed ? "  ✓" : "");   // bot sam wykrył, które pole jest celem
            TargetName.Foreground = t != null ? TargetBrush : TextBrush;
            // The target health bar is at most 136 pixels wide and scales with the target's health
            // percentage.
            TargetHp.Width = t != null ? 136 * t.HpPercent / 100.0 : 0;
            TargetHp.Background = HpColor(t != null ? t.HpPercent : 0);

            // Monsters come first, then other creatures by distance, and at most 40 rows are
            // shown.
            var shown = s.OnScreen().OrderBy(c => c.Kind == CreatureKind.Monster ? 0 : 1)
                                    .ThenBy(c => c.DistanceTo(s.Me)).Take(40).ToList();
            BattleCount.Text = shown.Count(c => c.Kind == CreatureKind.Monster) + " potw.  •  " +
                               shown.Count(c => c.Kind == CreatureKind.Player) + " graczy";
            while (_creatures.Count > shown.Count) _creatures.RemoveAt(_creatures.Count - 1);
            for (int i = 0; i < shown.Count; i++)
            {
                if (i >= _creatures.Count) _creatures.Add(new CreatureRow());
                var c = shown[i];
                var row = _creatures[i];
                row.Name = c.Name;
                row.IsTarget = c.Id == s.AttackId;
                row.NameBrush = row.IsTarget ? TargetBrush : TextBrush;
                row.KindBrush = c.Kind == CreatureKind.Monster ? MonsterDot
                              : c.Kind == CreatureKind.Player ? PlayerDot
                              : c.Kind == CreatureKind.Npc ? NpcDot : SummonDot;
                row.HpBrush = HpColor(c.HpPercent);
                // Each creature's health bar is at most 108 pixels wide.
                row.HpWidth = 108 * c.HpPercent / 100.0;
                row.HpText = c.HpPercent + "%";
                row.DistText = c.DistanceTo(s.Me).ToString();
            }
        }

        // Zamrożone pędzle — współdzielone przez wszystkie wiersze listy i odświeżane co tick.
        private static Brush Freeze(SolidColorBrush b) { b.Freeze(); return b; }
        private static readonly Brush DotGray = Freeze(new SolidColorBrush(Color.FromRgb(0x77, 0x77, 0x77)));
        private static readonly Brush DotOrange = Freeze(new SolidColorBrush(Color.FromRgb(0xF0, 0xA0, 0x30)));
        private static readonly Brush DotGold = Freeze(new SolidColorBrush(Color.FromRgb(0xE2, 0xB1, 0x3C)));
        private static readonly Brush DotGreen = Freeze(new SolidColorBrush(Color.FromRgb(0x4C, 0xD9, 0x64)));
        private static readonly Brush TextBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xF0, 0xE9, 0xDA)));
        private static readonly Brush TargetBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x80)));
        private static readonly Brush MonsterDot = Freeze(new SolidColorBrush(Color.FromRgb(0xFF, 0xA0, 0x50)));
        private static readonly Brush PlayerDot = Freeze(new SolidColorBrush(Color.FromRgb(0x8A, 0xB4, 0xFF)));
        private static readonly Brush NpcDot = Freeze(new SolidColorBrush(Color.FromRgb(0x8E, 0xE0, 0xA8)));
        private static readonly Brush SummonDot = Freeze(new SolidColorBrush(Color.FromRgb(0xC9, 0xA0, 0xFF)));
        /// <summary>
        /// Looked up from the application resources once, when the class is first used.
        /// </summary>
        private static readonly Brush StartFill = (Brush)Application.Current.TryFindResource("StartFill");
        private static readonly Brush StopFill = (Brush)Application.Current.TryFindResource("StopFill");
        /// <summary>
        /// Caches one frozen brush per health band, at most six, so redrawing creates no new
        /// brushes.
        /// </summary>
        private static readonly Dictionary<int, Brush> HpBrushes = new Dictionary<int, Brush>();

        private static Brush HpColor(int pct)
        {
            // Examples: 100 gives band 0, 72 gives band 1, 5 gives band 4, and 3 or any negative
            // value gives band 5.
            int band = pct >= 95 ? 0 : pct >= 60 ? 1 : pct >= 30 ? 2 : pct >= 10 ? 3 : pct >= 4 ? 4 : 5;
            if (!HpBrushes.TryGetValue(band, out var b))
            {
                var c = new[]
                {
                    Color.FromRgb(0, 192, 0), Color.FromRgb(96, 192, 96), Color.FromRgb(192, 192, 0),
                    Color.FromRgb(192, 48, 48), Color.FromRgb(192, 0, 0), Color.FromRgb(96, 0, 0),
                }[band];
                b = Freeze(new SolidColorBrush(c));
                HpBrushes[band] = b;
            }
            return b;
        }

        /// <summary>
        /// Rebuilds the state chips from scratch, one chip per shown flag.
        /// </summary>
        private void ShowStates(PlayerStates st)
        {
            void Chip(PlayerStates flag, string text, Color color)
            {
                // A chip appears when any bit of its flag is set, so either shield flag produces
                // the single shield chip.
                if ((st & flag) == 0) return;
                var chip = new Border
                {
                    Style = (Style)FindResource("Chip"),
                    Background = new SolidColorBrush(Color.FromArgb(80, color.R, color.G, color.B)),
                    BorderBrush = new SolidColorBrush(color),
                    Child = new TextBlock { Text = text, FontWeight = FontWeights.Bold, FontSize = 11, Foreground = Brushes.White }
                };
                StatesPanel.Children.Add(chip);
            }
            StatesPanel.Children.Clear();
            Chip(PlayerStates.ProtectionZone, "PZ", Color.FromRgb(0x3C, 0xB0, 0x8A));
            Chip(PlayerStates.InBattle, "walka", Color.FromRgb(0xC0, 0x80, 0x40));
            Chip(PlayerStates.PzBlock, "PZ zablokowane", Color.FromRgb(0xD3, 0x24, 0x2C));
            Chip(PlayerStates.Haste, "haste", Color.FromRgb(0xE2, 0xB1, 0x3C));
            Chip(PlayerStates.ManaShield | PlayerStates.NewManaShield, "magic shield", Color.FromRgb(0x3F, 0x8C, 0xF0));
            Chip(PlayerStates.Paralyze, "PARALIŻ", Color.FromRgb(0xFF, 0x40, 0x40));
            Chip(PlayerStates.Poison, "zatrucie", Color.FromRgb(0x4C, 0xC0, 0x40));
            Chip(PlayerStates.Burn, "podpalenie", Color.FromRgb(0xFF, 0x7A, 0x20));
            Chip(PlayerStates.Energy, "prąd", Color.FromRgb(0xB0, 0x70, 0xFF));
            Chip(PlayerStates.Bleeding, "krwawienie", Color.FromRgb(0xC0, 0x20, 0x30));
            Chip(PlayerStates.Cursed, "klątwa", Color.FromRgb(0x90, 0x90, 0x90));
            Chip(PlayerStates.Drunk, "pijany", Color.FromRgb(0xA0, 0x70, 0x40));
            Chip(PlayerStates.PartyBuff, "buff drużyny", Color.FromRgb(0x60, 0xD0, 0x60));
            // With no chip added, a dash is shown, so the panel is never empty.
            if (StatesPanel.Children.Count == 0)
                StatesPanel.Children.Add(new TextBlock { Text = "—", Foreground = (Brush)FindResource("TextMuted") });
        }

        /// <summary>
        /// An entry in the copy-from combo. ToString returns Label, so the combo shows the label,
        /// with its server tag for the other server.
        /// </summary>
        private sealed class SavedProfileItem
        {
            public string Name;
            public string Server;
            public string Label;

            public override string ToString() => Label;
        }
    }
}
