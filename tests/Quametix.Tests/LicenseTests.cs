using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using WinFwView;
using Xunit;

namespace WinFwView.Tests
{
    // License and AiRelayClient against a TLS listener on 127.0.0.1 with its own self-signed certificate
    // (made with openssl, as the relay stand-in does). The settings live in the test run's data folder.
    [Collection("License")]
    public class LicenseTests : IDisposable
    {
        /// <summary>
        /// Runs once, before the first instance is built, so TestData.Use precedes every
        /// EngineSettings call that the constructor makes.
        /// </summary>
        static LicenseTests()
        {
            TestData.Use();
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own listener, port,
        /// certificate and request list.
        /// </summary>
        readonly TlsListener _server = new TlsListener();
        /// <summary>
        /// Maps each setting name to its value before the test; a null value marks a setting that
        /// did not exist, so Dispose removes it rather than writing it back.
        /// </summary>
        readonly Dictionary<string, string> _saved;

        public LicenseTests()
        {
            // Distinct keeps ToDictionary from throwing if a key were listed twice.
            _saved = new[] { "RelayHost", "RelayPort", "RelayTrusted" }.Concat(EngineSettings.WithPrefix("License").Keys)
                .Distinct().ToDictionary(k => k, k => EngineSettings.Text(k, null));
            EngineSettings.SetText("RelayHost", "127.0.0.1");
            EngineSettings.Set("RelayPort", _server.Port);
            // With RelayTrusted gone no certificate is trusted, so each test must trust the
            // listener's thumbprint itself before a call can reach it.
            EngineSettings.Remove("RelayTrusted");
        }

        public void Dispose()
        {
            // Restores each saved setting, or removes it if it was absent before the test.
            foreach (var kv in _saved)
                if (kv.Value == null) EngineSettings.Remove(kv.Key); else EngineSettings.SetText(kv.Key, kv.Value);
            // ToList takes the new keys before any is removed, so the loop does not walk a key set
            // it is changing.
            foreach (string k in EngineSettings.WithPrefix("License").Keys.Where(k => !_saved.ContainsKey(k)).ToList()) EngineSettings.Remove(k);
            // Drops License's cached result so the next test reads the restored settings instead
            // of this test's outcome.
            License.Invalidate();
            _server.Dispose();
        }

        /// <summary>
        /// Builds a licence text of 13 pipe-joined fields: the format tag, machine, key, status, an
        /// expiry one year from today, plan, customer, two numeric fields, the current UTC time,
        /// the nonce and two empty fields. Each field goes through Uri.EscapeDataString, so a '|'
        /// inside a value would be escaped rather than split a field.
        /// </summary>
        static string Licence(string machine, string key, string nonce)
        {
            return string.Join("|", new[] { "QUAMETIX-LICENSE-1", machine, key, "active", DateTime.Today.AddYears(1).ToString("yyyy-MM-dd"), "pro",
                "Test Customer", "1", "0", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), nonce, "", "" }.Select(Uri.EscapeDataString).ToArray());
        }

        [Fact]
        public void LicenseRefusesAForgedAnswer_AndKeepsItsState()
        {
            // The certificate is trusted first so that Check reaches the answer; what is being
            // tested is the answer, not the certificate prompt.
            AiRelayClient.TrustCertificate(_server.Thumbprint);
            License.SetKey("QX-TEST-0001");
            // 256 bytes in base64, shaped like a signature but not produced by the licence
            // server's key.
            string forgedSig = Convert.ToBase64String(Enumerable.Range(0, 256).Select(i => (byte)(i * 7)).ToArray());
            // Each answer is built from the incoming request, so the first one echoes the
            // request's machine, key and nonce and fails only on its signature.
            var answers = new List<Func<Dictionary<string, object>, Dictionary<string, object>>>
            {
                // for this computer and key, fresh nonce - but not signed by the licence server
                r => new Dictionary<string, object> { { "license", Licence((string)r["machine"], (string)r["key"], (string)r["nonce"]) }, { "sig", forgedSig }, { "paid", "True" } },
                // the server refuses (what the relay stand-in answers)
                r => new Dictionary<string, object> { { "ok", 0 }, { "error", "not licensed" } },
            };
            License.Invalidate();
            // Taken right after an Invalidate, so each later Invalidate must give the same values
            // back unless a refused answer was stored.
            bool active = License.Active; string state = License.StateText;
            var before = EngineSettings.WithPrefix("License");
            var errors = new List<string>();
            foreach (var answer in answers)
            {
                _server.Answer = answer;
                string err;
                License.Info info = License.Check(out err);
                Assert.Null(info);
                errors.Add(err);
                // Both sides are ordered by key, so the comparison does not depend on the order in
                // which WithPrefix returns entries.
                Assert.Equal(before.OrderBy(k => k.Key), EngineSettings.WithPrefix("License").OrderBy(k => k.Key));
                // Forces License to re-read from storage; if a refused answer had been persisted,
                // Active, StateText or Last would now differ.
                License.Invalidate();
                Assert.Equal(active, License.Active);
                Assert.Equal(state, License.StateText);
                Assert.Null(License.Last);
            }
            Assert.Contains("not a genuine", errors[0]);
            // The server's own error text is passed through unchanged.
            Assert.Equal("not licensed", errors[1]);
            // what the request carried for the signed answer to be checked against
            var req = _server.Requests.Last();
            // Key, machine id and a non-empty nonce are what a signed answer has to match, so the
            // request has to carry all three.
            Assert.Equal(new object[] { "license", "QX-TEST-0001", License.MachineId, true },
                new object[] { req["cmd"], req["key"], req["machine"], ((string)req["nonce"]).Length > 0 });
        }

        [Fact]
        public void RelayRefusesAnUnknownCertificate_AndCompletesTheCallOnceItIsTrusted()
        {
            // The reply echoes the request's title, so the title x1 gives the ticket T-x1.
            _server.Answer = r => new Dictionary<string, object> { { "ok", 1 }, { "ticket", "T-" + r["title"] } };
            var request = new Dictionary<string, object> { { "cmd", "feedback" }, { "title", "x1" } };
            var ex = Assert.Throws<AiRelayClient.UntrustedCertificate>(() => AiRelayClient.Call(request, 20, false));
            // Compared ignoring case, so that upper-case and lower-case hex forms of the same
            // thumbprint count as equal.
            Assert.Equal(_server.Thumbprint, ex.Thumbprint, StringComparer.OrdinalIgnoreCase);
            Assert.Contains("Quametix test relay", ex.Subject);
            Assert.Empty(_server.Requests);                      // nothing was sent to the unconfirmed server

            AiRelayClient.TrustCertificate(ex.Thumbprint);
            var reply = AiRelayClient.Call(request, 20, false);
            Assert.Equal("T-x1", reply["ticket"]);
            Assert.Equal("feedback", _server.Requests.Single()["cmd"]);
        }

        // A TLS server on 127.0.0.1 that answers each request line with Answer(request).
        sealed class TlsListener : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system choose a free port; the chosen one is read back after Start.
            /// </summary>
            readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            readonly X509Certificate2 _cert;
            public readonly int Port;
            public string Thumbprint { get { return _cert.Thumbprint; } }
            /// <summary>
            /// Volatile because the test thread writes it while pool threads read it for each
            /// connection.
            /// </summary>
            public volatile Func<Dictionary<string, object>, Dictionary<string, object>> Answer;
            /// <summary>
            /// A request is added before its answer is written, so by the time a client call
            /// returns, that request is already in the list.
            /// </summary>
            public readonly List<Dictionary<string, object>> Requests = new List<Dictionary<string, object>>();
            static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

            public TlsListener()
            {
                _cert = MakeCertificate();
                _listener.Start();
                Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                // A background thread, so that a listener left running does not keep the test
                // process alive.
                new Thread(Loop) { IsBackground = true }.Start();
            }

            void Loop()
            {
                while (true)
                {
                    TcpClient c;
                    // AcceptTcpClient throws once Dispose stops the listener, and the throw ends
                    // this loop.
                    try { c = _listener.AcceptTcpClient(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        using (c)
                        using (var ssl = new SslStream(c.GetStream()))
                        {
                            try
                            {
                                // When the client refuses the certificate, the handshake throws
                                // here and the empty catch below swallows it, so nothing is added
                                // to Requests; that is what the second test checks.
                                ssl.AuthenticateAsServer(_cert, false, SslProtocols.Tls12, false);
                                var rd = new StreamReader(ssl, Encoding.UTF8);
                                // Reads one JSON object per connection, taken from the first line;
                                // each connection gets one answer.
                                var req = (Dictionary<string, object>)Json.DeserializeObject(rd.ReadLine());
                                lock (Requests) Requests.Add(req);
                                byte[] b = Encoding.UTF8.GetBytes(Json.Serialize(Answer(req)) + "\n");
                                ssl.Write(b, 0, b.Length);
                                ssl.Flush();
                            }
                            catch { }
                        }
                    });
                }
            }

            /// <summary>
            /// Creates a self-signed certificate and key that last two days in a throwaway folder,
            /// exports them as a password-protected PFX and loads that into memory. The finally
            /// block deletes the folder whether or not openssl succeeded.
            /// </summary>
            static X509Certificate2 MakeCertificate()
            {
                string dir = Path.Combine(Path.GetTempPath(), "quametix-test-cert-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                try
                {
                    Run("req -x509 -newkey rsa:2048 -nodes -days 2 -subj \"/CN=Quametix test relay\" -keyout key.pem -out cert.pem", dir);
                    // the older PKCS#12 ciphers: what Mono's and Windows' importers read
                    Run("pkcs12 -export -inkey key.pem -in cert.pem -out cert.pfx -passout pass:test -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1", dir);
                    // The PFX bytes are read into memory before the folder is deleted, so the
                    // certificate object does not depend on the files.
                    return new X509Certificate2(File.ReadAllBytes(Path.Combine(dir, "cert.pfx")), "test", X509KeyStorageFlags.Exportable);
                }
                finally { try { Directory.Delete(dir, true); } catch { } }
            }

            /// <summary>
            /// Runs openssl in the given folder and throws with its error output when the exit code
            /// is not zero, so a failing openssl shows up as an error in the test that uses it.
            /// </summary>
            static void Run(string args, string dir)
            {
                using (var p = Process.Start(new ProcessStartInfo("openssl", args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true }))
                {
                    p.StandardOutput.ReadToEnd(); string err = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode != 0) throw new InvalidOperationException("openssl " + args + ": " + err);
                }
            }

            /// <summary>
            /// Stopping the listener makes the pending accept in Loop throw, which ends the accept
            /// thread.
            /// </summary>
            public void Dispose() { try { _listener.Stop(); } catch { } }
        }
    }
}
