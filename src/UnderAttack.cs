using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WinFwView
{
    // "under attack" lockdown for an internet facing server. It switches on in three ways: many different internet addresses fail to log in
    // within ten minutes, many addresses fail against one account, or an administrator starts it. While it runs, the administration ports are
    // closed to the internet, the windows tools attackers use to pull down more code (PowerShell, mshta, certutil, ...) are blocked from
    // reaching the internet, thresholds get stricter and bans get longer. It switches itself off when the time is up. Every rule it writes
    // carries the "Quametix Under Attack" prefix, so removing them when it ends is exact, and all rules are written for every network profile.
    internal static class UnderAttack
    {
        public const string RulePrefix = "Quametix Under Attack";
        public const string DefaultPorts = "22,23,135,139,445,1433,1434,3306,3389,5432,5900,5901,5902,5985,5986";
        // how many different internet addresses failing inside ten minutes counts as an attack (password spraying)
        public const int AutoAddresses = 20;
        // how many different internet addresses failing against the SAME account name inside ten minutes counts as an attack on that name
        public const int AutoUserAddresses = 10;
        /// <summary>
        /// "" means nothing is applied. "?" means rules were found at startup with unknown
        /// settings; it never equals a real key, so the first active pass rewrites them. Any other
        /// value is the key of the settings last applied.
        /// </summary>
        static string _applied;
        static System.Threading.Timer _timer;
        static int _busy;
        // rule-store refusals collected while one application of the mode runs
        static List<string> _netshErrors;
        static Action<string> _log = delegate { };
        static readonly object _lock = new object();
        // recent failed logins: when, and {attack key of the address, account name}
        static readonly List<KeyValuePair<DateTime, string[]>> _fails = new List<KeyValuePair<DateTime, string[]>>();

        public static DateTime? Until
        {
            get
            {
                string v = EngineSettings.Text("UnderAttackUntil", "0");
                // "-1" is stored by Start without a duration.
                if (v == "-1") return DateTime.MaxValue;
                DateTime end = Utc(v);
                // "0", a value that does not parse and ticks of 0 or less all mean the mode is
                // off.
                if (end == DateTime.MinValue) return null;
                // a mode whose end has passed is over
                return DateTime.UtcNow >= end ? (DateTime?)null : end.ToLocalTime();
            }
        }
        public static bool Active { get { return Until.HasValue; } }
        // when the mode switched on; the current time when no start was stored
        public static DateTime Since { get { var v = Utc(EngineSettings.Text("UnderAttackSince", "0")); return v > DateTime.MinValue ? v.ToLocalTime() : DateTime.Now; } }

        // a value with the "u" mark is UTC ticks, a bare number is local wall clock ticks
        static DateTime Utc(string v)
        {
            v = (v ?? "").Trim();
            long ticks;
            if (v.StartsWith("u") && long.TryParse(v.Substring(1), out ticks) && ticks > 0) return new DateTime(ticks, DateTimeKind.Utc);
            // A bare number is read as local wall-clock ticks and converted, so both forms compare
            // in UTC.
            if (long.TryParse(v, out ticks) && ticks > 0) return new DateTime(ticks, DateTimeKind.Local).ToUniversalTime();
            return DateTime.MinValue;
        }

        public static string Why { get { return EngineSettings.Text("UnderAttackWhy", ""); } }
        public static bool BlockTools { get { return EngineSettings.Int("UnderAttackTools", 1) == 1; } }
        // the automatic path - off until someone switches it on, a manual Start works regardless
        public static bool AutoOn
        {
            get { return EngineSettings.Int("UnderAttackAuto", 0) == 1; }
            set { EngineSettings.Set("UnderAttackAuto", value ? 1 : 0); }
        }
        public static string Ports { get { return EngineSettings.Text("UnderAttackPorts", DefaultPorts); } }
        public static string UntilText
        {
            get
            {
                var u = Until;
                if (!u.HasValue) return "";
                return u.Value == DateTime.MaxValue ? "until switched off" : "until " + (u.Value.Date == DateTime.Today ? u.Value.ToString("HH:mm") : u.Value.ToString("MM-dd HH:mm"));
            }
        }
        // stricter thresholds while the mode runs, the normal ones again afterwards
        public static int Limit(int normal, int strict) { return Active ? Math.Min(normal, strict) : normal; }
        // while the mode runs every offender is banned
        public static bool ForceBan(bool normal) { return normal || Active; }
        // longer bans while the mode runs: at least 720 hours (30 days); a value of 0 is left as it is
        public static int BanHours(int normal) { return Active && normal != 0 ? Math.Max(normal, 720) : normal; }

        #region Manual mode

        // turn the mode on (no duration: until switched off) for the given reason; keep = addresses that should stay in;
        // tools = block the PowerShell/download tools to the internet too
        public static void Start(TimeSpan? duration, string why, IEnumerable<string> keep, bool tools)
        {
            // Empty and duplicate entries are dropped. A null keep stores an empty list, replacing
            // any addresses kept before.
            var named = (keep ?? new string[0]).Where(delegate(string x) { return !string.IsNullOrEmpty(x); }).Distinct().ToArray();
            EngineSettings.SetText("UnderAttackKeep", string.Join(",", named));
            EngineSettings.Set("UnderAttackTools", tools ? 1 : 0);
            EngineSettings.SetText("UnderAttackWhy", why ?? "");
            // "since" is only set when the mode was off, so extending a running mode keeps its start
            if (!Active) EngineSettings.SetText("UnderAttackSince", "u" + DateTime.UtcNow.Ticks);
            // A new Start replaces the end time. No duration stores "-1", which Until reads as
            // never ending.
            EngineSettings.SetText("UnderAttackUntil", duration.HasValue ? "u" + DateTime.UtcNow.Add(duration.Value).Ticks : "-1");
        }

        public static void Stop(string why)
        {
            // The rules are removed on the next Tick, and this reason goes into the OFF message.
            EngineSettings.SetText("UnderAttackUntil", "0");
            EngineSettings.SetText("UnderAttackEnd", why ?? "switched off");
        }

        #endregion

        #region Watcher

        public static void StartWatch(Action<string> log)
        {
            // repoints the logger; the timer (first pass after 3 seconds, then every 10 seconds) is only created once
            _log = log ?? delegate { };
            if (_timer == null) _timer = new System.Threading.Timer(delegate { Tick(); }, null, 3000, 10000);
        }

        // one pass of the loop; _busy skips a pass that arrives while another one is still running
        public static void Tick()
        {
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            try
            {
                // Without an active license the mode counts as off and its rules are removed.
                bool on = Active && License.Active;
                // The key covers everything the rules are built from, so a change to any of it
                // rewrites the rules. When the mode is off the key is "".
                string key = on ? Ports + "|" + BlockTools + "|" + EngineSettings.Text("UnderAttackKeep", "") + "|" + string.Join(",", ScanExceptions.Entries.ToArray()) + "|" + NetProfile.LanRuleRemoteIps : "";
                // read the rules once at startup (the mode may already have been applied) and apply again whenever the settings change
                if (_applied == null) _applied = HasRules() ? "?" : "";
                // Matching an empty _applied while off keeps Remove from running every ten
                // seconds.
                if (key == _applied) return;
                if (on)
                {
                    // The ON message is only sent when coming from nothing applied. A settings
                    // change, or "?" at startup, rewrites the rules silently.
                    bool wasOff = _applied.Length == 0;
                    Apply();
                    _applied = key;
                    if (wasOff)
                    {
                        var msg = "UNDER ATTACK mode ON " + UntilText + (Why.Length > 0 ? " - " + Why : "") + ": admin ports closed to the internet (" + Ports + ")" + (BlockTools ? ", PowerShell / download tools blocked to the internet" : "") + ", stricter limits";
                        _log(msg); Alerts.Raise("underattack", msg, null); EventStore.Add("underattack", null, 0, null, null, msg, null, false, 1);
                    }
                }
                else
                {
                    Remove();
                    // The OFF message is only sent if something was applied, including rules found
                    // at startup.
                    if (_applied.Length > 0)
                    { var done = "Under Attack mode OFF (" + EngineSettings.Text("UnderAttackEnd", "time is up") + ") - admin ports and tools are as before, normal limits again"; _log(done); Alerts.Raise("underattack", done, null); EventStore.Add("underattack", null, 0, null, null, done, null, false, 0); }
                    // Reset, so the next end with no reason given reads "time is up".
                    EngineSettings.SetText("UnderAttackEnd", "time is up");
                    _applied = "";
                }
            }
            catch (Exception ex)
            {
                _log("under attack: " + ex.Message);
                // _applied is left unchanged, so a failed pass is tried again ten seconds later.
                ProblemReport.Note("underattack-apply", "Under Attack mode could not be applied", "UnderAttack.Tick failed (active: " + Active + ").", ex);
            }
            finally
            {
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        static bool HasRules()
        {
            var rules = FwApi.Rules();
            return rules != null && rules.Any(delegate (FwRule r) { return r.Name.StartsWith(RulePrefix, StringComparison.OrdinalIgnoreCase); });
        }

        static void Remove()
        {
            var rules = FwApi.Rules();
            if (rules == null) return;
            // one reading of the rule list decides all deletions
            foreach (var name in rules.Select(delegate (FwRule r) { return r.Name; }).Where(delegate(string n){return n.StartsWith(RulePrefix, StringComparison.OrdinalIgnoreCase);}).Distinct().ToList()) FwApi.DeleteRule(name);
        }

        // rules the firewall refused are collected while the rules are written and reported together afterwards
        static void Apply()
        {
            // Errors are only collected while _netshErrors is set. The finally reports what was
            // collected even when ApplyRules threw partway through.
            _netshErrors = new List<string>();
            try { ApplyRules(); }
            finally
            {
                var errs = _netshErrors; _netshErrors = null;
                if (errs.Count > 0)
                    ProblemReport.Note("underattack", "Under Attack mode: Windows refused " + errs.Count + " firewall rule(s)",
                        "Applying Under Attack mode (netsh advfirewall) failed for:\r\n\r\n" + string.Join("\r\n\r\n", errs.ToArray()) + "\r\n\r\nPorts: " + Ports + ", block tools: " + BlockTools, null);
            }
        }

        static void ApplyRules()
        {
            // The whole set is rebuilt from nothing, so a rewrite never leaves duplicates or rules
            // for ports that were dropped.
            Remove();
            string internet = InternetRanges();
            HashSet<int> ports = EngineSettings.ParsePorts(Ports);
            if (ports.Count > 0)
            {
                // Ports are written in ascending order, e.g. "3389,22" becomes "22,3389". Using
                // remoteip=internet leaves the LAN and the kept addresses able to reach them.
                Netsh("advfirewall firewall add rule name=\"" + RulePrefix + " - admin ports (TCP)\" dir=in action=block protocol=tcp localport=" + string.Join(",", ports.OrderBy(delegate (int p) { return p; }).Select(delegate (int p) { return p.ToString(); }).ToArray()) + " remoteip=" + internet + " enable=yes profile=any description=\"" + RulePrefix + " mode: admin ports closed to the internet (removed automatically when the mode ends)\"");
                if (ports.Contains(3389)) Netsh("advfirewall firewall add rule name=\"" + RulePrefix + " - admin ports (UDP)\" dir=in action=block protocol=udp localport=3389 remoteip=" + internet + " enable=yes profile=any description=\"" + RulePrefix + " mode: RDP over UDP closed to the internet\"");
            }
            if (BlockTools)
            {
                // every copy of the tool that exists, by full path: the tools sit in System32 (native) and SysWOW64 (32 bit);
                // a tool that is not there gets no rule
                string windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                foreach (string rel in Tools)
                {
                    string exe = Path.Combine(windir, rel);
                    if (!File.Exists(exe)) continue;
                    // The folder decides the 32-bit or 64-bit label, so the two copies of a tool
                    // get different rule names.
                    Netsh("advfirewall firewall add rule name=\"" + RulePrefix + " - " + Path.GetFileName(exe) + " to the internet (" + (rel.StartsWith("SysWOW64") ? "32-bit" : "64-bit") + ")\" dir=out action=block program=\"" + exe + "\" remoteip=" + internet + " enable=yes profile=any description=\"" + RulePrefix + " mode: script / download tool blocked to the internet\"");
                }
            }
        }

        static void Netsh(string args)
        {
            // Noted before running, so the rule watch can recognise the rule by its name as
            // Quametix's own change.
            OwnChanges.NoteNetsh(args);
            try
            {
                // stdout and stderr are read before the wait; a rejected rule carries its reason on stdout, so both go into the report
                using (var netsh = Process.Start(new ProcessStartInfo("netsh", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    string o = netsh.StandardOutput.ReadToEnd();
                    string e = netsh.StandardError.ReadToEnd();
                    netsh.WaitForExit();
                    var errs = _netshErrors;
                    if (netsh.ExitCode != 0 && errs != null) errs.Add("netsh " + ProblemReport.Cap(args, 3000) + "\r\n  exit code " + netsh.ExitCode + ": " + (o + " " + e).Trim());
                }
            }
            catch (Exception ex) { var errs = _netshErrors; if (errs != null) errs.Add("netsh " + ProblemReport.Cap(args, 3000) + "\r\n  could not run: " + ProblemReport.Describe(ex)); }
        }

        // the whole IPv4 internet minus reserved and private ranges, the LAN rule's remote addresses, the scan exceptions and the addresses the
        // administrator asked to keep, plus the public IPv6 range minus the kept IPv6 ranges - as comma separated ranges for remoteip
        internal static string InternetRanges()
        {
            var keep = new List<uint[]>();
            var keep6 = new List<byte[][]>();
            // Four-byte ranges go to the IPv4 list; everything else goes to IPv6.
            Action<byte[], byte[]> addRange = delegate (byte[] lo, byte[] hi) { if (lo.Length == 4) keep.Add(new uint[] { U(lo), U(hi) }); else keep6.Add(new byte[][] { lo, hi }); };
            // wide: a single address is widened to the network its attack key names (the /64 of an IPv6 address)
            Action<string, bool> exc = delegate (string s, bool wide)
            {
                s = (s ?? "").Trim(); if (s.Length == 0) return;
                // Only a bare address is widened. A key without '/' leaves the address as it is.
                if (wide && s.IndexOf('/') < 0 && s.IndexOf('-') < 0) { var key = NetProfile.AttackKey(s); if (key.IndexOf('/') > 0) s = key; }
                byte[] lo, hi; if (ScanExceptions.ParseRange(s, out lo, out hi)) addRange(lo, hi);
            };
            foreach (var r in new string[] { "0.0.0.0/8", "10.0.0.0/8", "100.64.0.0/10", "127.0.0.0/8", "169.254.0.0/16", "172.16.0.0/12", "192.168.0.0/16", "224.0.0.0/3" }) exc(r, false);
            foreach (var l in (NetProfile.LanRuleRemoteIps ?? "").Split(',')) exc(l, false);
            // Scan exception ranges are already parsed, so they are added as they are.
            foreach (byte[][] range in ScanExceptions.Ranges) addRange(range[0], range[1]);
            foreach (var n in EngineSettings.Text("UnderAttackKeep", "").Split(',')) exc(n, true);
            var merged = new List<uint[]>(); foreach (var r in keep.OrderBy(delegate (uint[] x) { return x[0]; })) { if (merged.Count > 0 && r[0] <= merged[merged.Count - 1][1] + 1UL) merged[merged.Count - 1][1] = Math.Max(merged[merged.Count - 1][1], r[1]); else merged.Add(new uint[] { r[0], r[1] }); }
            var all = new List<string>(); ulong cur = 0;
            foreach (var r in merged) { if (r[0] > cur) all.Add(S((uint)cur) + "-" + S(r[0] - 1)); cur = (ulong)r[1] + 1; }
            if (cur <= UInt32.MaxValue) all.Add(S((uint)cur) + "-255.255.255.255");
            all.AddRange(Internet6(keep6));
            return string.Join(",", all.ToArray());
        }

        // the public IPv6 range 2000::/3 minus the kept ranges
        internal static List<string> Internet6(IEnumerable<byte[][]> keep)
        {
            byte[] lo, hi;
            Ipv6.Prefix(Ipv6.Bytes("2000::"), 3, out lo, out hi);
            return Ipv6.Subtract(lo, hi, keep).Select(delegate (byte[][] r) { return Ipv6.RangeText(r[0], r[1]); }).ToList();
        }

        /// <summary>
        /// Big-endian, e.g. {10,0,0,1} gives 167772161. S turns the value back into dotted text.
        /// </summary>
        static uint U(byte[] b) { return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3]; }

        static string S(uint v) { return (v >> 24) + "." + (v >> 16 & 255) + "." + (v >> 8 & 255) + "." + (v & 255); }

        #endregion
        #region Detection

        // failed logins from public addresses drive the automatic path: many different addresses failing within ten minutes, or many
        // addresses failing against the same account name. It needs the automatic switch and the server license.
        public static void NoteFailure(string ip, string user)
        {
            if (string.IsNullOrEmpty(ip) || NetProfile.IsPrivate(ip) || ScanExceptions.Contains(ip)) return;
            string reason = null;
            var now = DateTime.UtcNow;
            lock (_lock)
            {
                // addresses are counted by their attack key, so the addresses of one IPv6 prefix count as one
                _fails.Add(new KeyValuePair<DateTime, string[]>(now, new[] { NetProfile.AttackKey(ip), (user ?? "").Trim().ToLowerInvariant() }));
                // Failures are recorded and pruned even while the automatic path is off, so
                // switching it on uses the last ten minutes at once.
                _fails.RemoveAll(delegate (KeyValuePair<DateTime, string[]> x) { return (now - x.Key).TotalMinutes > 10; });
                if (!AutoOn || !License.Has("server") || Active) return;
                int distinctAddresses = _fails.Select(delegate (KeyValuePair<DateTime, string[]> x) { return x.Value[0]; }).Distinct().Count();
                // the account name attacked from the most different addresses
                var byUser = _fails.Where(delegate (KeyValuePair<DateTime, string[]> x) { return x.Value[1].Length > 0; })
                    .GroupBy(delegate (KeyValuePair<DateTime, string[]> x) { return x.Value[1]; })
                    .Select(delegate (IGrouping<string, KeyValuePair<DateTime, string[]>> g) { return new { u = g.Key, n = g.Select(delegate (KeyValuePair<DateTime, string[]> x) { return x.Value[0]; }).Distinct().Count() }; })
                    .OrderByDescending(g => g.n).FirstOrDefault();
                if (distinctAddresses >= AutoAddresses) reason = "automatic: failed logins from " + distinctAddresses + " different internet addresses within 10 minutes (password spraying)";
                else if (byUser != null && byUser.n >= AutoUserAddresses) reason = "automatic: user '" + byUser.u + "' attacked from " + byUser.n + " different addresses within 10 minutes";
            }
            // An automatic start runs four hours, blocks the tools and clears the kept addresses,
            // since keep is null.
            if (reason != null) Start(TimeSpan.FromHours(4), reason, null, true);
        }

        // the firewall being switched off is treated as an attack on the automatic path
        public static void NoteFirewallSwitchedOff(string what)
        {
            if (AutoOn && License.Has("server") && !Active) Start(TimeSpan.FromHours(4), "automatic: " + what, null, true);
        }

        // the client address of the current remote desktop session, or null (console session, no address)
        public static string CurrentRdpClient()
        {
            try
            {
                IntPtr p; int bytes;
                if (!WTSQuerySessionInformation(IntPtr.Zero, -1, 14, out p, out bytes) || p == IntPtr.Zero) return null;
                try
                {
                    int family = Marshal.ReadInt32(p);
                    // the 20 address bytes follow the address family
                    var addr = new byte[20]; Marshal.Copy(p + 4, addr, 0, 20);
                    if (family == 2) { var v = addr[2] + "." + addr[3] + "." + addr[4] + "." + addr[5]; return v == "0.0.0.0" ? null : v; }
                    if (family == 23)
                    {
                        // a global address (2000::/3) or one that reads as IPv4 is taken at once, otherwise the first usable one
                        string keep6 = null;
                        // The 16 bytes at offset 2 are tried first, then those at offset 0.
                        foreach (int at in new[] { 2, 0 })
                        {
                            var b = new byte[16]; Array.Copy(addr, at, b, 0, 16);
                            var v = NetProfile.Canon(new IPAddress(b).ToString());
                            if (v == null || v == "::" || v == "0.0.0.0") continue;
                            if ((b[0] & 0xE0) == 0x20 || v.IndexOf(':') < 0) return v;
                            if (keep6 == null) keep6 = v;
                        }
                        return keep6;
                    }
                    return null;
                }
                finally { WTSFreeMemory(p); }
            }
            catch { return null; }
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSQuerySessionInformation(IntPtr server, int session, int infoClass, out IntPtr buffer, out int bytes);
        [DllImport("wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr p);

        // the script hosts and download tools blocked to the internet while the mode runs, by path below the Windows folder
        static readonly string[] Tools = new string[] { @"System32\WindowsPowerShell\v1.0\powershell.exe", @"SysWOW64\WindowsPowerShell\v1.0\powershell.exe",
                                                        @"System32\WindowsPowerShell\v1.0\powershell_ise.exe", @"System32\mshta.exe", @"SysWOW64\mshta.exe", @"System32\certutil.exe", @"SysWOW64\certutil.exe",
                                                        @"System32\bitsadmin.exe", @"SysWOW64\bitsadmin.exe",
                                                        @"System32\curl.exe", @"SysWOW64\curl.exe",
                                                        @"System32\wscript.exe", @"System32\cscript.exe",
                                                        @"System32\regsvr32.exe", @"SysWOW64\regsvr32.exe", @"System32\ftp.exe", @"System32\tftp.exe" };

        #endregion
    }
}
