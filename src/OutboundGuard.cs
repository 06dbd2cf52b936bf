/*
 * Keeps outbound decisions per program for Windows Firewall, in memory and in a pipe-separated
 * text file, and turns each one into netsh allow rules. Rule names carry the file name, an
 * eight-digit path hash and a scope suffix. A program can be allowed anywhere, blocked, limited to
 * LAN/VPN addresses, to listed remote IPs or to TCP 80/443 for certificate checks, approved by
 * file name and signer, or given a time limit. Most changing methods update the dictionaries,
 * rewrite the whole file through Save, then delete and re-add the matching rules. RepairRules,
 * ExpireDue and UpdateLanRules re-create missing rules, drop timed-out grants and follow network
 * changes; lsass is held to blocked or LAN/private scope.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace WinFwView
{
    // Outbound control per program through Windows Firewall rules (netsh advfirewall). Every decision is
    // remembered in a file under ProgramData and its rule is written with a fixed name, so it can be
    // found, repaired and removed again.
    public class OutboundGuard
    {
        /// <summary>
        /// Start of every rule name built by RuleName and OldName, and the prefix Untrust searches
        /// for when it removes name-approval rules.
        /// </summary>
        public const string AllowPrefix = "Quametix Allow out ";
        /// <summary>
        /// Suffix that separates the certificate-check rule of a program from its allow-all, "
        /// (IPs)" and " (LAN)" rules.
        /// </summary>
        public const string CertSuffix = " (certs)";
        public const string LsassNote = "lsass holds the sign-in credentials - Quametix never lets it reach the internet.";
        public const string HealPrefix = "Quametix Allow out ";
        /// <summary>
        /// Full path of the decisions file, fixed in the constructor; ExpireFromFile builds the
        /// same path on its own.
        /// </summary>
        private readonly string _file;
        /// <summary>
        /// Write time of the file as of the last Load or Save; ExpireDue reloads only when the file
        /// on disk no longer matches it.
        /// </summary>
        private DateTime _fileStamp;
        /// <summary>
        /// Path -&gt; true for allow anywhere, false for block. Keys are DOS paths, compared
        /// case-insensitively like every other table here.
        /// </summary>
        private readonly Dictionary<string, bool> _decided = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Path -&gt; remote address specs granted one by one; Save writes one "ip|path|spec" line
        /// per entry.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _ipAllow = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Paths limited to the LAN/VPN address list that NetProfile supplies.
        /// </summary>
        private readonly HashSet<string> _lanAllow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Path -&gt; canonical certificate ports ("80", "443" or "80,443"), as produced by
        /// CertPorts.
        /// </summary>
        private readonly Dictionary<string, string> _certAllow = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Programs approved by file name rather than full path. When the name was approved with its
        // Authenticode signer, a binary of that name counts only while it verifies as signed by that
        // publisher; an empty expectation counts the name alone.
        // file name -> expected signer ("" = any signer)
        private readonly Dictionary<string, string> _trustedNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cache of signer checks per full path, read and written only under a lock on itself; Load
        /// does not clear it.
        /// </summary>
        private readonly Dictionary<string, bool> _signerOk = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Paths that already got a self-heal rule in this instance; it lives only in memory, so a
        /// new instance may write the rule once more.
        /// </summary>
        private readonly HashSet<string> _healed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Paths hidden from prompting; never saved, so they come back after a restart.
        /// </summary>
        private readonly HashSet<string> _ignored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // true when the file name is trusted and, if a signer was recorded, this binary verifies as
        // signed by it (the result is cached per path)
        private bool SamePublisher(string path)
        {
            // The lookup is by file name only, so every path ending in the same name shares one
            // approval.
            string want;
            if (!_trustedNames.TryGetValue(Path.GetFileName(path), out want)) return false;
            // An empty expected signer means the name was approved without a valid signature, and
            // the name alone is enough.
            if (string.IsNullOrEmpty(want)) return true;
            // The lock covers only the cache lookup and store. Signature.Check runs outside it, so
            // two threads may check the same path at once, and the later write simply stores the
            // same answer.
            lock (_signerOk)
            {
                bool hit;
                if (_signerOk.TryGetValue(path, out hit)) return hit;
            }
            // A path counts only when the status is Valid and the signer equals the recorded one,
            // ignoring case.
            string signer;
            bool ok = Signature.Check(path, out signer) == Signature.Status.Valid
                && string.Equals(signer, want, StringComparison.OrdinalIgnoreCase);
            lock (_signerOk) _signerOk[path] = ok;
            return ok;
        }
        // "work only until ...": path -> "u:<utc ticks>" or "t:<local ticks>" (fixed end), or
        // "uboot:"/"boot:<boot moment in minutes>" (until the computer restarts)
        private readonly Dictionary<string, string> _until = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public event Action<string> OnError;

        /// <summary>
        /// Milliseconds since Windows started; BootMinutes subtracts it from the current time to
        /// find the start moment.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        /// <summary>
        /// Creates the settings directory if needed, then fills every table from the decisions
        /// file.
        /// </summary>
        public OutboundGuard()
        {
            string dir = EngineSettings.AppDir;
            Directory.CreateDirectory(dir);
            _file = Path.Combine(dir, "outbound_decisions.txt");
            Load();
        }

        public bool IsDecided(string program, string ip)
        {
            if (string.IsNullOrEmpty(program) || program == "-") return true;
            string win = NtPath.ToDos(program);
            if (_ignored.Contains(win)) return true; // ignored for good - never asked about again
            if (_healed.Contains(win)) return true;  // self-heal rule already created
            if (_decided.ContainsKey(win)) return true;
            if (_lanAllow.Contains(win)) return true;
            if (_certAllow.ContainsKey(win)) return true;
            HashSet<string> ips; return _ipAllow.TryGetValue(win, out ips) && !string.IsNullOrEmpty(ip) && ips.Contains(ip);
        }

        // Adopt an existing allow rule rather than prompt over it. Only a rule that permits this exact
        // program outbound to anywhere counts.
        public bool AdoptIfAllowed(string program)
        {
            // Returns an existing decision as it stands, so a remembered block yields false and
            // never adopts a rule. lsass is never adopted. Otherwise only an enabled allow-all
            // rule under this program's name becomes a saved allow.
            string win = NtPath.ToDos(program);
            if (string.IsNullOrEmpty(win) || win == "-") return false;
            bool existing;
            if (_decided.TryGetValue(win, out existing)) return existing;
            if (IsLsass(win)) return false;
            if (HasAllowAllRule(win)) { _decided[win] = true; Save(); return true; }
            return false;
        }

        /// <summary>
        /// Example: C:\Tools\app.exe with suffix " (LAN)" gives AllowPrefix + "app.exe {xxxxxxxx}
        /// (LAN)", where the braces hold Hash8 of the path. The hash keeps apart two programs with
        /// the same file name in different folders.
        /// </summary>
        private static string RuleName(string path, string suffix)
        {
            return AllowPrefix + Path.GetFileName(path) + " {" + Hash8(path) + "}" + suffix;
        }

        // naming without the path hash, still accepted for rules from old builds
        private static string OldName(string path, string suffix)
        {
            return AllowPrefix + Path.GetFileName(path) + suffix;
        }

        /// <summary>
        /// Removes both namings of one scope. netsh deletes every rule with the current hashed
        /// name. The unhashed old name can be shared by same-named programs in other folders, so it
        /// is deleted only when FwApi finds it pointing at this path, and the command is narrowed
        /// by program=.
        /// </summary>
        private static void DeleteRules(string path, string suffix)
        {
            RunNetsh("advfirewall firewall delete rule name=\"" + RuleName(path, suffix) + "\"");
            var old = FwApi.Find(OldName(path, suffix));
            if (old != null && string.Equals(old.Program, path, StringComparison.OrdinalIgnoreCase))
                RunNetsh("advfirewall firewall delete rule name=\"" + OldName(path, suffix) + "\" program=\"" + path + "\"");
        }

        // moment of the last start, in minutes (UTC / local)
        private static long BootMinutes() { try { return (DateTime.UtcNow - TimeSpan.FromMilliseconds(GetTickCount64())).Ticks / 600000000L; } catch { return 0; } }
        /// <summary>
        /// Ticks / 600000000 gives whole minutes, since one minute is 60 s × 10,000,000 ticks. Any
        /// failure returns 0.
        /// </summary>
        private static long BootMinutesLocal() { try { return (DateTime.Now - TimeSpan.FromMilliseconds(GetTickCount64())).Ticks / 600000000L; } catch { return 0; } }

        // fixed deadline if the token has one, else MinValue
        private static DateTime EndOf(string v)
        {
            // Reads the fixed-deadline forms of an until token: "u:" holds UTC ticks; "t:" holds
            // local ticks, converted through UtcTime.ToUtc. Ticks that are zero, negative,
            // unparsable or past DateTime.MaxValue fall through to MinValue, which means no fixed
            // end.
            long t;
            if (v.StartsWith("u:") && long.TryParse(v.Substring(2), out t) && t > 0 && t < DateTime.MaxValue.Ticks) return new DateTime(t, DateTimeKind.Utc);
            if (v.StartsWith("t:") && long.TryParse(v.Substring(2), out t) && t > 0 && t < DateTime.MaxValue.Ticks) return UtcTime.ToUtc(new DateTime(t, DateTimeKind.Local));
            return DateTime.MinValue;
        }

        /// <summary>
        /// A fixed deadline is due once UtcNow reaches it. A boot token is due when the start
        /// moment now computed differs from the stored one by more than 2 minutes. Recomputing now
        /// minus uptime drifts a little, so stored 1000 and computed 1001 is still the same start,
        /// while 5000 means a restart. Anything else is never due.
        /// </summary>
        private static bool Due(string v)
        {
            long t;
            DateTime end = EndOf(v);
            if (end > DateTime.MinValue) return DateTime.UtcNow >= end;
            if (v.StartsWith("uboot:") && long.TryParse(v.Substring(6), out t)) return Math.Abs(BootMinutes() - t) > 2.0;
            if (v.StartsWith("boot:") && long.TryParse(v.Substring(5), out t)) return Math.Abs(BootMinutesLocal() - t) > 2.0;
            return false;
        }

        // duration: "1h", "8h", or "restart" (until this computer restarts); anything else clears it
        public void SetUntil(string program, string duration)
        {
            // Only "u:" and "uboot:" tokens are written here; EndOf and Due also read the "t:" and
            // "boot:" forms found in the file. No firewall rule changes; the limit is applied
            // later by ExpireDue or ExpireFromFile.
            string win = NtPath.ToDos(program);
            if (string.IsNullOrEmpty(win) || win == "-") return;
            if (duration == "1h") _until[win] = "u:" + DateTime.UtcNow.AddHours(1).Ticks;
            else if (duration == "8h") _until[win] = "u:" + DateTime.UtcNow.AddHours(8).Ticks;
            else if (duration == "restart") _until[win] = "uboot:" + BootMinutes();
            else _until.Remove(win);
            Save();
        }

        /// <summary>
        /// Suffix for menu rows. No entry gives "". A fixed end shows HH:mm when it falls today in
        /// local time, else MM-dd HH:mm. Any other token, boot or unreadable, reads as until
        /// restart.
        /// </summary>
        public string UntilText(string path)
        {
            string v;
            if (!_until.TryGetValue(path, out v)) return "";
            DateTime end = EndOf(v);
            if (end > DateTime.MinValue)
            {
                DateTime local = end.ToLocalTime();
                return " - until " + (local.Date == DateTime.Today ? local.ToString("HH:mm") : local.ToString("MM-dd HH:mm"));
            }
            return " - until the computer restarts";
        }

        // Drops rules whose work time is up; returns the ones that expired.
        public List<string> ExpireDue()
        {
            // Another writer, such as ExpireFromFile, may have changed the file; a newer write
            // time makes the tables reload first. Errors are swallowed so expiry still runs on the
            // tables in memory.
            try { if (File.Exists(_file) && File.GetLastWriteTimeUtc(_file) != _fileStamp) Load(); } catch { }
            // The list is copied before Forget runs, because Forget removes keys from _until while
            // it is being walked.
            List<string> gone = _until.Where(kv => Due(kv.Value)).Select(kv => kv.Key).ToList();
            foreach (string p in gone) Forget(p);
            return gone;
        }

        // Works on the decisions file directly: removes the expired entries and their rules.
        public static List<string> ExpireFromFile()
        {
            // Works without an instance: it reads and rewrites the file itself and deletes all
            // four rule scopes of each expired path. Every error is swallowed, and the list
            // collected so far is returned.
            var gone = new List<string>();
            try
            {
                string f = Path.Combine(EngineSettings.AppDir, "outbound_decisions.txt");
                if (!File.Exists(f)) return gone;
                var lines = File.ReadAllLines(f);
                foreach (string line in lines)
                {
                    string[] p = line.Split('|');
                    // Only well-formed "until|path|token" lines are checked; any other line is
                    // left untouched.
                    if (p.Length == 3 && p[0] == "until" && Due(p[2])) gone.Add(p[1]);
                }
                // With nothing due, the file is not rewritten.
                if (gone.Count == 0) return gone;
                var have = new HashSet<string>(gone, StringComparer.OrdinalIgnoreCase);
                foreach (string p in gone)
                {
                    DeleteRules(p, ""); DeleteRules(p, " (IPs)"); DeleteRules(p, " (LAN)"); DeleteRules(p, CertSuffix);
                }
                // Keeps a line when it has fewer than two fields, when it is a "name" line, or
                // when its second field is not an expired path. All allow, block, ip, lan, cert
                // and until lines of an expired program are dropped together.
                File.WriteAllLines(f, lines.Where(l => { string[] p = l.Split('|'); return !(p.Length >= 2 && p[0] != "name") || !have.Contains(p[1]); }).ToArray());
            }
            catch { }
            return gone;
        }

        // no protocol and no port restriction
        private static bool PortFree(FwRule r)
        {
            // Empty or "Any" in all three fields. A rule with protocol TCP and no ports still
            // fails, because its protocol is set.
            return (string.IsNullOrEmpty(r.Protocol) || r.Protocol == "Any")
                && (string.IsNullOrEmpty(r.RemotePort) || r.RemotePort == "Any")
                && (string.IsNullOrEmpty(r.LocalPort) || r.LocalPort == "Any");
        }

        private static bool RemoteAny(FwRule r) { return string.IsNullOrEmpty(r.RemoteIp) || r.RemoteIp == "Any"; }

        // an allow-out rule under our name for exactly this program that restricts the remote address,
        // protocol or ports, else null
        private static FwRule ScopedRule(string path)
        {
            // Tries the hashed name first, then the old unhashed one; a rule found under either
            // counts only if its program is exactly this path.
            foreach (string nm in new[] { RuleName(path, ""), OldName(path, "") })
            {
                var r = FwApi.Find(nm);
                if (r != null && r.Action == "Allow" && r.Dir == "Out"
                    && string.Equals(r.Program, path, StringComparison.OrdinalIgnoreCase)
                    && (!RemoteAny(r) || !PortFree(r))) return r;
            }
            return null;
        }

        // canonical "80", "443" or "80,443" - null unless every port is 80 or 443
        private static string CertPorts(string remotePorts)
        {
            // Splits, trims and drops empty items; the set also removes duplicates. Example: "
            // 443, 80,443" -> {443, 80}.
            var ports = new HashSet<string>((remotePorts ?? "").Split(',').Select(a => a.Trim()).Where(a => a.Length > 0));
            // Empty input or any other port such as 8080 gives null, and callers treat null as no
            // certificate scope.
            if (ports.Count == 0 || ports.Any(p => p != "80" && p != "443")) return null;
            // Shorter first, then ordinal, so "443,80" and "80,443" both give "80,443".
            return string.Join(",", ports.OrderBy(p => p.Length).ThenBy(p => p).ToArray());
        }

        // Adopt a scope written outside Quametix: TCP to ports 80/443 anywhere -> the certificate rule;
        // exactly the LAN list -> the LAN rule; otherwise the listed remote IPs. lsass is narrowed to
        // LAN/VPN unless its scope is already port-free and private.
        private bool AdoptScope(string path, FwRule r)
        {
            // Lowercases, trims and sorts the list so two address lists compare equal whatever
            // their order or case.
            Func<string, string> canon = x => string.Join(",", x.Split(',').Select(a => a.Trim().ToLowerInvariant())
                .Where(a => a.Length > 0).OrderBy(a => a).ToArray());
            bool lsass = IsLsass(path);
            // A certificate scope needs TCP, any remote address, no local port, and remote ports
            // from 80/443 only.
            string certPorts = r.Protocol == "TCP" && RemoteAny(r) && (string.IsNullOrEmpty(r.LocalPort) || r.LocalPort == "Any")
                ? CertPorts(r.RemotePort) : null;
            // A port-restricted rule that is not a certificate scope cannot be kept for an
            // ordinary program, so it is left as it is and false is returned. lsass goes on and
            // ends up in the LAN branch, since its rule is not port-free.
            if (!PortFree(r) && (certPorts == null || lsass))
            {
                if (!lsass) return false;
                certPorts = null; // lsass gets no certificate rule
            }
            // A missing remote address list becomes empty, which is not the LAN list and not
            // private, so for lsass it leads to the LAN branch.
            string remote = r.RemoteIp ?? "";
            // The scoped rule sits under the suffix-less name, so it and any allow-all decision go
            // first; its scope is rewritten below under a suffixed name.
            _decided.Remove(path);
            DeleteRules(path, "");
            if (certPorts != null)
            {
                // Saved before the rule is added, because AddCertRule reads the ports back from
                // _certAllow.
                _certAllow[path] = certPorts;
                Save();
                AddCertRule(path);
            }
            else if (canon(remote) == canon(NetProfile.LanRuleRemoteIps)
                || (lsass && (!PortFree(r) || !LanScopeOnly(remote))))
            {
                // lsass never gets remote grants: anything not plainly private becomes LAN/VPN only
                _ipAllow.Remove(path);
                _lanAllow.Add(path);
                Save();
                AddLanRule(path);
            }
            else
            {
                // Reached only with a port-free rule, so the remote list alone carries the scope.
                // An empty list yields an empty grant set and a rule with nothing after remoteip=.
                _ipAllow[path] = new HashSet<string>(remote.Split(',').Select(a => a.Trim()).Where(a => a.Length > 0));
                Save();
                DeleteRules(path, " (IPs)");
                Netsh("advfirewall firewall add rule name=\"" + RuleName(path, " (IPs)") + "\" dir=out action=allow program=\"" + path + "\" remoteip="
                    + string.Join(",", _ipAllow[path].ToArray()) + " enable=yes description=\"Quametix outbound allow (specific IPs)\"");
            }
            // True means the rule's scope is now a saved LAN, certificate or IP grant.
            return true;
        }

        // an enabled rule for this program to anywhere, without any port or protocol scope
        private static bool HasAllowAllRule(string path)
        {
            // A disabled rule, or one with any protocol, port or remote scope, does not count as
            // allow-all.
            foreach (string nm in new[] { RuleName(path, ""), OldName(path, "") })
            {
                var r = FwApi.Find(nm);
                if (r != null && r.Enabled == "Yes" && r.Action == "Allow" && r.Dir == "Out" && RemoteAny(r)
                    && PortFree(r) && string.Equals(r.Program, path, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public static bool IsLsass(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // Matches on the file name after trimming spaces and quotes, so any folder counts. A
            // path that Path.GetFileName rejects gives false.
            try { return string.Equals(Path.GetFileName(path.Trim().Trim('"')), "lsass.exe", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        // true when every entry is a LAN keyword, an entry of the LAN rule's own list, or a private
        // address or range; "*" and "Any" never count
        public static bool LanScopeOnly(string remote)
        {
            // An empty or null list is never LAN-only.
            if (string.IsNullOrEmpty(remote)) return false;
            HashSet<string> tokens;
            // Entries of the LAN rule's own address list count as private even when they are not
            // in PrivateBlocks. If reading that list fails, only keywords and private addresses
            // remain.
            try { tokens = new HashSet<string>(NetProfile.LanRuleRemoteIps.Split(',').Select(a => a.Trim().ToLowerInvariant()).Where(a => a.Length > 0)); }
            catch { tokens = new HashSet<string>(); }
            // Counts non-empty entries, so a list of only commas such as "," gives false.
            int n = 0;
            foreach (string part in remote.Split(','))
            {
                string t = part.Trim();
                if (t.Length == 0) continue;
                n++;
                if (t == "*" || t.Equals("Any", StringComparison.OrdinalIgnoreCase)) return false;
                if (LanKeywords.Contains(t) || tokens.Contains(t.ToLowerInvariant())) continue;
                if (!PrivateSpec(t)) return false;
            }
            return n > 0;
        }

        /// <summary>
        /// Windows Firewall keywords for remote addresses that always mean local-network targets;
        /// compared without case.
        /// </summary>
        private static readonly HashSet<string> LanKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "LocalSubnet", "DNS", "DHCP", "WINS", "DefaultGateway" };

        /// <summary>
        /// Private, link-local, loopback, multicast and broadcast ranges for IPv4 and IPv6;
        /// PrivateSpec needs both ends of a spec inside one block.
        /// </summary>
        private static readonly string[] PrivateBlocks =
        {
            "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "169.254.0.0/16", "127.0.0.0/8",
            "224.0.0.0/4", "255.255.255.255/32", "fe80::/10", "fc00::/7", "ff00::/8", "::1/128"
        };

        private static bool InBlock(byte[] a, string block)
        {
            string[] p = block.Split('/');
            byte[] b = System.Net.IPAddress.Parse(p[0]).GetAddressBytes();
            int bits = int.Parse(p[1]);
            if (a.Length != b.Length) return false;
            for (int i = 0; i < bits; i++)
            {
                int mask = 128 >> (i % 8);
                if ((a[i / 8] & mask) != (b[i / 8] & mask)) return false;
            }
            return true;
        }

        // an address, a prefix (bit count or mask) or a first-last range lying wholly in a private block
        private static bool PrivateSpec(string a)
        {
            // Reduces the spec to its lowest and highest address. A slash wins over a dash, so a
            // prefix is never read as a range.
            int slash = a.IndexOf('/'), dash = a.IndexOf('-');
            System.Net.IPAddress lo, hi;
            byte[] lob, hib;
            if (slash > 0)
            {
                if (!System.Net.IPAddress.TryParse(a.Substring(0, slash), out lo)) return false;
                string rest = a.Substring(slash + 1);
                int bits;
                if (!int.TryParse(rest, out bits))
                {
                    // a dotted mask counts its set bits
                    System.Net.IPAddress mask;
                    if (!System.Net.IPAddress.TryParse(rest, out mask)) return false;
                    bits = 0;
                    foreach (byte m in mask.GetAddressBytes())
                        for (int i = 7; i >= 0; i--) if (((m >> i) & 1) == 1) bits++;
                }
                lob = lo.GetAddressBytes(); hib = (byte[])lob.Clone();
                // A prefix longer than the address, such as /33 on IPv4, rejects the spec; a
                // too-short or negative one is caught the same way.
                if (bits < 0 || bits > lob.Length * 8) return false;
                for (int i = bits; i < lob.Length * 8; i++)
                {
                    int mask = 128 >> (i % 8);
                    lob[i / 8] = (byte)(lob[i / 8] & ~mask);
                    hib[i / 8] = (byte)(hib[i / 8] | mask);
                }
            }
            else if (dash > 0)
            {
                if (!System.Net.IPAddress.TryParse(a.Substring(0, dash).Trim(), out lo)
                    || !System.Net.IPAddress.TryParse(a.Substring(dash + 1).Trim(), out hi)) return false;
                lob = lo.GetAddressBytes(); hib = hi.GetAddressBytes();
            }
            else
            {
                if (!System.Net.IPAddress.TryParse(a, out lo)) return false;
                lob = hib = lo.GetAddressBytes();
            }
            // Ends of different families, such as an IPv4-IPv6 range, are rejected.
            if (lob.Length != hib.Length) return false;
            // Both ends must share one block; a range running from 10.x into 192.168.x matches
            // none.
            foreach (string block in PrivateBlocks) if (InBlock(lob, block) && InBlock(hib, block)) return true;
            // a single address in 100.64.0.0/10 (shared address space) also counts
            return lob.Length == 4 && lob.SequenceEqual(hib) && InBlock(lob, "100.64.0.0/10");
        }

        /// <summary>
        /// Returns how many lsass entries it changed. Every allow decision, certificate grant and
        /// IP grant for lsass is cut down to LAN/private scope, and a name approval for it is
        /// removed.
        /// </summary>
        private int NarrowLsass()
        {
            int n = 0;
            // The keys are copied first, since the loop body removes them from _decided.
            foreach (string path in _decided.Where(kv => kv.Value && IsLsass(kv.Key)).Select(kv => kv.Key).ToList())
            {
                // lsass gets no internet: a scoped rule of its own is adopted (and narrowed there),
                // otherwise the allow becomes LAN/VPN only
                FwRule own = ScopedRule(path);
                // AdoptScope rewrites the rule's scope as LAN or private IPs; a rule it declines
                // still counts toward n.
                if (own != null) AdoptScope(path, own);
                else
                {
                    // No scoped rule of its own: the allow-all decision and its rule are replaced
                    // by the LAN rule.
                    _decided.Remove(path);
                    DeleteRules(path, "");
                    _lanAllow.Add(path);
                    Save();
                    AddLanRule(path);
                }
                n++;
            }
            // lsass never keeps a certificate grant; each such grant and its rule are removed.
            foreach (string path in _certAllow.Keys.Where(IsLsass).ToList())
            {
                _certAllow.Remove(path); Save(); DeleteRules(path, CertSuffix); n++;
            }
            // IP grants keep only their private entries; with none left, LAN/VPN only
            foreach (var e in _ipAllow.Where(kv => IsLsass(kv.Key)).ToList())
            {
                var lanOnly = e.Value.Where(LanScopeOnly).ToList();
                // A list that is already all private is not touched and not counted.
                if (lanOnly.Count == e.Value.Count) continue; // every entry private already
                DeleteRules(e.Key, " (IPs)");
                if (lanOnly.Count > 0)
                {
                    _ipAllow[e.Key] = new HashSet<string>(lanOnly, StringComparer.OrdinalIgnoreCase);
                    Netsh("advfirewall firewall add rule name=\"" + RuleName(e.Key, " (IPs)") + "\" dir=out action=allow program=\""
                        + e.Key + "\" remoteip=" + string.Join(",", lanOnly.ToArray()) + " enable=yes description=\"Quametix outbound allow (specific IPs)\"");
                }
                else
                {
                    _ipAllow.Remove(e.Key);
                    // The LAN rule is added only when lsass was not already in the LAN set.
                    if (_lanAllow.Add(e.Key)) AddLanRule(e.Key);
                }
                Save();
                n++;
            }
            // a name approval aimed at lsass is removed outright
            if (_trustedNames.ContainsKey("lsass.exe")) { Untrust("lsass.exe"); n++; }
            // n counts changed entries, not rules.
            return n;
        }

        // Puts back allow rules Windows Firewall or a cleanup tool deleted, so a remembered decision still
        // means something. Returns how many were re-created.
        public int RepairRules()
        {
            // n counts removed superseded entries, lsass changes and re-created rules together.
            // Any exception ends the pass, is reported through OnError, and the count so far is
            // returned.
            int n = 0;
            try
            {
                // an allow-all decision supersedes LAN and certificate entries for the same program
                foreach (string path in _lanAllow.Where(p => _decided.ContainsKey(p) && _decided[p]).ToList())
                {
                    _lanAllow.Remove(path);
                    DeleteRules(path, " (LAN)");
                    n++;
                }
                foreach (string path in _certAllow.Keys.Where(p => _decided.ContainsKey(p) && _decided[p])
                    .ToList()) { _certAllow.Remove(path); DeleteRules(path, CertSuffix); n++; }
                // Saved once for both loops above; NarrowLsass saves on its own.
                if (n > 0) Save();
                // Runs before re-creation, so lsass is never handed a fresh allow-all rule.
                n += NarrowLsass();
                // Only allow decisions for files that still exist are repaired; blocks, and allows
                // for missing files, are left as they are.
                foreach (var kv in _decided.ToList()) if (kv.Value && System.IO.File.Exists(kv.Key) && !HasAllowAllRule(kv.Key))
                {
                    // a narrower rule under our name is adopted as the decision; without one the
                    // allow-all rule is written again
                    FwRule own = ScopedRule(kv.Key);
                    // A narrower rule under our name is turned into the matching grant. A declined
                    // one is left standing, and the allow-all rule is not written over it.
                    if (own != null) { if (AdoptScope(kv.Key, own)) n++; continue; }
                    Netsh("advfirewall firewall add rule name=\"" + RuleName(kv.Key, "") + "\" dir=out action=allow program=\""
                        + kv.Key + "\" enable=yes description=\"Quametix outbound allow (all)\"");
                    n++;
                }
                // An IP grant counts as present when its hashed rule exists or an old-named rule
                // points at this exact program.
                foreach (var kv in _ipAllow.ToList()) if (System.IO.File.Exists(kv.Key)
                    && FwApi.Find(RuleName(kv.Key, " (IPs)")) == null)
                {
                    // a rule under the old name for this program still stands for the decision
                    var own = FwApi.Find(OldName(kv.Key, " (IPs)"));
                    if (own != null && string.Equals(own.Program, kv.Key, StringComparison.OrdinalIgnoreCase)) continue;
                    Netsh("advfirewall firewall add rule name=\"" + RuleName(kv.Key, " (IPs)") + "\" dir=out action=allow program=\""
                        + kv.Key + "\" remoteip=" + string.Join(",", kv.Value.ToArray()) + " enable=yes description=\"Quametix outbound allow (specific IPs)\"");
                    n++;
                }
                // Same check as for IP grants, with the LAN suffix.
                foreach (string path in _lanAllow.ToList()) if (System.IO.File.Exists(path)
                    && FwApi.Find(RuleName(path, " (LAN)")) == null)
                {
                    var own = FwApi.Find(OldName(path, " (LAN)"));
                    if (own != null && string.Equals(own.Program, path, StringComparison.OrdinalIgnoreCase)) continue;
                    AddLanRule(path); n++;
                }
                // Certificate rules are checked under the hashed name only.
                foreach (var kv in _certAllow.ToList()) if (System.IO.File.Exists(kv.Key)
                    && FwApi.Find(RuleName(kv.Key, CertSuffix)) == null)
                { AddCertRule(kv.Key); n++; }
            }
            catch (Exception ex) { if (OnError != null) OnError(ex.Message); }
            return n;
        }

        // what the menu shows: a verdict, what it reaches, the program - so a row reads for itself
        public List<string[]> Entries
        {
            // Each row is {verdict, scope text, path or file name}. A program with both a LAN and
            // a certificate grant gets one combined row, so the certificate loop skips LAN
            // programs. IP grants always get a row of their own.
            get
            {
                var list = new List<string[]>();
                foreach (var kv in _decided)
                    list.Add(new[] { kv.Value ? "Allow" : "Block",
                        kv.Value ? "anywhere (LAN and internet)" + UntilText(kv.Key) : "nowhere - stays blocked, not asked again", kv.Key });
                foreach (string p in _lanAllow)
                    list.Add(new[] { "Allow", _certAllow.ContainsKey(p)
                        ? "LAN + certificate checks: LAN / VPN networks, and on the internet only " + CertWhere(_certAllow[p])
                          + " - rest of the internet blocked" + UntilText(p)
                        : "LAN / VPN networks only - internet blocked" + UntilText(p), p });
                foreach (var kv in _certAllow) if (!_lanAllow.Contains(kv.Key))
                    list.Add(new[] { "Allow", "certificate checks only: " + CertWhere(kv.Value) + " on the internet - everything else blocked" + UntilText(kv.Key), kv.Key });
                foreach (var kv in _ipAllow)
                    list.Add(new[] { "Allow", "only " + string.Join(", ", kv.Value.OrderBy(x => x).ToArray()) + UntilText(kv.Key), kv.Key });
                // Rows for name approvals hold a file name, not a path, in the third field.
                foreach (var kv in _trustedNames)
                    list.Add(new[] { "Allow (all versions)", "anywhere - every version" + (kv.Value.Length > 0 ? " signed by " + kv.Value : " (by name)"), kv.Key });
                // Sorted by file name, then by full text, so all rows for one program name sit
                // together.
                return list.OrderBy(x => Path.GetFileName(x[2]), StringComparer.OrdinalIgnoreCase).ThenBy(x => x[2], StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        // Programs approved by file NAME rather than full path, with the recorded signer if any.
        public IEnumerable<string> TrustedNames
        {
            // Each item reads "name" or "name  (signed by X)", sorted by name with the default
            // comparer.
            get { return _trustedNames.OrderBy(n => n.Key).Select(n => n.Key + (n.Value.Length > 0 ? "  (signed by " + n.Value + ")" : "")); }
        }

        /// <summary>
        /// Both views sort the live tables lazily; enumerating one while another call changes the
        /// table will throw.
        /// </summary>
        public IEnumerable<KeyValuePair<string, bool>> Decisions { get { return _decided.OrderBy(k => k.Key); } }
        public IEnumerable<KeyValuePair<string, HashSet<string>>> IpDecisions { get { return _ipAllow.OrderBy(k => k.Key); } }

        // Allow every version of this program by remembering its name
        public bool TrustName(string program)
        {
            string win = NtPath.ToDos(program);
            if (string.IsNullOrEmpty(win) || win == "-") return false;
            // lsass is never approved by name.
            if (IsLsass(win)) return false;
            string signer;
            // Records the signer only when the signature is Valid; with any other status the name
            // alone is trusted.
            Signature.Status st = Signature.Check(win, out signer);
            _trustedNames[Path.GetFileName(win)] = st == Signature.Status.Valid ? (signer ?? "") : "";
            Save();
            // Gives the binary that was approved its own allow-all rule right away.
            AutoHeal(win);
            return true;
        }

        // Removes a remembered name and the self-heal rules written for it. Returns how many rules went.
        public int Untrust(string fileName)
        {
            // A name that was not approved returns 0 and changes nothing.
            if (string.IsNullOrEmpty(fileName) || !_trustedNames.Remove(fileName)) return 0;
            Save();
            // Clears the self-heal marks for every path with this file name, so AutoHeal can write
            // a rule for them again after a fresh approval.
            _healed.RemoveWhere(p => string.Equals(Path.GetFileName(p), fileName, StringComparison.OrdinalIgnoreCase));
            int n = 0;
            try
            {
                // Matches only names ending in "}", which are allow-all rules; " (IPs)", " (LAN)"
                // and certificate rules end in ")" and are left.
                string prefix = AllowPrefix + fileName + " {";
                foreach (var r in FwApi.Rules().Where(r => r.Name != null && r.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && r.Name.EndsWith("}")).ToList())
                {
                    // The self-heal name equals RuleName(path, ""), so a program decided by its
                    // path may own a rule under that same name.
                    string prog = r.Program ?? "";
                    // a program remembered by its path owns a rule that reads exactly the same - keep it
                    if (prog.Length > 0 && _decided.ContainsKey(prog)) continue;
                    if (FwApi.DeleteExact(r) == null) n++; // delete exactly this rule, not another that merely shares the name
                }
            }
            catch (Exception ex) { if (OnError != null) OnError(ex.Message); }
            // n counts the rules for which FwApi.DeleteExact returned null.
            return n;
        }

        public bool IsTrustedName(string program)
        {
            string win = NtPath.ToDos(program);
            // Needs the name approval and, when a signer was recorded, a matching verified
            // signature; lsass never passes.
            return !string.IsNullOrEmpty(win) && !IsLsass(win) && _trustedNames.ContainsKey(Path.GetFileName(win)) && SamePublisher(win);
        }

        // A binary under a trusted name (and signer) gets its own allow-all rule, once per path.
        public bool AutoHeal(string program)
        {
            // Returns true only when a rule was written in this call.
            string win = NtPath.ToDos(program);
            if (string.IsNullOrEmpty(win) || win == "-" || IsLsass(win)) return false;
            // A same-named binary from another publisher gets no rule.
            if (!_trustedNames.ContainsKey(Path.GetFileName(win)) || !SamePublisher(win)) return false;
            if (!_healed.Add(win)) return false; // at most one automatic rule per path
            // The literal prefix equals AllowPrefix, so this is the same name RuleName(win, "")
            // gives, and the delete below replaces any allow-all rule already there.
            string name = "Quametix Allow out " + Path.GetFileName(win) + " {" + Hash8(win) + "}";
            Netsh("advfirewall firewall delete rule name=\"" + name + "\"");
            Netsh("advfirewall firewall add rule name=\"" + name + "\" dir=out action=allow program=\"" + win + "\" enable=yes profile=any description=\"Quametix: trusted app (self-heal, all versions)\"");
            return true;
        }

        /// <summary>
        /// A 32-bit FNV-1a hash over the lowercased path, so paths differing only in case get the
        /// same eight hex digits.
        /// </summary>
        private static string Hash8(string s)
        {
            uint h = 2166136261;
            foreach (char c in s.ToLowerInvariant()) { h ^= (uint)c; h *= 16777619; }
            return h.ToString("x8");
        }

        /// <summary>
        /// Turns any narrower grant into a single allow-all. IP, LAN and certificate grants are
        /// dropped, the file is saved, then every old rule of the program is deleted before the
        /// allow-all rule is added. An existing until limit is kept.
        /// </summary>
        public bool Allow(string program)
        {
            string win = NtPath.ToDos(program);
            if (string.IsNullOrEmpty(win) || win == "-") return false;
            if (IsLsass(win)) return false;
            _decided[win] = true;
            _ipAllow.Remove(win);
            { bool wasLan = _lanAllow.Remove(win); bool wasCert = _certAllow.Remove(win); Save(); if (wasLan) DeleteRules(win, " (LAN)"); if (wasCert) DeleteRules(win, CertSuffix); }
            // one rule per program, always this exact name
            DeleteRules(win, ""); DeleteRules(win, " (IPs)");
            Netsh("advfirewall firewall add rule name=\"" + RuleName(win, "") + "\" dir=out action=allow program=\"" + win + "\" enable=yes description=\"Quametix outbound allow (all)\"");
            return true;
        }

        // allow this program to reach the listed remote addresses only
        public bool AllowIp(string program, string ip)
        {
            // A program already allowed anywhere stays so; the IP grant is added next to that
            // decision.
            string win = NtPath.ToDos(program);
            if (string.IsNullOrEmpty(win) || win == "-" || string.IsNullOrEmpty(ip)) return false;
            // lsass is LAN/VPN reachability only, so its IP grant may be only a private spec
            if (IsLsass(win) && !LanScopeOnly(ip)) return false;
            // Adds to the existing list; adding an address twice changes nothing.
            HashSet<string> ips; if (!_ipAllow.TryGetValue(win, out ips)) _ipAllow[win] = ips = new HashSet<string>();
            ips.Add(ip);
            Save();
            string name = RuleName(win, " (IPs)");
            DeleteRules(win, " (IPs)"); // replaced below with the whole list
            // The list order is the set's own order, with no sorting applied.
            Netsh("advfirewall firewall add rule name=\"" + name + "\" dir=out action=allow program=\"" + win + "\" remoteip=" + string.Join(",", ips.ToArray()) + " enable=yes description=\"Quametix outbound allow (specific IPs)\"");
            return true;
        }

        // Certificate checks only: TCP port 80 always, 443 as well when https; replaces an allow-all.
        public bool AllowCerts(string program, bool https)
        {
            // Certificate ports only grow here. Example: existing "80" with https -> "80,443"; a
            // later call without https keeps "80,443".
            string win = NtPath.ToDos(program);
            if (string.IsNullOrEmpty(win) || win == "-") return false;
            if (IsLsass(win)) return false;
            string cur;
            var ports = new HashSet<string> { "80" };
            if (_certAllow.TryGetValue(win, out cur))
                foreach (string p in cur.Split(',')) if (p.Trim().Length > 0) ports.Add(p.Trim());
            if (https) ports.Add("443");
            _certAllow[win] = CertPorts(string.Join(",", ports.ToArray())) ?? "80"; // only TCP ports 80 / 443
            // An allow-all decision is dropped because it would make the certificate scope
            // meaningless; a LAN or IP grant stays beside it.
            bool wasAll = _decided.ContainsKey(win) && _decided[win];
            if (wasAll) _decided.Remove(win);
            Save();
            if (wasAll) DeleteRules(win, "");
            AddCertRule(win);
            return true;
        }

        /// <summary>
        /// Does nothing without a saved, non-empty port list, so callers must store ports in
        /// _certAllow first.
        /// </summary>
        private void AddCertRule(string path)
        {
            string ports;
            if (!_certAllow.TryGetValue(path, out ports) || string.IsNullOrEmpty(ports)) return;
            DeleteRules(path, CertSuffix);
            Netsh("advfirewall firewall add rule name=\"" + RuleName(path, CertSuffix) + "\" dir=out action=allow program=\"" + path + "\" protocol=TCP remoteport=" + ports
                + " enable=yes description=\"Quametix outbound allow (certificate revocation checks only - TCP port " + ports + ", everything else blocked)\"");
        }

        public static string CertWhere(string ports)
        {
            // Example: "80,443" -> "TCP ports 80 and 443"; "443" -> "TCP port 443"; null or ""
            // reads as port 80.
            return string.IsNullOrEmpty(ports) || ports == "80" ? "TCP port 80"
                : (ports.Contains(",") ? "TCP ports " + ports.Replace(",", " and ") : "TCP port " + ports);
        }

        /// <summary>
        /// No lsass check: LAN scope is the reach lsass is allowed. IP and certificate grants are
        /// kept, only an allow-all is replaced.
        /// </summary>
        public void AllowLan(string program)
        {
            string win = NtPath.ToDos(program);
            if (string.IsNullOrEmpty(win) || win == "-") return;
            _lanAllow.Add(win);
            bool wasAll = _decided.ContainsKey(win) && _decided[win];
            if (wasAll) _decided.Remove(win);
            Save();
            if (wasAll) DeleteRules(win, "");
            AddLanRule(win);
        }

        /// <summary>
        /// The remote list is taken from NetProfile at the time of the call, so the rule is fixed
        /// to the networks of that moment until UpdateLanRules rewrites it.
        /// </summary>
        private void AddLanRule(string path)
        {
            string name = RuleName(path, " (LAN)");
            DeleteRules(path, " (LAN)");
            Netsh("advfirewall firewall add rule name=\"" + name + "\" dir=out action=allow program=\"" + path + "\" remoteip=" + NetProfile.LanRuleRemoteIps
                + " enable=yes description=\"Quametix outbound allow (this computer's LAN and VPN networks - internet blocked)\"");
        }

        // Rewrites the LAN/VPN rules when the computer's networks have changed (compared by signature).
        public void UpdateLanRules()
        {
            try
            {
                // With no LAN grants nothing is rewritten, and the signature file stays as it was.
                if (_lanAllow.Count == 0) return;
                string sigFile = Path.Combine(Path.GetDirectoryName(_file), "lanrules.sig");
                string sig = NetProfile.LanSignature;
                // The signature is stored only after every rule was rewritten, so a failure
                // partway repeats the whole rewrite next time.
                if (File.Exists(sigFile) && File.ReadAllText(sigFile) == sig) return;
                foreach (string path in _lanAllow.ToArray()) AddLanRule(path);
                File.WriteAllText(sigFile, sig);
            }
            catch (Exception ex) { if (OnError != null) OnError(ex.Message); }
        }

        /// <summary>
        /// Keeps a false entry so the program is not asked about again, removes every narrower
        /// grant and time limit, and deletes all four rule scopes. No block rule is added, so the
        /// block comes from the profile's default outbound action.
        /// </summary>
        public void Block(string program)
        {
            string win = NtPath.ToDos(program);
            if (string.IsNullOrEmpty(win) || win == "-") return;
            _decided[win] = false;
            _ipAllow.Remove(win);
            _lanAllow.Remove(win);
            _certAllow.Remove(win);
            _until.Remove(win);
            Save();
            DeleteRules(win, "");
            DeleteRules(win, " (IPs)");
            DeleteRules(win, " (LAN)");
            DeleteRules(win, CertSuffix);
        }

        // all: null = not decided
        public void GetScope(string path, out bool? all, out bool lan, out List<string> ips)
        {
            // Same as the overload below, with the certificate ports discarded.
            GetScope(path, out all, out lan, out ips, out _);
        }

        /// <summary>
        /// lan reflects only the LAN set; certs is "" when there is no certificate grant; ips is a
        /// sorted copy, so changing it does not touch the stored grant.
        /// </summary>
        public void GetScope(string path, out bool? all, out bool lan, out List<string> ips, out string certs)
        {
            bool a; all = _decided.TryGetValue(path, out a) ? (bool?)a : null;
            lan = _lanAllow.Contains(path);
            HashSet<string> set; ips = _ipAllow.TryGetValue(path, out set) ? set.OrderBy(x => x).ToList() : new List<string>();
            string c; certs = _certAllow.TryGetValue(path, out c) ? c : "";
        }

        // block wins over everything; anywhere replaces the narrower scopes
        public bool SetScope(string path, bool anywhere, bool block, bool lan, IList<string> ips) { return SetScope(path, anywhere, block, lan, ips, null); }

        /// <summary>
        /// certPorts null leaves the certificate grant as it is; "" or a list CertPorts rejects
        /// removes it. Example: "443,80" is stored as "80,443". LAN, IP and certificate scopes may
        /// be set together.
        /// </summary>
        public bool SetScope(string path, bool anywhere, bool block, bool lan, IList<string> ips, string certPorts)
        {
            // For lsass only a block, or LAN with private IP entries, gets through; otherwise
            // false is returned before anything changes.
            if (string.IsNullOrEmpty(path) || path == "-") return false;
            // lsass may only be blocked or kept to LAN and private addresses
            if (IsLsass(path) && !block && (anywhere || !string.IsNullOrEmpty(certPorts)
                || (ips != null && ips.Any(a => !LanScopeOnly(a))))) return false;
            if (block) { Block(path); return true; }
            // Allow itself drops the IP and certificate grants; the LAN grant is removed here
            // first.
            if (anywhere) { _lanAllow.Remove(path); DeleteRules(path, " (LAN)"); return Allow(path); }
            // Any earlier allow-all decision and its rule go, because the narrower scopes below
            // replace it.
            _decided.Remove(path);
            DeleteRules(path, "");
            if (certPorts != null)
            {
                string p = certPorts.Length > 0 ? CertPorts(certPorts) : null;
                if (p != null) { _certAllow[path] = p; AddCertRule(path); }
                else { _certAllow.Remove(path); DeleteRules(path, CertSuffix); }
            }
            if (lan) { _lanAllow.Add(path); AddLanRule(path); }
            else { _lanAllow.Remove(path); DeleteRules(path, " (LAN)"); }
            DeleteRules(path, " (IPs)");
            if (ips != null && ips.Count > 0)
            {
                // The stored set ignores case, so two entries differing only in case collapse into
                // one.
                _ipAllow[path] = new HashSet<string>(ips, StringComparer.OrdinalIgnoreCase);
                Netsh("advfirewall firewall add rule name=\"" + RuleName(path, " (IPs)") + "\" dir=out action=allow program=\"" + path + "\" remoteip=" + string.Join(",", ips.ToArray()) + " enable=yes description=\"Quametix outbound allow (specific IPs)\"");
            }
            else _ipAllow.Remove(path);
            // The file is written only after the rules here; the helper methods do not save on
            // their own.
            Save();
            return true;
        }

        // Hide from the popup without deciding anything.
        public void Ignore(string program)
        {
            // Nothing is saved, so the ignore list lasts only as long as this instance.
            string win = NtPath.ToDos(program);
            if (!string.IsNullOrEmpty(win) && win != "-") _ignored.Add(win);
        }

        public void Forget(string path)
        {
            // Single | rather than || so every table is cleared even after one Remove succeeds.
            bool any = _decided.Remove(path) | _ipAllow.Remove(path) | _lanAllow.Remove(path) | _certAllow.Remove(path) | _until.Remove(path);
            // Save and rule deletion happen only if some entry existed.
            if (any) { Save(); DeleteRules(path, ""); DeleteRules(path, " (IPs)"); DeleteRules(path, " (LAN)"); DeleteRules(path, CertSuffix); }
        }

        // svchost and services are allowed out; lsass gets LAN/VPN only. A program already decided on
        // is left as the user set it.
        public void AllowEssentials()
        {
            // Fixed default locations; a file missing at its path is skipped.
            foreach (string essential in new[] { @"C:\Windows\System32\svchost.exe", @"C:\Windows\System32\lsass.exe", @"C:\Windows\System32\services.exe" })
            {
                // Any existing decision or grant for the program, including a block, is left
                // untouched.
                if (!File.Exists(essential) || _decided.ContainsKey(essential) || _ipAllow.ContainsKey(essential) || _lanAllow.Contains(essential) || _certAllow.ContainsKey(essential)) continue;
                if (IsLsass(essential)) AllowLan(essential); else Allow(essential);
            }
        }

        // Sets a profile's default outbound action, keeping its inbound policy as it is.
        public static void SetProfileBlockOutbound(string profile, bool block)
        {
            // Takes the restore snapshot first, so it holds the policy as it was before this
            // change.
            FirewallRestore.Snapshot(); // before the change, not after
            // netsh firewallpolicy sets inbound and outbound together, so the profile's current
            // inbound setting is read and passed back unchanged.
            string inbound = GetInbound(profile);
            RunNetsh("advfirewall set " + profile + "profile firewallpolicy " + inbound + "," + (block ? "blockoutbound" : "allowoutbound"));
        }

        // DefaultOutboundAction 0 = block
        public static bool IsProfileBlockingOutbound(string profile)
        {
            int? v = FwApi.DefaultOutbound(profile);
            // An unknown value (null) counts as not blocking.
            return v == 0 && v.HasValue;
        }

        private static string GetInbound(string profile)
        {
            // blockinboundalways takes precedence; otherwise a default inbound of 1 means allow,
            // and any other value, or none, maps to block.
            bool? always = FwApi.BlockAllInbound(profile);
            if (always == true) return "blockinboundalways";
            int? inbound = FwApi.DefaultInbound(profile);
            return inbound == 1 ? "allowinbound" : "blockinbound";
        }

        private void Load()
        {
            // _healed, _ignored and the signer cache are not cleared, so they survive a reload.
            _decided.Clear(); _ipAllow.Clear(); _lanAllow.Clear(); _certAllow.Clear(); _trustedNames.Clear(); _until.Clear();
            if (!File.Exists(_file)) return;
            // The stamp is read before the lines, so a write during the read shows up as a newer
            // stamp and triggers another reload later.
            try { _fileStamp = File.GetLastWriteTimeUtc(_file); } catch { }
            foreach (string line in File.ReadAllLines(_file))
            {
                // The order of the tests matters: "name" lines are taken with or without a signer,
                // "lan" before any other two-field line, and any other two-field line is a
                // decision that allows only when the tag is "allow". Cert ports are normalized,
                // and a list CertPorts rejects is dropped. Lines of any other shape are ignored.
                string[] p = line.Split('|');
                if (p.Length >= 2 && p[0] == "name") _trustedNames[p[1]] = p.Length >= 3 ? p[2] : "";
                else if (p.Length == 2 && p[0] == "lan") _lanAllow.Add(p[1]);
                else if (p.Length == 3 && p[0] == "until") _until[p[1]] = p[2];
                else if (p.Length == 3 && p[0] == "cert") { string cp = CertPorts(p[2]); if (cp != null) _certAllow[p[1]] = cp; }
                else if (p.Length == 2) _decided[p[1]] = p[0] == "allow";
                else if (p.Length == 3 && p[0] == "ip")
                {
                    HashSet<string> ips; if (!_ipAllow.TryGetValue(p[1], out ips)) _ipAllow[p[1]] = ips = new HashSet<string>();
                    ips.Add(p[2]);
                }
            }
        }

        private void Save()
        {
            try
            {
                // Rewrites the whole file from the tables every time, in the same line formats
                // Load reads.
                var lines = _decided.Select(kv => (kv.Value ? "allow" : "block") + "|" + kv.Key).ToList();
                foreach (var kv in _ipAllow) foreach (string ip in kv.Value) lines.Add("ip|" + kv.Key + "|" + ip);
                foreach (var p in _lanAllow) lines.Add("lan|" + p);
                foreach (var kv in _certAllow) lines.Add("cert|" + kv.Key + "|" + kv.Value); // kv.Value is the canonical ports string, not a single item
                foreach (var kv in _trustedNames) lines.Add("name|" + kv.Key + (kv.Value.Length > 0 ? "|" + kv.Value : ""));
                foreach (var kv in _until) lines.Add("until|" + kv.Key + "|" + kv.Value);
                File.WriteAllLines(_file, lines.ToArray());
                // Recording our own write time stops ExpireDue from reloading right after this
                // write.
                _fileStamp = File.GetLastWriteTimeUtc(_file);
            }
            catch (Exception ex) { if (OnError != null) OnError(ex.Message); }
        }

        private void Netsh(string a)
        {
            RunNetsh(a);
        }

        // a failed add/set command is reported: a rule that did not land would leave a program asking again
        private static void RunNetsh(string args)
        {
            // Every command is passed to OwnChanges.NoteNetsh before it runs.
            WinFwView.OwnChanges.NoteNetsh(args);
            // Deletes are not reported, since DeleteRules issues them whether or not a matching
            // rule exists.
            bool critical = args.StartsWith("advfirewall firewall add ", StringComparison.OrdinalIgnoreCase)
                || args.StartsWith("advfirewall set ", StringComparison.OrdinalIgnoreCase);
            try
            {
                // Runs netsh with no window and both streams redirected; the output is read fully
                // before waiting, and only then is the exit code checked.
                using (var p = Process.Start(new ProcessStartInfo("netsh", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    string o = p.StandardOutput.ReadToEnd(), e = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    if (critical && p.ExitCode != 0)
                        ProblemReport.Note("outbound-rules", "Outbound control: Windows refused a firewall change",
                            "OutboundGuard netsh failed (exit code " + p.ExitCode + "):\r\nnetsh " + ProblemReport.Cap(args, 3000) + "\r\n\r\nnetsh said: " + (o + " " + e).Trim(), null);
                }
            }
            catch (Exception ex)
            {
                // A failure to start netsh is reported only for add/set commands; for deletes it
                // is swallowed.
                if (critical) ProblemReport.Note("outbound-rules", "Outbound control: netsh could not be run", "netsh " + ProblemReport.Cap(args, 3000), ex);
            }
        }
    }
}
