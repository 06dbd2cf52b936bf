/*
 * Holds the main form's dialogs and helpers for security-scan findings, named IP groups, the
 * read-only MCP AI-access server and the log network filters. Findings come in from the caller and
 * go to ApplyFixes, IgnoreFindings, ShowIgnoredFindings or the report builders. Fix failures
 * collect in the shared _fixErrors list and feed OfferFixProblems. ShowMcpDialog starts and stops
 * _mcp through local delegates, stores port, host, token and on/off with RegSet, and calls
 * SyncMcpFirewall after each change so the inbound allow rule follows the bind address.
 * MatchesLogFilter combines the process, IP and network filters, and MatchesNetFilter reads the
 * '|'-separated filter strings through NetKeys and DestKeys.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns true once the user has confirmed and the fixes have run, even if some failed. It
        /// returns false without elevation, with an empty list or on cancel. Fixes run one after
        /// another on the calling thread. Example: three fixes where one throws give the status
        /// "applied 2 of 3 fix(es)", a warning box, and then a problem report offer.
        /// </summary>
        bool ApplyFixes(IWin32Window owner, List<Finding> todo)
        {
            // Without elevation NeedAdmin handles the notice and nothing is applied.
            if (!_elevated) { NeedAdmin(); return false; }
            if (todo.Count == 0) return false;
            if (MessageBox.Show(owner, "Apply " + todo.Count + " fix(es) now?\n\n- " + string.Join("\n- ", todo.Select(x => x.Title).ToArray()),
                    "Confirm fixes", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return false;
            Cursor = Cursors.WaitCursor;
            // Every access to _fixErrors in this file takes its lock, so the list is cleared under
            // it before the run starts.
            lock (_fixErrors) { _fixErrors.Clear(); }
            foreach (Finding fd in todo)
            {
                // One failing fix does not stop the rest. The error text starts with the finding
                // title and ": ", a prefix that OfferFixProblems later reads back as a possible
                // rule name.
                try { fd.Fix(); }
                catch (Exception ex) { lock (_fixErrors) { _fixErrors.Add(fd.Title + ": " + ex.Message); } }
            }
            // Rules may have changed -> refresh the rule cache in the background.
            try { new Thread(() => _rules.Refresh()) { IsBackground = true }.Start(); } catch { }
            // The cursor is reset before any message box so the dialogs do not show a wait cursor.
            Cursor = Cursors.Default;
            // Takes a snapshot copy under the lock, so the message, the report and the count all
            // work on the same list.
            List<string> errs; lock (_fixErrors) { errs = new List<string>(_fixErrors); }
            if (errs.Count > 0)
                MessageBox.Show(owner, "Some fixes could not be applied:\n\n- " + string.Join("\n- ", errs.ToArray()),
                                "Fix selected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The detailed report is offered only after the user has closed the warning.
            if (errs.Count > 0) OfferFixProblems(todo, errs);
            // Each failing fix adds exactly one error entry, so the difference between the two
            // counts is the number of fixes that succeeded.
            _stState.Text = "applied " + (todo.Count - errs.Count) + " of " + todo.Count + " fix(es)";
            return true;
        }

        // Ignoring findings is gated on elevation, like applying fixes.
        bool IgnoreFindings(IWin32Window owner, List<Finding> pick)
        {
            // NeedAdmin returning true means elevation is missing, and the method then stops. An
            // empty pick returns before any prompt.
            if (pick.Count == 0 || NeedAdmin()) return false;
            if (MessageBox.Show(owner, "Ignore " + pick.Count + " finding(s)? They will not be shown again until you restore them.\n\n- "
                    + string.Join("\n- ", pick.Select(x => x.Title).ToArray()),
                    "Ignore findings", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return false;
            // Suppression is keyed by title, so findings that share a title are hidden together.
            ScanIgnore.Set(pick.Select(x => x.Title), true);
            return true;
        }

        // Browse the suppressed findings and tick the ones to show again.
        bool ShowIgnoredFindings(IWin32Window owner, List<Finding> ignored)
        {
            // Only the button handler sets this flag. It is read after ShowDialog returns, so the
            // caller learns whether anything was un-ignored.
            bool restored = false;
            using (Form f = new Form())
            {
                f.Text = "Ignored findings"; f.Width = 640; f.Height = 360;
                f.StartPosition = FormStartPosition.CenterParent; f.MinimizeBox = false; f.MaximizeBox = false; f.ShowInTaskbar = false;
                CheckedListBox cl = new CheckedListBox();
                cl.Dock = DockStyle.Fill; cl.CheckOnClick = true; cl.IntegralHeight = false;
                // Items are added in the same order as the ignored list, so the CheckedIndices at
                // 72 index straight back into it.
                foreach (Finding x in ignored) cl.Items.Add(SevName[x.Sev] + "  " + x.Title);
                Panel bottom = new Panel(); bottom.Dock = DockStyle.Bottom; bottom.Height = 42;
                Button bShow = new Button(); bShow.Text = "Show ticked again"; bShow.Left = 10; bShow.Top = 7; bShow.Width = 140; bShow.Height = 28;
                bottom.Controls.Add(bShow);
                // The Fill list is added before the Bottom panel, which lets the panel claim its
                // strip and keeps the list from running under the button.
                f.Controls.Add(cl); f.Controls.Add(bottom);
                bShow.Click += delegate
                {
                    List<Finding> pick = new List<Finding>();
                    for (int i = 0; i < cl.CheckedIndices.Count; i++) pick.Add(ignored[cl.CheckedIndices[i]]);
                    // With nothing ticked the click does nothing and the dialog stays open.
                    if (pick.Count == 0) return;
                    // Elevation is checked at click time, and if it is missing the dialog stays
                    // open.
                    if (NeedAdmin()) return;
                    if (MessageBox.Show(owner, "Show " + pick.Count + " finding(s) again?",
                            "Show findings", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                    ScanIgnore.Set(pick.Select(x => x.Title), false);
                    // Closing from inside the handler ends ShowDialog, and the caller receives
                    // true.
                    restored = true; f.Close();
                };
                f.ShowDialog(owner);
            }
            return restored;
        }

        /// <summary>
        /// Clipboard failures are swallowed, and the status text changes only after a successful
        /// copy.
        /// </summary>
        void CopyScanReport(List<Finding> findings)
        {
            try { Clipboard.SetText(ScanReportText(findings)); _stState.Text = "scan report copied"; } catch { }
        }

        void AskScanAi(List<Finding> findings)
        {
            // The question is paired with the same plain-text report that the copy action
            // produces, and the third argument is left null.
            AskAi("Which of these findings should I fix first, why, and are any of them harmless in practice?",
                  ScanReportText(findings), null);
        }

        // Renders one finding (severity, detail, recommended fix) into the detail box.
        static void WriteFindingDetail(RichTextBox detail, Finding fd, Font title, Font body, Font bold, string autoHint)
        {
            // Each segment sets SelectionFont and SelectionColor before AppendText, so the
            // appended text takes that formatting.
            detail.Clear();
            detail.SelectionFont = title; detail.SelectionColor = SevColor[fd.Sev];
            detail.AppendText("[" + SevName[fd.Sev] + "]  " + fd.Title + "\n\n");
            detail.SelectionFont = body; detail.SelectionColor = Color.FromArgb(38, 49, 65);
            detail.AppendText(fd.Detail + "\n\n");
            detail.SelectionFont = bold; detail.SelectionColor = Color.FromArgb(0, 110, 0); detail.AppendText("Fix: ");
            detail.SelectionFont = body; detail.SelectionColor = Color.FromArgb(38, 49, 65);
            // A finding with a null Fix delegate gets the manual-fix note. Otherwise the caller's
            // autoHint is shown in brackets.
            detail.AppendText(fd.Rec + (fd.Fix == null ? "\n\n(No one-click fix - apply this one manually.)" : "\n\n(" + autoHint + ")"));
            // Moves the caret to the start so the box shows the title rather than the end of the
            // text.
            detail.Select(0, 0);
        }

        // Bundle the exact fix errors and the finding list into a paste-ready problem report.
        void OfferFixProblems(List<Finding> todo, List<string> errs)
        {
            // The whole body sits inside a try, so reporting can never turn a fix failure into a
            // crash.
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Security scan > Fix selected: " + errs.Count + " error(s) while applying " + todo.Count + " fix(es).");
                sb.AppendLine();
                sb.AppendLine("Errors (exactly as reported):");
                foreach (string e in errs) sb.AppendLine("- " + e);
                sb.AppendLine();
                sb.AppendLine("Fixes that were applied:");
                foreach (Finding fd in todo)
                {
                    sb.AppendLine("- [" + SevName[fd.Sev] + "] " + fd.Title);
                    // Multi-line detail is re-indented by putting four spaces after each newline.
                    if (!string.IsNullOrEmpty(fd.Detail)) sb.AppendLine("    " + fd.Detail.Replace("\n", "\n    "));
                    if (!string.IsNullOrEmpty(fd.Rec)) sb.AppendLine("    Fix: " + fd.Rec);
                }
                // The remote-address scope LAN-only fixes use, plus the current state of every
                // firewall rule named in the errors.
                sb.AppendLine();
                // Records the remote-address scope, which is also the value SyncMcpFirewall passes
                // to netsh as remoteip.
                sb.AppendLine("Remote addresses a LAN-only fix sets (NetProfile.LanRuleRemoteIps): " + NetProfile.LanRuleRemoteIps);
                // Candidate rule names come from every double-quoted substring of each error, plus
                // the text before the first ": " with its quotes trimmed. Only names FwApi.Find
                // resolves are kept, duplicates are removed case-insensitively, and at most 10
                // remain. Example: `Block SMB: rule "File Sharing" failed` yields "File Sharing";
                // "Block SMB" is kept only if a rule with that name exists.
                List<string> errNames = errs.SelectMany(e => Regex.Matches(e, "\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value))
                    .Concat(errs.Select(e => { int c = e.IndexOf(": ", StringComparison.Ordinal); return c > 0 ? e.Substring(0, c).Trim('"') : null; }))
                    .Where(n => !string.IsNullOrEmpty(n) && FwApi.Find(n) != null)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Take(10).ToList();
                // Appends each resolved rule's current state after its error so the report shows
                // what the fix left behind.
                foreach (string rn in errNames)
                {
                    sb.AppendLine();
                    sb.AppendLine("Firewall rule \"" + rn + "\" now:");
                    sb.Append(ProblemReport.RuleDump(rn));
                }
                // Key by the error text with numbers masked (different texts are different problems).
                ProblemReport.Offer("Security scan > Fix selected",
                    errs.Count == 1 ? "A security-scan fix could not be applied" : errs.Count + " security-scan fixes could not be applied",
                    sb.ToString(), null,
                    "scan-fix|" + string.Join("|", errs.Select(e => Regex.Replace(e, @"\d+", "#")).OrderBy(e => e).ToArray()));
            }
            catch { /* never let fix-error reporting itself throw */ }
        }

        /// <summary>
        /// Builds the text shared by the clipboard copy and the AI question. A header with the
        /// machine name and local time to the minute comes first, then four lines per finding:
        /// severity and title, detail, fix, and a blank line.
        /// </summary>
        string ScanReportText(List<Finding> findings)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Quametix security scan - " + Environment.MachineName + " - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine();
            foreach (Finding fd in findings)
            {
                sb.AppendLine("[" + SevName[fd.Sev] + "] " + fd.Title);
                sb.AppendLine(fd.Detail);
                sb.AppendLine("Fix: " + fd.Rec);
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Finds every ordinal occurrence of tag in the box's plain text and makes it bold in
        /// colour c. Advancing idx by the tag length means overlapping matches are not coloured
        /// twice. Example: tag "[HIGH]" at 0 and 40 selects 0..6 and 40..46.
        /// </summary>
        static void ColorTags(RichTextBox rtb, string tag, Color c)
        {
            int idx = 0; string txt = rtb.Text;
            while ((idx = txt.IndexOf(tag, idx, StringComparison.Ordinal)) >= 0)
            {
                rtb.Select(idx, tag.Length);
                rtb.SelectionColor = c; rtb.SelectionFont = new Font(rtb.Font, FontStyle.Bold);
                idx += tag.Length;
            }
            // Clears the selection so later typing or appending does not inherit the last tag's
            // formatting.
            rtb.Select(0, 0);
        }

        // Named reusable IP sets, picked later in a rule's address dropdown.
        void ShowGroupsDialog()
        {
            // Edits stay in the text box until saveCurrent writes them under the name in current.
            // Changing the selection, creating, importing, exporting and closing all save first,
            // so typed entries are not lost.
            using (Form f = new Form())
            {
                f.Text = "IP address groups"; f.Width = 640; f.Height = 460;
                f.StartPosition = FormStartPosition.CenterParent; f.FormBorderStyle = FormBorderStyle.Sizable; f.MinimizeBox = false;
                f.Controls.Add(new Label { Left = 12, Top = 10, Width = 600,
                    Text = "Define a named group of IPs / ranges / subnets, then pick it in a rule's Address dropdown (Remote or Local)." });
                ListBox groups = new ListBox { Left = 12, Top = 36, Width = 200, Height = 330, IntegralHeight = false };
                f.Controls.Add(new Label { Left = 224, Top = 36, Width = 380, Text = "Entries (one per line - IP, 1.2.3.4-1.2.3.9, or 1.2.3.0/24):" });
                TextBox entries = new TextBox { Left = 224, Top = 58, Width = 388, Height = 308, Multiline = true,
                    ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9), WordWrap = false };
                f.Controls.Add(groups); f.Controls.Add(entries);
                // Name of the group whose entries are in the text box. Null means none is selected
                // and nothing gets saved.
                string current = null;
                // Rebuilds the list from IpGroups.Names and reselects the previous name if it
                // still exists, otherwise it clears the entries. Setting SelectedIndex fires the
                // selection handler, which reloads the text from IpGroups.
                Action reload = () =>
                {
                    string prev = current;
                    groups.Items.Clear(); foreach (string g in IpGroups.Names) groups.Items.Add(g);
                    int want = prev != null ? groups.Items.IndexOf(prev) : -1;
                    if (want >= 0) groups.SelectedIndex = want; else entries.Clear();
                };
                // Stores the raw lines; parsing and checking are left to IpGroups.Set.
                Action saveCurrent = () => { if (current != null) IpGroups.Set(current, entries.Lines); };
                reload();
                groups.SelectedIndexChanged += delegate
                {
                    // The old group must be saved before current changes on the next line, or its
                    // edits would be written under the new name.
                    saveCurrent();
                    current = groups.SelectedItem as string;
                    entries.Text = current != null ? string.Join(Environment.NewLine, IpGroups.Get(current)) : "";
                };
                int bx = 12;
                // Places buttons left to right on one row, advancing bx by width plus a 6-pixel
                // gap. Example: New at 12, Rename at 78, Delete at 156, Import... at 228,
                // Export... at 314.
                Action<string, int, Action> btn = (text, w, act) =>
                {
                    Button b = new Button(); b.Text = text; b.Left = bx; b.Top = 402; b.Width = w; b.Height = 26;
                    bx += w + 6; b.Click += delegate { act(); }; f.Controls.Add(b);
                };
                btn("New", 60, delegate
                {
                    string n = Prompt("Group name:", "New group", "");
                    if (string.IsNullOrEmpty(n)) return;
                    // Items.Contains compares with string equality, so names that differ only in
                    // case count as different.
                    if (groups.Items.Contains(n)) { MessageBox.Show(f, "A group named \"" + n + "\" already exists."); return; }
                    // Saves the previous group, creates the empty group, then selects it. The
                    // selection handler then loads its empty entry list.
                    saveCurrent(); IpGroups.Set(n, new string[0]); groups.Items.Add(n);
                    groups.SelectedItem = n;
                });
                btn("Rename", 72, delegate
                {
                    if (current == null) return;
                    string n = Prompt("Rename \"" + current + "\" to:", "Rename group", current);
                    if (string.IsNullOrEmpty(n) || n == current) return;
                    if (groups.Items.Contains(n)) { MessageBox.Show(f, "A group named \"" + n + "\" already exists."); return; }
                    // current is updated before reload so reload reselects the renamed group
                    // instead of clearing the box. The selection event then saves the text under
                    // the new name.
                    IpGroups.Rename(current, n); current = n; reload(); groups.SelectedItem = n;
                });
                btn("Delete", 66, delegate
                {
                    if (current == null) return;
                    string n = current;
                    if (MessageBox.Show(f, "Delete group \"" + n + "\"?", "Delete group",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
                    // current is nulled before Remove and reload so no saveCurrent call can write
                    // the deleted group back.
                    current = null; IpGroups.Remove(n); reload();
                });
                btn("Import...", 80, delegate
                {
                    using (OpenFileDialog d = new OpenFileDialog())
                    {
                        d.Title = "Import IP groups"; d.Filter = "Text files|*.txt|All files|*.*";
                        if (d.ShowDialog(f) != DialogResult.OK) return;
                        // Saves typed edits before importing so they are in IpGroups before it
                        // changes.
                        saveCurrent(); IpGroups.ImportFrom(d.FileName);
                        // Reloads the open group's text, since the import may have changed it,
                        // before reload rebuilds the name list.
                        if (current != null) entries.Text = string.Join(Environment.NewLine, IpGroups.Get(current));
                        reload();
                    }
                });
                btn("Export...", 80, delegate
                {
                    using (SaveFileDialog d = new SaveFileDialog())
                    {
                        d.Title = "Export IP groups"; d.Filter = "Text files|*.txt|All files|*.*"; d.FileName = "Groups.txt";
                        if (d.ShowDialog(f) != DialogResult.OK) return;
                        // Saves first so the exported file includes edits not yet committed.
                        saveCurrent(); IpGroups.ExportTo(d.FileName);
                    }
                });
                // Commit the group being edited when the dialog closes.
                f.FormClosing += delegate { saveCurrent(); };
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Returns the trimmed text on OK and null on Cancel or close. Enter and Esc map to OK and
        /// Cancel, and callers must still reject an empty string.
        /// </summary>
        string Prompt(string label, string title, string def)
        {
            using (Form f = new Form())
            {
                f.Text = title; f.Width = 380; f.Height = 150; f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent; f.MaximizeBox = false; f.MinimizeBox = false;
                f.Controls.Add(new Label { Left = 12, Top = 14, Width = 350, Text = label });
                TextBox tb = new TextBox { Left = 12, Top = 40, Width = 350, Text = def ?? "" };
                f.Controls.Add(tb);
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 196, Top = 74, Width = 80 };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 282, Top = 74, Width = 80 };
                f.Controls.Add(ok); f.Controls.Add(cancel);
                f.AcceptButton = ok; f.CancelButton = cancel;
                return f.ShowDialog(this) == DialogResult.OK ? tb.Text.Trim() : null;
            }
        }

        /// <summary>
        /// Settings live under McpOn, McpPort, McpHost and McpToken. Each control handler persists
        /// its value, restarts the server if needed and calls refresh, so the endpoint text always
        /// shows the live state.
        /// </summary>
        void ShowMcpDialog()
        {
            // _mcp must exist before its Running state is read for the checkbox.
            if (_mcp == null) SetupMcp();
            using (Form f = new Form())
            {
                Button btnToken;
                f.Text = "AI access (MCP server)"; f.Width = 680; f.Height = 500;
                f.StartPosition = FormStartPosition.CenterParent; f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false; f.MinimizeBox = false;
                f.Controls.Add(new Label { Left = 14, Top = 12, Width = 640, Height = 48,
                    Text = "Lets an AI (Claude, Codex, or any MCP client) READ the firewall data you see here - log, rules, bans, ports, connections - so it can answer questions and make recommendations. It is READ-ONLY and never changes anything." });
                // Checked is set here, before CheckedChanged is wired at 418, so opening the
                // dialog does not start or stop the server.
                CheckBox chkEnable = new CheckBox { Left = 16, Top = 64, Width = 150, Text = "Enable server", Checked = _mcp.Running };
                f.Controls.Add(chkEnable);
                f.Controls.Add(new Label { Left = 190, Top = 66, Width = 90, Text = "Port:" });
                // Falls back to port 8731 when no port has been saved.
                TextBox txtPort = new TextBox { Left = 284, Top = 63, Width = 70, Text = RegInt("McpPort", 8731).ToString() };
                f.Controls.Add(txtPort);
                btnToken = new Button { Left = 380, Top = 62, Width = 120, Text = "New token" };
                f.Controls.Add(btnToken);
                // Bind-address picker: loopback (this PC only) or any LAN address this PC owns.
                f.Controls.Add(new Label { Left = 16, Top = 100, Width = 130, Text = "Listen on:" });
                ComboBox cbHost = new ComboBox { Left = 150, Top = 97, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
                cbHost.Items.Add("127.0.0.1");
                foreach (string ip in LanIps()) cbHost.Items.Add(ip);
                // A running server shows its actual bind host; otherwise the saved host is shown.
                string curHost = _mcp.Running ? _mcp.BindHost : RegStr("McpHost", "127.0.0.1");
                cbHost.SelectedItem = curHost;
                // If that host is not in the list, for example because an adapter has gone, the
                // combo falls back to loopback at index 0.
                if (cbHost.SelectedIndex < 0) cbHost.SelectedIndex = 0;
                f.Controls.Add(cbHost);
                f.Controls.Add(new Label { Left = 360, Top = 94, Width = 300, Height = 30, ForeColor = Color.DimGray,
                    Text = "127.0.0.1 = this PC only (safest). A LAN/VPN address lets other PCs on your network connect." });
                f.Controls.Add(new Label { Left = 16, Top = 128, Width = 640, Text = "Endpoint + setup for any MCP client (copy what you need):" });
                TextBox cmdBox = new TextBox { Left = 16, Top = 148, Width = 644, ReadOnly = true, Multiline = true,
                    Height = 250, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9), WordWrap = false };
                f.Controls.Add(cmdBox);
                Label lblStatus = new Label { Left = 16, Top = 406, Width = 644, Height = 40, ForeColor = Color.DimGray };
                f.Controls.Add(lblStatus);

                string lastErr = null;             // why the server last refused to start (licence, port in use)
                // Rebuilds the setup text and the status line from the server's live state. Every
                // change handler calls it.
                Action refresh = delegate
                {
                    if (_mcp != null && _mcp.Running)
                    {
                        string host = _mcp.BindHost ?? "127.0.0.1";
                        string url = McpUrlFor(false);     // http://<host>:<port>/<token>/ - the token is the first path segment
                        bool anyIface = (host != "127.0.0.1");   // bound to a LAN/VPN address of this PC
                        // Which hosts to hand out setup commands for: the server listens on one address only.
                        List<string> urls = new List<string>();
                        // The list always holds exactly one address, the one the server is bound
                        // to.
                        urls.Add(url);

                        StringBuilder setupText = new StringBuilder();
                        setupText.AppendLine("Quametix MCP server - setup commands");
                        setupText.AppendLine("(the token is part of the address - keep the address secret;");
                        setupText.AppendLine(" \"New token\" makes the old address stop working)");
                        setupText.AppendLine();
                        setupText.AppendLine("USE THE ADDRESS THE OTHER MACHINE CAN REACH - not 127.0.0.1 on another machine");
                        setupText.AppendLine("unless the AI client (or an SSH remote port-forward) is running ON THIS PC.");
                        foreach (string u in urls) setupText.AppendLine("  endpoint: " + u);
                        setupText.AppendLine();
                        setupText.AppendLine("ANY MCP CLIENT - Streamable HTTP (JSON-RPC 2.0 by POST), the URL is all it needs (no header):");
                        foreach (string u in urls)
                            setupText.AppendLine("    " + u);
                        setupText.AppendLine();
                        setupText.AppendLine("CLAUDE CODE - one command:");
                        foreach (string u in urls)
                            setupText.AppendLine(@"  claude mcp add --transport http quametix " + u);
                        setupText.AppendLine();
                        setupText.AppendLine("CLAUDE DESKTOP - add to claude_desktop_config.json (mcpServers):");
                        // Config-file snippets use the first address only.
                        setupText.AppendLine(@"  ""quametix"": { ""url"": """ + urls[0] + @""" }");
                        setupText.AppendLine();
                        setupText.AppendLine("CODEX (CLI) - ~/.codex/config.toml:");
                        setupText.AppendLine("  [mcp_servers.quametix]");
                        setupText.AppendLine("  url = \"" + urls[0] + "\"");
                        setupText.AppendLine();
                        setupText.AppendLine("Only this PC and LAN / VPN (private) addresses are served; a wrong token gets 401 Unauthorized.");
                        setupText.AppendLine();
                        setupText.AppendLine("All tools are read-only:  about_quametix, firewall_status, security_scan, recent_log, list_rules, list_bans,");
                        setupText.AppendLine("  list_connections, list_listening_ports, recent_port_scans, inbound_probe_summary, recent_failed_logins,");
                        setupText.AppendLine("  vpn_users, outbound_decisions, network_adapters, web_server, protection_settings, firewall_changes,");
                        setupText.AppendLine("  security_report, incidents, ftp_server, check_program.  Prompts: security_review, why_blocked, who_is_talking.");
                        cmdBox.Text = setupText.ToString();
                        // For a LAN bind the extra hint is added only when FwApi.Enabled reports
                        // the Public profile as off.
                        lblStatus.Text = "Endpoint: " + url
                            + (anyIface ? "   - reachable from the LAN - Quametix adds a firewall allow rule for MCP automatically"
                                         + (FwApi.Enabled("public") == false ? " (Windows' Public firewall profile is OFF, so you may also need to allow TCP " + _mcp.Port + " manually)" : "")
                                 : "         - reachable from THIS PC only");
                    }
                    else
                    {
                        cmdBox.Text = "(Start the server to see the endpoint and commands.)";
                        lblStatus.Text = lastErr != null ? "The server is not running: " + lastErr
                            : "Tick \"Enable server\" to start it on the address in the \"Listen on\" box; the endpoint and the setup commands are then shown here.";
                    }
                };
                // (Re)starts the server with the saved token; what it refuses (licence, port in use) is shown and the switch goes off.
                Action<int, string> start = delegate(int p, string host)
                {
                    // A token is created and stored only if none exists, so restarts keep the same
                    // address.
                    string tok = RegStr("McpToken", "");
                    if (string.IsNullOrEmpty(tok)) { tok = McpServer.NewToken(); RegSet("McpToken", tok); }
                    // Start returns null on success, or a reason text that is kept for the status
                    // line.
                    lastErr = _mcp.Start(p, tok, host);
                    // Syncing even after a failed start removes a stale allow rule, because
                    // SyncMcpFirewall adds a rule only for a running non-loopback bind.
                    SyncMcpFirewall();
                    if (lastErr == null)
                    {
                        RegSet("McpOn", 1); RegSet("McpPort", _mcp.Port); RegSet("McpHost", host);   // starts again with the window
                        _stState.Text = "AI access: ON (" + _mcp.BindHost + ":" + _mcp.Port + ")";
                        return;
                    }
                    _stState.Text = "AI access: " + lastErr;
                    MessageBox.Show(f, "Could not start the server: " + lastErr, "AI access", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Unticking fires CheckedChanged, which runs doEnable's stop path: the server
                    // stops, McpOn becomes 0, the rule is removed and the view refreshes.
                    chkEnable.Checked = false;
                };
                Action doEnable = delegate
                {
                    if (_mcp == null) SetupMcp();
                    if (chkEnable.Checked)
                    {
                        // A port that does not parse falls back to 8731.
                        int p; if (!int.TryParse(txtPort.Text.Trim(), out p)) p = 8731;
                        string host = cbHost.SelectedItem as string ?? "127.0.0.1";
                        start(p, host);
                    }
                    else { _mcp.Stop(); RegSet("McpOn", 0); _stState.Text = "AI access: off"; SyncMcpFirewall(); }
                    refresh();
                };
                Action applyPort = delegate
                {
                    // Runs on Leave, on Enter and on closing, so the typed port is kept however
                    // the user leaves the box.
                    int p; if (!int.TryParse(txtPort.Text.Trim(), out p)) p = 8731;
                    RegSet("McpPort", p);                   // always persist the typed value
                    // The host comes from the combo first, then from the current bind.
                    if (_mcp.Running && p != _mcp.Port) { string host = cbHost.SelectedItem as string ?? _mcp.BindHost; start(p, host); refresh(); }   // only reapplies if running
                };
                txtPort.Leave += delegate { applyPort(); };
                // SuppressKeyPress stops the Enter key from reaching the text box after the port
                // is applied.
                txtPort.KeyDown += delegate(object sender, KeyEventArgs ke) { if (ke.KeyCode == Keys.Enter) { ke.SuppressKeyPress = true; applyPort(); } };
                // Persist the typed port when the dialog closes.
                f.FormClosing += delegate { applyPort(); };
                // The chosen host is stored at once. The server restarts only if it is running,
                // using the port typed in the box.
                cbHost.SelectedIndexChanged += delegate
                {
                    string host = cbHost.SelectedItem as string ?? "127.0.0.1";
                    RegSet("McpHost", host);
                    if (_mcp != null && _mcp.Running) { int p; if (!int.TryParse(txtPort.Text.Trim(), out p)) p = 8731; start(p, host); }
                    refresh();
                };
                chkEnable.CheckedChanged += delegate { doEnable(); };
                // The new token is stored before start, which reads it back with RegStr. A running
                // server restarts on the same port and host, so only the new address works.
                btnToken.Click += delegate { RegSet("McpToken", McpServer.NewToken()); if (_mcp.Running) start(_mcp.Port, _mcp.BindHost); MessageBox.Show(f, "New token generated. The old address stops working: give your AI tool the new address shown here.", "AI access", MessageBoxButtons.OK, MessageBoxIcon.Information); refresh(); };
                refresh();
                f.ShowDialog(this);
            }
        }

        // A LAN/VPN address this PC actually owns, so a bind can only target real interfaces
        // (no DNS lookup, no guessing an address that is not local).
        static string LanIp() { var l = LanIps(); return l.Count > 0 ? l[0] : "127.0.0.1"; }
        /// <summary>
        /// Collects IPv4 addresses of interfaces that are up, skipping loopback, non-private
        /// addresses per NetProfile.IsPrivate and 169.254 link-local addresses. Duplicates are
        /// dropped and enumeration order is kept. An exception returns whatever was gathered before
        /// it.
        /// </summary>
        static List<string> LanIps()
        {
            List<string> outp = new List<string>();
            try
            {
                foreach (System.Net.NetworkInformation.NetworkInterface nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    foreach (System.Net.NetworkInformation.UnicastIPAddressInformation u in nic.GetIPProperties().UnicastAddresses)
                    {
                        // Private IPv4 only - never publish a public/WAN address as the AI server bind target.
                        if (u.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                        if (System.Net.IPAddress.IsLoopback(u.Address)) continue;
                        string ip = u.Address.ToString();
                        if (NetProfile.IsPrivate(ip) && !ip.StartsWith("169.254.") && !outp.Contains(ip)) outp.Add(ip);
                    }
                }
            }
            catch { }
            return outp;
        }

        // Open (or close) the Windows Firewall hole for the AI-access MCP port, matching the chosen
        // bind address. Loopback-only needs no hole; only LAN/VPN binds do.
        void SyncMcpFirewall()
        {
            // Without elevation the firewall is left unchanged.
            if (!_elevated) return;
            RunNetsh("advfirewall firewall delete rule name=\"Quametix AI access (MCP)\"");
            if (_mcp == null || !_mcp.Running || string.IsNullOrEmpty(_mcp.BindHost) || _mcp.BindHost == "127.0.0.1") return;
            // remoteip scopes the accept to private networks only -- a VPN-facing bind must not
            // become reachable from arbitrary non-VPN sources on a second NIC.
            RunNetsh("advfirewall firewall add rule name=\"Quametix AI access (MCP)\" dir=in action=allow protocol=tcp localport=" + _mcp.Port
                + " localip=" + _mcp.BindHost + " remoteip=" + NetProfile.LanRuleRemoteIps + " program=\"" + Application.ExecutablePath
                + "\" profile=any enable=yes description=\"Quametix: read-only AI access from LAN/VPN addresses only\"");
        }

        // lower-case exe name for a connection/event, e.g. "browsercore.exe"; "" if unknown
        static string ProcNameOf(FwEvent fe)
        {
            // A null event, an empty process or "-" means unknown. The NT path is converted to a
            // DOS path before the file name is taken, and any exception also gives "".
            if (fe == null || string.IsNullOrEmpty(fe.Process) || fe.Process == "-") return "";
            try { return Path.GetFileName(NtPath.ToDos(fe.Process)).ToLowerInvariant(); }
            catch { return ""; }
        }

        // whole-row test against the log browsing filters (process, IP, network)
        bool MatchesLogFilter(FwEvent fe)
        {
            // A null filter means that filter is not applied. The IP filter matches either end of
            // the connection.
            return (_logProcFilter == null || ProcNameOf(fe) == _logProcFilter)
                && (_logIpFilter == null || fe.SrcIp == _logIpFilter || fe.DstIp == _logIpFilter)
                && MatchesNetFilter(fe);
        }

        HashSet<string> NetKeys()
        {
            // Network keys compare case-insensitively, while DestKeys uses the default
            // case-sensitive comparer.
            return new HashSet<string>(((_logNetFilter ?? "")).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
        }

        // Destination filter tokens: "lan" and/or "internet".
        HashSet<string> DestKeys()
        {
            return new HashSet<string>((_logDestFilter ?? "").Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
        }

        // No filter -> every event matches.
        bool MatchesNetFilter(FwEvent fe)
        {
            // A null event passes every filter.
            if (fe == null) return true;
            bool inbound = string.Equals(fe.Direction, "Inbound", StringComparison.OrdinalIgnoreCase);
            // For inbound traffic the source is the remote peer, otherwise the destination.
            string remoteIp = inbound ? fe.SrcIp : fe.DstIp;
            HashSet<string> destKeys = DestKeys();
            bool remoteIsPrivate = NetProfile.IsPrivate(remoteIp);
            // Single-option case only: with BOTH on this is "show everything" by definition, so
            // it falls through to the normal no-filter check below instead of hiding anything.
            if (destKeys.Count == 1)
            {
                if (destKeys.Contains("lan") && !remoteIsPrivate) return false;
                if (destKeys.Contains("internet") && (remoteIsPrivate || string.IsNullOrEmpty(remoteIp) || remoteIp == "-")) return false;
            }
            var keys = NetKeys();
            // Once the destination check has passed, no network keys means a match.
            if (keys.Count == 0) return true;
            string prof, adapter;
            // The local address is passed first and the remote second, whichever way the traffic
            // flowed.
            NetProfile.Classify(inbound ? fe.DstIp : fe.SrcIp, inbound ? fe.SrcIp : fe.DstIp, out adapter, out prof);
            // The event matches when its classified profile or adapter appears among the keys with
            // its prefix; otherwise it is hidden.
            if (prof.Length > 0 && keys.Contains("profile:" + prof)) return true;
            if (adapter.Length > 0 && keys.Contains("adapter:" + adapter)) return true;
            return false;
        }

        static string NetFilterLabel(string f)
        {
            if (f == null) return "";
            // Both prefixes are eight characters long, so Substring(8) strips either one. Example:
            // "adapter:Ethernet" gives "Ethernet".
            if (f.StartsWith("profile:")) return f.Substring(8);
            if (f.StartsWith("adapter:")) return f.Substring(8);
            return f;
        }

        string CombinedNetLabel()
        {
            // Example: net filter "profile:Domain|adapter:Wi-Fi" with dest filter "lan" gives
            // "Domain + Wi-Fi + LAN only". With both destination keys set, no destination label is
            // added.
            List<string> parts = NetKeys().Select(NetFilterLabel).ToList();
            HashSet<string> destKeys = DestKeys();
            if (destKeys.Count == 1) parts.Add(destKeys.Contains("lan") ? "LAN only" : "internet only");
            return string.Join(" + ", parts.ToArray());
        }
    }
}
