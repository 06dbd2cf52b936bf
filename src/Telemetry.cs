using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;

namespace WinFwView {
    // Usage statistics, sent over the relay as {"cmd":"stats",...} only while a license
    // key is set.
    //
    // What it says: counters only - inbound connections blocked, retries blocked and
    // bans per kind. No address, host, port, process or user name. It can be switched
    // off in Settings (StatsOff).
    internal static class Telemetry {
        // Counters accrue between hourly reports.
        private static long _inbound, _retries;
        private static long _bansScan, _bansLogin, _bansWeb, _bansFlood, _bansOther;

        /// <summary>
        /// Stored inverted: StatsOff 0 means statistics are sent.
        /// </summary>
        public static bool Enabled { get { return EngineSettings.Int("StatsOff", 0) == 0; } set { EngineSettings.Set("StatsOff", value ? 0 : 1); } }

        public static void InboundBlocked() { Interlocked.Increment(ref _inbound); }
        public static void RetryBlocked()   { Interlocked.Increment(ref _retries); }

        // Bucket a ban by the word its reason starts with, so a web path or a user name
        // that merely contains "port scan" is not counted as a port scan. A reason that
        // mentions a trap counts as a scan as well.
        public static void Banned(string reason) {
            string r = (reason ?? "").ToLowerInvariant();
            // The trap test comes first, so a reason such as "failed login ... trap" is counted as
            // a scan.
            if (r.StartsWith("port scan") || r.Contains("trap")) Interlocked.Increment(ref _bansScan);
            else if (r.StartsWith("failed login")) Interlocked.Increment(ref _bansLogin);
            else if (r.StartsWith("web (")) Interlocked.Increment(ref _bansWeb);
            else if (r.StartsWith("connection flood")) Interlocked.Increment(ref _bansFlood);
            else Interlocked.Increment(ref _bansOther);
        }

        private static DateTime _last = DateTime.MinValue;

        // Drops what was counted and not sent yet (the user changed what goes to the server).
        public static void Purge() {
            Interlocked.Exchange(ref _inbound, 0); Interlocked.Exchange(ref _retries, 0);
            Interlocked.Exchange(ref _bansScan, 0); Interlocked.Exchange(ref _bansLogin, 0);
            Interlocked.Exchange(ref _bansWeb, 0); Interlocked.Exchange(ref _bansFlood, 0); Interlocked.Exchange(ref _bansOther, 0);
        }

        // Sends at most once an hour, and the counters only go down on an ACKNOWLEDGED
        // report: while the line is down the tallies keep accumulating, so the first report
        // that gets through carries everything.
        public static void Report(Action<string> log) {
            if ((DateTime.UtcNow - _last).TotalMinutes < 60) return;   // at most once an hour
            // _last is set before the switch, key and send checks, so a report that is switched
            // off, has no key or fails still waits a full hour before the next try.
            _last = DateTime.UtcNow;
            if (Enabled == false) return;
            if (License.Key.Length == 0) return;
            // Each counter is read on its own. Events that land after the read stay in the counter
            // for the next report.
            long inb = Interlocked.Read(ref _inbound), ret = Interlocked.Read(ref _retries);
            long bScan = Interlocked.Read(ref _bansScan), bLogin = Interlocked.Read(ref _bansLogin),
                 bWeb = Interlocked.Read(ref _bansWeb), bFlood = Interlocked.Read(ref _bansFlood),
                 bOther = Interlocked.Read(ref _bansOther);
            Dictionary<string, object> r;
            object ok;
            try {
                r = AiRelayClient.Call(new Dictionary<string, object> {
                    {"cmd","stats"}, {"inbound",inb}, {"retries",ret},
                    {"bans_scan",bScan}, {"bans_login",bLogin}, {"bans_web",bWeb}, {"bans_flood",bFlood}, {"bans_other",bOther}
                }, 30, false);
                // Any reply carrying an "ok" key counts as acknowledged, whatever its value.
                if (r != null && r.TryGetValue("ok", out ok)) {                      // acknowledged -> counted server-side
                    // subtract what was SENT: events that landed mid-upload stay, not lost
                    Interlocked.Add(ref _inbound, -inb);
                    Interlocked.Add(ref _retries, -ret);
                    Interlocked.Add(ref _bansScan, -bScan); Interlocked.Add(ref _bansLogin, -bLogin);
                    Interlocked.Add(ref _bansWeb, -bWeb); Interlocked.Add(ref _bansFlood, -bFlood); Interlocked.Add(ref _bansOther, -bOther);
                }
            } catch (Exception e) { if (log != null) log("statistics: not sent (" + e.Message + ") - kept for the next hour"); }
        }
    }
}
