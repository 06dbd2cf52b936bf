/*
 * Starts one EngineIpc.Server for the whole class and checks what clients get from it. xUnit
 * builds a new instance for every test, so the constructor takes a lock and creates the BanStore,
 * the ProtectionEngine and the server only on the first run; later instances reuse the static
 * fields. Tests then reach the service only through EngineIpc.Call and RemoteEngine, and compare
 * the answers with the server-side objects held in those fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace WinFwView.Tests
{
    // The protection service's side of the pipe (EngineIpc.Server on the service's own pipe name, with the
    // engine and ban store the service gives it) and the window's client side (EngineIpc.Call, RemoteEngine).
    public class ServiceTests
    {
        static readonly object Gate = new object();
        static BanStore _bans;
        static ProtectionEngine _engine;

        public ServiceTests()
        {
            lock (Gate)
            {
                // Without this check every test would start another server on the same pipe, each
                // with its own engine and ban store.
                if (_engine != null) return;
                NetshStub.Use();                              // ban rules go to the netsh stand-in
                _bans = new BanStore(true);
                _engine = new ProtectionEngine(_bans, false);
                new EngineIpc.Server(_engine, _bans).Start();
            }
        }

        [Fact]
        public void ServerAnswersStatusAndBanAndRefusesAnUnknownCommand()
        {
            const string ip = "198.51.100.231";
            try
            {
                Dictionary<string, object> status = EngineIpc.Call("status", null, 5000);
                Assert.NotNull(status);
                Assert.Equal("True", EngineIpc.S(status, "ok"));
                // The status answer must carry the ban count as text, equal to the store's active
                // bans at that moment.
                Assert.Equal(_bans.Active.Count.ToString(), EngineIpc.S(status, "bans"));

                Dictionary<string, object> ban = EngineIpc.Call("ban", new Dictionary<string, object> { { "ip", ip }, { "expiry", "h" }, { "reason", "service test" } }, 5000);
                Assert.Equal("", EngineIpc.S(ban, "error"));
                Assert.Equal("True", EngineIpc.S(ban, "ok"));
                Assert.True(_bans.IsBanned(ip));

                Dictionary<string, object> unknown = EngineIpc.Call("reboot", null, 5000);
                // An unknown command is answered with an error naming it and no "ok" key at all,
                // rather than "ok" set to False.
                Assert.Equal("unknown command reboot", EngineIpc.S(unknown, "error"));
                Assert.False(unknown.ContainsKey("ok"));
            }
            finally { _bans.Remove(ip); _bans.Flush(); }
        }

        [Fact]
        public void RemoteEngineTurnsTheServicesScansIntoScanDetected()
        {
            const string ip = "203.0.113.77";
            // Clears earlier observations so this address's 12 port hits are judged fresh.
            _engine.ForgetSessions();
            foreach (int port in new[] { 21, 22, 23, 25, 110, 143, 445, 1433, 3306, 3389, 5432, 5900 })
                _engine.Observe(new FwEvent { Action = "Blocked", Direction = "Inbound", Protocol = "TCP", ProtoNum = 6, SrcIp = ip, DstIp = "192.0.2.10", DstPort = port, SrcPort = 40000 + port, Time = DateTime.Now });
            ScanInfo served = _engine.RecentScans.Last(s => s.Ip == ip);

            var got = new List<ScanInfo>();
            var remote = new RemoteEngine();
            remote.ScanDetected += s => { lock (got) got.Add(s); };
            // RemoteEngine reports scans on its own schedule, so the loop polls for up to 100 ×
            // 100 ms, about 10 seconds. The handler and this loop share got, so both lock it.
            for (int i = 0; i < 100; i++)
            {
                lock (got) if (got.Any(s => s.Ip == ip)) break;
                Thread.Sleep(100);
            }
            ScanInfo seen;
            lock (got) seen = got.LastOrDefault(s => s.Ip == ip);
            Assert.NotNull(seen);
            // Comparing both sides as arrays checks all six fields in one assertion, so a failure
            // message shows every value.
            Assert.Equal(new object[] { served.Utc, served.Ports, served.PortList, served.Action, served.Slow, served.Trap },
                         new object[] { seen.Utc, seen.Ports, seen.PortList, seen.Action, seen.Slow, seen.Trap });
        }
    }
}
