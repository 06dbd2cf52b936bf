/*
 * Builds the main window's dashboard in three stages. RefreshOverview snapshots cheap state on the
 * UI thread into an OvData and copies today's entries from the shared login-failure and
 * firewall-change lists under their locks. A background thread then runs GatherOverview, which
 * fills the remaining counts, preferring the event database when its file exists and using the
 * live memory otherwise. ApplyOverview runs back on the UI thread through BeginInvoke and turns
 * that OvData into card captions, values, stripes and the banner. The _ovBusy and _ovAgain flags
 * keep one run going at a time and queue a single follow-up run. Timer and key handlers for the
 * other panels follow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WinFwView {
public partial class MainForm : Form {
    /// <summary>
    /// Entry point for refreshing the dashboard; it returns at once and the cards change later,
    /// when the background pass posts its result.
    /// </summary>
    void RefreshOverview() {
        // Returns quietly before the overview exists or while the window has no handle, since the
        // result could not be posted back with BeginInvoke.
        if (_overview == null || !IsHandleCreated) return;
        // Never more than one run at a time, but never discard a request either:
        // if the previous run is still going, it refreshes again when it is done.
        if (_ovBusy) { _ovAgain = true; return; }
        // _ovAt records when this run started; _ovBusy stays set until ApplyOverview has run on
        // the UI thread.
        _ovBusy = true; _ovAt = DateTime.UtcNow;
        var d = new OvData();
        try {
            d.Pro = License.Has("server");
            d.LicOk = License.Active;
            d.LicText = License.StateText;
            d.Attack = UnderAttack.Active;
            d.Until = UnderAttack.UntilText;
            d.Ports = UnderAttack.Ports;
            _ovAttack = d.Attack;
            d.Tamper = TamperGuard.On;
            d.GuardOn = _guardOn;
            // A prompt currently on screen counts as pending too, so one question being shown plus
            // two queued gives 3.
            lock (_asking) { d.Pending = _askQueue.Count + (_promptShowing ? 1 : 0); }
            // Counts outbound-guard entries whose first field starts with "Allow"; any failure
            // leaves Allowed at zero rather than failing the whole snapshot.
            try { d.Allowed = _guard.Entries.Count(x => x[0].StartsWith("Allow")); } catch { }
            d.HasWeb = HasTreeNode("web");
        } catch { }
        // Start of the local day expressed in UTC, which is the unit the Utc fields of the
        // in-memory entries are compared against.
        var today = UtcTime.ToUtc(DateTime.Today);
        var bans = _bans.Active;
        // Keeps only entries seen from two minutes before the window opened and not before today's
        // start. The copy is taken under the lock so the background thread never touches the
        // shared list.
        List<LoginFailure> mem; lock (_loginsSeen) mem = _loginsSeen.Where(x => x.Utc >= _opened.AddMinutes(-2) && x.Utc >= today).ToList();
        List<FirewallChange> fwMem; lock (_fwChanges) fwMem = _fwChanges.Where(x => x.Utc >= _opened.AddMinutes(-2) && x.Utc >= today).ToList();
        // Direct Win32 lookups can briefly block - never on the UI thread
        new Thread(delegate () {
            // A failing gather still falls through to ApplyOverview, so the cards show whatever
            // was filled in before the failure.
            try { GatherOverview(d, bans, mem, fwMem); } catch { }
            // The database is a shared connection; close the slower lookups on the
            // way out so their connection returns to the pool
            try { EventStore.CloseThread(); } catch { }
            // Once the form is gone, nothing is posted back and the thread ends.
            if (IsDisposed) return;
            // _ovBusy is cleared only on the UI thread after the cards are applied. A request that
            // arrived meanwhile triggers exactly one new run. If BeginInvoke throws, the flag is
            // cleared here so later refreshes are not blocked forever.
            try { if (IsHandleCreated) BeginInvoke(new MethodInvoker(delegate () { ApplyOverview(d); _ovBusy = false; if (_ovAgain) { _ovAgain = false; RefreshOverview(); } })); } catch { _ovBusy = false; }
        }) { IsBackground = true, Name = "Quametix overview" }.Start();
        // First check 15 seconds in - the first pass can spawn netsh and comobj
        // processes, and doing it on the start-up path happens when the tray icon
        // is not there yet
        if ((_chkAt == DateTime.MinValue || (DateTime.UtcNow - _chkAt).TotalHours >= 6) && (DateTime.UtcNow - _opened).TotalSeconds > 15) StartBackgroundCheck();
    }

    /// <summary>
    /// Runs on the background thread and writes only into d. It starts from the bans and memory
    /// copies passed in, then overwrites most figures with database totals when the database file
    /// is there.
    /// </summary>
    void GatherOverview(OvData d, List<Ban> bans, List<LoginFailure> mem, List<FirewallChange> fwMem) {
        // The local calendar day. It feeds Stamp for the events table, the yyyy-MM-dd keys of the
        // counters table and the UTC cut-off for bans.
        DateTime day = DateTime.Today;
        string today = EventStore.Stamp(day);
        var todayUtc = UtcTime.ToUtc(day);
        try {
            // A null status means the service is not installed; any exception leaves both service
            // flags false.
            var st = EngineIpc.ServiceStatus();
            d.SvcInstalled = st != null;
            d.SvcRunning = st == ServiceControllerStatus.Running;
        } catch { }
        d.ActiveBans = bans.Count;
        // Ban times go through ToUtc before the comparison, so bans made before local midnight do
        // not count as today's.
        var bannedToday = bans.Where(delegate (Ban b) { return UtcTime.ToUtc(b.Banned) >= todayUtc; }).Select(b => b.Ip).ToList();
        d.BannedToday = bannedToday.Count;

        // Live memory first, so the card is never empty and a lost or locked
        // database cannot blank it. The database replaces this when it holds the
        // day - either as strings (IPC) or directly (the in-engine service)
        var loginIps = new Dictionary<string, bool>();
        int loginEvents = 0;
        foreach (var f in mem) {
            // Failures whose service starts with "Web (" go to the web card only and never into
            // the password-attack figures.
            if ((f.Service ?? "").StartsWith("Web (")) { d.Web++; if (f.Banned) d.WebBanned++; continue; }
            loginEvents++;
            string ip = f.Ip ?? "";
            bool b0;
            // TryGetValue leaves b0 false for an address seen for the first time. An address
            // counts as banned if any of its failures was banned, e.g. failures marked false and
            // then true give true.
            loginIps.TryGetValue(ip, out b0);
            loginIps[ip] = b0 || f.Banned;
        }
        // Firewall changes made by other programs - live memory first, the
        // database replaces it below when it holds the day
        foreach (var ch in fwMem.OrderByDescending(delegate (FirewallChange v) { return v.Time; })) {
            var row = MakeFwRow(ch.Time, ch.Text, ch.Alert ? 1 : 0, ch.Program, ch.Rule);
            d.FwChanges++;
            if (row.Trusted) d.FwTrusted++;
            if (row.Serious) { d.FwAlerts++; if (d.FwAlert.Length == 0) d.FwAlert = ch.Text; }
        }
        // The database holds the whole day - read it directly here, on the
        // background thread.
        // In-engine: read the database directly. Otherwise skip it unless the file
        // really exists - the IPC method must never create an empty database of the
        // day as a side effect of reading
        bool direct = false;
        // File.Exists is checked first because the IPC path must not create an empty database just
        // by reading it.
        try { direct = EventStore.Available && File.Exists(EventStore.DbFile); } catch { }
        if (direct) {
            try {
                Func<object,string> S = delegate (object o) { return o == null ? "" : o.ToString(); };
                string[] days = new string[7];
                // days[6] is today and days[0] six days earlier, as yyyy-MM-dd strings, so a row's
                // day value can be matched with Array.IndexOf.
                for (int i = 0; i < 7; i++) days[i] = day.AddDays(i - 6).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                long[] counts = new long[7];
                foreach (var r in EventStore.Query("SELECT day, n FROM counters WHERE name='inbound_blocked' AND day>=?", days[0])) {
                    // Rows for days outside the seven-day window are skipped; several rows for the
                    // same day are added together.
                    int i = Array.IndexOf(days, S.Invoke(r["day"])); if (i < 0) continue;
                    counts[i] += EventStore.Long(r["n"]);
                }
                // The blocked counter wins whenever any of the seven days has a value. Otherwise
                // the week is rebuilt from counted detection events, and the attacks card then
                // says "detected" rather than "blocked".
                d.FromCounter = counts.Any(delegate (long x) { return x > 0; });
                // Fall back to events only if the counter has nothing for the period
                if (!d.FromCounter) foreach (var r in EventStore.Query(
                    "SELECT day, COUNT(*) AS n FROM events WHERE kind IN ('scan','trap','login','web','flood') AND t>=? GROUP BY day",
                    EventStore.Stamp(day.AddDays(-6)))) {
                    int i = Array.IndexOf(days, S.Invoke(r["day"])); if (i < 0) continue;
                    counts[i] += EventStore.Long(r["n"]);
                }
                d.Week = counts;
                // counts[6] is today's figure; History tells ApplyOverview the database answered.
                d.Attacks = counts[6]; d.History = true;
                // 'ban' event IPs carry a (/32) mask; count each address once
                bannedToday = EventStore.Query("SELECT DISTINCT ip FROM events WHERE kind='ban' AND t>=?", today)
                    .Select(r => S.Invoke(r["ip"])).Where(x => x.Length > 0).ToList();
                // Replaces the count taken from the in-memory ban list with the distinct banned
                // addresses recorded in the database since the start of today.
                d.BannedToday = bannedToday.Count;
                // The memory-built login figures are dropped so that the database totals replace
                // them rather than being added to them.
                loginIps.Clear(); loginEvents = 0;
                foreach (var r in EventStore.Query(
                    "SELECT ip, COUNT(*) AS n, MAX(banned) AS b FROM events WHERE kind='login' AND t>=? GROUP BY ip", today)) {
                    loginEvents += (int)EventStore.Long(r["n"]);
                    // MAX(banned) above zero marks the address as banned if any of its failures
                    // was.
                    loginIps[S.Invoke(r["ip"])] = EventStore.Long(r["b"]) > 0;
                }
                foreach (var r in EventStore.Query(
                    "SELECT COUNT(*) AS n, SUM(banned) AS b FROM events WHERE kind='web' AND t>=?", today)) {
                    d.Web = (int)EventStore.Long(r["n"]); d.WebBanned = (int)EventStore.Long(r["b"]);
                }
                var fwRows = EventStore.Query(
                    "SELECT t, detail, severity, service, user FROM events WHERE kind='fwchange' AND t>=? ORDER BY t DESC", today);
                // The firewall figures from memory are reset and recounted only when the database
                // has rows for today; with no rows, the live-memory counts stay.
                if (fwRows.Count > 0) {
                    d.FwChanges = 0; d.FwAlerts = 0; d.FwTrusted = 0; d.FwAlert = "";
                    foreach (var ch in fwRows) {
                        string txt = S.Invoke(ch["detail"]);
                        d.FwChanges++;
                        // Severity is passed where the memory path passes 1 or 0 for its alert
                        // flag.
                        var row = MakeFwRow(EventStore.When(ch["t"]), txt, (int)EventStore.Long(ch["severity"]), S.Invoke(ch["service"]), S.Invoke(ch["user"]));
                        if (row.Trusted) d.FwTrusted++;
                        if (row.Serious) { d.FwAlerts++; if (d.FwAlert.Length == 0) d.FwAlert = txt; }
                    }
                }
                // How far back the history goes - for "attacks blocked (since X)"
                foreach (string q in new string[] { "SELECT MIN(day) AS d FROM counters", "SELECT MIN(day) AS d FROM events" }) {
                    // Both tables are asked for their earliest day, and the earlier of the two
                    // parsed values becomes HistStart. A missing or unparsable value leaves it
                    // unchanged.
                    string md = EventStore.Query(q).Select(delegate (Dictionary<string, object> r) { return r.ContainsKey("d") ? S.Invoke(r["d"]) : ""; }).FirstOrDefault() ?? "";
                    DateTime hd;
                    if (DateTime.TryParseExact(md, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out hd)
                        && (!d.HistStart.HasValue || hd < d.HistStart.Value)) d.HistStart = hd;
                }
                if (d.Pro) {
                    // ms is the first day of the previous month and me the first day of the
                    // current one, so the range is the whole previous month; in January it rolls
                    // back into the previous year.
                    DateTime ms = new DateTime(day.Year, day.Month, 1).AddMonths(-1), me = ms.AddMonths(1);
                    // The month name comes from the invariant culture, so it is English whatever
                    // the user's locale is.
                    d.Month = CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(ms.Month);
                    string mf = ms.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), mt = me.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    // What the reports would put on the page: the month's blocked
                    // counter, and failing that the detected incidents
                    d.MonthAttacks = EventStore.Long(EventStore.Query("SELECT SUM(n) AS n FROM counters WHERE name='inbound_blocked' AND day>=? AND day<?", mf, mt).Select(r => r["n"]).FirstOrDefault());
                    d.MonthUnit = "attacks blocked";
                    // MonthHas is true when either table has any row in the month, even when the
                    // blocked counter sums to zero.
                    d.MonthHas = EventStore.Long(EventStore.Query("SELECT COUNT(*) AS n FROM counters WHERE day>=? AND day<?", mf, mt).Select(r => r["n"]).FirstOrDefault())
                        + EventStore.Long(EventStore.Query("SELECT COUNT(*) AS n FROM events WHERE day>=? AND day<?", mf, mt).Select(r => r["n"]).FirstOrDefault()) > 0;
                    // With no blocked counter for the month, the card falls back to counting
                    // detection events between the month's timestamps and relabels the unit.
                    if (d.MonthAttacks == 0) {
                        d.MonthAttacks = EventStore.Long(EventStore.Query(
                            "SELECT COUNT(*) AS n FROM events WHERE kind IN ('scan','trap','login','web','flood') AND t>=? AND t<?",
                            EventStore.Stamp(ms), EventStore.Stamp(me)).Select(r => r["n"]).FirstOrDefault());
                        d.MonthUnit = "attacks detected";
                    }
                }
            } catch { }
        }
        // Logins is the number of failure events, not the number of addresses.
        d.Logins = loginEvents;
        foreach (var kv in loginIps) {
            string ip = kv.Key;
            // Empty and "-" addresses are counted as events but not as sources.
            if (ip.Length == 0 || ip == "-") continue;
            // Private addresses go to the LAN figure only, so they never count toward LoginIps or
            // LoginBanned.
            if (NetProfile.IsPrivate(ip)) { d.LoginLan++; continue; }
            d.LoginIps++;
            // An address also counts as banned if it is banned now, even when none of its recorded
            // failures was.
            if (kv.Value || _bans.IsBanned(ip)) d.LoginBanned++;
        }
        // The countries of today's banned attackers
        try {
            var countries = new Dictionary<string, int>();
            // At most 150 distinct banned entries are looked up, which bounds the number of
            // country lookups.
            foreach (var ip in bannedToday.Distinct().Take(150)) {
                // Strips a mask suffix, so an entry written as address/32 is looked up as the bare
                // address.
                string bare = ip; int s2 = bare.IndexOf('/');
                if (s2 > 0) bare = bare.Substring(0, s2);
                if (bare.IndexOf('-') >= 0) continue; // a range covers many addresses
                IPAddress parsed;
                if (!IPAddress.TryParse(bare, out parsed)) continue;
                // An empty country skips the address, so unresolved ones do not appear as a blank
                // entry in the list.
                string c = Whois.Country(bare);
                if (c.Length == 0) continue;
                int n; countries.TryGetValue(c, out n);
                countries[c] = n + 1;
            }
            // Three most frequent countries, joined with commas; ties keep the order in which they
            // were first counted.
            d.Countries = string.Join(", ", countries.OrderByDescending(kv => kv.Value).Take(3).Select(kv => kv.Key).ToArray());
        } catch { }
        if (d.Pro) {
            try {
                var all = Incidents.All();
                // Every status other than "closed" counts as open, including review states.
                var open = all.Where(i => i.Status != "closed").ToList();
                d.IncOpen = open.Count;
                d.IncReview = open.Count(i => i.NeedsReview);
                // Counts only automatic closures from the last seven days, compared against UTC
                // now.
                d.IncAuto = all.Count(i => i.AutoClosed && i.Closed >= DateTime.UtcNow.AddDays(-7));
                // Ordering by the Overdue flag descending puts overdue incidents first, so IncNext
                // names an overdue one whenever there is one.
                var due = open.Where(i => i.NextDue.Length > 0).OrderByDescending(i => i.Overdue).ToList();
                d.IncDue = due.Count > 0;
                d.IncOverdue = due.Any(i => i.Overdue);
                if (due.Count > 0) d.IncNext = due[0].Id + " - " + due[0].NextDue;
            } catch { }
        }
    }

    /// <summary>
    /// For example, Plural(1, "attack", "attacks") gives "1 attack" and 1234 gives "1,234 attacks";
    /// N0 uses the current culture's group separator.
    /// </summary>
    static string Plural(long n, string one, string many) { return n.ToString("N0") + " " + (n == 1 ? one : many); }

    /// <summary>
    /// Runs on the UI thread. It reads d plus the form's own security-check fields, rewrites every
    /// card and the banner, then lays the overview out again.
    /// </summary>
    void ApplyOverview(OvData d) {
        var ov = _overview;
        if (ov == null) return;
        var cards = ov.Cards;
        SimpleCard c;

        // Attacks
        c = cards["attacks"];
        c.Link = "Review";
        c.Stripe = SimpleUi.Blue;
        // Only a database week built from detection events says "detected"; without history, the
        // caption still reads "blocked".
        if (d.History && !d.FromCounter) c.Caption = "Attacks detected today"; else c.Caption = "Attacks blocked today";
        if (!d.History) {
            // Without history, the card shows a dash and no sparkline, and says whether the store
            // is missing or just empty.
            c.Value = "–"; c.Spark = null;
            c.Detail = EventStore.Available ? "No history recorded yet." :
                ("History not available" + (EventStore.Error.Length > 0 ? " (" + EventStore.Error + ")" : ""));
        } else {
            c.Value = d.Attacks.ToString("N0"); c.Spark = d.Week;
            c.Detail = "last 7 days";
        }

        // Attackers banned
        c = cards["bans"];
        c.Caption = "Attackers banned";
        c.Link = "Review";
        c.Value = d.BannedToday.ToString("N0");
        // Red as soon as anyone was banned today, green otherwise.
        c.Stripe = d.BannedToday > 0 ? SimpleUi.Red : SimpleUi.Green;
        // When countries are known, they lead the detail; otherwise a day without bans says so
        // before the total.
        c.Detail = (d.Countries.Length > 0
            ? "Top: " + d.Countries + "\n" + Plural(d.ActiveBans, "active ban", "active bans") + " in total"
            : (d.BannedToday == 0 ? "No new bans today. " : "") + Plural(d.ActiveBans, "active ban", "active bans") + " in total.");

        // Password attacks
        c = cards["logins"];
        c.Caption = "Password attacks";
        c.Link = "Review";
        c.Value = d.Logins.ToString("N0");
        if (d.Logins == 0) { c.Stripe = SimpleUi.Green; c.Detail = "No failed logins today"; }
        else {
            // Red only while Under Attack mode is on; otherwise failed logins are amber.
            c.Stripe = d.Attack ? SimpleUi.Red : SimpleUi.Amber;
            var parts = new List<string>();
            // For example, 5 addresses with 5 banned reads "from 5 addresses - all banned", and
            // with 2 banned reads "from 5 addresses - 2 banned".
            if (d.LoginIps > 0) parts.Add("from " + Plural(d.LoginIps, "address", "addresses") + (d.LoginBanned >= d.LoginIps ? " - all banned" : (d.LoginBanned > 0 ? " - " + d.LoginBanned.ToString("N0") + " banned" : "")));
            if (d.LoginLan > 0) parts.Add(Plural(d.LoginLan, "address", "addresses") + " in your LAN (never banned)");
            c.Detail = parts.Count > 0 ? string.Join("; ", parts.ToArray()) : "failed logins today";
        }

        // Programs on this computer - outbound (our control) or inbound (Windows Firewall)?
        c = cards["programs"];
        c.Caption = "Programs";
        // Pending programs only matter while outbound control is on; with it off, the card shows
        // the decided count under a blue stripe.
        if (d.GuardOn && d.Pending > 0) {
            c.Value = d.Pending.ToString("N0");
            c.Detail = (d.Pending == 1 ? "wants" : "want") + " to connect to the internet";
            c.Stripe = SimpleUi.Amber; c.Link = "Decide";
        } else if (d.GuardOn) {
            c.Value = d.Allowed.ToString("N0");
            c.Detail = "allowed to connect out - nobody is waiting";
            c.Stripe = SimpleUi.Green; c.Link = "Open";
        } else {
            c.Value = d.Allowed.ToString("N0");
            c.Detail = "programs decided - outbound control is off (Outbound menu)";
            c.Stripe = SimpleUi.Blue; c.Link = "Open";
        }

        // Security check - the result from the last report, no new run needed
        c = cards["check"];
        c.Caption = "Security check";
        c.Link = "Review";
        var chkLocal = UtcTime.ToLocal(_chkAt);
        // The time of the last check is shown alone when it was today, and with its date
        // otherwise.
        string chkStamp = _chkAt == DateTime.MinValue ? "" : ("Last checked " + (chkLocal.Date == DateTime.Today ? chkLocal.ToString("HH:mm") : chkLocal.ToString("yyyy-MM-dd HH:mm")));
        // MinValue means no check has finished; _chkBusy tells a running first check apart from
        // one never started.
        if (_chkAt == DateTime.MinValue) {
            c.Value = _chkBusy ? "Checking..." : "Not run";
            c.Detail = _chkBusy ? "the security check is running" : "Click to check this computer";
            c.Stripe = SimpleUi.Blue; c.Link = "Check";
        } else if (_chkHigh > 0) {
            c.Value = _chkHigh + " high";
            c.Detail = (_chkMed > 0 ? "+ " + _chkMed + " medium. " : "") + (_chkTop.Length > 0 ? _chkTop + ". " : "") + chkStamp;
            c.Stripe = SimpleUi.Red;
        } else if (_chkMed > 0) {
            c.Value = _chkMed + " medium";
            c.Detail = (_chkTop.Length > 0 ? _chkTop + ". " : "") + chkStamp;
            c.Stripe = SimpleUi.Amber;
        } else {
            c.Value = "All clear";
            c.Detail = chkStamp;
            c.Stripe = SimpleUi.Green;
        }

        // Firewall changes made by other programs
        c = cards["firewall"];
        c.Caption = "Firewall";
        c.Link = "Review";
        // Without the tamper watch, the change counts are not used and the card points to the menu
        // that turns it on.
        if (!d.Tamper) {
            c.Value = "Not watched";
            c.Detail = "Security > Watch for firewall changes made outside Quametix";
            c.Stripe = SimpleUi.Blue;
        } else if (d.FwAlerts > 0) {
            c.Value = "Changed";
            c.Detail = d.FwAlert;
            c.Stripe = SimpleUi.Amber;
        } else if (d.FwChanges > 0) {
            c.Value = Plural(d.FwChanges, "change", "changes");
            c.Detail = "by other programs today - nothing serious" + (d.FwTrusted > 0 ? " (" + d.FwTrusted.ToString("N0") + " by trusted programs)" : "");
            c.Stripe = SimpleUi.Blue;
        } else {
            c.Value = "Unchanged";
            c.Detail = "No changes made by other programs";
            c.Stripe = SimpleUi.Green;
        }

        // Web server
        c = cards["web"];
        c.Caption = "Web server";
        // The web card is hidden unless the navigation tree has a "web" node, whatever the plan.
        c.Hidden = !d.HasWeb;
        c.Locked = !d.Pro;
        if (!d.Pro) { c.Value = "Pro"; c.Detail = "Web attack protection is part of the Pro plan"; c.Stripe = SimpleUi.Blue; c.Link = "Upgrade"; }
        else {
            c.Value = d.Web.ToString("N0");
            c.Detail = "web attacks today" + (d.WebBanned > 0 ? " - " + d.WebBanned.ToString("N0") + " banned" : "");
            c.Stripe = SimpleUi.Blue; c.Link = "Review";
        }

        // Incidents (a Pro feature - stay locked without it)
        c = cards["incidents"];
        c.Caption = "Incidents (DORA)";
        c.Locked = !d.Pro;
        if (!d.Pro) { c.Value = "Pro"; c.Detail = "Incident register with the DORA reporting deadlines"; c.Stripe = SimpleUi.Green; c.Link = "Upgrade"; }
        else {
            c.Value = d.IncOpen.ToString("N0") + " open";
            c.Link = "Review";
            // A due report wins over the review count, and an overdue one gets the "OVERDUE: "
            // prefix. Auto-closed incidents are added as a suffix in every case.
            c.Detail = (d.IncDue ? (d.IncOverdue ? "OVERDUE: " : "") + d.IncNext : (d.IncReview > 0 ? d.IncReview + " need review" : d.IncOpen > 0 ? "No report due" : "No open incident"))
                + (d.IncAuto > 0 ? " - " + d.IncAuto + " closed automatically (7 days)" : "");
            // Stripe priority is overdue red, due amber, open blue, and none green.
            c.Stripe = d.IncOverdue ? SimpleUi.Red : d.IncDue ? SimpleUi.Amber : d.IncOpen > 0 ? SimpleUi.Blue : SimpleUi.Green;
        }

        // Monthly report
        c = cards["report"];
        c.Caption = "Monthly report";
        c.Locked = !d.Pro;
        c.Stripe = SimpleUi.Blue;
        if (!d.Pro) { c.Value = "Pro"; c.Detail = "Security report for management and auditors"; c.Link = "Upgrade"; }
        else if (!d.History || d.Month.Length == 0) { c.Value = "Reports"; c.Detail = "History not available yet"; c.Link = "Open"; }
        else {
            // Recomputes the same previous-month range that GatherOverview used for the totals.
            DateTime rs = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
            DateTime re = rs.AddMonths(1);
            string hs = d.HistStart.HasValue ? d.HistStart.Value.ToString("yyyy-MM-dd") : "";
            c.Link = "Open";
            // History that starts on or after the month's end means the month cannot have data,
            // even if MonthHas were set.
            if (!d.MonthHas || (d.HistStart.HasValue && d.HistStart.Value >= re)) {
                c.Value = "No data yet"; c.Detail = d.Month + ": " + (hs.Length > 0 ? "history starts " + hs : "no history recorded");
            } else {
                // If history starts partway through the month, the total is marked as running only
                // from that day.
                c.Value = d.Month; c.Detail = d.MonthAttacks.ToString("N0") + " " + d.MonthUnit
                    + (d.HistStart.HasValue && d.HistStart.Value > rs ? " (from " + hs + ")" : "");
            }
        }

        // The banner
        var reasons = new List<string>();
        // Each problem adds one sentence, and the number of sentences sets the banner title.
        if (_chkAt != DateTime.MinValue && (_chkHigh + _chkMed) > 0)
            reasons.Add("The security check found " + (_chkHigh > 0 ? Plural(_chkHigh, "high risk", "high risks") + (_chkMed > 0 ? " and " : "") : "") + (_chkMed > 0 ? Plural(_chkMed, "medium risk", "medium risks") : "") + ".");
        if (d.Tamper && d.FwAlerts > 0) reasons.Add("The firewall was changed by another program.");
        if (d.Pro && d.IncDue) reasons.Add(d.IncOverdue ? "An incident report is overdue." : "An incident report is due (" + d.IncNext + ").");
        if (!d.LicOk) reasons.Add("License: " + d.LicText.TrimEnd(new char[] { '.', ' ' }) + ".");
        if (d.SvcInstalled && !d.SvcRunning) reasons.Add("The Quametix Protection service is not running.");
        var b = ov.Banner;
        // The link is shown only while Under Attack mode is on.
        b.LinkText = d.Attack ? "What was blocked?" : "";
        if (d.Attack) {
            // State 2 is under attack, 1 needs attention and 0 protected; Under Attack mode
            // outranks any listed reasons.
            b.State = 2;
            b.Caption = "UNDER ATTACK";
            b.RoundText = "Stop";
            b.Title = "Under Attack mode " + (d.Until.Length > 0 ? d.Until : "is on");
            // Capitalises only the first character of the until text; an empty one falls back to
            // "Details".
            b.PillText = d.Until.Length > 0 ? char.ToUpperInvariant(d.Until[0]) + d.Until.Substring(1) : "Details";
            b.Body = UnderAttackBody(d.Ports) + " Every wrong password is banned at once.";
        } else if (reasons.Count > 0) {
            b.State = 1;
            b.Caption = "ATTENTION";
            b.RoundText = "Check now";
            b.PillText = "Under Attack";
            b.Title = reasons.Count == 1 ? "1 thing needs your attention" : reasons.Count + " things need your attention";
            b.Body = string.Join(" ", reasons.ToArray());
        } else {
            b.State = 0;
            b.Caption = "PROTECTED";
            b.RoundText = "Check now";
            b.PillText = "Under Attack";
            b.Title = "You are protected";
            // The blocked count is only quoted when today's figure came from the blocked counter;
            // otherwise only bans are mentioned.
            b.Body = (d.History && d.FromCounter ? "Quametix blocked " + Plural(d.Attacks, "attack", "attacks") + " today and banned " + Plural(d.BannedToday, "attacker", "attackers") + "." : "Quametix banned " + Plural(d.BannedToday, "attacker", "attackers") + " today.") + " Nothing needs your attention.";
        }

        // The footer is updated on every apply, and the overview is laid out again after all cards
        // have changed.
        UpdateNavFooter();
        ov.DoLayout();
    }

    /// <summary>
    /// F1 opens help and marks the key handled.
    /// </summary>
    void On_Key(object s, KeyEventArgs e) { if (e.KeyCode == Keys.F1) { OpenHelp(); e.Handled = true; } }
    /// <summary>
    /// Each panel refreshes only while it is visible. The VPN and ban lists also wait while a menu
    /// is open or a row is selected, so a refresh does not disturb what the user is working with.
    /// </summary>
    void On_Tick(object s, EventArgs e) {
        if (_scanPanel.Visible) RefreshScanSummary();
        if (_vpnPanel.Visible && !_menuOpen && _vpnView.SelectedItems.Count == 0) RefreshVpn(); // Active VPN: who joined and when
        if (_banView.Visible && !_menuOpen && _banView.SelectedItems.Count == 0) RefreshBans();
    }
    /// <summary>
    /// The FTP header updates only while the login panel and the header are both visible and no
    /// menu is open.
    /// </summary>
    void On_FtpTick(object s, EventArgs e) {
        if (_loginPanel.Visible && _ftpHead.Visible && !_menuOpen) UpdateFtpHead();
    }

    /// <summary>
    /// Accepts a message and discards it.
    /// </summary>
    static void Log(string s) { /* intentionally quiet */ }
}
}
