/*
 * Keeps each locked network adapter on its stored network category. A 30-second poll and
 * network-change events both lead into Check, and the events go through a 3-second debounce. Locks
 * are read from EngineSettings entries under KeyPrefix. Check compares them with
 * NetProfile.CategoriesNow and calls NetProfile.SetCategory for Public and Private locks. For
 * Domain locks it restarts the NlaSvc service, rate-limited. Start creates the timers and
 * subscriptions, and Stop removes and disposes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;

namespace WinFwView
{
    /// <summary>
    /// "Lock profiles": remembers a network category per adapter - "Public",
    /// "Private" or "Domain" - and sets it back whenever Windows reports
    /// another one.
    ///
    /// A domain network cannot be forced through the API. So when an adapter
    /// locked on Domain reports another category, Network Location Awareness
    /// is restarted (at most every 10 minutes) so it re-detects the domain.
    /// </summary>
    internal sealed class ProfileGuard
    {
        /// <summary>
        /// The settings key is this prefix plus the adapter id, and Locks strips the prefix again
        /// to recover the id.
        /// </summary>
        public const string KeyPrefix = "ProfileLock.";

        readonly Action<string> _log;
        /// <summary>
        /// _timer polls on a fixed period, while _debounce turns a burst of network events into one
        /// later Check.
        /// </summary>
        Timer _timer, _debounce;
        /// <summary>
        /// Set to 1 while Check runs, so two overlapping timer callbacks never check at the same
        /// time.
        /// </summary>
        int _busy;
        /// <summary>
        /// MinValue lets the first Domain mismatch restart NLA at once.
        /// </summary>
        DateTime _lastNlaRestart = DateTime.MinValue;
        /// <summary>
        /// Keeps the last message per adapter id, so an unchanged mismatch is logged and alerted
        /// only once.
        /// </summary>
        readonly Dictionary<string, string> _lastNote = new Dictionary<string, string>();

        /// <summary>
        /// A null log becomes a no-op, so later _log calls need no null check.
        /// </summary>
        public ProfileGuard(Action<string> log) { _log = log ?? (_ => { }); }

        public void Start()
        {
            // Created disarmed and before the event subscriptions, so the handlers find a timer to
            // re-arm.
            _debounce = new Timer(_ => Check(), null, Timeout.Infinite, Timeout.Infinite);
            // A failed subscription is ignored, and the polling timer below still keeps the lock
            // working.
            try
            {
                NetworkChange.NetworkAddressChanged += OnNetChange;
                NetworkChange.NetworkAvailabilityChanged += OnNetAvail;
            }
            catch { }
            // The first check runs 5 s after Start, then one runs every 30 s.
            _timer = new Timer(_ => Check(), null, 5000, 30000);
        }

        public void Stop()
        {
            try
            {
                NetworkChange.NetworkAddressChanged -= OnNetChange;
                NetworkChange.NetworkAvailabilityChanged -= OnNetAvail;
            }
            catch { }
            if (_timer != null) _timer.Dispose();
            if (_debounce != null) _debounce.Dispose();
        }

        /// <summary>
        /// Each event pushes the debounce back to 3 s from now. Five events within one second give
        /// a single Check 3 s after the last one.
        /// </summary>
        void OnNetChange(object s, EventArgs e) { if (_debounce != null) _debounce.Change(3000, Timeout.Infinite); }
        void OnNetAvail(object s, NetworkAvailabilityEventArgs e) { if (_debounce != null) _debounce.Change(3000, Timeout.Infinite); }

        // ---- the lock list (HKLM settings: adapter id -> "Category|adapter name") ----

        public static Dictionary<string, string[]> Locks()
        {
            // Adapter ids match regardless of case.
            var r = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> kv in EngineSettings.WithPrefix(KeyPrefix))
            {
                // A split limit of 2 keeps a '|' inside the adapter name: "Private|A|B" gives
                // category "Private" and name "A|B". A value with no '|' gets an empty name. The
                // category check is case-sensitive, and any other category is skipped.
                string[] parts = kv.Value.Split(new char[] { '|' }, 2);
                if (parts[0] == "Public" || parts[0] == "Private" || parts[0] == "Domain")
                    r[kv.Key.Substring(KeyPrefix.Length)] = new string[] { parts[0], parts.Length > 1 ? parts[1] : "" };
            }
            return r;
        }

        public static string LockOf(string adapterId)
        {
            string[] v;
            // Returns null for a null id or an unlocked adapter. It rereads the settings on every
            // call.
            return adapterId != null && Locks().TryGetValue(adapterId, out v) ? v[0] : null;
        }

        public static void SetLock(string adapterId, string profile, string name)
        {
            if (string.IsNullOrEmpty(adapterId)) return;
            // A null or empty profile removes the lock. Any other text is stored, but Locks
            // ignores it unless it is one of the three categories.
            if (string.IsNullOrEmpty(profile)) EngineSettings.Remove(KeyPrefix + adapterId);
            else EngineSettings.SetText(KeyPrefix + adapterId, profile + "|" + (name ?? ""));
        }

        // ---- the check ----

        void Check()
        {
            // Exchange returns the previous value, so 1 means another Check is still running and
            // this call simply returns.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            try
            {
                if (!License.Active) return;
                Dictionary<string, string[]> locks = Locks();
                if (locks.Count == 0) return;
                Dictionary<string, string> now = NetProfile.CategoriesNow();
                bool needsDomainPath = false;
                foreach (KeyValuePair<string, string[]> kv in locks)
                {
                    string id = kv.Key, want = kv.Value[0], nm = kv.Value[1], have;
                    if (!now.TryGetValue(id, out have)) continue;        // adapter not up right now
                    // A match clears the stored note, so a later mismatch is reported again.
                    if (have == want) { _lastNote.Remove(id); continue; }
                    if (want == "Domain")
                    {
                        // cannot be forced through the API - Network Location Awareness has to re-detect the domain
                        needsDomainPath = true;
                        Note(id, nm + ": Windows set " + have + " - locked on Domain, asking Windows to re-detect the domain");
                        continue;
                    }
                    // When Windows reports Domain, it is only noted, and SetCategory is not
                    // called.
                    if (have == "Domain") { Note(id, nm + ": Windows authenticated this network as Domain - a domain network cannot be forced to " + want + " (lock kept, check the routing to the domain controller)"); continue; }
                    int hr = NetProfile.SetCategory(id, want);
                    // An hr of 0 means set directly, 1 means set through the network profile, and
                    // anything else is a failure shown as eight hex digits.
                    _log("profile lock: " + nm + " was " + have + " -> set back to " + want + (hr == 0 ? "" : hr == 1 ? " (via the network profile - Windows re-reads it)" : " FAILED (0x" + hr.ToString("X8") + ")"));
                    Alerts.Raise("profile", "Windows changed the profile of " + nm + " to " + have + " - " + (hr == 0 || hr == 1 ? "set back to " + want : "could NOT be set back to " + want),
                        new Dictionary<string, string>{{ "Adapter", nm }, { "Windows set", have }, { "Locked on", want }});
                    if (hr != 0 && hr != 1)
                        ProblemReport.Note("profile-lock",
                            "Profile lock: Windows refused to set a network back to " + want,
                            "ProfileGuard: adapter " + nm + " (" + id + ") was " + have + ", locked on " + want +
                            ".\r\nNetProfile.SetCategory returned HRESULT 0x" + hr.ToString("X8") + ".", null);
                    NetProfile.Invalidate();
                }
                // forcing a domain profile sometimes needs NLA to sample again - restart it once, rate-limited
                if (needsDomainPath && (DateTime.UtcNow - _lastNlaRestart).TotalMinutes >= 10)
                {
                    // The time is stored before the restart, so a failing restart is also limited
                    // to once per 10 minutes.
                    _lastNlaRestart = DateTime.UtcNow;
                    RestartNla();
                }
            }
            catch (Exception ex)
            {
                _log("profile lock: " + ex.Message);
                // The finally below always clears _busy, so a failure does not block later checks.
                ProblemReport.Note("profile-lock-check", "The profile lock check failed", "ProfileGuard.Check failed.", ex);
            }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }

        void Note(string id, string msg)
        {
            string prev;
            // An identical repeat message for the same adapter is dropped.
            if (_lastNote.TryGetValue(id, out prev) && prev == msg) return;
            _lastNote[id] = msg;
            _log("profile lock: " + msg);
            Alerts.Raise("profile", "Profile lock: " + msg, null);
        }

        void RestartNla()
        {
            try
            {
                using (ServiceController sc = new ServiceController("NlaSvc"))
                {
                    // remember the running dependent services and start them back up after
                    var deps = sc.DependentServices.Where(d => d.Status == ServiceControllerStatus.Running).Select(d => d.ServiceName).ToList();
                    // If a stop or start wait times out after 30 s, WaitForStatus throws, and the
                    // outer catch logs it.
                    if (sc.Status != ServiceControllerStatus.Stopped) { sc.Stop(); sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); }
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    // Only dependents that were running before are started again, and a failure on
                    // one service does not stop the others.
                    foreach (string d in deps)
                        try { using (ServiceController c = new ServiceController(d)) { if (c.Status == ServiceControllerStatus.Stopped) c.Start(); } }
                        catch { }
                }
                _log("profile lock: restarted Network Location Awareness to re-detect the domain");
            }
            catch (Exception ex) { _log("profile lock: could not restart Network Location Awareness: " + ex.Message); }
        }
    }
}
