using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace WinFwView
{
    // The simple view's fields and helpers (overview, list pages, security check, notifications).
    public partial class MainForm
    {
        // the simple view
        private SimpleNav _nav;
        private SimpleOverview _overview;
        private ToolStripButton _btnView;
        private System.Windows.Forms.Timer _ovTimer;
        private bool _ovBusy, _ovAgain, _ovAttack;
        private static string _winName;

        // firewall changes page
        private SimpleListPage _fwPage;
        private SimpleButton _fwTrust, _fwUntrust, _fwLog, _fwAi;
        private bool _fwBusy;
        /// <summary>
        /// These are numbers of days.
        /// </summary>
        private static readonly int[] FwPeriods = { 1, 7, 30 };     // Today / 7 days / 30 days

        // "What was blocked?" (Under Attack mode)
        private SimpleListPage _uaPage;
        private SimpleButton _uaLog, _uaAi;
        private bool _uaBusy;
        // the names PortName gives, in the order the notices list them
        private static readonly string[] PortOrder = { "SSH", "Telnet", "RPC", "SMB", "SQL Server", "MySQL", "Remote Desktop", "PostgreSQL", "VNC", "WinRM" };

        // programs page
        private SimpleListPage _progPage;
        private SimpleButton _pgOn, _pgAll, _pgLan, _pgBlock, _pgRemove, _pgAi, _pgAdv;
        private bool _pgGuard, _pgPubBusy;

        // security check page
        private SimpleListPage _chkPage;
        private SimpleButton _ckNow, _ckFix, _ckIgnore, _ckShowIgn, _ckCopy, _ckAi;
        private RichTextBox _ckDetail;
        private Finding _ckShown;
        private int _chkHigh, _chkMed, _chkLow;
        private static readonly string[] SevName = { "INFO", "LOW", "MEDIUM", "HIGH" };

        // notifications
        private bool _ntSummaryBusy;
        private static readonly string[] NotifyKinds = { "underattack", "service", "fwchange", "incident", "wave", "ban", "check", "license" };
        // The daily summary goes back this far before midnight: at the default 18:00 it covers the last 24 hours.
        private const int FwLogTailHours = 6;

        private static string FormatHm(DateTime t) { return t.ToString("HH:mm", CultureInfo.InvariantCulture); }

        // string.Format with the counts grouped ("1,250").
        private static string FormatCounts(string format, params object[] args)
        {
            // Only int and long are grouped, with the current culture's separator: 1250 becomes
            // "1,250" in en-US. Every other argument is passed through unchanged.
            object[] a = args.Select(x => x is int || x is long ? (object)Convert.ToInt64(x).ToString("N0") : x).ToArray();
            return string.Format(CultureInfo.CurrentCulture, format, a);
        }

        private static void SetToastMinGap(int seconds) { Notifier.SetToastMinGap(seconds); }
        private static void SetQuiet(bool on) { Notifier.SetQuiet(on); }
        private void ShowSample(string text) { Notifier.Show("summary", "Daily protection summary", text, ToolTipIcon.Info, Go("bans")); }

        // The engine's records of port scans and trap-port hits since a time (UTC): in-process from the
        // engine, otherwise from the protection service.
        private List<ScanInfo> ScanRecords(DateTime sinceUtc)
        {
            var pe = _engine as ProtectionEngine;
            if (pe != null) return pe.RecentScans.Where(s => s.Utc >= sinceUtc).ToList();
            var list = new List<ScanInfo>();
            // Both the UTC and the local start go to the service, with a 3000 ms limit. No reply,
            // or a reply without "scans", gives an empty list.
            var m = EngineIpc.Call("scans", new Dictionary<string, object> { { "usince", sinceUtc.Ticks }, { "since", UtcTime.ToLocal(sinceUtc).Ticks } }, 3000);
            var arr = m == null || !m.ContainsKey("scans") ? null : m["scans"] as object[];
            if (arr != null)
                foreach (var o in arr)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    // A missing or unreadable port count becomes 0.
                    int n; int.TryParse(EngineIpc.S(d, "ports"), out n);
                    list.Add(new ScanInfo { Utc = EngineIpc.When(d), Ip = EngineIpc.S(d, "ip"), Ports = n, Action = EngineIpc.S(d, "act"),
                        Banned = EngineIpc.S(d, "banned") == "True", PortList = EngineIpc.S(d, "pl"), Trap = EngineIpc.S(d, "trap") == "True" });
                }
            return list;
        }

        // The daily summary's reads of the history (off the UI thread).
        private static class OverviewPage
        {
            static string S(object o) { return o == null ? "" : o.ToString(); }

            // Inbound connections Windows blocked (the service's counter, whole days) and failed logins since fromUtc.
            public static void ReadLogCounts(DateTime fromUtc, out int blocked, out int attempts)
            {
                // Both counts stay 0 when the event store is not available.
                blocked = 0; attempts = 0;
                if (!EventStore.Available) return;
                // The counter is kept per day label, so the whole first day counts, including the
                // part before fromUtc.
                foreach (var r in EventStore.Query("SELECT SUM(n) AS n FROM counters WHERE name='inbound_blocked' AND day>=?", UtcTime.DayLabel(fromUtc)))
                    blocked = (int)EventStore.Long(r["n"]);
                foreach (var r in EventStore.Query("SELECT COUNT(*) AS n FROM events WHERE kind='login' AND t>=?", EventStore.Stamp(fromUtc)))
                    attempts = (int)EventStore.Long(r["n"]);
            }

            // The serious firewall changes other programs made since fromUtc.
            public static int CountFwChanges(DateTime fromUtc)
            {
                if (!EventStore.Available) return 0;
                return FwRowsSince(fromUtc).Count(r => r.Serious);
            }

            // One line per time the protection service was off since fromUtc (a stop for an update does not count).
            public static List<string> ServiceSummary(DateTime fromUtc)
            {
                var lines = new List<string>();
                if (!EventStore.Available) return lines;
                DateTime off = DateTime.MinValue; string why = "";
                // A stop opens an off period and the next " started" event closes it. Later stops
                // while already off do not move the start time, a start without a stop adds
                // nothing, and stops "for an update" are skipped.
                foreach (var r in EventStore.Query("SELECT t, detail FROM events WHERE kind='service' AND t>=? ORDER BY t", EventStore.Stamp(fromUtc)))
                {
                    string d = S(r["detail"]);
                    DateTime t = EventStore.When(r["t"]);
                    if (d.IndexOf(" started", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (off != DateTime.MinValue) lines.Add("Off from " + off.ToString("HH:mm") + " to " + t.ToString("HH:mm") + " (" + why + ").");
                        off = DateTime.MinValue;
                    }
                    else if (d.IndexOf("for an update", StringComparison.OrdinalIgnoreCase) < 0 && off == DateTime.MinValue) { off = t; why = d; }
                }
                // A stop with no start after it is reported as still off.
                if (off != DateTime.MinValue) lines.Add("Off since " + off.ToString("HH:mm") + " (" + why + ").");
                return lines;
            }
        }

        #region Security check

        // Runs the check with a time limit: it reads COM, netsh, services and the socket tables,
        // and one of them hanging must not keep the check "busy" for ever.
        private static class SafeRun
        {
            public static List<Finding> Findings(Func<List<Finding>> run)
            {
                List<Finding> res = null; Exception err = null;
                // The thread is a background thread, so a run that never returns cannot keep the
                // process alive. After the timeout it keeps running unobserved, and its result is
                // dropped.
                var t = new Thread(() => { try { res = run(); } catch (Exception ex) { err = ex; } }) { IsBackground = true, Name = "Quametix check run" };
                t.Start();
                if (!t.Join(TimeSpan.FromMinutes(2))) throw new System.TimeoutException("the check did not finish within 2 minutes");
                // The error is re-thrown with the same message and the original as its inner
                // exception. A run that returns null counts as no findings.
                if (err != null) throw new Exception(err.Message, err);
                return res ?? new List<Finding>();
            }
        }

        // What the security check looks at, read in one go (ReadScanState) so that the rules
        // in BuildFindings work on a plain snapshot.
        internal sealed class ScanState
        {
            public readonly Dictionary<string, bool?> FirewallOn = new Dictionary<string, bool?>();       // per profile; null = not readable
            public readonly Dictionary<string, int?> DefaultInbound = new Dictionary<string, int?>();     // per profile: 0 block, 1 allow
            public int? ActiveProfiles;                 // NET_FW_PROFILE_TYPE2 bits, null = not readable
            public bool PublicOutboundBlocked;
            public List<FwRule> Rules = new List<FwRule>();
            public List<Conn> Listeners = new List<Conn>();
            public List<string> Tunnels = new List<string>();       // IPv6 transition adapters that are up
            public bool SpoolerRunning, Printers;
            public bool AutoUnderAttack, Pro;
            public HashSet<int> AdminPorts = new HashSet<int>();
        }

        private static readonly string[] FwProfiles = { "domain", "private", "public" };

        private ScanState ReadScanState()
        {
            var s = new ScanState();
            foreach (string p in FwProfiles) { s.FirewallOn[p] = FwApi.Enabled(p); s.DefaultInbound[p] = FwApi.DefaultInbound(p); }
            s.ActiveProfiles = FwApi.CurrentProfiles();
            // Each read that fails keeps its default and the check carries on. A false
            // PublicOutboundBlocked then reports finding 6, and an empty rule list hides the
            // rule-based findings.
            try { s.PublicOutboundBlocked = OutboundGuard.IsProfileBlockingOutbound("public"); } catch { }
            try { s.Rules = FirewallRules.List() ?? new List<FwRule>(); } catch { }
            try { s.Listeners = Connections.List().Where(c => c.State == "LISTEN").ToList(); } catch { }
            try
            {
                s.Tunnels = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && new[] { "teredo", "6to4", "isatap" }.Any(k => (n.Description + " " + n.Name).ToLowerInvariant().Contains(k)))
                    .Select(n => n.Name).ToList();
            }
            catch { }
            try { using (var sc = new ServiceController("Spooler")) s.SpoolerRunning = sc.Status == ServiceControllerStatus.Running; } catch { }
            // This defaults to true, so finding 8 is raised only when the spooler is running and
            // the printer list was read and is empty. A failed read never raises it.
            s.Printers = true;
            if (s.SpoolerRunning) try { s.Printers = System.Drawing.Printing.PrinterSettings.InstalledPrinters.Count > 0; } catch { }
            s.AutoUnderAttack = UnderAttack.AutoOn;
            try { s.Pro = License.Has("server"); } catch { }
            try { s.AdminPorts = EngineSettings.ParsePorts(UnderAttack.Ports); } catch { }
            return s;
        }

        private List<Finding> BuildFindings() { return BuildFindings(ReadScanState()); }

        // The security check: the state in, the findings with their severity (3 high .. 0 info) and,
        // where there is one, the one-click fix out - most severe first.
        private List<Finding> BuildFindings(ScanState s)
        {
            var l = new List<Finding>();
            // Every FwProfiles name is non-empty, so p[0] is always present.
            string Cap(string p) { return char.ToUpperInvariant(p[0]) + p.Substring(1); }
            // When the active profiles cannot be read, every profile counts as active, so findings
            // take their higher severity.
            bool ProfileActive(string p) { return !s.ActiveProfiles.HasValue || (s.ActiveProfiles.Value & FwApi.ProfileBit(p)) != 0; }

            // 1. the firewall itself
            foreach (string p in FwProfiles)
            {
                // `== false` on a bool? is not true for null, so a profile whose state cannot be
                // read raises nothing. Default-inbound Allow is only checked when the firewall is
                // not off, because off already covers it.
                if (s.FirewallOn.ContainsKey(p) && s.FirewallOn[p] == false)
                    l.Add(new Finding(ProfileActive(p) ? 3 : 2, "Windows Firewall is off for the " + Cap(p) + " profile",
                        "With the firewall off every listening program can be reached from the network" + (ProfileActive(p) ? " - and this computer is on a " + Cap(p) + " network now." : " when this computer is on a " + Cap(p) + " network."),
                        "Switch it on: Windows Security > Firewall & network protection > " + Cap(p) + " network, or run: netsh advfirewall set " + p + "profile state on"));
                else if (s.DefaultInbound.ContainsKey(p) && s.DefaultInbound[p] == 1)
                    l.Add(new Finding(3, "The " + Cap(p) + " profile allows all inbound connections",
                        "The default inbound action is Allow: every connection that no block rule stops comes in.",
                        "Set it back to Block: netsh advfirewall set " + p + "profile firewallpolicy blockinbound,allowoutbound (or blockoutbound if outbound control is on)."));
            }

            // 2. admin ports that listen and that a rule opens to any address
            bool allowAllIn = FwProfiles.Any(p => s.DefaultInbound.ContainsKey(p) && s.DefaultInbound[p] == 1 && s.FirewallOn.ContainsKey(p) && s.FirewallOn[p] != false);
            bool exposed = false;
            // Only reachable TCP listeners on the Under Attack ports count. Grouping by port gives
            // one finding when, for example, both an IPv4 and an IPv6 socket listen on 3389. The
            // first listener supplies the process and path.
            foreach (var g in s.Listeners.Where(c => c.Proto == "TCP" && s.AdminPorts.Contains(c.LocalPort) && IsReachableListener(c)).GroupBy(c => c.LocalPort))
            {
                Conn c = g.First();
                // A rule opens the port when it is an enabled inbound TCP or Any allow rule, with
                // an empty or matching port list and a remote scope wider than the LAN. It must
                // also apply to at least one active profile and to any program or the listening
                // one.
                var open = s.Rules.Where(r => r.Enabled == "Yes" && r.Dir == "In" && r.Action == "Allow"
                    && (r.Protocol == "TCP" || r.Protocol == "Any") && (string.IsNullOrEmpty(r.LocalPort) || PortListMatches(r.LocalPort, c.LocalPort))
                    && (string.IsNullOrEmpty(r.RemoteIp) || r.RemoteIp == "Any" || !OutboundGuard.LanScopeOnly(r.RemoteIp))
                    && FwProfiles.Any(p => (string.IsNullOrEmpty(r.Profiles) || r.Profiles == "Any" || r.Profiles == "All" || r.Profiles.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) && ProfileActive(p))
                    && ProgramMatches(r.Program, c.Path)).ToList();
                // Without a matching rule the port still counts when a profile has its firewall
                // not known off and a default inbound action of Allow (allowAllIn).
                if (open.Count == 0 && !allowAllIn) continue;
                exposed = true;
                string name = PortName(c.LocalPort) ?? "Port " + c.LocalPort;
                l.Add(new Finding(3, name + " (TCP/" + c.LocalPort + ") is open to the internet",
                    string.Join(", ", g.Select(ListenerLabel).Distinct().ToArray()) + (string.IsNullOrEmpty(c.Process) ? "" : " - " + c.Process) + " listens, and "
                    + (open.Count > 0 ? "these rules let any address in:\n" + RuleList(open) : "the firewall allows all inbound connections.")
                    + "\nPassword guessing and exploits against this service come straight from the internet.",
                    "Limit the rule's Remote address to your LAN, VPN and office addresses (Rules, double-click the rule) or put the service behind the VPN. Under Attack mode closes these ports at once while an attack runs."));
            }
            // This is only suggested with the "server" licence, and only when an admin port was
            // reported as exposed.
            if (exposed && s.Pro && !s.AutoUnderAttack)
                l.Add(new Finding(1, "Under Attack mode does not start by itself",
                    "Admin ports are open to the internet, and Under Attack mode starts only by hand. Started automatically, it closes them while a password attack runs.",
                    "Switch on the automatic start (Security > Under Attack mode).") { Fix = EnableAutoUnderAttack });

            // 3. lsass must never reach the internet
            var lsass = s.Rules.Where(r => r.Enabled == "Yes" && r.Action == "Allow" && IsLsassOutbound(r) && !OutboundGuard.LanScopeOnly(r.RemoteIp)).ToList();
            if (lsass.Count > 0)
                l.Add(new Finding(3, "lsass.exe may connect to the internet",
                    "lsass holds the sign-in credentials. These rules let it reach any address:\n" + RuleList(lsass),
                    "Allow it on the LAN only (your domain controllers are there).") { Fix = () => RestrictToLan(lsass) });

            // 4. inbound exceptions for programs that any user can replace
            var writable = s.Rules.Where(r => r.Enabled == "Yes" && r.Dir == "In" && r.Action == "Allow" && !string.IsNullOrEmpty(r.Program)
                && !r.Program.Equals("Any", StringComparison.OrdinalIgnoreCase) && !r.Program.Equals("System", StringComparison.OrdinalIgnoreCase) && InUserWritablePath(r)).ToList();
            if (writable.Count > 0)
                l.Add(new Finding(2, Plural(writable.Count, "inbound rule allows", "inbound rules allow") + " a program in a user-writable folder",
                    "Whoever can write to the folder can replace the program and inherit its firewall exception:\n" + RuleList(writable),
                    "Delete these rules; the program asks again (Windows prompt) when it really needs to accept connections.") { Fix = () => DeleteRules(writable) });

            // 5. rules that stand twice
            var dups = s.Rules.Where(HasPlainName).GroupBy(FwApi.DupKey).Where(HasCopies).ToList();
            if (dups.Count > 0)
            {
                // Every copy after the first in each group goes to the fix. The text names at most
                // 12 groups: with 15 groups it lists 12 and adds "... and 3 more".
                var extra = dups.SelectMany(g => g.Skip(1)).ToList();
                l.Add(new Finding(1, Plural(dups.Count, "firewall rule exists", "firewall rules exist") + " more than once",
                    "Identical copies make the rule list hard to read and to change:\n" + string.Join("\n", dups.Take(12).Select(g => "  " + GroupName(g) + "  (" + ExtraCopies(g) + " extra)").ToArray())
                    + (dups.Count > 12 ? "\n  ... and " + (dups.Count - 12) + " more" : ""),
                    "Delete the extra copies (the first of each stays).") { Fix = () => DeleteRules(extra) });
            }

            // 6. outbound on public networks
            if (!s.PublicOutboundBlocked)
                l.Add(new Finding(ProfileActive("public") && s.ActiveProfiles.HasValue ? 2 : 1, "Outbound connections are not controlled on public networks",
                    "On a public network (hotel, airport, café) every program may connect out - malware included.",
                    "Block outbound on the Public profile; the essentials and Quametix stay allowed, other programs ask once.") { Fix = BlockPublicOutbound });

            // 7. IPv6 transition tunnels
            if (s.Tunnels.Count > 0)
                l.Add(new Finding(2, "IPv6 tunnel adapters are active (" + string.Join(", ", s.Tunnels.ToArray()) + ")",
                    "6to4, Teredo and ISATAP carry IPv6 through IPv4 networks and around the firewall's IPv4 thinking; they are obsolete.",
                    "Switch the tunnels off.") { Fix = DisableTunnels });

            // 8. the print spooler without a printer
            if (s.SpoolerRunning && !s.Printers)
                l.Add(new Finding(2, "The Print Spooler runs but no printer is installed",
                    "The spooler service has a long record of remote attacks (PrintNightmare) and serves no purpose here.",
                    "Stop the Print Spooler and set it to Disabled.") { Fix = DisableSpooler });

            l.Sort(BySeverity);
            return l;
        }

        // A rule for any program, or for the one that listens.
        private static bool ProgramMatches(string ruleProgram, string listener)
        {
            if (string.IsNullOrEmpty(ruleProgram) || ruleProgram.Equals("Any", StringComparison.OrdinalIgnoreCase)) return true;
            // A listener with no known path matches only rules for any program.
            if (string.IsNullOrEmpty(listener)) return false;
            string a = Environment.ExpandEnvironmentVariables(ruleProgram);
            // This matches on the full expanded path or on the file name alone, so a rule for a
            // same-named program in another folder also counts as opening the port.
            return string.Equals(a, listener, StringComparison.OrdinalIgnoreCase)
                || string.Equals(System.IO.Path.GetFileName(a), System.IO.Path.GetFileName(listener), StringComparison.OrdinalIgnoreCase);
        }

        // The LAN-only fix: the rules keep working, for the LAN rule's addresses only.
        private void RestrictToLan(List<FwRule> l)
        {
            foreach (var r in l)
            {
                string err;
                FwApi.RestrictRemote(r.Name, NetProfile.LanRuleRemoteIps, out err);
                // Errors are collected rather than thrown, so one failing rule does not stop the
                // rest. The list is locked because other code shares it.
                if (err != null) lock (_fixErrors) _fixErrors.Add(r.Name + ": " + err);
            }
        }

        private void RunSecurityScan(List<Finding> l)
        {
            l.AddRange(BuildFindings());
        }

        // After a check: its summary on the status bar's tooltip.
        private void RenderScanStatus(List<Finding> all)
        {
            var show = all.Where(x => !ScanIgnore.IsIgnored(x.Title)).ToList();
            // Ignored findings are left out. Severity 1 and 0 share the "low / info" count, and at
            // most 5 findings of severity 2 or more are listed.
            _stState.ToolTipText = "Security check " + DateTime.Now.ToString("HH:mm") + ": " + show.Count(x => x.Sev == 3) + " high, "
                + show.Count(x => x.Sev == 2) + " medium, " + show.Count(x => x.Sev <= 1) + " low / info"
                + string.Concat(show.Where(x => x.Sev >= 2).Take(5).Select(x => "\n[" + SevName[x.Sev] + "] " + x.Title).ToArray());
        }

        // The full view's scan window: the findings with check boxes, the detail of the selected one,
        // and Fix / Ignore / Show ignored / Copy report / Ask AI.
        private void RunSecurityScan()
        {
            using (Form f = new Form { Text = "Security scan", Width = 900, Height = 620, StartPosition = FormStartPosition.CenterParent,
                ShowInTaskbar = false, MinimizeBox = false, Icon = Icon })
            {
                Label state = new Label { Dock = DockStyle.Top, Height = 30, Padding = new Padding(8, 8, 8, 0), Font = SimpleUi.F(9.75f, FontStyle.Bold) };
                ListView lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, CheckBoxes = true, HideSelection = false };
                lv.Columns.Add("Severity", 90); lv.Columns.Add("Finding", 620); lv.Columns.Add("Fix", 110);
                RichTextBox detail = new RichTextBox { Dock = DockStyle.Bottom, Height = 180, ReadOnly = true, DetectUrls = false, BackColor = Color.White };
                FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(6, 6, 6, 0) };
                Func<string, Button> btn = t => { var b = new Button { Text = t, AutoSize = true, Height = 28 }; bar.Controls.Add(b); return b; };
                Button again = btn("Scan again"), fix = btn("Fix selected"), ignore = btn("Ignore selected"), showIgn = btn("Show ignored"),
                    copy = btn("Copy report"), ai = btn("Ask AI"), close = btn("Close");
                close.DialogResult = DialogResult.Cancel; f.CancelButton = close;
                f.Controls.Add(lv); f.Controls.Add(detail); f.Controls.Add(bar); f.Controls.Add(state);
                List<Finding> all = null;
                bool busy = false;
                // Ticked findings take precedence. With none ticked, the selected row is used.
                Func<List<Finding>> picked = () =>
                {
                    var ticked = lv.CheckedItems.Cast<ListViewItem>().Select(i => i.Tag as Finding).Where(x => x != null).ToList();
                    return ticked.Count > 0 ? ticked : lv.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag as Finding).Where(x => x != null).ToList();
                };
                Func<List<Finding>> shown = () => (all ?? new List<Finding>()).Where(x => !ScanIgnore.IsIgnored(x.Title)).ToList();
                Action fill = () =>
                {
                    var show = shown();
                    // This is the number of findings hidden by the ignore list.
                    int ign = all == null ? 0 : all.Count - show.Count;
                    lv.BeginUpdate();
                    lv.Items.Clear();
                    foreach (Finding x in show)
                    {
                        var it = new ListViewItem(new[] { SevName[x.Sev], x.Title, x.Fix != null ? "one click" : "manual" }) { Tag = x };
                        it.ForeColor = x.Sev == 3 ? SimpleUi.Red : x.Sev == 2 ? Color.FromArgb(170, 100, 0) : Color.FromArgb(38, 49, 65);
                        lv.Items.Add(it);
                    }
                    lv.EndUpdate();
                    state.Text = busy ? "Checking this computer - the firewall, its rules, open ports and programs ..."
                        : show.Count == 0 ? "No issues found - good." + (ign > 0 ? " (" + Plural(ign, "finding", "findings") + " ignored.)" : "")
                        : show.Count(x => x.Sev == 3) + " high, " + show.Count(x => x.Sev == 2) + " medium, " + show.Count(x => x.Sev <= 1) + " low / info - tick findings and press Fix selected.";
                    showIgn.Text = "Show ignored (" + ign + ")";
                    again.Enabled = !busy; fix.Enabled = ignore.Enabled = !busy && show.Count > 0; showIgn.Enabled = ign > 0;
                    copy.Enabled = ai.Enabled = show.Count > 0;
                    detail.Clear();
                    // Selecting the first row fires SelectedIndexChanged, which fills the detail
                    // pane.
                    if (lv.Items.Count > 0) lv.Items[0].Selected = true;
                };
                lv.SelectedIndexChanged += delegate
                {
                    var x = lv.SelectedItems.Count > 0 ? lv.SelectedItems[0].Tag as Finding : null;
                    if (x == null) return;
                    WriteFindingDetail(detail, x, SimpleUi.F(11f, FontStyle.Bold), SimpleUi.F(9.75f, FontStyle.Regular), SimpleUi.F(9.75f, FontStyle.Bold),
                        "Tick it and press Fix selected to apply it automatically.");
                };
                Action scan = null;
                scan = () =>
                {
                    // Busy is shown before the thread starts, so Scan again, Fix and Ignore are
                    // disabled while the check runs.
                    busy = true; fill();
                    new Thread(() =>
                    {
                        List<Finding> res; string err = null;
                        try { res = SafeRun.Findings(BuildFindings); } catch (Exception ex) { res = new List<Finding>(); err = ex.Message; }
                        try
                        {
                            // BeginInvoke throws once the window's handle is gone.
                            f.BeginInvoke(new Action(() =>
                            {
                                busy = false;
                                // On failure the list shows a single high "Scan error" finding.
                                // The stored check result and status tooltip keep the previous
                                // run.
                                all = err != null ? new List<Finding> { new Finding(3, "Scan error", err, "") } : res;
                                if (err == null) { _chkList = all; RenderScanStatus(all); NoteScanResult(all); }
                                fill();
                            }));
                        }
                        catch { /* the window was closed meanwhile */ }
                    }) { IsBackground = true, Name = "Quametix scan" }.Start();
                };
                again.Click += delegate { scan(); };
                fix.Click += delegate
                {
                    var todo = picked().Where(x => x.Fix != null).ToList();
                    if (todo.Count == 0) { MessageBox.Show(f, "Tick one or more findings with a one-click fix first (Fix column: one click). The others show the manual steps below the list.", "Fix selected"); return; }
                    // The check runs again only when ApplyFixes reports that something was
                    // applied.
                    if (ApplyFixes(f, todo)) scan();
                };
                ignore.Click += delegate
                {
                    var sel = picked();
                    if (sel.Count == 0) { MessageBox.Show(f, "Tick the findings to ignore first.", "Ignore"); return; }
                    if (IgnoreFindings(f, sel)) { RecountCheck(); fill(); }
                };
                showIgn.Click += delegate
                {
                    var ign = (all ?? new List<Finding>()).Where(x => ScanIgnore.IsIgnored(x.Title)).ToList();
                    if (ign.Count > 0 && ShowIgnoredFindings(f, ign)) { RecountCheck(); fill(); }
                };
                copy.Click += delegate { CopyScanReport(shown()); };
                ai.Click += delegate { AskScanAi(shown()); };
                // The scan starts on Shown, so the window is on screen before the check begins.
                f.Shown += delegate { scan(); };
                f.ShowDialog(this);
            }
        }

        #endregion
    }
}
