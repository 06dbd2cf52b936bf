/*
 * Drives the firewall Log view of the main window. It builds the network and other-end filter
 * menu, stores the chosen filters in the registry and rebuilds the list and the status-bar text
 * whenever they change. A UI-thread watchdog hands log polling to a background thread and
 * re-subscribes the feed when it goes silent. It also formats firewall events into one-line
 * entries and a detail dialog, whose location line is filled in later by a background thread.
 * Small registry helpers, list copy helpers and tray-notification logic (per-kind settings, quiet
 * hours, a 15-second tick, service-down banners) share the same form state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Diagnostics.Eventing.Reader;
using System.DirectoryServices;
using WinFwView;
namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds a new menu on every call, and NetProfile.Refresh(true) runs first so the profile
        /// and adapter entries reflect the current connections. Each item's Tag holds its filter
        /// key. Check marks are never flipped locally: after each click, sync re-derives them all
        /// from _logNetFilter and _logDestFilter.
        /// </summary>
        ContextMenuStrip LogNetMenu()
        {
            var cm = new ContextMenuStrip();

            NetProfile.Refresh(true);
            cm.Closing += delegate (object s, ToolStripDropDownClosingEventArgs e) {
                if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked) e.Cancel = true; // keep open for multi-select
            };

            // stored filter keys: "profile:Domain|Private|Public", "adapter:Name", "dest:lan|internet"
            var netItems = new List<ToolStripMenuItem>();
            var destItems = new List<ToolStripMenuItem>();
            ToolStripMenuItem all = null;
            ToolStripMenuItem anyDest = null;
            // Net items are matched as whole '|'-delimited tokens, and the padding on both ends
            // stops partial hits: "adapter:Eth" does not match inside "|adapter:Ethernet 2|". Dest
            // items are matched the same way as space-delimited tokens. "All networks" is checked
            // only while the net filter is null.
            Action sync = delegate {
                all.Checked = _logNetFilter == null;
                foreach (var it in netItems) it.Checked = _logNetFilter != null && ("|" + _logNetFilter + "|").IndexOf("|" + it.Tag + "|") >= 0;
                if (anyDest != null) anyDest.Checked = (_logDestFilter ?? "") == "";
                foreach (var it in destItems) it.Checked = (" " + (_logDestFilter ?? "") + " ").IndexOf(" " + it.Tag + " ") >= 0;
            };
            // A null filter means everything, so the set starts from every key in the menu and the
            // click removes just that one. Example: with three profiles and two adapters
            // unfiltered, clicking "profile:Public" stores the other four keys. Remove-or-add
            // flips membership, and an empty set goes back to null, i.e. all networks. HashSet
            // order is not fixed, so the stored string's key order can vary.
            Action<string> toggleNet = delegate (string key) {
                HashSet<string> sel;
                if (_logNetFilter == null) sel = new HashSet<string>(netItems.Select(i => (string)i.Tag)); // was "everything": start from all-checked
                else sel = new HashSet<string>(_logNetFilter.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
                if (!sel.Remove(key)) sel.Add(key);
                SetLogNetFilter(sel.Count == 0 ? null : string.Join("|", sel.ToArray()));
                sync();
            };
            // Removes the key as a space-delimited token if present, otherwise appends it. The
            // resulting string goes to SetLogDestFilter, which decides what is actually stored.
            Action<string> toggleDest = delegate (string key) {
                var f = _logDestFilter ?? "";
                if ((" " + f + " ").IndexOf(" " + key + " ") >= 0) f = (" " + f + " ").Replace(" " + key + " ", " ").Trim();
                else f = (f + " " + key).Trim();
                SetLogDestFilter(f);
                sync();
            };

            // Clears the net filter completely, which sync shows as this item checked and every
            // net item unchecked.
            all = new ToolStripMenuItem("All networks", null, delegate { SetLogNetFilter(null); sync(); });
            cm.Items.Add(all);
            cm.Items.Add(new ToolStripSeparator());

            // 1. firewall profiles
            cm.Items.Add(new ToolStripMenuItem("Firewall profile:") { Enabled = false });
            // Profiles with no network right now are still listed, grayed, so a filter on them can
            // be set or cleared.
            var present = NetProfile.Profiles();
            foreach (var p in new[] { "Domain", "Private", "Public" })
            {
                var pkey = "profile:" + p;
                bool active = present.Contains(p);
                var item = new ToolStripMenuItem("    " + p + (active ? "" : "   (no network on this profile now)"),
                                                 null, delegate { toggleNet(pkey); }) { Tag = pkey };
                if (!active) item.ForeColor = SystemColors.GrayText;
                netItems.Add(item); cm.Items.Add(item);
            }
            if (present.Count == 0)
                cm.Items.Add(new ToolStripMenuItem("    (profile info unavailable on this system - use adapters)") { Enabled = false });

            // 2. adapters
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add(new ToolStripMenuItem("Adapter:") { Enabled = false });
            // The set compares keys case-insensitively, so a saved adapter key differing only in
            // case is not listed a second time below.
            var adapters = NetProfile.Adapters();
            var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in adapters)
            {
                var key = "adapter:" + a;
                string net = NetProfile.ProfileOf(a);
                var item = new ToolStripMenuItem("    " + a + (net.Length > 0 ? "   [" + net + "]" : ""),
                                                 null, delegate { toggleNet(key); }) { Tag = key };
                netItems.Add(item); cm.Items.Add(item); shown.Add(key);
            }
            // 3. filtered adapters that are not connected now - offered so their filters can be reset
            foreach (var gk in NetKeys().Where(n => !shown.Contains(n)).ToList())
            {
                // Substring(8) drops the eight characters of "adapter:" for display; the Tag keeps
                // the full key so toggling removes the stored entry.
                var item = new ToolStripMenuItem("    " + gk.Substring(8) + "   (not connected)", null, delegate { toggleNet(gk); }) { Tag = gk };
                netItems.Add(item); cm.Items.Add(item);
            }

            // other end of the connection
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add(new ToolStripMenuItem("Other end:") { Enabled = false });
            // Clears the destination filter, which sync shows as this item checked.
            anyDest = new ToolStripMenuItem("    Anywhere", null, delegate { SetLogDestFilter(null); sync(); });
            cm.Items.Add(anyDest);
            foreach (var d in new[] { new[] { "lan", "    LAN / private  (incl. VPN, multicast)" }, new[] { "internet", "    Internet" } })
            {
                // Copied into a per-iteration local so each click delegate toggles its own key.
                var dk = d[0];
                var item = new ToolStripMenuItem(d[1], null, delegate { toggleDest(dk); }) { Tag = dk };
                destItems.Add(item); cm.Items.Add(item);
            }

            // Sets the initial check marks from the persisted filters before the menu is shown.
            sync();
            return cm;
        }
        void SetLogDestFilter(string f)   // f = keys joined with '|' ("lan", "internet")
        {
            // Only the tokens "lan" and "internet" survive. Exactly one is stored; none or both
            // store null. Example: "lan|internet" gives a two-element set, so null is stored and
            // written to the registry as "".
            var set = new HashSet<string>((f ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Where(x => x == "lan" || x == "internet"));
            _logDestFilter = set.Count == 1 ? set.First() : null;   // both = nothing, so same as no filter
            RegSet("LogDestFilter", _logDestFilter ?? "");
            // Reuses the net setter's rebuild, status update and view switch. This also writes the
            // unchanged LogNetFilter value back to the registry.
            SetLogNetFilter(_logNetFilter);   // apply immediately, whether called from the menu or from elsewhere
        }
        void SetLogNetFilter(string f)    // f may be several keys joined with '|'
        {
            // An empty string is normalised to null, which means no network filter; null is
            // persisted as "".
            _logNetFilter = string.IsNullOrEmpty(f) ? null : f;
            RegSet("LogNetFilter", _logNetFilter ?? "");
            // Rebuilds the list with the new filter, refreshes the status text and clears any old
            // state message.
            RebuildLogView(); UpdateFilterStatus(); _stState.Text = "";
            SelectTree("log");   // changing the selection always opens the Log view
        }
        void UpdateFilterStatus()
        {
            if (_stFilter == null) return;
            if (_curView != "Log") { _stFilter.Text = ""; if (_stFilterSep != null) _stFilterSep.Visible = false; return; }
            var parts = new List<string>();
            if (_logIpFilter != null)  parts.Add(_logIpFilter);
            if (_logProcFilter != null) parts.Add(_logProcFilter);
            if (_logNetFilter != null || _logDestFilter != null) parts.Add(CombinedNetLabel());
            _stFilter.Text = parts.Count > 0 ? "filter: " + string.Join(" + ", parts.ToArray()) : "";
            if (_stFilterSep != null) _stFilterSep.Visible = parts.Count > 0;
        }
        void SetLogProcFilter(string proc)
        {
            // Stored lower-cased. Unlike the network filters, it is not written to the registry
            // and does not switch views.
            _logProcFilter = string.IsNullOrEmpty(proc) ? null : proc.ToLowerInvariant();
            RebuildLogView();
            UpdateFilterStatus(); _stState.Text = "";
        }

        void ResumeLog()
        {
            // Clearing the selection and scrolling to the last row makes the list follow the
            // newest entries again.
            if (_logView == null) return;
            _logView.SelectedItems.Clear();
            if (_logView.Items.Count > 0) { _logView.EnsureVisible(_logView.Items.Count - 1); ((DoubleBufferedListView)_logView).ScrollToBottom(); }
        }
        internal void GlobalLeftDown(IntPtr hwnd)   // called by the low-level mouse hook on every left-button-down
        {
            try
            {
                // Ignored while a menu is open or the log is hidden, so opening a context menu
                // does not reset the selection; exceptions are swallowed so none reach the hook
                // caller.
                if (_menuOpen || _logView == null || !_logView.Visible) return;
                if (hwnd == _logView.Handle) return; // a click directly on the list is handled by its own MouseDown event
                ResumeLog();
            }
            catch { }
        }

        void Watchdog(object s, EventArgs e)   // runs on the UI thread; log work goes to the background
        {
            // The _polling flag keeps a second poll thread from starting while one is still
            // running. The worker clears it when done, even if PollSince throws.
            if (!_polling) { _polling = true; new Thread(delegate () { try { _log.PollSince(); } catch { } _polling = false; }) { IsBackground = true }.Start(); }
            double ago = (DateTime.UtcNow - _log.LastEventUtc).TotalSeconds;
            // Age buckets: for example 0.4 s gives "now", 45 s gives "45s", 150 s gives "2m" and
            // 7200 s gives "2h". The colour stays green up to 30 s, turns goldenrod up to 90 s,
            // then red.
            _stFeed.Text = "last: " + (ago < 1 ? "now" : ago < 90 ? ((int)ago) + "s" : ago < 3600 ? ((int)(ago / 60)) + "m" : ((int)(ago / 3600)) + "h");
            _stFeed.ForeColor = ago > 90 ? Color.FromArgb(200, 0, 0) : ago > 30 ? Color.DarkGoldenrod : Color.Green;
            // self-heal: if nothing has arrived for 90s, re-subscribe the firewall watcher and re-check the security log
            if (ago > 90 && (DateTime.UtcNow - _lastWatchdogRestartUtc).TotalSeconds > 90)
            {
                // The timestamp is set before Restart, so even a failing restart waits another 90
                // s before it is tried again.
                _lastWatchdogRestartUtc = DateTime.UtcNow;
                try { _log.Restart(); _stState.Text = "re-subscribed firewall watcher (feed was silent " + (int)ago + "s)"; } catch { }
                new Thread(() => CheckSecurityLog(false)) { IsBackground = true }.Start();   // re-read the event log state (it can be switched on/off at runtime)
            }
        }
        void CheckSecurityLog(bool quiet)   // runs only on a background thread - the event-log query can take seconds
        {
            bool problem = false;
            string status;
            try { status = FirewallLog.SecurityLogStatus(out problem); }
            catch (Exception ex) { status = "log status unknown: " + ex.Message; }   // no event-log API here (TypeLoadException): not available, like SecurityLogStatus' own failures
            // The status is computed off the UI thread, and BeginInvoke hands the result back to
            // it, since only the UI thread may touch the controls.
            BeginInvoke(new Action(delegate { ShowSecurityLogStatus(status, problem, quiet); }));
        }

        /// <summary>
        /// An unknown protocol (0 or negative) counts as port-bearing, so its ports are still
        /// shown.
        /// </summary>
        static bool PortsMeaningful(FwEvent fe) { return fe.ProtoNum <= 0 || IpProto.HasPorts(fe.ProtoNum); }

        static string ProtoDetail(FwEvent fe)
        {
            int n = fe.ProtoNum;
            // For unknown or port-bearing protocols, ports appear only when at least one is
            // non-zero; with both 0 the result is "".
            if (n <= 0 || IpProto.HasPorts(n)) return fe.SrcPort > 0 || fe.DstPort > 0 ? ", sport=" + fe.SrcPort + ", dport=" + fe.DstPort : "";
            if (IpProto.IsIcmp(n))
            {
                // The second argument is true only for protocol 58, selecting the IPv6 ICMP type
                // names.
                string ty = IpProto.IcmpType(fe.SrcPort, n == 58);   // Windows carries the type in localport - don't call it a port
                return ", type=" + fe.SrcPort + (ty.Length > 0 ? " (" + ty + ")" : "") + ", code=" + fe.DstPort;
            }
            // Any other protocol shows its number, plus a meaning in parentheses when IpProto
            // knows one.
            string m = IpProto.Meaning(n);
            return ", protocol=" + n + (m.Length > 0 ? " (" + m + ")" : "");
        }
        static string LogLine(FwEvent fe)
        {
            // A raw line from the source log is shown as is; otherwise one is composed from the
            // fields.
            if (!string.IsNullOrEmpty(fe.RawLine)) return fe.RawLine;
            // Only "Outbound" (in any case) counts as outgoing; anything else, including null, is
            // shown as incoming.
            string dir = string.Equals(fe.Direction, "Outbound", StringComparison.OrdinalIgnoreCase) ? "outgoing" : "incoming";
            // Banned-IP events leave out the rule name and name the ban instead.
            string s = (fe.FromBannedIp
                    ? fe.Action + " " + dir + " " + fe.Protocol + " packet from banned IP"
                    : fe.Rule + ", " + fe.Action + " " + dir + " " + fe.Protocol + " packet")
                + ", src=" + fe.SrcIp + ", dst=" + fe.DstIp + ProtoDetail(fe);
            // Only the executable's file name is shown; "-" counts as no process.
            if (!string.IsNullOrEmpty(fe.Process) && fe.Process != "-")
                s += "  (" + Path.GetFileName(fe.Process) + (string.IsNullOrEmpty(fe.Service) ? "" : ": " + fe.Service) + ")";
            return s;
        }

        string LogExternalIp()   // receiving host / remote peer of the selected log event
        {
            var fe = SelectedEvent();
            if (fe == null) return null;
            // If the source is one of this machine's addresses, a LAN address or loopback, the
            // remote side is the destination; otherwise it is the source. ExternalOf applies the
            // same rule to a given event.
            return (_localIps.Contains(fe.SrcIp) || IsLan(fe.SrcIp) || IsLoopback(fe.SrcIp)) ? fe.DstIp : fe.SrcIp;
        }
        /// <summary>
        /// Returns null when nothing is selected or when the first selected row's Tag is not an
        /// FwEvent.
        /// </summary>
        FwEvent SelectedEvent() { return _logView.SelectedItems.Count > 0 ? _logView.SelectedItems[0].Tag as FwEvent : null; }
        string ExternalOf(FwEvent fe) { return (_localIps.Contains(fe.SrcIp) || IsLan(fe.SrcIp) || IsLoopback(fe.SrcIp)) ? fe.DstIp : fe.SrcIp; }

        static int RegInt(string name, int def)
        {
            // Only a value stored as an int (DWORD) is returned. A string value, a missing key or
            // any registry error returns def.
            try { using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegKey)) { if (k != null && k.GetValue(name) is int) return (int)k.GetValue(name); } } catch { }
            return def;
        }
        internal static string RegStr(string name, string def)
        {
            // Non-string values and any failure return def.
            try { using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegKey)) { var v = k != null ? k.GetValue(name) as string : null; if (v != null) return v; } } catch { }
            return def;
        }
        /// <summary>
        /// Creates the key if needed; failures are swallowed, so the setting is simply not kept.
        /// </summary>
        static void RegSet(string name, int v) { try { using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegKey)) k.SetValue(name, v, Microsoft.Win32.RegistryValueKind.DWord); } catch { } }
        internal static void RegSet(string name, string v) { try { using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegKey)) k.SetValue(name, v ?? "", Microsoft.Win32.RegistryValueKind.String); } catch { } }
        static Size LoadLogDlgSize()
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegKey))
                {
                    if (k != null)
                    {
                        // A missing value becomes 0, and a value of another type makes the cast
                        // throw, which is caught; both end in the default size.
                        int w = (int)(k.GetValue("LogDlgW") ?? 0), h = (int)(k.GetValue("LogDlgH") ?? 0);
                        // Sizes below the dialog's MinimumSize of 440x300 are rejected, so the
                        // default 600x400 is used.
                        if (w >= 440 && h >= 300) return new Size(w, h);
                    }
                }
            }
            catch { }
            return new Size(600, 400);
        }
        static void SaveLogDlgSize(Size s)
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegKey))
                {
                    k.SetValue("LogDlgW", s.Width, Microsoft.Win32.RegistryValueKind.DWord);
                    k.SetValue("LogDlgH", s.Height, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        static string LocationLine(string ip, bool placeholder = false)
        {
            // Returns null for empty, "-" or private addresses; the detail dialog drops null
            // lines, so those events show no Location line.
            if (string.IsNullOrEmpty(ip) || ip == "-" || NetProfile.IsPrivate(ip)) return null;
            // With placeholder set, Whois is never called.
            if (placeholder) return "Location:     " + LookingUp;   // async detail dialog: don't block on the odd slow/dead WHOIS server
            string owner = Whois.Owner(ip, true), country = Whois.Country(ip);
            // An empty owner means the lookup has no answer yet; the LookingUp text lets the
            // caller poll again.
            if (string.IsNullOrEmpty(owner)) return "Location:     " + LookingUp;
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(country)) parts.Add(country);
            // An owner of "?" is left out; with neither country nor owner the line reads
            // "unknown". Example: a country "NL" and an owner "Example Net" give "Location:     NL
            // ·  Example Net".
            if (owner != "?") parts.Add(owner);
            return "Location:     " + (parts.Count > 0 ? string.Join("  ·  ", parts.ToArray()) : "unknown");
        }

        void ShowLogDetail(FwEvent fe)
        {
            string ext = ExternalOf(fe);
            // Restores the last saved size; the FormClosing handler below saves it back, and the
            // finally block disposes the dialog.
            var size = LoadLogDlgSize();
            var dlg = new Form { Text = "Log Display", Width = size.Width, Height = size.Height, MinimumSize = new Size(440, 300),
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.Sizable, MaximizeBox = true, MinimizeBox = false };
            try
            {
            dlg.FormClosing += delegate { SaveLogDlgSize(dlg.Size); };

            // ---- top panel: header fields ----
            var top = new Panel { Dock = DockStyle.Top, Height = 48 };
            // Each header field is a grey label at y=6 above a read-only 150-pixel box at y=24, at
            // the given x.
            Action<string, string, int> field = delegate(string label, string value, int x) {
                var l = new Label { Text = label, AutoSize = true, Location = new Point(x, 6), ForeColor = Color.FromArgb(90, 90, 90) };
                var v = new TextBox { Text = value, ReadOnly = true, BorderStyle = BorderStyle.FixedSingle,
                    BackColor = Color.White, Font = new Font("Consolas", 9f), Location = new Point(x, 24), Width = 150 };
                top.Controls.Add(l); top.Controls.Add(v);
            };
            field("Time:", fe.Time.ToString("yyyy/MM/dd HH:mm:ss"), 14);
            field("Direction:", fe.Direction, 200);
            field("Protocol:", fe.Protocol, 310);
            field("Packet was:", fe.Action, 410);

            // ---- details ----
            var det = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = true,
                ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9f), BackColor = Color.White };
            // Optional lines (ICMP, location, service) are null when they do not apply and are
            // removed by the Where filter. For an unknown protocol with a destination port, the
            // text guesses UDP for ports 53, 123, 161, 500 and 4500, and TCP for any other port.
            // For example, port 443 gives "TCP".
            det.Text = string.Join("\r\n", new[] {
                LogLine(fe), "",
                "Rule:         " + fe.Rule + (fe.WinFilter != null
                    ? "\r\n              (NO rule matched this packet, so the profile's default - block - applied.\r\n               Windows calls this filter \"" + fe.WinFilter + "\". To allow or block it explicitly use 'Make rule'.)"
                    : ""),
                "Action:       " + fe.Action,
                "Direction:    " + fe.Direction,
                "Protocol:     " + fe.Protocol + (
                    fe.ProtoNum <= 0 ? (fe.DstPort <= 0 ? "" :
                        "  (Windows did not record TCP or UDP for this packet - typical for traffic\r\n"
                        + "               that arrives through Routing and Remote Access NAT; with port " + fe.DstPort
                        + " it is almost certainly " + ((fe.DstPort == 53 || fe.DstPort == 123 || fe.DstPort == 161
                            || fe.DstPort == 500 || fe.DstPort == 4500) ? "UDP" : "TCP") + ")")
                    : "  (IP protocol " + fe.ProtoNum + (IpProto.Meaning(fe.ProtoNum).Length > 0 ? " - " + IpProto.Meaning(fe.ProtoNum) : "") + ")"),
                "Source:       " + fe.SrcIp + ((PortsMeaningful(fe) && fe.SrcPort > 0) ? " : " + fe.SrcPort : ""),
                "Destination:  " + fe.DstIp + ((PortsMeaningful(fe) && fe.DstPort > 0) ? " : " + fe.DstPort : ""),
                IpProto.IsIcmp(fe.ProtoNum) ? "ICMP:         type " + fe.SrcPort + (IpProto.IcmpType(fe.SrcPort, fe.ProtoNum == 58).Length > 0 ? " (" + IpProto.IcmpType(fe.SrcPort, fe.ProtoNum == 58) + ")" : "") + ", code " + fe.DstPort : null,
                "External IP:  " + ext,
                LocationLine(ext),
                "Process:      " + NtPath.ToDos(fe.Process) + (fe.Pid > 0 ? "  (PID " + fe.Pid + ")" : ""),
                string.IsNullOrEmpty(fe.ServiceInfo) ? null : "Service:      " + fe.ServiceInfo.Replace("; ", "\r\n              "),
                "Layer:        " + Msg.Resolve(fe.LayerName),
                "Rule id:      " + fe.FilterId,
                "",
                "(Windows records connections, not packet contents - no raw packet data is available.)"
            }.Where(x => x != null).ToArray());
            // If the location is still pending, a background thread re-checks every 250 ms, up to
            // 40 times (about 10 seconds). It then swaps the placeholder text on the dialog's
            // thread; if it is still pending, the same text is written back. The IsDisposed check
            // and the catch cover a dialog closed meanwhile.
            if ((LocationLine(ext) ?? "").EndsWith(LookingUp))
                new Thread(delegate () { // async lookup - the dialog is already on screen
                    try { string p = LocationLine(ext); for (int i = 0; i < 40 && p.EndsWith(LookingUp); i++) { Thread.Sleep(250); p = LocationLine(ext); } dlg.BeginInvoke(new Action(delegate { if (!det.IsDisposed) det.Text = det.Text.Replace(LookingUp, p.Substring("Location:     ".Length)); })); } catch { }
                }) { IsBackground = true }.Start();

            // ---- buttons ----
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(10, 6, 0, 0) };
            // Buttons are appended left to right in the flow panel in call order, each 90 pixels
            // wide.
            Action<string, Action> button = delegate(string text, Action act) {
                var b = new Button { Text = text, Width = 90 };
                b.Click += delegate { act(); };
                bar.Controls.Add(b);
            };
            // Bans the event's external address with the default expiry and clears the log
            // selection.
            button("Ban IP", delegate { DoBan(ExternalOf(fe), _defaultBanExpiry); _logView.SelectedItems.Clear(); });
            button("Who is", delegate { ShowWhois(ExternalOf(fe)); });
            button("Make rule", delegate { MakeRule(); dlg.Close(); }); // the rule changes which lines display at all
            button("Copy", delegate { Clipboard.SetText(det.Text); });
            // DialogResult OK closes the modal dialog without a click handler; as AcceptButton it
            // also answers Enter.
            var close = new Button { Text = "Close", Width = 90, DialogResult = DialogResult.OK };
            bar.Controls.Add(close);
            dlg.AcceptButton = close;

            // The Fill box is added first, so it is docked last and takes only the space left
            // between the top panel and the button bar.
            dlg.Controls.Add(det); dlg.Controls.Add(bar); dlg.Controls.Add(top);
            // Puts the caret at the start with nothing selected, so the text is not shown
            // highlighted when the dialog opens.
            det.Select(0, 0);
            dlg.ShowDialog(this);
            // After the dialog closes, the list is scrolled back to the newest row, as in
            // ResumeLog.
            _logView.SelectedItems.Clear();
            if (_logView.Items.Count > 0) { _logView.EnsureVisible(_logView.Items.Count - 1); ((DoubleBufferedListView)_logView).ScrollToBottom(); }
            } finally { if (dlg != null) dlg.Dispose(); }
        }

        // ---------- selection helpers ----------
        void AddCopyAddress(ListView lv)
        {
            // The list must already have a context menu. The new item goes right below "Who is
            // this?", or first when that item is absent.
            var menu = lv.ContextMenuStrip;
            int at = 0;
            for (int i = 0; i < menu.Items.Count; i++)
                if (menu.Items[i].Text == "Who is this?") { at = i + 1; break; }   // just below whichever address item
            var item = new ToolStripMenuItem("Copy address");
            item.Click += delegate {
                // Only rows whose Tag is a MapRow give an address; otherwise nothing is copied.
                string a = FirstAddress((lv.SelectedItems.Count > 0 && lv.SelectedItems[0].Tag is MapRow) ? ((MapRow)lv.SelectedItems[0].Tag).DestIp : null);
                if (string.IsNullOrEmpty(a)) return;
                try { Clipboard.SetText(a); } catch { }
            };
            menu.Items.Insert(at, item);
            // The item is shown and enabled only when a row is selected.
            menu.Opening += delegate { item.Visible = lv.SelectedItems.Count > 0; item.Enabled = lv.SelectedItems.Count > 0; };
        }

        static string FirstAddress(string text)   // "10.0.0.2, 10.0.0.1/24" -> "10.0.0.2"; "10.0.0.2, hs" -> "10.0.0.2"
        {
            return string.IsNullOrEmpty(text) ? null : NetProfile.FirstAddress(text);
        }

        string SelIp(ListView lv, int col) { return lv.SelectedItems.Count > 0 ? lv.SelectedItems[0].SubItems[col].Text : null; }   // col may not exist on every list
        string SelText(ListView lv, int col) { return lv.SelectedItems.Count > 0 ? lv.SelectedItems[0].SubItems[col].Text : null; }   // col may not exist on every list
        static string RemoteIp(string endpoint)   // "192.0.2.5:443" -> "192.0.2.5"
        { return string.IsNullOrEmpty(endpoint) ? null : NetProfile.HostOf(endpoint); }
        
        static void EnableCopy(ListView lv)
        {
            lv.KeyDown += delegate (object sender, KeyEventArgs e) {
                if (e.Control && e.KeyCode == Keys.C)
                {
                    // Ctrl+C copies every cell of the first selected row, joined by two spaces.
                    // The key is marked handled even when nothing is selected.
                    if (lv.SelectedItems.Count > 0) Clipboard.SetText(string.Join("  ", lv.SelectedItems[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)));
                    e.Handled = true;
                }
            };
        }
        void CopyRow(ListView lv)
        {
            if (lv.SelectedItems.Count > 0) Clipboard.SetText(string.Join("  ", lv.SelectedItems[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)));
        }

        // ---------- tray notifications ----------
        static string NotifySetting(string kind) { return kind == "incdue" ? "incident" : kind; }   // "incdue" = banner copy of the incident setting
        static bool NotifyDefault(string kind) { return kind != "ban" && kind != "summary"; }   // what Notifier.Bubble uses when the setting was never chosen
        /// <summary>
        /// Kinds that Notifier.IsAlways reports bypass the setting. Other kinds read "Notify_" plus
        /// the setting name, with the kind's default. Example: "incdue" reads Notify_incident and
        /// defaults to on, while "ban" defaults to off.
        /// </summary>
        static bool NotifyOn(string kind) { return Notifier.IsAlways(kind) || RegInt("Notify_" + NotifySetting(kind), NotifyDefault(kind) ? 1 : 0) != 0; }
        static int ParseHm(string s, int def)
        {
            DateTime t;
            // Parses "H:mm" in the invariant culture into minutes after midnight: "7:05" gives 425
            // and "22:00" gives 1320; anything unparsable returns def.
            return DateTime.TryParseExact((s ?? "").Trim(), "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out t) ? t.Hour * 60 + t.Minute : def;
        }
        static bool InQuietHours()
        {
            if (RegInt("NotifyQuiet", 0) == 0) return false;
            int from = ParseHm(RegStr("NotifyQuietFrom", "22:00"), 22 * 60), to = ParseHm(RegStr("NotifyQuietTo", "07:00"), 7 * 60);
            int now = DateTime.Now.Hour * 60 + DateTime.Now.Minute;
            if (from == to) return false; // equal window = off, not "always on"
            // A window that wraps past midnight is split in two. Example: 22:00 to 07:00 gives
            // from=1320 and to=420, so 23:30 (1410) and 06:59 (419) are quiet but 07:00 (420) is
            // not. Uses local time.
            return from < to ? (now >= from && now < to) : (now >= from || now < to);
        }
        /// <summary>
        /// Summary notifications ignore quiet hours; every other kind is held back during them.
        /// </summary>
        static bool NotifyAllowed(string kind) { return NotifyOn(kind) && (kind == "summary" || !InQuietHours()); }
        void NotifyInit()
        {
            // Without a tray icon, no notifier, filter or timer is set up.
            if (_tray == null) return;
            Notifier.Allowed = NotifyAllowed;
            Notifier.Attach(_tray, this);
            // Each 15-second tick runs the service, ban, summary and background-check
            // notifications.
            _ntTimer = new System.Windows.Forms.Timer { Interval = 15000 };
            _ntTimer.Tick += delegate { NotifyTick(); };
            _ntTimer.Start();
        }
        // A click on one of our notifications: show the window and land on the right page.
        void OpenFromNotify(string page)
        {
            // If the window still cannot take focus after being shown, no page is opened.
            ShowFromTray(null);
            if (!CanFocus) return;
            switch (page)
            {
                case "underattack": if (_simple) { Show("Overview"); } else if (UnderAttack.Active) ShowUnderAttack(); break;   // the attack page is suppressed in simple mode
                case "service": if (!_simple) ShowServiceDialog(); else Show("Overview"); break;
                case "fwchanges": ShowFwChangesPage(); break;
                case "incidents": SelectTree("incidents"); break;
                case "logins": SelectTree("logins"); break;
                case "bans": SelectTree("bans"); break;
                case "check": if (!_simple) CheckNow(); else ShowCheckPage(false); break;
                case "license": ShowLicenseDialog(); break;
                default: if (_simple) Show("Overview"); break;
            }
        }
        /// <summary>
        /// Wraps a page name into a click callback for Notifier.Show.
        /// </summary>
        Action Go(string page) { return delegate { OpenFromNotify(page); }; }
        void NotifyTick()
        {
            // Each step has its own try, so a failure in one does not skip the others.
            try { NotifyService(); } catch { }
            try { NotifyBans(); } catch { }
            try { NotifySummary(); } catch { }
            try {
                // Starts a background check only when enabled, when no check has run or the last
                // was at least 12 hours ago, and when the window has been open for at least 2
                // minutes.
                if (NotifyOn("check") && (_chkAt == DateTime.MinValue || (DateTime.UtcNow - _chkAt).TotalHours >= 12) && (DateTime.UtcNow - _opened).TotalMinutes >= 2)
                    StartBackgroundCheck();
            } catch { }
        }
        void NotifyService()
        {
            var st = EngineIpc.ServiceStatus();
            // A null status counts as running: the down counter and the told flag are reset.
            if (st == null || st == ServiceControllerStatus.Running) { _ntSvcDown = 0; _ntSvcTold = false; return; }
            // Needs two ticks in a row without Running (about 30 s at the 15 s interval). After a
            // banner has been shown, no more appear until the service is seen running again.
            if (++_ntSvcDown < 2 || _ntSvcTold) return;
            try { // an update/repair/uninstall legitimately stops the service - not worth a banner
                var flag = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix"), "updating.flag");
                // An "updating.flag" file in the common application-data folder, written within
                // the last 5 minutes, suppresses the banner.
                if (File.Exists(flag) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(flag)).TotalMinutes < 5) return;
            } catch { }
            // Keeps Show's return value, so a banner that was not shown is tried again on the next
            // tick. The text depends on _clientMode.
            _ntSvcTold = Notifier.Show("service", "Quametix Protection is not running",
                "The protection service is " + st.Value.ToString().ToLowerInvariant() + (_clientMode ? " - protection is OFF until it runs again." : " - protection runs only while this window is open.") + " Click for details.",
                ToolTipIcon.Error, Go("service"));
        }
    }
}
