using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;

namespace WinFwView
{
    /// <summary>
    /// The client of the Quametix server ("relay"): licence and trial (License), plan changes, usage
    /// statistics (Telemetry), problem and bug reports, the AI relay (Ask) and its MCP tunnel.
    /// One JSON object per line over TLS: the request, then the answer. Every request carries the
    /// key (unless withoutKey), this installation's machine id and fingerprint - what License
    /// verifies in the signed answer, with the nonce License puts in. The server's certificate is
    /// its own (self-signed): it is pinned by thumbprint once the user trusts it.
    /// Host and port come from the machine-wide settings (RelayHost, RelayPort).
    /// </summary>
    internal static class AiRelayClient
    {
        /// <summary>The server showed a certificate that is neither from a trusted authority nor pinned.</summary>
        public sealed class UntrustedCertificate : Exception
        {
            public readonly string Subject, Thumbprint;
            public UntrustedCertificate(string subject, string thumbprint)
                : base("the Quametix server's certificate is not trusted yet (" + thumbprint + ")")
            { Subject = subject; Thumbprint = thumbprint; }
        }

        /// <summary>
        /// The serializer's default limit is 2,097,152 characters; AI answers and MCP results can
        /// be larger.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        public static string Host { get { return EngineSettings.Text("RelayHost", "quametix.io").Trim(); } }
        public static int Port { get { return EngineSettings.Int("RelayPort", 443); } }
        public static string Key { get { return License.Key; } }
        public static string ServiceName { get { return "Quametix AI relay service (" + Host + ")"; } }

        /// <summary>The relay's AI can be used: a server is set, the licence includes AI and the user did
        /// not switch it off (Help > AI relay service).</summary>
        public static bool Configured
        {
            get
            {
                if (Host.Length == 0 || EngineSettings.Int("AiRelayOff", 0) != 0 || !License.Active) return false;
                License.Info i = License.Last;
                return i != null && i.Ai;
            }
        }

        /// <summary>Answers the MCP requests the relay's AI sends back through the tunnel (MainForm.McpSetup.cs SetupMcp).</summary>
        public static Func<string, string> McpHandler;

        public static void SetToken(string token) { EngineSettings.SetText("AiRelayToken", token ?? ""); }

        static bool Trusted(string thumbprint)
        {
            // A comma-separated list, compared ignoring case and surrounding spaces.
            foreach (string t in EngineSettings.Text("RelayTrusted", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (string.Equals(t.Trim(), thumbprint, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Pin the server certificate the user confirmed.</summary>
        public static void TrustCertificate(string thumbprint)
        {
            if (string.IsNullOrEmpty(thumbprint) || Trusted(thumbprint)) return;
            string had = EngineSettings.Text("RelayTrusted", "");
            // Stored upper-case; a thumbprint already pinned is never added twice.
            EngineSettings.SetText("RelayTrusted", (had.Length > 0 ? had + "," : "") + thumbprint.ToUpperInvariant());
        }

        public static Dictionary<string, object> Call(Dictionary<string, object> request, int timeoutSeconds, bool withoutKey)
        {
            return CallAt(Host, request, timeoutSeconds, withoutKey);
        }

        public static Dictionary<string, object> Request(string cmd, Dictionary<string, string> args = null)
        {
            return RequestAt(Host, cmd, args);
        }

        public static Dictionary<string, object> RequestAt(string host, string cmd, Dictionary<string, string> args = null)
        {
            var req = new Dictionary<string, object> { { "cmd", cmd } };
            // Arguments are copied after "cmd", so an argument named cmd replaces it.
            if (args != null) foreach (var kv in args) req[kv.Key] = kv.Value;
            return CallAt(host, req, 30, false);
        }

        /// <summary>The relay's AI: one question (the first carries the context); session continues a chat.
        /// mcpUrl "tunnel" lets the AI read this computer's data through McpHandler.</summary>
        public static string Ask(string prompt, string mcpUrl, ref string session, out string err)
        {
            err = null;
            try
            {
                var req = new Dictionary<string, object> { { "cmd", "ask" }, { "prompt", prompt ?? "" } };
                if (!string.IsNullOrEmpty(session)) req["session"] = session;
                if (!string.IsNullOrEmpty(mcpUrl)) req["mcp"] = mcpUrl;
                Dictionary<string, object> r = Call(req, 300, false);
                object v;
                // A token from the server is saved, and CallAt sends it on every later keyed call.
                if (r.TryGetValue("token", out v) && v != null && v.ToString().Length > 0) SetToken(v.ToString());
                if (r.TryGetValue("session", out v) && v != null) session = v.ToString();
                if (r.TryGetValue("answer", out v) && v != null) return v.ToString();
                err = r.TryGetValue("error", out v) && v != null ? v.ToString() : "the AI relay service sent no answer";
            }
            catch (UntrustedCertificate) { err = "the Quametix server's certificate is not confirmed yet (Help > License > Check license confirms it)"; }
            catch (Exception ex) { err = ex.Message; }
            // Never throws: every failure comes back as null with err set.
            return null;
        }

        static Dictionary<string, object> CallAt(string host, Dictionary<string, object> request, int timeoutSeconds, bool withoutKey)
        {
            if (string.IsNullOrEmpty(host)) throw new InvalidOperationException("no Quametix server is set");
            // A copy, so the caller's dictionary is not changed. An explicit "key" in it wins over
            // License.Key.
            var req = new Dictionary<string, object>(request);
            if (!withoutKey && !req.ContainsKey("key")) req["key"] = License.Key;
            string token = EngineSettings.Text("AiRelayToken", "");
            if (!withoutKey && token.Length > 0) req["token"] = token;
            req["machine"] = License.MachineId;
            req["fingerprint"] = License.Fingerprint;
            req["computer"] = Environment.MachineName;
            req["version"] = typeof(AiRelayClient).Assembly.GetName().Version.ToString();
            // At least 5 s, applied separately to the connect, each read and each write; 30 gives
            // 30000 ms, 0 gives 5000.
            int ms = Math.Max(5, timeoutSeconds) * 1000;
            using (var tcp = new TcpClient())
            {
                // Connect has no timeout of its own, so the wait bounds it; disposing the client
                // ends a pending attempt.
                IAsyncResult ar = tcp.BeginConnect(host, Port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(ms)) throw new TimeoutException(host + ":" + Port + " does not answer");
                tcp.EndConnect(ar);
                tcp.ReceiveTimeout = ms; tcp.SendTimeout = ms;
                X509Certificate2 seen = null;
                using (var ssl = new SslStream(tcp.GetStream(), false, (s, cert, chain, errors) =>
                {
                    if (cert == null) return false;
                    seen = new X509Certificate2(cert);
                    // Accepts a certificate with a valid chain or a pinned thumbprint; it is kept
                    // so a refusal can name it.
                    return errors == SslPolicyErrors.None || Trusted(seen.Thumbprint);
                }))
                {
                    try { ssl.AuthenticateAsClient(host); }
                    catch (AuthenticationException)
                    {
                        // Only a seen, unpinned certificate becomes UntrustedCertificate; other
                        // handshake failures are rethrown unchanged.
                        if (seen != null && !Trusted(seen.Thumbprint)) throw new UntrustedCertificate(seen.Subject, seen.Thumbprint);
                        throw;
                    }
                    // No BOM, so the first JSON line starts clean; AutoFlush sends each line at
                    // once.
                    var w = new StreamWriter(ssl, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
                    var rd = new StreamReader(ssl, Encoding.UTF8);
                    w.WriteLine(Json.Serialize(req));
                    // The server may send any number of mcp_call lines before the reply; the first
                    // line without one is the answer.
                    while (true)
                    {
                        string line = rd.ReadLine();
                        if (line == null) throw new IOException("the Quametix server closed the connection without an answer");
                        var reply = Json.DeserializeObject(line) as Dictionary<string, object>;
                        if (reply == null) throw new InvalidDataException("the Quametix server's answer is not readable");
                        object call;
                        if (!reply.TryGetValue("mcp_call", out call) || call == null) return reply;
                        // a data request of the relay's AI through the tunnel: answered here, then the answer still follows
                        Func<string, string> h = McpHandler;
                        string result;
                        try { result = h != null ? h(call.ToString()) : "{\"error\":\"AI access is not set up on this computer\"}"; }
                        catch (Exception ex) { result = "{\"error\":" + Json.Serialize(ex.Message) + "}"; }
                        w.WriteLine(Json.Serialize(new Dictionary<string, object> { { "mcp_result", result } }));
                    }
                }
            }
        }
    }
}
