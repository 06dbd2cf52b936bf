using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace WinFwView
{
    // Watches for firewall changes made outside Quametix: the firewall switched off, a profile allowing all
    // inbound, outbound blocking switched off, rules added / changed / removed, Quametix's ban rules deleted.
    // Changes Quametix made itself (OwnChanges) are skipped; a trusted program's rule changes are recorded but
    // raise no alert. With AutoRestore the firewall is switched back on and inbound blocked again.
    internal class TamperGuard
    {
        static readonly string[] ProfileNames = { "domain", "private", "public" };
        const int PollSec = 15, Keep = 500, ManyAtOnce = 20;

        public static bool On { get { return EngineSettings.Int("TamperWatch", 1) != 0; } set { EngineSettings.Set("TamperWatch", value ? 1 : 0); } }
        public static bool AutoRestore { get { return EngineSettings.Int("TamperRestore", 1) != 0; } set { EngineSettings.Set("TamperRestore", value ? 1 : 0); } }

        public event Action<FirewallChange> Changed;

        readonly Action<string> _log;
        readonly object _lock = new object();
        readonly List<FirewallChange> _recent = new List<FirewallChange>();
        Dictionary<string, bool?[]> _profiles;          // profile -> enabled, inbound allowed, outbound blocked
        Dictionary<string, FwRule> _rules;               // rule key -> rule
        DateTime _rulesRead;                             // when _rules was read (UTC)
        Timer _timer;
        int _busy;

        public TamperGuard(Action<string> log) { _log = log ?? (s => { }); }

        // the changes seen, oldest first
        public List<FirewallChange> Recent { get { lock (_lock) return _recent.ToList(); } }

        public void Start()
        {
            if (_timer != null) return;
            // First poll after one second, then every 15 seconds. A second Start does nothing once
            // the timer exists.
            _timer = new Timer(delegate { Poll(); }, null, 1000, PollSec * 1000);
        }

        internal void Poll()
        {
            // A poll that comes due while the previous one is still running returns at once, so
            // two polls never compare against a half-replaced snapshot.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            try
            {
                var profiles = ReadProfiles();
                DateTime read = DateTime.UtcNow;
                List<FwRule> list = null;
                // A failed rule listing leaves the rules neither compared nor replaced, so the
                // next good read is compared with the last good snapshot and _rulesRead keeps that
                // snapshot's time.
                try { list = FirewallRules.List(); } catch { }
                Dictionary<string, FwRule> rules = list == null ? null : Index(list);
                // The first poll only records a baseline. Snapshots are replaced even while On is
                // false, so switching the watch back on does not report what changed while it was
                // off.
                if (On && _profiles != null) CompareProfiles(_profiles, profiles);
                if (On && _rules != null && rules != null) CompareRules(_rules, rules);
                // Restored entries were already written back into this snapshot, so a restore that
                // worked is not reported again, while one that did not hold reads as off on the
                // next poll.
                _profiles = profiles;
                if (rules != null) { _rules = rules; _rulesRead = read; }
            }
            catch (Exception ex) { _log("firewall watch: " + ex.Message); }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }

        static Dictionary<string, bool?[]> ReadProfiles()
        {
            var d = new Dictionary<string, bool?[]>();
            foreach (string p in ProfileNames)
            {
                int? inb = FwApi.DefaultInbound(p), outb = FwApi.DefaultOutbound(p);
                bool? all = FwApi.BlockAllInbound(p);
                // Inbound counts as allowed only when the default is 1 and block-all is not on.
                // Outbound counts as blocked when its default is 0. A missing reading stays null,
                // and null never matches the == true / == false tests in CompareProfiles.
                d[p] = new bool?[] { FwApi.Enabled(p), inb.HasValue ? (bool?)(inb == 1 && all != true) : null, outb.HasValue ? (bool?)(outb == 0) : null };
            }
            return d;
        }

        static string Key(FwRule r) { return (r.Name ?? "") + "|" + (r.Dir ?? "") + "|" + (r.Program ?? "").ToLowerInvariant(); }
        static string Sig(FwRule r)
        {
            // Only these fields count as "changed". Name, direction and program are part of the
            // key, so changing one of them shows as one rule removed and one added.
            return string.Join("|", new[] { r.Enabled, r.Action, r.Protocol, r.LocalPort, r.RemotePort, r.LocalIp, r.RemoteIp, r.Profiles, r.InterfaceTypes });
        }
        static Dictionary<string, FwRule> Index(List<FwRule> list)
        {
            var d = new Dictionary<string, FwRule>(StringComparer.OrdinalIgnoreCase);
            foreach (FwRule r in list) d[Key(r)] = r;       // same name, direction and program: the last one counts
            return d;
        }

        void CompareProfiles(Dictionary<string, bool?[]> was, Dictionary<string, bool?[]> now)
        {
            var own = OwnChanges.Recent(TimeSpan.FromMinutes(2));
            // "policy" or "*" within the last two minutes means Quametix changed profile settings
            // itself, so no profile difference is reported in this poll.
            if (own.Contains("policy") || own.Contains("*")) return;
            foreach (string p in ProfileNames)
            {
                bool?[] a = was[p], b = now[p];
                string name = char.ToUpperInvariant(p[0]) + p.Substring(1);
                if (a[0] == true && b[0] == false)
                {
                    string undo = AutoRestore && Restore("advfirewall set " + p + "profile state on") ? " - Quametix switched it back on" : "";
                    Report("Windows Firewall was switched OFF for the " + name + " profile" + undo, true, "", "");
                    UnderAttack.NoteFirewallSwitchedOff("Windows Firewall was switched off for the " + name + " profile");
                    if (undo.Length > 0) b[0] = true;
                }
                if (a[1] == false && b[1] == true)
                {
                    // firewallpolicy sets inbound and outbound together, so the outbound setting
                    // just read is passed back unchanged.
                    string outPolicy = b[2] == true ? "blockoutbound" : "allowoutbound";
                    string undo = AutoRestore && Restore("advfirewall set " + p + "profile firewallpolicy blockinbound," + outPolicy) ? " - Quametix blocked inbound again" : "";
                    Report("The " + name + " profile was set to ALLOW all inbound connections" + undo, true, "", "");
                    if (undo.Length > 0) b[1] = false;
                }
                if (a[2] == true && b[2] == false)
                    Report("Outbound blocking was switched OFF for the " + name + " profile", true, "", "");
            }
        }

        void CompareRules(Dictionary<string, FwRule> was, Dictionary<string, FwRule> now)
        {
            var own = OwnChanges.Recent(TimeSpan.FromMinutes(2));
            // The window reaches back to the last good rule read, so a stale snapshot is covered
            // however old it is.
            if (OwnChanges.Recent(DateTime.UtcNow - _rulesRead).Contains("*")) return;     // an own import / reset since the last poll
            // A rule is our own when its name contains a recent own-change entry or is contained
            // in one, ignoring case. Empty entries and "policy" never match, and a rule with no
            // name is never our own.
            Func<FwRule, bool> mine = r => !string.IsNullOrEmpty(r.Name) && own.Any(o => o.Length > 0 && o != "policy"
                && ((r.Name).IndexOf(o, StringComparison.OrdinalIgnoreCase) >= 0 || o.IndexOf(r.Name, StringComparison.OrdinalIgnoreCase) >= 0));
            var added = now.Where(kv => !was.ContainsKey(kv.Key)).Select(kv => kv.Value).Where(r => !mine(r)).ToList();
            var removed = was.Where(kv => !now.ContainsKey(kv.Key)).Select(kv => kv.Value).Where(r => !mine(r)).ToList();
            var changed = now.Where(kv => was.ContainsKey(kv.Key) && Sig(was[kv.Key]) != Sig(kv.Value)).Select(kv => kv.Value).Where(r => !mine(r)).ToList();

            // Quametix's ban rules deleted
            var bans = removed.Where(r => (r.Name ?? "").StartsWith(BanStore.RulePrefix, StringComparison.OrdinalIgnoreCase)).ToList();
            // Deleted ban rules are reported once, together, and left out of the per-rule count
            // below.
            removed = removed.Except(bans).ToList();
            if (bans.Count > 0)
                Report("Quametix's ban rules were deleted: " + string.Join(", ", bans.Select(r => r.Name).Distinct().ToArray()), true, bans[0].Name, "");

            int total = added.Count + removed.Count + changed.Count;
            if (total == 0) return;
            // More than 20 changes in one poll give a single summary with no alert. For example,
            // 15 added and 6 removed make 21.
            if (total > ManyAtOnce)
            {
                Report(total + " firewall rules were changed at once (" + added.Count + " added, " + changed.Count + " changed, " + removed.Count + " removed) - an installer, a policy or an import", false, "", "");
                return;
            }
            foreach (FwRule r in added) RuleChange(r, "added");
            foreach (FwRule r in changed) RuleChange(r, "changed");
            foreach (FwRule r in removed) RuleChange(r, "removed");
        }

        void RuleChange(FwRule r, string how)
        {
            bool outbound = string.Equals(r.Dir, "Out", StringComparison.OrdinalIgnoreCase);
            // Only an enabled inbound Allow rule open to any remote address counts as opening the
            // computer. A removed rule never does.
            bool open = !outbound && how != "removed" && string.Equals(r.Action, "Allow", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(r.Enabled, "Yes", StringComparison.OrdinalIgnoreCase)
                        && (string.IsNullOrEmpty(r.RemoteIp) || r.RemoteIp == "Any" || r.RemoteIp == "*");
            string prog = r.Program ?? "";
            bool trusted = prog.Length > 0 && FwTrust.IsTrusted(prog);
            string what = (outbound ? "Outbound rule " : "Firewall rule ") + how + (open ? " that opens this computer to the internet" : " outside Quametix")
                + ": '" + r.Name + "' (" + (r.Action ?? "?") + " " + (r.Protocol ?? "Any") + (string.IsNullOrEmpty(r.LocalPort) || r.LocalPort == "Any" ? "" : " " + r.LocalPort)
                + (string.IsNullOrEmpty(r.RemoteIp) ? "" : ", remote " + r.RemoteIp) + ")"
                + (prog.Length > 0 ? " - by " + prog : "") + (trusted ? FwChangeText.TrustedMark : "");
            // Only an opening rule from a program that is not trusted raises an alert. Everything
            // else is only recorded.
            Report(what, open && !trusted, r.Name, prog);
        }

        static bool Restore(string args)
        {
            string output;
            // A restore counts as done only when netsh exits with 0.
            return FirewallRestore.Netsh(args, out output) == 0;
        }

        void Report(string text, bool alert, string rule, string program)
        {
            var c = new FirewallChange { Utc = DateTime.UtcNow, Alert = alert, Text = text, Rule = rule ?? "", Program = program ?? "" };
            // Only the 500 newest changes are kept; the oldest are dropped first.
            lock (_lock) { _recent.Add(c); if (_recent.Count > Keep) _recent.RemoveRange(0, _recent.Count - Keep); }
            _log("firewall changed outside Quametix: " + text);
            // Failures of the alert or of a subscriber are swallowed, so one bad handler cannot
            // stop the rest of the poll.
            if (alert) try { Alerts.Raise("tamper", text, new Dictionary<string, string> { { "Change", text }, { "Program", program ?? "" } }); } catch { }
            var h = Changed;
            if (h != null) try { h(c); } catch { }
        }
    }
}
