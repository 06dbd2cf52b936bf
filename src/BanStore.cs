using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace WinFwView
{
    // The banned addresses behind the Ban List, the auto-bans and the IPC ban commands. Kept in bans.tsv under
    // %ProgramData%\Quametix and enforced as firewall block rules named "Quametix Ban ..." (both directions).
    // The process that owns the bans (the service, or a window running its own engine) writes the file and the
    // rules; a window in client mode reads the file and sends its changes to the service (Forward).
    public class BanStore
    {
        /// <summary>
        /// WriteRules deletes extra rules carrying this prefix, so no other rule may use it.
        /// </summary>
        public const string RulePrefix = "Quametix Ban ";
        /// <summary>
        /// For example, 1234 bans make 3 rules per direction: 500, 500 and 234 addresses.
        /// </summary>
        const int PerRule = 500;                 // addresses per firewall rule
        const int KeepDays = 30;                 // expired bans are remembered this long (repeat offenders)

        // client mode: sends a change to the service ("ban", "unban", "edit"); returns an error or null
        public static Func<string, Dictionary<string, object>, string> Forward;

        public event Action Changed;
        public event Action<string> OnError;
        public event Action<string> OnInfo;

        readonly bool _owner;
        readonly object _lock = new object();
        readonly List<Ban> _list = new List<Ban>();
        /// <summary>
        /// Replaced wholesale by Rebuild and read under _lock by IsBanned.
        /// </summary>
        List<byte[][]> _ranges = new List<byte[][]>();     // active bans as [lo, hi]
        /// <summary>
        /// The bans in force at the last Rebuild. Expire compares against it to notice bans that
        /// have just ended.
        /// </summary>
        HashSet<string> _activeKeys = new HashSet<string>();
        bool _dirty, _rulesDirty;
        DateTime _fileStamp = DateTime.MinValue;
        string _lastError;
        readonly Timer _timer;

        static string FilePath { get { return Path.Combine(EngineSettings.AppDir, "bans.tsv"); } }

        // owner = this process enforces the bans (writes the file and the firewall rules)
        public BanStore(bool owner)
        {
            _owner = owner;
            Load();
            // The owner always rewrites the rules at start, so the firewall matches the file.
            if (_owner) lock (_lock) { Expire(); _rulesDirty = true; }
            _timer = new Timer(delegate { Tick(); }, null, 2000, 2000);
        }

        // ---- reading ----

        // the bans in force
        public List<Ban> Active { get { lock (_lock) return _list.Where(b => !b.Removed && !b.Expired).ToList(); } }
        // every record, removed ones waiting for the next Flush included
        public List<Ban> Entries { get { lock (_lock) return _list.ToList(); } }

        public bool IsBanned(string ip)
        {
            string c = NetProfile.Canon(ip);
            IPAddress a;
            if (c == null || !IPAddress.TryParse(c, out a)) return false;
            byte[] b = a.GetAddressBytes();
            lock (_lock)
                foreach (byte[][] r in _ranges)
                    if (r[0].Length == b.Length && ScanExceptions.Cmp(b, r[0]) >= 0 && ScanExceptions.Cmp(b, r[1]) <= 0) return true;
            return false;
        }

        // ---- changes ----

        // expiry: 'h' hour, 'd' day, 'w' week, 'm' month, anything else never. Returns an error or null.
        public string Add(string ip, char expiry, string reason)
        {
            if (!_owner) return Send("ban", new Dictionary<string, object> { { "ip", ip }, { "expiry", expiry.ToString() }, { "reason", reason } });
            string key = Norm(ip);
            if (key == null) return Fail("\"" + ip + "\" is not a valid address or range");
            string stop = Refuse(key);
            if (stop != null) return Fail(stop);
            int hours = HoursOf(expiry.ToString());
            lock (_lock)
            {
                Ban old = Find(key);
                // For a ban still in force, only the expiry (counted from now) and a non-empty
                // reason change; Offense stays the same.
                if (old != null && !old.Removed && !old.Expired)
                {
                    old.Expires = hours == 0 ? (DateTime?)null : DateTime.UtcNow.AddHours(hours);
                    if (!string.IsNullOrEmpty(reason)) old.Reason = reason;
                    Touched();
                    return null;
                }
                // A removed or expired record is replaced, and the new ban counts one more
                // offense.
                _list.Remove(old);
                _list.Add(new Ban { Ip = key, Banned = DateTime.UtcNow, Expires = hours == 0 ? (DateTime?)null : DateTime.UtcNow.AddHours(hours),
                                    Reason = reason ?? "", Offense = old != null ? old.Offense + 1 : 1 });
                Touched();
            }
            // Called outside the lock because it reaches EventStore and the handlers.
            Recorded(key, reason, BanLength(hours), false);
            return null;
        }

        // an automatic ban; its length is the setting, one step longer for a repeat offender and at least a
        // month in Under Attack mode. Returns the length as text, or null when nothing was banned (already
        // banned, whitelisted, this computer's own address).
        public string AddAuto(string ip, string reason)
        {
            if (!_owner) return null;
            string key = Norm(ip);
            if (key == null || Refuse(key) != null) return null;
            int hours;
            lock (_lock)
            {
                // Only the first address of a range is checked. The lock is re-entrant, so
                // IsBanned may take it again.
                if (IsBanned(key.Split('-')[0])) return null;
                Ban old = Find(key);
                // Offense grows only after an earlier auto-ban; after a manual ban it starts again
                // at 1.
                int offense = old != null && old.Auto ? old.Offense + 1 : 1;
                hours = EngineSettings.AutoBanHours;
                int[] steps = EngineSettings.BanHourChoices.Where(h => h > 0).ToArray();
                // Each repeat steps to the next longer choice. With choices 1, 24, 168 and 720 and
                // a setting of 24, a third offense gets 720. Forever (0) stays forever, and the
                // longest choice is the ceiling.
                for (int i = 1; i < offense && hours != 0; i++)
                {
                    int next = steps.FirstOrDefault(h => h > hours);
                    hours = next > 0 ? next : steps[steps.Length - 1];
                }
                hours = UnderAttack.BanHours(hours);
                if (old != null) _list.Remove(old);
                _list.Add(new Ban { Ip = key, Banned = DateTime.UtcNow, Expires = hours == 0 ? (DateTime?)null : DateTime.UtcNow.AddHours(hours),
                                    Reason = reason ?? "", Auto = true, Offense = offense });
                Touched();
            }
            string len = BanLength(hours);
            Recorded(key, reason, len, true);
            return len;
        }

        public string Remove(string ip)
        {
            if (!_owner) return Send("unban", new Dictionary<string, object> { { "ip", ip } });
            lock (_lock)
            {
                // Looks up the spelling as given first, then the normalized key.
                Ban b = Find(ip) ?? Find(Norm(ip));
                if (b == null || b.Removed) return null;
                // Only marked here. WriteRules drops the record once the rules have been
                // rewritten.
                b.Removed = true;
                Touched();
            }
            Info("unbanned " + ip);
            return null;
        }

        // changes a ban: its address/range, reason (null = keep), length ("h","d","w","m","never", "keep") and
        // optionally resets its attempt count. Returns an error or null.
        public string Edit(string ip, string newIp, string reason, string length, bool reset)
        {
            if (!_owner)
            {
                var a = new Dictionary<string, object> { { "ip", ip }, { "new", newIp }, { "expiry", length }, { "reset", reset ? "1" : "0" } };
                if (reason != null) a["reason"] = reason;           // no reason sent = keep it
                return Send("edit", a);
            }
            // With no newIp the ban keeps its address, and key is the old one.
            string key = Norm(string.IsNullOrEmpty(newIp) ? ip : newIp);
            if (key == null) return "\"" + newIp + "\" is not a valid address or range";
            lock (_lock)
            {
                Ban b = Find(ip);
                if (b == null || b.Removed) return "there is no ban of " + ip;
                if (key != b.Ip)
                {
                    string stop = Refuse(key);
                    if (stop != null) return stop;
                    // The new range must not overlap any other ban in force.
                    Ban other = _list.FirstOrDefault(x => x != b && !x.Removed && !x.Expired && RangesOverlap(key, x.Ip));
                    if (other != null) return "this range overlaps the existing ban of " + other.Ip;
                    b.Ip = key;
                }
                if (reason != null) b.Reason = reason;
                if (!string.IsNullOrEmpty(length) && length != "keep")
                {
                    int h = HoursOf(length);
                    // The new length counts from the original ban time, not from now. A ban made 3
                    // days ago set to "w" has 4 days left.
                    b.Expires = h == 0 ? (DateTime?)null : UtcTime.ToUtc(b.Banned).AddHours(h);
                }
                if (reset) { b.Attempts = 0; b.LastAttempt = null; }
                Touched();
            }
            return null;
        }

        // a banned address tried again
        public void NoteAttempt(string ip)
        {
            string c = NetProfile.Canon(ip);
            if (c == null) return;
            lock (_lock)
            {
                // The first ban in force whose range contains the address.
                Ban b = _list.FirstOrDefault(x => !x.Removed && !x.Expired && Contains(x.Ip, c));
                if (b == null) return;
                b.Attempts++; b.LastAttempt = DateTime.UtcNow;
                // Only the file is rewritten; attempts do not touch the firewall rules.
                _dirty = true;
            }
        }

        public bool ResetAttempts(string ip)
        {
            return Edit(ip, ip, null, "keep", true) == null;
        }

        // the whitelist entry that protects the address from a ban, or null
        public string WhitelistBlocking(string ip)
        {
            byte[] lo, hi;
            string key = Norm(ip);
            if (key == null || !ScanExceptions.ParseRange(key, out lo, out hi)) return null;
            foreach (string e in ScanExceptions.Entries)
            {
                // A "group:" entry is expanded into its comma-separated members. An unresolved
                // group contributes nothing.
                IEnumerable<string> parts = e.StartsWith("group:", StringComparison.OrdinalIgnoreCase)
                    ? (IpGroups.Resolve(e.Substring(6).Trim()) ?? "").Split(',') : new[] { e };
                foreach (string p in parts)
                {
                    byte[] l2, h2;
                    // Any overlap counts: a range touching one whitelisted address is refused.
                    if (ScanExceptions.ParseRange(p.Trim(), out l2, out h2) && l2.Length == lo.Length
                        && ScanExceptions.Cmp(h2, lo) >= 0 && ScanExceptions.Cmp(l2, hi) <= 0) return e;
                }
            }
            return null;
        }

        // writes pending changes to the file and the firewall rules now
        public void Flush()
        {
            if (!_owner) return;
            bool changed;
            lock (_lock)
            {
                changed = Expire();
                if (_dirty) Save();
                if (_rulesDirty) WriteRules();
            }
            if (changed) Raise();
        }

        // ---- addresses ----

        // one spelling for an address, range or subnet: "a" or "lo-hi"; null if it is none of them
        public static string Norm(string s)
        {
            byte[] lo, hi;
            if (!ScanExceptions.ParseRange(s, out lo, out hi)) return null;
            string a = new IPAddress(lo).ToString().ToLowerInvariant(), b = new IPAddress(hi).ToString().ToLowerInvariant();
            return ScanExceptions.Cmp(lo, hi) == 0 ? a : a + "-" + b;
        }

        // the key of the range from..to (to null = one address); throws with a message when it is not valid
        public static string RangeKey(string from, string to)
        {
            string key = Norm(string.IsNullOrEmpty(to) ? from : from + "-" + to);
            if (key == null) throw new ArgumentException("\"" + from + (string.IsNullOrEmpty(to) ? "" : "-" + to) + "\" is not a valid address or range.");
            return key;
        }

        public static bool RangesOverlap(string a, string b)
        {
            byte[] l1, h1, l2, h2;
            if (!ScanExceptions.ParseRange(a, out l1, out h1) || !ScanExceptions.ParseRange(b, out l2, out h2) || l1.Length != l2.Length) return false;
            return ScanExceptions.Cmp(h1, l2) >= 0 && ScanExceptions.Cmp(l1, h2) <= 0;
        }

        static bool Contains(string range, string ip)
        {
            byte[] lo, hi, a, b;
            if (!ScanExceptions.ParseRange(range, out lo, out hi) || !ScanExceptions.ParseRange(ip, out a, out b) || a.Length != lo.Length) return false;
            return ScanExceptions.Cmp(a, lo) >= 0 && ScanExceptions.Cmp(a, hi) <= 0;
        }

        // ---- inside ----

        static int HoursOf(string code)
        {
            // An unknown code, "never" or an empty one gives 0, meaning no expiry.
            switch ((code ?? "").Trim().ToLowerInvariant())
            {
                case "h": return 1;
                case "d": return 24;
                case "w": return 168;
                case "m": return 720;
            }
            return 0;
        }

        static string BanLength(int hours) { return EngineSettings.BanLengthText(hours); }

        Ban Find(string ip)
        {
            if (ip == null) return null;
            // A record still in force wins over a removed one with the same key.
            return _list.FirstOrDefault(b => string.Equals(b.Ip, ip, StringComparison.OrdinalIgnoreCase) && !b.Removed)
                ?? _list.FirstOrDefault(b => string.Equals(b.Ip, ip, StringComparison.OrdinalIgnoreCase));
        }

        // why the range must not be banned: the whitelist or this computer's own address
        string Refuse(string key)
        {
            string wl = WhitelistBlocking(key);
            if (wl != null) return key + " is whitelist protected (" + wl + ")";
            byte[] lo, hi;
            if (ScanExceptions.ParseRange(key, out lo, out hi))
            {
                // If the own-address check throws, it is skipped.
                try { if (NetProfile.OwnInRange(lo, hi)) return key + " contains an address of this computer"; } catch { }
                // Any IPv4 range starting at 127.x is refused. For IPv6 only the single loopback
                // address is.
                if (lo.Length == 4 && lo[0] == 127) return key + " is a loopback address";
                if (lo.Length == 16 && ScanExceptions.Cmp(lo, hi) == 0 && IPAddress.IsLoopback(new IPAddress(lo))) return key + " is a loopback address";
            }
            return null;
        }

        string Send(string cmd, Dictionary<string, object> args)
        {
            var f = Forward;
            string err = f == null ? "the Quametix Protection service is not reachable" : f(cmd, args);
            if (err != null) Error(err);
            else ThreadPool.QueueUserWorkItem(delegate { Thread.Sleep(300); Reload(); });
            return err;
        }

        string Fail(string msg) { Error(msg); return msg; }

        /// <summary>
        /// Must be called under _lock. Raise is queued so handlers never run inside the lock.
        /// </summary>
        void Touched()
        {
            _dirty = _rulesDirty = true;
            Rebuild();
            ThreadPool.QueueUserWorkItem(delegate { Raise(); });
        }

        void Rebuild()
        {
            var r = new List<byte[][]>();
            var keys = new HashSet<string>();
            foreach (Ban b in _list)
            {
                byte[] lo, hi;
                if (!b.Removed && !b.Expired && ScanExceptions.ParseRange(b.Ip, out lo, out hi)) { r.Add(new[] { lo, hi }); keys.Add(b.Ip); }
            }
            _ranges = r; _activeKeys = keys;
        }

        // ends the bans whose time is up and forgets old ones; true when something changed
        bool Expire()
        {
            bool changed = false;
            foreach (Ban b in _list.ToList())
            {
                if (b.Removed) continue;
                // An end is reported once, while the ban is still in _activeKeys; Rebuild then
                // drops it.
                if (b.Expired && _activeKeys.Contains(b.Ip))
                { changed = true; Info("ban of " + b.Ip + " ended"); }
                // Expired bans are kept KeepDays so AddAuto can count repeat offenses. Bans that
                // never expire are never forgotten.
                if (b.Expires.HasValue && (DateTime.UtcNow - UtcTime.ToUtc(b.Expires.Value)).TotalDays > KeepDays) { _list.Remove(b); _dirty = true; }
            }
            if (changed) { _dirty = _rulesDirty = true; Rebuild(); }
            return changed;
        }

        void Recorded(string ip, string reason, string length, bool auto)
        {
            try { EventStore.Add("ban", ip, 0, null, null, reason ?? "", (auto ? "auto-banned (" : "banned (") + length + ")", true, 0); } catch { }
            Info((auto ? "auto-banned " : "banned ") + ip + " (" + length + "): " + reason);
        }

        void Tick()
        {
            try
            {
                // The owner reloads only with nothing unsaved, so its own pending changes are not
                // overwritten by the file.
                if (_owner && !_dirty) Reload();        // the service beside this window may have changed the list
                if (_owner) Flush();
                else Reload();
            }
            catch (Exception ex) { Error(ex.Message); }
        }

        // client mode: read the file again when the service changed it
        void Reload()
        {
            DateTime stamp;
            try { if (!File.Exists(FilePath)) return; stamp = File.GetLastWriteTimeUtc(FilePath); } catch { return; }
            bool changed;
            lock (_lock)
            {
                changed = stamp != _fileStamp;
                // After taking over another process's changes, the owner rewrites the rules too.
                if (changed) { Load(); if (_owner) _rulesDirty = true; }
                else { changed = _list.Any(b => b.Expired && !b.Removed && _activeKeys.Contains(b.Ip)); if (changed) Rebuild(); }
            }
            if (changed) Raise();
        }

        void Load()
        {
            lock (_lock)
            {
                try
                {
                    var list = new List<Ban>();
                    if (File.Exists(FilePath))
                    {
                        _fileStamp = File.GetLastWriteTimeUtc(FilePath);
                        foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                        {
                            string[] f = line.Split('\t');
                            // Lines with fewer than 8 fields, or starting with "#", are skipped.
                            // Rows with a bad address or ban stamp are dropped.
                            if (f.Length < 8 || f[0].StartsWith("#")) continue;
                            string ip = Norm(f[0]);
                            DateTime banned = UtcTime.FromStamp(f[1]);
                            if (ip == null || banned == DateTime.MinValue) continue;
                            DateTime exp = UtcTime.FromStamp(f[2]);
                            int n, off;
                            int.TryParse(f[5], out n); int.TryParse(f[7], out off);
                            DateTime last = UtcTime.FromStamp(f[6]);
                            list.Add(new Ban { Ip = ip, Banned = banned, Expires = exp == DateTime.MinValue ? (DateTime?)null : exp, Reason = f[3],
                                               Auto = f[4] == "1", Attempts = n, LastAttempt = last == DateTime.MinValue ? (DateTime?)null : last, Offense = Math.Max(1, off) });
                        }
                    }
                    // The list is replaced only after the whole file was read; a read error keeps
                    // the old list.
                    _list.Clear(); _list.AddRange(list);
                    Rebuild();
                }
                catch (Exception ex) { Error("cannot read " + FilePath + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// A tab or line break would break the row layout.
        /// </summary>
        static string Tsv(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }

        void Save()
        {
            try
            {
                // Removed records never reach the file. They leave memory here only when the rules
                // are already up to date.
                _list.RemoveAll(b => b.Removed && !_rulesDirty);
                var sb = new StringBuilder("# Quametix bans: address/range, banned, expires, reason, auto, attempts, last attempt, offense\r\n");
                foreach (Ban b in _list.Where(x => !x.Removed))
                    sb.Append(b.Ip).Append('\t').Append(UtcTime.Stamp(b.Banned)).Append('\t').Append(b.Expires.HasValue ? UtcTime.Stamp(b.Expires.Value) : "")
                      .Append('\t').Append(Tsv(b.Reason)).Append('\t').Append(b.Auto ? "1" : "0").Append('\t').Append(b.Attempts.ToString(CultureInfo.InvariantCulture))
                      .Append('\t').Append(b.LastAttempt.HasValue ? UtcTime.Stamp(b.LastAttempt.Value) : "").Append('\t').Append(b.Offense.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
                string tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);   // a reader never sees the list missing
                else File.Move(tmp, FilePath);
                // Stores its own write time so Reload does not take this save for an outside
                // change.
                _fileStamp = File.GetLastWriteTimeUtc(FilePath);
                _dirty = false;
            }
            catch (Exception ex) { Error("cannot save the ban list: " + ex.Message); }
        }

        // the firewall side: "Quametix Ban in N" / "Quametix Ban out N", PerRule addresses each
        void WriteRules()
        {
            // Cleared first. A failed rule write is only tried again when something marks the
            // rules dirty again.
            _rulesDirty = false;
            _list.RemoveAll(b => b.Removed);
            // Expired bans still being remembered are left out of the rules.
            List<string> ips = _list.Where(b => !b.Expired).Select(b => b.Ip).ToList();
            int chunks = (ips.Count + PerRule - 1) / PerRule;
            string err = null;
            for (int i = 0; i < chunks; i++)
            {
                string addr = string.Join(",", ips.Skip(i * PerRule).Take(PerRule).ToArray());
                foreach (bool inbound in new[] { true, false })
                    if (!FwApi.SetBlockRule(RuleName(inbound, i + 1), inbound, addr, "Addresses banned by Quametix (Ban List)", "Quametix"))
                        err = FwApi.LastError ?? "cannot write the firewall rule";
            }
            try
            {
                foreach (string name in FwApi.RulesWithPrefix(RulePrefix).Keys.ToList())
                {
                    int n;
                    string tail = name.Substring(RulePrefix.Length);
                    int sp = tail.LastIndexOf(' ');
                    // Rules numbered up to chunks are kept; higher or unparsable numbers are
                    // deleted. With no bans, every rule is deleted.
                    if (sp > 0 && int.TryParse(tail.Substring(sp + 1), out n) && n <= chunks) continue;
                    FwApi.DeleteRule(name);
                }
            }
            catch { }
            // The same error is reported once until it changes or clears.
            if (err != null) { if (err != _lastError) Error("firewall: " + err); }
            _lastError = err;
        }

        public static string RuleName(bool inbound, int n) { return RulePrefix + (inbound ? "in " : "out ") + n; }

        /// <summary>
        /// Handler exceptions are swallowed so a failing handler cannot stop the timer or a change.
        /// </summary>
        void Raise() { var h = Changed; if (h != null) try { h(); } catch { } }
        void Error(string m) { var h = OnError; if (h != null) try { h(m); } catch { } }
        void Info(string m) { var h = OnInfo; if (h != null) try { h(m); } catch { } }
    }
}
