/*
 * Drives MainForm's page code through reflection on a form object whose own constructor never
 * runs. Bare creates the object, runs the base Form constructor on it, seeds the page-count
 * dictionary and then sets whatever named fields a page reads. Call picks the one method matching
 * the name, the argument count and the argument types; a null target reaches static methods. Each
 * test fills a page's backing rows or rules, calls the page's rebuild or action method, and then
 * reads the ListView items, the status text stored in _viewCount, or what NetshStub recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Xunit;

namespace WinFwView.Tests
{
    // The window's pages (Failed Logins, Web Server, Firewall rules, adapter configuration, security-check fixes) through
    // MainForm's own code, on a window object that is never shown (made without its constructor; the fields a page needs are set).
    public class PagesTests
    {
        /// <summary>
        /// Lets every field and method lookup below reach private and static members as well as
        /// public ones.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// fieldValues alternates name and value, so Bare("_webFilter", "IIS") sets one field. An
        /// odd-length list throws on the missing value.
        /// </summary>
        static MainForm Bare(params object[] fieldValues)
        {
            // Every field starts at its default here, so any field a page method touches that is
            // not set below stays null.
            var f = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
            // Runs Form's parameterless constructor on the existing object, which sets up the base
            // Form state while MainForm's own constructor stays unrun.
            typeof(Form).GetConstructor(Type.EmptyTypes).Invoke(f, null);          // a plain Form underneath (cursor, handle state)
            // The page methods store their summary line in this dictionary under a page key
            // ("Logins", "Web", "Rules"), which ViewCount reads back.
            Set(f, "_viewCount", new Dictionary<string, string>());
            Set(f, "_curView", "none");
            for (int i = 0; i < fieldValues.Length; i += 2) Set(f, (string)fieldValues[i], fieldValues[i + 1]);
            return f;
        }
        /// <summary>
        /// GetField returns null for an unknown name, so a misspelled field fails with a
        /// NullReferenceException rather than a clear message.
        /// </summary>
        static void Set(MainForm f, string field, object value) { typeof(MainForm).GetField(field, Any).SetValue(f, value); }
        static T Get<T>(MainForm f, string field) { return (T)typeof(MainForm).GetField(field, Any).GetValue(f); }
        static object Call(MainForm f, string method, params object[] args)
        {
            // A null argument matches any parameter type. Single throws when no overload matches
            // or when several do, so an ambiguous call fails the test outright.
            MethodInfo m = typeof(MainForm).GetMethods(Any).Single(x => x.Name == method && x.GetParameters().Length == args.Length
                && x.GetParameters().Select((p, i) => args[i] == null || p.ParameterType.IsInstanceOfType(args[i])).All(ok => ok));
            return m.Invoke(f, args);
        }
        /// <summary>
        /// Throws KeyNotFoundException if the page never wrote its key.
        /// </summary>
        static string ViewCount(MainForm f, string view) { return Get<Dictionary<string, string>>(f, "_viewCount")[view]; }

        // a Failed Logins row as the page stores it: Time, IP address, Owner, Country, Service, User, Count, Action
        static ListViewItem LoginRow(string ip, string service, string user, int count, string action, DateTime t)
        {
            // The Time text carries no year, so the full DateTime goes in Tag. The Owner and
            // Country columns are left empty.
            return new ListViewItem(new[] { t.ToString("MM-dd HH:mm:ss"), ip, "", "", service, user, count.ToString(), action }) { Tag = t };
        }
        // a Web Server row: Time, IP address, Owner, Country, Server, Errors, Last request, Action
        static ListViewItem WebRow(string ip, string kind, int errors, string action, DateTime t)
        {
            // The Last request text is the same for every row; only Server, Errors and Action vary
            // between the test's rows.
            return new ListViewItem(new[] { t.ToString("MM-dd HH:mm:ss"), ip, "", "", kind, errors.ToString(), "404 GET /x", action }) { Tag = t };
        }

        /// <summary>
        /// With "RDP admin", row b lacks "admin" and row c lacks "RDP", so only row a stays and the
        /// summary counts its 7 attempts and one ban. With an empty filter all three stay: 7 + 2 +
        /// 4 = 13 attempts from 3 addresses. The only action text containing "banned" is row a's,
        /// so the ban count stays at 1.
        /// </summary>
        [Fact]
        public void FailedLogins_FilterKeepsRowsWithAllWords_AndCountsAttemptsAndBans()
        {
            var rows = new Dictionary<string, ListViewItem>();
            DateTime t = DateTime.Now;
            rows["a"] = LoginRow("203.0.113.5", "RDP (Remote Desktop)", "admin", 7, "auto-banned (1 week)", t);
            rows["b"] = LoginRow("203.0.113.6", "RDP (Remote Desktop)", "bob", 2, "", t.AddMinutes(-1));
            rows["c"] = LoginRow("198.51.100.9", "FTP (IIS FTP)", "admin", 4, "", t.AddMinutes(-2));
            // Besides the rows, view and filter box, ApplyLoginFilter is given a label and a
            // hidden panel so the fields it reads are not null.
            var f = Bare("_loginRows", rows, "_loginView", new ListView { View = View.Details }, "_loginFilter", new TextBox { Text = "RDP admin" },
                         "_ftpHead", new Label(), "_loginPanel", new Panel { Visible = false });
            Call(f, "ApplyLoginFilter");
            var shown = Get<ListView>(f, "_loginView").Items.Cast<ListViewItem>().Select(x => x.SubItems[1].Text).ToList();
            Assert.Equal(new[] { "203.0.113.5" }, shown);                       // both words, any column
            Assert.StartsWith("Failed logins: 7 from 1 sources · banned: 1", ViewCount(f, "Logins"));

            Get<TextBox>(f, "_loginFilter").Text = "";
            Call(f, "ApplyLoginFilter");
            Assert.Equal(new[] { "203.0.113.5", "203.0.113.6", "198.51.100.9" },   // newest first
                Get<ListView>(f, "_loginView").Items.Cast<ListViewItem>().Select(x => x.SubItems[1].Text).ToArray());
            Assert.StartsWith("Failed logins: 13 from 3 sources · banned: 1", ViewCount(f, "Logins"));
        }

        /// <summary>
        /// The first two failures are equal in every field, so the second is dropped. The third
        /// differs in time and count, so it is kept, giving 2 entries in _loginsSeen.
        /// </summary>
        [Fact]
        public void FailedLogin_ReadTwice_IsRecordedOnce()
        {
            var seen = new List<LoginFailure>();
            var f = Bare("_loginsSeen", seen);
            var utc = DateTime.UtcNow;
            Call(f, "OnLoginFailed", new LoginFailure { Utc = utc, Ip = "203.0.113.5", Service = "RDP (Remote Desktop)", User = "admin", Count = 1 });
            Call(f, "OnLoginFailed", new LoginFailure { Utc = utc, Ip = "203.0.113.5", Service = "RDP (Remote Desktop)", User = "admin", Count = 1 });   // the watcher read it again
            Call(f, "OnLoginFailed", new LoginFailure { Utc = utc.AddSeconds(1), Ip = "203.0.113.5", Service = "RDP (Remote Desktop)", User = "admin", Count = 2 });
            Assert.Equal(2, seen.Count);
        }

        /// <summary>
        /// The "IIS" filter keeps rows 1 and 3 and drops the nginx row with its 30 errors. The
        /// errors sum to 5 + 2 = 7 from 2 addresses, and the only banned row is row 1. Row 1 (now)
        /// is listed before row 3 (three minutes earlier).
        /// </summary>
        [Fact]
        public void WebServerPage_ShowsOnlyTheChosenServersRows_AndCountsErrors()
        {
            var rows = new Dictionary<string, ListViewItem>();
            DateTime t = DateTime.Now;
            rows["1"] = WebRow("203.0.113.7", "IIS", 5, "auto-banned (1 week)", t);
            rows["2"] = WebRow("203.0.113.8", "nginx", 30, "", t);
            rows["3"] = WebRow("203.0.113.9", "IIS", 2, "", t.AddMinutes(-3));
            var f = Bare("_webRows", rows, "_webView", new ListView { View = View.Details }, "_webFilter", "IIS");
            Call(f, "RebuildWebView");
            Assert.Equal(new[] { "203.0.113.7", "203.0.113.9" }, Get<ListView>(f, "_webView").Items.Cast<ListViewItem>().Select(x => x.SubItems[1].Text).ToArray());
            Assert.StartsWith("Web errors: 7 from 2 addresses · banned: 1", ViewCount(f, "Web"));
        }

        [Fact]
        public void WatchedLogLine_SaysWhetherTheLogIsReadAndUnderstood()
        {
            var f = Bare();
            string stamp = UtcTime.Stamp(DateTime.UtcNow.AddMinutes(-5));
            // Each entry reads "path|lines read|lines understood|time stamp": a has read nothing,
            // b has read 120 and understood none, c has understood 2,400 of 2,500.
            var st = new List<string> { @"C:\logs\a.log|0|0|" + stamp, @"C:\logs\b.log|120|0|" + stamp, @"C:\logs\c.log|2500|2400|" + stamp };
            Assert.EndsWith("(watching - no new request since Quametix started)", (string)Call(f, "LogState", st, @"C:\logs\a.log"));
            Assert.Contains("120 lines read but NONE understood: log format not recognised", (string)Call(f, "LogState", st, @"C:\logs\b.log"));
            // Turns a non-breaking-space digit separator into a comma so the expected "2,500"
            // matches under cultures that group digits that way.
            Assert.Contains("2,500 requests read (2,400 understood), last 5 min ago", ((string)Call(f, "LogState", st, @"C:\logs\c.log")).Replace('\u00a0', ','));
            Assert.StartsWith(@"C:\logs\d.log (", (string)Call(f, "LogState", st, @"C:\logs\d.log"));          // not in the service's list yet
        }

        /// <summary>
        /// Only TCP rules get local port 3389; every other protocol gets Any. All the rules are
        /// inbound on all three profiles.
        /// </summary>
        static FwRule Rule(int n, string name, string action, string proto, string enabled = "Yes")
        {
            return new FwRule { Num = n, Name = name, Action = action, Dir = "In", Protocol = proto, Enabled = enabled, Profiles = "Domain,Private,Public",
                                LocalIp = "Any", RemoteIp = "Any", LocalPort = proto == "TCP" ? "3389" : "Any", RemotePort = "Any", Program = "", InterfaceTypes = "Any" };
        }

        /// <summary>
        /// Filter 0 lists all three rules: rules 1 and 3 count as allow even though rule 3 is
        /// disabled, so the summary reads allow 2, block 1, disabled 1. Filter 1 keeps only the
        /// rule named with "Quametix", and the summary reads "1 of 3". Filter 2 keeps the other
        /// two.
        /// </summary>
        [Fact]
        public void RulesPage_ShowAll_OnlyQuametix_HideQuametix()
        {
            var rules = new List<FwRule> { Rule(1, "Remote Desktop", "Allow", "TCP"), Rule(2, "Quametix Block evil.exe", "Block", "Any"),
                                           Rule(3, "Core ICMP", "Allow", "ICMPv4", "No") };
            var f = Bare("_loadedRules", rules, "_rulesView", new ListView { View = View.Details }, "_ruleSortCol", 1, "_ruleSortAsc", true);
            Func<string[]> names = () => Get<ListView>(f, "_rulesView").Items.Cast<ListViewItem>().Select(x => x.SubItems[2].Text).ToArray();

            Set(f, "_ruleFilter", 0); Call(f, "FillRules");
            Assert.Equal(new[] { "Remote Desktop", "Quametix Block evil.exe", "Core ICMP" }, names());
            Assert.Equal("Rules: 3 (allow 2 · block 1 · disabled 1)", ViewCount(f, "Rules"));
            // Column 3 joins two parts with a double space; the second part is the direction
            // arrow.
            Assert.Equal("<--", ((string)Get<ListView>(f, "_rulesView").Items[0].SubItems[3].Text).Split(new[] { "  " }, StringSplitOptions.None)[1]);   // inbound arrow
            Set(f, "_ruleFilter", 1); Call(f, "FillRules");
            Assert.Equal(new[] { "Quametix Block evil.exe" }, names());
            Assert.Equal("Rules: 1 of 3 (allow 0 · block 1)", ViewCount(f, "Rules"));
            Set(f, "_ruleFilter", 2); Call(f, "FillRules");
            Assert.Equal(new[] { "Remote Desktop", "Core ICMP" }, names());
            Assert.NotNull(FwApi.DeleteExact(rules[0]));        // no firewall COM API here: the rule stays, so no "rule deleted"
        }

        /// <summary>
        /// ProtoMatch is reached as a static method by passing a null form. ALL takes every
        /// protocol, ANY takes only "Any", and a named tab such as TCP rejects "Any". ICMP accepts
        /// both a name and a number, and OTHER accepts "47" but not "17".
        /// </summary>
        [Fact]
        public void RulesProtocolTabs_KeepAnyProtocolRulesOnAllAndAnyOnly()
        {
            Func<string, string, bool> m = (tab, p) => (bool)Call(null, "ProtoMatch", tab, p);
            Assert.True(m("ALL", "TCP"));
            Assert.True(m("ANY", "Any")); Assert.False(m("ANY", "TCP"));
            Assert.False(m("TCP", "Any"));                      // an any-protocol rule is not a TCP rule
            Assert.True(m("ICMP", "ICMPv6")); Assert.True(m("ICMP", "1"));
            Assert.True(m("OTHER", "47")); Assert.False(m("OTHER", "17"));
        }

        [Fact]
        public void AdapterInterfaceMode_WritesItsRulesAndFilterRemovesThem()
        {
            // Called first so that the rules SetIfaceMode writes can be read back by name through
            // NetshStub.Named.
            NetshStub.Use();
            var f = Bare("_elevated", true, "_stState", new ToolStripStatusLabel(), "_rules", new RuleMap(), "_rulesPanel", new Panel { Visible = false },
                         "_allRules", new List<FwRule>(), "_loadedRules", new List<FwRule>());
            string typ = (string)Call(null, "IfaceTypeArg", "Wireless");
            Assert.Equal("wireless", typ);
            // The "allowall" mode must produce exactly one inbound and one outbound Allow rule,
            // named after the interface type and mode, scoped to the Wireless interface type.
            // Switching the same type to "filter" must leave none of them.
            Call(f, "SetIfaceMode", typ, "allowall", "");
            var made = NetshStub.Named("Quametix iface wireless allowall");
            Assert.Equal(new[] { "In", "Out" }, made.Select(r => r.Dir).OrderBy(x => x).ToArray());
            Assert.All(made, r => Assert.Equal("Allow", r.Action));
            Assert.Contains("Wireless", made[0].InterfaceTypes);
            Call(f, "SetIfaceMode", typ, "filter", "");
            Assert.Empty(NetshStub.Named("Quametix iface wireless allowall"));
        }

        [Fact]
        public void TunnelFix_SwitchesOffTheIpv6Tunnels()
        {
            NetshStub.Use();
            // Read before DisableTunnels runs; afterwards the JSON file at this path must show
            // 6to4, teredo and isatap each as "disabled".
            string store = Environment.GetEnvironmentVariable("QUAMETIX_NETSH_STORE");
            Call(null, "DisableTunnels");
            var st = (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(System.IO.File.ReadAllText(store));
            var ifs = (Dictionary<string, object>)st["interfaces"];
            Assert.Equal(new[] { "disabled", "disabled", "disabled" }, new[] { ifs["6to4"], ifs["teredo"], ifs["isatap"] });
        }
    }
}
