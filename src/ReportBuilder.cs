/*
 * Gathers counts, per-day series and top lists for a chosen period from the local event history,
 * the counters table and the incident register, and turns them into a plain-text digest and a
 * self-contained HTML page with SVG bar charts. The constructor fixes the period as whole local
 * days and precomputes the bounds each query compares with. Collect fills a Data object, which
 * Summary and Html only read. The static entry points (Build, the monthly tick, the AI drafts)
 * each create a builder, call Collect, render the result and write it through Save. The monthly
 * job stores the month it last saved and last mailed in engine settings, so a month already
 * recorded is skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace WinFwView {

    /// <summary>Builds the management security report. Every number comes from the local event history
    /// (EventStore), so the report covers the whole chosen period.</summary>
    internal sealed class ReportBuilder {

        /// <summary>
        /// Result holder filled by Collect and read by Summary and Html. Each string array is one
        /// table row in the column order given in the trailing comments, and the counts in them are
        /// already text.
        /// </summary>
        public sealed class Data {
            public long Inbound, Outbound, Bans, Scans, Traps, Logins, LoginSources, Web, Flood;
            public long FwChanges, FwSerious, UnderAttack;
            /// <summary>
            /// One entry per local day of the period, keyed yyyy-MM-dd, built by PerDay with zero
            /// for days without data.
            /// </summary>
            public List<KeyValuePair<string, long>> InboundDays, BanDays, LoginDays;
            public List<string[]> Sources = new List<string[]>();       // ip, owner, country, events, kinds, banned
            public List<string[]> Countries = new List<string[]>();     // country, ips, events
            public List<string[]> Ports = new List<string[]>();         // port protocol, times
            public List<string[]> Services = new List<string[]>();      // service, failures, addresses
            public List<string[]> Users = new List<string[]>();         // user, failures, addresses
            public List<string[]> Patterns = new List<string[]>();      // pattern, requests
            public List<string[]> FwList = new List<string[]>();        // time, change(+, description), severity
            public List<string[]> UaList = new List<string[]>();        // time, event
            public List<Incident> Incidents = new List<Incident>();
            /// <summary>
            /// Summary takes its first 10 characters and Html its first 16 and also compares it as
            /// text with DF, so the code expects EventStore.Shown to begin with yyyy-MM-dd.
            /// </summary>
            public string First = "";                                   // earliest history event, for coverage gaps
        }

        /// <summary>
        /// _to is exclusive: for a period from the 1st to the 31st it is midnight after the 31st,
        /// which is why every query uses t&lt;T or day&lt;DT.
        /// </summary>
        private readonly DateTime _from, _to;   // local, [from, to)
        private readonly string F, T, DF, DT;   // stored-text bounds (UTC) and local day bounds as yyyy-MM-dd
        private readonly DateTime _fromUtc, _toUtc;  // period bounds in UTC (incidents are keyed by UTC)

        /// <summary>
        /// Any time of day in the arguments is dropped, and toInclusive names the last whole day
        /// included. Example: from the 3rd at 14:00 to the 5th gives [3rd 00:00, 6th 00:00) local,
        /// three days.
        /// </summary>
        public ReportBuilder(DateTime from, DateTime toInclusive) {
            _from = DateTime.SpecifyKind(from.Date, DateTimeKind.Local);
            _to = DateTime.SpecifyKind(toInclusive.Date.AddDays(1), DateTimeKind.Local);
            _fromUtc = UtcTime.ToUtc(_from);
            _toUtc = UtcTime.ToUtc(_to);
            // F and T are the UTC bounds in the store's text format, compared with the events
            // table's t column. DF and DT are compared with the day columns of events and
            // counters.
            F = EventStore.Stamp(_fromUtc); T = EventStore.Stamp(_toUtc);
            DF = _from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            DT = _to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The second date is printed as given, so callers pass the last included day (_to minus
        /// one day).
        /// </summary>
        public static string PeriodText(DateTime from, DateTime to) {
            return from.ToString("d MMM yyyy", CultureInfo.InvariantCulture) + " - " + to.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Thin wrapper: each ? in sql is filled in order from a.
        /// </summary>
        private List<Dictionary<string, object>> Q(string sql, params object[] a) { return EventStore.Query(sql, a); }
        /// <summary>
        /// Reads the first column of the first row as a long; a query that returns no rows gives 0.
        /// </summary>
        private long N(string sql, params object[] a) {
            var r = Q(sql, a).FirstOrDefault();
            return r == null ? 0 : EventStore.Long(r.Values.First());
        }
        /// <summary>
        /// A missing key or a null value gives "", so an SQL NULL (such as MIN over an empty table)
        /// reads as an empty string.
        /// </summary>
        private static string S(Dictionary<string, object> r, string k) { object v; return r.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }

        /// <summary>
        /// Number of events of one kind whose stamp lies in [F, T).
        /// </summary>
        private long Kind(string kind) { return N("SELECT COUNT(*) FROM events WHERE kind=? AND t>=? AND t<?", kind, F, T); }
        /// <summary>
        /// Sums a named daily counter over [DF, DT); IFNULL turns "no matching rows" into 0 instead
        /// of NULL.
        /// </summary>
        private long Counter(string name) { return N("SELECT IFNULL(SUM(n),0) FROM counters WHERE name=? AND day>=? AND day<?", name, DF, DT); }

        /// <summary>Every day of the period with its value, gaps filled with zero (the trend chart).</summary>
        private List<KeyValuePair<string, long>> PerDay(string counterName, string kind) {
            // With a kind it counts events per day column; otherwise it sums the named counter per
            // day. The loop then walks every local day from _from up to _to, so a day without a
            // row gets 0 (TryGetValue leaves v at 0), and a row whose day lies outside the period
            // is ignored.
            var map = new Dictionary<string, long>();
            List<Dictionary<string, object>> rows;
            if (kind != null) rows = Q("SELECT day, COUNT(*) AS v FROM events WHERE kind=? AND t>=? AND t<? GROUP BY day", kind, F, T);
            else rows = Q("SELECT day, SUM(n) AS v FROM counters WHERE name=? AND day>=? AND day<? GROUP BY day", counterName, DF, DT);
            foreach (var r in rows) map[S(r, "day")] = EventStore.Long(r["v"]);
            var days = new List<KeyValuePair<string, long>>();
            // Example: a period of the 3rd to the 5th yields exactly three entries, in date order.
            for (DateTime d = _from; d < _to; d = d.AddDays(1)) {
                string k = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                long v; map.TryGetValue(k, out v);
                days.Add(new KeyValuePair<string, long>(k, v));
            }
            return days;
        }

        /// <summary>
        /// Runs every report query for the period. With resolveOwners it first waits for owner
        /// lookups of the top sources, which can add up to about 12 seconds.
        /// </summary>
        public Data Collect(bool resolveOwners) {
            Data d = new Data();
            d.Inbound = Counter("inbound_blocked"); d.Outbound = Counter("outbound_blocked");
            d.Bans = Kind("ban"); d.Scans = Kind("scan"); d.Traps = Kind("trap"); d.Logins = Kind("login");
            d.Web = Kind("web"); d.Flood = Kind("flood");
            d.LoginSources = N("SELECT COUNT(DISTINCT ip) FROM events WHERE kind='login' AND ip<>'' AND t>=? AND t<?", F, T);
            d.FwChanges = Kind("fwchange");
            d.FwSerious = N("SELECT COUNT(*) FROM events WHERE kind='fwchange' AND severity>0 AND t>=? AND t<?", F, T);
            // Only details beginning with "UNDER ATTACK mode ON" count as activations; other
            // underattack events still appear in UaList.
            d.UnderAttack = N("SELECT COUNT(*) FROM events WHERE kind='underattack' AND detail LIKE 'UNDER ATTACK mode ON%' AND t>=? AND t<?", F, T);
            d.InboundDays = PerDay("inbound_blocked", null);
            d.BanDays = PerDay(null, "ban");
            d.LoginDays = PerDay(null, "login");
            // MIN(t) is taken over the whole table, not the period, so Html can warn when the
            // history starts after the period begins.
            var firstRow = Q("SELECT MIN(t) AS f FROM events").FirstOrDefault();
            // An empty table still returns one row whose f is NULL; S turns it into "", so First
            // stays empty.
            d.First = firstRow == null || S(firstRow, "f").Length == 0 ? "" : EventStore.Shown(firstRow["f"]);

            // Attackers: most active sources, resolved to owner and country through the shared whois cache.
            var sources = Q("SELECT ip, COUNT(*) AS n, MAX(banned) AS b, GROUP_CONCAT(DISTINCT kind) AS k FROM events WHERE kind IN ('scan','trap','login','web','flood') AND ip<>'' AND t>=? AND t<? GROUP BY ip ORDER BY n DESC LIMIT 200", F, T);
            // Only the 60 most active of up to 200 sources are looked up. The country grouping
            // below still calls Whois.Country for all of them and drops those with an empty
            // country.
            if (resolveOwners) Resolve(sources.Take(60).Select(r => S(r, "ip")).ToList());
            // The table shows 25 sources. MAX(banned) is 1 when any of an address's events was
            // banned, and that marks the row "banned".
            foreach (var r in sources.Take(25)) {
                var ip = S(r, "ip");
                d.Sources.Add(new[] { ip, Whois.Owner(ip), Whois.Country(ip), EventStore.Long(r["n"]).ToString("N0"), Kinds(S(r, "k")), S(r, "b") == "1" ? "banned" : "" });
            }
            // Each source's event count is credited to its country. Sources with an empty country
            // are skipped, and the rest are grouped into a number of addresses and summed events,
            // top 12 by events. Example: two sources from one country with 30 and 10 events give a
            // row with 2 addresses and 40 events.
            d.Countries = sources.Select(r => new KeyValuePair<string, long>(Whois.Country(S(r, "ip")), EventStore.Long(r["n"])))
                .Where(x => x.Key.Length > 0).GroupBy(x => x.Key).Select(g => new { c = g.Key, a = g.Count(), n = g.Sum(x => x.Value) })
                .OrderByDescending(x => x.n).Take(12).Select(x => new[] { x.c, x.a.ToString(), x.n.ToString("N0") }).ToList();

            // Ports: the ports named in scan and trap-port events (e.g. "(445)").
            var ports = new Dictionary<string, long>();
            // Reads every scan and trap detail in the period, without a row limit, and counts in
            // memory.
            foreach (var r in Q("SELECT detail FROM events WHERE kind IN ('scan','trap') AND t>=? AND t<?", F, T)) {
                // Matches a 1-5 digit number followed by one space and a word that starts with a
                // letter. For example, "445 TCP" gives the key "445 TCP". Every match in a detail
                // counts once, so one event naming three ports adds three counts.
                foreach (Match m in Regex.Matches(S(r, "detail"), @"\b(\d{1,5}) ([A-Za-z][\w\-./]*)")) {
                    string key = m.Groups[1].Value + " " + m.Groups[2].Value;
                    long c; ports.TryGetValue(key, out c); ports[key] = c + 1;
                }
            }
            // Keeps the 12 most frequent port/protocol keys.
            d.Ports = ports.OrderByDescending(kv => kv.Value).Take(12).Select(kv => new[] { kv.Key, kv.Value.ToString("N0") }).ToList();

            // Password attacks by service; the same breakdown by user name.
            d.Services = Q("SELECT service, COUNT(*) AS n, COUNT(DISTINCT ip) AS s FROM events WHERE kind='login' AND t>=? AND t<? GROUP BY service ORDER BY n DESC LIMIT 12", F, T)
                .Select(r => new[] { S(r, "service"), EventStore.Long(r["n"]).ToString("N0"), EventStore.Long(r["s"]).ToString("N0") }).ToList();
            // Grouping by lower(user) counts case variants of one name together, and the shown
            // name is one of the spellings in the group. Empty user names are excluded here, while
            // the service table counts every login event.
            d.Users = Q("SELECT user, COUNT(*) AS n, COUNT(DISTINCT ip) AS s FROM events WHERE kind='login' AND user<>'' AND t>=? AND t<? GROUP BY lower(user) ORDER BY n DESC LIMIT 15", F, T)
                .Select(r => new[] { S(r, "user"), EventStore.Long(r["n"]).ToString("N0"), EventStore.Long(r["s"]).ToString("N0") }).ToList();

            // Web attack patterns (the web detail ends with "attack pattern ...]").
            var pats = new Dictionary<string, long>();
            // LIKE narrows the rows in SQL. The regex then takes the text from "attack pattern "
            // up to the next "]", so a detail without a closing bracket is not counted.
            foreach (var r in Q("SELECT detail FROM events WHERE kind='web' AND detail LIKE '%attack pattern%' AND t>=? AND t<?", F, T)) {
                var m = Regex.Match(S(r, "detail"), @"attack pattern ([^\]]+)\]");
                if (m.Success) { long c; pats.TryGetValue(m.Groups[1].Value, out c); pats[m.Groups[1].Value] = c + 1; }
            }
            // Keeps the 10 most frequent patterns.
            d.Patterns = pats.OrderByDescending(kv => kv.Value).Take(10).Select(kv => new[] { kv.Key, kv.Value.ToString("N0") }).ToList();

            // Integrity: what changed outside Quametix, and the Under Attack activations.
            d.FwList = Q("SELECT t, detail, severity FROM events WHERE kind='fwchange' AND t>=? AND t<? ORDER BY severity DESC, t DESC LIMIT 40", F, T)
                .Select(r => new[] { EventStore.Shown(r["t"]), S(r, "detail"), S(r, "severity") }).ToList();
            // Every underattack event in the period, oldest first, including those that are not
            // activations.
            d.UaList = Q("SELECT t, detail FROM events WHERE kind='underattack' AND t>=? AND t<? ORDER BY t", F, T)
                .Select(r => new[] { EventStore.Shown(r["t"]), S(r, "detail") }).ToList();

            // ICT incidents that occurred or are still open in the period.
            d.Incidents = Incidents.All().Where(i => (i.Detected >= _fromUtc && i.Detected < _toUtc) || (i.Status != "closed" && i.Detected < _toUtc)).OrderBy(i => i.Detected).ToList();
            return d;
        }

        /// <summary>
        /// Turns the comma list from GROUP_CONCAT into readable words. Unknown kinds pass through
        /// unchanged, and Distinct removes repeats. Example: "scan,login" gives "port scan,
        /// password guessing".
        /// </summary>
        private static string Kinds(string k) {
            var map = new Dictionary<string, string> { { "scan", "port scan" }, { "trap", "trap port" }, { "login", "password guessing" }, { "web", "web attack" }, { "flood", "flood" } };
            return string.Join(", ", k.Split(',').Select(x => map.ContainsKey(x) ? map[x] : x).Distinct().ToArray());
        }

        /// <summary>
        /// Calls Whois.Owner with true for each address, then polls every 300 ms until every owner
        /// is non-empty or 12 seconds have passed. It returns in either case and never throws a
        /// timeout.
        /// </summary>
        private static void Resolve(List<string> ips) {
            foreach (var ip in ips) Whois.Owner(ip, true);
            var limit = DateTime.UtcNow.AddSeconds(12);
            while (DateTime.UtcNow < limit && ips.Any(ip => Whois.Owner(ip).Length == 0)) Thread.Sleep(300);
        }

        /// <summary>
        /// Plain-text digest used as the monthly mail body and as the only data in the AI summary
        /// prompt, so any figure added here also reaches the AI.
        /// </summary>
        public string Summary(Data d) {
            var sb = new StringBuilder();
            // _to is exclusive, so one day is taken off to print the last included day.
            sb.AppendLine("Security report for " + Environment.MachineName + ", " + PeriodText(_from, _to.AddDays(-1))
                + (d.First.Length > 0 ? " (history since " + d.First.Substring(0, 10) + ")" : " (no history recorded yet)"));
            sb.AppendLine("Blocked inbound connection attempts: " + d.Inbound.ToString("N0") + "; blocked outbound: " + d.Outbound.ToString("N0"));
            sb.AppendLine("Addresses banned: " + d.Bans.ToString("N0") + "; port scans: " + d.Scans.ToString("N0") + "; trap-port hits: " + d.Traps.ToString("N0")
                + "; failed logins: " + d.Logins.ToString("N0") + " from " + d.LoginSources.ToString("N0") + " addresses; web attacks: " + d.Web.ToString("N0") + "; floods: " + d.Flood.ToString("N0"));
            sb.AppendLine("Firewall changes outside Quametix: " + d.FwChanges + " (" + d.FwSerious + " serious); Under Attack mode activations: " + d.UnderAttack);
            if (d.Countries.Count > 0) sb.AppendLine("Top countries of attackers: " + string.Join(", ", d.Countries.Take(6).Select(c => c[0] + " (" + c[2] + ")").ToArray()));
            if (d.Services.Count > 0) sb.AppendLine("Password attacks by service: " + string.Join(", ", d.Services.Take(6).Select(c => c[0] + " " + c[1]).ToArray()));
            if (d.Ports.Count > 0) sb.AppendLine("Most targeted ports: " + string.Join(", ", d.Ports.Take(8).Select(c => c[0] + " (" + c[1] + ")").ToArray()));
            // These counts cover every listed incident, including older ones still open, but only
            // the first 10 are written out below.
            sb.AppendLine("ICT incidents (DORA register): " + d.Incidents.Count + ", major: " + d.Incidents.Count(i => i.IsMajor) + ", reports overdue: " + d.Incidents.Count(i => i.Overdue));
            // Detected is UTC and is shown as a local date.
            foreach (var i in d.Incidents.Take(10)) sb.AppendLine("  " + i.Id + " " + UtcTime.ToLocal(i.Detected).ToString("yyyy-MM-dd") + " " + i.Title + " - " + i.Status + (i.IsMajor ? ", MAJOR" : ""));
            return sb.ToString();
        }

        // ------------------------------------------------------------------- HTML output

        private static string H(string s) { return System.Net.WebUtility.HtmlEncode(s ?? ""); }

        /// <summary>
        /// Draws one SVG bar per day, scaled to the largest value. max is at least 1, so an
        /// all-zero period gives flat bars instead of a division by zero. The bars share the 720
        /// units right of the axis. Example: 30 days give bw 24 and bar width 22.5, and a value of
        /// 50 with max 200 draws a bar 36 units tall at y 114.
        /// </summary>
        private static string Bars(List<KeyValuePair<string, long>> days, string color) {
            if (days == null || days.Count == 0) return "";
            long max = Math.Max(1, days.Max(d => d.Value));
            const int w = 760, h = 150, left = 40;
            int n = days.Count;
            double bw = (double)(w - left) / n;
            var sb = new StringBuilder("<svg viewBox='0 0 " + w + " " + (h + 24) + "' width='100%' role='img'>");
            sb.Append("<line x1='36' y1='" + h + "' x2='" + w + "' y2='" + h + "' stroke='#c9d1db'/>");
            sb.Append("<text x='30' y='12' text-anchor='end' font-size='10' fill='#667'>" + max.ToString("N0") + "</text><text x='30' y='" + h + "' text-anchor='end' font-size='10' fill='#667'>0</text>");
            for (int i = 0; i < n; i++) {
                double barH = (double)days[i].Value / max * (h - 6);
                double x = left - 2 + i * bw;
                sb.Append("<rect x='" + x.ToString("0.0", CultureInfo.InvariantCulture) + "' y='" + (h - barH).ToString("0.0", CultureInfo.InvariantCulture)
                    + "' width='" + Math.Max(1, bw - 1.5).ToString("0.0", CultureInfo.InvariantCulture) + "' height='" + barH.ToString("0.0", CultureInfo.InvariantCulture) + "' fill='" + color + "'><title>"
                    + days[i].Key + ": " + days[i].Value.ToString("N0") + "</title></rect>");
                // Up to 31 days, every (n/8)-th day is labelled: 30 days label every 3rd day, and
                // fewer than 8 days label every day. Longer periods label only the 1st of each
                // month. Substring(5) drops the year, leaving MM-dd.
                if (n <= 31 ? (i % Math.Max(1, n / 8) == 0) : days[i].Key.EndsWith("-01"))
                    sb.Append("<text x='" + (x + bw / 2).ToString("0", CultureInfo.InvariantCulture) + "' y='" + (h + 16) + "' text-anchor='middle' font-size='10' fill='#667'>" + days[i].Key.Substring(5) + "</text>");
            }
            return sb.Append("</svg>").ToString();
        }

        /// <summary>
        /// Every header and cell is HTML-encoded. An empty row set gives only a muted paragraph
        /// with the empty text instead of a table.
        /// </summary>
        private static string Table(string[] head, IEnumerable<string[]> rows, string empty) {
            var list = rows.ToList();
            if (list.Count == 0) return "<p class='muted'>" + empty + "</p>";
            var sb = new StringBuilder("<table><tr>");
            foreach (var h in head) sb.Append("<th>" + H(h) + "</th>");
            sb.Append("</tr>");
            foreach (var r in list) { sb.Append("<tr>"); foreach (var c in r) sb.Append("<td>" + H(c) + "</td>"); sb.Append("</tr>"); }
            return sb.Append("</table>").ToString();
        }

        /// <summary>
        /// The value is formatted with thousands separators; the note line is added only when note
        /// is not null.
        /// </summary>
        private static string Kpi(string label, long v, string note = null) {
            return "<div class='kpi'><b>" + v.ToString("N0") + "</b><span>" + H(label) + "</span>" + (note != null ? "<small>" + H(note) + "</small>" : "") + "</div>";
        }

        /// <summary>
        /// Builds one page with inline CSS and SVG and no external files, so it can be mailed as an
        /// attachment or printed. license must not be null. A null or empty posture gives a
        /// placeholder in section 8.
        /// </summary>
        public string Html(Data d, string posture, string license) {
            var sb = new StringBuilder();
            sb.Append("<!doctype html><html><head><meta charset='utf-8'><title>Quametix security report - " + H(Environment.MachineName) + " - " + H(PeriodText(_from, _to.AddDays(-1))) + "</title><style>"
                + "body{font-family:'Segoe UI',Arial,sans-serif;color:#1b2430;max-width:980px;margin:28px auto;padding:0 18px;font-size:14px}h1{font-size:24px;margin:0}h2{font-size:17px;margin:28px 0 8px;padding-bottom:5px;border-bottom:2px solid #e3e9f0;color:#174a8f}.sub{color:#5b6b7c;margin:4px 0 18px}"
                + ".kpis{display:grid;grid-template-columns:repeat(4,1fr);gap:10px}.kpi{background:#f4f7fb;border:1px solid #e3e9f0;border-radius:8px;padding:10px 12px}.kpi b{display:block;font-size:22px}.kpi span{color:#3a4a5c;font-size:12.5px}.kpi small{display:block;color:#8a96a4;font-size:11px}"
                + "table{border-collapse:collapse;width:100%;margin:6px 0 10px;font-size:12.5px}th,td{border:1px solid #dde4ec;padding:5px 8px;text-align:left;vertical-align:top}th{background:#eef3f9}.two{display:grid;grid-template-columns:1fr 1fr;gap:16px}"
                + ".muted{color:#7a8796}.red{color:#b00000;font-weight:600}.ok{color:#0b7a35;font-weight:600}.chart{margin:6px 0 14px}pre{white-space:pre-wrap;background:#f6f8fb;border:1px solid #e3e9f0;padding:10px;border-radius:6px;font-size:12px}"
                + "@media print{body{margin:0}h2{break-after:avoid}table,svg{break-inside:avoid}}</style></head><body>");
            // The red coverage warning appears when First sorts after DF in an ordinal compare.
            // Because First is longer than the bare date, a first event later on the period's
            // first day also triggers it.
            sb.Append("<h1>Security report &ndash; " + H(Environment.MachineName) + "</h1><p class='sub'>" + H(PeriodText(_from, _to.AddDays(-1)))
                + " &middot; created " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " by Quametix " + H(typeof(ReportBuilder).Assembly.GetName().Version.ToString())
                + (license.Length > 0 ? " &middot; " + H(license) : "")
                + (d.First.Length > 0 && String.CompareOrdinal(d.First, DF) > 0 ? "<br><span class='red'>History is recorded since " + H(d.First.Substring(0, 16)) + " - the period before that is not covered.</span>" : "")
                + "</p>");

            // Scans and trap-port hits share one tile. The incident tile counts every listed
            // incident, including older ones still open.
            sb.Append("<h2>1. Summary</h2><div class='kpis'>"
                + Kpi("blocked inbound connection attempts", d.Inbound)
                + Kpi("addresses banned", d.Bans)
                + Kpi("port scans and trap-port hits", d.Scans + d.Traps)
                + Kpi("failed logins", d.Logins, "from " + d.LoginSources.ToString("N0") + " addresses")
                + Kpi("web attacks", d.Web)
                + Kpi("connection floods", d.Flood)
                + Kpi("firewall changes outside Quametix", d.FwChanges, d.FwSerious + " serious")
                + Kpi("ICT incidents (DORA)", d.Incidents.Count, d.Incidents.Count(i => i.IsMajor) + " major")
                + "</div>");
            // Shown only when at least one activation was counted.
            if (d.UnderAttack > 0) sb.Append("<p class='red'>Under Attack mode was switched on " + d.UnderAttack + " time(s) in this period.</p>");

            sb.Append("<h2>2. Trend</h2><p class='muted'>Blocked inbound connection attempts per day</p><div class='chart'>" + Bars(d.InboundDays, "#1f5fb8") + "</div>");
            sb.Append("<div class='two'><div><p class='muted'>Addresses banned per day</p>" + Bars(d.BanDays, "#c0271a") + "</div><div><p class='muted'>Failed logins per day</p>" + Bars(d.LoginDays, "#d9820a") + "</div></div>");

            // The country table is built only from the 200 most active sources, as the caption
            // says, not from all events.
            sb.Append("<h2>3. Who attacked</h2><div class='two'><div><p class='muted'>Countries (of the 200 most active sources)</p>" + Table(new[] { "Country", "Addresses", "Events" }, d.Countries, "no attacks recorded") + "</div><div><p class='muted'>Most targeted ports</p>" + Table(new[] { "Port", "Times" }, d.Ports, "no port scans recorded") + "</div></div>");
            sb.Append("<p class='muted'>Most active sources</p>" + Table(new[] { "Address", "Owner", "Country", "Events", "What", "" }, d.Sources, "no attacks recorded"));

            sb.Append("<h2>4. Password attacks</h2><div class='two'><div><p class='muted'>By service</p>" + Table(new[] { "Service", "Failures", "Addresses" }, d.Services, "no failed logins recorded") + "</div><div><p class='muted'>User names tried most</p>" + Table(new[] { "User name", "Failures", "Addresses" }, d.Users, "none") + "</div></div>");
            // Section 5 is left out entirely when no pattern was found, so the numbering then
            // jumps from 4 to 6.
            if (d.Patterns.Count > 0) sb.Append("<h2>5. Web attacks</h2><p class='muted'>Attack patterns (banned at once)</p>" + Table(new[] { "Pattern", "Requests" }, d.Patterns, ""));

            // Any severity text other than "0" is marked "yes".
            sb.Append("<h2>6. Integrity of the firewall</h2>" + Table(new[] { "Time", "Change made outside Quametix", "Serious" },
                d.FwList.Select(r => new[] { r[0], r[1], r[2] != "0" ? "yes" : "" }), "No changes to the firewall outside Quametix were recorded.")
                + (d.UaList.Count > 0 ? "<p class='muted'>Under Attack mode</p>" + Table(new[] { "Time", "Event" }, d.UaList, "") : ""));

            // DateTime.MinValue means "not set" and is shown as empty.
            Func<DateTime, string> D = x => x > DateTime.MinValue ? UtcTime.ToLocal(x).ToString("yyyy-MM-dd HH:mm") : "";
            // Filled only when need (the incident is major) is true. A sent report is "on time" if
            // it was sent no later than its due time, compared in UTC, and "LATE" otherwise. An
            // unsent one is "OVERDUE" once now passes the due time, and otherwise shows its local
            // due time.
            Func<DateTime, DateTime, bool, string> OnTime = (sent, due, need) => !need ? "" : (sent > DateTime.MinValue ? (UtcTime.ToUtc(sent) <= UtcTime.ToUtc(due) ? "on time" : "LATE") : (DateTime.UtcNow > UtcTime.ToUtc(due) ? "OVERDUE" : "due " + UtcTime.ToLocal(due).ToString("MM-dd HH:mm")));
            sb.Append("<h2>7. ICT incidents (DORA register)</h2>" + Table(new[] { "Id", "Detected", "Incident", "Category", "Status", "Major", "Initial", "Intermediate", "Final" },
                d.Incidents.Select(i => new[] { i.Id, D(i.Detected), i.Title, i.Category, i.Status, i.IsMajor ? ("yes" + (i.MajorDecided ? "" : " (criteria)")) : "no", OnTime(i.InitialSent, i.InitialDue, i.IsMajor), OnTime(i.IntermediateSent, i.IntermediateDue, i.IsMajor), OnTime(i.FinalSent, i.FinalDue, i.IsMajor) }),
                "No ICT incidents in this period."));

            // Callers without a live check pass null, which gives the placeholder text.
            sb.Append("<h2>8. Current security status</h2>" + (String.IsNullOrEmpty(posture) ? "<p class='muted'>Open Quametix for the live security check.</p>" : "<pre>" + H(posture) + "</pre>"));

            // The retention figure comes from EventStore.HistoryMonths.
            sb.Append("<p class='muted' style='margin-top:30px'>Source: Quametix's local history on " + H(Environment.MachineName) + " (kept " + EventStore.HistoryMonths + " months) and the incident register. Blocked attempts are counted by the Windows Firewall audit; owners and countries come from public registries.</p></body></html>");
            return sb.ToString();
        }

        // --- monthly automation ---------------------------------------------------------------

        /// <summary>Last calendar month - saved as a file when asked, and/or mailed when asked, once, on the
        /// first days of the month (re-checked until it happens, so a server that was down on the 1st still
        /// gets it). Server licence only.</summary>
        public static void MonthlyTick(Action<string> log, bool now = false) {
            // Any exception is logged and swallowed, so a periodic caller keeps running.
            try {
                if (!License.Has("server") || !EventStore.Available) return;
                // Subtracting one month from today gives a day in the previous calendar month,
                // which supplies both its yyyy-MM key and its bounds.
                DateTime prev = DateTime.Today.AddMonths(-1);                 // any day of last month
                string month = prev.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                // Unless now is set, the job runs only on days 1-5 of the month and from 06:00
                // local time.
                if (!now && (DateTime.Today.Day > 5 || DateTime.Now.Hour < 6)) return;  // early in the month, morning
                // The stored month key makes each action happen once per month. Saving records it
                // right after writing, while mailing records it only when SendReport returns null,
                // so a failed send is retried on a later tick.
                bool save = SaveMonthly && EngineSettings.Text("ReportSaved", "") != month;
                bool send = MailMonthly && Alerts.MailConfigured && EngineSettings.Text("ReportMailed", "") != month;
                if (!save && !send) return;
                // f is the 1st and t the last day of the previous month, so FileName recognises a
                // whole month and uses the yyyy-MM form.
                DateTime f = new DateTime(prev.Year, prev.Month, 1), t = f.AddMonths(1).AddDays(-1);
                var builder = new ReportBuilder(f, t);
                var data = builder.Collect(true);
                // There is no live posture in the automated report, so section 8 shows its
                // placeholder.
                string html = builder.Html(data, null, License.StateText);
                string name = FileName(f, t);
                if (save) {
                    string saved = Save(html, name);
                    EngineSettings.SetText("ReportSaved", month);
                    log("monthly security report " + month + " saved: " + saved);
                }
                if (send) {
                    string err = Alerts.SendReport("Monthly security report " + prev.ToString("MMMM yyyy", CultureInfo.InvariantCulture), builder.Summary(data)
                        + "\r\nThe full report is attached (open it in a browser; print or save as PDF).", html, name);
                    // A non-null result is the error text; the month stays unrecorded so the next
                    // tick tries again.
                    if (err == null) EngineSettings.SetText("ReportMailed", month);
                    log(err == null ? "monthly security report " + month + " sent" : "monthly security report " + month + " NOT sent: " + err);
                }
            } catch (Exception ex) { log("monthly report: " + ex.Message); }
        }

        /// <summary>The monthly job now, whatever the day (Reports page: "Send last month's now").</summary>
        public static void MaybeMonthly(out string msg) {
            // Collects what MonthlyTick logs, including a caught exception. When nothing was
            // logged, the same checks are repeated in the same order to explain why.
            var said = new List<string>();
            MonthlyTick(said.Add, true);
            msg = said.Count > 0 ? string.Join("; ", said.ToArray())
                : !License.Has("server") ? "Reports are part of the Quametix Pro plan - Help > License."
                : !EventStore.Available ? "No history available: " + EventStore.Error
                : "Nothing to do: last month's report was already saved and sent.";
        }

        /// <summary>The Quametix data folder (the reports folder's default parent).</summary>
        public static string Root { get { return EngineSettings.AppDir; } }

        /// <summary>Opens a saved report in the browser.</summary>
        public static void OpenIn(string path) {
            // Any failure to open the file is ignored.
            try { System.Diagnostics.Process.Start(path); } catch { }
        }

        /// <summary>The security report for the period, saved in the reports folder and handed to open; null when not possible (msg says why).</summary>
        public static string Build(DateTime from, DateTime to, string posture, Action<string> open, string license, out string msg) {
            // to is inclusive. The file name comes from the same dates, and Save overwrites, so
            // rebuilding a period replaces the earlier file.
            if (!EventStore.Available) { msg = "No history available: " + EventStore.Error; return null; }
            var builder = new ReportBuilder(from, to);
            var data = builder.Collect(true);
            string file = Save(builder.Html(data, posture, license ?? License.StateText), FileName(from, to));
            if (open != null) open(file);
            msg = "report created: " + file;
            return file;
        }

        // --- AI drafts (the local AI tool or the AI relay; never part of the record) ---

        /// <summary>One question to the AI; null with err when no AI can answer.</summary>
        internal static string AskAi(string prompt, out string err) {
            // The prompt goes through Privacy.Hide before it is sent and the answer through
            // Privacy.Reveal, so the two calls work as a pair. The local AiRunner is used when
            // found, and the relay otherwise. session starts null on every call, so each question
            // stands alone.
            if (!License.Has("ai")) { err = "Ask AI is part of Quametix Pro + AI - Help > License."; return null; }
            string session = null, a;
            prompt = Privacy.Hide(prompt);
            if (AiRunner.FindClaude() != null) a = AiRunner.Ask(prompt, "quametix", null, 300, ref session, out err, false);
            else if (AiRelayClient.Configured) a = AiRelayClient.Ask(prompt, null, ref session, out err);
            else { err = "no AI is set up (Help > AI relay service, or install Claude Code)"; return null; }
            return a == null ? null : Privacy.Reveal(a);
        }

        /// <summary>
        /// The answer is HTML-encoded inside a pre block, under a note saying it is an AI draft.
        /// </summary>
        private static string SaveAi(string title, string answer, string name, Action<string> open) {
            string file = Save("<!doctype html><html><head><meta charset='utf-8'><title>" + H(title) + "</title><style>body{font-family:'Segoe UI',Arial,sans-serif;color:#1b2430;max-width:900px;margin:28px auto;padding:0 18px}"
                + "pre{white-space:pre-wrap;font-family:inherit;font-size:14px}.muted{color:#7a8796;font-size:12px}</style></head><body><h1>" + H(title) + "</h1><p class='muted'>Draft written by AI on "
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " - check every statement before you use it.</p><pre>" + H(answer) + "</pre></body></html>", name);
            if (open != null) open(file);
            return file;
        }

        /// <summary>A management summary of the period, written by the AI from the report's numbers.</summary>
        public static string CreateAi(DateTime from, DateTime to, Action<string> open, out string msg) {
            // Sends the Summary text of the period's data as the only figures the AI may use.
            if (!EventStore.Available) { msg = "No history available: " + EventStore.Error; return null; }
            var builder = new ReportBuilder(from, to);
            string err, a = AskAi("Write a short management summary of this computer's security for the period below: the situation in plain language, "
                + "whether it is getting better or worse, what needs a decision. Use only these numbers.\n\n" + builder.Summary(builder.Collect(true)), out err);
            if (a == null) { msg = "Security report assistant not available: " + err; return null; }
            string file = SaveAi("Management summary - " + Environment.MachineName + " - " + PeriodText(from, to), a,
                "quametix-summary-" + Environment.MachineName + "-" + from.ToString("yyyy-MM-dd") + "_" + to.ToString("yyyy-MM-dd") + ".html", open);
            msg = "AI summary created: " + file;
            return file;
        }

        /// <summary>The AI prompt for the draft of the incident's next notification to the authority (DORA), from its record as text.</summary>
        public static string IncidentPrompt(Incident i, string record) {
            // Picks the next report still missing: with no initial notification sent it drafts the
            // initial one, with only that sent it drafts the intermediate one, and otherwise the
            // final one.
            return "Draft the " + (i.InitialSent == DateTime.MinValue ? "initial notification" : i.IntermediateSent == DateTime.MinValue ? "intermediate report" : "final report")
                + " of this ICT incident under DORA (what happened, impact, classification, root cause, measures) in plain, factual language, only from the record below; list what is missing.\n\n"
                + record;
        }

        /// <summary>The AI's draft of the incident's notification to the authority, from its record.</summary>
        public static string CreateIncidentAi(Incident i, Action<string> open, out string msg) {
            // Turns the incident's HTML record into text. Style blocks, ends of rows, headings and
            // paragraphs, and <br> become newlines, other tags become spaces, and entities are
            // decoded afterwards.
            string record = Regex.Replace(Regex.Replace(Incidents.ReportHtml(i), @"<style.*?</style>|</(tr|h1|h2|p)>|<br>", "\n"), "<[^>]+>", " ");
            string err, a = AskAi(IncidentPrompt(i, System.Net.WebUtility.HtmlDecode(record)), out err);
            if (a == null) { msg = "Incident report assistant not available: " + err; return null; }
            // The name carries the current minute, so drafts for one incident overwrite each other
            // only within the same minute.
            string file = SaveAi(i.Id + " - draft for the authority", a, i.Id + "-ai-draft-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".html", open);
            msg = "AI draft created: " + file;
            return file;
        }

        // --- settings and file output ---------------------------------------------------------

        public static bool MailMonthly { get { return EngineSettings.Int("ReportMail", 0) == 1; } set { EngineSettings.Set("ReportMail", value ? 1 : 0); } }
        /// <summary>
        /// An empty setting means a Reports folder under Root. The setter trims the value and
        /// stores null as empty, which restores the default.
        /// </summary>
        public static string Folder { get { string f = EngineSettings.Text("ReportFolder", ""); return f.Length > 0 ? f : Path.Combine(Root, "Reports"); } set { EngineSettings.SetText("ReportFolder", (value ?? "").Trim()); } }
        /// <summary>
        /// Saving defaults to on (1), while MailMonthly above defaults to off (0).
        /// </summary>
        public static bool SaveMonthly { get { return EngineSettings.Int("ReportSave", 1) == 1; } set { EngineSettings.Set("ReportSave", value ? 1 : 0); } }

        /// <summary>
        /// A whole month (from on the 1st, to exactly on its last day, with equal times of day)
        /// gives the yyyy-MM form. Any other period gives both dates.
        /// </summary>
        public static string FileName(DateTime from, DateTime to) {
            bool whole = from.Day == 1 && to == from.AddMonths(1).AddDays(-1);
            return "quametix-report-" + Environment.MachineName + "-" + (whole ? from.ToString("yyyy-MM") : from.ToString("yyyy-MM-dd") + "_" + to.ToString("yyyy-MM-dd")) + ".html";
        }

        /// <summary>Writes the report to the folder; falls back to the temp folder if it cannot write there.</summary>
        public static string Save(string html, string name) {
            // Writes UTF-8 without a byte-order mark and overwrites an existing file. If creating
            // the folder or writing fails, the same name is written to the temp folder instead,
            // and an error there reaches the caller.
            try {
                Directory.CreateDirectory(Folder);
                string path = Path.Combine(Folder, name);
                File.WriteAllText(path, html, new UTF8Encoding(false));
                return path;
            } catch {
                string path = Path.Combine(Path.GetTempPath(), name);
                File.WriteAllText(path, html, new UTF8Encoding(false));
                return path;
            }
        }
    }
}
