using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace WinFwView
{
    // MCP server (Streamable HTTP transport, JSON-RPC 2.0). It exposes the
    // tools registered by the application so AI clients can inspect the
    // Windows Firewall.
    //
    // Every request must carry the secret token, and the listener binds to
    // localhost unless a private address of this machine is chosen.
    public class McpServer
    {
        /// <summary>
        /// 32768 bytes, request line and final CRLFCRLF included; going over gets 431 before
        /// anything is parsed.
        /// </summary>
        const int MaxHeader = 32768;
        /// <summary>
        /// 4 MiB (4,194,304 bytes), applied to Content-Length and to the running chunked total.
        /// </summary>
        const int MaxBody = 4 * 1024 * 1024;

        // translation applied to every tool result just before it is
        // returned. null = no translation
        public Func<string, string> OutputFilter;

        public event Action<string> OnActivity;                    // notification per request (worker thread)
        public void AddTool(string name, string description, object inputSchema, ToolHandler handler)
        {
            // Lookup by name takes the first match, so a later tool with a duplicate name is
            // listed but never called.
            _tools.Add(new Tool
            {
                Name = name,
                Description = description,
                Schema = inputSchema,
                Handler = handler,
            });
        }
        // server INSTRUCTIONS: MCP's one standard place for a server-wide
        // working rule (it steers the model for the whole session, where a
        // tool description is attention-weighted and easy to lose)
        public string Instructions { get; set; }
        // optional text appended to EVERY tool result
        public string ResultFooter { get; set; }
        // tool name whose output is a raw DATA LIST and must not get the
        // footer (it would read as bogus extra list rows)
        public string FooterExemptTool { get; set; }
        // a server-relayed MCP PROMPT template (prompts/list + prompts/get).
        // Unlike an Instructions rule (read once at the handshake - a model that
        // has already gone off the rails no longer sees it) a prompt hands the
        // agent a user-chosen template as a message the client surfaces and the
        // user applies explicitly - the Cursor-style "slash command".
        // args = {name, description, "required"|"optional"}
        // build receives a mutable (possibly empty) args map and returns the
        // message text (null = empty text)
        public void AddPrompt(string name, string description, string[][] args, PromptBuilder build)
        {
            // A null args array becomes empty, so prompts/list needs no null check. Each entry
            // needs at least a name and a description; only a third item equal to "required" marks
            // it required.
            _prompts.Add(new Prompt
            {
                Name = name,
                Description = description,
                Args = args ?? new string[0][],
                Build = build,
            });
        }

        /// <summary>
        /// Both lists are read by request threads without a lock, so tools and prompts are added
        /// before Start.
        /// </summary>
        readonly List<Tool> _tools = new List<Tool>();
        readonly List<Prompt> _prompts = new List<Prompt>();
        readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Loop compares this field to its own listener on another thread. volatile makes the null
        /// written by Stop visible there, so the accept loop exits.
        /// </summary>
        volatile TcpListener _tcp;

        public string Token { get; private set; }
        public int Port { get; private set; }
        public string BindHost { get; private set; }    // 127.0.0.1 or the user's LAN IP (if own IP)
        public bool Running { get { return _tcp != null; } }

        // start listening on bindHost:port - bindHost is used only when it is
        // loopback or a private address of this machine, else 127.0.0.1
        // (every request still needs the token AND must come from a LAN
        // source - a loopback caller from this same machine stays trusted)
        public string Start(int port, string token, string bindHost)
        {
            // Checked before Stop, so without the licence an already running listener is left as
            // it is.
            if (!License.Has("server"))
                return "AI access (MCP) is part of the Quametix Pro plan - Help > License";
            // Stops the current listener first, so a restart on a new port or token leaves no old
            // listener accepting.
            Stop();
            Token = token;
            IPAddress bind;
            if (!IPAddress.TryParse(bindHost ?? "", out bind) ||
                (!IPAddress.IsLoopback(bind) && (!NetProfile.IsOwnAddress(bind.ToString()) || !NetProfile.IsPrivate(bind.ToString()))))
                bind = IPAddress.Loopback;
            // Ports outside 1..65535 fall back to the default.
            if (port < 1 || port > 65535) port = 8731;
            string err = null;
            // 20 tries with a 500 ms sleep between them is about 10 s before the port is reported
            // as taken.
            for (int t = 0; t < 20; t++)   // keep retrying through brief TIME_WAIT window
            {
                try
                {
                    TcpListener l = new TcpListener(bind, port);
                    // Mono maps this to SO_REUSEADDR off, so on Linux a restart fails while the last replies sit in TIME_WAIT
                    // (Linux never lets a second listener take a bound port anyway)
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT) l.ExclusiveAddressUse = true;
                    l.Start();
                    // Set before the thread starts, so the check in Loop holds from its first
                    // pass.
                    _tcp = l;
                    Port = port;
                    BindHost = bind.ToString();
                    // A background thread, so the listener never keeps the process alive.
                    new Thread(() => Loop(l)) { IsBackground = true, Name = "Quametix MCP" }.Start();
                    return null;      // listening
                }
                catch (Exception ex) { err = ex.Message; Thread.Sleep(500); }
            }
            // Port still records the requested port so it can be shown with the error.
            _tcp = null; Port = port;
            return "port " + port + " is in use by another program (" + err + ") - choose another port in Help > AI access";
        }
        public void Stop()
        {
            // Swap first, then stop. Loop then sees _tcp != l, and its blocked AcceptTcpClient
            // throws, which ends that thread.
            TcpListener l = _tcp; _tcp = null;
            try { if (l != null) l.Stop(); } catch { }
        }

        void Loop(TcpListener l)
        {
            // Ends once Stop or a new Start has replaced the listener, so an old accept thread
            // never serves after a restart.
            while (_tcp == l)
            {
                TcpClient c;
                // Throws once the listener is stopped, which is the normal way out.
                try { c = l.AcceptTcpClient(); }
                catch { return; }
                // Each connection runs on the thread pool. Exceptions are swallowed so one bad
                // client cannot end the accept loop, and the client is always closed.
                ThreadPool.QueueUserWorkItem(delegate(object _)
                {
                    try { Serve(c); } catch { }
                    finally { try { c.Close(); } catch { } }
                });
            }
        }

        // one request per connection (Connection: close). Replies go straight
        // to the socket using Content-Length - never chunked - so there is no
        // chunked-terminator bookkeeping to get wrong; only clients talking TO
        // us may use chunked bodies (RFC 9112 allows it and common HTTP
        // libraries really do send it), and that is decoded below.
        internal void Serve(TcpClient c)
        {
            // 15 s read and write timeouts limit how long a slow client holds a pool thread. A
            // timeout throws, and Loop swallows it.
            c.ReceiveTimeout = 15000;
            c.SendTimeout = 15000;
            // The peer is taken before any read, for the LAN check.
            IPAddress peer = ((IPEndPoint)c.Client.RemoteEndPoint).Address;
            NetworkStream s = c.GetStream();

            // read request headers up to CRLFCRLF
            MemoryStream hdr = new MemoryStream();
            // Counts the matched bytes of CR LF CR LF: 0 to 1 on CR, 1 to 2 on LF, 2 to 3 on CR, 3
            // to 4 on LF. Any other byte resets to 0, or to 1 when it is a CR, so "\r\r\n\r\n"
            // still ends the headers.
            int state = 0;        // CRLFCRLF matcher
            while (state < 4)
            {
                int b = s.ReadByte();
                // The connection ended before the headers did; it is dropped without a reply.
                if (b < 0) return;
                hdr.WriteByte((byte)b);
                // Checked after the append, so byte 32769 triggers the 431.
                if (hdr.Length > MaxHeader) { Send(s, 431, "text/plain", "header too large"); return; }
                if (b == '\r' && (state == 0 || state == 2)) state++;
                else if (b == '\n' && (state == 1 || state == 3)) state++;
                else state = b == '\r' ? 1 : 0;
            }

            // ASCII decoding: non-ASCII header bytes are lost, and so are the header names and
            // values that carry them.
            string[] lines = Encoding.ASCII.GetString(hdr.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            // Only the method and target are used; the HTTP version is ignored.
            string[] rl = lines[0].Split(' ');
            if (rl.Length < 2) { Send(s, 400, "text/plain", "bad request"); return; }
            string method = rl[0].ToUpperInvariant();
            string target = rl[1];

            Dictionary<string, string> hdrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                // A repeated header keeps its last value. Lines without a colon, or starting with
                // one, are skipped.
                if (colon > 0) hdrs[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }

            // only LAN sources get through; loopback from this same machine
            // always passes
            if (!IsLanRemote(peer)) { Send(s, 403, "text/plain", "LAN only"); return; }

            // auth: the token is the first path segment (/<token>)
            int q = target.IndexOf('?');
            // The query string is cut off before the token is taken.
            string path0 = q >= 0 ? target.Substring(0, q) : target;
            string pathTok = path0.Trim('/');
            // The token is the first segment after trimming slashes: "/abc123/mcp?x=1" gives
            // "abc123". "/abc123" and "/abc123/anything" both authenticate.
            int tokenLength = pathTok.Length > 0 ? pathTok.Split('/')[0].Length : 0;
            string pathToken = tokenLength > 0 ? pathTok.Substring(0, tokenLength) : "";
            // An unset or empty Token rejects every request, so the server only answers once a
            // token is set.
            if (string.IsNullOrEmpty(Token) || pathToken != Token)
            {
                Send(s, 401, "text/plain", "unauthorized"); return;
            }

            // After auth, GET is a plain status probe with the server name and tool count, outside
            // JSON-RPC.
            if (method == "GET")
            {
                Send(s, 200, "application/json", _json.Serialize(Map("server", "Quametix MCP", "ok", true, "tools", _tools.Count)));
                return;
            }
            if (method != "POST") { Send(s, 405, "text/plain", "method not allowed"); return; }

            string expect; string te;
            // A client that sends Expect: 100-continue waits for this interim reply before sending
            // its body. Without it, the body read below would block until the 15 s timeout.
            if (hdrs.TryGetValue("Expect", out expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                byte[] cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                s.Write(cont, 0, cont.Length);
            }
            byte[] body;
            // A chunked Transfer-Encoding takes precedence over any Content-Length, as RFC 9112
            // requires.
            if (hdrs.TryGetValue("Transfer-Encoding", out te) && te.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
                body = ReadChunked(s);
            else
            {
                int clen = 0; string cl;
                // A missing or unparsable Content-Length leaves 0, so no body is read.
                if (hdrs.TryGetValue("Content-Length", out cl)) int.TryParse(cl, out clen);
                // A negative Content-Length also gets 413.
                if (clen < 0 || clen > MaxBody) { Send(s, 413, "text/plain", "body too large"); return; }
                body = ReadExact(s, clen);
            }
            // null means the connection ended early, the chunk syntax was broken, or the chunked
            // total went over MaxBody.
            if (body == null) { Send(s, 400, "text/plain", "incomplete body"); return; }

            object req;
            // Always decoded as UTF-8, whatever charset the client names.
            try { req = _json.DeserializeObject(Encoding.UTF8.GetString(body)); }
            catch { Send(s, 200, "application/json", _json.Serialize(RpcErr(null, -32700, "parse error"))); return; }

            // Each element is dispatched in order, and a non-object element gets -32600. Only
            // entries with a reply are collected; a batch made only of notifications gets 202 with
            // no body.
            if (req is object[])        // batch
            {
                List<object> outs = new List<object>();
                foreach (object r in (object[])req)
                {
                    object o = HandleRpc(r as Dictionary<string, object>);
                    if (o != null) outs.Add(o);
                }
                if (outs.Count == 0) { Send(s, 202, null, null); return; }
                Send(s, 200, "application/json", _json.Serialize(outs));
                return;
            }
            object one = HandleRpc(req as Dictionary<string, object>);
            // Notifications get 202 Accepted with an empty body.
            if (one == null) { Send(s, 202, null, null); return; }   // notification
            Send(s, 200, "application/json", _json.Serialize(one));
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, hence the loop. n = 0 gives an empty
        /// array; end of stream gives null.
        /// </summary>
        static byte[] ReadExact(Stream s, int n)
        {
            byte[] b = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = s.Read(b, got, n - got);
                if (r <= 0) return null;
                got += r;
            }
            return b;
        }

        // RFC 9112 5.1 chunked decode: <hex size>[;ext]CRLF data CRLF ...
        // 0CRLF [trailers] CRLF. Hard-capped at MaxBody.
        static byte[] ReadChunked(Stream s)
        {
            MemoryStream body = new MemoryStream();
            for (;;)
            {
                string sizeLine = ReadLine(s);
                if (sizeLine == null) return null;
                int sc = sizeLine.IndexOf(';');
                // Chunk extensions after ';' are ignored.
                if (sc >= 0) sizeLine = sizeLine.Substring(0, sc);
                int len;
                // The size is hex: "1A" is 26 bytes. Sizes beyond the int range fail TryParse and
                // end the read with null.
                if (!int.TryParse(sizeLine.Trim(), System.Globalization.NumberStyles.HexNumber, null, out len) || len < 0) return null;
                if (len == 0)
                {
                    // trailer section up to the final CRLF
                    string line;
                    // Trailers are read and discarded up to the empty line; end of stream also
                    // stops here.
                    do { line = ReadLine(s); } while (line != null && line.Length > 0);
                    return body.ToArray();
                }
                // Checked before reading, so a chunk that would push the total past MaxBody is
                // never allocated. 4 MiB already read plus 1 more byte gives null.
                if (body.Length + len > MaxBody) return null;
                byte[] chunk = ReadExact(s, len);
                if (chunk == null) return null;
                body.Write(chunk, 0, chunk.Length);
                // Only the presence of that line is checked, not its content.
                if (ReadLine(s) == null) return null;          // CRLF after the chunk data
            }
        }
        static string ReadLine(Stream s)
        {
            StringBuilder sb = new StringBuilder();
            for (;;)
            {
                int b = s.ReadByte();
                if (b < 0) return null;
                // LF ends a line and CR is dropped wherever it appears, so bare-LF line endings
                // are accepted too.
                if (b == '\n') break;
                if (b != '\r') sb.Append((char)b);
                // A line longer than 1024 characters gives null.
                if (sb.Length > 1024) return null;
            }
            return sb.ToString();
        }

        // emits an HTTP/1.1 reply. type==null => no Content-Type header
        static void Send(Stream s, int code, string type, string body)
        {
            byte[] data = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body);
            // A code not listed here gets the reason "Error".
            string reason = code == 200 ? "OK" : (code == 202 ? "Accepted" : (code == 400 ? "Bad Request" : (code == 401 ? "Unauthorized" : (code == 403 ? "Forbidden" : (code == 405 ? "Method Not Allowed" : (code == 413 ? "Payload Too Large" : (code == 431 ? "Request Header Fields Too Large" : "Error")))))));
            string head = "HTTP/1.1 " + code + " " + reason + "\r\n" +
                          (type != null ? "Content-Type: " + type + "; charset=utf-8\r\n" : "") +
                          "Content-Length: " + data.Length + "\r\n" +
                          "Connection: close\r\n" +
                          "Cache-Control: no-store\r\n\r\n";
            // The head is ASCII, so the type string must be ASCII.
            byte[] head2 = Encoding.ASCII.GetBytes(head);
            s.Write(head2, 0, head2.Length);
            if (data.Length > 0) s.Write(data, 0, data.Length);
            // Flushed before the caller closes the socket.
            s.Flush();
        }

        // LAN model: a remote endpoint is a legitimate source when it is
        // loopback, RFC1918 (10/8, 172.16/12, 192.168/16), IPv4 link-local,
        // IPv6 ULA or IPv6 link-local. Everything else is refused.
        internal static bool IsLanRemote(IPAddress ip)
        {
            if (IPAddress.IsLoopback(ip)) return true;
            byte[] x = ip.GetAddressBytes();
            if (x.Length == 4)
            {
                if (x[0] == 10) return true;
                if (x[0] == 192 && x[1] == 168) return true;
                if (x[0] == 172 && x[1] >= 16 && x[1] <= 31) return true;
                if (x[0] == 169 && x[1] == 254) return true;
                return false;
            }
            if (ip.IsIPv6LinkLocal) return true;
            // fc00::/7 covers first bytes 0xfc and 0xfd.
            return x.Length == 16 && (x[0] == 0xfc || x[0] == 0xfd);   // RFC 4193 ULA fc00::/7
        }

        // ------------------------------------------------------------------
        // JSON-RPC dispatch
        // ------------------------------------------------------------------

        // test/integration surface, NOT /mcp itself
        public string HandleBody(string body)
        {
            object req;
            // A null body is parsed as an empty string.
            try { req = _json.DeserializeObject(body ?? ""); }
            catch { return _json.Serialize(RpcErr(null, -32700, "parse error")); }
            if (req is object[])
            {
                List<object> outs = new List<object>();
                foreach (object r in (object[])req) { object o = HandleRpc(r as Dictionary<string, object>); if (o != null) outs.Add(o); }
                // null means there is nothing to reply.
                return outs.Count == 0 ? null : _json.Serialize(outs);
            }
            object one = HandleRpc(req as Dictionary<string, object>);
            return one == null ? null : _json.Serialize(one);
        }

        object HandleRpc(Dictionary<string, object> rpc)
        {
            // A non-object element (string, number, nested array) gets -32600 with a null id.
            if (rpc == null) return RpcErr(null, -32600, "invalid request");
            object id = rpc.ContainsKey("id") ? rpc["id"] : null;
            string method = rpc.ContainsKey("method") ? rpc["method"] as string : null;
            Dictionary<string, object> pr = rpc.ContainsKey("params") ? rpc["params"] as Dictionary<string, object> : null;
            // Missing or non-object params are treated as empty.
            Dictionary<string, object> p = pr ?? new Dictionary<string, object>();

            // Raised on a pool thread for every named method, notifications included, before any
            // validation.
            if (OnActivity != null && method != null) OnActivity(method);
            if (method == "tools/call" && p.ContainsKey("name")) AiChatForm.RaiseActivity(p["name"] as string);

            // ---------------- MCP: initialize / prompts/* ----------------
            if (method == "initialize")
            {
                Dictionary<string, object> caps = Map("tools", new Dictionary<string, object>());
                // The prompts capability is advertised only when a prompt exists.
                if (_prompts.Count > 0) caps["prompts"] = new Dictionary<string, object>();
                Dictionary<string, object> res = Map(
                    "protocolVersion", "2024-11-05",
                    "capabilities", caps,
                    "serverInfo", Map("name", "Quametix", "version", "1.0"));
                // INSTRUCTIONS: the MCP handshake is the one place a client is
                // guaranteed to ingest server-wide rules
                if (!string.IsNullOrEmpty(Instructions)) res["instructions"] = Instructions;
                return Rpc(id, res);
            }
            if (method == "prompts/list")
            {
                List<object> plist = new List<object>();
                foreach (Prompt pmp in _prompts)
                {
                    List<object> pargs = new List<object>();
                    foreach (string[] ar in pmp.Args)
                        pargs.Add(Map("name", ar[0], "description", ar[1], "required", ar.Length > 2 && ar[2] == "required"));
                    plist.Add(Map("name", pmp.Name, "description", pmp.Description, "arguments", pargs));
                }
                return Rpc(id, Map("prompts", plist));
            }
            if (method == "prompts/get")
            {
                string pname = p.ContainsKey("name") ? p["name"] as string : null;
                Dictionary<string, object> pargsIn = p.ContainsKey("arguments") ? p["arguments"] as Dictionary<string, object> : null;
                Dictionary<string, object> pa = pargsIn ?? new Dictionary<string, object>();
                Prompt pmp = null;
                // The first prompt with this name wins.
                foreach (Prompt x in _prompts) if (x.Name == pname) { pmp = x; break; }
                if (pmp == null) return RpcErr(id, -32602, "unknown prompt: " + pname);
                string text;
                // A builder exception becomes -32603 carrying its message.
                try { text = pmp.Build(pa); } catch (Exception ex) { return RpcErr(id, -32603, ex.Message); }
                return Rpc(id, Map("description", pmp.Description, "messages", new object[] {
                    Map("role", "user", "content", Map("type", "text", "text", text ?? ""))
                }));
            }

            // ---------------- MCP: tools/* ----------------

            if (method != null && method.StartsWith("notifications/")) return null;   // no response
            // ping answers with an empty result object.
            if (method == "ping") return Rpc(id, new Dictionary<string, object>());

            if (method == "tools/list")
            {
                List<object> list = new List<object>();
                foreach (Tool t in _tools)
                    list.Add(Map("name", t.Name, "description", t.Description, "inputSchema", t.Schema));
                return Rpc(id, Map("tools", list));
            }

            if (method == "tools/call")
            {
                string name = p.ContainsKey("name") ? p["name"] as string : null;
                Dictionary<string, object> args = p.ContainsKey("arguments") ? p["arguments"] as Dictionary<string, object> : null;
                Dictionary<string, object> a = args ?? new Dictionary<string, object>();
                Tool t = null;
                foreach (Tool c in _tools) { if (c.Name == name) { t = c; break; } }
                if (t == null) return RpcErr(id, -32602, "unknown tool: " + name);
                string text; bool isErr = false;
                // Handler exceptions become a text result with isError=true rather than a JSON-RPC
                // error, so the failure text reaches the model as tool output.
                try { text = t.Handler(a); }
                catch (Exception ex) { text = "error: " + ex.Message; isErr = true; }
                Func<string, string> f = OutputFilter;
                // A filter that throws is ignored and the unfiltered text is kept.
                if (f != null) { try { text = f(text); } catch { } }
                // The footer is added after the filter, so the filter never sees it. A null
                // FooterExemptTool exempts no tool.
                if (!string.IsNullOrEmpty(ResultFooter) && t.Name != FooterExemptTool)
                    text = (text ?? "") + "\n\n" + ResultFooter;
                // A null text becomes "".
                return Rpc(id, Map("content", new object[] { Map("type", "text", "text", text ?? "") }, "isError", isErr));
            }

            // Also reached with no method at all, giving "method not found: ".
            return RpcErr(id, -32601, "method not found: " + method);
        }

        static Dictionary<string, object> Map(params object[] kv)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            // Pairs are key, value. A trailing odd item is ignored, a duplicate key keeps the last
            // value, and a non-string key throws InvalidCastException.
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }
        static object Rpc(object id, object result)
        {
            // The id is echoed as received; an absent id becomes null.
            return Map("jsonrpc", "2.0", "id", id, "result", result);
        }
        static object RpcErr(object id, int code, string msg)
        {
            return Map("jsonrpc", "2.0", "id", id, "error", Map("code", code, "message", msg));
        }

        public static string NewToken()
        {
            // The "N" format gives 32 hex digits; the token is the first 16.
            string g = Guid.NewGuid().ToString("N");   // 32 hex chars, the first 16 are used
            return g.Substring(0, 16);
        }

        class Tool
        {
            public string Name;
            public string Description;
            public object Schema;
            public ToolHandler Handler;
        }

        class Prompt
        {
            public string Name;
            public string Description;
            public string[][] Args;
            public PromptBuilder Build;
        }

        public delegate string PromptBuilder(Dictionary<string, object> args);
        public delegate string ToolHandler(Dictionary<string, object> args);
    }
}
