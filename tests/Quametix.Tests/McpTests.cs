/*
 * Tests McpServer's JSON-RPC 2.0 handling by passing request text straight to HandleBody and
 * decoding the JSON it returns. The HTTP side is tested by running Serve on one accepted loopback
 * connection, or Start on a real port, and reading back the raw answer. Server() gives each test a
 * fresh server with one tool that echoes, one tool that throws, and one prompt with a required
 * argument. The HTTP tests show that the request path must carry the current token, and that Start
 * can bind the same port again under a new token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using WinFwView;
using Xunit;

namespace WinFwView.Tests
{
    // The MCP server (src/McpServer.cs): JSON-RPC 2.0 through HandleBody, and who Serve lets in.
    public class McpTests
    {
        /// <summary>
        /// Decodes objects to Dictionary&lt;string, object&gt;, arrays to object[] and small
        /// integers to int, which is why ids are compared against plain int values.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Tools are registered in the order echo, then broken, and tools/list is expected to
        /// return them in that order.
        /// </summary>
        static McpServer Server()
        {
            var s = new McpServer();
            // A call without a text argument still gets a reply, because the handler falls back to
            // the word nothing.
            s.AddTool("echo", "Says back its argument", new Dictionary<string, object> { { "type", "object" } },
                a => "you said " + (a.ContainsKey("text") ? a["text"] : "nothing"));
            // Throws on every call, so tests can see how a tool exception reaches the client.
            s.AddTool("broken", "Always fails", new Dictionary<string, object> { { "type", "object" } },
                a => { throw new InvalidOperationException("disk on fire"); });
            // Each argument is given as name, description and the word required; prompts/list
            // reports that last item as required set to true.
            s.AddPrompt("review", "A review", new[] { new[] { "target", "what to review", "required" } },
                a => "review " + a["target"]);
            return s;
        }

        static Dictionary<string, object> Call(McpServer s, string body)
        {
            // HandleBody returns JSON text, which is decoded here into a dictionary.
            return (Dictionary<string, object>)Json.DeserializeObject(s.HandleBody(body));
        }

        /// <summary>
        /// A short cast for reaching into nested JSON objects.
        /// </summary>
        static Dictionary<string, object> D(object o) { return (Dictionary<string, object>)o; }

        [Fact]
        public void Initialize_AnswersWithProtocolVersionCapabilitiesAndInstructions()
        {
            var s = Server();
            s.Instructions = "use the tools";
            var r = Call(s, "{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2024-11-05\",\"capabilities\":{},\"clientInfo\":{\"name\":\"t\",\"version\":\"1\"}}}");
            Assert.Equal("2.0", r["jsonrpc"]);
            // The numeric id comes back as the same number; the serializer decodes it to int 7.
            Assert.Equal(7, r["id"]);
            Assert.False(r.ContainsKey("error"));
            var res = D(r["result"]);
            Assert.Equal("2024-11-05", res["protocolVersion"]);
            var caps = D(res["capabilities"]);
            Assert.True(caps.ContainsKey("tools"));
            Assert.True(caps.ContainsKey("prompts"));          // a prompt is registered
            Assert.Equal("Quametix", D(res["serverInfo"])["name"]);
            Assert.Equal("use the tools", res["instructions"]);
        }

        [Fact]
        public void ToolsList_NamesEveryRegisteredToolWithItsSchema()
        {
            // A string id is echoed back unchanged.
            var r = Call(Server(), "{\"jsonrpc\":\"2.0\",\"id\":\"a\",\"method\":\"tools/list\"}");
            Assert.Equal("a", r["id"]);
            var tools = (object[])D(r["result"])["tools"];
            Assert.Equal(2, tools.Length);
            Assert.Equal("echo", D(tools[0])["name"]);
            Assert.Equal("Says back its argument", D(tools[0])["description"]);
            Assert.Equal("object", D(D(tools[0])["inputSchema"])["type"]);
            Assert.Equal("broken", D(tools[1])["name"]);
        }

        [Fact]
        public void ToolsCall_RunsTheHandlerWithItsArgumentsThroughFilterAndFooter()
        {
            var s = Server();
            // With this filter and footer, the echo of secret becomes "you said secret", then "you
            // said ***", and then a blank line and the footer are appended.
            s.OutputFilter = t => t.Replace("secret", "***");
            s.ResultFooter = "-- footer";
            var r = Call(s, "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"echo\",\"arguments\":{\"text\":\"secret\"}}}");
            var res = D(r["result"]);
            Assert.Equal(false, res["isError"]);
            var content = D(((object[])res["content"])[0]);
            Assert.Equal("text", content["type"]);
            Assert.Equal("you said ***\n\n-- footer", content["text"]);

            // the tool exempt from the footer gets its bare output
            s.FooterExemptTool = "echo";
            // No arguments member here; the handler still returns its fallback text, and the
            // exempt tool's output has no footer.
            r = Call(s, "{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"tools/call\",\"params\":{\"name\":\"echo\"}}");
            Assert.Equal("you said nothing", D(((object[])D(r["result"])["content"])[0])["text"]);
        }

        [Fact]
        public void ToolsCall_AFailingToolIsAToolErrorNotAProtocolError()
        {
            // The exception message is returned as tool content marked with isError true, and the
            // response carries no JSON-RPC error member.
            var r = Call(Server(), "{\"jsonrpc\":\"2.0\",\"id\":5,\"method\":\"tools/call\",\"params\":{\"name\":\"broken\",\"arguments\":{}}}");
            Assert.False(r.ContainsKey("error"));
            var res = D(r["result"]);
            Assert.Equal(true, res["isError"]);
            Assert.Contains("disk on fire", (string)D(((object[])res["content"])[0])["text"]);
        }

        [Fact]
        public void UnknownMethodToolAndPrompt_GetTheirJsonRpcErrorCodes()
        {
            var s = Server();
            // -32601 is the JSON-RPC code for a method that does not exist; the id is still
            // echoed.
            var r = Call(s, "{\"jsonrpc\":\"2.0\",\"id\":9,\"method\":\"resources/frobnicate\"}");
            Assert.Equal(9, r["id"]);
            Assert.False(r.ContainsKey("result"));
            Assert.Equal(-32601, D(r["error"])["code"]);

            r = Call(s, "{\"jsonrpc\":\"2.0\",\"id\":10,\"method\":\"tools/call\",\"params\":{\"name\":\"nope\"}}");
            // An unknown tool name counts as invalid params (-32602), not as an unknown method.
            Assert.Equal(-32602, D(r["error"])["code"]);

            r = Call(s, "{\"jsonrpc\":\"2.0\",\"id\":11,\"method\":\"prompts/get\",\"params\":{\"name\":\"nope\"}}");
            Assert.Equal(-32602, D(r["error"])["code"]);
        }

        [Fact]
        public void BadJson_IsAParseErrorWithNullId()
        {
            // When the JSON cannot be parsed no id can be read, so the answer has id null and
            // parse error code -32700.
            var r = Call(Server(), "{jsonrpc: oops");
            Assert.Null(r["id"]);
            Assert.Equal(-32700, D(r["error"])["code"]);
        }

        [Fact]
        public void Batch_AnswersEachRequestByIdAndSkipsNotifications()
        {
            var s = Server();
            // Four members: ping gets a result, the notification has no id and gets no answer, the
            // unknown method gets -32601, and the bare 42 gets -32600. That makes three answers in
            // request order.
            string reply = s.HandleBody("[{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"}," +
                                        "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}," +
                                        "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"no/such\"}," +
                                        "42]");
            var arr = (object[])Json.DeserializeObject(reply);
            Assert.Equal(3, arr.Length);
            Assert.Equal(1, D(arr[0])["id"]);
            Assert.True(D(arr[0]).ContainsKey("result"));
            Assert.Equal(2, D(arr[1])["id"]);
            Assert.Equal(-32601, D(D(arr[1])["error"])["code"]);
            Assert.Equal(-32600, D(D(arr[2])["error"])["code"]);     // a member that is not a request object

            // a batch of notifications only gets no answer at all
            Assert.Null(s.HandleBody("[{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}]"));
        }

        [Fact]
        public void Prompts_ListAndGetFillTheTemplate()
        {
            var s = Server();
            var list = (object[])D(Call(s, "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"prompts/list\"}")["result"])["prompts"];
            var arg = D(((object[])D(list[0])["arguments"])[0]);
            Assert.Equal("target", arg["name"]);
            Assert.Equal(true, arg["required"]);
            // The argument target=rules fills the template, giving the text review rules.
            var r = Call(s, "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"prompts/get\",\"params\":{\"name\":\"review\",\"arguments\":{\"target\":\"rules\"}}}");
            var msg = D(((object[])D(r["result"])["messages"])[0]);
            Assert.Equal("user", msg["role"]);
            Assert.Equal("review rules", D(msg["content"])["text"]);
        }

        // Serve on a real connection: the status line of the answer to one raw HTTP request
        static string Status(McpServer s, string request)
        {
            // Port 0 gives a free loopback port just for this one exchange.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
                    // The client has already connected, so AcceptTcpClient returns immediately
                    // with the server's end of the connection.
                    TcpClient peer = l.AcceptTcpClient();
                    // Serve runs on its own task; closing the peer in finally ends the client's
                    // ReadToEnd even if Serve throws.
                    Task serve = Task.Run(() => { try { s.Serve(peer); } finally { peer.Close(); } });
                    byte[] req = Encoding.ASCII.GetBytes(request);
                    client.GetStream().Write(req, 0, req.Length);
                    string all = new StreamReader(client.GetStream(), Encoding.UTF8).ReadToEnd();
                    // Waits at most five seconds for Serve to finish.
                    serve.Wait(5000);
                    // Keeps the status line and the body and drops the headers; for example,
                    // "HTTP/1.1 200 …\r\nheaders\r\n\r\n{…}" becomes "HTTP/1.1 200 …\n{…}".
                    return all.Substring(0, all.IndexOf("\r\n", StringComparison.Ordinal)) + "\n" + all.Substring(all.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4);
                }
            }
            finally { l.Stop(); }
        }

        static string Post(string path, string body)
        {
            // Content-Length counts UTF-8 bytes of the body; the test bodies are ASCII, so this
            // equals the ASCII bytes that are sent.
            return "POST " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Type: application/json\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body;
        }

        [Fact]
        public void Serve_RefusesAWrongTokenAndAnswersTheRightOne()
        {
            var s = Server();
            string body = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"}";
            // not started (no licence here): there is no token, nothing gets in
            Assert.StartsWith("HTTP/1.1 401", Status(s, Post("/anything/", body)));

            // the token Start would have set
            typeof(McpServer).GetProperty("Token").SetValue(s, "0123456789abcdef");
            // A well-formed token that is not the server's own is refused.
            Assert.StartsWith("HTTP/1.1 401", Status(s, Post("/fedcba9876543210/", body)));
            // A path with no token at all is refused too.
            Assert.StartsWith("HTTP/1.1 401", Status(s, Post("/", body)));
            string ok = Status(s, Post("/0123456789abcdef/", body));
            Assert.StartsWith("HTTP/1.1 200", ok);
            // Only the right token gets through to JSON-RPC; the ping reply echoes id 1.
            Assert.Contains("\"id\":1", ok);
        }

        // one raw HTTP request to a listening server; the answer's status line
        static string Send(int port, string request)
        {
            // ReadToEnd returns only after the server closes its side of the connection, so each
            // call waits for the complete answer.
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, port);
                byte[] req = Encoding.ASCII.GetBytes(request);
                client.GetStream().Write(req, 0, req.Length);
                string all = new StreamReader(client.GetStream(), Encoding.UTF8).ReadToEnd();
                return all.Substring(0, all.IndexOf("\r\n", StringComparison.Ordinal));
            }
        }

        [Fact]
        public void Start_AgainOnTheSamePortAfterServing_ListensWithTheNewToken()
        {
            // Borrows a free port by binding to port 0 and releasing it straight away, so Start
            // can bind it by number.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var s = Server();
            string body = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"}";
            try
            {
                // Start returns null when it is listening.
                Assert.Null(s.Start(port, "0123456789abcdef", "127.0.0.1"));
                Assert.StartsWith("HTTP/1.1 200", Send(port, Post("/0123456789abcdef/", body)));   // the server closes: its side waits in TIME_WAIT
                // "New token" restarts on the same port at once
                Assert.Null(s.Start(port, "fedcba9876543210", "127.0.0.1"));
                // After the restart the old token is refused and only the new one is answered.
                Assert.StartsWith("HTTP/1.1 401", Send(port, Post("/0123456789abcdef/", body)));
                Assert.StartsWith("HTTP/1.1 200", Send(port, Post("/fedcba9876543210/", body)));
            }
            finally { s.Stop(); }
        }

        [Fact]
        public void OnlyLoopbackAndPrivateSourcesAreLetIn()
        {
            // Loopback, 10/8, both ends of 172.16/12, 192.168/16, link-local 169.254 and fe80, and
            // the IPv6 unique-local fd range count as LAN.
            foreach (string ip in new[] { "127.0.0.1", "::1", "10.1.2.3", "172.16.0.9", "172.31.255.1", "192.168.1.20", "169.254.3.4", "fe80::1", "fd12::5" })
                Assert.True(McpServer.IsLanRemote(IPAddress.Parse(ip)), ip);
            // Addresses just outside 172.16/12 (172.15 and 172.32), 192.169, 100.64 and public
            // addresses, in both IPv4 and IPv6, do not.
            foreach (string ip in new[] { "8.8.8.8", "172.32.0.1", "172.15.0.1", "192.169.0.1", "100.64.0.1", "2001:4860:4860::8888" })
                Assert.False(McpServer.IsLanRemote(IPAddress.Parse(ip)), ip);
        }
    }
}
