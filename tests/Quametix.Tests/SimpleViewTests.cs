/*
 * Covers two parts of MainForm's rules. The first is BuildFindings: it is invoked by reflection on
 * an unconstructed form with a ScanState, and each finding's Sev, Title and Fix are copied into
 * the local F. The second is the notification rules: Notifier is attached with MainForm's static
 * NotifyAllowed as its filter. WithSettings writes the chosen settings through RegSet before each
 * notification test and restores them after it. Calm builds the baseline state, and each check
 * test changes only the parts under test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using WinFwView;
using Xunit;

namespace WinFwView.Tests
{
    // The simple view's rules: the security check (a state in, findings with severity and fix out) and the
    // notification rules (kinds switched off, quiet hours, throttling) that decide what is shown.
    [Collection("Notifier")]
    public class SimpleViewTests
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        // ---- the security check ----

        sealed class F { public int Sev; public string Title; public Action Fix; }

        static List<F> Check(MainForm.ScanState s)
        {
            var form = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
            // Looks BuildFindings up by its exact ScanState parameter and reads the result as a
            // plain IList. The finding type is never named here, so its fields are read by name.
            var list = (IList)typeof(MainForm).GetMethod("BuildFindings", Any, null, new[] { typeof(MainForm.ScanState) }, null).Invoke(form, new object[] { s });
            var r = new List<F>();
            foreach (object o in list)
            {
                Type t = o.GetType();
                // A null Fix means the finding offers no one-click fix and must be handled by
                // hand.
                r.Add(new F { Sev = (int)t.GetField("Sev").GetValue(o), Title = (string)t.GetField("Title").GetValue(o), Fix = (Action)t.GetField("Fix").GetValue(o) });
            }
            return r;
        }

        /// <summary>
        /// Every rule made here is an enabled TCP Allow rule on all three profiles; only the name,
        /// direction, port, remote scope and program vary.
        /// </summary>
        static FwRule Rule(string name, string dir, string port, string remote, string program = null)
        {
            return new FwRule { Name = name, Enabled = "Yes", Dir = dir, Action = "Allow", Protocol = "TCP", LocalPort = port, RemotePort = "Any",
                                LocalIp = "Any", RemoteIp = remote, Profiles = "Domain,Private,Public", Program = program };
        }

        static MainForm.ScanState Calm()
        {
            // The baseline has the firewall on and default inbound 0 for every profile, and the
            // flags whose absence would raise a finding already set. The second check test shows
            // this state plus its additions raises nothing.
            var s = new MainForm.ScanState { ActiveProfiles = 4, PublicOutboundBlocked = true, Printers = true, Pro = true, AutoUnderAttack = true };
            foreach (string p in new[] { "domain", "private", "public" }) { s.FirewallOn[p] = true; s.DefaultInbound[p] = 0; }
            s.AdminPorts = new HashSet<int> { 22, 445, 3389 };
            return s;
        }

        [Fact]
        public void SecurityCheck_TurnsTheStateIntoRankedFindingsWithTheirFixes()
        {
            // The nine expected findings are: Public firewall off, Remote Desktop open, the lsass
            // rule, Under Attack mode, Public outbound, the Teredo tunnel, the spooler running
            // with no printers, the chat.exe rule under AppData, and the two identical Game server
            // rules.
            var s = Calm();
            s.FirewallOn["public"] = false;
            s.PublicOutboundBlocked = false;
            s.AutoUnderAttack = false;
            s.Tunnels.Add("Teredo Tunneling Pseudo-Interface");
            s.SpoolerRunning = true; s.Printers = false;
            s.Listeners.Add(new Conn { Proto = "TCP", Local = "0.0.0.0:3389", LocalPort = 3389, State = "LISTEN", Process = "svchost.exe" });
            s.Rules.Add(Rule("Remote Desktop - User Mode (TCP-In)", "In", "3389", "Any"));
            s.Rules.Add(Rule("Quametix Allow out lsass", "Out", "Any", "Any", "C:/Windows/System32/lsass.exe"));   // '/': Path.GetFileName splits on it under Mono too
            s.Rules.Add(Rule("Game server", "In", "27015", "Any"));
            s.Rules.Add(Rule("Game server", "In", "27015", "Any"));
            s.Rules.Add(Rule("Chat", "In", "Any", "Any", @"C:\Users\bob\AppData\Local\Chat\chat.exe"));

            var f = Check(s);

            // Compares the severities with their own descending sort, so any finding out of order
            // fails the test.
            Assert.Equal(f.Select(x => x.Sev).OrderByDescending(x => x), f.Select(x => x.Sev));      // most severe first
            F off = f.Single(x => x.Title.StartsWith("Windows Firewall is off for the Public"));
            Assert.Equal(3, off.Sev); Assert.Null(off.Fix);                                          // switched on by hand
            F rdp = f.Single(x => x.Title.StartsWith("Remote Desktop (TCP/3389) is open to the internet"));
            Assert.Equal(3, rdp.Sev); Assert.Null(rdp.Fix);
            F lsass = f.Single(x => x.Title.StartsWith("lsass.exe"));
            Assert.Equal(3, lsass.Sev); Assert.NotNull(lsass.Fix);
            Assert.Equal("EnableAutoUnderAttack", f.Single(x => x.Title.StartsWith("Under Attack mode")).Fix.Method.Name);
            Assert.Equal("BlockPublicOutbound", f.Single(x => x.Title.StartsWith("Outbound connections")).Fix.Method.Name);
            Assert.Equal("DisableTunnels", f.Single(x => x.Title.StartsWith("IPv6 tunnel")).Fix.Method.Name);
            Assert.Equal("DisableSpooler", f.Single(x => x.Title.StartsWith("The Print Spooler")).Fix.Method.Name);
            F writable = f.Single(x => x.Title.Contains("user-writable folder"));
            Assert.Equal(2, writable.Sev); Assert.NotNull(writable.Fix);
            F dup = f.Single(x => x.Title.Contains("more than once"));
            Assert.Equal(1, dup.Sev); Assert.NotNull(dup.Fix);
            Assert.Equal(2, f.Single(x => x.Title.StartsWith("Outbound connections")).Sev);         // the Public network is the active one
            // Pins the total, so one extra or missing finding from the state above fails the test.
            Assert.Equal(9, f.Count);
        }

        [Fact]
        public void SecurityCheck_ScopedRuleLoopbackListenerAndPrinterRaiseNothing()
        {
            var s = Calm();
            s.Listeners.Add(new Conn { Proto = "TCP", Local = "0.0.0.0:3389", LocalPort = 3389, State = "LISTEN" });
            s.Listeners.Add(new Conn { Proto = "TCP", Local = "127.0.0.1:22", LocalPort = 22, State = "LISTEN" });
            s.Rules.Add(Rule("Remote Desktop (LAN)", "In", "3389", "LocalSubnet"));     // LAN only
            s.Rules.Add(Rule("SSH", "In", "22", "Any"));                               // open, but sshd listens on loopback only
            s.Rules.Add(Rule("Quametix Allow out lsass", "Out", "Any", "LocalSubnet", "C:/Windows/System32/lsass.exe"));
            s.SpoolerRunning = true;                                                   // a printer is installed

            Assert.Empty(Check(s));

            s.Rules[0].Enabled = "No";                                                 // a disabled rule opens nothing either
            s.DefaultInbound["public"] = 1;                                            // ... but "allow all inbound" does
            var f = Check(s);
            Assert.Contains(f, x => x.Title.StartsWith("The Public profile allows all inbound connections") && x.Sev == 3);
            Assert.Contains(f, x => x.Title.StartsWith("Remote Desktop (TCP/3389) is open"));
        }

        // ---- the notification rules ----

        static object Call(string method, params object[] args)
        {
            // Overloads are chosen by the runtime types of the arguments, so an int value reaches
            // the int overload of RegSet and a string value the string one. Only static methods
            // can be reached, since the target is null.
            MethodInfo m = typeof(MainForm).GetMethod(method, Any, null, Array.ConvertAll(args, x => x.GetType()), null);
            return m.Invoke(null, args);
        }

        // Notifier as the window wires it (NotifyInit): the user's settings decide through NotifyAllowed.
        static void Attach()
        {
            // Notifier.Allowed is set before Attach, so the first Show already goes through the
            // user's settings.
            var allowed = (Func<string, bool>)Delegate.CreateDelegate(typeof(Func<string, bool>), typeof(MainForm).GetMethod("NotifyAllowed", Any));
            Notifier.Allowed = allowed;
            Notifier.Attach(new NotifyIcon(), new Control());
            Notifier.SetToastMinGap(0);      // no pause between two toasts: what may show, shows at once
        }

        // The titles the notification window shows right now, oldest first: its own list of toasts
        static List<string> Shown()
        {
            // Reads the current notification window's private toast list; each toast's Title field
            // is read by name.
            var toasts = (IEnumerable)typeof(NotifierForm).GetField("_toasts", Any).GetValue(Notifier.Current);
            return toasts.Cast<object>().Select(t => (string)t.GetType().GetField("Title").GetValue(t)).ToList();
        }

        /// <summary>
        /// nameValues alternates setting name and value. The type of each new value decides how the
        /// old value is read: RegInt with -1 as default, or RegStr with "" as default. On the way
        /// out an int setting that read -1 is not written back, so it keeps the test's value.
        /// String settings are always restored, even to "".
        /// </summary>
        static void WithSettings(Action body, params object[] nameValues)
        {
            var old = new List<object>();
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                old.Add(nameValues[i]); old.Add(nameValues[i + 1] is int ? Call("RegInt", nameValues[i], -1) : Call("RegStr", nameValues[i], ""));
                Call("RegSet", nameValues[i], nameValues[i + 1]);
            }
            try { Attach(); body(); }
            finally
            {
                // Detached before the settings are restored, so the next test's Attach starts from
                // a fresh window and toast list.
                Notifier.Detach();
                for (int i = 0; i < old.Count; i += 2) if (!(old[i + 1] is int) || (int)old[i + 1] >= 0) Call("RegSet", old[i], old[i + 1]);
            }
        }

        [Fact]
        public void Notifications_KindSwitchedOffIsNotShown_UrgentKindAlwaysIs()
        {
            // "fwchange" is switched off and returns false. "service" has no setting here and is
            // still shown. "incident", switched on, is shown after it.
            WithSettings(() =>
            {
                Assert.False(Notifier.Show("fwchange", "Firewall changed outside Quametix", "a rule deleted", ToolTipIcon.Warning, null));
                Assert.True(Notifier.Show("service", "Protection service off", "stopped", ToolTipIcon.Warning, null));
                Assert.True(Notifier.Show("incident", "New incident INC-2026-0001", "logins", ToolTipIcon.Warning, null));
                Assert.Equal(new[] { "Protection service off", "New incident INC-2026-0001" }, Shown());
            }, "Notify_fwchange", 0, "Notify_incident", 1, "NotifyQuiet", 0);
        }

        [Fact]
        public void Notifications_QuietHoursHoldBackAllButTheUrgentKinds()
        {
            // The quiet window runs from one hour ago to one hour ahead, so the current time falls
            // inside it.
            string from = DateTime.Now.AddHours(-1).ToString("HH:mm"), to = DateTime.Now.AddHours(1).ToString("HH:mm");
            WithSettings(() =>
            {
                // "wave" is switched on but falls inside quiet hours, so Show returns false and
                // nothing appears.
                Assert.False(Notifier.Show("wave", "Password attack in progress", "35 attackers banned", ToolTipIcon.Warning, null));
                Assert.True(Notifier.Show("underattack", "Under Attack mode ON", "admin ports closed", ToolTipIcon.Warning, null));
                Assert.Equal(new[] { "Under Attack mode ON" }, Shown());
            }, "Notify_wave", 1, "NotifyQuiet", 1, "NotifyQuietFrom", from, "NotifyQuietTo", to);
        }

        [Fact]
        public void Notifications_SameKindWithinItsThrottleIsHeld_TheTestShowsEverything()
        {
            WithSettings(() =>
            {
                Assert.True(Notifier.Show("check", "Security check: 1 high risk", "first", ToolTipIcon.Warning, null));
                // Show returns true because the toast is accepted, but a second "check" this soon
                // stays off the screen.
                Assert.True(Notifier.Show("check", "Security check: 2 high risks", "second", ToolTipIcon.Warning, null));   // accepted, held
                Assert.Equal(new[] { "Security check: 1 high risk" }, Shown());

                // Notifications > Send a test notification: kinds switched off and the throttle hold nothing back
                Notifier.SetQuiet(false);
                Assert.True(Notifier.Show("check", "Security check: 2 high risks", "Sample", ToolTipIcon.Warning, null));
                // "ban" is switched off in the settings for this test, yet it shows while quiet is
                // off.
                Assert.True(Notifier.Show("ban", "203.0.113.5 banned", "Sample", ToolTipIcon.Info, null));
                Notifier.SetQuiet(true);
                Assert.Equal(new[] { "Security check: 1 high risk", "Security check: 2 high risks", "203.0.113.5 banned" }, Shown());
            }, "Notify_check", 1, "Notify_ban", 0, "NotifyQuiet", 0);
        }
    }
}
