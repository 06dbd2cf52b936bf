/*
 * Tests for the protection engine's core: port-scan detection feeding the ban list, address and
 * range normalisation, longer bans for repeat offenders, the event history in a SQL store, the
 * web-log failure watch and port-list parsing. Settings are static in EngineSettings, so each test
 * sets the values it depends on before building fresh BanStore, ProtectionEngine or LoginGuard
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using WinFwView;
using Xunit;

namespace WinFwView.Tests
{
    // The engine core: port-scan detection, the ban list, the event history and the web-log watch. They keep their
    // files in the data folder: one temporary folder for the whole test run (QUAMETIX_DATA), tests one after another.
    [Collection("Engine")]
    public class EngineTests
    {
        static EngineTests()
        {
            TestData.Use();
        }

        /// <summary>
        /// Builds one blocked inbound TCP attempt from the given source to one fixed local address
        /// and the given port. Repeated calls with new ports count as more ports probed by that
        /// source.
        /// </summary>
        static FwEvent Probe(string ip, int port)
        {
            return new FwEvent { Time = DateTime.Now, Action = "Blocked", Direction = "Inbound", Protocol = "TCP", ProtoNum = 6,
                                 SrcIp = ip, DstIp = "10.0.0.5", SrcPort = 40000, DstPort = port, Process = "-" };
        }

        [Fact]
        public void PortScan_SourceReachingTheThresholdIsBanned_OneBelowIsLeftAlone()
        {
            // The threshold is four ports within 60 seconds. The first source's four probes should
            // trigger a ban; the second source's three should not.
            EngineSettings.ScanPorts = 4;
            EngineSettings.ScanGapSec = 60;
            EngineSettings.AutoBanScans = true;
            EngineSettings.TrapBan = false;
            var bans = new BanStore(true);
            var engine = new ProtectionEngine(bans, true);
            var seen = new List<ScanInfo>();
            // The test expects exactly one detection event. It must carry a port count of 4, the
            // ban flag and an action text starting with auto-banned.
            engine.ScanDetected += s => seen.Add(s);

            foreach (int p in new[] { 1001, 1002, 1003, 1004 }) engine.Observe(Probe("198.51.100.10", p));
            foreach (int p in new[] { 2001, 2002, 2003 }) engine.Observe(Probe("198.51.100.20", p));

            Assert.True(bans.IsBanned("198.51.100.10"));
            Assert.False(bans.IsBanned("198.51.100.20"));
            var hit = Assert.Single(seen);
            Assert.Equal("198.51.100.10", hit.Ip);
            Assert.Equal(4, hit.Ports);
            Assert.True(hit.Banned);
            Assert.StartsWith("auto-banned", hit.Action);
        }

        [Fact]
        public void BanStoreNorm_SelfTestCases()
        {
            // Each key maps to its expected normal form, or to null when rejected. A /24 becomes
            // its first-to-last range, and a reversed range is put in ascending order. A partial
            // address and a bare number are rejected. An IPv6 /120 becomes a range over its last 8
            // bits, and an IPv4-mapped IPv6 address becomes plain IPv4.
            var cases = new Dictionary<string, string>
            {
                { "1.2.3.4", "1.2.3.4" }, { "1.2.3.0/24", "1.2.3.0-1.2.3.255" }, { "1.2.3.9-1.2.3.1", "1.2.3.1-1.2.3.9" },
                { "10.1", null }, { "64", null }, { "2001:db8::/120", "2001:db8::-2001:db8::ff" }, { "::ffff:1.2.3.4", "1.2.3.4" }
            };
            // Norm is called a second time only to put the actual result into the failure message.
            foreach (var kv in cases) Assert.True(BanStore.Norm(kv.Key) == kv.Value, kv.Key + " -> " + (BanStore.Norm(kv.Key) ?? "null"));
        }

        [Fact]
        public void BannedRange_CoversItsAddresses_AndNothingOutside()
        {
            var bans = new BanStore(true);
            // Add and Remove return null on success. A /25 covers last octets 0 through 127, so 77
            // and the IPv4-mapped form of 1 are banned, while 200 is not.
            Assert.Null(bans.Add("203.0.113.0/25", 'd', "test range"));
            Assert.True(bans.IsBanned("203.0.113.77"));
            Assert.True(bans.IsBanned("::ffff:203.0.113.1"));
            Assert.False(bans.IsBanned("203.0.113.200"));
            // The ban is removed by the equivalent explicit range, so both forms must normalise to
            // the same entry.
            Assert.Null(bans.Remove("203.0.113.0-203.0.113.127"));
            Assert.False(bans.IsBanned("203.0.113.77"));
            // Adding the range again right after the removal must take effect, even while that
            // removal is still waiting to be written.
            Assert.Null(bans.Add("203.0.113.0/25", 'd', "banned again before the removal is written"));
            Assert.True(bans.IsBanned("203.0.113.77"));
        }

        [Fact]
        public void RepeatOffender_IsBannedOneStepLonger()
        {
            // An auto-ban lasts 168 hours by default, which is one week. A first offender gets 1
            // week, and a repeat offender is expected to step up to 1 month.
            EngineSettings.AutoBanHours = 168;
            var past = DateTime.UtcNow.AddDays(-10);
            // Seeds the ban file with one tab-separated ban. It started ten days ago and ended a
            // week later, so it is already over when the store loads.
            File.WriteAllText(Path.Combine(EngineSettings.AppDir, "bans.tsv"),
                "192.0.2.66\t" + UtcTime.Stamp(past) + "\t" + UtcTime.Stamp(past.AddHours(168)) + "\told scan\t1\t3\t\t1\r\n");
            var bans = new BanStore(true);
            Assert.False(bans.IsBanned("192.0.2.66"));                      // that ban has expired
            Assert.Equal("1 month", bans.AddAuto("192.0.2.66", "port scan again"));
            Assert.Null(bans.AddAuto("192.0.2.66", "and again"));            // already banned: no second ban
            Assert.Equal("1 week", bans.AddAuto("192.0.2.67", "first scan"));
        }

        [Fact]
        public void EventStore_WritesAndReadsBackThroughSqlite()
        {
            Assert.True(EventStore.Available, EventStore.Error);
            DateTime before = DateTime.UtcNow.AddSeconds(-1);
            string today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            long counted = EventStore.Query("SELECT n FROM counters WHERE name='inbound_blocked' AND day=?", today).Select(r => EventStore.Long(r["n"])).Sum();   // the store may already hold today's counts of other tests
            EventStore.Add("scan", "198.51.100.99", 0, null, null, "Port scan, 4 ports: 22 SSH, 23 Telnet", "detected", false, 0);
            EventStore.Count("inbound_blocked", 3);
            EventStore.Count("inbound_blocked", 2);
            // Flush pushes the buffered event and both counts into the store before the queries.
            // The counts of 3 and 2 should add 5 to today's row.
            EventStore.Flush();

            // Only rows stamped from one second before the test onward are matched, so older rows
            // for the same address are ignored.
            var row = Assert.Single(EventStore.Query("SELECT t, day, kind, detail, banned FROM events WHERE ip=? AND t>=?", "198.51.100.99", EventStore.Stamp(before)));
            Assert.Equal("scan", row["kind"]);
            Assert.Equal("Port scan, 4 ports: 22 SSH, 23 Telnet", row["detail"]);
            Assert.Equal(0L, EventStore.Long(row["banned"]));
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), row["day"]);
            Assert.InRange(EventStore.When(row["t"]), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            var n = EventStore.Query("SELECT n FROM counters WHERE name='inbound_blocked' AND day=?", today);
            Assert.Equal(counted + 5L, EventStore.Long(Assert.Single(n)["n"]));
        }

        [Fact]
        public void LoginGuard_CountsWebLogFailuresOfOneAddressUntilBanned()
        {
            string log = Path.Combine(EngineSettings.AppDir, "nginx-access.log");
            File.WriteAllText(log, "198.51.100.50 - - [22/Oct/2026:09:59:00 +0200] \"GET /old HTTP/1.1\" 404 10 \"-\" \"x\"\n");   // history: not counted
            EngineSettings.Remove("WebBan");                                   // a new installation: the dialog's Default, web banning off
            EngineSettings.Remove("WebFailures");                              // ... and 30 errors
            EngineSettings.WebWindowMin = 10;
            EngineSettings.WebLogs = log;
            var bans = new BanStore(true);
            var guard = new LoginGuard(bans, true, null);
            var seen = new List<LoginFailure>();
            guard.Failed += f => seen.Add(f);
            // Appends one access-log line for the address, with the given request path and status
            // code.
            Action<string, int> hit = (path, status) => File.AppendAllText(log,
                "198.51.100.50 - - [22/Oct/2026:10:00:00 +0200] \"POST " + path + " HTTP/1.1\" " + status + " 162 \"-\" \"python-requests\"\n");
            guard.PollWeb(); hit("/login", 401); guard.PollWeb();
            Assert.Empty(seen);                                                // off: the log is not read

            EngineSettings.WebBan = true;
            guard.PollWeb();                                                   // starts watching at the end of the file
            hit("/login", 401); hit("/login", 401); hit("/admin", 403);
            hit("/", 200);                                                     // a page visit is no failure
            guard.PollWeb();
            // Two 401s and one 403 give three failures in a row, and the 200 is ignored. The
            // events therefore carry counts 1, 2 and 3, and there is no ban yet.
            Assert.Equal(new[] { 1, 2, 3 }, seen.Select(f => f.Count).ToArray());
            Assert.False(bans.IsBanned("198.51.100.50"));

            // 27 more 404s bring the total to 30, the default threshold. Only the last failure
            // event should carry the ban.
            for (int i = 3; i < 30; i++) hit("/wp-login.php", 404);
            guard.PollWeb();
            Assert.False(seen[seen.Count - 2].Banned);
            Assert.Equal(30, seen.Last().Count);
            Assert.True(seen.Last().Banned);
            Assert.True(bans.IsBanned("198.51.100.50"));
        }

        [Fact]
        public void ParsePorts_KeepsValidPortsAndRanges_SkipsTheRest()
        {
            // The input mixes commas, semicolons and spaces. The word, the port above 65535, port
            // 0 and the reversed range are dropped, and 6660-6662 is expanded to three ports.
            string norm = string.Join(",", EngineSettings.ParsePorts("23, 445;6660-6662 x 70000 0 9-8").OrderBy(p => p).Select(p => p.ToString()).ToArray());
            Assert.Equal("23,445,6660,6661,6662", norm);
        }
    }
}
