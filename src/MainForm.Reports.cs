/*
 * Builds two pages of the main form: security reports for a chosen period, and the incident
 * register. On the reports page a period preset fills two date pickers. Three buttons then create
 * a report, export stored events to CSV or ask AI for a summary. Settings for history length, the
 * reports folder and monthly saving or mailing are written straight to ReportBuilder and
 * EventStore. On the incidents page a filter bar, a list and a menu open, report, export and
 * forward incidents, and a timer refreshes the list. Slow work runs on a background thread between
 * Busy(true) and Busy(false), with the result posted back through BeginInvoke into the _stState
 * status text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        // ====================== Reports page ==================================
        // Reports are delivery, not detection - they need the investigation history (Quametix Pro).
        private void BuildReportsPage()
        {
            // Starts hidden; AutoScroll lets the controls stacked below scroll when the panel is
            // shorter than their total height.
            _repPanel = new Panel { Dock = DockStyle.Fill, Visible = false, AutoScroll = true, BackColor = Color.White };
            // Running vertical cursor: every section helper call and manual step below places its
            // control at y and then moves y down.
            int y = 14;
            // Adds a 700 px wide label at the current y and advances y by its height, so
            // consecutive calls stack without overlap.
            Func<string, int, Label> sec = (text, height) =>
            {
                var l = new Label { Left = 16, Top = y, Width = 700, Height = height, Text = text };
                _repPanel.Controls.Add(l); y += height; return l;
            };
            var title = sec("Security reports", 30);
            title.Font = new Font(Font.FontFamily, 14, FontStyle.Bold);
            // The fixed 76 px height has to fit every wrapped line of this text; a longer text
            // would overlap the period row.
            sec("The security report shows a whole period with charts: blocked attacks, bans, "
                + "password and web attacks, who attacked and from where, firewall changes and Under Attack "
                + "mode - for management and auditors. It also lists the incidents of that period from the "
                + "Incidents (DORA) page, so the report doubles as evidence for DORA's regular ICT review.\n"
                + "Incidents (DORA) is different: there you record ONE incident and create its notification "
                + "for the authority. The report opens in your browser at once (print or save as PDF) and is "
                + "kept in the reports folder.", 76);

            // Placed 4 px lower than the combo box so the label text lines up with the text inside
            // the box.
            _repPanel.Controls.Add(new Label { Left = 16, Top = y + 4, AutoSize = true, Text = "Period:" });
            _repPeriod = new ComboBox { Left = 76, Top = y, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            _repPeriod.Items.AddRange(new object[] { "Last 7 days", "Last 30 days", "Last calendar month",
                "Last 3 months", "Last 12 months", "Custom" });
            // Index 2 is "Last calendar month"; the handler that fills the pickers is attached
            // only later, so this does not trigger it.
            _repPeriod.SelectedIndex = 2;
            _repFrom = new DateTimePicker { Left = 290, Top = y, Width = 130, Format = DateTimePickerFormat.Short };
            _repTo = new DateTimePicker { Left = 440, Top = y, Width = 130, Format = DateTimePickerFormat.Short };
            _repPanel.Controls.AddRange(new Control[] { _repPeriod, _repFrom, _repTo });
            _repPanel.Controls.Add(new Label { Left = 424, Top = y + 4, Width = 14, Text = "-" });
            // Recomputes From and To from the preset; only Custom (index 5) enables the pickers,
            // and then their values are kept as the user set them.
            Action syncP = () =>
            {
                DateTime v = DateTime.Today;
                bool cust = _repPeriod.SelectedIndex == 5;
                _repFrom.Enabled = _repTo.Enabled = cust;
                if (cust) return;
                // First day of the previous month; in January AddMonths(-1) wraps to December of
                // the previous year.
                DateTime lastMonth = new DateTime(v.Year, v.Month, 1).AddMonths(-1);
                switch (_repPeriod.SelectedIndex)
                {
                    // Minus 6 days, not 7, because both ends are inclusive: today and the six days
                    // before make seven days.
                    case 0: _repFrom.Value = v.AddDays(-6); _repTo.Value = v; break;
                    case 1: _repFrom.Value = v.AddDays(-29); _repTo.Value = v; break;
                    // For any day of month M, From is the 1st of M-1 and To is that date plus one
                    // month minus one day, the last day of M-1, whatever its length.
                    case 2: _repFrom.Value = lastMonth; _repTo.Value = lastMonth.AddMonths(1).AddDays(-1); break;
                    case 3: _repFrom.Value = v.AddMonths(-3).AddDays(1); _repTo.Value = v; break;
                    case 4: _repFrom.Value = v.AddMonths(-12).AddDays(1); _repTo.Value = v; break;
                }
            };
            _repPeriod.SelectedIndexChanged += (s2, e2) => syncP();
            syncP();
            y += 36;

            _repCreate = new Button { Text = "Create security report", Left = 16, Top = y, Width = 180, Height = 32,
                Font = new Font(Font, FontStyle.Bold) };
            _repCsv = new Button { Text = "Export events (CSV)...", Left = 204, Top = y, Width = 160, Height = 32 };
            _repAi = new Button { Text = "Ask AI for a management summary", Left = 372, Top = y, Width = 230, Height = 32 };
            _repPanel.Controls.AddRange(new Control[] { _repCreate, _repCsv, _repAi });
            y += 44;
            // Empty status label; RefreshReportsPage fills its text and colour.
            _repState = sec("", 40);
            _repState.ForeColor = Color.DimGray; y += 6;

            // Child controls of the group box use coordinates relative to the box, so their Top
            // values restart near 0.
            var auto = new GroupBox { Left = 16, Top = y, Width = 720, Height = 200, Text = "History and monthly report" };
            _repPanel.Controls.Add(auto);
            auto.Controls.Add(new Label { Left = 12, Top = 124, AutoSize = true, Text = "Reports folder:" });
            var folder = new LinkLabel { Left = 110, Top = 124, Width = 420, Height = 18, AutoEllipsis = true,
                Text = ReportBuilder.Folder };
            auto.Controls.Add(folder);
            var btnF = new Button { Text = "Change...", Left = 540, Top = 119, Width = 80, Height = 24 };
            auto.Controls.Add(btnF);
            var chkSave = new CheckBox { Left = 12, Top = 150, Width = 600,
                Text = "Save the monthly report in the reports folder on the 1st (an archive for auditors / DORA)",
                Checked = ReportBuilder.SaveMonthly };
            auto.Controls.Add(chkSave);
            // Creates the folder first so Explorer can open it even if it does not exist yet; any
            // error is shown in the status bar instead of a dialog.
            folder.LinkClicked += (s2, e2) => { try { Directory.CreateDirectory(ReportBuilder.Folder);
                System.Diagnostics.Process.Start("explorer.exe", "\"" + ReportBuilder.Folder + "\""); }
                catch (Exception ex) { _stState.Text = ex.Message; } };
            btnF.Click += (s2, e2) =>
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "Where to keep the Quametix reports and the event history";
                    // Starts the dialog in the current folder if it exists, otherwise in
                    // ReportBuilder.Root.
                    dlg.SelectedPath = Directory.Exists(ReportBuilder.Folder) ? ReportBuilder.Folder : ReportBuilder.Root;
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    // The link text is updated only after the setter returns, so a setter that
                    // throws leaves the old path displayed.
                    try { ReportBuilder.Folder = dlg.SelectedPath; folder.Text = ReportBuilder.Folder; }
                    catch (Exception ex) { _stState.Text = ex.Message; }
                }
            };
            chkSave.CheckedChanged += (s2, e2) => ReportBuilder.SaveMonthly = chkSave.Checked;
            auto.Controls.Add(new Label { Left = 12, Top = 28, AutoSize = true, Text = "Keep the history for:" });
            var keep = new ComboBox { Left = 150, Top = 24, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
            // Allowed retention choices in months; the combo box index maps one to one onto this
            // array.
            int[] months = { 3, 6, 13, 24, 60, 120 };
            foreach (int mo in months)
                keep.Items.Add(mo == 13 ? "13 months (a year + 1)" : mo >= 24 ? (mo / 12) + " years" : mo + " months");
            // Math.Max keeps the index valid when the stored value is not in the list.
            keep.SelectedIndex = Math.Max(0, Array.IndexOf(months, EventStore.HistoryMonths));
            // An unlisted stored value shows "13 months". The handler is attached only after this,
            // so, for example, a stored 12 is displayed as 13 but stays 12 until the user picks an
            // entry.
            if (Array.IndexOf(months, EventStore.HistoryMonths) < 0) keep.SelectedIndex = 2;
            keep.SelectedIndexChanged += (s2, e2) => EventStore.HistoryMonths = months[keep.SelectedIndex];
            auto.Controls.Add(keep);
            auto.Controls.Add(new Label { Left = 320, Top = 28, Width = 390, Height = 32, ForeColor = Color.DimGray,
                Text = "DORA: keep incident records as your policy requires (often 5 years)." });
            var chk = new CheckBox { Left = 12, Top = 60, Width = 520,
                Text = "E-mail the monthly report on the 1st to the alert recipients (Security > Alerts)",
                Checked = ReportBuilder.MailMonthly };
            chk.CheckedChanged += (s2, e2) => ReportBuilder.MailMonthly = chk.Checked;
            auto.Controls.Add(chk);
            var btnSend = new Button { Text = "Send last month's now", Left = 12, Top = 86, Width = 170, Height = 26 };
            auto.Controls.Add(btnSend);
            btnSend.Click += (s2, e2) =>
            {
                // Stops here when NeedAdmin() returns true.
                if (NeedAdmin()) return;
                if (!Alerts.MailConfigured)
                {
                    MessageBox.Show(this, "Set up the mail server first: Security > Alerts.", "Reports");
                    return;
                }
                EngineSettings.SetText("ReportMailed", "");      // force it now
                // The current MailMonthly value is saved and the flag forced on for this single
                // send, so mail goes out even if monthly mailing is off.
                bool was = ReportBuilder.MailMonthly;
                ReportBuilder.MailMonthly = true;
                Busy(true);
                _stState.Text = "sending last month's report...";
                new Thread(() =>
                {
                    string msg;
                    // The out message of MaybeMonthly, or the exception text, becomes the status
                    // text shown afterwards.
                    try { ReportBuilder.MaybeMonthly(out msg); }
                    catch (Exception ex) { msg = ex.Message; }
                    // Restores the saved flag on the worker thread after the attempt; the catch
                    // above ensures this also runs when MaybeMonthly throws.
                    ReportBuilder.MailMonthly = was;
                    // BeginInvoke moves the UI update to the UI thread; the empty catch stops a
                    // failure here, for example with the form already closed, from ending the
                    // background thread with an exception.
                    try { BeginInvoke(new Action(() => { Busy(false); _stState.Text = msg; })); } catch { }
                }) { IsBackground = true }.Start();
            };

            _repCreate.Click += (s2, e2) => CreateReport();
            _repCsv.Click += (s2, e2) => ExportEvents();
            _repAi.Click += (s2, e2) =>
            {
                Busy(true);
                // The dates are read on the UI thread before the thread starts; the worker only
                // gets the copied values.
                DateTime from = _repFrom.Value.Date, to = _repTo.Value.Date;
                new Thread(() =>
                {
                    string msg;
                    try { ReportBuilder.CreateAi(from, to, ReportBuilder.OpenIn, out msg); }
                    catch (Exception ex) { msg = "Security report assistant not available: " + ex.Message; }
                    try { BeginInvoke(new Action(() => { Busy(false); _stState.Text = msg; })); } catch { }
                }) { IsBackground = true }.Start();
            };
        }

        /// <summary>
        /// Applies licence and history availability to the reports page each time it is called.
        /// </summary>
        private void RefreshReportsPage()
        {
            // Returns early when BuildReportsPage has not run yet, since the buttons would still
            // be null.
            if (_repState == null) return;
            bool lic = License.Has("server");
            // All three action buttons need both the "server" licence and an available event
            // store.
            _repCreate.Enabled = _repCsv.Enabled = _repAi.Enabled = lic && EventStore.Available;
            _repState.Text = (lic ? "" : "Reports are part of the Quametix Pro plan - Help > License.\n")
                + "History: " + EventStore.State;
            // Dark red flags either missing condition; grey means everything needed is in place.
            _repState.ForeColor = (lic && EventStore.Available) ? Color.DimGray : Color.FromArgb(190, 0, 0);
        }

        /// <summary>Posture summary text for the report.</summary>
        private string PostureText()
        {
            // Collects the current scan result and the text from McpProtection into one block of
            // text for the report.
            var sb = new StringBuilder();
            try
            {
                // Findings whose title ScanIgnore marks as ignored are left out of both the counts
                // and the list.
                var findings = BuildFindings().Where(x => !ScanIgnore.IsIgnored(x.Title)).ToList();
                sb.AppendLine("Security scan now: " + findings.Count(x => x.Sev == 3) + " high, "
                    + findings.Count(x => x.Sev == 2) + " medium, " + findings.Count(x => x.Sev == 1)
                    + " low, " + findings.Count(x => x.Sev == 0) + " info");
                // Lists at most the 15 most severe findings. Sev is clamped to 0..3 for the
                // SevName lookup, so a Sev of 5 is shown under index 3, though the counts above
                // miss values outside 0..3.
                foreach (var f in findings.OrderByDescending(x => x.Sev).Take(15))
                    sb.AppendLine("  [" + SevName[Math.Max(0, Math.Min(3, f.Sev))] + "] " + f.Title);
            }
            catch (Exception ex) { sb.AppendLine("Security scan not available: " + ex.Message); }
            // A scan failure is written into the text instead of thrown, so the report can still
            // be created without the scan section.
            sb.AppendLine();
            sb.Append(McpProtection());
            return sb.ToString();
        }

        private void CreateReport()
        {
            DateTime from = _repFrom.Value.Date, to = _repTo.Value.Date;
            // A reversed range is swapped, so From after To still gives a valid period.
            if (to < from) { DateTime t = from; from = to; to = t; }
            Busy(true);
            _stState.Text = "creating the report (looking up the attackers' owners)...";
            // Posture text is built here on the UI thread before the worker starts; only the
            // finished string is passed to the thread.
            string posture = PostureText();
            new Thread(() =>
            {
                string file = null, msg;
                try
                {
                    // Build returns the created file path, or null with an explanation in msg; the
                    // status bar shows the path or the message.
                    file = ReportBuilder.Build(from, to, posture, ReportBuilder.OpenIn, null, out msg);
                }
                catch (Exception ex) { msg = "Could not create: " + ex.Message; }
                try { BeginInvoke(new Action(() => { Busy(false);
                    _stState.Text = file != null ? ("report created: " + file) : msg; })); } catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>CSV export of the stored events of the reporting period.</summary>
        private void ExportEvents()
        {
            // To is moved to midnight after the last chosen day because the query uses t < to; a
            // period ending on day D thus includes events up to the end of D.
            DateTime from = _repFrom.Value.Date, to = _repTo.Value.Date.AddDays(1);
            // The suggested file name holds the machine name and both dates in yyyy-MM-dd form;
            // the dialog is disposed when the block ends.
            using (SaveFileDialog dlg = new SaveFileDialog { Filter = "CSV|*.csv",
                FileName = "quametix-events-" + Environment.MachineName + "-"
                    + _repFrom.Value.Date.ToString("yyyy-MM-dd") + "_"
                    + _repTo.Value.Date.ToString("yyyy-MM-dd") + ".csv" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var csv = new Csv();
                csv = csv.Row("Time", "Kind", "Address", "Port", "Service", "User", "Detail", "Action", "Banned", "Severity");
                // Both bounds are converted with EventStore.Stamp so they compare in the same
                // format as the stored t column; ORDER BY t writes rows oldest first.
                foreach (var row in EventStore.Query(
                    "SELECT t, kind, ip, port, service, user, detail, action, banned, severity FROM events "
                    + "WHERE t>=? AND t<? ORDER BY t", EventStore.Stamp(from), EventStore.Stamp(to)))
                {
                    // When returns DateTime.MinValue when the stored stamp cannot be converted;
                    // the raw stored value is then written so no row loses its time.
                    DateTime w = EventStore.When(row["t"]);
                    csv.Row(w != DateTime.MinValue ? (object)w : row["t"], row["kind"], row["ip"], row["port"], row["service"],
                        row["user"], row["detail"], row["action"], row["banned"], row["severity"]);
                }
                // The file is written only after every row has been added, and the status bar then
                // names it.
                csv.Save(dlg.FileName);
                _stState.Text = "events saved: " + dlg.FileName;
            }
        }

        /// <summary>
        /// Lays out the incident page and wires its actions; the list contents come from
        /// RefreshIncidents.
        /// </summary>
        private void BuildIncidentsPage()
        {
            _incPanel = new Panel { Dock = DockStyle.Fill, Visible = false };
            // UseMnemonic is off so an ampersand in the header text is shown as is, not as a
            // keyboard shortcut marker.
            _incHead = new Label { Dock = DockStyle.Top, Height = 54, Padding = new Padding(8, 6, 8, 0),
                BackColor = Color.FromArgb(244, 248, 253), UseMnemonic = false };
            // Filter bar
            var bar = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Color.FromArgb(244, 248, 253) };
            bar.Controls.Add(new Label { Left = 8, Top = 9, AutoSize = true, Text = "Filter:" });
            _incFilter = new TextBox { Left = 54, Top = 6, Width = 200 };
            bar.Controls.Add(_incFilter);
            // The list is refreshed on every keystroke in the filter box.
            _incFilter.TextChanged += (s, e) => RefreshIncidents();
            int bx = 266;
            // Horizontal counterpart of the reports-page helper: each button goes at bx, then bx
            // moves right by its width plus a 6 px gap.
            Func<string, int, Button> addButton = (text, width) =>
            {
                var b = new Button { Text = text, Left = bx, Top = 3, Width = width, Height = 26 };
                bar.Controls.Add(b); bx += width + 6; return b;
            };
            var btnNew = addButton("New incident...", 110);
            var btnOpen = addButton("Open...", 70);
            var btnRep = addButton("Report (DORA)...", 120);
            var btnAi = addButton("Ask AI...", 80);
            var btnMore = addButton("More ▾", 80);
            var mm = new ContextMenuStrip();
            var mReg = mm.Items.Add("Incident register (CSV)...");
            var mFwd = mm.Items.Add("Forwarding (REST API, database, e-mail)...");
            var mAi = mm.Items.Add("Ask AI to review");
            mm.Items.Add(new ToolStripSeparator());
            // The option is enabled only with administrator rights (_elevated); its tooltip states
            // which incidents it will and will not close.
            var autoClose = new ToolStripMenuItem("Close Quametix's own incidents automatically when resolved")
            {
                CheckOnClick = true,
                Checked = Incidents.AutoCloseOn,
                Enabled = _elevated,
                ToolTipText = "A stopped protection service / interrupted security logging / Under Attack mode incident is closed once the condition is over and quiet for 24 hours.\n"
                    + "Never: major incidents, ones a person has worked on, firewall tampering (needs review)."
                    + (_elevated ? "" : "\nViewer mode: needs administrator rights.")
            };
            mm.Items.Add(autoClose);
            mm.ShowItemToolTips = true;
            autoClose.Click += (s2, e2) => Incidents.AutoCloseOn = autoClose.Checked;
            // Each time the menu opens it reads the setting and rights again, so the check mark
            // reflects any change made elsewhere.
            mm.Opening += (s2, e2) => { autoClose.Enabled = _elevated; autoClose.Checked = Incidents.AutoCloseOn; };
            // Opens the menu just below the button by offsetting it by the button's height.
            btnMore.Click += (s2, e2) => mm.Show(btnMore, new Point(0, btnMore.Height));
            mFwd.Click += (s2, e2) => ShowIncidentForwarding();

            _incView = MakeList("incidents", "Id", "Detected", "Title", "Category", "Status", "Major", "Next report due");
            _incView.Dock = DockStyle.Fill;
            _incView.Visible = true;
            // Docking runs from the last added control to the first: the header takes the top
            // edge, the filter bar goes below it and the list fills the rest.
            _incPanel.Controls.Add(_incView);
            _incPanel.Controls.Add(bar);
            _incPanel.Controls.Add(_incHead);

            // Returns the incident for the first selected row, looked up by the id in its Tag, or
            // null when nothing is selected.
            Func<Incident> sel = () => _incView.SelectedItems.Count == 0 ? null : Incidents.Get((string)_incView.SelectedItems[0].Tag);

            btnNew.Click += (s2, e2) => NewIncident();
            mAi.Click += (s2, e2) =>
            {
                // With a selection the AI reviews that incident; without one it reviews the whole
                // register text.
                Incident inc = sel();
                if (inc != null) AskAiIncident(inc, null);
                else AskAi("Review this computer's ICT incident register for DORA: is anything misclassified, overdue or missing?", IncidentsText(WaveLogins), null);
            };
            btnOpen.Click += (s2, e2) => { Incident inc = sel(); if (inc != null) EditIncident(inc); };
            _incView.DoubleClick += (s2, e2) => { Incident inc = sel(); if (inc != null) EditIncident(inc); };
            btnRep.Click += (s2, e2) =>
            {
                // Uses the selected rows, otherwise every row currently shown, so the filter
                // limits an all-incidents report.
                var targets = (_incView.SelectedItems.Count > 0
                    ? _incView.SelectedItems.Cast<ListViewItem>() : _incView.Items.Cast<ListViewItem>()).ToList();
                if (targets.Count == 0) return;
                // Without a selection the user must confirm the combined report; any answer other
                // than Yes cancels.
                if (_incView.SelectedItems.Count == 0 && MessageBox.Show(this,
                    "No incident selected.\n\nCreate one report with all " + targets.Count + " incidents shown"
                    + (_incFilter.Text.Trim().Length > 0 ? " (filter: " + _incFilter.Text.Trim() + ")" : "") + "?"
                    + "\n\nTip: select one or several incidents (Ctrl / Shift + click) for a report on just those.",
                    "Report (DORA)", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Rows whose id Incidents.Get no longer resolves are dropped; one incident gives a
                // single report, two or more give one combined document.
                var chosen = targets.Select(r => Incidents.Get((string)r.Tag)).Where(inc => inc != null).ToList();
                if (chosen.Count == 1) SaveIncidentReport(chosen[0]);
                else if (chosen.Count > 1) SaveIncidentsReport(chosen);
            };
            Tips.SetToolTip(btnRep, "The report for the notification to the authority - for the selected incident(s); several selected (Ctrl / Shift + click) = one document, each incident on a new page");
            mReg.Click += (s2, e2) =>
            {
                using (SaveFileDialog dlg = new SaveFileDialog { Filter = "CSV|*.csv",
                    FileName = "incident-register-" + Environment.MachineName + "-" + DateTime.Today.ToString("yyyy-MM-dd") + ".csv" })
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        // UTF8Encoding(true) writes a UTF-8 byte order mark at the start of the
                        // file.
                        File.WriteAllText(dlg.FileName, Incidents.RegisterCsv(), new UTF8Encoding(true));
                        _stState.Text = "incident register saved";
                    }
                }
            };
            btnAi.Click += (s2, e2) =>
            {
                Incident inc = sel();
                // This action needs a single incident and only sets a status hint when none is
                // selected.
                if (inc == null) { _stState.Text = "Select an incident first"; return; }
                Busy(true);
                new Thread(() =>
                {
                    string msg;
                    try { ReportBuilder.CreateIncidentAi(inc, ReportBuilder.OpenIn, out msg); }
                    catch (Exception ex) { msg = "Incident report assistant not available: " + ex.Message; }
                    try { BeginInvoke(new Action(() => { Busy(false); _stState.Text = msg; })); } catch { }
                }) { IsBackground = true }.Start();
            };

            // A Windows Forms timer ticks on the UI thread every 10000 ms (10 seconds). It is
            // started here, when the page is built, and keeps refreshing the incident list from
            // then on.
            var incTimer = new System.Windows.Forms.Timer { Interval = 10000 };
            incTimer.Tick += (s2, e2) => RefreshIncidents();
            incTimer.Start();
        }
    }
}
