/*
 * Runs a fixed list of health checks covering the firewall API, the Security and login event logs,
 * network profiles, system tables, VPN, parsing logic and the background protection service, then
 * turns the results into a plain-text report. Each check is a small delegate passed to a local
 * runner that times it and classifies it as PASS, WARN, SKIP or FAIL from its return value or
 * exception. The report is saved under ProgramData and returned. FullReport appends the same
 * report produced inside the running service over its pipe. ShowWindow displays the combined text
 * and offers a problem report when any check failed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Windows.Forms;

namespace WinFwView
{
    // On-demand self-test of every detection and monitoring path, including the service (which is the
    // one reading EventLog/firewall as SYSTEM). Returns a report string and also saves it to ProgramData;
    // the temporary firewall rule created for the write test is deleted again immediately.
    internal static class SelfTest
    {
        /// <summary>
        /// One check result: its area and name label the report line, Result is PASS, WARN, SKIP or
        /// FAIL, Detail is the text shown after the name, and Ms is the measured run time.
        /// </summary>
        sealed class R { public string Area, Name, Result, Detail; public long Ms; }

        public static string Run(string fileSuffix = "")
        {
            var res = new List<R>();
            // Runs one check immediately and appends its result, so the report keeps the order in
            // which checks are called here; areas stay grouped only because checks of one area are
            // called one after another.
            Action<string, string, Func<string>> once = delegate(string area, string name, Func<string> f)
            {
                var sw = Stopwatch.StartNew();
                var entry = new R { Area = area, Name = name };
                try
                {
                    string d = f() ?? "";
                    // A check reports its status through a text prefix: "WARN: could not be read"
                    // becomes Result WARN with Detail "could not be read", and any other text is a
                    // PASS with that text as its detail.
                    if (d.StartsWith("SKIP:")) { entry.Result = "SKIP"; entry.Detail = d.Substring(5).Trim(); }
                    else if (d.StartsWith("WARN:")) { entry.Result = "WARN"; entry.Detail = d.Substring(5).Trim(); }
                    else { entry.Result = "PASS"; entry.Detail = d; }
                } catch (Exception ex) { entry.Result = "FAIL"; entry.Detail = ex.Message; }
                // The time is recorded for failed checks too, because the stopwatch is read after
                // the try/catch.
                entry.Ms = sw.ElapsedMilliseconds; res.Add(entry);
            };
            // Throws with the given reason when the condition is false; it returns null only so it
            // can sit in expression positions such as the ternary in the log-availability check.
            Func<bool, string, string> must = delegate(bool ok, string why) { if (!ok) throw new Exception(why); return null; };
            bool admin = MainForm.IsElevated();

            string account = "";
            // The account stays empty when the identity cannot be read, so the header still
            // prints.
            try { account = WindowsIdentity.GetCurrent().Name; } catch { }
            string os = "";
            try {
                // When the key or a value is missing, the exception is swallowed and os stays
                // empty; CSDVersion is coalesced to "" because it may be absent.
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                { os = (k.GetValue("ProductName") as string) + " " + ((k.GetValue("CSDVersion") as string) ?? "") + " build " + (k.GetValue("CurrentBuildNumber") as string); }
            } catch { }

            // ---------- Firewall ----------
            once("Firewall", "Firewall API: read rules",
                () => { int n = FwApi.Rules().Count; must(n > 0, "no rules returned"); return n + " rules"; });
            // Reads enabled state and default actions for the three profiles; a null from any
            // reader fails the whole check with that profile's name.
            once("Firewall", "Firewall API: profile settings",
                delegate {
                    var p = new List<string>();
                    foreach (string name in new[] { "domain", "private", "public" })
                    {
                        bool? en = FwApi.Enabled(name); int? inb = FwApi.DefaultInbound(name), outb = FwApi.DefaultOutbound(name);
                        must(en != null && inb != null && outb != null, name + ": could not be read");
                        // A default action of 1 prints as allow and any other value as block.
                        p.Add(name + " " + (en.Value ? "on" : "OFF") + " in=" + (inb == 1 ? "allow" : "block") + " out=" + (outb == 1 ? "allow" : "block"));
                    }
                    return string.Join(", ", p.ToArray());
                });
            // Creates a temporary block rule, reads it back and deletes it, so this check needs
            // administrator rights.
            once("Firewall", "Firewall API: write + delete a rule", delegate {
                if (!admin) return "SKIP: needs administrator";
                must(FwApi.SetBlockRule("Quametix self-test (temporary)", true, "192.0.2.1", "Quametix self-test - deleted again automatically", "Quametix"), "could not create the rule");
                FwRule back = FwApi.Find("Quametix self-test (temporary)");
                // The rule is deleted before any of the following asserts, so it is removed even
                // when the read-back check throws.
                FwApi.DeleteRule("Quametix self-test (temporary)");
                must(back != null, "the rule was not found after creating it");
                must((back.RemoteIp ?? "").Contains("192.0.2.1"), "remote address read back as '" + back.RemoteIp + "'");
                // A second lookup after deletion proves the delete took effect.
                must(FwApi.Find("Quametix self-test (temporary)") == null, "the rule could not be deleted");
                return "created, read back, deleted";
            });

            // ---------- Security log ----------
            once("Security log", "Audit policy readable (by GUID)", () => {
                // Null means the policy could not be read; that is only a warning for an
                // administrator, and a skip otherwise because non-admins lack the access.
                bool? a = FirewallLog.AuditEnabled();
                return a == null ? (admin ? "WARN: could not be read" : "SKIP: needs administrator")
                    : (a.Value ? "connection auditing ON" : "WARN: connection auditing is OFF (Quametix switches it on when it starts as administrator)");
            });
            once("Security log", "All needed audit settings on", () => {
                // A null list means unreadable, an empty list means every needed setting is on,
                // and otherwise the missing names are listed.
                List<string> miss = FirewallLog.AuditMissing();
                return miss == null ? (admin ? "WARN: could not be read" : "SKIP: needs administrator")
                    : (miss.Count == 0 ? "connection, packet drop, IPsec, logon/Kerberos/NPS failures"
                        : "WARN: OFF: " + string.Join(", ", miss.ToArray()) + " (the protection service switches them on within 15 min; if they stay off, a group policy enforces it)");
            });
            once("Security log", "Size and retention", delegate {
                bool full;
                string status = FirewallLog.SecurityLogStatus(out full);
                // When the log is full and set to keep old events, the status text becomes a
                // warning.
                if (full) return "WARN: " + status + " - full and set to keep old events: Windows has stopped auditing";
                var cfg = new EventLogConfiguration("Security");
                // The threshold is 512 MB, that is 536,870,912 bytes; a smaller maximum prefixes
                // WARN and appends the explanation.
                return (cfg.MaximumSizeInBytes < 512L * 1024 * 1024 ? "WARN: " : "") + status
                    + (cfg.MaximumSizeInBytes < 512L * 1024 * 1024 ? " - small for firewall auditing (the service enlarges it to 512 MB)" : "");
            });
            once("Security log", "Read newest record", delegate {
                // Reverse direction = start from the newest record
                using (var r = new EventLogReader(new EventLogQuery("Security", PathType.LogName) { ReverseDirection = true }))
                using (var rec = r.ReadEvent()) { must(rec != null, "the Security log is empty or not readable"); return "record " + rec.RecordId + " from " + (rec.TimeCreated.HasValue ? rec.TimeCreated.Value.ToString("yyyy-MM-dd HH:mm") : "?"); }
            });
            once("Security log", "Parse firewall events (5156/5157/5152)", delegate {
                var fl = new FirewallLog(); int examined = 0, parsed = 0; FwEvent sample = null;
                // Newest-first, scanned until some parse - fresh installs and forensic PCs have few
                // firewall events in the whole Security log
                using (var r = new EventLogReader(new EventLogQuery("Security", PathType.LogName) { ReverseDirection = true }))
                    for (int i = 0; i < 20000 && parsed < 20; i++)
                        using (var rec = r.ReadEvent())
                        {
                            // A null record means the start of the log was reached.
                            if (rec == null) break;
                            // A dropped packet is its own event (5152)
                            if (rec.Id != 5156 && rec.Id != 5157 && rec.Id != 5152) continue;
                            examined++;
                            FwEvent e = fl.Parse(rec);
                            // Events the parser returns null for count as examined but not parsed.
                            if (e == null) continue;
                            // Each parsed event must carry exactly these action and direction
                            // words, so a parser yielding translated text fails here with the odd
                            // value quoted.
                            must(e.Action == "Allowed" || e.Action == "Blocked" || e.Action == "Dropped", "action not understood: '" + e.Action + "'");
                            must(e.Direction == "Inbound" || e.Direction == "Outbound", "direction not understood: '" + e.Direction + "' (translated text?)");
                            must(!string.IsNullOrEmpty(e.SrcIp) && !string.IsNullOrEmpty(e.DstIp), "addresses missing");
                            parsed++; sample = e;
                        }
                // With no firewall events at all the check is skipped; events that exist but all
                // fail to parse give a FAIL on the next line.
                if (examined == 0) return "SKIP: no firewall events in the newest 20000 records (auditing just switched on?)";
                must(parsed > 0, "none of " + examined + " firewall events could be parsed");
                // The last parsed event, which is the oldest of those read, serves as the sample
                // in the detail text.
                return parsed + " parsed, e.g. " + sample.Action + " " + sample.Direction + " " + sample.Protocol + " " + sample.SrcIp + " -> " + sample.DstIp + ":" + sample.DstPort;
            });
            once("Security log", "Event text codes (msobjs.dll)", delegate {
                // The code counts as resolved only when the result is non-empty and no longer
                // starts with %%, meaning the code was not echoed back unchanged.
                string s = Msg.Resolve("%%14592"); must(!string.IsNullOrEmpty(s) && !s.StartsWith("%%"), "%%14592 not resolved"); return "%%14592 = \"" + s + "\" (in this Windows language)";
            });
            once("Security log", "Bookmark seek speed", delegate {
                // Seeking from a bookmark must complete in under 3 s
                EventBookmark bm;
                using (var r = new EventLogReader(new EventLogQuery("Security", PathType.LogName) { ReverseDirection = true }))
                using (var rec = r.ReadEvent()) bm = rec.Bookmark;
                var sw = Stopwatch.StartNew();
                // Only opening a filtered reader at the bookmark and reading one event is timed;
                // 3000 ms or more fails the check.
                using (var r = new EventLogReader(new EventLogQuery("Security", PathType.LogName, "*[System[(EventID=5156 or EventID=5157)]]"), bm))
                using (var rec = r.ReadEvent()) { }
                must(sw.ElapsedMilliseconds < 3000, "took " + sw.ElapsedMilliseconds + " ms"); return sw.ElapsedMilliseconds + " ms";
            });

            // ---------- Network ----------
            once("Network", "Adapter profiles (Network List Manager)", delegate {
                // An empty map means no connected network, reported as a warning instead of a
                // failure.
                Dictionary<string, string> cats = NetProfile.CategoriesNow();
                if (cats.Count == 0) return "WARN: no connected network reported";
                // Adapter ids map to friendly names case-insensitively; ids without a match are
                // printed raw.
                Dictionary<string, string> names = NetworkInterface.GetAllNetworkInterfaces().ToDictionary(n => n.Id, n => n.Name, StringComparer.OrdinalIgnoreCase);
                return string.Join(", ", cats.Select(kv => { string nm; return (names.TryGetValue(kv.Key, out nm) ? nm : kv.Key) + "=" + kv.Value; }).ToArray());
            });
            once("Network", "Profile lock API (set same category)", delegate {
                if (!admin) return "SKIP: needs administrator";
                // Domain networks are excluded; with no other network, FirstOrDefault yields a
                // default pair whose Key is null, handled on the next line.
                var pick = NetProfile.CategoriesNow().FirstOrDefault(kv => kv.Value != "Domain");
                if (pick.Key == null) return "SKIP: only Domain networks (cannot be set - by design)";
                // The category is set to its current value, so the call exercises the API without
                // changing the network.
                int hr = NetProfile.SetCategory(pick.Key, pick.Value);
                must(hr == 0 || hr == 1, "returned 0x" + hr.ToString("X8"));
                // Force the fallback path once
                int hr2 = NetProfile.SetCategoryViaProfile(pick.Key, pick.Value);
                // The fallback is called directly so it is tested even when the primary call
                // succeeded.
                must(hr2 == 0 || hr2 == 1, "fallback (network profile) returned 0x" + hr2.ToString("X8"));
                return "ok (" + pick.Value + " set to " + pick.Value + (hr == 1 ? ", via the network profile" : "") + "; fallback path ok)";
            });
            // Passes when the LAN remote-address text is non-empty and shows that text.
            once("Network", "Routing table / LAN networks", () => { string ips = NetProfile.LanRuleRemoteIps; must(!string.IsNullOrEmpty(ips), "empty"); return ips; });

            // ---------- System ----------
            once("System", "Services by process (services API)", delegate { var m = ServiceMap.ByPid(); must(m.Count > 0, "no services"); return m.Count + " service processes"; });
            // Passes when the connection list has at least one socket.
            once("System", "Connections table", delegate { var c = Connections.List(); must(c.Count > 0, "empty"); return c.Count + " sockets"; });
            // RpcSs hosts TCP/135 in its own process
            once("System", "Exact service behind a socket (RPC 135)", delegate {
                // Finds the process whose service list contains RpcSs; the default pair has a null
                // Value when no process matches.
                var rpc = ServiceMap.ByPid().FirstOrDefault(kv => kv.Value.Any(s => string.Equals(s.Name, "RpcSs", StringComparison.OrdinalIgnoreCase)));
                if (rpc.Value == null) return "SKIP: RpcSs not found";
                // 6 is the TCP protocol number; the owner of TCP port 135 is looked up for the
                // RpcSs process id.
                string o = SocketOwner.Owner(6, 135, rpc.Key);
                return string.IsNullOrEmpty(o) ? "WARN: no owner for TCP 135 (needs administrator?)" : "TCP 135 -> " + o;
            });

            // ---------- SSH / RDP ----------
            foreach (string log in new[] { "Security", "System", "Application", "OpenSSH/Operational", "Microsoft-Windows-RemoteDesktopServices-RdpCoreTS/Operational" })
            {
                // The delegate runs at once inside the runner, so each iteration tests its own log
                // name.
                once("Failed logins", "Log available: " + log.Replace("Microsoft-Windows-", ""), delegate {
                    try
                    {
                        using (var r = new EventLogReader(new EventLogQuery(log, PathType.LogName) { ReverseDirection = true }))
                        using (var rec = r.ReadEvent()) { return "ok"; }
                    }
                    catch (EventLogNotFoundException) { return log.StartsWith("Security") || log == "System" || log == "Application" ? must(false, "missing") : "SKIP: not on this system (no OpenSSH / RDP log - fine)"; }
                });
            }
            // The parsers are fed synthetic events, and any returned error strings are joined into
            // the failure message.
            once("Failed logins", "Event parsers (synthetic events)", () => { var errs = LoginGuard.SelfTest(); must(errs.Count == 0, string.Join("; ", errs.ToArray())); return "all samples ok (IPv4 + IPv6)"; });

            // ---------- VPN ----------
            once("VPN", "VPN users (Routing and Remote Access)", delegate {
                // Machines without a VPN server skip, so reading connected users is only tried
                // where it applies.
                if (!VpnUsers.IsVpnServer()) return "SKIP: no VPN server (Routing and Remote Access) on this machine";
                string err; var s = VpnUsers.Current(out err);
                // A null user list fails with the returned error text, or "not readable" when none
                // was given.
                must(s != null, err ?? "not readable");
                return s.Count + " connected" + (s.Count > 0 ? ": " + string.Join(", ", s.Select(x => x.User + " (" + x.Duration + (string.IsNullOrEmpty(x.VpnIp) ? "" : ", " + x.VpnIp) + ")").ToArray()) : "");
            });
            once("VPN", "RRAS accounting log reader", delegate
            {
                // Any reader self-test error fails the check; a missing accounting log still
                // passes.
                List<string> e = VpnAccounting.SelfTest();
                must(e.Count == 0, string.Join("; ", e.ToArray()));
                return VpnAccounting.Available ? "ok - accounting log present" : "ok (no accounting log on this machine)";
            });
            once("Logic", "Address / range parsing", delegate {
                // Expected normal forms: a CIDR becomes a first-last range, a reversed range is
                // put in ascending order, and incomplete inputs such as "10.1" or "64" must yield
                // null.
                var cases = new Dictionary<string, string>
                {
                    { "1.2.3.4", "1.2.3.4" }, { "1.2.3.0/24", "1.2.3.0-1.2.3.255" }, { "1.2.3.9-1.2.3.1", "1.2.3.1-1.2.3.9" },
                    { "10.1", null }, { "64", null }, { "2001:db8::/120", "2001:db8::-2001:db8::ff" }
                };
                // The first case whose result differs from its expected value fails the check with
                // both values shown.
                foreach (var kv in cases) { string got = BanStore.Norm(kv.Key); must(got == kv.Value, kv.Key + " -> " + (got ?? "null") + " (expected " + (kv.Value ?? "null") + ")"); }
                return cases.Count + " cases";
            });
            once("Logic", "IPv6 (prefix keys, mapped, ranges, [v6]:port)", () => {
                var errs = NetProfile.Ipv6SelfTest(); must(errs.Count == 0, string.Join("; ", errs.ToArray())); return "ok";
            });
            // The input mixes commas, semicolons, spaces, a range, junk and 70000; only 23, 445
            // and 6660 to 6662 may come back, and sorting makes the order the parser returns
            // irrelevant.
            once("Logic", "Port lists", delegate { string norm = string.Join(",", EngineSettings.ParsePorts("23, 445;6660-6662 x 70000").OrderBy(p => p).Select(p => p.ToString()).ToArray()); must(norm == "23,445,6660,6661,6662", norm); return norm; });
            // Checks three protocol-number names and the netsh spelling of ICMPv4; the out value
            // is not used.
            once("Logic", "Protocols", delegate { must(IpProto.Name("0") == "IP" && IpProto.Name("47") == "GRE" && IpProto.Name("50") == "ESP", "names wrong"); string np; must(IpProto.ToNetsh("ICMPv4", out np) == "icmpv4", "ICMPv4 -> netsh"); return "ok"; });
            once("Logic", "Dates and numbers in this culture", delegate {
                var now = DateTime.UtcNow;
                string s = now.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
                // The "o" format with RoundtripKind keeps full tick precision and the UTC kind, so
                // the parsed value must equal the original exactly.
                must(DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind) == now, "date round-trip failed");
                return "culture " + System.Globalization.CultureInfo.CurrentCulture.Name + ": stored data uses invariant formats";
            });

            // ---------- Service ----------
            once("Service", "Quametix Protection service", delegate {
                // Null means the service is not installed; any state other than Running is a
                // warning.
                var st = EngineIpc.ServiceStatus();
                if (st == null) return "WARN: not installed (protection only while the window is open)";
                if (st != System.ServiceProcess.ServiceControllerStatus.Running) return "WARN: installed but " + st;
                // A null reply means the service is running but did not answer on its pipe.
                var pong = EngineIpc.Call("status");
                must(pong != null, "running but not answering on its pipe");
                return "running, version " + EngineIpc.S(pong, "version") + ", " + EngineIpc.S(pong, "bans") + " active bans";
            });

            var sb = new System.Text.StringBuilder();
            var version = typeof(SelfTest).Assembly.GetName().Version;
            // The header uses local time, while the checks above compare UTC values.
            sb.AppendLine("Quametix self-test   " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "   Quametix " + version);
            sb.AppendLine("Computer:  " + Environment.MachineName + "   account " + account + (admin ? "   (administrator)" : "   (NOT administrator - some checks skipped)"));
            sb.AppendLine("Windows:   " + os.Trim() + "   " + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit") + "   .NET " + Environment.Version);
            sb.AppendLine("Language:  UI " + System.Globalization.CultureInfo.InstalledUICulture.Name + ", format " + System.Globalization.CultureInfo.CurrentCulture.Name);
            sb.AppendLine();
            // Counts per status; warnings and skips do not affect the overall verdict.
            int pass = res.Count(r => r.Result == "PASS"), fail = res.Count(r => r.Result == "FAIL"), warn = res.Count(r => r.Result == "WARN"), skip = res.Count(r => r.Result == "SKIP");
            // The verdict says PROBLEMS FOUND only when at least one check failed; ShowWindow
            // searches for this exact text.
            sb.AppendLine("RESULT:  " + (fail == 0 ? "OK" : "PROBLEMS FOUND") + "   -   " + pass + " passed, " + fail + " failed, " + warn + " warnings, " + skip + " skipped");
            sb.AppendLine();
            string last = null;
            foreach (var r in res)
            {
                // Prints an area heading whenever the area changes from the previous result.
                if (r.Area != last) { last = r.Area; sb.AppendLine("[" + last + "]"); }
                // The result is padded to five characters, so a failure prints as "FAIL " and
                // ShowWindow can find it; the time is shown only for checks taking 500 ms or more.
                sb.AppendLine(string.Format("  {0,-5} {1,-45} {2}{3}", r.Result, r.Name, r.Detail, r.Ms >= 500 ? "   (" + r.Ms + " ms)" : ""));
            }
            string text = sb.ToString();
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix");
                Directory.CreateDirectory(dir);
                // The file name is selftest-, the machine name, then the suffix; write errors are
                // ignored so the report is still returned.
                File.WriteAllText(Path.Combine(dir, "selftest-" + Environment.MachineName + fileSuffix + ".txt"), text);
            }
            catch { }
            return text;
        }

        // The same checks run inside the service, so what the operator sees is exactly what the
        // protection service does.
        public static string FullReport()
        {
            // Runs the local checks first, which also saves the local report file.
            string local = Run("");
            if (EngineIpc.ServiceStatus() == System.ServiceProcess.ServiceControllerStatus.Running)
            {
                // Asks the running service to run its own self-test; the reply is a keyed map
                // holding either "error" or "text".
                var svc = EngineIpc.Call("selftest", null, 5000);
                local += Environment.NewLine + "==================== SAME CHECKS INSIDE THE QUAMETIX PROTECTION SERVICE ====================" + Environment.NewLine;
                // Three outcomes: no reply, a service-side error in parentheses, or the service's
                // report text.
                local += svc == null ? "(the service did not answer)" : (svc.ContainsKey("error") ? "(" + EngineIpc.S(svc, "error") + ")" : EngineIpc.S(svc, "text"));
            }
            else local += Environment.NewLine + "(The Quametix Protection service is not running - its checks were skipped.)" + Environment.NewLine;
            return local;
        }

        // The admin action: runs the checks, files a problem report if anything fails (keyed by the
        // failure list - the self-test window can be opened over and over), shows report.
        public static void ShowWindow(IWin32Window owner)
        {
            Cursor.Current = Cursors.WaitCursor;
            // The finally restores the cursor even when the report throws.
            string text; try { text = FullReport(); } finally { Cursor.Current = Cursors.Default; }

            // A report is offered only with an owner window; the search also catches a PROBLEMS
            // FOUND verdict in the appended service section.
            if (owner != null && text.IndexOf("PROBLEMS FOUND", StringComparison.Ordinal) >= 0)
            {
                // Line endings are normalized before splitting; failed lines are found by the
                // padded "FAIL " prefix from the report layout.
                var fails = text.Replace("\r\n", "\n").Split('\n').Where(l => l.TrimStart().StartsWith("FAIL ")).Select(l => l.Trim()).ToArray();
                string failing = string.Join("\r\n", fails);
                ProblemReport.Offer("Security > System self-test", "The system self-test found problems",
                    "Failed checks:\r\n" + failing + "\r\n\r\nThe full self-test report:\r\n" + text, null,
                    // Results differ between runs (PIDs, times) - key by WHAT failed, not the raw text
                    "selftest|" + System.Text.RegularExpressions.Regex.Replace(failing, @"\d+", "#"));
            }

            // Without an owner the window is centered on screen; with one, on the owner.
            using (var f = new Form { Text = "Quametix - System self-test", Width = 980, Height = 640, StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent })
            {
                // Read-only, unwrapped monospace text keeps the padded report columns aligned.
                var tb = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                    Font = new System.Drawing.Font("Consolas", 9), Text = text, BackColor = System.Drawing.Color.White };
                var bar = new Panel { Dock = DockStyle.Bottom, Height = 44 };
                var copy = new Button { Text = "Copy", Left = 10, Top = 8, Width = 90, Height = 28 };
                // Clipboard errors are swallowed so the Copy button never throws.
                copy.Click += delegate { try { Clipboard.SetText(text); } catch { } };
                var close = new Button { Text = "Close", Left = 106, Top = 8, Width = 90, Height = 28 };
                close.Click += delegate { f.Close(); };
                bar.Controls.Add(new Label { Left = 210, Top = 14, Width = 700, ForeColor = System.Drawing.Color.DimGray,
                    Text = "Saved to C:\\ProgramData\\Quametix\\selftest-" + Environment.MachineName + ".txt" });
                bar.Controls.Add(copy); bar.Controls.Add(close);
                f.Controls.Add(tb); f.Controls.Add(bar);
                // Places the caret at the start with nothing selected, so the text does not appear
                // fully highlighted.
                tb.Select(0, 0);
                // Without an owner, Application.Run supplies the message loop; otherwise the form
                // is shown modally over the owner.
                if (owner == null) Application.Run(f); else f.ShowDialog(owner);
            }
        }
    }
}
