/*
 * Provides a named-pipe request/reply channel between a service process that owns the engine and a
 * windowed client that does not. Call is the client side: it connects, writes one
 * newline-terminated JSON object whose values are all strings, reads one line back and returns the
 * parsed dictionary, or null. Server runs listener threads that each accept a connection, check
 * write commands against the caller's Windows identity, dispatch to the engine or ban store, and
 * answer with one JSON line. RemoteEngine polls the server on a timer, turns reply rows back into
 * event objects and moves its own since-marks forward, so later polls ask only for newer rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace WinFwView
{
    // The service runs the engine; the window is a client. They talk over a named pipe, one JSON
    // request and one JSON reply per connection, so the protection keeps working while nobody is
    // logged in.
    internal static class EngineIpc
    {
        /// <summary>
        /// Client and server both use this pipe name, so the two must match; the service-controller
        /// name is a separate constant even though it holds the same text.
        /// </summary>
        public const string PipeName = "QuametixProtection";
        public const string ServiceName = "QuametixProtection";

        /// <summary>
        /// One serializer is shared by client and server code. The raised limit (16 * 1024 * 1024 =
        /// 16,777,216 characters) keeps long scan or login lists from being rejected.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };

        /// <summary>
        /// Returns null on any failure: no server within timeoutMs, a broken pipe, or a reply that
        /// is not a JSON object. Callers treat null as unreachable. Each call opens its own
        /// connection, matching the server's one request per connection.
        /// </summary>
        public static Dictionary<string, object> Call(string cmd, Dictionary<string, object> args = null, int timeoutMs = 3000)
        {
            try
            {
                // The Impersonation level is what lets the server's RunAsClient take on this
                // caller's identity for the administrator check.
                using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.None,
                                                            TokenImpersonationLevel.Impersonation))
                {
                    // Connect throws when no server instance is free within timeoutMs, and the
                    // catch turns that into null.
                    pipe.Connect(timeoutMs);
                    var req = new Dictionary<string, object> { { "cmd", cmd } };
                    // Every argument travels as text (null becomes ""), so the server parses
                    // numbers back with TryParse. An args entry named cmd would replace the
                    // command.
                    if (args != null) foreach (var kv in args) req[kv.Key] = kv.Value == null ? "" : kv.Value.ToString();
                    // The trailing newline ends the request, because the server reads exactly one
                    // line.
                    byte[] buf = Encoding.UTF8.GetBytes(Json.Serialize(req) + "\n");
                    pipe.Write(buf, 0, buf.Length);
                    pipe.Flush();
                    string reply = new StreamReader(pipe, Encoding.UTF8).ReadLine();
                    // The as-cast gives null when the reply parses to anything other than a JSON
                    // object.
                    return Json.DeserializeObject(reply ?? "") as Dictionary<string, object>;
                }
            }
            catch
            {
                return null;              // the caller falls back to the local engine
            }
        }

        /// <summary>
        /// Returns null when the service cannot be queried, for example when it is not installed;
        /// otherwise returns the controller's current state, such as Running or Stopped.
        /// </summary>
        public static ServiceControllerStatus? ServiceStatus()
        {
            try
            {
                using (var sc = new ServiceController(ServiceName))
                    return sc.Status;
            }
            catch
            {
                return null;              // not installed
            }
        }

        /// <summary>
        /// A null dictionary, a missing key and a null value all give "", so callers can chain
        /// lookups without null checks.
        /// </summary>
        internal static string S(Dictionary<string, object> d, string k)
        {
            object v;
            return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : "";
        }
        /// <summary>
        /// Prefers the UTC ticks under "u" and falls back to local-clock ticks under "t", converted
        /// to UTC. Returns DateTime.MinValue when neither parses to a tick count strictly between 0
        /// and DateTime.MaxValue.Ticks; the polling code skips such rows.
        /// </summary>
        internal static DateTime When(Dictionary<string, object> d)
        {
            long t;
            if (Int64.TryParse(S(d, "u"), out t) && t > 0 && t < DateTime.MaxValue.Ticks)
                return new DateTime(t, DateTimeKind.Utc);
            return Int64.TryParse(S(d, "t"), out t) && t > 0 && t < DateTime.MaxValue.Ticks
                ? UtcTime.ToUtc(new DateTime(t, DateTimeKind.Local))
                : DateTime.MinValue;
        }

        // Commands that change something need the caller to be an administrator; everything else
        // only reads and is allowed through.
        static readonly HashSet<string> WriteCommands = new HashSet<string>
        { "ban", "unban", "edit", "forget", "forget_all", "selftest" };

        // ── the server: the engine's requests, behind a pipe ────────────────────────────────────
        //
        // Four listener threads, each serving one connection at a time, so one slow request does
        // not hold up the others.
        public sealed class Server
        {
            readonly ProtectionEngine _engine;
            readonly BanStore _bans;
            /// <summary>
            /// Volatile because Stop writes it from another thread. A listener blocked in
            /// WaitForConnection only sees the flag after its current connection ends.
            /// </summary>
            volatile bool _stop;
            /// <summary>
            /// Optional sink for error and audit lines; it is called from the listener threads.
            /// </summary>
            public Action<string> Log;

            public Server(ProtectionEngine engine, BanStore bans) { _engine = engine; _bans = bans; }

            /// <summary>
            /// Each call adds four more background threads on the same pipe name, so Start is meant
            /// to run once per Server; the threads do not keep the process alive.
            /// </summary>
            public void Start()
            {
                for (int i = 0; i < 4; i++)
                    new Thread(Loop) { IsBackground = true, Name = "Quametix IPC" }.Start();
            }
            public void Stop() { _stop = true; }

            /// <summary>
            /// Built fresh for every pipe instance. LocalSystem gets full control, Administrators
            /// and interactive users get read/write, and network logons get an explicit deny.
            /// </summary>
            static PipeSecurity Security()
            {
                var ps = new PipeSecurity();
                ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    PipeAccessRights.FullControl, AccessControlType.Allow));
                ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    PipeAccessRights.ReadWrite, AccessControlType.Allow));
                ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
                    PipeAccessRights.ReadWrite, AccessControlType.Allow));
                ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                    PipeAccessRights.FullControl, AccessControlType.Deny));     // never from the network
                return ps;
            }

            /// <summary>
            /// Each iteration creates a new server instance, serves exactly one request and reply,
            /// then disposes it, so a client must reconnect for every request.
            /// </summary>
            void Loop()
            {
                while (!_stop)
                {
                    // The pipe is disposed the moment this iteration leaves - every path.
                    NamedPipeServerStream pipe = null;
                    try
                    {
                        try
                        {
                            // Passing -1 asks for as many instances as the system allows, so all
                            // four threads can hold an instance under the same name at once.
                            pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, -1,
                                PipeTransmissionMode.Byte, PipeOptions.None, 65536, 65536, Security());
                        }
                        catch (PlatformNotSupportedException)
                        {
                            // no pipe ACLs off Windows (Mono); write commands still need an administrator (RunAsClient)
                            pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, -1,
                                PipeTransmissionMode.Byte, PipeOptions.None, 65536, 65536, (PipeSecurity)null);
                        }
                        // The thread blocks here until a client connects; this is why Stop only
                        // takes effect after the next connection.
                        pipe.WaitForConnection();
                        var reader = new StreamReader(pipe, Encoding.UTF8);
                        // Only the first line is read; anything the client sends after it is
                        // ignored.
                        string line = reader.ReadLine();
                        string reply;
                        // Handler exceptions become an error reply, so the client still receives a
                        // line. Failures in the pipe itself fall to the outer catch.
                        try { reply = Handle(pipe, line); }
                        catch (Exception ex) { reply = Json.Serialize(new Dictionary<string, object> { { "error", ex.Message } }); }
                        byte[] outBytes = Encoding.UTF8.GetBytes(reply + "\n");
                        pipe.Write(outBytes, 0, outBytes.Length);
                        pipe.Flush();
                        // Waits until the client has read the reply, so disposing the pipe in
                        // finally does not cut it off. A failure here is ignored because the reply
                        // is already written.
                        try { pipe.WaitForPipeDrain(); } catch { }
                    }
                    catch (Exception ex)
                    {
                        if (Log != null) Log("ipc: " + ex.Message);
                        // The pause keeps a repeating failure, such as pipe creation failing, from
                        // spinning the thread and flooding the log.
                        Thread.Sleep(200);
                    }
                    finally
                    {
                        if (pipe != null) { try { pipe.Dispose(); } catch { } }
                    }
                }
            }

            /// <summary>
            /// Parses one request, applies the administrator rule to write commands, then fills the
            /// reply for the command; unknown commands get an error. Up to four listener threads
            /// run this at once against the same _engine and _bans.
            /// </summary>
            string Handle(NamedPipeServerStream pipe, string line)
            {
                var req = Json.DeserializeObject(line ?? "") as Dictionary<string, object>;
                if (req == null) return Err("bad request");
                string cmd = S(req, "cmd");

                // Read commands skip this block and are answered for any client the pipe's access
                // list lets in.
                if (WriteCommands.Contains(cmd))
                {
                    bool admin = false;
                    string who = "?";
                    // RunAsClient runs the delegate under the connected client's token, so
                    // GetCurrent returns the caller rather than the service account.
                    pipe.RunAsClient(delegate
                    {
                        try
                        {
                            var id = WindowsIdentity.GetCurrent();
                            who = id.Name;
                            admin = new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
                        }
                        catch { }
                    });
                    // If the identity check threw, admin stays false and the change is refused.
                    if (!admin) return Err("this change needs Quametix running as administrator");
                    // Only ban, unban, edit and selftest are written to the log; the two forget
                    // commands pass the check without an audit line.
                    if (Log != null && cmd != "forget" && cmd != "forget_all")
                        Log(cmd + " " + S(req, "ip")
                            + (cmd == "edit" ? " -> " + S(req, "new") + " expiry=" + S(req, "expiry")
                                + (S(req, "reset") == "1" ? " reset-attempts" : "") : "")
                            + (cmd == "ban" ? " expiry=" + S(req, "expiry") + " reason=" + S(req, "reason") : "")
                            + "  (by " + who + ")");
                }

                // Successful commands set "ok" to true, except scans and logins, which return only
                // their lists.
                var ok = new Dictionary<string, object>();
                switch (cmd)
                {
                    case "status":
                        ok["ok"] = true;
                        ok["started"] = _engine.Started.ToString("o");
                        ok["bans"] = _bans.Active.Count;
                        ok["version"] = typeof(EngineIpc).Assembly.GetName().Version.ToString();
                        break;

                    case "scans":
                    {
                        // Since reads "usince" first and then "since", so a client that sends only
                        // local ticks is still served.
                        DateTime since = Since(req, "since");
                        var list = new List<object>();
                        // The strict > drops a row stamped exactly at since, so a client that
                        // moves its mark to the newest row's time does not receive that row again.
                        // Times go out as tick strings, both local ("t") and UTC ("u"), for When
                        // to read.
                        foreach (var s in _engine.RecentScans)
                            if (s.Utc > since) list.Add(new Dictionary<string, object>
                            { { "t", s.Time.Ticks.ToString() }, { "u", s.Utc.Ticks.ToString() }, { "ip", s.Ip }, { "ports", s.Ports },
                              { "slow", s.Slow }, { "dur", s.Duration }, { "act", s.Action }, { "banned", s.Banned },
                              { "pl", s.PortList ?? "" }, { "trap", s.Trap } });
                        ok["scans"] = list;
                        break;
                    }

                    case "vpn":
                    {
                        // Who is on the VPN right now; the public address comes from the user's
                        // last VPN logon when the session itself does not carry it.
                        string err;
                        List<VpnSession> sessions = VpnUsers.Current(out err);
                        // A null list means the session query failed; the reply then carries error
                        // and no ok flag.
                        if (sessions == null) { ok["error"] = err ?? "RRAS not reachable"; break; }
                        var list = new List<object>();
                        foreach (var s in sessions)
                        {
                            string pub; DateTime when;
                            // Fills in the returned session objects only when they lack a public
                            // address and login tracking exists.
                            if (String.IsNullOrEmpty(s.PublicIp) && _engine.Logins != null
                                && _engine.Logins.VpnLogonOf(s.User, out pub, out when))
                            { s.PublicIp = pub; s.PublicSeen = when; }
                            list.Add(new Dictionary<string, object>
                            { { "user", s.User }, { "dom", s.Domain }, { "sec", s.Seconds }, { "vip", s.VpnIp ?? "" },
                              { "dev", s.Device ?? "" }, { "pub", s.PublicIp ?? "" }, { "auth", s.Auth ?? "" },
                              { "tun", s.Tunnel ?? "" }, { "in", s.BytesIn }, { "out", s.BytesOut } });
                        }
                        ok["vpn"] = list;
                        ok["acct"] = VpnAccounting.Available;
                        ok["ok"] = true;
                        break;
                    }

                    case "logins":
                    {
                        DateTime since = Since(req, "since");
                        // Firewall rows have their own mark, separate from the login rows, because
                        // the client tracks the two apart.
                        DateTime fsince = Since(req, "fsince");
                        var list = new List<object>();
                        if (_engine.Logins != null)
                        {
                            foreach (var f in _engine.Logins.Recent)
                                if (f.Utc > since) list.Add(new Dictionary<string, object>
                                { { "t", f.Time.Ticks.ToString() }, { "u", f.Utc.Ticks.ToString() }, { "ip", f.Ip }, { "svc", f.Service },
                                  { "user", f.User }, { "n", f.Count }, { "act", f.Action }, { "banned", f.Banned },
                                  { "ws", f.Workstation ?? "" }, { "det", f.Detail ?? "" } });
                        }
                        ok["logins"] = list;
                        if (_engine.Logins != null)
                            ok["web"] = _engine.Logins.WebStatus.Cast<object>().ToList();
                        if (_engine.Tamper != null)
                            ok["fw"] = _engine.Tamper.Recent.Where(c => c.Utc > fsince).Select(c => (object)new Dictionary<string, object>
                            { { "t", c.Time.Ticks.ToString() }, { "u", c.Utc.Ticks.ToString() }, { "a", c.Alert }, { "x", c.Text },
                              { "r", c.Rule ?? "" }, { "p", c.Program ?? "" } }).ToList();
                        break;
                    }

                    case "probe_summary":
                    {
                        int minutes;
                        // Minutes defaults to 60 when missing or not a number, and both calls
                        // clamp it to 1..60; for example, 0 becomes 1 and 240 becomes 60.
                        if (!Int32.TryParse(S(req, "minutes"), out minutes)) minutes = 60;
                        ok["text"] = _engine.ProbeSummary(Math.Max(1, Math.Min(60, minutes)), S(req, "ai") == "1");
                        int src;
                        ok["count"] = _engine.ProbeCount(Math.Max(1, Math.Min(60, minutes)), out src);
                        ok["sources"] = src;
                        break;
                    }

                    case "ban":
                    {
                        string exp = S(req, "expiry");
                        // Only the first character of expiry is passed on, and an empty expiry
                        // becomes 'n'; Flush follows each successful write.
                        _bans.Add(S(req, "ip"), exp.Length > 0 ? exp[0] : 'n', S(req, "reason"));
                        _bans.Flush();
                        ok["ok"] = true;
                        break;
                    }

                    case "unban":
                        _bans.Remove(S(req, "ip"));
                        _engine.Forget(S(req, "ip"));   // both tables - see ProtectionEngine.Forget
                        _bans.Flush();
                        ok["ok"] = true;
                        break;

                    case "edit":
                    {
                        // Reason is passed as null when the key is absent, unlike the other
                        // fields, which become "". An absent reason and an empty one therefore
                        // reach Edit as different values.
                        string why = _bans.Edit(S(req, "ip"), S(req, "new"), req.ContainsKey("reason") ? S(req, "reason") : null, S(req, "expiry"), S(req, "reset") == "1");
                        // A non-null result from Edit is the refusal text; nothing is flushed in
                        // that case.
                        if (why != null) return Err(why);
                        _bans.Flush();
                        ok["ok"] = true;
                        break;
                    }

                    case "selftest":
                        // The self-test runs in the service process on this listener thread, and
                        // the reply waits for it to finish.
                        ok["text"] = SelfTest.Run("-service");
                        ok["ok"] = true;
                        break;

                    case "forget":
                        _engine.Forget(S(req, "ip"));
                        ok["ok"] = true;
                        break;

                    case "forget_all":
                        _engine.ForgetSessions();
                        ok["ok"] = true;
                        break;

                    default:
                        return Err("unknown command " + cmd);
                }
                return Json.Serialize(ok);
            }

            static string Err(string m)
            {
                return Json.Serialize(new Dictionary<string, object> { { "error", m } });
            }

            /// <summary>
            /// Follows the same rule as When, but reads "u" + key (for example "usince") and then
            /// key. A missing or unusable value gives DateTime.MinValue, which returns every row.
            /// </summary>
            static DateTime Since(Dictionary<string, object> req, string key)
            {
                long t;
                if (Int64.TryParse(S(req, "u" + key), out t) && t > 0 && t < DateTime.MaxValue.Ticks)
                    return new DateTime(t, DateTimeKind.Utc);
                return Int64.TryParse(S(req, key), out t) && t > 0 && t < DateTime.MaxValue.Ticks
                    ? UtcTime.ToUtc(new DateTime(t, DateTimeKind.Local)) : DateTime.MinValue;
            }
        }
    }

    // A window that holds no engine and asks the service instead, so closing it - or the
    // machine being unattended - never leaves the server unprotected. Same contract as the
    // engine for reads; the writes go over the same pipe and take effect in the service.
    public class RemoteEngine : IEngine
    {
        /// <summary>
        /// These events are raised from timer or thread-pool threads inside Poll, not from a UI
        /// thread. Handler exceptions are swallowed, so one failing subscriber does not stop the
        /// rest of the batch.
        /// </summary>
        public event Action<ScanInfo> ScanDetected;
        public event Action<LoginFailure> LoginFailed;
        public event Action<FirewallChange> FirewallChanged;
        public bool IsRemote { get { return true; } }

        /// <summary>
        /// Stays null until a poll returns a web list.
        /// </summary>
        public List<string> WebStatus { get; private set; }

        DateTime _fwSince = DateTime.UtcNow;        // ticks on the service's UTC axis
        DateTime _loginSince = DateTime.UtcNow.AddHours(-24);   // show RECENT work, not days of backlog
        /// <summary>
        /// Each mark moves forward to the newest row time it sees and is sent as both UTC and local
        /// ticks.
        /// </summary>
        DateTime _since = DateTime.UtcNow.AddHours(-12);
        /// <summary>
        /// Kept in a field so the timer stays referenced while this object lives.
        /// </summary>
        readonly Timer _poll;
        int _busy;      // set while a poll is in flight

        /// <summary>
        /// Polling starts as soon as the object is constructed; there is no separate start call.
        /// </summary>
        public RemoteEngine()
        {
            // One in-flight poll, bounded calls: first after 500ms, then every 3 seconds.
            _poll = new Timer(delegate { Poll(); }, null, 500, 3000);
        }

        public void Observe(FwEvent fe) { /* nothing to observe here - the service does it */ }

        /// <summary>
        /// When the service does not answer, returns fixed text instead of null, so the caller can
        /// show the result directly.
        /// </summary>
        public string ProbeSummary(int minutes, bool forAi)
        {
            var dMap = EngineIpc.Call("probe_summary", new Dictionary<string, object>
            { { "minutes", minutes }, { "ai", forAi ? "1" : "0" } });
            return dMap == null ? "(the Quametix Protection service is not reachable)" : EngineIpc.S(dMap, "text");
        }
        /// <summary>
        /// Sends the same command without ai. Returns 0 with sources 0 when the service is
        /// unreachable; fields that do not parse also read as 0.
        /// </summary>
        public int ProbeCount(int minutes, out int sources)
        {
            sources = 0;
            var dMap = EngineIpc.Call("probe_summary", new Dictionary<string, object> { { "minutes", minutes } });
            int n;
            if (dMap == null) return 0;
            Int32.TryParse(EngineIpc.S(dMap, "count"), out n);
            Int32.TryParse(EngineIpc.S(dMap, "sources"), out sources);
            return n;
        }

        /// <summary>
        /// The reply is not examined, so the caller cannot tell a refusal from success.
        /// </summary>
        public void ForgetSessions() { EngineIpc.Call("forget_all", null, 3000); }

        // fetch what the service has now, without waiting for the next poll
        public void ReloadData() { ThreadPool.QueueUserWorkItem(delegate { Poll(); }); }

        /// <summary>
        /// Forget is a write command, so the service refuses it unless this process's user is an
        /// administrator; the reply is not checked.
        /// </summary>
        public void Forget(string ip) { EngineIpc.Call("forget", new Dictionary<string, object> { { "ip", ip } }); }

        /// <summary>
        /// Makes two round trips per poll: logins (which also carries firewall changes and web
        /// status), then scans. Each row is turned back into its type and raised as an event, and
        /// the matching since-mark moves up to the newest time seen.
        /// </summary>
        void Poll()
        {
            // While a poll is running, a timer tick or ReloadData call returns at once instead of
            // queuing behind it; _busy holds 1 while busy and 0 when idle.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;    // one in flight; never stack
            try
            {
                // Both UTC and local ticks are sent; the server prefers the u-prefixed UTC values.
                var map = EngineIpc.Call("logins", new Dictionary<string, object>
                { { "usince", _loginSince.Ticks }, { "ufsince", _fwSince.Ticks },
                  { "since", _loginSince.ToLocalTime().Ticks }, { "fsince", _fwSince.ToLocalTime().Ticks } }, 3000);
                if (map != null)
                {
                    // Firewall alerts and web status ride on the same poll as the logins.
                    object rawFw;
                    // The serializer turns JSON arrays into object[] and objects into
                    // Dictionary<string, object>, which is why these casts are used; any other
                    // shape is skipped.
                    if (map.TryGetValue("fw", out rawFw) && rawFw is object[])
                        foreach (var o in (object[])rawFw)
                        {
                            var d = o as Dictionary<string, object>;
                            if (d == null) continue;
                            DateTime t = EngineIpc.When(d);
                            if (t == DateTime.MinValue) continue;
                            if (t > _fwSince) _fwSince = t;
                            // Booleans arrive as JSON true and false, whose ToString gives "True"
                            // or "False", hence the string comparison.
                            var c = new FirewallChange { Utc = t, Alert = EngineIpc.S(d, "a") == "True", Text = EngineIpc.S(d, "x"),
                                                         Rule = EngineIpc.S(d, "r"), Program = EngineIpc.S(d, "p") };
                            var fa = FirewallChanged;
                            if (fa != null) try { fa(c); } catch { }
                        }
                    object[] arr = map == null ? null : map["logins"] as object[];
                    object rawWeb;
                    if (map.TryGetValue("web", out rawWeb) && rawWeb is object[])
                        WebStatus = ((object[])rawWeb).Select(x => x == null ? "" : x.ToString()).ToList();
                    if (arr != null)
                        foreach (var o in arr)
                        {
                            var d = o as Dictionary<string, object>;
                            if (d == null) continue;
                            DateTime t = EngineIpc.When(d);
                            if (t == DateTime.MinValue) continue;
                            if (t > _loginSince) _loginSince = t;
                            // A count that does not parse leaves n at 0.
                            int n; Int32.TryParse(EngineIpc.S(d, "n"), out n);
                            var f = new LoginFailure { Utc = t, Ip = EngineIpc.S(d, "ip"), Service = EngineIpc.S(d, "svc"), User = EngineIpc.S(d, "user"),
                                                       Count = n, Action = EngineIpc.S(d, "act"), Banned = EngineIpc.S(d, "banned") == "True",
                                                       Workstation = EngineIpc.S(d, "ws"), Detail = EngineIpc.S(d, "det") };
                            var fa = LoginFailed;
                            if (fa != null) try { fa(f); } catch { }
                        }
                }

                // Scans use their own mark, _since, which starts 12 hours back and is independent
                // of the login mark.
                var m = EngineIpc.Call("scans", new Dictionary<string, object>
                { { "usince", _since.Ticks }, { "since", _since.ToLocalTime().Ticks } }, 3000);
                // With no reply or no scans list the poll ends here; finally still clears the busy
                // flag.
                var arr2 = m == null ? null : m["scans"] as object[];
                if (arr2 == null) return;
                foreach (var o in arr2)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    DateTime t = EngineIpc.When(d);
                    if (t == DateTime.MinValue) continue;
                    if (t > _since) _since = t;
                    int n;
                    Int32.TryParse(EngineIpc.S(d, "ports"), out n);
                    // Scan rows fill Utc only; the local time field is left unset on the client
                    // side.
                    var s = new ScanInfo { Utc = t, Ip = EngineIpc.S(d, "ip"), Ports = n, Slow = EngineIpc.S(d, "slow")=="True",
                                           Duration = EngineIpc.S(d, "dur"), Action = EngineIpc.S(d, "act"), Banned = EngineIpc.S(d, "banned")=="True", PortList = EngineIpc.S(d, "pl"), Trap = EngineIpc.S(d, "trap")=="True" };
                    var e = ScanDetected;
                    if (e != null) try { e(s); } catch {}
                }
            }
            catch { }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }
    }
}
