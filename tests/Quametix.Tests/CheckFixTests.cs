/*
 * Regression tests for two routines: OutboundGuard's expiry pass over the outbound decisions file,
 * and MainForm's private incident refresh. The refresh is reached by reflection on a form that was
 * built without running its constructor. Both tests use the data folder that the static
 * constructor sets up once. The collection attribute runs them one after another with the other
 * incident tests.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using WinFwView;
using Xunit;

namespace WinFwView.Tests
{
    // Faults found by running the window: the expiry of outbound decisions in the data folder, and the
    // incident list's 10-second refresh.
    [Collection("Incidents")]
    public class CheckFixTests
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        static CheckFixTests()
        {
            TestData.Use();
        }

        /// <summary>
        /// Sets a MainForm field by name, including private ones. If the name is misspelt, GetField
        /// returns null and SetValue throws, so the test fails.
        /// </summary>
        static void Set(object o, string field, object value) { typeof(MainForm).GetField(field, Any).SetValue(o, value); }

        [Fact]
        public void ExpiredOutboundDecision_IsDroppedFromTheDataFolder()
        {
            NetshStub.Use();
            string file = Path.Combine(EngineSettings.AppDir, "outbound_decisions.txt");
            // Each expiry is the letter u followed by UTC ticks. One lies an hour in the past and
            // one an hour ahead, so only the first program's decision is expired.
            string past = "u:" + DateTime.UtcNow.AddHours(-1).Ticks, future = "u:" + DateTime.UtcNow.AddHours(1).Ticks;
            // Each program has an allow line and a matching until line. The expiry should remove
            // both lines of the expired program and keep the other two in their order.
            File.WriteAllLines(file, new[] { @"allow|C:\Tools\old.exe", @"until|C:\Tools\old.exe|" + past, @"allow|C:\Tools\new.exe", @"until|C:\Tools\new.exe|" + future });

            var gone = OutboundGuard.ExpireFromFile();

            Assert.Equal(new[] { @"C:\Tools\old.exe" }, gone.ToArray());
            Assert.Equal(new[] { @"allow|C:\Tools\new.exe", @"until|C:\Tools\new.exe|" + future }, File.ReadAllLines(file));
            File.Delete(file);
        }

        [Fact]
        public void IncidentList_RefreshKeepsTheSelectedIncident()
        {
            IncidentForward.ApplyConfig("", "", "", "none", "", "");
            var a = Incidents.Create("manual", "Other", "Printer on fire", "test", "alice", null);
            var b = Incidents.Create("manual", "Other", "Mail server unreachable", "test", "alice", null);
            // GetUninitializedObject skips the form's constructor, so no controls or timers exist.
            // The fields that RefreshIncidents reads are filled in by hand below.
            var form = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
            var view = new ListView { View = View.Details, MultiSelect = true };
            for (int i = 0; i < 7; i++) view.Columns.Add("c" + i);
            view.CreateControl(); Assert.NotEqual(IntPtr.Zero, view.Handle);      // Mono's ListView keeps a selection only with a handle
            Set(form, "_incView", view); Set(form, "_incHead", new Label()); Set(form, "_incPanel", new Panel());
            Set(form, "_incFilter", new TextBox()); Set(form, "_incKnown", new System.Collections.Generic.HashSet<string>());
            Set(form, "_viewCount", new System.Collections.Generic.Dictionary<string, string>());
            MethodInfo refresh = typeof(MainForm).GetMethod("RefreshIncidents", Any);
            refresh.Invoke(form, null);
            // The Tag holds the incident id. Selecting the second incident lets the next refresh
            // show whether the selection survives a rebuild of the list.
            view.Items.Cast<ListViewItem>().Single(i => (string)i.Tag == b.Id).Selected = true;

            refresh.Invoke(form, null);                            // the page's timer does this every 10 seconds

            Assert.Equal(new[] { b.Id }, view.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag).ToArray());
            Assert.Contains(view.Items.Cast<ListViewItem>(), i => (string)i.Tag == a.Id);
        }
    }
}
