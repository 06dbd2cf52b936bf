/*
 * Watches firewall events and turns them into scan detections, connection-flood bans and summaries
 * of blocked traffic. Allowed inbound TCP feeds a per-address one-minute connection counter.
 * Allowed outbound traffic records the hosts this machine talks to. Blocked inbound traffic from
 * addresses that are not already banned is grouped into sessions of distinct ports per attack key;
 * a session that reaches the port threshold, or touches a trap port, is reported, optionally
 * banned, alerted, written to scans.tsv and raised through ScanDetected. In-memory state is shared
 * under _lock, and appends to the scan file are serialized by _scanFileLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using WinFwView;

namespace WinFwView {
    public class ProtectionEngine : IEngine {
        public bool IsRemote { get { return false; } }
        /// <summary>
        /// Returns a fresh empty list until StartLogins has created the login guard.
        /// </summary>
        public List<string> WebStatus { get { return Logins != null ? Logins.WebStatus : new List<string>(); } }

        public event Action<ScanInfo> ScanDetected;
        public event Action<LoginFailure> LoginFailed;
        public LoginGuard Logins { get; private set; }
        public event Action<FirewallChange> FirewallChanged;
        internal TamperGuard Tamper { get; private set; }

        public void StartTamper(Action<string> log) {
            Tamper = new TamperGuard(log);
            // The wrapper swallows subscriber exceptions, so a failing FirewallChanged handler
            // cannot break the tamper guard's event raising.
            Tamper.Changed += delegate(FirewallChange c) { var h = FirewallChanged; if (h != null) { try { h(c); } catch { } } };
            Tamper.Start();
            UnderAttack.StartWatch(log);
            IncidentForward.Start(log);
            Incidents.StartAutoClose(log);
            EventStore.StartWriter(log);
            // The anomaly journal: every sign-in failure, scan and firewall change,
            // one line per event.
            ScanDetected += s => EventStore.Add(s.Trap ? "trap" : "scan", s.Ip, 0, null, null, s.PortList, s.Action, s.Banned, 0);
            // The journal is hooked to Logins only if it already exists, so StartLogins must run
            // before StartTamper for sign-in failures to reach EventStore. A null Service counts
            // as empty; services starting with "Web (" are journaled as "web", all others as
            // "login".
            if (Logins != null) Logins.Failed += f => EventStore.Add((f.Service ?? "").StartsWith("Web (") ? "web" : "login", f.Ip, 0, f.Service, f.User, f.Detail, f.Action, f.Banned, 0);
            // The final numeric field carries the change's Alert flag as 1 or 0.
            Tamper.Changed += c => EventStore.Add("fwchange", null, 0, c.Program, c.Rule, c.Text, null, false, c.Alert ? 1 : 0);
        }

        public void StartLogins(Action<string> log) {
            Logins = new LoginGuard(_bans, _canBan, log);
            Logins.Failed += delegate(LoginFailure f) { var h = LoginFailed; if (h != null) { try { h(f); } catch { } } };
            // Logins is assigned and its handler attached before the background thread starts, so
            // no failure is raised without a subscriber; any exception from Start ends the thread
            // quietly.
            new Thread(delegate() { try { Logins.Start(); } catch { } }) { IsBackground = true, Name = "Quametix logins" }.Start();
        }
        public DateTime Started { get; private set; }
        /// <summary>
        /// Guards _sess, _probes, _peers, _recent and _rate, which are touched from event callbacks
        /// and from the summary readers.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Open scan sessions keyed by NetProfile.AttackKey, so several addresses of one host share
        /// a session.
        /// </summary>
        private readonly Dictionary<string, Sess> _sess = new Dictionary<string, Sess>();
        /// <summary>
        /// Every blocked inbound probe from the last 60 minutes, capped at 100000 entries; only
        /// ProbeSummary and ProbeCount read it.
        /// </summary>
        private readonly Queue<Probe> _probes = new Queue<Probe>();
        /// <summary>
        /// Attack keys of outbound destinations with the last time they were contacted; a key seen
        /// within PeerMemoryMin minutes is never treated as a scanner.
        /// </summary>
        private readonly Dictionary<string, DateTime> _peers = new Dictionary<string, DateTime>();
        private readonly List<ScanInfo> _recent = new List<ScanInfo>();
        private readonly object _scanFileLock = new object();
        /// <summary>
        /// Per attack key, the arrival times of allowed inbound connections inside a sliding
        /// 60-second window.
        /// </summary>
        private readonly Dictionary<string, Queue<DateTime>> _rate = new Dictionary<string, Queue<DateTime>>(StringComparer.OrdinalIgnoreCase);
        private static readonly string ScanFile = Path.Combine(EngineSettings.AppDir, "scans.tsv");
        private const int PeerMemoryMin = 30, ScanKeep = 20000, ScanDays = 30;
        /// <summary>
        /// Approximate line count of scans.tsv; RememberScan uses it to decide when to rewrite the
        /// file.
        /// </summary>
        private int _scanLines;

        private readonly BanStore _bans;
        private readonly bool _canBan;
        /// <summary>
        /// With canBan false the engine still detects and alerts but never calls AddAuto.
        /// </summary>
        public ProtectionEngine(BanStore bans, bool canBan) { _bans = bans; _canBan = canBan; Started = DateTime.UtcNow; LoadScans(); }

        // ---- the scan history, kept on disk so it survives a restart ----
        private static string Tsv(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }
        /// <summary>
        /// Rebuilds _recent from scans.tsv, keeping entries from the last ScanDays days. For
        /// example, a 23000-line file yielding 20000 kept entries satisfies 23000 &gt; 22000 and is
        /// rewritten compactly.
        /// </summary>
        private void LoadScans() {
            try {
                if (!File.Exists(ScanFile)) return;
                var cut = DateTime.UtcNow.AddDays(-ScanDays);
                var keep = new List<ScanInfo>();
                int lines = 0;
                bool local = false;
                foreach (string raw in File.ReadAllLines(ScanFile)) {
                    lines++;
                    var f = raw.Split('\t');
                    // Lines with fewer than nine tab fields are skipped rather than failing the
                    // load.
                    if (f.Length < 9) continue;
                    bool isUtc = f[0].StartsWith("u");             // "u" lines carry an exact UTC tick count
                    if (!isUtc) local = true;
                    long t;
                    DateTime utc;
                    // Rejects non-numeric, zero, negative and out-of-range tick values before
                    // constructing a DateTime, which would otherwise throw.
                    if (!(long.TryParse(isUtc ? f[0].Substring(1) : f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out t) && t > 0 && t < DateTime.MaxValue.Ticks)) continue;
                    // Lines without the "u" prefix hold local wall-clock ticks and are converted
                    // to UTC.
                    utc = isUtc ? new DateTime(t, DateTimeKind.Utc) : UtcTime.WallToUtc(new DateTime(t), false);
                    // Drops entries older than the cutoff and entries more than a day in the
                    // future.
                    if (utc <= cut || utc > DateTime.UtcNow.AddDays(1)) continue;
                    // An unparseable port count becomes 0.
                    int n; int.TryParse(f[2], out n);
                    keep.Add(new ScanInfo { Utc = utc, Ip = f[1], Ports = n, Slow = f[3] == "1", Duration = f[4], Action = f[5], Banned = f[6] == "1", PortList = f[7], Trap = f[8] == "1" });
                }
                // Keeps the last ScanKeep entries in file order, which RememberScan writes oldest
                // first.
                if (keep.Count > ScanKeep) keep.RemoveRange(0, keep.Count - ScanKeep);
                lock (_lock) { _recent.Clear(); _recent.AddRange(keep); }
                _scanLines = lines;
                if (lines > keep.Count + 2000 || local) SaveScans();   // compact, and migrate to the UTC stamp format
            } catch { /* a damaged or locked file never stops the listener */ }
        }
        /// <summary>
        /// Snapshots the list under _lock so disk I/O never blocks detection, then writes a
        /// temporary file and swaps it in.
        /// </summary>
        private void SaveScans() {
            try {
                List<ScanInfo> snap;
                lock (_lock) snap = _recent.ToList();
                string tmp = ScanFile + ".tmp";
                File.WriteAllLines(tmp, snap.Select(ScanLine).ToArray());
                // The old file is deleted first because File.Move throws when the destination
                // exists.
                if (File.Exists(ScanFile)) File.Delete(ScanFile);
                File.Move(tmp, ScanFile);
                _scanLines = snap.Count;
            } catch { }
        }
        /// <summary>
        /// Nine tab-separated fields in the order LoadScans reads them; Tsv turns tabs and line
        /// breaks in text fields into spaces so a value cannot split a record.
        /// </summary>
        private static string ScanLine(ScanInfo s) { return "u" + s.Utc.Ticks.ToString(CultureInfo.InvariantCulture) + "\t" + Tsv(s.Ip) + "\t" + s.Ports + "\t" + (s.Slow ? "1" : "0") + "\t" + Tsv(s.Duration) + "\t" + Tsv(s.Action) + "\t" + (s.Banned ? "1" : "0") + "\t" + Tsv(s.PortList) + "\t" + (s.Trap ? "1" : "0"); }
        /// <summary>
        /// Trims memory to ScanKeep entries and appends one line to the file; once the file passes
        /// 25000 lines it is rewritten from memory, bringing it back to at most ScanKeep lines.
        /// </summary>
        private void RememberScan(ScanInfo hit) {
            lock (_lock) { _recent.Add(hit); if (_recent.Count > ScanKeep) _recent.RemoveRange(0, _recent.Count - ScanKeep); }
            lock (_scanFileLock) { try { File.AppendAllText(ScanFile, ScanLine(hit) + "\r\n"); _scanLines++; } catch { } if (_scanLines > 25000) SaveScans(); }
        }
        /// <summary>Every scan we detected, oldest first, as a snapshot.</summary>
        public List<ScanInfo> RecentScans { get { lock (_lock) return _recent.ToList(); } }

        /// <summary>
        /// Replaces the in-memory scan list with what is currently on disk.
        /// </summary>
        public void ReloadData() { LoadScans(); }
        public void ForgetSessions() { lock (_lock) _sess.Clear(); }
        /// <summary>
        /// Clears only the scan session for the address's attack key; rate counters and peer memory
        /// are untouched.
        /// </summary>
        public void Forget(string ip) { lock (_lock) _sess.Remove(NetProfile.AttackKey(ip)); }

        public void Observe(FwEvent fe) {
            // Events with a non-null Kind are ignored.
            if (fe == null || fe.Kind != null) return;
            // Allowed events never reach scan detection; NotePeer rechecks the direction itself.
            if (fe.Action == "Allowed") { if (fe.Direction == "Inbound") RateCheck(fe); else NotePeer(fe); return; }

            // A banned address still trying to connect: note it, don't re-detect it.
            if (_bans != null) {
                // Both ends are checked, so traffic involving a banned address on either side is
                // counted as an attempt and stops here.
                if (_bans.IsBanned(fe.SrcIp)) { _bans.NoteAttempt(fe.SrcIp); return; }
                if (_bans.IsBanned(fe.DstIp)) { _bans.NoteAttempt(fe.DstIp); return; }
            }
            DetectScan(fe);
        }

        /// <summary>Connection-flood detector: many connections in one minute from one address.</summary>
        private void RateCheck(FwEvent fe) {
            // Runs only with rate banning enabled, ban rights, a ban store, TCP traffic and the
            // "server" license feature.
            if (!EngineSettings.RateBan || !_canBan || _bans == null || fe.Protocol != "TCP" || !License.Has("server")) return;
            string ip = fe.SrcIp;
            // Private, own and CDN-owned addresses are never counted.
            if (string.IsNullOrEmpty(ip) || NetProfile.IsPrivate(ip) || NetProfile.IsOwnAddress(ip)) return;
            if (CdnRanges.Owner(ip) != null) return;
            DateTime now = DateTime.UtcNow;
            string host = NetProfile.AttackKey(ip);
            int n;
            lock (_lock) {
                Queue<DateTime> q;
                if (!_rate.TryGetValue(host, out q)) _rate[host] = q = new Queue<DateTime>();
                q.Enqueue(now);
                while (q.Count > 0 && (now - q.Peek()).TotalSeconds > 60) q.Dequeue();
                n = q.Count;
                // Idle or empty counters are pruned only after more than ScanKeep hosts are
                // tracked, keeping the scan cost rare.
                if (_rate.Count > ScanKeep) foreach (string k in _rate.Where(kv => kv.Value.Count == 0 || (now - kv.Value.Last()).TotalSeconds > 60).Select(kv => kv.Key).ToList()) _rate.Remove(k);
            }
            int limit = UnderAttack.Limit(EngineSettings.RateLimit, 100);
            // An address banned meanwhile is not banned a second time.
            if (n <= limit || _bans.IsBanned(ip)) return;
            string detail = "Connection flood: " + n + " connections in 1 minute to port " + fe.DstPort + (string.IsNullOrEmpty(fe.Process) || fe.Process == "-" ? "" : " (" + Path.GetFileName(fe.Process) + ")");
            string banned = _bans.AddAuto(ip, detail);
            if (banned == null) return;                    // already banned: no second alert or event
            // Clears the window so counting starts over for this host.
            lock (_lock) _rate.Remove(host);
            EventStore.Add("flood", ip, fe.DstPort, null, null, detail, "auto-banned (" + banned + ")", true, 0);
            Alerts.Raise("ban", ip + " banned (" + banned + "): " + detail, new Dictionary<string, string> { { "Address", ip }, { "Owner", Whois.Owner(ip) }, { "Country", Whois.Country(ip) }, { "Detail", detail } });
        }

        private void NotePeer(FwEvent fe) {
            if (!string.Equals(fe.Direction, "Outbound", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(fe.DstIp) || NetProfile.IsPrivate(fe.DstIp)) return;
            // Over 50000 peers, entries older than PeerMemoryMin minutes are dropped.
            lock (_lock) { _peers[NetProfile.AttackKey(fe.DstIp)] = DateTime.UtcNow; if (_peers.Count > 50000) foreach (string k in _peers.Where(kv => (DateTime.UtcNow - kv.Value).TotalMinutes > PeerMemoryMin).Select(kv => kv.Key).ToList()) _peers.Remove(k); }
        }

        private void DetectScan(FwEvent fe) {
            string ip = fe.SrcIp;
            if (string.IsNullOrEmpty(ip) || ip == "-") return;
            if (!string.Equals(fe.Direction, "Inbound", StringComparison.OrdinalIgnoreCase)) return;
            if (NetProfile.IsPrivate(ip) || NetProfile.IsOwnAddress(ip)) return;
            // Only ports 1 to 49151 count; the dynamic range from 49152 up is ignored.
            if (fe.DstPort >= 49152 || fe.DstPort <= 0) return;
            var now = DateTime.UtcNow;

            // Excepted addresses are trusted: never scan detection, never an alert, never a ban.
            bool exempt = ScanExceptions.Contains(ip);
            int need = UnderAttack.Limit(EngineSettings.ScanPorts, 3);
            int gap = EngineSettings.ScanGapSec;
            string host = NetProfile.AttackKey(ip);   // one home customer = one scanner, not one per IPv6 privacy address
            ScanInfo hit = null;

            lock (_lock) {
                DateTime seen;
                // A host contacted recently returns before its probe is even recorded.
                if (_peers.TryGetValue(host, out seen) && (now - seen).TotalMinutes <= PeerMemoryMin) return;
                _probes.Enqueue(new Probe { T = now, Ip = ip, Port = fe.DstPort });
                while (_probes.Count > 0 && ((now - _probes.Peek().T).TotalMinutes > 60 || _probes.Count > 100000)) _probes.Dequeue();
                if (exempt) return;
                if (_sess.Count > ScanKeep) foreach (string k in _sess.Where(kv => (now - kv.Value.Last).TotalSeconds > gap).Select(kv => kv.Key).ToList()) _sess.Remove(k);
                Sess s;
                // A new session starts when the gap since the last probe exceeds ScanGapSec. With
                // a 30 s gap and a threshold of 3, probes on ports 22, 80 and 443 at 0, 20 and 45
                // s form one reported session; a third probe at 55 s would start over.
                if (!_sess.TryGetValue(host, out s) || (now - s.Last).TotalSeconds > gap) _sess[host] = s = new Sess { First = now };
                s.Last = now;
                s.Ports.Add(fe.DstPort);
                // A trap port reports the session on its first hit, whatever the port count.
                bool trapHit = EngineSettings.TrapBan && EngineSettings.TrapPortSet.Contains(fe.DstPort);
                // Reported allows one report per session; later probes extend the session without
                // alerting until it times out.
                if (s.Reported || (!trapHit && s.Ports.Count < need)) return;
                s.Reported = true;

                // Guard: if this computer currently holds a connection of its own to the host we
                // now call a scanner, that's an app making plain requests, not an attack: the host
                // is remembered as a peer and its session starts over.
                bool peerOfUs = false;
                // If listing connections fails, the host is treated as not a peer.
                try {
                    foreach (var c in Connections.List())
                        if (c.State != "LISTEN" && NetProfile.AttackKey(NetProfile.HostOf(c.Remote)) == host) { peerOfUs = true; break; }
                } catch { }
                // Remembering the host as a peer makes further probes return early for
                // PeerMemoryMin minutes.
                if (peerOfUs) { _peers[host] = now; s.Reported = false; s.Ports.Clear(); return; }

                double secs = (now - s.First).TotalSeconds;
                var portNums = s.Ports.OrderBy(p => p).ToList();
                // Shows the first 12 sorted ports; with 15 ports, twelve labels are followed by "
                // +3".
                string list = string.Join(", ", portNums.Take(12).Select(PortLabel).ToArray()) + (portNums.Count > 12 ? " +" + (portNums.Count - 12) : "");
                // Sessions longer than 60 s are Slow; durations of 120 s or more are shown in
                // rounded minutes (170 s gives "3 min"), shorter ones in whole seconds (90 s gives
                // "90 s").
                hit = new ScanInfo { Utc = DateTime.UtcNow, Ip = ip, Ports = s.Ports.Count, Slow = secs > 60, Duration = secs >= 120 ? ((int)Math.Round(secs / 60)) + " min" : ((int)secs) + " s", PortList = list };
                // A trap hit below the port threshold is reported as a trap with only the trap
                // port listed.
                if (trapHit && s.Ports.Count < need) { hit.Trap = true; hit.Slow = false; hit.PortList = PortLabel(fe.DstPort) + (fe.Protocol == "UDP" ? " (UDP)" : ""); }
            }

            bool ban = UnderAttack.ForceBan(EngineSettings.AutoBanScans);
            // hit is always set here, because every path inside the lock that does not assign it
            // returns.
            string autoBanned = (ban && _canBan && _bans != null) ? _bans.AddAuto(ip, hit.Trap ? "Trap port " + hit.PortList : (hit.Slow ? "Slow port scan, " : "Port scan, ") + hit.Ports + " ports: " + hit.PortList) : null;
            hit.Banned = autoBanned != null;
            var attributes = new Dictionary<string, string> { { "Address", ip }, { "Owner", Whois.Owner(ip) }, { "Country", Whois.Country(ip) }, { "Ports", hit.PortList }, { "Detail", hit.Trap ? "Trap port " + hit.PortList : (hit.Slow ? "Slow port scan, " : "Port scan, ") + hit.Ports + " ports: " + hit.PortList } };
            // The ban alert is raised before the scan alert, and both share the same attributes.
            if (hit.Banned) Alerts.Raise("ban", ip + " banned (" + autoBanned + "): " + (hit.Trap ? "Trap port " + hit.PortList : (hit.Slow ? "Slow port scan, " : "Port scan, ") + hit.Ports + " ports: " + hit.PortList), attributes);
            Alerts.Raise("scan", (hit.Trap ? "Trap port hit from " : "Port scan from ") + ip + ": " + hit.PortList, attributes);
            // Distinguishes banned, wanted-but-not-permitted and plain detection.
            hit.Action = hit.Banned ? "auto-banned (" + autoBanned + ")" : ((ban && !_canBan) ? "detected (ban needs administrator)" : "detected");
            // Persisted before ScanDetected runs, and a journal entry is among its handlers.
            RememberScan(hit);
            var handler = ScanDetected;
            // Subscriber exceptions are swallowed so detection continues.
            if (handler != null) { try { handler(hit); } catch { } }
        }

        private static readonly Dictionary<int, string> WellKnownPorts = new Dictionary<int, string> {
            { 21, "FTP" }, { 22, "SSH" }, { 23, "Telnet" }, { 25, "SMTP" }, { 53, "DNS" }, { 80, "HTTP" }, { 110, "POP3" },
            { 123, "NTP" }, { 135, "RPC" }, { 137, "NetBIOS" }, { 139, "NetBIOS" }, { 143, "IMAP" }, { 161, "SNMP" },
            { 389, "LDAP" }, { 443, "HTTPS" }, { 445, "SMB" }, { 465, "SMTPS" }, { 587, "SMTP-sub" }, { 993, "IMAPS" },
            { 995, "POP3S" }, { 1080, "SOCKS" }, { 1433, "MS SQL" }, { 1521, "Oracle" }, { 1723, "PPTP" }, { 2087, "cPanel" },
            { 3306, "MySQL" }, { 3389, "RDP" }, { 5060, "SIP" }, { 5061, "SIP-TLS" }, { 5432, "PostgreSQL" }, { 5900, "VNC" },
            { 5985, "WinRM" }, { 5986, "WinRM" }, { 6379, "Redis" }, { 8080, "HTTP-alt" }, { 8443, "HTTPS-alt" }, { 8888, "HTTP-alt" },
            { 9200, "Elasticsearch" }, { 11211, "Memcached" }, { 27017, "MongoDB" }
        };
        /// <summary>
        /// Port 22 gives "22 SSH"; an unlisted port such as 4444 gives just "4444".
        /// </summary>
        public static string PortLabel(int p) { string name; return WellKnownPorts.TryGetValue(p, out name) ? p + " " + name : p.ToString(); }

        /// <summary>
        /// Because probes are kept for at most an hour, a window above 60 minutes still covers only
        /// the last hour. forAi widens the top lists from 8 ports and 5 sources to 15 each and
        /// appends guidance text.
        /// </summary>
        public string ProbeSummary(int minutes, bool forAi) {
            Probe[] snap;
            lock (_lock) snap = _probes.ToArray();
            var cut = DateTime.UtcNow.AddMinutes(-minutes);
            var recent = snap.Where(p => p.T >= cut).ToList();
            // The AI variant adds the local start time, since nothing older than that was
            // recorded.
            if (recent.Count == 0) return "No blocked attempts from the internet in the last " + minutes + " minutes." + (forAi ? " (Recorded since " + Started.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + ".)" : "");
            int sources = recent.Select(p => p.Ip).Distinct().Count();
            var topPorts = recent.GroupBy(p => p.Port).OrderByDescending(g => g.Count()).Take(forAi ? 15 : 8).Select(g => PortLabel(g.Key) + " (" + g.Count() + ")");
            var topIps = recent.GroupBy(p => p.Ip)
                .Select(g => new { Ip = g.Key, N = g.Count(), Ports = g.Select(x => x.Port).Distinct().Count() })
                .OrderByDescending(x => x.N).ToList();
            // Counts sources that tried at most two distinct ports.
            int tiny = topIps.Count(x => x.Ports <= 2);
            // Owner and country are appended only when the lookups return text.
            var ipDesc = topIps.Take(forAi ? 15 : 5).Select(x => { string o = Whois.Owner(x.Ip), c = Whois.Country(x.Ip); return x.Ip + (string.IsNullOrEmpty(o) ? "" : " " + o) + (string.IsNullOrEmpty(c) ? "" : ", " + c) + " (" + x.N + "x, " + x.Ports + " port" + (x.Ports == 1 ? "" : "s") + ")"; });
            var sb = new StringBuilder();
            sb.Append("Last " + minutes + " min: " + recent.Count + " blocked attempt" + (recent.Count == 1 ? "" : "s") + " from the internet, " + sources + " different address" + (sources == 1 ? "" : "es") + " - all blocked by the firewall. " + tiny + " of them tried only 1-2 ports: normal internet background scanning, not a targeted attack.");
            sb.Append("\nMost targeted ports: " + string.Join(", ", topPorts.ToArray()));
            sb.Append("\nMost active sources: " + string.Join(", ", ipDesc.ToArray()));
            if (forAi) sb.Append("\nPer-address port scans (" + EngineSettings.ScanPorts + "+ ports with at most " + EngineSettings.ScanGapSec + " s between probes) are listed by recent_port_scans. Only those, repeated attempts on one exposed service, or ALLOWED inbound traffic from unknown addresses deserve the word 'attack'.");
            return sb.ToString();
        }

        /// <summary>
        /// Uses the same window as ProbeSummary and returns the probe total, with distinct sources
        /// as the out value.
        /// </summary>
        public int ProbeCount(int minutes, out int sources) {
            Probe[] snap;
            lock (_lock) snap = _probes.ToArray();
            var cut = DateTime.UtcNow.AddMinutes(-minutes);
            var recent = snap.Where(p => p.T >= cut).ToList();
            sources = recent.Select(p => p.Ip).Distinct().Count();
            return recent.Count;
        }

        private struct Probe { public DateTime T; public string Ip; public int Port; }
        /// <summary>
        /// First and Last bound the session, Ports holds the distinct ports seen, and Reported
        /// blocks repeat reports.
        /// </summary>
        private class Sess { public DateTime First, Last; public bool Reported; public readonly HashSet<int> Ports = new HashSet<int>(); }
    }
}
