using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using WinFwView;
using Xunit;

namespace WinFwView.Tests
{
    // The main window's jobs that need no display: MainForm's own code, on a window object that was never shown
    // (its constructor builds the whole UI, so the tests make the object without it and set the fields they need).
    public class MainWindowTests
    {
        static MainForm Bare(params object[] fieldValues)
        {
            var f = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
            for (int i = 0; i < fieldValues.Length; i += 2)
                typeof(MainForm).GetField((string)fieldValues[i], BindingFlags.Instance | BindingFlags.NonPublic).SetValue(f, fieldValues[i + 1]);
            return f;
        }

        static bool Matches(MainForm f, FwEvent fe)
        {
            return (bool)typeof(MainForm).GetMethod("MatchesLogFilter", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, new object[] { fe });
        }

        static FwEvent Ev(string src, string dst, string process, string action = "Blocked")
        {
            return new FwEvent { SrcIp = src, DstIp = dst, Process = process, Action = action, Direction = "Inbound", Time = DateTime.Now };
        }

        [Fact]
        public void LogFilter_KeepsOnlyTheChosenAddressAndProgram()
        {
            var f = Bare("_logIpFilter", "203.0.113.7", "_logProcFilter", "sshd.exe");
            Assert.True(Matches(f, Ev("203.0.113.7", "10.0.0.5", "sshd.exe")));
            Assert.True(Matches(f, Ev("10.0.0.5", "203.0.113.7", "SSHD.EXE")));   // either end, any case
            Assert.False(Matches(f, Ev("203.0.113.8", "10.0.0.5", "sshd.exe")));
            Assert.False(Matches(f, Ev("203.0.113.7", "10.0.0.5", "svchost.exe")));
            Assert.True(Matches(Bare(), Ev("198.51.100.1", "10.0.0.5", "-")));                               // no filter: everything
        }

        static object Call(MainForm f, string method, params object[] args)
        {
            MethodInfo m = typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic, null,
                Array.ConvertAll(args, x => x.GetType()), null);
            return m.Invoke(f, args);
        }

        [Fact]
        public void DefaultBanLength_IsRestoredAtStart()
        {
            // Log tree > right click > Default ban duration stores the letter; the next start reads it back
            object before = Call(null, "RegInt", "DefaultBanExpiry", -1);
            try
            {
                Call(null, "RegSet", "DefaultBanExpiry", (int)'d');
                var f = Bare();
                Call(f, "LoadSettings");
                Assert.Equal('d', (char)typeof(MainForm).GetField("_defaultBanExpiry", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f));
            }
            finally { Call(null, "RegSet", "DefaultBanExpiry", (int)before == -1 ? (int)'w' : (int)before); }
        }

        [Fact]
        public void SavedColumnWidths_AreReadPerList_FirstLineWins()
        {
            var d = MainForm.ParseSavedColumns("log=Event:600|Time:140\r\nbans=IP address:120\r\nbroken line\r\n=nolist\r\nlog=Event:90\r\n");
            Assert.Equal(new[] { "bans", "log" }, new SortedSet<string>(d.Keys));
            Assert.Equal("Event:600|Time:140", d["log"]);
            Assert.Empty(MainForm.ParseSavedColumns(null));
        }
    }
}
