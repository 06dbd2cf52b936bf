/*
 * Runs FirewallRules, RuleDialog, OutboundGuard and TamperGuard against the netsh found in a stubs
 * folder above the test binaries. NetshStub puts that folder first on PATH and gives the process
 * its own rule store file. Rules are put in place by running netsh as a user would, or through the
 * code under test, and are then read back with FirewallRules. Each test gives its rules their own
 * names or program paths, so it can pick them out of the shared store.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace WinFwView.Tests
{
    // The tests run the netsh stand-in (stubs/netsh, put first on PATH here) with a rule store of
    // their own (QUAMETIX_NETSH_STORE), unless the caller already named one.
    internal static class NetshStub
    {
        /// <summary>
        /// Gate and _ready make Use run its setup once per process even when tests call it from
        /// parallel threads; without the flag, PATH would gain the stubs folder again on every
        /// call.
        /// </summary>
        static readonly object Gate = new object();
        static bool _ready;

        public static void Use()
        {
            lock (Gate)
            {
                if (_ready) return;
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (dir != null && !File.Exists(Path.Combine(dir, "stubs", "netsh"))) dir = Path.GetDirectoryName(dir);
                if (dir == null) throw new InvalidOperationException("stubs/netsh not found above " + AppDomain.CurrentDomain.BaseDirectory);
                // Putting stubs first means this netsh is found before any other on PATH,
                // including by the child processes the code under test starts.
                Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
                // The store path is set only when empty; naming it after the process id keeps two
                // test runs from sharing a store.
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("QUAMETIX_NETSH_STORE")))
                    Environment.SetEnvironmentVariable("QUAMETIX_NETSH_STORE",
                        Path.Combine(Path.GetTempPath(), "quametix-tests-" + Process.GetCurrentProcess().Id + "-netsh.json"));
                _ready = true;
            }
        }

        // runs netsh as a person at the command line would (to put a rule in place)
        public static void Run(string args)
        {
            Use();
            using (var p = Process.Start(new ProcessStartInfo("netsh", args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // A nonzero exit code fails the test, and the message carries netsh's output.
                Assert.True(p.ExitCode == 0, "netsh " + args + ": " + o);
            }
        }

        public static List<FwRule> Named(string name)
        {
            Use();
            // Matches names exactly; tests use Single or Empty on the result to check that one
            // rule was written, or none.
            return FirewallRules.List().Where(r => r.Name == name).ToList();
        }
    }

    public class NetshTests
    {
        /// <summary>
        /// Sets up PATH and the store before any test in this class calls FirewallRules.
        /// </summary>
        public NetshTests() { NetshStub.Use(); }

        [Fact]
        public void FirewallRulesReadsTheStandInsVerboseRuleList()
        {
            NetshStub.Run("advfirewall firewall add rule name=\"T parse web\" dir=in action=allow protocol=tcp localport=80,443 "
                + "remoteip=192.0.2.0/24,198.51.100.7 program=\"C:\\Web\\srv.exe\" profile=private,public interfacetype=lan enable=no");
            NetshStub.Run("advfirewall firewall add rule name=\"T parse ping\" dir=out action=block protocol=icmpv4");

            // Parses netsh's verbose text listing; Last takes the rule listed last under each
            // name, in case the store already held a rule with that name.
            List<FwRule> all = FirewallRules.ListViaNetshText();
            FwRule web = all.Last(r => r.Name == "T parse web"), ping = all.Last(r => r.Name == "T parse ping");
            // Values come back in the listing's forms: enable=no becomes No, tcp becomes TCP, the
            // profile names are capitalised, and the remote port and local IP that were not given
            // become Any.
            Assert.Equal(new[] { "No", "In", "Allow", "TCP", "80,443", "Any", "Any", "192.0.2.0/24,198.51.100.7", "Private,Public", @"C:\Web\srv.exe", "Lan" },
                new[] { web.Enabled, web.Dir, web.Action, web.Protocol, web.LocalPort, web.RemotePort, web.LocalIp, web.RemoteIp, web.Profiles, web.Program, web.InterfaceTypes });
            // interfacetype=lan limits the rule to the Lan interface type, so it does not apply to
            // Wireless.
            Assert.True(web.AppliesTo("Lan") && !web.AppliesTo("Wireless"));
            // a rule without ports or program has no such lines: nothing is carried over from the rule before
            Assert.Equal(new[] { "Yes", "Out", "Block", "ICMPv4", null, null }, new[] { ping.Enabled, ping.Dir, ping.Action, ping.Protocol, ping.LocalPort, ping.Program });
            // Num increases in listing order, so the rule added later has the larger number.
            Assert.True(ping.Num > web.Num);
        }

        [Fact]
        public void EditedRuleIsWrittenWithItsPortsAddressesAndProgram()
        {
            NetshStub.Run("advfirewall firewall add rule name=\"T dialog edit\" dir=in action=allow protocol=tcp");
            var edited = new FwRule { Name = "T dialog edit", Dir = "In", Action = "Block", Protocol = "TCP", Enabled = "Yes",
                LocalPort = "8080-8090", RemotePort = "Any", LocalIp = "Any", RemoteIp = "192.0.2.0/24", Profiles = "Private", Program = @"C:\Apps\svc.exe" };

            // Apply returns null on success and an error message otherwise; given an existing
            // rule's name, it rewrites that rule.
            using (var dlg = new RuleDialog(edited, null)) Assert.Null(dlg.Apply());

            // Single shows the edit replaced the rule instead of adding a second one with the same
            // name.
            FwRule r = NetshStub.Named("T dialog edit").Single();
            Assert.Equal(new[] { "Block", "TCP", "8080-8090", "192.0.2.0/24", "Private", @"C:\Apps\svc.exe", "Yes" },
                new[] { r.Action, r.Protocol, r.LocalPort, r.RemoteIp, r.Profiles, r.Program, r.Enabled });
        }

        [Fact]
        public void NewRuleForAPortAndProgramIsAdded()
        {
            using (var dlg = new RuleDialog("Allowed", "Inbound", "TCP", "", "", "8443", ""))
            {
                dlg.SetDescription("T dialog new");
                dlg.SetProgram(@"C:\Apps\web.exe");
                Assert.Null(dlg.Apply());
            }
            FwRule r = NetshStub.Named("T dialog new").Single();
            // Fields the dialog was not given come out as a remote IP of Any and all three
            // profiles.
            Assert.Equal(new[] { "In", "Allow", "8443", "Any", @"C:\Apps\web.exe", "Domain,Private,Public" },
                new[] { r.Dir, r.Action, r.LocalPort, r.RemoteIp, r.Program, r.Profiles });
        }

        [Fact]
        public void ArpRuleIsRefused()
        {
            using (var dlg = new RuleDialog("Allowed", "Inbound", "ARP", "", "", "", ""))
                Assert.Equal("ARP/RARP rules are not supported by the Windows Firewall.", dlg.Apply());
        }

        [Fact]
        public void PortsOnAnIcmpRuleAreRefused()
        {
            // ICMPv4 with port 80 is refused before anything is written, which the Empty check
            // below confirms.
            using (var dlg = new RuleDialog("Allowed", "Inbound", "ICMPv4", "", "", "80", ""))
            {
                dlg.SetDescription("T dialog icmp ports");
                Assert.StartsWith("Ports can only be set for TCP or UDP rules.", dlg.Apply());
            }
            Assert.Empty(NetshStub.Named("T dialog icmp ports"));
        }

        [Fact]
        public void LsassAllowedOutToTheInternetIsRefused()
        {
            var lsass = new FwRule { Name = "T lsass out", Dir = "Out", Action = "Allow", Protocol = "TCP", Enabled = "Yes",
                LocalPort = "Any", RemotePort = "Any", LocalIp = "Any", RemoteIp = "8.8.8.8", Profiles = "Domain,Private,Public",
                Program = "/opt/quametix-test/lsass.exe" };
            // An outbound allow for lsass to a public address is refused with this message, and
            // the store stays free of it.
            using (var dlg = new RuleDialog(lsass, null))
                Assert.StartsWith("lsass holds the sign-in credentials", dlg.Apply());
            Assert.Empty(NetshStub.Named("T lsass out"));
        }

        [Fact]
        public void OutboundDecisionsBecomeTheirAllowRules()
        {
            const string path = "/opt/quametix-test/netsh-tool.exe", certs = "/opt/quametix-test/cert-tool.exe";
            var guard = new OutboundGuard();
            // Forget runs in finally so the guard's decisions for these paths are cleared even
            // when an assertion fails.
            try
            {
                // Sorted by name, so the (IPs) rule comes before the (LAN) rule in the checks
                // below.
                Func<List<FwRule>> mine = () => FirewallRules.List().Where(r => r.Program == path).OrderBy(r => r.Name).ToList();

                Assert.True(guard.Allow(path));
                // Allow writes exactly one rule for the program: outbound, allow, to any remote
                // address.
                FwRule all = mine().Single();
                Assert.Matches(@"^Quametix Allow out netsh-tool\.exe \{[0-9a-f]{8}\}$", all.Name);
                Assert.Equal(new[] { "Out", "Allow", "Any" }, new[] { all.Dir, all.Action, all.RemoteIp });

                // LAN + one address: the allow-all goes, a LAN rule and an address rule come
                Assert.True(guard.SetScope(path, false, false, true, new List<string> { "203.0.113.9" }));
                List<FwRule> scoped = mine();
                Assert.Equal(new[] { all.Name + " (IPs)", all.Name + " (LAN)" }, scoped.Select(r => r.Name).ToArray());
                Assert.Equal("203.0.113.9", scoped[0].RemoteIp);
                // The LAN rule's remote addresses are taken from NetProfile.LanRuleRemoteIps.
                Assert.Equal(NetProfile.LanRuleRemoteIps, scoped[1].RemoteIp);

                // Block removes every allow rule that was written for the program.
                guard.Block(path);
                Assert.Empty(mine());

                // certificate checks only: decided, not asked again
                Assert.True(guard.AllowCerts(certs, false));
                // Allowing only certificate checks still counts as a decision for other addresses,
                // so the program is not asked about again.
                Assert.True(guard.IsDecided(certs, "203.0.113.9"));
            }
            finally { guard.Forget(path); guard.Forget(certs); }
        }

        [Fact]
        public void LsassGetsNoAllowToAnywhere()
        {
            const string lsass = "/opt/quametix-test/lsass.exe";
            var guard = new OutboundGuard();
            try
            {
                // Allow refuses lsass and returns false, and so does a scope that includes a
                // public address; no rule for it reaches the store.
                Assert.False(guard.Allow(lsass));
                Assert.False(guard.SetScope(lsass, false, false, false, new List<string> { "8.8.8.8" }));
                Assert.DoesNotContain(FirewallRules.List(), r => r.Program == lsass);
            }
            finally { guard.Forget(lsass); }
        }

        [Fact]
        public void OwnImport_SkipsOnePoll_AnOutsideRuleAfterItIsReported()
        {
            // The first Poll records the current rules as the baseline, so later polls report only
            // what changes after it.
            var watch = new TamperGuard(null);
            watch.Poll();                                                      // the rules as they are
            OwnChanges.Note("*");                                              // Rules > Import...
            NetshStub.Run("advfirewall firewall add rule name=\"T imported\" dir=in action=block protocol=tcp localport=8081");
            // This poll sees the imported rule but skips it as the program's own change, because
            // of the "*" noted just before.
            watch.Poll();
            NetshStub.Run("advfirewall firewall add rule name=\"T outside\" dir=in action=block protocol=tcp localport=8082");
            // The next rule added from outside is reported, so Recent names only that rule.
            watch.Poll();
            Assert.Equal(new[] { "T outside" }, watch.Recent.Select(c => c.Rule).ToArray());
        }
    }
}
