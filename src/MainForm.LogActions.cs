/*
 * Gives the main window its web/flood and failed-login settings dialogs, its handlers for firewall
 * changes and scan detections, its Port Scans filtering, and its ban, rule and program-block
 * actions. The settings dialogs build controls in code, show them modally, and write a setting
 * back to EngineSettings only when it differs from the stored value. The change and scan handlers
 * add entries to shared lists (_fwChanges, _logHistory, _queue, _recentLog, _recentScans), each
 * under its own lock, and hand screen refreshes to the UI thread through BeginInvoke.
 * ApplyScanFilter sets _scanDirty, and ScanBatchUpdate clears it and then refreshes the column
 * widths, summary and count label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.Linq;
namespace WinFwView
{
    public partial class MainForm : Form
    {
        void ShowWebSettings()
        {
            // The form is created before the try so that the finally disposes it on every exit,
            // including the early return after Cancel or a failed NeedAdmin check.
            Form dlg = new Form { Text = "Web & flood protection", ClientSize = new Size(560, 500), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false };
            try
            {
            GroupBox g1 = new GroupBox { Text = "Connection flood (any open port)", Left = 12, Top = 10, Width = 536, Height = 92 };
            dlg.Controls.Add(g1);
            CheckBox cbRate = new CheckBox { Left = 12, Top = 22, Width = 500, Text = "Ban an internet address that opens too many connections", Checked = EngineSettings.RateBan };
            g1.Controls.Add(cbRate);
            g1.Controls.Add(new Label { Left = 30, Top = 52, Width = 90, Text = "more than" });
            // Minimum and Maximum come before Value in the initializer because NumericUpDown
            // throws if Value lies outside its range, so a stored RateLimit outside 30..100000
            // would throw here; the same holds for the other spinners.
            NumericUpDown nRl = new NumericUpDown { Left = 120, Top = 49, Width = 70, Minimum = 30, Maximum = 100000, Value = EngineSettings.RateLimit };
            g1.Controls.Add(nRl);
            g1.Controls.Add(new Label { Left = 196, Top = 52, Width = 330, Text = "TCP connections per minute (normal visitors: well below 100)" });

            GroupBox g2 = new GroupBox { Text = "Web server logs", Left = 12, Top = 110, Width = 536, Height = 330 };
            dlg.Controls.Add(g2);
            CheckBox cbWeb = new CheckBox { Left = 12, Top = 22, Width = 500, Text = "Ban addresses that probe or attack the web server", Checked = EngineSettings.WebBan };
            g2.Controls.Add(cbWeb);
            g2.Controls.Add(new Label { Left = 30, Top = 52, Width = 60, Text = "Ban after" });
            NumericUpDown nWF = new NumericUpDown { Left = 92, Top = 49, Width = 60, Minimum = 3, Maximum = 10000, Value = EngineSettings.WebFailures };
            g2.Controls.Add(nWF);
            g2.Controls.Add(new Label { Left = 158, Top = 52, Width = 150, Text = "errors (400/401/403/404) in" });
            NumericUpDown nWW = new NumericUpDown { Left = 312, Top = 49, Width = 60, Minimum = 1, Maximum = 1440, Value = EngineSettings.WebWindowMin };
            g2.Controls.Add(nWW);
            g2.Controls.Add(new Label { Left = 378, Top = 52, Width = 60, Text = "minutes" });
            CheckBox cbSig = new CheckBox { Left = 30, Top = 80, Width = 490, Text = "Ban at once for attack patterns (/.env, /.git/, ../, ${jndi:, /etc/passwd ...)", Checked = EngineSettings.WebSignatures };
            g2.Controls.Add(cbSig);
            // The detected servers only feed the informational label below; nothing is saved from
            // them.
            List<WebServerInfo> servers = WebServers.Detect();
            // Each server shows its log count, or its Hint when it has none, e.g. "Found: X - 2
            // log(s);  Y - no access log (hint)".
            g2.Controls.Add(new Label { Left = 12, Top = 110, Width = 512, Height = 70, ForeColor = Color.DimGray,
                Text = servers.Count == 0 ? "No web server found on this computer (IIS, Caddy, nginx, Apache)."
                    : "Found: " + string.Join(";  ", servers.Select(w => w.Title + (w.Logs.Count > 0 ? " - " + w.Logs.Count + " log(s)" : " - no access log (" + w.Hint + ")"))) });
            g2.Controls.Add(new Label { Left = 12, Top = 184, Width = 512, Text = "More access logs - one per line (a file, or a folder: its newest *.log is read):" });
            TextBox tbLogs = new TextBox { Left = 12, Top = 204, Width = 420, Height = 90, Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9f) };
            // WebLogs is stored as one semicolon-separated string and is shown one path per line,
            // e.g. "a.log; b.log;" becomes "a.log" and "b.log" on two lines.
            tbLogs.Text = string.Join("\r\n", EngineSettings.WebLogs.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()));
            g2.Controls.Add(tbLogs);
            Button bAdd = new Button { Text = "Add file...", Left = 440, Top = 204, Width = 84, Height = 26 };
            g2.Controls.Add(bAdd);
            // A line break is added before the chosen file only when the box already holds
            // non-blank text, so no empty first line appears.
            bAdd.Click += (s, e) => { using (OpenFileDialog o = new OpenFileDialog { Title = "Add an access log", Filter = "Logs|*.log;*.txt|All files|*.*" }) if (o.ShowDialog(dlg) == DialogResult.OK) tbLogs.Text += (tbLogs.Text.Trim().Length == 0 ? "" : "\r\n") + o.FileName; };
            g2.Controls.Add(new Label { Left = 12, Top = 298, Width = 512, Height = 28, ForeColor = Color.FromArgb(160, 90, 0), Text = "Behind a reverse proxy or CDN: whitelist the proxy's addresses - otherwise all visitors look like one address." });

            Button b0 = new Button { Text = "Default", Left = 12, Top = 456, Width = 85, Height = 28 };
            // Default only resets the controls to fixed values; nothing is saved until OK is
            // pressed.
            b0.Click += (s, e) => { cbRate.Checked = false; nRl.Value = 300; cbWeb.Checked = false; nWF.Value = 30; nWW.Value = 10; cbSig.Checked = true; tbLogs.Text = ""; };
            Button bOk = new Button { Text = "OK", Left = 372, Top = 456, Width = 85, Height = 28, DialogResult = DialogResult.OK };
            Button bNo = new Button { Text = "Cancel", Left = 463, Top = 456, Width = 85, Height = 28, DialogResult = DialogResult.Cancel };
            dlg.Controls.AddRange(new Control[] { b0, bOk, bNo });
            dlg.AcceptButton = bOk; dlg.CancelButton = bNo;
            // Cancel, or NeedAdmin returning true, ends the method without writing any setting;
            // the finally still disposes the dialog.
            if (dlg.ShowDialog(this) != DialogResult.OK || NeedAdmin()) return;
            // Each setting is assigned only when its value changed, so unchanged settings are not
            // written again.
            if (cbRate.Checked != EngineSettings.RateBan) EngineSettings.RateBan = cbRate.Checked;
            if ((int)nRl.Value != EngineSettings.RateLimit) EngineSettings.RateLimit = (int)nRl.Value;
            if (cbWeb.Checked != EngineSettings.WebBan) EngineSettings.WebBan = cbWeb.Checked;
            if ((int)nWF.Value != EngineSettings.WebFailures) EngineSettings.WebFailures = (int)nWF.Value;
            if ((int)nWW.Value != EngineSettings.WebWindowMin) EngineSettings.WebWindowMin = (int)nWW.Value;
            if (cbSig.Checked != EngineSettings.WebSignatures) EngineSettings.WebSignatures = cbSig.Checked;
            // Reverses the display format: splits on CR and LF, drops empty and all-blank lines
            // and trims, e.g. "a.log\r\n\r\n  b.log " becomes "a.log;b.log".
            string logsNew = string.Join(";", tbLogs.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0));
            if (logsNew != EngineSettings.WebLogs) EngineSettings.WebLogs = logsNew;
            _stState.Text = "web && flood protection saved" + (cbWeb.Checked ? "" : " (web protection off)");
            // The web panel's header is refreshed only while that panel is visible.
            if (_webPanel.Visible) UpdateWebHead();
            }
            finally { if (dlg != null) dlg.Dispose(); }
        }

        void ShowLoginSettings()
        {
            // Same structure as the web dialog: build, show modally, copy changed values into
            // EngineSettings, dispose in the finally.
            Form dlg = new Form { Text = "Failed-login protection", ClientSize = new Size(470, 290), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false };
            try
            {
            dlg.Controls.Add(new Label { Left = 14, Top = 12, Width = 442, Height = 64,
                Text = "Quametix watches Windows for failed logins - RDP, Windows/OWA logons, the VPN (Routing and Remote Access / NPS), SQL Server, MySQL, PostgreSQL, Exchange SMTP, SSH, VNC and hMailServer - and bans an internet address that fails too often. LAN addresses and whitelisted addresses are never banned." });
            CheckBox cbOn = new CheckBox { Left = 16, Top = 84, Width = 420, Text = "Ban an address after too many failed logins", Checked = EngineSettings.LoginBan };
            dlg.Controls.Add(cbOn);
            dlg.Controls.Add(new Label { Left = 34, Top = 118, Width = 70, Text = "Ban after" });
            // The failure count accepts 1..100; 1 also brings up the warning label below.
            NumericUpDown nN = new NumericUpDown { Left = 108, Top = 115, Width = 55, Minimum = 1, Maximum = 100, Value = EngineSettings.LoginFailures };
            dlg.Controls.Add(nN);
            Label warn1 = new Label { Left = 34, Top = 182, Width = 420, Height = 20, ForeColor = Color.FromArgb(190, 90, 0), Text = "1 = banned on the FIRST wrong password - also your own typo when logging in from the internet." };
            dlg.Controls.Add(warn1);
            // The handler keeps the warning in step with later edits; the next line sets its
            // starting state, because assigning Value in the initializer happened before the
            // handler was attached.
            nN.ValueChanged += (s, e) => warn1.Visible = nN.Value == 1;
            warn1.Visible = nN.Value == 1;
            dlg.Controls.Add(new Label { Left = 168, Top = 118, Width = 90, Text = "failures within" });
            NumericUpDown nH = new NumericUpDown { Left = 262, Top = 115, Width = 55, Minimum = 1, Maximum = 168, Value = EngineSettings.LoginWindowHours };
            dlg.Controls.Add(nH);
            dlg.Controls.Add(new Label { Left = 322, Top = 118, Width = 60, Text = "hours" });
            dlg.Controls.Add(new Label { Left = 34, Top = 148, Width = 420, Height = 36, ForeColor = Color.DimGray,
                Text = "The ban length is the one set for port scanners (Port Scans > Detection settings); repeat offenders get longer bans." });
            CheckBox cbIpsec = new CheckBox { Left = 16, Top = 210, Width = 440, Text = "Also count failed VPN key exchanges (IPsec / L2TP)", Checked = EngineSettings.LoginIpsec };
            Tips.SetToolTip(cbIpsec, "Bans addresses that keep failing the IPsec key exchange (wrong pre-shared key / certificate, or VPN scanners).\nPut your own FIXED addresses (offices, servers, partners) on the whitelist first -\na misconfigured own VPN link would otherwise be banned.");
            dlg.Controls.Add(cbIpsec);
            Button b0 = new Button { Text = "Default", Left = 14, Top = 250, Width = 85, Height = 28 };
            // Default resets the on/off box, the count and the window, and leaves the IPsec box as
            // it is.
            b0.Click += (s, e) => { cbOn.Checked = false; nN.Value = 10; nH.Value = 24; };
            Button bOk = new Button { Text = "OK", Left = 280, Top = 250, Width = 85, Height = 28, DialogResult = DialogResult.OK };
            Button bNo = new Button { Text = "Cancel", Left = 371, Top = 250, Width = 85, Height = 28, DialogResult = DialogResult.Cancel };
            dlg.Controls.AddRange(new Control[] { b0, bOk, bNo });
            dlg.AcceptButton = bOk; dlg.CancelButton = bNo;
            // The same cancel and admin check as in the web dialog: nothing is saved unless both
            // pass.
            if (dlg.ShowDialog(this) != DialogResult.OK || NeedAdmin()) return;
            if (cbOn.Checked != EngineSettings.LoginBan) EngineSettings.LoginBan = cbOn.Checked;
            if ((int)nN.Value != EngineSettings.LoginFailures) EngineSettings.LoginFailures = (int)nN.Value;
            if ((int)nH.Value != EngineSettings.LoginWindowHours) EngineSettings.LoginWindowHours = (int)nH.Value;
            if (cbIpsec.Checked != EngineSettings.LoginIpsec) EngineSettings.LoginIpsec = cbIpsec.Checked;
            // Shows the new rule, e.g. "ban after 10 failures in 24 h", or that banning is off.
            _stState.Text = "failed-login protection: " + (cbOn.Checked ? "ban after " + nN.Value + " failures in " + nH.Value + " h" : "off (failures are still shown)");
            }
            finally { if (dlg != null) dlg.Dispose(); }
        }

            /// <summary>
            /// An alert change is logged with Action "Blocked" and a plain change with "Allowed",
            /// so the Log tab shows the two kinds apart; only alerts reach the UI thread.
            /// </summary>
            void OnFirewallChange(FirewallChange c)
            {
                string text = (c.Alert ? "FIREWALL CHANGED outside Quametix: " : "Firewall change outside Quametix: ") + c.Text;
                FwEvent ev = new FwEvent { Time = c.Time, Action = c.Alert ? "Blocked" : "Allowed", RawLine = text };
                // _fwChanges holds at most 200 entries: adding the 201st removes the oldest at
                // index 0.
                lock (_fwChanges) { _fwChanges.Add(c); if (_fwChanges.Count > 200) _fwChanges.RemoveAt(0); }
                lock (_logHistory) _logHistory.Add(ev);
                lock (_queue) _queue.Add(ev);                     // the log is always saved; nobody can hide the change
                lock (_recentLock) _recentLog.Add(c.Time.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text);
                // A plain change ends here, after being logged; only an alert refreshes the screen
                // and calls OnFirewallChanged.
                if (!c.Alert) return;
                // BeginInvoke needs a window handle, hence the IsHandleCreated check; the empty
                // catch also swallows a failure if the handle goes away between the check and the
                // call.
                try { if (IsHandleCreated) BeginInvoke(new Action(() => { if (_scanPanel.Visible) RefreshScanSummary(); else UpdateStatus(); OnFirewallChanged(c); })); }
                catch { }
            }
            void OnScanDetected(ScanInfo h)
            {
                string line = h.Line;
                // A detection counts as history when it is more than two minutes older than
                // _opened, e.g. with _opened at 10:00 a detection at 09:57 is history and one at
                // 09:59 is not.
                bool history = h.Utc < _opened.AddMinutes(-2);   // left over in the firewall log from a day when Quametix was not running
                // History lines are kept out of the log history, the save queue and _recentLog, so
                // old detections are not logged a second time.
                if (!history)
                {
                    FwEvent ev = new FwEvent { Time = h.Time, Action = "Blocked", RawLine = line, SrcIp = h.Ip };
                    lock (_logHistory) _logHistory.Add(ev);
                    lock (_queue) _queue.Add(ev);                 // the log is always saved; show it only in the Log tab next time
                }
                lock (_recentLock)
                {
                    string l = h.Time.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line;
                    if (!history) _recentLog.Add(l);
                    _recentScans.Add(l);                         // old lines still feed the deep scanners - that is why they exist
                    // _recentScans keeps only the newest 200 lines, e.g. at 203 entries the first
                    // 3 are removed in one call.
                    if (_recentScans.Count > 200) _recentScans.RemoveRange(0, _recentScans.Count - 200);
                }
                try
                {
                    // AddScan runs on the calling thread and only once a handle exists; the
                    // summary or status refresh is posted to the UI thread.
                    if (!IsHandleCreated) return;
                    AddScan(h, history);                         // the Port Scans page's row
                    BeginInvoke(new Action(() => { if (_scanPanel.Visible) RefreshScanSummary(); else UpdateStatus(); }));
                }
                catch
                {
                }
            }
            /// <summary>
            /// An empty address does nothing. Busy(true) is paired with Busy(false) in both the
            /// success and the failure path, so the busy state is always cleared.
            /// </summary>
            void DoWhois(string ip)
            {
                if (string.IsNullOrEmpty(ip)) return;
                _stState.Text = "whois " + ip + " ...";
                Busy(true);
                new Thread(() => {
                    // Double newlines are replaced before single ones: "A\n\nB\nC" becomes "A: B,
                    // C", whereas the other order would give "A, , B, C". The first DnsCache.Host
                    // call discards its result and ignores any exception; its result is read again
                    // inside the posted action.
                    try { string info = Whois.Lookup(ip).Replace("\n\n", ": ").Replace("\n", ", "); try { DnsCache.Host(ip); } catch { } Post(() => { try { _stState.Text = info + (string.IsNullOrEmpty(DnsCache.Host(ip)) ? "" : "   " + DnsCache.Host(ip)); } catch { } Busy(false); UpdateStatus(); }); }
                    catch { Post(() => { try { _stState.Text = "whois failed"; } catch { } Busy(false); UpdateStatus(); }); }
                }) { IsBackground = true }.Start();
            }
            /// <summary>
            /// An empty or missing filter matches every row. Otherwise every space-separated word
            /// must occur, ignoring case, in the row's subitem texts joined by spaces, e.g. "tcp
            /// 445" needs both words somewhere in the row.
            /// </summary>
            bool ScanMatches(ListViewItem it)
            {
                string f = _scanFilter == null ? "" : _scanFilter.Text.Trim();
                if (f.Length == 0) return true;
                string line = string.Join(" ", Enumerable.Cast<ListViewItem.ListViewSubItem>(it.SubItems).Select(x => x.Text).ToArray());
                return f.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).All(w => line.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            /// <summary>
            /// Rebuilds the visible list from _scanAll. BeginUpdate and EndUpdate sit in
            /// try/finally so that repainting resumes even if the rebuild throws.
            /// </summary>
            void ApplyScanFilter()
            {
                _scanView.BeginUpdate();
                try { _scanView.Items.Clear(); _scanView.Items.AddRange(_scanAll.Where(ScanMatches).ToArray()); }
                finally { _scanView.EndUpdate(); }
                // Marks the list dirty so that the next ScanBatchUpdate resizes columns and
                // updates the summary and count.
                _scanDirty = true;
            }
            void ScanBatchUpdate()
            {
                // The flag is cleared before the work, so one batch of changes is handled once.
                if (!_scanDirty) return; _scanDirty = false;
                // Columns are not resized while the panel is hidden or a menu is open.
                if (_scanPanel.Visible && !_menuOpen) FitColumns(_scanView, false);
                RefreshScanSummary();
                // "since" comes from the Tag of the last entry in _scanAll, which must hold a
                // DateTime or the cast throws; an empty list uses the current time. Example: "12
                // of 340 detections since 2024-01-01 09:00   -   all 5 active bans: Ban List",
                // where "12 of" appears only while a filter is typed.
                if (_scanFilterCount != null) { DateTime since = _scanAll.Count > 0 ? (DateTime)_scanAll[_scanAll.Count - 1].Tag : DateTime.Now; _scanFilterCount.Text = (_scanFilter.Text.Trim().Length > 0 ? _scanView.Items.Count + " of " : "") + _scanAll.Count + " detections" + (_scanAll.Count > 0 ? " since " + since.ToString("yyyy-MM-dd HH:mm") : "") + "   -   all " + _bans.Active.Count + " active bans: Ban List"; }
            }

        void DoBan(string ip, char expiry)
        {
            // The two-argument form bans with the reason "Manual ban".
            DoBan(ip, expiry, "Manual ban");
        }
        void DoBan(string ip, char expiry, string reason)
        {
            if (NeedAdmin()) return;
            // "-" is treated like an empty address, so nothing is banned.
            if (string.IsNullOrEmpty(ip) || ip == "-") return;
            _bans.Add(ip, expiry, reason);
            RefreshBans();
            UpdateStatus();
            _stState.Text = "banned " + ip;
        }
        void EditMatchingRule()
        {
            if (NeedAdmin()) return;
            FwEvent ev = SelectedEvent();
            if (ev == null) return;
            string name = ev.Rule;
            // Looks up the rule in _allRules, or in _loadedRules while _allRules is empty, and
            // takes the first rule whose name equals the event's Rule.
            System.Collections.Generic.List<FwRule> pool = _allRules.Count > 0 ? _allRules : _loadedRules;
            FwRule r = pool.FirstOrDefault(x => x.Name == name);
            if (r == null)
            {
                // No matching name means the packet was decided by the profile's default, so there
                // is no rule to edit; WinFilter is named only when it is set.
                MessageBox.Show("No firewall rule matched this packet - it was " + ev.Action.ToLowerInvariant()
                    + " by the profile's default" + (ev.WinFilter != null ? " (Windows' filter \"" + ev.WinFilter + "\")" : "") + ", not by a rule you can edit.\n\n"
                    + "Use 'Make rule' to create a rule for this kind of traffic.",
                    "Edit rule", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Bans made from inside the dialog are added to _bans, clear _banSig and refresh the
            // ban list.
            using (RuleDialog dlg = new RuleDialog(r, (ip, exp, host) => { _bans.Add(ip, exp, host); _banSig = null; RefreshBans(); }))
            {
                // For outbound traffic the remote address is the destination; otherwise it is the
                // source.
                dlg.SetPacketIp(ev.Direction == "Outbound" ? ev.DstIp : ev.SrcIp);      // offered with Block ADDRESS
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // Apply returns null on success or error text; the rules are reloaded in both
                    // cases.
                    string err = dlg.Apply();
                    _stState.Text = err == null ? "rule updated" : "update failed: " + err;
                    ReloadRulesSync();
                }
            }
        }
        void MakeRule()
        {
            if (NeedAdmin()) return;
            FwEvent ev = SelectedEvent();
            if (ev == null) return;
            bool ports = PortsMeaningful(ev);             // ICMP and \Device\Tcpip events carry no real ports
            // Uses the numeric protocol when it is greater than zero, otherwise the protocol name.
            string protoNum = ev.ProtoNum > 0 ? ev.ProtoNum.ToString() : ev.Protocol;
            using (RuleDialog dlg = new RuleDialog(ev.Action, ev.Direction, protoNum,
                       ev.SrcIp, ev.DstIp,
                       ports ? ev.DstPort.ToString() : "", ports ? ev.SrcPort.ToString() : "",
                       (ip, exp, host) => { _bans.Add(ip, exp, host); RefreshBans(); }))
            {
                string dos = NtPath.ToDos(ev.Process);
                // The program is prefilled only when the converted path contains ":\", i.e. a
                // drive path; kernel and device paths are skipped.
                if (!string.IsNullOrEmpty(dos) && dos.IndexOf(":\\", StringComparison.Ordinal) >= 0) dlg.SetProgram(dos);
                dlg.SetPacketIp(ev.Direction == "Outbound" ? ev.DstIp : ev.SrcIp);              // offered with Block ADDRESS
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    string err = dlg.Apply();
                    _stState.Text = err == null ? "rule created" : "rule failed: " + err;
                    if (err == null)
                    {
                        // Runs only when Apply succeeded.
                        new Thread(() => _rules.Refresh()) { IsBackground = true }.Start();   // so it shows up on the rules tab
                        ReloadRulesSync();    // and in the log now - not only after the next rule refresh
                    }
                }
            }
        }
        
        void BlockSelectedProgram()
        {
            FwEvent ev = SelectedEvent();
            if (ev == null) return;
            // The path is converted here; BlockProgram itself rejects paths that are empty or lack
            // a drive.
            BlockProgram(NtPath.ToDos(ev.Process));
        }
        void ShowProcessInfo(string prog)
        {
            string dos = NtPath.ToDos(prog);
            // Without a drive path there is no file to check, so only a short message is shown.
            if (string.IsNullOrEmpty(dos) || dos.IndexOf(":\\", StringComparison.Ordinal) < 0)
            { MessageBox.Show("No file path for this entry (system/kernel process).", "Process info"); return; }

            string reason;
            Signature.Status st = Signature.Check(dos, out reason);
            string desc = "", company = "", product = "", fver = "";
            // If reading version info fails, all four fields stay empty and their lines are left
            // out below.
            try { FileVersionInfo fv = FileVersionInfo.GetVersionInfo(dos); desc = fv.FileDescription ?? ""; company = fv.CompanyName ?? ""; product = fv.ProductName ?? ""; fver = fv.FileVersion ?? ""; }
            catch { /* file gone, permission */ }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(System.IO.Path.GetFileName(dos));
            sb.AppendLine(dos);
            sb.AppendLine();
            if (desc.Length > 0) sb.AppendLine("Description: " + desc);
            if (company.Length > 0) sb.AppendLine("Company:     " + company);
            if (product.Length > 0) sb.AppendLine("Product:     " + product);
            if (fver.Length > 0) sb.AppendLine("Version:     " + fver);

            string verdict; Color col;
            // Valid is green and Invalid is orange; any other status is reported as unsigned in
            // red.
            if (st == Signature.Status.Valid) { verdict = "SIGNED (valid)  -  " + reason; col = Color.FromArgb(0, 140, 0); }
            else if (st == Signature.Status.Invalid) { verdict = "SIGNED but NOT TRUSTED  -  expired / untrusted root / tampered" + (string.IsNullOrEmpty(reason) ? "" : "  (" + reason + ")"); col = Color.FromArgb(200, 120, 0); }
            else { verdict = "UNSIGNED  -  no digital signature (embedded or catalog)"; col = Color.FromArgb(200, 0, 0); }

            Form d = new Form { Text = "Process info - " + System.IO.Path.GetFileName(dos), Width = 500, Height = 270, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
            try
            {
                d.Controls.Add(new Label { Left = 14, Top = 12, Width = 465, Height = 140, Text = sb.ToString(), Font = new Font("Consolas", 9f) });
                // The verdict uses the window's own font in bold.
                d.Controls.Add(new Label { Left = 14, Top = 160, Width = 465, Height = 34, Text = verdict, ForeColor = col, Font = new Font(Font, FontStyle.Bold) });
                Button bOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 390, Top = 198, Width = 90 };
                // OK is both the accept and the cancel button, so Enter and Esc both close the
                // dialog.
                d.Controls.Add(bOk); d.AcceptButton = bOk; d.CancelButton = bOk;
                d.ShowDialog(this);
            }
            finally { if (d != null) d.Dispose(); }
        }
            void BlockProgram(string prog)
            {
                if (NeedAdmin()) return;
                // Paths without a drive, or containing a double quote, are refused; the path is
                // placed inside a quoted netsh argument, where a quote would end it.
                if (string.IsNullOrEmpty(prog) || prog.IndexOf(":\\", StringComparison.Ordinal) < 0 || prog.IndexOf('"') >= 0)
                {
                    _stState.Text = "no program path for this entry"; return;
                }
                string app = System.IO.Path.GetFileName(prog);
                if (MessageBox.Show("Block ALL network traffic (in + out) for:\n\n" + app + "\n" + prog +
                    "\n\nA block rule overrides any allow rule, so this program is cut off until you delete the rule.",
                    "Block program", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                _guard.Forget(prog);    // manage it from now on: otherwise the next outbound use re-creates the allow rule
                // The rule name depends only on the file name, so blocking another path with the
                // same file name deletes and replaces the earlier pair of rules.
                string nm = "Quametix Block " + app;
                // Deleting by name first means that blocking the same program again replaces its
                // rules instead of adding duplicates.
                RunNetsh("advfirewall firewall delete rule name=\"" + nm + "\"");
                // Two rules are added, one outbound and one inbound, both for every profile.
                RunNetsh("advfirewall firewall add rule name=\"" + nm + "\" dir=out action=block program=\"" + prog + "\" enable=yes profile=any description=\"Quametix manual block\"");
                RunNetsh("advfirewall firewall add rule name=\"" + nm + "\" dir=in action=block program=\"" + prog + "\" enable=yes profile=any description=\"Quametix manual block\"");
                _stState.Text = "blocked " + app;
                // The rule list is refreshed in the background, while the synchronous reload
                // updates the log right away.
                new Thread(() => _rules.Refresh()) { IsBackground = true }.Start();
                ReloadRulesSync();    // the new block shows up in the log now - not only after the next rule refresh
            }
    }
}
