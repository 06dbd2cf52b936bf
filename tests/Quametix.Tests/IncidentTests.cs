/*
 * Tests for incident records. They cover saving and reloading with a tamper check over the
 * timeline, the rule that makes an incident major, the deadlines of its reports and the auto-close
 * marker. They also cover forwarding to a web endpoint with a queue file as fallback, and the
 * report built from stored events. Tests that create incidents set the forwarding config first. T0
 * is a fixed UTC instant, so deadlines can be compared exactly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using WinFwView;
using Xunit;

namespace WinFwView.Tests
{
    // Incidents, IncidentForward and ReportBuilder keep their files in the data folder: one folder for the
    // whole test run (QUAMETIX_DATA), and these tests one after the other.
    [Collection("Incidents")]
    public class IncidentTests
    {
        static IncidentTests()
        {
            TestData.Use();
        }

        static readonly DateTime T0 = new DateTime(2026, 3, 2, 8, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void SavedIncidentReloadsWithIntactChain_AndAChangedEntryBreaksIt()
        {
            IncidentForward.ApplyConfig("", "", "", "none", "", "");
            var inc = Incidents.Create("manual", "Malware", "Phishing - user entered password", "test", "alice", "mail reported");
            Incidents.Add(inc, "bob", "password reset");
            inc.Impact = "one mailbox"; inc.Owner = "bob"; inc.CriticalServices = true; inc.MaliciousAccess = true;
            inc.MajorDecided = true; inc.Major = true; inc.Classified = T0; inc.InitialSent = T0.AddHours(3);
            // Save persists every field set above, and the reload is compared field by field. The
            // final report was never sent, so its time comes back as DateTime.MinValue.
            Incidents.Save(inc);

            var back = Incidents.Get(inc.Id);
            // An id is INC followed by two dash-separated groups of four digits.
            Assert.Matches(@"^INC-\d{4}-\d{4}$", back.Id);
            Assert.Equal(new object[] { inc.Title, inc.Category, "open", "one mailbox", "bob", true, true, true, true, T0, T0.AddHours(3), DateTime.MinValue },
                new object[] { back.Title, back.Category, back.Status, back.Impact, back.Owner, back.CriticalServices, back.MaliciousAccess, back.MajorDecided, back.Major,
                    back.Classified, back.InitialSent, back.FinalSent });
            Assert.Equal(new[] { "alice", "bob" }, back.Timeline.Select(e => e.Who).ToArray());
            // Verify returns null for an unbroken chain. Otherwise it returns an error text that
            // starts with the broken entry.
            Assert.Null(Incidents.Verify(back));

            // someone edits the first entry in the stored file
            string file = Path.Combine(Incidents.Folder, inc.Id + ".json");
            // Edits the first timeline entry's text directly in the JSON file. The stored chain no
            // longer matches, so Verify should report entry 1.
            File.WriteAllText(file, File.ReadAllText(file).Replace("mail reported", "nothing happened"));
            string err = Incidents.Verify(Incidents.Get(inc.Id));
            Assert.NotNull(err);
            Assert.StartsWith("entry 1 ", err);
        }

        [Fact]
        public void MajorFollowsTheCriteriaUnlessAPersonDecided()
        {
            Assert.False(new Incident { CriticalServices = true, Clients = true }.IsMajor);              // one other criterion is not enough
            Assert.True(new Incident { CriticalServices = true, Clients = true, DataLoss = true }.IsMajor);
            // Critical services together with malicious access is enough for major on its own.
            Assert.True(new Incident { CriticalServices = true, MaliciousAccess = true }.IsMajor);
            Assert.False(new Incident { MaliciousAccess = true, Clients = true, DataLoss = true, Economic = true }.IsMajor);  // no critical service
            // Once a person has decided, Major overrides the criteria. SuggestMajor still reflects
            // the criteria, while IsMajor follows the decision.
            var decided = new Incident { CriticalServices = true, MaliciousAccess = true, MajorDecided = true, Major = false };
            Assert.True(decided.SuggestMajor);
            Assert.False(decided.IsMajor);
            Assert.True(new Incident { MajorDecided = true, Major = true }.IsMajor);
        }

        [Fact]
        public void DoraDeadlinesFollowClassificationAndReportsSent()
        {
            var i = new Incident { Detected = T0, MajorDecided = true, Major = true };
            Assert.Equal(T0.AddHours(24), i.InitialDue);                  // not classified yet: 24 h after detection
            i.Classified = T0.AddHours(2);
            Assert.Equal(T0.AddHours(6), i.InitialDue);                   // 4 h after classification
            i.Classified = T0.AddHours(22);
            Assert.Equal(T0.AddHours(24), i.InitialDue);                  // but never later than 24 h after detection
            Assert.True(i.Overdue);
            Assert.StartsWith("initial notification due ", i.NextDue);

            i.InitialSent = T0.AddHours(5);
            // The intermediate report is due 72 hours after the initial notification was sent: T0
            // plus 5 h plus 72 h.
            Assert.Equal(T0.AddHours(5 + 72), i.IntermediateDue);
            Assert.StartsWith("intermediate report due ", i.NextDue);
            i.IntermediateSent = T0.AddDays(2);
            // The final report is due one calendar month after the intermediate report was sent.
            Assert.Equal(T0.AddDays(2).AddMonths(1), i.FinalDue);
            Assert.StartsWith("final report due ", i.NextDue);
            i.FinalSent = T0.AddDays(20);
            Assert.Equal("", i.NextDue);
            Assert.False(i.Overdue);

            i.Major = false;                                              // not major: nothing is due
            i.FinalSent = DateTime.MinValue;
            Assert.Equal("", i.NextDue);
        }

        [Fact]
        public void AutoCloseEntryMarksTheIncidentUntilReopened()
        {
            var i = new Incident { Status = "closed", Kind = "service" };
            // A timeline entry that starts with AutoClosedText marks the incident as auto-closed.
            // The rest of that text becomes the reason.
            Incidents.Add(i, Incidents.Me, Incidents.AutoClosedText + "the service runs again");
            Assert.True(i.AutoClosed);
            Assert.Equal("the service runs again", i.AutoCloseReason);
            Assert.Equal("closed (auto)", i.StatusText);
            // A later entry with ReopenedText clears the auto-closed mark.
            Incidents.Add(i, "bob", Incidents.ReopenedText);
            Assert.False(i.AutoClosed);
        }

        /// <summary>
        /// Binding to port 0 makes the system pick a free loopback port. The listener is then
        /// stopped so HttpListener can use that port.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public async Task ForwardPostsTheIncidentAsJson_AndQueuesItWhenTheEndpointFails()
        {
            int port = FreePort();
            string url = "http://127.0.0.1:" + port + "/incidents/";
            // Points forwarding at the local endpoint with an API-key header. The queue file is
            // deleted so the later Waiting count reflects only the second incident.
            IncidentForward.ApplyConfig(url, "X-API-Key", "s3cret", "none", "", "");
            File.Delete(Path.Combine(EngineSettings.AppDir, "incident-queue.txt"));
            try
            {
                using (var http = new HttpListener())
                {
                    http.Prefixes.Add(url);
                    http.Start();
                    string body = null, method = null, key = null, type = null;
                    // Serves exactly one request on a worker task. It records the method, key
                    // header, content type and body, then answers 200.
                    var served = Task.Run(() =>
                    {
                        var ctx = http.GetContext();
                        method = ctx.Request.HttpMethod; key = ctx.Request.Headers["X-API-Key"]; type = ctx.Request.ContentType;
                        body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                        ctx.Response.StatusCode = 200;
                        ctx.Response.Close();
                    });
                    var inc = Incidents.Create("manual", "Other", "Forwarded one", "test", "alice", null);
                    // Run returns true once the post has succeeded. WhenAny then gives the server
                    // task up to 10 seconds before the test fails.
                    Assert.True(IncidentForward.Run());
                    Assert.Same(served, await Task.WhenAny(served, Task.Delay(10000)));
                    Assert.Equal("POST", method);
                    Assert.Equal("s3cret", key);
                    Assert.StartsWith("application/json", type);
                    Assert.Contains("\"id\":\"" + inc.Id + "\"", body);
                    Assert.Contains("\"title\":\"Forwarded one\"", body);
                    Assert.Equal(0, IncidentForward.Waiting);
                }

                // nobody listens now: the incident waits in the queue file
                var second = Incidents.Create("manual", "Other", "Waits in the queue", "test", "alice", null);
                // The listener is disposed, so the post fails. The incident should stay queued,
                // with its id in LastError and a queue-file line made of web, a tab and the id.
                IncidentForward.Run();
                Assert.Equal(1, IncidentForward.Waiting);
                Assert.Contains(second.Id, IncidentForward.LastError);
                Assert.Contains("web\t" + second.Id, File.ReadAllText(Path.Combine(EngineSettings.AppDir, "incident-queue.txt")));
            }
            finally { IncidentForward.ApplyConfig("", "", "", "none", "", ""); }
        }

        [Fact]
        public void ReportBuilderCountsTheStoredEvents()
        {
            Assert.True(EventStore.Available, EventStore.Error);
            // The range runs from yesterday through today, so events added now fall inside it.
            var b = new ReportBuilder(DateTime.Today.AddDays(-1), DateTime.Today);
            var before = b.Collect(false);                               // the history may hold other tests' events
            EventStore.Add("scan", "10.1.2.3", 0, null, null, "ports 445 TCP, 3389 TCP", "banned", true, 0);
            EventStore.Add("scan", "10.1.2.4", 0, null, null, "ports 22 TCP", "", false, 0);
            EventStore.Add("login", "10.1.2.3", 3389, "RDP", "administrator", "failed", "", false, 0);
            EventStore.Add("ban", "10.1.2.3", 0, null, null, "banned", "", true, 0);
            EventStore.Count("inbound_blocked", 1234);
            EventStore.Flush();

            var d = b.Collect(false);
            // Only the differences from the first collection are checked: two scans, one login,
            // one ban and 1234 blocked inbound attempts.
            Assert.Equal(new long[] { 2, 1, 1, 1234 }, new[] { d.Scans - before.Scans, d.Logins - before.Logins, d.Bans - before.Bans, d.Inbound - before.Inbound });
            Assert.Contains(d.Ports, p => p[0] == "445 TCP");
            string html = b.Html(d, "posture text", "");
            // Each total appears in the HTML with N0 group separators, inside a bold element
            // followed by its label.
            Assert.Contains("<b>" + d.Inbound.ToString("N0") + "</b><span>blocked inbound connection attempts</span>", html);
            Assert.Contains("<b>" + (d.Scans + d.Traps).ToString("N0") + "</b><span>port scans and trap-port hits</span>", html);
            Assert.Contains("<b>" + d.Bans.ToString("N0") + "</b><span>addresses banned</span>", html);
            Assert.Contains("<td>RDP</td>", html);
            Assert.Contains("posture text", html);
        }
    }
}
