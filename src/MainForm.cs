/*
 * Holds the program entry point and the main window's setup. Main dispatches on its first argument
 * to the service, install, setup, uninstall and self-test modes; otherwise it installs crash
 * logging, moves older settings, sets the default window icon and allows one window per session
 * through a named mutex, with a named event that brings the running window forward. The MainForm
 * constructor creates the engine first, then builds the panes, debounce and refresh timers, wires
 * ban and log events, restores column widths and the selected tab, and makes closing hide to the
 * tray. Column widths are saved per list under each list's Tag and reloaded by column name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using WinFwView;
using Timer = System.Windows.Forms.Timer;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Chooses the engine: in client mode a RemoteEngine with ban changes forwarded to the
        /// service, otherwise a local ProtectionEngine with alerts active only when elevated. The
        /// same three event handlers are attached in either case. Login and tamper watching start
        /// only for a local engine in an elevated process. It always returns true.
        /// </summary>
        private bool EngineInit()
        {
            if (_clientMode)
            {
                // The forwarder returns null on success and an error string otherwise: a
                // not-reachable message when the call returns null, or the error field sent back
                // by the service.
                BanStore.Forward = delegate(string cmd, Dictionary<string, object> a)
                {
                    Dictionary<string, object> r = EngineIpc.Call(cmd, a, 3000);
                    return r == null ? "the Quametix Protection service is not reachable" : (r.ContainsKey("error") ? EngineIpc.S(r, "error") : null);
                };
                _engine = new RemoteEngine();
            }
            else
            {
                _engine = new ProtectionEngine(_bans, IsElevated());
                Alerts.Active = IsElevated();
            }
            _engine.ScanDetected += OnScanDetected;
            _engine.LoginFailed += OnLoginFailed;
            _engine.FirewallChanged += OnFirewallChange;
            ProtectionEngine eng = _engine as ProtectionEngine; // null in client mode
            if (eng != null && IsElevated()) { eng.StartLogins(null); eng.StartTamper(null); }
            bool historyShown = false;
            // The flag makes ShowHistory run once even if the window handle is created again,
            // since HandleCreated can fire more than once.
            if (eng != null) HandleCreated += delegate { if (!historyShown) { historyShown = true; ShowHistory(); } };
            return true;
        }

        /// <summary>
        /// These properties keep no copy in the form: every read and write goes straight to
        /// EngineSettings.
        /// </summary>
        private bool _autoBanScans
        {
            get { return EngineSettings.AutoBanScans; }
            set { EngineSettings.AutoBanScans = value; }
        }
        private int _scanMinPorts
        {
            get { return EngineSettings.ScanPorts; }
            set { EngineSettings.ScanPorts = value; }
        }
        private int _scanGapSec
        {
            get { return EngineSettings.ScanGapSec; }
            set { EngineSettings.ScanGapSec = value; }
        }

        [STAThread]
        public static int Main(string[] args)
        {
            // The mode is the first argument in lower case; with no argument the normal window
            // starts.
            string mode = (args != null && args.Length > 0) ? args[0].ToLowerInvariant() : "";
            // Service mode marks ProblemReport as running inside the service and routes unhandled
            // exceptions to the service log and a crash note before ServiceBase.Run, which blocks
            // until the service stops.
            if (mode == "/service")
            {
                ProblemReport.InService = true;
                AppDomain.CurrentDomain.UnhandledException += (s, e) => { QuametixService.Log("CRASH: " + e.ExceptionObject); ProblemReport.ServiceCrashNote(e.ExceptionObject); };
                ServiceBase.Run(new QuametixService());
                return 0;
            }
            // Install and uninstall return their own result as the process exit code.
            if (mode == "/install-service") return QuametixService.Install(Application.ExecutablePath);
            if (mode == "/uninstall-service") return QuametixService.Uninstall(false);
            if (Setup.IsSetupLaunch(mode)) { BrandAllWindows(); Setup.RunInstaller(); return 0; }   // the installer wizard / uninstall (Setup.cs)
            if (mode == "/uninstall") { BrandAllWindows(); Setup.RunUninstaller(); return 0; }      // uninstall confirmation + data removal, then close
            if (mode == "/selftest") { Application.EnableVisualStyles(); BrandAllWindows(); SelfTest.ShowWindow(null); return 0; } // built-in diagnostics, runs without admin

            // Must run before any window is created, or WinForms throws; with CatchException,
            // UI-thread exceptions go to ThreadException and LogCrash instead of ending the
            // process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => LogCrash("UI-thread", e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => LogCrash("background", e.ExceptionObject as Exception);
            // Runs before the main window exists, so the window reads its settings from the
            // migrated locations.
            MigrateBranding();
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            BrandAllWindows();   // every window's title-bar icon (dialogs borrow the app icon)
            bool created;
            // The Local\ prefix limits the mutex to the current session. created is false when
            // another instance already owns it; that instance is then signalled through the Show
            // event and this one exits with 0. The mutex is held until Application.Run returns.
            using (var one = new Mutex(true, "Local\\Quametix.Window", out created))
            {
                using (var showMe = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\Quametix.Show"))
                {
                if (!created) { showMe.Set(); return 0; }   // running already: ask that instance to come forward, then exit
                var f = new MainForm();
                // The show thread waits on the auto-reset event; each signal from a second launch
                // wakes it once and asks the window, through BeginInvoke on the window's thread,
                // to come out of the tray. It stops when the form is disposed or BeginInvoke
                // throws, and as a background thread it never holds the process open.
                new Thread(delegate()
                {
                    try
                    {
                        while (showMe.WaitOne())
                        {
                            if (f.IsDisposed) break;
                            try { f.BeginInvoke((MethodInvoker)delegate { if (!f.IsDisposed) f.ShowFromTray(null); }); } catch { break; }
                        }
                    }
                    catch { }
                }) { IsBackground = true, Name = "Quametix show" }.Start();
                Application.Run(f);
                }
            }
            return 0;
        }

        // All top-level windows get the app icon: Form-derived dialogs fall back to the generic icon when no Icon
        // is set - this replaces Form's built-in default so new dialogs are branded with no other code.
        private static void BrandAllWindows()
        {
            // Replaces a private static Form field by reflection with the icon extracted from the
            // executable. If the field is not found, GetField returns null and nothing changes;
            // any other failure is ignored.
            try
            {
                Icon app = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                FieldInfo f = typeof(Form).GetField("defaultIcon", BindingFlags.Static | BindingFlags.NonPublic);
                if (app != null && f != null) f.SetValue(null, app);
            }
            catch { }
        }

        // Carries existing users' registry settings (old Software\WinFwView key) and data folder (old
        // %PROGRAMDATA%\WinFwView) over to the Quametix names after the project rename. Idempotent: once migrated
        // the old locations no longer exist; nothing is overwritten in the new locations.
        private static void MigrateBranding()
        {
            // Copies each value directly under the old per-user key into RegKey, keeping its
            // registry type, only where that name has no value yet, then deletes the old key tree.
            // A missing old key skips this part.
            try
            {
                using (RegistryKey old = Registry.CurrentUser.OpenSubKey(@"Software\WinFwView"))
                {
                    if (old != null)
                    {
                        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
                        {
                            foreach (string name in old.GetValueNames())
                                if (k.GetValue(name) == null) k.SetValue(name, old.GetValue(name), old.GetValueKind(name));
                        }
                        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\WinFwView"); } catch { }
                    }
                }
            }
            catch { }
            try
            {
                string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string oldDir = Path.Combine(common, "WinFwView");
                string newDir = Path.Combine(common, "Quametix");
                // If only the old folder exists it is moved as a whole; if both exist each file is
                // copied to the same relative path unless one is already there, and the old folder
                // is then deleted.
                if (Directory.Exists(oldDir))
                {
                    if (!Directory.Exists(newDir)) Directory.Move(oldDir, newDir);          // same drive: instant
                    else
                    {
                        // both exist: copy the old files across without overwriting, then drop the old folder
                        foreach (string f in Directory.GetFiles(oldDir, "*", SearchOption.AllDirectories))
                        {
                            // The relative part is what follows oldDir with its leading separator
                            // trimmed; e.g. oldDir\logs\a.txt becomes newDir\logs\a.txt, and its
                            // folder is created first.
                            string dest = Path.Combine(newDir, f.Substring(oldDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                            Directory.CreateDirectory(Path.GetDirectoryName(dest));
                            if (!File.Exists(dest)) File.Copy(f, dest);
                        }
                        try { Directory.Delete(oldDir, true); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Appends a timestamped entry to crash.log in the data folder, creating the folder if
        /// needed. Only UI-thread crashes reach the user: first as a report offer carrying the
        /// exception, and when Offer returns false or throws, as a plain message box. Each step
        /// swallows its own exceptions so the handler itself never throws.
        /// </summary>
        private static void LogCrash(string where, Exception ex)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "crash.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  [" + where + "]  " + (ex != null ? ex.ToString() : "(null)") + "\r\n\r\n");
            }
            catch { }
            bool reported = false;
            if (where == "UI-thread") // UI-thread crashes offer a report (with the crash text pre-filled); background crashes just log
            {
                try { reported = ProblemReport.Offer("Quametix window (" + where + ")", "Quametix caught an unexpected error (it keeps running)", "An unexpected error was caught and logged to crash.log; Quametix keeps running.", ex, null); } catch { }
            }
            try { if (where == "UI-thread" && !reported) MessageBox.Show("A non-fatal error was caught and logged (Quametix keeps running):\n\n" + (ex != null ? ex.Message : ""), "Quametix"); }
            catch { }
        }

        /// <summary>
        /// Checks whether the current Windows identity is in the built-in Administrators role; any
        /// exception counts as not elevated.
        /// </summary>
        internal static bool IsElevated()
        {
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true when the action must stop: the process is not elevated and the user has
        /// just been told so. A false result means the caller may go on.
        /// </summary>
        private bool NeedAdmin()
        {
            if (_elevated) return false;
            MessageBox.Show("This change needs Administrator rights.\n\nQuametix is running in Viewer mode (read-only). Restart it as administrator to add/edit rules, ban IPs, or change firewall settings.", "Viewer mode - read only", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        // runtime data lives outside the install folder so updates and reinstalls never wipe it: %PROGRAMDATA%\Coinetic
        private static readonly string _dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix");
        private readonly FirewallLog _log          = new FirewallLog();
        private readonly RuleMap    _rules         = new RuleMap();
        /// <summary>
        /// _clientMode must be static, as field initializers can only reference static members; the
        /// ban store gets true only outside client mode.
        /// </summary>
        private readonly BanStore    _bans            = new BanStore(!_clientMode);
        private readonly OutboundGuard _guard          = new OutboundGuard();
        private readonly Queue<FwEvent> _askQueue        = new Queue<FwEvent>();
        /// <summary>
        /// Compares case-insensitively, so entries differing only in letter case count as one.
        /// </summary>
        private readonly HashSet<string> _asking          = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private List<FwRule> _loadedRules  = new List<FwRule>();
        private List<FwRule> _allRules      = new List<FwRule>();
        private int _ruleSortCol           = 2;      // column to sort the rules by
        private bool _ruleSortAsc          = true;
        private List<FwEvent> _logHistory  = new List<FwEvent>();   // all shown events
        private readonly List<string> _recentLog   = new List<string>();   // lines received off the log's background thread
        private readonly List<string> _recentScans = new List<string>();   // same, for the scan detector's thread
        private readonly object _recentLock        = new object();
        /// <summary>
        /// The log filters start with allowed and blocked shown, loopback hidden, and dropped and
        /// LAN shown or hidden by the bool default false.
        /// </summary>
        private bool _showAllowed = true, _showBlocked = true, _showDropped, _hideLoopback = true, _hideLan;
        private char _defaultBanExpiry = 'w';   // Ban tab's default ban length (w = 1 week)
        private readonly HashSet<string> _localIps   = new HashSet<string>();   // this machine's own addresses
        private readonly HashSet<string> _untrackedIps = new HashSet<string>();
        private List<FwEvent> _queue       = new List<FwEvent>();
        private DateTime _lastWatchdogRestartUtc = DateTime.MinValue;
        private string _curView            = "Log";
        private readonly Dictionary<string, string> _viewCount = new Dictionary<string, string>();

        /// <summary>
        /// Evaluated once, when the form is created.
        /// </summary>
        private bool _elevated = IsElevated();
        private string _promptFor = "always";

        private readonly HashSet<string> _incKnown       = new HashSet<string>();
        private DateTime _expireCheck  = DateTime.MinValue;
        private Dictionary<string, DateTime> _vpnLastLogons = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly List<LoginFailure> _loginsSeen = new List<LoginFailure>();
        private readonly Dictionary<string, ListViewItem> _loginRows = new Dictionary<string, ListViewItem>();
        private readonly HashSet<ContextMenuStrip> _askWired = new HashSet<ContextMenuStrip>();
        private bool _exiting;
        private readonly Dictionary<string, ListViewItem> _webRows = new Dictionary<string, ListViewItem>();
        private readonly DateTime _opened = DateTime.UtcNow;

        private List<ListViewItem> _scanAll = new List<ListViewItem>();
        private List<FirewallChange> _fwChanges = new List<FirewallChange>();
        private readonly object _ruleNameLock = new object();
        private List<OwnerFill> _ownerFill = new List<OwnerFill>();
        private List<string> _fixErrors = new List<string>();
        private DateTime _ntBanSeen = DateTime.UtcNow;   // bans newer than this haven't been announced yet
        private DateTime _ntWaveAt  = DateTime.MinValue;
        private readonly HashSet<string> _ntIncDue = new HashSet<string>();

        private SimpleButton[] _fwPeriod      = new SimpleButton[0];
        private int _fwDays                  = 1;                 // currently selected period in days
        private DateTime _fwAt               = DateTime.MinValue;
        private DateTime _uaAt               = DateTime.MinValue;
        private List<FwRow> _fwRows = new List<FwRow>();
        private List<UaRow> _uaRows = new List<UaRow>();

        private DateTime _pgAt = DateTime.MinValue;
        private List<ProgRow> _pgRows = new List<ProgRow>();

        private readonly Dictionary<string, string> _pubCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private DateTime _ovAt               = DateTime.MinValue;

        private DateTime _chkAt              = DateTime.MinValue;
        private string _chkTop = "";

        public MainForm()
        {
            // EngineInit runs before any control exists, and LoadSettings before the UI is built.
            EngineInit();
            Text = "Quametix - Windows AI Security Manager   [ " + (IsElevated() ? "Administrator" : "Viewer - read only") + " ]";
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Width = 1100;
            Height = 680;
            StartPosition = FormStartPosition.CenterScreen;
            LoadSettings();

            ClickResumeFilter clickFilter = new ClickResumeFilter(this);
            Application.AddMessageFilter(clickFilter);
            // On close the application-wide message filter is removed, since otherwise it stays
            // registered with the application, and the hover timers are stopped.
            FormClosed += delegate { try { Application.RemoveMessageFilter(clickFilter); } catch { } if (_loginHover != null) _loginHover.Stop(); if (_webHover != null) _webHover.Stop(); if (_hoverTimer != null) _hoverTimer.Stop(); };
            // KeyPreview lets the form see F1 before the focused control does, so help opens from
            // anywhere in the window.
            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.F1) { OpenHelp(); e.Handled = true; } };

            _icons = MakeIcons();
            BuildMenu();
            BuildToolbar();
            BuildStatusBar();
            BuildTree();
            BuildLists();
            SplitContainer split = _split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                FixedPanel = FixedPanel.Panel1,
                Panel1MinSize = 160
            };
            // set by SplitterMoving (a real grip drag) before SplitterMoved
            bool userDrag = false;
            // SplitterMoving fires only for a real drag of the grip, so userDrag tells a user move
            // from a programmatic one.
            split.SplitterMoving += delegate { userDrag = true; };
            split.SplitterMoved += delegate
            {
                // Moves are ignored while SplitterSet is true and while the split area is smaller
                // than 250 x 200.
                if (SplitterSet || _split.Width < 250 || _split.Height < 200) return; // while applying the layout, or while the form is tiny
                ClampSplitter();
                // The value passed to WriteSplitter is 1 after a drag, 2 for a programmatic move
                // when no SplitterLeft setting exists yet, and 0 otherwise.
                int d = userDrag ? 1 : 0;
                if (d == 0 && RegStr("SplitterLeft", null) == null) d = 2;
                WriteSplitter(d, SplitterShare());
            };
            // When only the older Splitter value is stored, the splitter is marked as set by the
            // user, so that saved width counts as the user's choice.
            if (RegInt("SplitterUser", -1) == -1 && RegInt("Splitter", -1) != -1) // migration from the old panel-size key
                RegSet("SplitterUser", 1);

            // left tree page panel
            Label tabLabel = new Label
            {
                Text = "Controls",
                Dock = DockStyle.Top,
                Height = 20,
                BackColor = SystemColors.ControlDark,
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleLeft
            };
            split.Panel1.Controls.Add(_tree);
            split.Panel1.Controls.Add(tabLabel);

            // scan summary strip + view
            _scanPanel = new Panel { Dock = DockStyle.Fill, Visible = false };
            _scanSummary = new Label
            {
                Dock = DockStyle.Top,
                Height = 74,
                Padding = new Padding(10, 8, 10, 6),
                BackColor = Color.FromArgb(244, 248, 253),
                Font = new Font("Segoe UI", 9F),
                Text = "No blocked attempts from the internet recorded yet."
            };
            // Docked controls are laid out starting from the last one added, so adding the Fill
            // view first and the Top bars after it puts the filter strip at the very top, the
            // summary below it and the view in the rest.
            _scanView.Visible = true;
            _scanPanel.Controls.Add(_scanView);
            _scanSummary.Visible = false;
            _scanPanel.Controls.Add(_scanSummary);

            // the scan list's own "Filter:" strip
            {
                Panel strip = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = Color.FromArgb(244, 248, 253) };
                _scanFilter = new TextBox { Left = 54, Top = 4, Width = 260 };
                _scanFilterCount = new Label { Left = 324, Top = 7, AutoSize = true, ForeColor = Color.DimGray };
                strip.Controls.Add(new Label { Left = 8, Top = 7, AutoSize = true, Text = "Filter:" });
                strip.Controls.Add(_scanFilter); strip.Controls.Add(_scanFilterCount);
                // Each keystroke restarts the 300 ms timer, so the filter runs once, 300 ms after
                // typing pauses; typing a whole address quickly costs a single filter pass.
                Timer scanFilterDelay = new Timer { Interval = 300 };
                scanFilterDelay.Tick += delegate { scanFilterDelay.Stop(); ApplyScanFilter(); };
                _scanFilter.TextChanged += delegate { scanFilterDelay.Stop(); scanFilterDelay.Start(); };
                _scanPanel.Controls.Add(strip);
            }

            // Every 10 seconds refreshes whichever of the scan, VPN and ban pages is visible; the
            // VPN and ban refresh waits while a menu is open or a row is selected, so the list is
            // not refreshed while the user is working with it.
            Timer refreshTimer = new Timer { Interval = 10000 };
            refreshTimer.Tick += delegate { if (_scanPanel.Visible) RefreshScanSummary(); if (_vpnPanel.Visible && !_menuOpen && _vpnView.SelectedItems.Count == 0) RefreshVpn(); if (_banView.Visible && !_menuOpen && _banView.SelectedItems.Count == 0) RefreshBans(); };
            refreshTimer.Start();

            // the Ban view with its Filter strip at the top, matching the Logins page's layout
            _banPanel = new Panel { Dock = DockStyle.Fill, Visible = false };
            {
                Panel strip = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = Color.FromArgb(244, 248, 253) };
                _banFilter = new TextBox { Left = 54, Top = 4, Width = 260 };
                strip.Controls.Add(new Label { Left = 8, Top = 7, AutoSize = true, Text = "Filter:" });
                strip.Controls.Add(_banFilter);
                Timer banFilterDelay = new Timer { Interval = 300 };
                banFilterDelay.Tick += delegate { banFilterDelay.Stop(); RefreshBans(); };
                _banFilter.TextChanged += delegate { banFilterDelay.Stop(); banFilterDelay.Start(); };
                _banView.Dock = DockStyle.Fill;
                _banView.Visible = true;
                _banPanel.Controls.Add(_banView);
                _banPanel.Controls.Add(strip);
            }

            // Logins page: sign-in failures
            _loginPanel = new Panel { Dock = DockStyle.Fill, Visible = false };
            {
                Panel strip = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = Color.FromArgb(244, 248, 253) };
                _loginFilter = new TextBox { Left = 54, Top = 4, Width = 260 };
                strip.Controls.Add(new Label { Left = 8, Top = 7, AutoSize = true, Text = "Filter:" });
                strip.Controls.Add(_loginFilter);
                // Starts hidden; UseMnemonic false makes an & in its text show literally instead
                // of marking an access key.
                _ftpHead = new Label { Dock = DockStyle.Top, Height = 26, Padding = new Padding(6, 4, 6, 0), BackColor = Color.FromArgb(244, 248, 253), Visible = false, UseMnemonic = false };
                Timer loginFilterDelay = new Timer { Interval = 300 };
                loginFilterDelay.Tick += delegate { loginFilterDelay.Stop(); ApplyLoginFilter(); };
                _loginFilter.TextChanged += delegate { loginFilterDelay.Stop(); loginFilterDelay.Start(); };
                _loginView.Dock = DockStyle.Fill;
                _loginView.Visible = true;
                _loginPanel.Controls.Add(_loginView);
                _loginPanel.Controls.Add(_ftpHead);
                _loginPanel.Controls.Add(strip);
            }
            // Refreshes that header every 5 seconds, only while the login page and header are
            // visible and no menu is open.
            Timer ftpHeadTimer = new Timer { Interval = 5000 };
            ftpHeadTimer.Tick += delegate { if (_loginPanel.Visible && _ftpHead.Visible && !_menuOpen) UpdateFtpHead(); };
            ftpHeadTimer.Start();

            BuildIncidentsPage();
            BuildReportsPage();
            foreach (Control v in new Control[] { _logView, _banPanel, _connView, _scanPanel, _loginPanel, _incPanel, _repPanel, _webPanel, _vpnPanel, _portsView, _rulesPanel, _configPanel }) // every view lives on the right pane, switched by Show
                _split.Panel2.Controls.Add(v);
            Controls.Add(_split);
            // Index 0 is docked last, which is how the split gets only the space left over by the
            // other docked bars.
            Controls.SetChildIndex(_split, 0); // split fills the space between toolbar and status bar

            BuildSimpleView();

            // Rule errors are discarded; ban and log errors show message boxes posted with
            // BeginInvoke, so the handlers work when raised off the UI thread.
            _rules.OnError += delegate { };
            // The ban handlers post only once the window handle exists, since BeginInvoke needs
            // one, and swallow any failure.
            _bans.OnError += delegate(string s) { try { if (IsHandleCreated) BeginInvoke((Action)delegate { MessageBox.Show("Banned Internet Addresses:\n" + s); }); } catch { } };
            _bans.Changed += delegate { try { if (IsHandleCreated) BeginInvoke((Action)delegate { RefreshBans(); UpdateStatus(); }); } catch { } }; // Ban tab reflects every change (auto-bans, force-adds, expiry) right away
            _log.OnError += delegate(string s) { BeginInvoke((MethodInvoker)delegate { MessageBox.Show("Firewall Log:\n" + s); }); };
            _log.OnEvent += OnFwEvent;
            // Widths are loaded before WireColumnPersistence attaches the save triggers;
            // LoadColumns also raises _loadingColumns itself while it runs.
            LoadColumns();
            WireColumnPersistence();
            try // restore the selected protocol tab by name (older settings saved its index)
            {
                string tabName = RegStr("TabName", "");
                if (tabName.Length == 0)
                {
                    // Older settings stored the tab as an index into this order; e.g. a saved 2
                    // maps to TCP, while an index outside 0 to 7 leaves the name empty and the
                    // current tab stays selected.
                    string[] protoOrder = new string[] { "ALL", "ANY", "TCP", "UDP", "ICMP", "ARP", "RARP", "MAC Address" };
                    int tab = RegInt("Tab", 0);
                    if (tab >= 0 && tab < protoOrder.Length) tabName = protoOrder[tab];
                }
                if (_protoTabs != null) foreach (TabPage p in _protoTabs.TabPages) if (p.Text == tabName) { _protoTabs.SelectedTab = p; break; }
            }
            catch { }
            // Load handlers run in subscription order, so the geometry is applied before
            // ApplyStartView, which is attached at the end of the constructor.
            Load += delegate { ApplyGeometry(); };
            Shown += delegate { BeginInvoke((Action)StartUp); }; // start collecting only once the UI is on screen

            // Ask-AI menus are wired only after the window has been shown.
            Shown += delegate { WireAskAiMenus(this); };
            // A user close while a tray icon exists and _exiting is not set is cancelled: columns
            // and settings are saved and the window hidden, and the tray hint appears only once,
            // tracked by TrayHintShown in the registry. Any other close detaches notifications,
            // removes the tray icon, stops the firewall log and _mcp if set, flushes bans and
            // saves settings.
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                // X / close button: hide to the tray so protection stays on
                if (e.CloseReason == CloseReason.UserClosing && !_exiting && _tray != null)
                {
                    e.Cancel = true;
                    SaveColumns();
                    SaveSettings();
                    Hide();
                    if (RegInt("TrayHintShown", 0) == 0) { RegSet("TrayHintShown", 1); Notifier.Show("hint", "Quametix is still running", "Quametix keeps running here in the notification area. Double-click the icon to open it; right-click > Exit to close it." + (_clientMode ? " Protection continues in the background either way." : ""), ToolTipIcon.Info, null); }
                }
                else
                {
                    Notifier.Detach();
                    // The tray icon is hidden before disposal and the field cleared, so any later
                    // close takes this branch.
                    if (_tray != null) { _tray.Visible = false; _tray.Dispose(); _tray = null; }
                    _log.Stop();
                    if (_mcp != null) _mcp.Stop();
                    try { _bans.Flush(); } catch { }
                    SaveColumns();
                    SaveSettings();
                }
            };

            BuildTray();
            // Selects the log view during construction; ApplyStartView on Load can then change it.
            Show("Log");
            Load += delegate { ApplyStartView(); };
        }

        // every UI list (cached column widths reapply to all tabs)
        private ListView[] AllLists()
        {
            // Each list's Tag is its key in the saved widths, so a list's entry is found only
            // while its Tag stays the same.
            return new ListView[] { _logView, _banView, _connView, _scanView, _portsView, _rulesView, _loginView, _vpnView, _vpnAllowView };
        }
        // column widths saved per list as name:width|name:width, so added or reordered columns keep their widths
        private void SaveColumns()
        {
            // Writes one line per list, e.g. log=Time:120|Source:140 for a list whose Tag is log;
            // a null Tag writes an empty key.
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (ListView lv in AllLists())
                    sb.AppendLine((lv.Tag ?? "") + "=" + string.Join("|", lv.Columns.Cast<ColumnHeader>().Select(c => c.Text + ":" + c.Width).ToArray()));
                RegSet("ColumnsByName", sb.ToString());
            }
            catch { }
        }

        private void WireColumnPersistence()
        {
            // A width change restarts the 700 ms timer, so a column drag saves once after it ends;
            // _loadingColumns suppresses saving while widths are set by code.
            _colSaveTimer = new Timer { Interval = 700 };
            _colSaveTimer.Tick += delegate { _colSaveTimer.Stop(); if (!_loadingColumns) SaveColumns(); };
            foreach (ListView lv in AllLists())
                lv.ColumnWidthChanged += delegate
                {
                    if (_loadingColumns) return;
                    _colSaveTimer.Stop();
                    _colSaveTimer.Start();
                };
            // ban list: the last column fills whatever width is left (resize, maximize)
            _banView.Resize += delegate
            {
                // The last ban column gets the client width minus the other columns and 4 pixels,
                // but at least 150; e.g. a 900-pixel client with 600 pixels of other columns gives
                // 296. _loadingColumns is raised meanwhile so this sizing is not saved as a user
                // width.
                try
                {
                    _loadingColumns = true;
                    int used = 0;
                    for (int i = 0; i < _banView.Columns.Count - 1; i++) used += _banView.Columns[i].Width;
                    _banView.Columns[_banView.Columns.Count - 1].Width = Math.Max(150, _banView.ClientSize.Width - used - 4);
                }
                catch { }
                finally { _loadingColumns = false; }
            };
        }

        /// <summary>
        /// Prefers the ColumnsByName format; a list with no entry there falls back to the older
        /// Columns format of comma-separated widths by index.
        /// </summary>
        private void LoadColumns()
        {
            try
            {
                // _loadingColumns is set for the whole load and cleared in finally, so the width
                // changes made here are not saved back and saving resumes even after a failure.
                _loadingColumns = true;
                Func<string, Dictionary<string, string>> parseSaved = delegate(string text)
                {
                    // Each line is split at its first =; lines without one, or starting with it,
                    // are dropped, and for a repeated key the first line wins.
                    string[] lines = (text ?? "").Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    return lines.Select(delegate(string l)
                    {
                        int eq = l.IndexOf('=');
                        return eq > 0 ? new string[] { l.Substring(0, eq), l.Substring(eq + 1) } : null;
                    }).Where(x => x != null).GroupBy(x => x[0]).ToDictionary(g => g.Key, g => g.First()[1]);
                };
                Dictionary<string, string> saved = parseSaved(RegStr("ColumnsByName", ""));
                Dictionary<string, string> oldSaved = parseSaved(RegStr("Columns", ""));
                foreach (ListView lv in AllLists())
                {
                    string key = (string)lv.Tag ?? "";
                    string hit; // widths by column name; the older index-based string only applies when the column count still matches
                    if (saved.TryGetValue(key, out hit))
                    {
                        foreach (string part in hit.Split('|'))
                        {
                            // LastIndexOf lets a column name containing : still parse. Widths
                            // under 20, unparsable entries and names not found among the headers
                            // are skipped, so such columns keep their defaults.
                            int c = part.LastIndexOf(':');
                            int w;
                            if (c <= 0 || !int.TryParse(part.Substring(c + 1), out w) || w < 20) continue;
                            ColumnHeader header = lv.Columns.Cast<ColumnHeader>().FirstOrDefault(h => h.Text == part.Substring(0, c));
                            if (header != null) header.Width = w;
                        }
                    }
                    else if (oldSaved.TryGetValue(key, out hit))
                    {
                        string[] parts = hit.Split(',');
                        // An old index-based entry applies only when the column count still
                        // matches; otherwise this list keeps its default widths.
                        if (parts.Length != lv.Columns.Count) continue;
                        for (int i = 0; i < lv.Columns.Count; i++)
                        {
                            int w;
                            if (int.TryParse(parts[i], out w) && w >= 20) lv.Columns[i].Width = w;
                        }
                    }
                }
            }
            catch { }
            finally { _loadingColumns = false; }
        }
    }
}
