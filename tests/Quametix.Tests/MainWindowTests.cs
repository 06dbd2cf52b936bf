using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using WinFwView;
using Xunit;

namespace WinFwView.Tests
{
    // The main window's jobs that need no display: MainForm's own code, on a window object that was never shown
    // (its constructor builds the whole UI, so the tests make the object without it and set the fields they need).
    public class MainWindowTests
    {
        /// <summary>
        /// Arguments alternate field name and value, so an odd count throws on the missing value. A
        /// misspelt name makes GetField return null and throws. Fields not named keep their default
        /// value.
        /// </summary>
        static MainForm Bare(params object[] fieldValues)
        {
            // No constructor or field initializer runs, so every field starts as null, false or
            // zero.
            var f = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
            for (int i = 0; i < fieldValues.Length; i += 2)
                typeof(MainForm).GetField((string)fieldValues[i], BindingFlags.Instance | BindingFlags.NonPublic).SetValue(f, fieldValues[i + 1]);
            return f;
        }

        static bool Matches(MainForm f, FwEvent fe)
        {
            // The method is private, so reflection is used. A throw inside it arrives wrapped in
            // TargetInvocationException.
            return (bool)typeof(MainForm).GetMethod("MatchesLogFilter", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, new object[] { fe });
        }

        static FwEvent Ev(string src, string dst, string process, string action = "Blocked")
        {
            return new FwEvent { SrcIp = src, DstIp = dst, Process = process, Action = action, Direction = "Inbound", Time = DateTime.Now };
        }

        [Fact]
        public void LogFilter_KeepsOnlyTheChosenAddressAndProgram()
        {
            // With both filters set, an event must match the address and the program.
            var f = Bare("_logIpFilter", "203.0.113.7", "_logProcFilter", "sshd.exe");
            Assert.True(Matches(f, Ev("203.0.113.7", "10.0.0.5", "sshd.exe")));
            Assert.True(Matches(f, Ev("10.0.0.5", "203.0.113.7", "SSHD.EXE")));   // either end, any case
            Assert.False(Matches(f, Ev("203.0.113.8", "10.0.0.5", "sshd.exe")));
            Assert.False(Matches(f, Ev("203.0.113.7", "10.0.0.5", "svchost.exe")));
            Assert.True(Matches(Bare(), Ev("198.51.100.1", "10.0.0.5", "-")));                               // no filter: everything
        }

        [Fact]
        public void AiContextOfAnAddress_ListsItsLogLinesAtEitherEnd()
        {
            // Ask AI from the outbound prompt passes the destination: the lines from this computer to it belong to it
            var owners = (Dictionary<string, string>)typeof(Whois).GetField("_owner", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            lock (owners) owners["198.51.100.20"] = "?";                                                      // no look-up on the network
            // The second line goes to .21, so the expected "1 of 1" also proves that lines of
            // other addresses are not counted.
            var f = Bare("_logHistory", new List<FwEvent> { Ev("10.0.0.5", "198.51.100.20", "app.exe", "Allowed"), Ev("10.0.0.5", "198.51.100.21", "app.exe") },
                "_loginsSeen", new List<LoginFailure>(), "_bans", new BanStore(false));
            string text = (string)Call(f, "IpContext", "198.51.100.20");
            Assert.Contains("Its last 1 log lines (of 1 this session)", text);
            Assert.Contains("dst=198.51.100.20", text);
        }

        /// <summary>
        /// The overload is chosen from the runtime types of the arguments, so a null argument
        /// throws at GetType. No arguments selects the parameterless method.
        /// </summary>
        static object Call(MainForm f, string method, params object[] args)
        {
            MethodInfo m = typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic, null,
                Array.ConvertAll(args, x => x.GetType()), null);
            return m.Invoke(f, args);
        }

        [Fact]
        public void LogTreeMenuChoices_AreRestoredAtStart()
        {
            // Log tree > right click: Hide loopback, Hide LAN-to-LAN and Default ban duration are stored; the next start reads them back
            string[] names = { "HideLoopback", "HideLan", "DefaultBanExpiry" };
            // Each existing value is kept with its kind, so the finally block can put it back
            // exactly. DeleteValue with false does not throw when the value is absent.
            var before = new Dictionary<string, KeyValuePair<object, RegistryValueKind>>();
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(MainForm.RegKey))
                foreach (string n in names)
                {
                    object v = k.GetValue(n);
                    if (v != null) before[n] = new KeyValuePair<object, RegistryValueKind>(v, k.GetValueKind(n));
                    k.DeleteValue(n, false);
                }
            try
            {
                // _hideLoopback starts true and the menu unchecks it, so only a stored false can
                // make the later check pass.
                var f = Bare("_hideLoopback", true, "_logHistory", new List<FwEvent>(), "_queue", new List<FwEvent>(), "_logView", new DoubleBufferedListView());
                var menu = (ContextMenuStrip)Call(f, "ServerMenu");
                ((ToolStripMenuItem)menu.Items[0]).Checked = false;                                   // Hide loopback
                ((ToolStripMenuItem)menu.Items[1]).Checked = true;                                    // Hide LAN-to-LAN traffic
                ((ToolStripMenuItem)menu.Items[2]).DropDownItems[0].PerformClick();                   // Default ban duration > One Day
                // A second window object, so the values can only come from the registry and not
                // from f.
                var g = Bare("_hideLoopback", true);
                Call(g, "LoadSettings");
                Func<string, object> field = n => typeof(MainForm).GetField(n, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(g);
                // One Day is stored and read back as the char 'd'.
                Assert.Equal(new object[] { false, true, 'd' }, new[] { field("_hideLoopback"), field("_hideLan"), field("_defaultBanExpiry") });
            }
            finally
            {
                // Values that existed before are written back with their saved kind; the rest are
                // removed.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(MainForm.RegKey))
                    foreach (string n in names)
                        if (before.ContainsKey(n)) k.SetValue(n, before[n].Key, before[n].Value); else k.DeleteValue(n, false);
            }
        }
    }
}
