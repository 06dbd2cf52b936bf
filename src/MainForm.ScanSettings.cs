/*
 * Part of the main window: modal dialogs for the outbound allow list, the protection service,
 * port-scan detection settings and the never-ban whitelist, plus the periodic refresh tick, column
 * sizing and the VPN users view. Each dialog is built in code, shown with ShowDialog and disposed
 * in a finally block, so closing it by any path frees it. The settings and whitelist dialogs keep
 * their edits in local controls and write them to shared state only after OK, and the scan
 * settings also require elevation. VPN sessions are fetched on a background thread, either locally
 * or over IPC in client mode, and handed back to the UI thread through BeginInvoke.
 */
using System;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        private void ManageOutbound()
        {
            // The outbound dialog is resizable, unlike the fixed-border dialogs further down, so
            // the docked list grows with it.
            var dlg = new Form { Text = "Outbound - allowed programs", Width = 860, Height = 440, StartPosition = FormStartPosition.CenterParent };
            try
            {
                var lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
                // EnableCopy is applied before the columns and rows are added.
                EnableCopy(lv);
                lv.Columns.Add("Decision", 120); lv.Columns.Add("Where to", 250); lv.Columns.Add("Program", 420);
                var top = new Panel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(10, 7, 10, 0) };
                var flt = new TextBox { Left = 56, Top = 7, Width = 300 };
                var cnt = new Label { Left = 366, Top = 10, AutoSize = true, ForeColor = Color.Gray };
                top.Controls.Add(new Label { Left = 10, Top = 10, AutoSize = true, Text = "Filter:" });
                top.Controls.Add(flt);
                top.Controls.Add(cnt);
                // Declared as null first so fill can call it, because sync is assigned further
                // down, after the Ask button it updates exists.
                Action sync = null;
                Action fill = delegate
                {
                    // The old rows are cleared before the entries are read.
                    lv.BeginUpdate(); lv.Items.Clear();
                    List<string[]> rows;
                    // The entries are read while painting is suspended; the finally block calls
                    // EndUpdate even if reading the guard's entries throws, so the list is never
                    // left frozen.
                    try { rows = _guard.Entries; }
                    finally { lv.EndUpdate(); }
                    string f = flt.Text.Trim().ToLower();
                    // Case-insensitive substring match on the Program (index 2) and Where to
                    // (index 1) columns; for example, typing "Chrome" keeps a row whose program
                    // path contains "chrome.exe".
                    if (f.Length > 0) rows = rows.Where(r => r[2].ToLower().Contains(f) || r[1].ToLower().Contains(f)).ToList();
                    lv.BeginUpdate();
                    try
                    {
                        // Each row's Tag is a key string built from the program path (column 2)
                        // and the destination (column 1) behind a fixed prefix.
                        foreach (var r in rows) lv.Items.Add(new ListViewItem(r) { Tag = "!Quametix-WFP-LOCAL-" + r[2] + "<" + r[1] });
                    }
                    finally { lv.EndUpdate(); }
                    // For example, 3 rows with 2 selected show "3 targets  ·  2 selected", and a
                    // single row shows "1 target".
                    cnt.Text = rows.Count + (rows.Count == 1 ? " target" : " targets")
                             + (lv.SelectedItems.Count > 0 ? "  ·  " + lv.SelectedItems.Count + " selected" : "");
                    if (sync != null) sync();
                };
                // Typing in the filter rebuilds the list at once, so each keystroke re-reads the
                // entries.
                flt.TextChanged += delegate { fill(); };
                // The list is filled again when the dialog appears, on top of the fill done while
                // it is built.
                dlg.Shown += delegate { fill(); };
                var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(10, 6, 0, 0) };
                var remove = new Button { Text = "Remove (ask again)", Width = 190 };
                remove.Click += delegate
                {
                    var sel = lv.SelectedItems; if (sel.Count == 0) return;
                    // Each selected row becomes a pair of program path and a mode flag, "byname"
                    // when its decision starts with "Allow (all" and empty otherwise; the list is
                    // rebuilt only when RemoveOutboundDecisions returns true.
                    if (!RemoveOutboundDecisions(dlg, sel.Cast<ListViewItem>().Select(it => new[] { it.SubItems[2].Text, it.SubItems[0].Text.StartsWith("Allow (all") ? "byname" : "" }).ToList())) return; fill();
                };
                var change = new Button { Text = "Change...", Width = 100 };
                // Falls back to the focused row when nothing is selected; the result can be null
                // when the list is empty.
                Func<ListViewItem> target = delegate { return lv.SelectedItems.Count >= 1 ? lv.SelectedItems[0] : lv.FocusedItem; };
                Action doChange = delegate
                {
                    var it = target();
                    // Rows whose decision starts with "Allow (all" have no single remote address
                    // to change, so they are refused the same way as an empty selection.
                    if (it == null || it.SubItems[0].Text.StartsWith("Allow (all")) { MessageBox.Show(dlg, "Select a row for a program first.", "Change remote address",
                        MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    // ChangeOutbound receives only the program path, and the list is rebuilt only
                    // when it reports a change.
                    if (ChangeOutbound(dlg, it.SubItems[2].Text)) fill();
                };
                change.Click += delegate { doChange(); };
                lv.DoubleClick += delegate { doChange(); };
                var ask = new Button { Text = "Ask AI about all...", Width = 170 };
                AiChatForm chat = null;
                // The Ask button is enabled only while the list has rows, so after each fill it
                // follows the current filter.
                sync = delegate
                {
                    ask.Enabled = lv.Items.Count > 0;
                };
                // A selection change only rewrites the count text, in the same format as fill,
                // without rebuilding the rows.
                lv.SelectedIndexChanged += delegate { cnt.Text = lv.Items.Count + (lv.Items.Count == 1 ? " target" : " targets")
                    + (lv.SelectedItems.Count > 0 ? "  ·  " + lv.SelectedItems.Count + " selected" : ""); };
                // The first fill runs only after sync is assigned, so the Ask button state is
                // right from the start.
                fill();
                ask.Click += delegate
                {
                    // One chat window is kept per dialog and reused until it is disposed; it gets
                    // a snapshot of the rows visible at that moment, plus whether a filter
                    // narrowed them.
                    if (chat == null || chat.IsDisposed)
                    {
                        var all = lv.Items.Cast<ListViewItem>().Select(it => new[] { it.SubItems[0].Text, it.SubItems[1].Text, it.SubItems[2].Text }).ToList();
                        chat = AskOutboundAi(dlg, all, flt.Text.Trim().Length > 0);
                    }
                    // AskOutboundAi can return null, and in that case nothing is shown.
                    if (chat == null) return;
                    chat.Show(); chat.BringToFront(); chat.Focus();
                };
                // The chat window is closed along with the dialog, so it does not outlive the list
                // it was built from.
                dlg.FormClosing += delegate { if (chat != null) chat.Close(); };
                var close = new Button { Text = "Close", Width = 90, DialogResult = DialogResult.OK };
                bottom.Controls.Add(change); bottom.Controls.Add(remove); bottom.Controls.Add(ask); bottom.Controls.Add(close);
                // The Fill list is added first, so the top and bottom panels claim their edges
                // during docking and the list gets the space that is left.
                dlg.Controls.Add(lv); dlg.Controls.Add(top); dlg.Controls.Add(bottom);
                // Enter closes the dialog through the Close button.
                dlg.AcceptButton = close;
                dlg.ShowDialog(this);
            }
            finally { dlg.Dispose(); }
        }
        // ---------------------------------------------------------------
        private void Busy(bool on) { Interlocked.Add(ref _busy, on ? 1 : -1); }

        /// <summary>
        /// Timer tick handler. The spinner, the outbound prompt and the scan batch run on every
        /// tick, and the heavier work is spread over larger intervals.
        /// </summary>
        private void LiveRefresh(object s, EventArgs e)
        {
            // The spinner shows only while the busy counter is above zero; "& 3" cycles the index
            // 0..3, so for example _spin 6 shows frame 2.
            _stBusy.Text = _busy > 0 ? Spinner[_spin++ & 3] : "";       // indeterminate progress display
            ShowNextOutboundPrompt();
            ScanBatchUpdate();
            // This uses _liveTick before it is advanced below. While a menu is open the counter
            // does not move, so if it rests on a multiple of 5 this check passes on every tick.
            if (_liveTick % 5 == 0) UpdateAttackState();
            // Expired temporary allows are checked at most once every 30 s, and only when
            // elevated.
            if ((DateTime.UtcNow - _expireCheck).TotalSeconds >= 30 && _elevated)  // temporary allows running out
            {
                _expireCheck = DateTime.UtcNow;
                // When several allows expire at once, each one overwrites the status text, so only
                // the last is left showing; exceptions from the expiry pass are swallowed so the
                // timer keeps running.
                try { foreach (string p in _guard.ExpireDue()) _stState.Text = "outbound: the temporary allow of " + Path.GetFileName(p) + " ended - Quametix asks again"; }
                catch { }
            }
            if (_menuOpen) return;                                      // pause while a menu is open
            // The views are refreshed only on every 10th tick that occurs while no menu is open.
            if (++_liveTick < 10) return;
            _liveTick = 0;
            // A view is refreshed only when it is visible, not under the mouse and has no
            // selection, so a refresh never drops the user's selection or moves rows under the
            // pointer; only one of the two views is refreshed per pass.
            if (_portsView.Visible && _hover != _portsView && _portsView.SelectedItems.Count == 0) RefreshPorts();
            else if (_connView.Visible && _hover != _connView && _connView.SelectedItems.Count == 0) RefreshConns();
        }
        private static bool WasAtBottom(ListView lv)
        {
            // A list that is not a DoubleBufferedListView is treated as scrolled to the bottom.
            var dlv = lv as DoubleBufferedListView;
            return dlv == null || dlv.IsAtBottom();
        }

        /// <summary>
        /// Matches "::1" and any 127.x.y.z address; null returns false, because the StartsWith call
        /// is guarded.
        /// </summary>
        private static bool IsLoopback(string ip) { return ip == "127.0.0.1" || ip == "::1" || (ip != null && ip.StartsWith("127.")); }
        private static bool IsLan(string ip)
        {
            return NetProfile.IsPrivate(ip);
        }

        private void ShowServiceDialog()
        {
            // A fixed-size modal dialog that shows the service state and offers install, start,
            // stop and remove.
            var dlg = new Form { Text = "Quametix Protection service", ClientSize = new Size(520, 250),
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false };
            try
            {
                dlg.Controls.Add(new Label { Left = 14, Top = 12, Width = 492, Height = 64,
                    Text = "The protection service runs Quametix's detection and banning " +
                           "in the background - it starts with Windows, works when nobody is logged on and this window " +
                           "is closed, and releases expired bans on time. With the service running, this window shows its " +
                           "data and sends your changes to it." });
                var state = new Label { Left = 14, Top = 84, Width = 492, Height = 40, Font = new Font(Font, FontStyle.Bold) };
                dlg.Controls.Add(state);
                var install = new Button { Text = "Install and start", Left = 14, Top = 136, Width = 120, Height = 30 };
                var start = new Button { Text = "Start", Left = 140, Top = 136, Width = 80, Height = 30 };
                var stop = new Button { Text = "Stop", Left = 226, Top = 136, Width = 80, Height = 30 };
                var remove = new Button { Text = "Remove", Left = 312, Top = 136, Width = 90, Height = 30 };
                var note = new Label { Left = 14, Top = 176, Width = 492, Height = 36, ForeColor = Color.DimGray };
                var close = new Button { Text = "Close", Left = 426, Top = 212, Width = 80, Height = 28, DialogResult = DialogResult.OK };
                dlg.Controls.AddRange(new Control[] { install, start, stop, remove, note, close });
                dlg.CancelButton = close;
                Action refresh = delegate
                {
                    bool svc = EngineSupervisor.ServiceInstalled();
                    // The installed flag prints as True or False; a note is added when the program
                    // file is not present in the install directory.
                    state.Text = "Protection service: " + svc
                        + (File.Exists(EngineSupervisor.InstallDir() + "\\" + EngineSupervisor.SelfExe) ? "" : "  (no full install here)");
                    // Three cases: not installed; installed while this window runs as a client of
                    // the service; installed while this window runs its own engine, split into
                    // running and stopped.
                    if (!svc)
                        note.Text = "Not installed: detection and banning run inside this window and end when you close it.";
                    else note.Text = _clientMode ? "Running: this window shows the service's data and sends your changes to it."
                        : (EngineSupervisor.ServiceRunning()
                            ? "Running: with this window open, the service and this window work side by side - whichever of the two is here, its view is shared with the other."
                            : "Installed but stopped - detection and banning resume when it starts again.");
                    // Install is offered only when the service is missing, and start, stop and
                    // remove only when it is installed.
                    install.Visible = !svc; start.Visible = svc; stop.Visible = svc; remove.Visible = svc;
                };
                Action<Func<int>> act = delegate(Func<int> work)
                {
                    // After each action the engine data is reloaded and the dialog redrawn, and
                    // the returned code goes to the status bar, for example "protection service:
                    // done (0)". If the action throws, a warning is shown and the reload and
                    // redraw are skipped.
                    try { int code = work(); _engine.ReloadData(); refresh(); _stState.Text = "protection service: done (" + code + ")"; }
                    catch (Exception ex) { MessageBox.Show(dlg, ex.Message, "Protection service", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                };
                install.Click += delegate { act(EngineSupervisor.InstallService); };
                start.Click += delegate { act(EngineSupervisor.StartService); };
                stop.Click += delegate { act(EngineSupervisor.StopService); };
                remove.Click += delegate { act(EngineSupervisor.RemoveService); };
                // The first refresh runs before the dialog opens, so it starts with the right
                // buttons visible.
                refresh();
                dlg.ShowDialog(this);
            }
            finally { dlg.Dispose(); }
        }

        /// <summary>
        /// Adds an address to the never-ban list and makes the engine forget it.
        /// </summary>
        private void Whitelist(string ip)
        {
            var l = ScanExceptions.Entries;
            // The list is saved only when the address is new; the engine forgets the address
            // either way.
            if (!l.Contains(ip)) { l.Add(ip); ScanExceptions.Save(l); }
            _engine.Forget(ip);
        }

        // ---------------------------------------------------------------
        // Configurable port-scan detection
        // ---------------------------------------------------------------
        private ToolStripMenuItem ScanMenu(ToolStripMenuItem m)
        {
            // Both dialogs open from this menu; changes take effect only when their OK is pressed.
            m.DropDownItems.Add("Detection settings...", null, (s, e) => ShowScanSettings());
            m.DropDownItems.Add("Edit whitelist (never ban)...", null, (s, e) => ShowScanExceptions());
            m.DropDownItems.Add(new ToolStripSeparator());
            // The check mark is not updated on click but when the menu opens, because the flag can
            // also change in the settings dialog.
            ToolStripMenuItem auto = new ToolStripMenuItem("Ban port scanners automatically");
            auto.Click += delegate
            {
                // While not elevated, NeedAdmin refuses the toggle and the flag stays as it was.
                if (NeedAdmin()) return;                       // refused while not elevated
                // The status line is updated after each toggle.
                _autoBanScans = !_autoBanScans; UpdateStatus();
            };
            // The check mark is reread from the flag each time the menu opens.
            m.DropDownOpening += delegate { auto.Checked = _autoBanScans; };
            m.DropDownItems.Add(auto);
            m.DropDownItems.Add(new ToolStripSeparator());
            m.DropDownItems.Add("Show Port Scans", null, (s, e) => SelectTree("scans"));
            return m;
        }

        /// <summary>
        /// Scan detection settings. The controls start from the current values, and nothing is
        /// written unless the user presses OK and is elevated.
        /// </summary>
        private void ShowScanSettings()
        {
            var dlg = new Form { Text = "Port Scan Detection", ClientSize = new Size(500, 372),
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false };
            try
            {
                // Creates a group box at a given top and height with the same left edge and width,
                // and adds it to the dialog.
                Func<string, int, int, GroupBox> Section = (title, y, h) =>     // same layout for every section
                {
                    var g = new GroupBox { Text = title, Left = 14, Top = y, Width = 466, Height = h };
                    dlg.Controls.Add(g);
                    return g;
                };
                var nPorts = Section("Scan threshold", 10, 92);
                nPorts.Controls.Add(new Label { Left = 12, Top = 20, Width = 452, Height = 36,
                    Text = "How many different ports one address must probe before it counts as a port scan (min. 2). " +
                           "A low number reports more, including some false alarms; a high number misses some real scans." });
                nPorts.Controls.Add(new Label { Left = 12, Top = 62, Width = 110, Text = "Number of ports:" });
                // The stored threshold must lie within 2..1000, since NumericUpDown throws when
                // Value is outside its Minimum and Maximum.
                var ports = new NumericUpDown { Left = 126, Top = 59, Width = 70, Minimum = 2, Maximum = 1000, Value = _scanMinPorts };
                nPorts.Controls.Add(ports);
                var defP = new Button { Text = "Default", Left = 374, Top = 56, Width = 90 };
                defP.Click += delegate { ports.Value = EngineSettings.DefaultScanMinPorts; };
                nPorts.Controls.Add(defP);
                var nGap = Section("Time limit", 108, 92);
                nGap.Controls.Add(new Label { Left = 12, Top = 20, Width = 452, Height = 36,
                    Text = "The maximum time between two probes from the same address for them to count as one scan " +
                           "(min. 1 s). A low number misses slow scans; a high number may report unrelated attempts." });
                nGap.Controls.Add(new Label { Left = 12, Top = 62, Width = 110, Text = "Seconds between:" });
                // The stored gap must lie within 1..3600 seconds for the same reason.
                var gap = new NumericUpDown { Left = 126, Top = 59, Width = 70, Minimum = 1, Maximum = 3600, Value = _scanGapSec };
                nGap.Controls.Add(gap);
                var defG = new Button { Text = "Default", Left = 374, Top = 56, Width = 90 };
                defG.Click += delegate { gap.Value = DefaultScanGapSec; };
                nGap.Controls.Add(defG);
                var nBan = Section("Ban the scanner", 206, 92);
                nBan.Controls.Add(new Label { Left = 12, Top = 20, Width = 452, Height = 36,
                    Text = "Add the source of a detected scan to the Ban List. A repeat offender is banned one step longer (up to 1 month). " +
                           "The source of a scan can be faked; whitelisted addresses are never banned." });
                var ban = new CheckBox { Left = 14, Top = 60, Width = 250, Text = "Ban the address of a port scanner for", Checked = _autoBanScans };
                var len = new ComboBox { Left = 268, Top = 58, Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
                foreach (int h2 in EngineSettings.BanHourChoices) len.Items.Add(EngineSettings.BanLengthText(h2));
                // When the current ban length is not one of the choices, IndexOf returns -1 and
                // the first choice is shown.
                len.SelectedIndex = Math.Max(0, Array.IndexOf(EngineSettings.BanHourChoices, EngineSettings.AutoBanHours));
                // The length box is usable only while banning is ticked.
                ban.CheckedChanged += delegate { len.Enabled = ban.Checked; };
                len.Enabled = ban.Checked;
                var defB = new Button { Text = "Default", Left = 374, Top = 56, Width = 90 };
                // When the default length is not one of the choices, the index becomes -1 and the
                // selection is cleared; on save, Math.Max then falls back to the first choice.
                defB.Click += delegate { ban.Checked = true; len.SelectedIndex = Array.IndexOf(EngineSettings.BanHourChoices, EngineSettings.AutoBanHours); };
                nBan.Controls.Add(ban); nBan.Controls.Add(len); nBan.Controls.Add(defB);
                var nTrap = Section("Trap ports", 304, 118);
                nTrap.Controls.Add(new Label { Left = 12, Top = 20, Width = 452, Height = 36,
                    Text = "Ports nobody legitimately uses from the internet. ONE blocked attempt from an internet address on one of them counts as an attack - " +
                           "this catches the bots that try only 1-2 ports. Services this computer really offers are never trapped (their traffic is allowed)." });
                var trapOn = new CheckBox { Left = 14, Top = 58, Width = 300, Text = "Treat an attempt on a trap port as an attack", Checked = EngineSettings.TrapBan };
                var trapPorts = new TextBox { Left = 14, Top = 84, Width = 354, Text = EngineSettings.TrapPorts };
                // The tooltip describes the accepted format: a comma list of ports with ranges
                // such as 6660-6669.
                Tips.SetToolTip(trapPorts, "Ports separated by commas, ranges like 6660-6669 allowed.\nDon't add ports you use yourself from changing addresses (e.g. 3389 RDP) - you could ban yourself.");
                trapOn.CheckedChanged += delegate { trapPorts.Enabled = trapOn.Checked; };
                // The port box is usable only while trap banning is ticked.
                trapPorts.Enabled = trapOn.Checked;
                var defT = new Button { Text = "Default", Left = 374, Top = 82, Width = 90 };
                defT.Click += delegate { trapOn.Checked = true; trapPorts.Text = EngineSettings.DefaultTrapPorts; };
                nTrap.Controls.Add(trapOn); nTrap.Controls.Add(trapPorts); nTrap.Controls.Add(defT);
                // The dialog grows here to fit the fourth section, which ends at 422: the summary
                // sits at 430 and the buttons reach 488, within the new height of 498.
                dlg.ClientSize = new Size(500, 498);
                var sum = new Label { Left = 14, Top = 430, Width = 474, Height = 20, ForeColor = Color.FromArgb(0, 90, 160) };
                Action upd = delegate
                {
                    // The summary is recomputed with the gap field's current value whenever either
                    // number changes.
                    sum.Text = "Until now: " + ProbeSummary((int)gap.Value, false);
                };
                ports.ValueChanged += delegate { upd(); };
                gap.ValueChanged += delegate { upd(); };
                // The summary is filled once before the dialog opens.
                upd();
                dlg.Controls.Add(sum);
                var ok = new Button { Text = "OK", Left = 312, Top = 460, Width = 85, Height = 28, DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", Left = 403, Top = 460, Width = 85, Height = 28, DialogResult = DialogResult.Cancel };
                dlg.Controls.AddRange(new Control[] { ok, cancel });
                dlg.AcceptButton = ok; dlg.CancelButton = cancel;
                // Cancel or closing the window discards every edit.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The elevation check comes after the dialog closes, so a non-elevated user can
                // view the values but not save them.
                if (NeedAdmin()) return;                      // refused while not elevated
                // The ports are stored in a normal form, sorted ascending and comma-joined; for
                // example, if the text parses to 8080 and 23, the stored value is "23,8080".
                string tp = String.Join(",", EngineSettings.ParsePorts(trapPorts.Text).OrderBy(p => p).Select(p => p.ToString()).ToArray());
                // Each engine setting is assigned only when its value differs.
                if (trapOn.Checked != EngineSettings.TrapBan) EngineSettings.TrapBan = trapOn.Checked;
                if (tp != EngineSettings.TrapPorts) EngineSettings.TrapPorts = tp;

                // The threshold and the gap are always taken from the dialog.
                _scanMinPorts = (int)ports.Value; _scanGapSec = (int)gap.Value;
                if (ban.Checked != _autoBanScans) _autoBanScans = ban.Checked;
                // Math.Max guards against an empty selection (index -1) by using the first choice.
                int newLen = EngineSettings.BanHourChoices[Math.Max(0, len.SelectedIndex)];
                if (newLen != EngineSettings.AutoBanHours) EngineSettings.AutoBanHours = newLen;
                // The engine's sessions are cleared after the new thresholds are set.
                _engine.ForgetSessions();
                UpdateStatus();
                RefreshScanSummary();
                // For example: "port-scan detection: 10 ports, max 5 s between probes, auto-ban "
                // followed by the ban length text.
                _stState.Text = "port-scan detection: " + _scanMinPorts + " ports, max " + _scanGapSec + " s between probes"
                              + (_autoBanScans ? ", auto-ban " + EngineSettings.BanLengthText(newLen) : "");
            }
            finally { dlg.Dispose(); }
        }

        /// <summary>
        /// Edits the never-ban list in a local ListBox; nothing is saved until OK.
        /// </summary>
        private void ShowScanExceptions()
        {
            var dlg = new Form { Text = "Whitelist - never ban", ClientSize = new Size(460, 392),
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false };
            try
            {
                dlg.Controls.Add(new Label { Left = 12, Top = 10, Width = 436, Height = 34,
                    Text = "Addresses that are never reported as scanners and never banned automatically - e.g. services you use (CDNs), a monitoring service, your own vulnerability scanner or a partner network." });
                var list = new ListBox { Left = 12, Top = 48, Width = 330, Height = 220, IntegralHeight = false };
                foreach (string s in ScanExceptions.Entries) list.Items.Add(s);
                dlg.Controls.Add(list);
                var del = new Button { Text = "Delete", Left = 352, Top = 48, Width = 96 };
                // Delete removes only the selected entry, and only from the local list.
                del.Click += delegate { if (list.SelectedItem != null) list.Items.Remove(list.SelectedItem); };
                dlg.Controls.Add(del);

                dlg.Controls.Add(new Label { Left = 12, Top = 278, Width = 436, Height = 30, ForeColor = Color.DimGray,
                    Text = "An address (1.2.3.4), range (1.2.3.4-1.2.3.99), subnet (1.2.3.0/24), IPv6 address/prefix, or an IP group:" });
                var input = new TextBox { Left = 12, Top = 312, Width = 230 };
                var groups = new ComboBox { Left = 248, Top = 311, Width = 94, DropDownStyle = ComboBoxStyle.DropDownList };
                // Index 0 is a placeholder, so choosing it does not touch the input box.
                groups.Items.Add("(IP group)");    // placeholder
                foreach (string gname in IpGroups.Names) groups.Items.Add(gname);
                groups.SelectedIndex = 0;
                // Choosing a group writes "group:" plus its name into the input, which Add then
                // validates like any other entry.
                groups.SelectedIndexChanged += delegate { if (groups.SelectedIndex > 0) input.Text = "group:" + groups.SelectedItem; };
                var add = new Button { Text = "Add", Left = 352, Top = 309, Width = 96 };
                var err = new Label { Left = 12, Top = 338, Width = 436, Height = 18, ForeColor = Color.FromArgb(190, 0, 0) };
                add.Click += delegate
                {
                    // one entry per line
                    var es = new List<string>();
                    // The input is split on line breaks, and blank lines are skipped.
                    foreach (string raw0 in input.Text.Split(new[] { '\r', '\n' }))
                    {
                        string raw = raw0.Trim();
                        if (raw.Length == 0) continue;
                        // One invalid line discards the whole batch, so the error shows and
                        // nothing from the input is added.
                        if (ScanExceptions.Validate(raw) != null) { es.Clear(); break; }
                        // Entries containing a dash (ranges) are normalised by BanStore.Norm, and
                        // the raw text is kept when it returns null.
                        es.Add(raw.IndexOf('-') >= 0 ? BanStore.Norm(raw) ?? raw : raw);
                    }
                    if (es.Count == 0)
                    {
                        err.Text = "not a valid address, subnet or range";
                        return;
                    }
                    // Duplicates are skipped by exact string match.
                    foreach (string e in es) if (!list.Items.Contains(e)) list.Items.Add(e);
                    input.Text = ""; err.Text = "";
                    input.Focus();
                };
                dlg.Controls.AddRange(new Control[] { input, groups, add, err });

                var ok = new Button { Text = "OK", Left = 272, Top = 358, Width = 85, Height = 28, DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", Left = 363, Top = 358, Width = 85, Height = 28, DialogResult = DialogResult.Cancel };
                dlg.Controls.AddRange(new Control[] { ok, cancel });
                // Enter adds the typed entry instead of closing the dialog; OK must be clicked to
                // save.
                dlg.AcceptButton = add; dlg.CancelButton = cancel;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The whole local list replaces the stored one, and the engine's sessions are
                // cleared afterward.
                ScanExceptions.Save(list.Items.Cast<object>().Select(x => x.ToString()));
                _engine.ForgetSessions();
                _stState.Text = "whitelist saved (" + list.Items.Count + " entries)";
            }
            finally { dlg.Dispose(); }
        }
        private void FitColumns(ListView lv, bool exact = false)     // size to content; main tables pass exact=false so the last column fills the width
        {
            try
            {
                // An empty list keeps its current widths.
                if (lv.Items.Count == 0) return;
                // Set before resizing, because changing widths raises column events; the finally
                // block resets it on every path.
                _loadingColumns = true;                      // the layout passes below resize columns too
                int last = lv.Columns.Count - 1, used = 0;
                for (int i = 0; i <= last; i++)
                {
                    // In fill mode the last column is skipped here and sized at the end.
                    if (i == last && !exact) break;
                    // The width starts from the header text, so an empty column is never narrower
                    // than its title.
                    int w = TextRenderer.MeasureText(lv.Columns[i].Text, lv.Font).Width;
                    foreach (ListViewItem it in lv.Items)
                        if (i < it.SubItems.Count) w = Math.Max(w, TextRenderer.MeasureText(it.SubItems[i].Text, lv.Font).Width);
                    // 14 px of padding is added to the widest text; for example, a 60 px header
                    // and a 120 px longest cell give 134.
                    w += 14;
                    // In fill mode columns only grow, so a width the user widened is kept; exact
                    // mode sets each width to the measured value.
                    if (exact || w > lv.Columns[i].Width) lv.Columns[i].Width = w;
                    used += lv.Columns[i].Width;
                }
                // The last column takes the remaining client width minus 4, but at least 150; for
                // example, 800 wide with 500 used gives 296.
                if (!exact) lv.Columns[last].Width = Math.Max(150, lv.ClientSize.Width - used - 4);    // last column fills the list
            }
            catch { }
            finally { _loadingColumns = false; }
        }

        private void RefreshScanSummary()
        {
            // Returns early when the summary label does not exist yet.
            if (_scanSummary == null) return;                          // UI not built yet
            // The columns are refitted only while the scan panel is visible and no menu is open.
            if (_scanPanel.Visible && !_menuOpen) FitColumns(_scanView, false);   // size to content, last column absorbs the rest
            // Both this summary and the probe count below use DefaultScanGapSec, so they do not
            // change with the user's gap setting.
            string live = ProbeSummary(DefaultScanGapSec, false);
            _scanSummary.Text = live + "\nDetection: " + _scanMinPorts + "+ ports with at most " + _scanGapSec +
                                " s between probes (Port Scans > Detection settings)." + (_autoBanScans ? "  Scanners are banned automatically." : "");
            int sources;
            int probes = _engine.ProbeCount(DefaultScanGapSec, out sources);
            // The count shows the number of detected rows next to the blocked attempts and
            // distinct source addresses returned by ProbeCount.
            SetViewCount("Scans", "Detected: " + _scanView.Items.Count + " · last hour: " + probes + " blocked attempts from " + sources + " addresses");
        }

        /// <summary>
        /// Hands both arguments straight to the engine.
        /// </summary>
        private string ProbeSummary(int minutes, bool forAi)
        {
            return _engine.ProbeSummary(minutes, forAi);
        }

        private void RefreshVpn()
        {
            // Without the "server" license, both lists are cleared and the header explains where
            // to get it.
            if (!License.Has("server")) { _vpnView.Items.Clear(); _vpnAllowView.Items.Clear(); _vpnAllowHead.Text = "VPN Users (who is connected, from where, AD accounts) is part of the Quametix Pro plan - Help > License"; return; }
            // _vpnBusy stops a second fetch from starting while one is still running.
            if (_vpnBusy) return;
            _vpnBusy = true;
            new System.Threading.Thread(delegate()
            {
                string err; bool acct;
                // The fetch runs on a background thread, so a slow IPC call does not block the
                // window.
                var data = FetchVpn(out err, out acct);
                // The results are shown on the UI thread, and the flag is cleared there after
                // ShowVpn; if BeginInvoke throws, the flag is cleared anyway so later refreshes
                // can run.
                try { BeginInvoke((Action)(delegate { ShowVpn(data, err, acct); _vpnBusy = false; })); } catch { _vpnBusy = false; }
            }) { IsBackground = true }.Start();
        }
        // Sessions from this instance, or from the service over IPC (5 s timeout).
        private List<VpnSession> FetchVpn(out string err, out bool acct)
        {
            List<VpnSession> list = null; err = null; acct = true;
            try
            {
                // In client mode the sessions come from the service over IPC with a 5 s timeout.
                if (_clientMode)
                {
                    var r = EngineIpc.Call("vpn", null, 5000);
                    // A null reply means no answer, and an "error" key carries the service's own
                    // message.
                    if (r == null) err = "the Quametix Protection service is not reachable";
                    else if (r.ContainsKey("error")) err = EngineIpc.S(r, "error");
                    else
                    {
                        list = new List<VpnSession>();
                        // Accounting counts as available unless the service sends exactly "False".
                        acct = EngineIpc.S(r, "acct") != "False";
                        // A missing or non-array "vpn" value gives an empty list, not an error.
                        foreach (var o in r["vpn"] as object[] ?? new object[0])
                        {
                            // Entries that are not dictionaries are skipped.
                            var m = o as Dictionary<string, object>; if (m == null) continue;
                            // Numbers that do not parse stay 0.
                            long sec, bin, bout; long.TryParse(EngineIpc.S(m, "sec"), out sec);
                            long.TryParse(EngineIpc.S(m, "in"), out bin); long.TryParse(EngineIpc.S(m, "out"), out bout);
                            list.Add(new VpnSession { User = EngineIpc.S(m, "user"), Domain = EngineIpc.S(m, "dom"), Seconds = sec,
                                VpnIp = EngineIpc.S(m, "vip"), Device = EngineIpc.S(m, "dev"), PublicIp = EngineIpc.S(m, "pub"),
                                Auth = EngineIpc.S(m, "auth"), Tunnel = EngineIpc.S(m, "tun"), BytesIn = bin, BytesOut = bout });
                        }
                    }
                }
                else
                {
                    // Locally, the sessions and the accounting flag come from this machine.
                    list = VpnUsers.Current(out err);
                    acct = VpnAccounting.Available;
                    var pe = _engine as ProtectionEngine;
                    // When a session has no public address, one is taken from the login history
                    // for that user, if it holds one.
                    if (list != null && pe != null && pe.Logins != null)
                    {
                        string ip; DateTime when;
                        foreach (var t in list)
                            if (String.IsNullOrEmpty(t.PublicIp) && pe.Logins.VpnLogonOf(t.User, out ip, out when)) t.PublicIp = ip;
                    }
                }
            }
            catch (Exception ex) { err = ex.Message; list = null; }
            return list;
        }
        private void ShowVpn(List<VpnSession> list, string err, bool acct)
        {
            // A null list leaves both views as they are and only puts the reason in the view
            // count.
            if (list == null) { SetViewCount("Vpn", "VPN users: " + (err ?? "not available")); return; }
            // Values of at least 1 GiB are shown in GB and smaller ones in MB, both with one
            // decimal; for example, 1610612736 gives "1.5 GB" and 5242880 gives "5.0 MB".
            Func<long, string> fmt = b => b >= 1073741824L ? (b / 1073741824.0).ToString("0.0") + " GB" : (b / 1048576.0).ToString("0.0") + " MB";
            _vpnView.BeginUpdate();
            _vpnView.Items.Clear();
            // The longest-connected sessions come first.
            foreach (var s in list.OrderByDescending(x => x.Seconds))
            {
                string ip = String.IsNullOrEmpty(s.PublicIp) ? "" : s.PublicIp;
                // When the public address is unknown, the cell says "(after next login)" if
                // accounting is available and "unknown" if not.
                var it = new ListViewItem(new[] { (String.IsNullOrEmpty(s.Domain) ? "" : s.Domain + "\\") + s.User,
                    ip.Length > 0 ? ip : (acct ? "(after next login)" : "unknown"),
                    ip.Length > 0 ? Whois.Owner(ip) : "",
                    ip.Length > 0 ? Whois.Country(ip) : "",
                    s.VpnIp ?? "",
                    String.IsNullOrEmpty(s.Device) ? "(not sent)" : s.Device,
                    AuthAndTunnel(s),
                    s.Duration,
                    s.BytesIn == 0 && s.BytesOut == 0 ? "-" : fmt(s.BytesIn),
                    s.BytesIn == 0 && s.BytesOut == 0 ? "-" : fmt(s.BytesOut) });
                // 259200 s (3 days) or more of connection turns the row orange.
                if (s.Seconds > 3L * 24 * 3600) it.ForeColor = Color.FromArgb(170, 90, 0);        // over 3 days connected
                _vpnView.Items.Add(it);
                // The owner and country cells are filled in later by ResolveOwnerCell, at indexes
                // 2 and 3.
                if (ip.Length > 0) ResolveOwnerCell(it, ip, 2, 3);                     // asynchronous
            }
            _vpnView.EndUpdate();
            // Exact fit: every column, including the last, is sized to its content.
            FitColumns(_vpnView, true);
            // The allow list is updated from the same session list.
            RefreshVpnAllowed(list);
            // The count notes the orange rows, and when accounting is off and some address is
            // missing it explains how to turn accounting on.
            SetViewCount("Vpn", "VPN users connected: " + list.Count + (list.Any(x => x.Seconds > 3L * 24 * 3600) ? " · orange = connected for more than 3 days" : "") + (!acct && list.Any(x => String.IsNullOrEmpty(x.PublicIp)) ? " · to see where users connect from: RRAS console > server Properties > Security > Accounting provider: Windows Accounting > Configure > log to a file" : ""));
        }
    }
}
