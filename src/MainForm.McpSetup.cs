/*
 * Holds several of the main form's helpers and the setup of the server that offers read-only tools
 * to outside assistants. The ban-edit dialog checks an edited address or range against the ban
 * whitelist, this PC's own addresses and other bans. Only after those checks does it hand the
 * result to _bans.Edit, log it and rebuild the ban view. The port and connection refreshes share
 * the _connBusy flag, read connections on a background thread and hand the list back to the UI
 * thread with BeginInvoke. Owner lookups wait in _ownerFill until a UI timer fills them in, and
 * SetupMcp registers the tools and prompts.
 */
using System;
using System.Runtime.InteropServices.ComTypes;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO.Compression;
using System.IO;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Edits one active ban, found by its exact Ip key. It returns silently when ip is empty,
        /// when NeedAdmin() returns true, or when no active ban has that key. The dialog only
        /// closes with OK once every check in the OK handler passes, and only then are the ban view
        /// and status text updated.
        /// </summary>
        private void ShowBanEdit(string ip)
        {
            if (string.IsNullOrEmpty(ip) || NeedAdmin()) return;
            var b = _bans.Active.FirstOrDefault(x => x.Ip == ip);
            if (b == null) return;
            // A range key has the form "start-end": the text after the first '-' fills the To box
            // and FirstAddr gives the From box. A single address has no '-', so To stays empty.
            // The test is > 0, so a '-' in the first position is not read as a range separator.
            string from = FirstAddr(b.Ip), to = b.Ip.IndexOf('-') > 0 ? b.Ip.Substring(b.Ip.IndexOf('-') + 1) : "";
            Func<string, int, Label> lbl = null;
            using (var f = new Form { Text = "Edit banned address", ClientSize = new Size(420, 268), StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false })
            {
                // Adds a left-column caption for the row at yy, placed 3 px lower so its text
                // lines up with the text box that shares the same Top.
                lbl = (t, yy) => { var l = new Label { Text = t, Left = 14, Top = yy + 3, Width = 100 }; f.Controls.Add(l); return l; };
                lbl("IP address:", 14); var tFrom = new TextBox { Left = 120, Top = 14, Width = 160, Text = from }; f.Controls.Add(tFrom);
                lbl("To (range):", 44); var tTo = new TextBox { Left = 120, Top = 44, Width = 160, Text = to }; f.Controls.Add(tTo);
                f.Controls.Add(new Label { Text = "empty = one address", Left = 288, Top = 47, Width = 125, ForeColor = Color.DimGray });
                lbl("Reason:", 74); var tReason = new TextBox { Left = 120, Top = 74, Width = 284, Text = b.Reason }; f.Controls.Add(tReason);
                lbl("Date banned:", 104); f.Controls.Add(new TextBox { Left = 120, Top = 104, Width = 160, Text = b.Banned.ToString("yyyy-MM-dd HH:mm"), ReadOnly = true });
                lbl("Expires:", 134);
                var cExp = new ComboBox { Left = 120, Top = 134, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
                // These codes are picked by the combo's position at OK, so each position is read
                // as matching the same position in EngineSettings.BanHourChoices.
                var codes = new[] { "h", "d", "w", "m", "never" };
                foreach (int h in EngineSettings.BanHourChoices) cExp.Items.Add(EngineSettings.BanLengthText(h));
                // BanLength(b) gives the current length as display text. If that text is not one
                // of the offered choices, IndexOf returns -1 and the entry inserted at position 0
                // keeps the old length selectable.
                string cur = BanLength(b); int ci = cExp.Items.IndexOf(cur);
                if (ci < 0) { cExp.Items.Insert(0, cur + " (unchanged)"); ci = 0; }   // legacy custom-hours ban: keep as-is unless changed
                // The ban's current length, or the inserted "(unchanged)" entry, starts out
                // selected, so pressing OK without touching the list does not change the expiry.
                cExp.SelectedIndex = ci; f.Controls.Add(cExp);
                // The expiry time is shown only for bans that have one; a ban without Expires gets
                // an empty hint.
                f.Controls.Add(new Label { Text = b.Expires.HasValue ? "until " + b.Expires.Value.ToString("MM-dd HH:mm") : "",
                    Left = 288, Top = 137, Width = 125, ForeColor = Color.DimGray });
                lbl("Attempts:", 164);
                // Shows the stored attempt count. The Reset button changes this label but not the
                // ban itself.
                var attempts = new Label { Left = 120, Top = 167, Width = 60, Text = b.Attempts.ToString() }; f.Controls.Add(attempts);
                // Marks the count to be reset on OK
                bool reset = false;
                var btnReset = new Button { Text = "Reset", Left = 186, Top = 162, Width = 80 };
                // Only sets a flag and dims the label. The count is really reset after OK
                // validates and saves, so Cancel leaves the attempts untouched.
                btnReset.Click += delegate { reset = true; attempts.Text = "0"; attempts.ForeColor = Color.DimGray; };
                f.Controls.Add(btnReset);
                // Two lines high, in dark red. Every failed check in the OK handler writes its
                // message here and leaves the dialog open.
                var err = new Label { Left = 14, Top = 196, Width = 392, Height = 30, ForeColor = Color.FromArgb(190, 0, 0) };
                f.Controls.Add(err);
                var ok = new Button { Text = "OK", Left = 228, Top = 230, Width = 85, Height = 28 };
                var cancel = new Button { Text = "Cancel", Left = 319, Top = 230, Width = 85, Height = 28, DialogResult = DialogResult.Cancel };
                // Because AcceptButton is ok, Enter runs the same checks as a click. Cancel
                // carries DialogResult.Cancel, so it closes the dialog without running any
                // handler.
                f.Controls.AddRange(new Control[] { ok, cancel }); f.AcceptButton = ok; f.CancelButton = cancel;
                // The checks run in a fixed order: address syntax, whitelist and own-address
                // protection, key building, then overlap with other bans. Any failure returns
                // before DialogResult is set, so nothing has been changed yet at that point.
                ok.Click += delegate {
                    string fFrom = tFrom.Text.Trim(), fTo = tTo.Text.Trim();
                    IPAddress a, t;
                    // From must parse as an IPv4 or IPv6 address, after the text has been trimmed.
                    if (!IPAddress.TryParse(fFrom, out a)) { err.Text = "Not a valid IP address (IPv4 or IPv6)."; return; }
                    // An empty To means a single address. A non-empty To must parse and have the
                    // same address family as From, so an IPv4 start with an IPv6 end is rejected
                    // here.
                    if (fTo.Length > 0 && (!IPAddress.TryParse(fTo, out t) || t.AddressFamily != a.AddressFamily)) { err.Text = "Range end is not valid, or in a different IP version."; return; }
                    // Same protection rules as adding: ban whitelist + the PC's own addresses
                    foreach (string check in new[] { fFrom, fTo })
                    {
                        // An empty To takes part in the loop only as an empty string, and is
                        // skipped.
                        if (string.IsNullOrEmpty(check)) continue;
                        // WhitelistBlocking returns a text naming the protecting whitelist entry,
                        // or null when the address is free to ban.
                        var stop = _bans.WhitelistBlocking(check);
                        if (stop != null) { err.Text = check + " is whitelist protected (" + stop + ") - remove it from the whitelist first."; return; }
                        // An address that belongs to one of this PC's adapters is refused the same
                        // way as a whitelisted one.
                        var own = OwnAddressIn(check);
                        if (own != null) { err.Text = own + " is an address on this PC - your firewall never bans it."; return; }
                    }
                    string key;
                    // RangeKey builds the stored key from start and optional end. If it throws,
                    // its message is shown and nothing is saved.
                    try { key = BanStore.RangeKey(fFrom, fTo.Length > 0 ? fTo : null); }
                    catch (Exception ex) { err.Text = ex.Message; return; }
                    // Overlap is checked only against bans that are not Removed, and the ban being
                    // edited (e.Ip == ip) is left out. Without that, a widened range would always
                    // overlap its own old entry.
                    string[] conflicts = _bans.Entries.Where(e => !e.Removed && e.Ip != ip && BanStore.RangesOverlap(key, e.Ip)).Select(e => SpanText(e.Ip)).ToArray();
                    // At most three overlapping bans are named. With five overlaps the message
                    // lists three and ends with " and more".
                    if (conflicts.Length > 0) { err.Text = "This range overlaps an existing ban: " + string.Join(", ", conflicts.Take(3)) + (conflicts.Length > 3 ? " and more" : ""); return; }
                    // When the "(unchanged)" entry was inserted, Items.Count exceeds codes.Length
                    // and every index moves down by one. Choosing that entry then gives sel = -1,
                    // and choosing the entry just after it gives sel = 0, code "h".
                    int sel = cExp.SelectedIndex - (cExp.Items.Count > codes.Length ? 1 : 0);
                    // An index outside codes gives an empty code rather than an exception.
                    string code = sel >= 0 && sel < codes.Length ? codes[sel] : "";
                    // Records the ban's previous reason and length code, taken from b before Edit
                    // changes it, together with the new address.
                    UndoStore.LogBanEdit(ip, b.Reason, BanLengthCode(b), "address changed to " + (key == "Whole PC" ? "Whole PC" : SpanText(key)));
                    // Passes "keep" when the old custom length was left selected. Edit returns a
                    // message when it refuses the change and null when it accepts it.
                    string why = _bans.Edit(ip, key, tReason.Text, sel < 0 ? "keep" : code, false);
                    // A refused edit keeps the dialog open only when no reset is pending. With
                    // Reset pressed, the code goes on to the reset and then closes.
                    if (why != null && !reset)
                    { err.Text = why; return; }
                    if (reset)
                    {
                        // The reset uses the new key, since the ban may just have been stored
                        // under a changed address or range.
                        if (_bans.ResetAttempts(key))
                        {
                            // The logged text adds the new key only when it differs from the old
                            // ip.
                            UndoStore.LogFact(ip, "Banned address was reset: login attempt count zeroed" + (key != ip ? " (address " + key + ")." : "."));
                            // _queue is locked because it is shared with other code. The queued
                            // "Allowed" line makes the reset show up in the event view.
                            lock (_queue) _queue.Add(new FwEvent { Time = DateTime.Now, Action = "Allowed", RawLine =
                                "QUAMETIX address " + ip + (key != ip ? " (" + key + ")" : "") + " was reset." });
                        }
                        else MessageBox.Show(f, "Could not reset the attempt count.", f.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    // Setting DialogResult here is what closes the modal dialog, so the code after
                    // ShowDialog runs only after this point.
                    f.DialogResult = DialogResult.OK;
                };
                // Cancel, the close box or Escape all return here without refreshing anything.
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // _banSig is set to null before RefreshBans runs. The status bar then reports
                // which ban changed.
                _banSig = null; RefreshBans();
                _stState.Text = "ban " + ip + " updated";
            }
        }
        /// <summary>
        /// Maps BanLength's display text back to the one-letter codes used by the edit dialog. Any
        /// other text, such as a custom number of hours, maps to an empty code.
        /// </summary>
        private static string BanLengthCode(Ban b)
        { string t = BanLength(b); return t == "Never" ? "never" : t == "1 hour" ? "h" : t == "1 day" ? "d" : t == "1 week" ? "w" : t == "1 month" ? "m" : ""; }
        // One of this PC's own addresses inside the given (v4 or v6) range, or null
        private static string OwnAddressIn(string range)
        {
            // ParseRange fills the start and end bytes of the range. A text it cannot parse makes
            // the method return null, meaning no own address was found.
            byte[] s, e;
            if (!ScanExceptions.ParseRange(range, out s, out e)) return null;
            try
            {
                // Walks every unicast address on every adapter, whatever its state, and returns
                // the first one that falls inside the range.
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                    foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                    {
                        // An IPv4 address gives 4 bytes and an IPv6 address gives 16.
                        byte[] io = ua.Address.GetAddressBytes();
                        // The length check means only addresses of the same family as the range
                        // are compared. The comparison includes both ends, so a single-address
                        // range matches that exact address.
                        if (io.Length == s.Length && ScanExceptions.Cmp(io, s) >= 0 && ScanExceptions.Cmp(io, e) <= 0)
                            return ua.Address.ToString();
                    }
            }
            catch { }
            return null;
        }
        // --- connections / traffic tab ---
        // Loads and shows the list; busy = guard against two overlapping queries
        private void RefreshPorts()
        {
            // _connBusy is shared with RefreshConns, so while either query is running a second
            // request from either tab is ignored.
            if (_connBusy) return; _connBusy = true; Busy(true);
            // ReadConns runs on a background thread so the form stays responsive. PortItems and
            // FillConns touch controls, so they are queued back to the UI thread. Being a
            // background thread, it does not keep the process alive at exit.
            new Thread(delegate() { var list = ReadConns(); BeginInvoke(new Action(delegate() { PortItems(list); FillConns(); })); }) { IsBackground = true }.Start();
        }
        // Column header clicks are accepted without action; right-click near the header = "Select columns"
        private void AddColumnChooser(ListView lv)
        {
            // An empty handler: header clicks are accepted and nothing else happens.
            lv.ColumnClick += delegate(object s, ColumnClickEventArgs e) { };
            // A right-click counts as a header click when it lands above the first visible row, or
            // within one font height plus 8 px when the list is empty. It then builds a new
            // columns menu whose callback calls SaveColumns. A right-click elsewhere clears the
            // menu, so the columns menu never pops up over the rows.
            lv.MouseClick += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Right && e.Y <= (lv.TopItem != null ? lv.TopItem.Bounds.Top : lv.Font.Height + 8)) { lv.ContextMenuStrip = ColumnsMenu(lv, delegate(ListView l) { SaveColumns(); }); lv.ContextMenuStrip.Show(lv.PointToScreen(e.Location)); } else if (e.Button == MouseButtons.Right) lv.ContextMenuStrip = null; };
        }
        // Loads and shows the list; busy = guard against two overlapping queries
        private void RefreshConns()
        {
            // Same guard as RefreshPorts, using the same shared flag.
            if (_connBusy) return; _connBusy = true; Busy(true);
            new Thread(delegate() { var list = ReadConns(); DnsCache.Host("");       // prime the name cache right away
                // Fills the connections view instead of the ports view, again on the UI thread
                // through BeginInvoke.
                BeginInvoke(new Action(delegate() { ConnItems(list); FillConns(); })); }) { IsBackground = true }.Start();
        }
        // Queues an owner (whois) lookup for a list cell; a timer fills it in later so the UI never stalls
        private void ResolveOwnerCell(ListViewItem item, string ip, int col, int countryCol = -1)
        {
            // Nothing is queued when the owner cell already has text and either there is no
            // country column (-1) or the country cell is filled too.
            if (!string.IsNullOrEmpty(item.SubItems[col].Text) && (countryCol < 0 || !string.IsNullOrEmpty(item.SubItems[countryCol].Text))) return;
            if (string.IsNullOrEmpty(ip)) return;
            // Background threads may call this method. The call is posted back to the UI thread
            // because _ownerFill and the timer are used only from there. If BeginInvoke throws,
            // the lookup is simply dropped.
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(delegate { ResolveOwnerCell(item, ip, col, countryCol); })); }
                catch { }
                return;
            }
            // Each request stays queued for at most 15 minutes. After that FillOwners discards it,
            // even if it was never filled.
            _ownerFill.Add(new OwnerFill { Item = item, Ip = ip, Col = col, CountryCol = countryCol, Until = DateTime.UtcNow.AddMinutes(15) });
            // The timer is created once, on the first request, and ticks every 1.5 s from then on.
            // An empty queue makes each tick return at once.
            if (_ownerTimer == null) { _ownerTimer = new System.Windows.Forms.Timer { Interval = 1500 }; _ownerTimer.Tick += delegate { FillOwners(); }; _ownerTimer.Start(); }
        }
        private void FillOwners()
        {
            // Runs on the UI timer tick, so it can write list cells directly.
            if (_ownerFill.Count == 0) return;
            DateTime now = DateTime.UtcNow;
            // The list is walked from the end so that RemoveAt(i) does not shift entries that have
            // not been visited yet.
            for (int i = _ownerFill.Count - 1; i >= 0; i--)
            {
                OwnerFill j = _ownerFill[i];
                // Drops requests that have expired, and requests whose row is no longer in a
                // ListView unless the row's Tag is a DateTime.
                if (now > j.Until || (j.Item.ListView == null && !(j.Item.Tag is DateTime)))
                { _ownerFill.RemoveAt(i); continue; }
                // Rows from the top of the visible list onwards may run a live whois query; others use the cache only.
                bool live = false;
                // Reading the row position can throw for rows in a changing list; in that case the
                // lookup stays cache-only.
                try
                {
                    ListView lv = j.Item.ListView;
                    if (lv != null && lv.Visible && lv.TopItem != null)
                    {
                        int idx = j.Item.Index, top = lv.TopItem.Index;
                        // A row is live when it lies in the 80 rows starting at the top visible
                        // item. With TopItem at 200, rows 200 to 279 are live, while rows 150 and
                        // 280 use the cache only.
                        live = idx >= top && idx < top + 80;
                    }
                }
                catch { }
                // With live false, the lookup may find nothing. The request then stays queued and
                // is retried on a later tick, until it expires.
                string own = Whois.Owner(j.Ip, live);
                // Once an owner is known, the owner cell and, if there is one, the country cell
                // are written and the request is removed. A row that vanished in the meantime
                // makes the write throw, and that is ignored.
                if (!string.IsNullOrEmpty(own)) { try { j.Item.SubItems[j.Col].Text = own; if (j.CountryCol >= 0) j.Item.SubItems[j.CountryCol].Text = Whois.Country(j.Ip); } catch {} _ownerFill.RemoveAt(i); }
            }
        }
        // PID -> that process's service names (svchost)
        private Dictionary<int, string> SvcMap()
        {
            // Built anew on every call from ServiceMap.ByPid, with the names joined by
            // ServiceMap.Names for each PID.
            var m = new Dictionary<int, string>();
            foreach (var kv in ServiceMap.ByPid()) m[kv.Key] = ServiceMap.Names(kv.Key);
            return m;
        }
        // svchost rows show the actual service(s): "svchost (Winmgmt)" etc., since every daemon shares the same exe name
        private string ProcLabel(Conn c)
        {
            // Only processes named svchost, in any letter case, get the extra service text. Every
            // other process keeps its plain name.
            if (!string.IsNullOrEmpty(c.Process) && c.Process.Equals("svchost", StringComparison.OrdinalIgnoreCase))
            {
                // ProcLabel calls SvcMap, so the whole PID-to-service map is rebuilt for each
                // svchost row labelled. A PID with no services, or an empty name list, falls back
                // to the bare name.
                string s; if (SvcMap().TryGetValue(c.Pid, out s) && s.Length > 0) return "svchost (" + s + ")";
            }
            return c.Process;
        }
        // Host and port parts of a "host:port" endpoint
        private static string IpOnly(string hostPort) { return string.IsNullOrEmpty(hostPort) ? hostPort : NetProfile.HostOf(hostPort); }
        /// <summary>
        /// Unlike IpOnly, this hands any input, null included, straight to NetProfile.PortOf.
        /// </summary>
        private static string PortOf(string hostPort) { return NetProfile.PortOf(hostPort); }

        /// <summary>
        /// The event count notes when the view is paused but logging goes on. The ban text adds the
        /// auto-ban state and the client-mode marker.
        /// </summary>
        private void UpdateStatus()
        {
            _stCount.Text = _count + " events" + (_frozen ? " (view paused - still recording)" : "");
            _stBans.Text = _bans.Active.Count + " bans" + (_autoBanScans ? ", auto-ban ON" : "") +
                           (_clientMode ? " · protection service ✓" : "");
        }
        //------ MCP server (external AI assistants) ------------------------------------------
        // Same data the user sees, exposed as read-only tools; output passes the privacy filter.
        private static object NoArgs()
        { var props = new Dictionary<string, object>(); return new Dictionary<string, object> { { "type", "object" }, { "properties", props } }; }
        /// <summary>
        /// Takes name/type pairs and builds a JSON-schema-style object.
        /// Args("count","integer","contains","string") gives properties count {type: integer} and
        /// contains {type: string}. A trailing name without a type is ignored, because the loop
        /// needs i + 1 to be in range.
        /// </summary>
        private static object Args(params string[] nameType)
        {
            var props = new Dictionary<string, object>();
            for (int i = 0; i + 1 < nameType.Length; i += 2) props[nameType[i]] = new Dictionary<string, object> { { "type", nameType[i + 1] } };
            return new Dictionary<string, object> { { "type", "object" }, { "properties", props } };
        }
        /// <summary>
        /// Parses the argument's ToString(), so a numeric value and a numeric string give the same
        /// result. A missing or null argument, or one that is not an integer (such as "12.5"),
        /// returns def.
        /// </summary>
        private static int ArgInt(Dictionary<string, object> a, string k, int def)
        { object v; if (a != null && a.TryGetValue(k, out v) && v != null) { int r; if (int.TryParse(v.ToString(), out r)) return r; } return def; }
        /// <summary>
        /// A missing or null argument gives an empty string, never null, so callers can use it
        /// directly as a filter.
        /// </summary>
        private static string ArgStr(Dictionary<string, object> a, string k)
        { object v; return (a != null && a.TryGetValue(k, out v) && v != null) ? v.ToString() : ""; }
        private void SetupMcp()
        {
            // mcpRef captures this exact server instance, so relay requests keep reaching it even
            // if _mcp is later set to something else.
            _mcp = new McpServer();
            var mcpRef = _mcp;
            AiRelayClient.McpHandler = delegate(string request)
            {
                // Any exception from HandleBody becomes a JSON object {"error": message}. The
                // message goes through JavaScriptSerializer so that quotes and backslashes in it
                // stay valid JSON.
                try { return mcpRef.HandleBody(request); }
                catch (Exception ex) { return "{\"error\":" + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ex.Message) + "}"; }
            };
            // Sent to the assistant as the server's instructions. It includes this machine's name,
            // explains how the log lines are formatted, and sets rules for reporting findings and
            // exposure.
            _mcp.Instructions =
                "USE THESE QUAMETIX TOOLS FOR EVERY QUESTION ABOUT THIS MACHINE'S FIREWALL, FIREWALL LOG, BLOCKED OR ALLOWED TRAFFIC, RULES, BANS, PORTS, CONNECTIONS, VPN/IPSEC OR SECURITY - " +
                "do NOT run your own commands for that (PowerShell Get-WinEvent / Get-NetFirewallRule, netsh, auditpol, wevtutil, netstat, reading the Security event log). Quametix already collects this data live, " +
                "matches every log line to the rule responsible, normalises it across Windows versions and languages, and needs no administrator rights from you - raw commands are slower, often need elevation, and return translated text on non-English Windows. " +
                "When the user says 'the firewall', 'the log', 'Quametix', 'blocked', 'ports' or 'connections', they mean this data.\n" +
                "Quametix - Windows AI Security Manager on machine " + Environment.MachineName + ". You get READ-ONLY access to the same data the user sees in Quametix: " +
                "the live Windows Firewall log, firewall rules, bans, listening ports, connections, detected port scans, outbound application decisions, network adapters and a security scan. " +
                "You can NOT change anything: when a fix is needed, explain it in plain language and tell the user where to click in Quametix (e.g. Security > Run security scan > tick > Fix selected; right-click a log line > Make a rule / Ban this IP / Block this program; Outbound menu; Rules > IP address groups).\n" +
                "If unsure at any point, call about_quametix for the full guide. " +
                "Where to start: firewall_status for an overview; security_scan for problems and recommendations; recent_log (filter with contains=<program/IP/port> and action=blocked) to explain what is happening or why something is blocked; " +
                "list_rules to find the rule responsible; list_connections / list_listening_ports for who talks to whom and what is exposed.\n" +
                "Reading log lines: 'Rule, Action incoming|outgoing PROTOCOL packet, src=..., dst=..., sport=..., dport=...  (program.exe)'. For INCOMING lines src is the other side and dst is this machine. " +
                "'(allowed)' = Windows does not name the allow rule. 'Default Outbound' / '(system)' = no rule matched and the profile default decided. " +
                "Lines starting with 'IPsec' are VPN tunnel events (WEAK ENCRYPTION = outdated algorithms); 'Port scan from' lines are detected scans. " +
                "Many single blocked probes from many different addresses are normal internet background noise, already blocked - check inbound_probe_summary and recent_port_scans before calling anything an attack, and never alarm the user about traffic the firewall blocked. " +
                "Profiles: Domain/Private/Public, Public is the strictest. Owners like Cloudflare/AWS come from the address registry, hosts from the DNS cache. " +
                "SECURITY FINDINGS: report exactly what security_scan returns - all of it, with its severities, nothing added. " +
                "Its exposure checks combine the listening sockets WITH the firewall rules and profiles; you cannot do that from the other tools. " +
                "'Listening' (list_listening_ports) is NOT 'reachable from the internet' - the firewall decides that. Blocked attempts on a port (inbound_probe_summary, Trap port bans) are NOT exposure - they show the port is protected. " +
                "Never write 'port X exposed to the INTERNET' unless security_scan says so; if you suspect something it did not report, say clearly that it is your own assumption and how the user can check it.\n" +
                "Explain things for a non-technical user first, then give the technical detail.";
            // The guide tool has no arguments and returns McpAbout().
            _mcp.AddTool("about_quametix", "CALL THIS FIRST whenever you are unsure what Quametix is, what you can do with it, how to read its data, or where the user fixes things in Quametix. Returns the full guide.", NoArgs(),
                delegate(Dictionary<string, object> a) { return McpAbout(); });
            // Leaves the guide's output without the footer that points back to the guide.
            _mcp.FooterExemptTool = "about_quametix";
            // Every tool result passes through Privacy.Hide before it is sent.
            _mcp.OutputFilter = Privacy.Hide;   // privacy masking of tool output
            // Added to the results of the other tools.
            _mcp.ResultFooter = "-- Quametix data (read-only, live from this machine). Unsure how to read it or where the user fixes it? Call about_quametix. For firewall/network/security questions keep using Quametix tools rather than your own commands.";
            // Overview
            _mcp.AddTool("firewall_status", "START HERE for an overview: machine, active network profile(s) and their default inbound/outbound policy, outbound-guard mode, event/ban counts, how fresh the live feed is, number of listening ports.", NoArgs(), delegate(Dictionary<string, object> a) { return McpStatus(); });
            // Findings
            _mcp.AddTool("security_scan", "Run Quametix's security check (read-only - nothing is fixed) and return all findings with severity HIGH/MEDIUM/LOW, explanation and recommended fix. Use this for 'is my PC secure?', 'what should I fix?'. It takes a few seconds. The result is complete and authoritative: present ALL its findings as listed, and do not add 'exposed to the internet' claims from listening ports or blocked attempts - only this scan checks sockets against the firewall rules.", NoArgs(),
                delegate(Dictionary<string, object> a) { try { var findings = BuildFindings(); var ignored = findings.Where(x => ScanIgnore.IsIgnored(x.Title)).ToList();
                    // Findings whose title ScanIgnore marks as ignored are kept out of the report
                    // and named only in a closing line as accepted. A scan that throws returns
                    // "scan error:" and the message instead of failing the call.
                    return ScanReportText(findings.Where(x => !ScanIgnore.IsIgnored(x.Title)).ToList())
                        + (ignored.Count > 0 ? "\nAccepted by the administrator (ignored - do not report them as problems): " + string.Join("; ", ignored.Select(x => x.Title).ToArray()) : ""); }
                    catch (Exception ex) { return "scan error: " + ex.Message; } });
            // Data
            _mcp.AddTool("recent_log", "The live Windows Firewall log of this machine (newest last) - use this INSTEAD of querying the Windows event log yourself. What was allowed / blocked and by which rule, per program, IP and port; also IPsec VPN tunnel events and port-scan lines. Use it to explain 'why is X blocked', 'what is Y connecting to'. Args: contains = filter text (program name, IP, port, rule name), action = allowed|blocked|dropped, count = number of lines (default 120).",
                Args("count", "integer", "contains", "string", "action", "string"),
                delegate(Dictionary<string, object> a) { return McpRecentLog(ArgInt(a, "count", 120), ArgStr(a, "contains"), ArgStr(a, "action")); });
            // max defaults to 100 and match to an empty string when the caller leaves them out.
            _mcp.AddTool("list_rules", "Windows Firewall rules (name, allow/block, direction, protocol, ports, addresses, profiles, program, enabled). Use it to find which rule allows or blocks something. Args: match = filter text (name, program, port, action, protocol), max = number of rules (default 100).",
                Args("match", "string", "max", "integer"),
                delegate(Dictionary<string, object> a) { return McpListRules(ArgStr(a, "match"), ArgInt(a, "max", 100)); });
            // Takes no arguments and returns McpListBans().
            _mcp.AddTool("list_bans", "Quametix's ban list: banned IP addresses with reason and expiry (blocked in both directions).", NoArgs(), delegate(Dictionary<string, object> a) { return McpListBans(); });
            // The same McpConnections method serves both tools: false lists connections and true
            // lists listening ports.
            _mcp.AddTool("list_connections", "Current network connections (established, closing...) with remote address, resolved host name, owner (e.g. Cloudflare, AWS), ports and the program. Use it for 'who is my PC talking to'.", NoArgs(),
                delegate(Dictionary<string, object> a) { return McpConnections(false); });
            _mcp.AddTool("list_listening_ports", "Ports this machine is listening on and the program behind each (the inbound attack surface). Combine with list_rules to see which are actually reachable.", NoArgs(),
                delegate(Dictionary<string, object> a) { return McpConnections(true); });
            // Takes no arguments and returns McpScans().
            _mcp.AddTool("recent_port_scans", "Port scans detected this session: ONE address probing many different ports (the user's Port Scans > Detection settings), with whether it was auto-banned.", NoArgs(), delegate(Dictionary<string, object> a) { return McpScans(); });
            // minutes is clamped to between 1 and DefaultScanGapSec, and DefaultScanGapSec is also
            // the default. The true flag is passed on to ProbeSummary.
            _mcp.AddTool("inbound_probe_summary", "Summary of ALL blocked attempts from the internet (default last 60 min): how many, how many different addresses, most targeted ports, most active sources with owner. Call this BEFORE describing blocked inbound traffic as an attack - many addresses trying 1-2 ports each is normal internet background scanning that the firewall already blocks. Args: minutes (default 60, max 60).",
                Args("minutes", "integer"),
                delegate(Dictionary<string, object> a) { return ProbeSummary(Math.Max(1, Math.Min(DefaultScanGapSec, ArgInt(a, "minutes", DefaultScanGapSec))), true); });
            // hours is clamped to between 1 and 168, with 24 when missing or not a number.
            _mcp.AddTool("recent_failed_logins", "Failed logins Quametix saw (RDP / Windows / OWA logons, VPN, SQL Server, MySQL, SSH, VNC, Exchange SMTP, hMailServer, FTP) with address, owner, country, service, user name, failure count and whether the address was banned. Use for 'is someone guessing passwords?'. Args: hours (default 24).",
                Args("hours", "integer"),
                delegate(Dictionary<string, object> a) { return McpFailedLogins(Math.Max(1, Math.Min(168, ArgInt(a, "hours", 24)))); });
            // Takes no arguments and returns McpVpn().
            _mcp.AddTool("vpn_users", "VPN (Routing and Remote Access) on this server: who is connected right now (user, where from with owner/country, VPN address, device, login method, duration) and which Active Directory accounts are ALLOWED to connect, incl. unused ones. Only on a VPN server.", NoArgs(),
                delegate(Dictionary<string, object> a) { return McpVpn(); });
            // Takes no arguments and returns McpOutbound().
            _mcp.AddTool("outbound_decisions", "The outbound application firewall: every program the user decided about and WHERE it may connect - anywhere, LAN/VPN only, certificate checks only (TCP port 80 on the internet for certificate revocation lookups), LAN + certificate checks, only certain addresses, blocked, or trusted by name in all versions. lsass.exe is never allowed the internet.", NoArgs(),
                delegate(Dictionary<string, object> a) { return McpOutbound(); });
            // Takes no arguments and returns McpAdapters().
            _mcp.AddTool("network_adapters", "Network adapters: name, type, network profile (Domain/Private/Public), IPv4/IPv6 addresses, gateway and DNS servers.", NoArgs(), delegate(Dictionary<string, object> a) { return McpAdapters(); });
            // McpWeb runs through OnUi, unlike most other tools. The arguments are read inside the
            // delegate, and max defaults to 30.
            _mcp.AddTool("web_server", "Web servers on this machine (IIS, Caddy, nginx, Apache... - found automatically) and Quametix's web protection: which access logs it reads and whether it really understands them, the ban rule (errors per minutes, attack patterns), connection-flood limit, and the addresses that caused web errors (last request, error count, owner, country, auto-banned or not). Use for 'is my website attacked?', 'why was X banned by the web server?', 'is web protection working?'. Args: server = only this kind (e.g. IIS, Caddy), max = addresses (default 30).",
                Args("server", "string", "max", "integer"),
                delegate(Dictionary<string, object> a) { return OnUi(delegate { return McpWeb(ArgStr(a, "server"), ArgInt(a, "max", 30)); }); });
            // Takes no arguments and returns McpProtection().
            _mcp.AddTool("protection_settings", "Quametix's automatic protection settings and why something is or is not banned: port-scan detection, failed-login protection, web & flood protection, trap ports, ban length, the WHITELIST (never banned) and the license / plan (which modules are included). Use for 'why was this address not banned?', 'how strict is my protection?'.", NoArgs(), delegate(Dictionary<string, object> a) { return McpProtection(); });
            // hours is clamped to between 1 and 720.
            _mcp.AddTool("firewall_changes", "Changes to the Windows Firewall made OUTSIDE Quametix (another program, an installer, malware, a person with wf.msc / netsh / PowerShell): firewall switched off, a profile set to allow all inbound, outbound blocking switched off, rules added / changed / removed, Quametix's ban rules deleted - with which program made the change and whether Quametix undid it. Use for 'did something change my firewall?', 'who opened this port?', 'is something tampering?'. Args: hours (default 24).",
                Args("hours", "integer"),
                delegate(Dictionary<string, object> a) { return McpFirewallChanges(Math.Max(1, Math.Min(720, ArgInt(a, "hours", 24)))); });
            // days is clamped to between 1 and 3650. The report runs from DateTime.Today.AddDays(1
            // - days) to today, so days = 30 starts 29 days back and covers 30 calendar days
            // including today.
            _mcp.AddTool("security_report", "Security report from this computer's HISTORY (kept for months): blocked inbound / outbound attempts, bans, port scans, trap hits, failed logins by service and user name, web attacks, floods, firewall changes made outside Quametix, Under Attack mode, top attacking countries / ports, and the DORA incidents of the period. Use for 'how many attacks last month?', 'is it getting worse?', 'summarise the security situation for management'. Args: days (default 30, up to 3650).",
                Args("days", "integer"),
                delegate(Dictionary<string, object> a) { int days = Math.Max(1, Math.Min(3650, ArgInt(a, "days", 30)));
                    // Without the event history the tool returns EventStore.Error rather than an
                    // empty report.
                    if (!EventStore.Available) return "No history available: " + EventStore.Error;
                    // Collect(false) gathers the data for the period and Summary turns it into the
                    // text that is returned.
                    var rb = new ReportBuilder(DateTime.Today.AddDays(1 - days), DateTime.Today); return rb.Summary(rb.Collect(false)); });
            // days is clamped to between 1 and 3650, with 30 when missing.
            _mcp.AddTool("incidents", "The ICT incident register for DORA on this computer: incidents (attacks, firewall tampering, stopped protection or logging - recorded by Quametix - and ones entered by people) with category, status (incl. 'closed (auto)' with the reason Quametix closed it automatically, and 'needs review' for firewall tampering), the DORA classification criteria, major or not, the reporting deadlines (initial notification 4 h / intermediate 72 h / final 1 month) and the timeline. Use for 'which incidents do we have?', 'is anything overdue?', 'draft the report for INC-...'. Args: days (default 30; open ones are always listed).",
                Args("days", "integer"),
                delegate(Dictionary<string, object> a) { return IncidentsText(Math.Max(1, Math.Min(3650, ArgInt(a, "days", 30)))); });
            // Like web_server, McpFtp runs through OnUi.
            _mcp.AddTool("ftp_server", "FTP servers on this machine (IIS FTP, FileZilla Server - found automatically) and Quametix's FTP protection: which FTP logs it reads and whether it understands them, the ban rule, and the recent failed FTP logins (address, owner, country, user, count, banned or not). Use for 'is someone guessing FTP passwords?', 'is FTP protection working?'.", NoArgs(),
                delegate(Dictionary<string, object> a) { return OnUi(delegate { return McpFtp(); }); });
            // A missing program argument reaches McpCheckProgram as an empty string.
            _mcp.AddTool("check_program", "Is a program legitimate? Its file path, description, publisher, version, Authenticode signature (valid / not trusted / unsigned), the outbound decision Quametix stored for it and the firewall rules that name it. Args: program = full path, or the exe name of a running program (e.g. powershell.exe).",
                Args("program", "string"),
                delegate(Dictionary<string, object> a) { return McpCheckProgram(ArgStr(a, "program")); });
            // Prompts (ready-made conversations)
            _mcp.AddPrompt("security_review", "Full security review of this machine with prioritised, plain-language recommendations", null, delegate(Dictionary<string, object> a) {
                // The prompt has no arguments and returns a fixed request that names the tools to
                // call and the shape of the answer.
                return "Do a security review of this Windows machine using the quametix tools. Call firewall_status, security_scan, list_listening_ports and " +
                    "recent_port_scans (and recent_log with action=blocked if useful). Then give me: 1) a one-paragraph verdict in plain language, 2) the problems ordered by risk, " +
                    "each with WHY it matters and exactly where to fix it in Quametix, 3) anything that looks suspicious. Do not invent data - only use what the tools return.";
            });
            // Declares one argument, target, marked required. It is built into the text in two
            // places, and ArgStr makes a missing target an empty string rather than null.
            _mcp.AddPrompt("why_blocked", "Explain why a program or address is blocked and how to allow it safely", new[] { new[] { "target", "Program name (e.g. chrome.exe), IP address or port", "required" } }, delegate(Dictionary<string, object> a) {
                return "Something is being blocked: \"" + ArgStr(a, "target") + "\". Using the quametix tools, find the blocked lines in recent_log (contains=" + ArgStr(a, "target") +
                    ", action=blocked), identify the rule or default policy responsible (list_rules, firewall_status), and explain in plain language why it is blocked, whether it is safe to allow, and the safest way to allow it in Quametix (as narrow as possible: one program, one address, LAN only...).";
            });
            // The prompt has no arguments; its text asks for a summary grouped by program, drawn
            // from two tools.
            _mcp.AddPrompt("who_is_talking", "Which programs talk to which internet hosts - anything unusual?", null, delegate(Dictionary<string, object> a) {
                return "Using the quametix tools list_connections and recent_log (action=allowed), summarise which programs on this machine talk to which internet hosts and owners. " +
                    "Group by program, mention countries/owners where known, and flag anything unusual: unknown or unsigned programs, unexpected destinations, connections from system processes to the internet, many connections to one host.";
            });
        }
    }
}
