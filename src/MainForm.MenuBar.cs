/*
 * Restores and saves the main window's persisted preferences, and builds the tray icon with its
 * menu, the main menu bar, and the log toolbar that shares that bar. LoadSettings reads sort,
 * filter and hide options. When the process is elevated and no machine-wide engine settings exist
 * yet, it also seeds them. ApplyGeometry then places the window and splitter, and FitTree resizes
 * the tree pane only while the user has never dragged the splitter; SaveSettings writes the same
 * keys back through RegSet. BuildToolbar reads MainMenuStrip and appends its buttons to that
 * strip, so BuildMenu must run first.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.Linq;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Each RegInt call passes the field's current value, or a literal, as its second argument,
        /// so the initial field values act as first-run defaults.
        /// </summary>
        private void LoadSettings()
        {
            _ruleSortCol = RegInt("SortCol", _ruleSortCol);
            // Booleans are stored as integers and any nonzero value reads as true; SortAsc
            // defaults to 1, so sorting is ascending unless a 0 was saved.
            _ruleSortAsc = RegInt("SortAsc", 1) != 0;
            _ruleFilter = RegInt("RuleFilter", _ruleFilter);
            _hideLoopback = RegInt("HideLoopback", _hideLoopback ? 1 : 0) != 0;
            _hideLan = RegInt("HideLan", _hideLan ? 1 : 0) != 0;
            _defaultBanExpiry = BanExpiryOf(RegInt("DefaultBanExpiry", _defaultBanExpiry));   // the Ban tab's default length, as last chosen

            // First run with the service: if nobody has chosen settings for this machine yet,
            // adopt this user's so a first login does not leave the service on its hidden defaults.
            if (!EngineSettings.Exists && _elevated)
            {
                EngineSettings.ScanPorts = RegInt("ScanPorts", EngineSettings.DefaultScanMinPorts);
                EngineSettings.ScanGapSec = RegInt("ScanGapSec", DefaultScanGapSec);
                // Unlike the two numbers above, auto-banning of scans is switched on outright
                // rather than read from this user's keys.
                EngineSettings.AutoBanScans = true;
            }
        }
        /// <summary>
        /// WinW and WinH default to 0 so a first run fails the size test, and WinX and WinY default
        /// to int.MinValue, which marks a position that was never stored.
        /// </summary>
        private void ApplyGeometry()
        {
            // Setting SplitterDistance out of range throws, so any failure falls back to 230, and
            // a failure of that fallback is swallowed too.
            try
            {
                int w = RegInt("WinW", 0), h = RegInt("WinH", 0);
                int x = RegInt("WinX", int.MinValue), y = RegInt("WinY", int.MinValue);
                if (w >= 640 && h >= 400)  // ignore garbage first-run values
                {
                    StartPosition = FormStartPosition.Manual;
                    // The sentinel is replaced by 0 only for the screen lookup, so FromPoint
                    // always gets a real point; the test below still sees the sentinel.
                    int cx = x == int.MinValue ? 0 : x, cy = y == int.MinValue ? 0 : y;
                    Rectangle work = Screen.FromPoint(new Point(cx, cy)).WorkingArea;
                    // An 800x600 window saved at a position no screen overlaps is centred: on a
                    // 1920x1040 working area at 0,0 that gives x = (1920-800)/2 = 560 and y =
                    // (1040-600)/2 = 220.
                    if (x == int.MinValue || y == int.MinValue || !SomeScreenContains(x, y, w, h))
                    { x = work.X + (work.Width - w) / 2; y = work.Y + (work.Height - h) / 2; }
                    Bounds = new Rectangle(x, y, w, h);
                }
                // Maximizing after Bounds is set leaves the stored normal rectangle as the size
                // the window returns to when restored.
                if (RegInt("WinMax", 0) != 0) WindowState = FormWindowState.Maximized;
                int sp = RegInt("Splitter", 230);
                // A stored splitter is accepted only if it is at least Panel1MinSize and more than
                // 60 px short of the wider of the client area and the screen's working area;
                // otherwise 230 is used.
                if (sp >= _split.Panel1MinSize && sp < Math.Max(ClientSize.Width, Screen.FromControl(this).WorkingArea.Width) - 60)
                    _split.SplitterDistance = sp;
                else _split.SplitterDistance = 230;
            }
            catch { try { _split.SplitterDistance = 230; } catch { } }
        }
        // Size the tree pane to fit its captions, with a little breathing room.
        private void FitTree()
        {
            // A splitter the user has dragged is kept as it is.
            if (RegInt("SplitterUser", 0) != 0) return;
            // Any exception leaves the splitter where it is.
            try
            {
                int right = 0;
                // The delegate is declared as null first so that the lambda can call itself
                // recursively.
                Action<TreeNodeCollection> walk = null;
                walk = nodes =>
                {
                    // Only expanded nodes are descended into. Nodes with zero width are skipped
                    // because they report no usable bounds.
                    foreach (TreeNode n in nodes)
                    {
                        if (n.Bounds.Width > 0) right = Math.Max(right, n.Bounds.Right);
                        if (n.IsExpanded) walk(n.Nodes);
                    }
                };
                walk(_tree.Nodes);
                // With no measurable node, the current width is kept.
                if (right == 0) return;
                // Adds room for a vertical scrollbar plus 8 px; for example, a rightmost caption
                // edge of 180 with a 17 px scrollbar gives 205.
                int target = right + SystemInformation.VerticalScrollBarWidth + 8;
                // Clamp to the window so a long caption can never leave a pane off-screen.
                target = Math.Max(_split.Panel1MinSize, Math.Min(target, Math.Max(_split.Panel1MinSize, ClientSize.Width * 2 / 5)));
                // Differences of 2 px or less are ignored so the splitter is not reset for trivial
                // changes.
                if (Math.Abs(_split.SplitterDistance - target) > 2) _split.SplitterDistance = target;
            }
            catch { }
        }
        /// <summary>
        /// If anything fails while building, _tray is left null, so the window runs without a tray
        /// icon.
        /// </summary>
        private void BuildTray()
        {
            try
            {
                // Branded and live, with a status line that can be glanced at and a menu that lets each
                // panel be opened directly.
                _tray = new NotifyIcon { Icon = Brand.TrayIcon(Icon), Text = "Quametix - Windows AI Security Manager", Visible = true };
                ContextMenuStrip tm = new ContextMenuStrip();
                // hit adds an entry that brings the window up and switches the tree to the given
                // page key.
                Action<string, string> hit = (caption, page) => tm.Items.Add(caption, null, (s, e) => ShowFromTray(page));
                ToolStripMenuItem open = (ToolStripMenuItem)tm.Items.Add("Open Quametix", null, (s, e) => ShowFromTray(null));
                open.Font = new Font(open.Font, FontStyle.Bold);
                hit("View Log", "log");
                hit("Ban List", "bans");
                hit("Port Scans", "scans");
                hit("Failed Logins", "logins");
                tm.Items.Add(new ToolStripSeparator());
                // Shows the main window first, then opens the Under Attack dialog.
                ToolStripMenuItem underAttack = (ToolStripMenuItem)tm.Items.Add("Under Attack mode...", null, (s, e) => { ShowFromTray(null); ShowUnderAttack(); });
                underAttack.ForeColor = Color.FromArgb(180, 0, 0);
                tm.Items.Add(new ToolStripSeparator());
                // A disabled, blank item that is refilled by RefreshTray every time the menu is
                // about to open.
                ToolStripMenuItem status = new ToolStripMenuItem("") { Enabled = false };
                tm.Items.Add(status);
                tm.Items.Add(new ToolStripSeparator());
                tm.Items.Add("Exit Quametix", null, (s, e) => ExitForReal());
                tm.Opening += (s, e) => RefreshTray(status);
                _tray.ContextMenuStrip = tm;
                _tray.DoubleClick += (s, e) => ShowFromTray(null);
                // Only the left button opens the window, so a right-click is left to show the
                // context menu.
                _tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowFromTray(null); };
                // Runs after the icon and menu are attached to _tray.
                NotifyInit();
            }
            catch { _tray = null; }
        }
        /// <summary>
        /// Restores a minimized window before activating it; a null page leaves the current tree
        /// selection unchanged.
        /// </summary>
        internal void ShowFromTray(string page)
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate(); BringToFront();
            if (page != null) SelectTree(page);
        }
        private void ExitForReal()
        {
            // Counts as running under the service when in client mode or when ServiceStatus
            // reports any value; only otherwise is the user warned.
            bool svc = _clientMode || EngineIpc.ServiceStatus().HasValue;
            // Any answer other than Yes cancels the exit.
            if (!svc && System.Windows.Forms.MessageBox.Show(this, "The Quametix Protection service is not installed, so closing Quametix stops port-scan detection, failed-login protection and the expiry of bans until it is started again.\n\nExit anyway?",
                "Exit Quametix", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // The File menu's "Minimize to tray" calls Close without setting _exiting, so this
            // flag is what tells a real exit apart from hiding.
            _exiting = true; Close();
        }

        /// <summary>
        /// Any overlap with any screen's working area counts, so a window that is only partly on
        /// screen keeps its saved position.
        /// </summary>
        private static bool SomeScreenContains(int x, int y, int w, int h)
        {
            foreach (Screen s in Screen.AllScreens)
                if (s.WorkingArea.IntersectsWith(new Rectangle(x, y, w, h))) return true;
            return false;
        }

        private void SaveSettings()
        {
            // An exception stops the remaining writes without any message.
            try
            {
                bool max = WindowState == FormWindowState.Maximized;
                RegSet("WinMax", max ? 1 : 0);
                // While the window is maximized or minimized, RestoreBounds supplies the
                // normal-state rectangle, so the next start can restore that size before
                // maximizing.
                Rectangle rb = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                RegSet("WinX", rb.X); RegSet("WinY", rb.Y); RegSet("WinW", rb.Width); RegSet("WinH", rb.Height);
                // The splitter is stored only after the user has dragged it; otherwise FitTree
                // recomputes it on the next start.
                if (RegInt("SplitterUser", 0) != 0) RegSet("Splitter", _split.SplitterDistance);
                // Falls back to "ALL" when there are no protocol tabs or none is selected.
                RegSet("TabName", _protoTabs != null && _protoTabs.SelectedTab != null ? _protoTabs.SelectedTab.Text : "ALL");
                RegSet("SortCol", _ruleSortCol);
                RegSet("SortAsc", _ruleSortAsc ? 1 : 0);
                RegSet("RuleFilter", _ruleFilter);
                RegSet("HideLoopback", _hideLoopback ? 1 : 0);
            }
            catch { }
        }
        /// <summary>
        /// Icons are drawn at run time at 32-bit depth so their anti-aliased edges keep
        /// transparency; the list index encodes action and enabled state as noted on each line.
        /// </summary>
        private static ImageList MakeIcons()
        {
            ImageList il = new ImageList { ImageSize = new Size(16, 16), ColorDepth = ColorDepth.Depth32Bit };
            il.Images.Add(Check(Color.FromArgb(0, 150, 0)));      // 0 allow on
            il.Images.Add(Cross(FwColor.Deny));       // 1 block on
            il.Images.Add(Check(Color.FromArgb(170, 205, 170)));   // 2 allow off
            il.Images.Add(Cross(Color.FromArgb(220, 180, 180)));   // 3 block off
            return il;
        }
        /// <summary>
        /// Draws a 14 px disc inset 1 px in the given colour, with a white two-segment tick over
        /// it.
        /// </summary>
        private static Bitmap Check(Color c)
        {
            Bitmap b = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.FillEllipse(new SolidBrush(c), 1, 1, 14, 14);
                using (Pen p = new Pen(Color.White, 2f))
                    g.DrawLines(p, new Point[] { new Point(4, 8), new Point(7, 11), new Point(12, 4) });
            }
            return b;
        }
        /// <summary>
        /// Draws the same 14 px disc as Check, with a white X from (5,5) to (11,11) and from (11,5)
        /// to (5,11).
        /// </summary>
        private static Bitmap Cross(Color c)
        {
            Bitmap b = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.FillEllipse(new SolidBrush(c), 1, 1, 14, 14);
                using (Pen p = new Pen(Color.White, 2f))
                { g.DrawLine(p, 5, 5, 11, 11); g.DrawLine(p, 11, 5, 5, 11); }
            }
            return b;
        }

        /// <summary>
        /// Menus are created in one order but added to the strip in the order of the AddRange
        /// below, where Security comes second.
        /// </summary>
        private void BuildMenu()
        {
            MenuStrip ms = new MenuStrip { Dock = DockStyle.Top };
            ToolStripMenuItem file = new ToolStripMenuItem("File");
            file.DropDownItems.Add("Export rules...", null, (s, e) => ExportRules());
            file.DropDownItems.Add("Import rules...", null, (s, e) => ImportRules());
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add("Protection service...", null, (s, e) => ShowServiceDialog());
            file.DropDownItems.Add(new ToolStripSeparator());
            // Closes the window without setting _exiting, unlike the Exit item below it.
            file.DropDownItems.Add("Minimize to tray", null, (s, e) => Close());
            file.DropDownItems.Add("Exit Quametix", null, (s, e) => ExitForReal());

            ToolStripMenuItem rules = new ToolStripMenuItem("Rules");
            rules.DropDownItems.Add(new ToolStripMenuItem("Refresh (re-read all rules)", null, (s, e) =>
            {
                // The rule store is re-read on a background thread marked IsBackground, so it
                // cannot keep the process alive at exit; the list is then reloaded on the UI
                // thread.
                new Thread(() => _rules.Refresh()) { IsBackground = true }.Start();
                ReloadRulesSync();
            }) { ShortcutKeys = Keys.F5 });
            rules.DropDownItems.Add("New rule...", null, (s, e) => NewBlankRule());
            rules.DropDownItems.Add("IP address groups...", null, (s, e) => ShowGroupsDialog());
            rules.DropDownItems.Add("Clean up duplicate rules...", null, (s, e) => CleanupDuplicates());
            rules.DropDownItems.Add("Clean up old app-version rules...", null, (s, e) => CleanupOldVersions());
            rules.DropDownItems.Add(new ToolStripSeparator());
            // Filter values are 0 for all rules, 1 for only this program's rules, and 2 to hide
            // them; the same number is persisted as RuleFilter.
            ToolStripMenuItem showAll = new ToolStripMenuItem("Show: all rules") { Checked = _ruleFilter == 0 };
            ToolStripMenuItem showWfv = new ToolStripMenuItem("Show: only Quametix rules") { Checked = _ruleFilter == 1 };
            ToolStripMenuItem showNoWfv = new ToolStripMenuItem("Show: hide Quametix rules") { Checked = _ruleFilter == 2 };
            // pick clears all three checks and then sets the chosen one, so the items behave as a
            // radio group, before refilling the rule list and the status bar.
            Action<int, ToolStripMenuItem> pick = (f, chosen) => { _ruleFilter = f; showAll.Checked = showWfv.Checked = showNoWfv.Checked = false; chosen.Checked = true; FillRules(); UpdateStatus(); };
            showAll.Click += (s, e) => pick(0, showAll);
            showWfv.Click += (s, e) => pick(1, showWfv);
            showNoWfv.Click += (s, e) => pick(2, showNoWfv);
            rules.DropDownItems.Add(showAll); rules.DropDownItems.Add(showWfv); rules.DropDownItems.Add(showNoWfv);
            rules.DropDownItems.Add(new ToolStripSeparator());
            ToolStripMenuItem ifCheck = new ToolStripMenuItem("When viewing an adapter: only interface-scoped rules") { Checked = _ifaceSpecificOnly, CheckOnClick = true, ToolTipText = "Hide rules that apply to ALL interfaces (InterfaceTypes=Any) and show only rules explicitly scoped to the selected adapter's interface type." };
            // CheckOnClick has already toggled the box when this runs, so the field simply copies
            // its state.
            ifCheck.CheckedChanged += (s, e) => { _ifaceSpecificOnly = ifCheck.Checked; FillRules(); };
            rules.DropDownItems.Add(ifCheck);
            ToolStripMenuItem bans = new ToolStripMenuItem("Ban List");
            bans.DropDownItems.Add("Show", null, (s, e) => { SelectTree("bans"); });
            bans.DropDownItems.Add("Add IP...", null, (s, e) => AddBanPrompt());
            bans.DropDownItems.Add("Edit whitelist (never ban)...", null, (s, e) => ShowScanExceptions());
            bans.DropDownItems.Add("Failed-login protection...", null, (s, e) => ShowLoginSettings());
            bans.DropDownItems.Add(new ToolStripSeparator());
            ToolStripMenuItem autoBan = new ToolStripMenuItem("Auto-ban port scans  (10+ ports in 60 s = 1-week ban)") { ToolTipText = "When on, an IP that probes 10 or more different blocked ports within 60 seconds is banned for a week.\nWhen off, scans are still listed under Port Scans but nobody is banned." };
            // When NeedAdmin returns true, nothing changes; otherwise the in-memory flag is
            // flipped and only the status bar is refreshed.
            autoBan.Click += (s, e) => { if (NeedAdmin()) return; _autoBanScans = !_autoBanScans; UpdateStatus(); };
            // The check mark is resynced from _autoBanScans every time the menu opens rather than
            // tracking clicks.
            bans.DropDownOpening += (s, e) => autoBan.Checked = _autoBanScans;
            bans.DropDownItems.Add(autoBan);

            ToolStripMenuItem view = new ToolStripMenuItem("View");
            view.DropDownItems.Add("Log", null, (s, e) => SelectTree("log"));
            view.DropDownItems.Add("Connections", null, (s, e) => SelectTree("conns"));
            view.DropDownItems.Add("Port Scans", null, (s, e) => SelectTree("scans"));
            view.DropDownItems.Add("Failed Logins", null, (s, e) => SelectTree("logins"));
            // The VPN Users entry exists only if _isVpnServer is already true when the menu is
            // built.
            if (_isVpnServer) view.DropDownItems.Add("VPN Users", null, (s, e) => SelectTree("vpn"));
            AddViewMenu(view);

            ToolStripMenuItem ob = _obMenu = new ToolStripMenuItem("Outbound");
            foreach (string prof in new[] { "Domain", "Private", "Public" })
            {
                // OutboundGuard takes the lower-case profile name, while the caption uses the
                // capitalised one.
                string p = prof.ToLowerInvariant();
                ToolStripMenuItem mi = new ToolStripMenuItem("Block outbound on " + prof + " (ask per program)")
                { CheckOnClick = true, Checked = OutboundGuard.IsProfileBlockingOutbound(p) };
                mi.CheckedChanged += (s, e) =>
                {
                    // CheckOnClick has already flipped the box, so when admin rights are refused,
                    // the box is set back to the profile's actual state.
                    if (NeedAdmin()) { mi.Checked = OutboundGuard.IsProfileBlockingOutbound(p); return; }
                    OutboundGuard.SetProfileBlockOutbound(p, mi.Checked);
                    _guard.UpdateLanRules();                      // re-apply now, instead of "next check"
                    // _guardOn is true if any of the three profiles blocks outbound traffic.
                    _guardOn = OutboundGuard.IsProfileBlockingOutbound("domain")
                            || OutboundGuard.IsProfileBlockingOutbound("private")
                            || OutboundGuard.IsProfileBlockingOutbound("public");
                    UpdateStatus();
                };
                ob.DropDownItems.Add(mi);
            }
            ob.DropDownItems.Add(new ToolStripSeparator());
            ob.DropDownItems.Add("Allowed programs...", null, (s, e) => ManageOutbound());
            // Initial value of _guardOn, computed the same way as in the change handler.
            _guardOn = OutboundGuard.IsProfileBlockingOutbound("domain") || OutboundGuard.IsProfileBlockingOutbound("private") || OutboundGuard.IsProfileBlockingOutbound("public");

            ToolStripMenuItem sec = new ToolStripMenuItem("Security");
            ToolStripMenuItem rs = (ToolStripMenuItem)sec.DropDownItems.Add("Run security scan...", null, (s, e) => RunSecurityScan());
            rs.Font = new Font(rs.Font, FontStyle.Bold);
            sec.DropDownItems.Add(new ToolStripSeparator());
            sec.DropDownItems.Add("Port-scan detection...", null, (s, e) => ShowScanSettings());
            sec.DropDownItems.Add("Failed-login protection...", null, (s, e) => ShowLoginSettings());
            sec.DropDownItems.Add("Web && flood protection...", null, (s, e) => ShowWebSettings());
            sec.DropDownItems.Add("Whitelist (never ban)...", null, (s, e) => ShowScanExceptions());
            sec.DropDownItems.Add("Alerts (e-mail / script)...", null, (s, e) => ShowAlertSettings());
            sec.DropDownItems.Add("Notifications...", null, (s, e) => ShowNotifySettings());
            sec.DropDownItems.Add(new ToolStripSeparator());
            sec.DropDownItems.Add("System self-test...", null, (s, e) => SelfTest.ShowWindow(this));
            sec.DropDownItems.Add(new ToolStripSeparator());
            ToolStripMenuItem watchFw = new ToolStripMenuItem("Watch for firewall changes made outside Quametix") { CheckOnClick = true, Checked = TamperGuard.On };
            // In client mode the settings are written directly; otherwise they are written through
            // NeedElevation. Turning watching on or off sets automatic restore to the same value.
            watchFw.Click += (s, e) => { if (_clientMode) { TamperGuard.On = watchFw.Checked; TamperGuard.AutoRestore = watchFw.Checked; return; } NeedElevation(() => { TamperGuard.On = watchFw.Checked; TamperGuard.AutoRestore = watchFw.Checked; }); };
            ToolStripMenuItem undoFw = new ToolStripMenuItem("Switch the firewall back on / block inbound again automatically") { CheckOnClick = true, Checked = TamperGuard.AutoRestore };
            // Changes only automatic restore, through the same client-mode or elevation path as
            // the item above.
            undoFw.Click += (s, e) => { if (_clientMode) TamperGuard.AutoRestore = undoFw.Checked; else NeedElevation(() => { TamperGuard.AutoRestore = undoFw.Checked; }); };
            sec.DropDownItems.Add("Firewall changes...", null, (s, e) => ShowFwChangesPage());
            sec.DropDownItems.Add(watchFw);
            sec.DropDownItems.Add(undoFw);
            sec.DropDownItems.Add(new ToolStripSeparator());
            // Always offered: under attack it is the switch you want, and when it is not the user
            // should not have to go hunting for a "start protecting now" before they can press it.
            ToolStripMenuItem ua = new ToolStripMenuItem("Under Attack mode...", null, (s, e) => ShowUnderAttack()) { ForeColor = Color.FromArgb(180, 0, 0) };
            ToolStripMenuItem auto = new ToolStripMenuItem("Start Under Attack mode automatically on a password attack (Pro)") { CheckOnClick = true, Checked = UnderAttack.AutoOn };
            auto.Click += (s, e) => { if (_clientMode) { UnderAttack.AutoOn = auto.Checked; return; } NeedElevation(() => { UnderAttack.AutoOn = auto.Checked; }); };
            // Resynced each time the Security menu opens, so the check mark matches
            // UnderAttack.AutoOn.
            sec.DropDownOpening += (s, e) => auto.Checked = UnderAttack.AutoOn;
            sec.DropDownItems.Add(ua); sec.DropDownItems.Add(auto);
            sec.DropDownItems.Add(new ToolStripSeparator());
            sec.DropDownItems.Add("Incident log (DORA)...", null, (s, e) => SelectTree("incidents"));
            sec.DropDownItems.Add("New incident...", null, (s, e) => NewIncident());
            sec.DropDownItems.Add("Reports...", null, (s, e) => SelectTree("reports"));
            sec.DropDownItems.Add(new ToolStripSeparator());
            sec.DropDownItems.Add("Ask AI...", null, (s, e) => AskAi("", "Questions about this computer's firewall, traffic and security.", null));
            ToolStripMenuItem help = new ToolStripMenuItem("Help");
            help.DropDownItems.Add("Help contents (F1)", null, (s, e) => OpenHelp());
            help.DropDownItems.Add("Quick reference (text)...", null, (s, e) => ShowHelp());
            help.DropDownItems.Add("AI access (MCP server)...", null, (s, e) => ShowMcpDialog());
            help.DropDownItems.Add("AI relay service...", null, (s, e) => ShowAiRelayDialog());
            help.DropDownItems.Add("License...", null, (s, e) => ShowLicenseDialog());
            help.DropDownItems.Add(new ToolStripSeparator());
            // The two feedback entries differ only in the flag passed to FeedbackForm: false here,
            // true for the feature request.
            help.DropDownItems.Add("Report a bug...", null, (s, e) => { using (FeedbackForm fb = new FeedbackForm(this, false)) fb.ShowDialog(this); });
            help.DropDownItems.Add("Request a feature...", null, (s, e) => { using (FeedbackForm fb = new FeedbackForm(this, true)) fb.ShowDialog(this); });
            help.DropDownItems.Add("Problem reports...", null, (s, e) => ProblemReport.ShowSettings(this));
            help.DropDownItems.Add("Subscribe to the newsletter...", null, (s, e) => ShowNewsletter());
            help.DropDownItems.Add(new ToolStripSeparator());
            help.DropDownItems.Add("About Quametix", null, (s, e) => ShowAbout());

            // ScanMenu fills in and returns the item it is given.
            ToolStripMenuItem portScans = ScanMenu(new ToolStripMenuItem("Port Scans"));

            ms.Items.AddRange(new ToolStripItem[] { file, sec, rules, bans, portScans, ob, view, help });
            // Registering the strip as MainMenuStrip is what lets BuildToolbar find it and append
            // to it.
            MainMenuStrip = ms;
            Controls.Add(ms);
        }

        private void BuildToolbar()
        {
            // If BuildMenu has not run, this is null and the first use of ms below throws.
            MenuStrip ms = MainMenuStrip;
            _btnPause = new ToolStripButton("Pause") { ToolTipText = "Freeze the log view so you can read it.\nEverything keeps being recorded - port-scan detection and outbound prompts keep running.\nResume catches up." };
            _btnPause.Click += (s, e) => TogglePause();
            ToolStripButton clr = new ToolStripButton("Clear") { ToolTipText = "Empty the log view (display only - nothing is deleted from Windows)" };
            // Clears the visible list and the history under the same lock that guards _logHistory,
            // then resets the counter and status; nothing outside the view is deleted.
            clr.Click += (s, e) => { _logView.Items.Clear(); lock (_logHistory) _logHistory.Clear(); _count = 0; UpdateStatus(); };
            // Allowed and blocked packets are shown by default, while dropped packets are hidden
            // unless turned on.
            _showAllowed = RegInt("ShowAllowed", 1) != 0;
            _showBlocked = RegInt("ShowBlocked", 1) != 0;
            _showDropped = RegInt("ShowDropped", 0) != 0;
            ToolStripButton fAllow = new ToolStripButton("Allowed") { CheckOnClick = true, Checked = _showAllowed, ForeColor = Color.FromArgb(0, 110, 0), ToolTipText = "Show allowed packets in the log" };
            ToolStripButton fBlock = new ToolStripButton("Blocked") { CheckOnClick = true, Checked = _showBlocked, ForeColor = Color.FromArgb(170, 0, 0), ToolTipText = "Show packets blocked by a rule in the log" };
            ToolStripButton fDrop = new ToolStripButton("Dropped") { CheckOnClick = true, Checked = _showDropped, ForeColor = Color.FromArgb(120, 70, 0), ToolTipText = "Low-level packet drops (noisy, mostly system defaults)" };
            // One switch per kind, persisted.
            fAllow.CheckedChanged += (s, e) => { _showAllowed = fAllow.Checked; RegSet("ShowAllowed", _showAllowed ? 1 : 0); RefilterLog(); };
            fBlock.CheckedChanged += (s, e) => { _showBlocked = fBlock.Checked; RegSet("ShowBlocked", _showBlocked ? 1 : 0); RefilterLog(); };
            fDrop.CheckedChanged += (s, e) => { _showDropped = fDrop.Checked; RegSet("ShowDropped", _showDropped ? 1 : 0); RefilterLog(); };
            _btnAttack = new ToolStripButton("Under Attack") { ForeColor = Color.FromArgb(180, 0, 0), Font = new Font(ms.Font, FontStyle.Bold), ToolTipText = "Under Attack mode: close the admin doors (RDP, SSH, SQL ...) to the internet, ban at the first failed login,\nblock PowerShell / download tools to the internet - for a limited time, then everything is put back." };
            _btnAttack.Click += (s, e) => ShowUnderAttack();
            ToolStripSeparator t1 = new ToolStripSeparator { Margin = new Padding(6, 0, 6, 0) };
            ToolStripSeparator t2 = new ToolStripSeparator { Margin = new Padding(6, 0, 6, 0) };
            ToolStripLabel fLabel = new ToolStripLabel("Show:");
            // Groups the log-only items apart from the view button and the Under Attack button.
            _logTools = new ToolStripItem[] { t1, _btnPause, clr, t2, fLabel, fAllow, fBlock, fDrop };
            // The leading separator's 28 px left margin sets the toolbar apart from the menus on
            // the same strip; Under Attack is added last, after its own separator.
            ms.Items.AddRange(new ToolStripItem[] { new ToolStripSeparator { Margin = new Padding(28, 0, 6, 0) }, ViewButton(), t1, _btnPause, clr, t2, fLabel, fAllow, fBlock, fDrop, new ToolStripSeparator { Margin = new Padding(6, 0, 6, 0) }, _btnAttack });
        }
    }
}
