using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// BeginInvoke needs a window handle. The catch covers a handle destroyed between the check
        /// and the call.
        /// </summary>
        private void SetBanListStatus(string s) { try { if (IsHandleCreated) BeginInvoke((Action)(() => _stState.Text = "ban list: " + s)); } catch { } }
        // Blocklists, country rules, catalogue and signature updates landed in the background; show them
        // in the ban list the operator is looking at (and refresh the protection panel).
        private void RefreshBansLater() { try { if (IsHandleCreated) BeginInvoke((Action)(() => { RefreshBans(); UpdateStatus(); })); } catch { } }
        /// <summary>
        /// Callable from any thread; the text is posted to the UI thread.
        /// </summary>
        private void SetStatusLater(string s) => BeginInvoke(new Action(() => _stState.Text = s));
        private void OnGeometryChanged(object s, EventArgs e) => ApplyGeometry();
        /// <summary>
        /// Posted, so StartUp runs after the raising handler has returned.
        /// </summary>
        private void OnStartUp(object s, EventArgs e) => BeginInvoke(new Action(StartUp));
        private void OnWireAskAi(object s, EventArgs e) => WireAskAiMenus(this);
        private void OnFormClosingToTray(object s, FormClosingEventArgs e)
        {
            // X / Close button = tray.
            if (e.CloseReason == CloseReason.UserClosing && !_exiting && _tray != null)
            {
                // Cancelling keeps the form and its handles alive; the window is only hidden.
                e.Cancel = true;
                // Keep column layout changes even when staying in the tray.
                SaveColumns();
                SaveSettings();
                // Not on the taskbar now, so "hidden" and "closed" look identical - say once which this is.
                Hide();
                // Once per user: the flag is written before the hint is shown.
                if (RegInt("TrayHintShown", 0) == 0)
                {
                    RegSet("TrayHintShown", 1);
                    Notifier.Show("hint", "Quametix is still running", "Quametix keeps running here in the notification area. Double-click the icon to open it; right-click > Exit to close it." + (_clientMode ? " Protection continues in the background either way." : ""), ToolTipIcon.Info, null);
                }
                return;
            }
            // Programmatic close (Exit, Restart, Windows ending): shut down for real.
            Notifier.Detach();
            // The tray icon is hidden and disposed so no stale icon lingers in the notification
            // area after exit.
            if (_tray != null) { _tray.Visible = false; _tray.Dispose(); _tray = null; }
            _log.Stop();
            if (_mcp != null) _mcp.Stop();
            try { _bans.Flush(); } catch { }   // write out pending ban changes
            SaveColumns();
            SaveSettings();
        }
        private void OnApplyStartView(object s, EventArgs e) => ApplyStartView();
        // IPv6 transition tunnels (6to4/Teredo/ISATAP), the print spooler: things this box has no use for.
        private static void DisableTunnels()
        {
            // Each netsh call runs on its own; its result is not checked.
            RunExe("netsh", "interface 6to4 set state disabled");
            RunExe("netsh", "interface teredo set state disabled");
            RunExe("netsh", "interface isatap set state disabled");
        }

        // An outbound rule for LSASS.
        private static bool IsLsassOutbound(FwRule x) => OutboundGuard.IsLsass(x.Program) && string.Equals(x.Dir, "Out", StringComparison.OrdinalIgnoreCase);

        private static void DisableSpooler()
        {
            try
            {
                // Failures while stopping are swallowed (missing service, no rights, the 30 s wait
                // timing out). Setting the start type to disabled below still runs, so the service
                // does not start again at boot.
                using (var sc = new System.ServiceProcess.ServiceController("Spooler"))
                {
                    if (sc.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                }
            }
            catch { }
            RunExe("sc.exe", "config Spooler start= disabled");
        }
        // A listener not bound to loopback can be reached from outside.
        private static bool IsReachableListener(Conn c) => !IsLoopback(IpOnly(c.Local));
        // One readable label for a listener: "TCP/5900 (ALL interfaces - unconstrained)".
        private static string ListenerLabel(Conn c)
        {
            string ip = IpOnly(c.Local);
            return c.Proto + "/" + c.LocalPort + (ip == "0.0.0.0" || ip == "::" || ip == "*" ? " (ALL interfaces - unconstrained)" : " (" + ip + ")");
        }
        // Default-deny outbound on the Public profile, with the essentials and this program allowed first.
        private void BlockPublicOutbound()
        {
            // Allow rules go in before the profile switches to block, so the essentials and this
            // program never lose outbound access in between.
            _guard.AllowEssentials();
            _guard.Allow(System.Windows.Forms.Application.ExecutablePath);
            OutboundGuard.SetProfileBlockOutbound("public", true);
            UpdateGuardState();
        }
        // Switches automatic Under Attack mode on.
        private static void EnableAutoUnderAttack()
        {
            UnderAttack.AutoOn = true;
        }
        // A rule with a real display name (not an indirect "@..." or ms-resource string).
        private static bool HasPlainName(FwRule r) => !string.IsNullOrEmpty(r.Name) && !r.Name.StartsWith("@") && r.Name.IndexOf("ms-resource", StringComparison.OrdinalIgnoreCase) < 0;

        private static bool HasCopies(IGrouping<string, FwRule> g) => g.Count() > 1;
        private static string GroupName(IGrouping<string, FwRule> g) => g.First().Name;
        /// <summary>
        /// Copies beyond the first: three identical rules give 2.
        /// </summary>
        private static int ExtraCopies(IGrouping<string, FwRule> g) => g.Count() - 1;
        /// <summary>
        /// Variables such as %ProgramFiles% are expanded before the path is checked.
        /// </summary>
        private static bool InUserWritablePath(FwRule r) => UserWritable(Environment.ExpandEnvironmentVariables(r.Program));
        // Up to 12 rules as "name -> program" lines, plus how many more there are.
        private static string RuleList(List<FwRule> l) => string.Join("\n", l.Take(12).Select(r => "  " + r.Name + "  ->  " + r.Program).ToArray()) + (l.Count > 12 ? "\n  ... and " + (l.Count - 12) + " more" : "");
        private void DeleteRules(List<FwRule> l)
        {
            foreach (var r in l)
            {
                string err;
                // This program's own outbound allow rules go through the guard's Forget, not a
                // direct delete, and count as success.
                if (r.Name.StartsWith("Quametix Allow out ")) { _guard.Forget(Environment.ExpandEnvironmentVariables(r.Program)); err = null; }
                else err = FwApi.DeleteExact(r);
                // A failure is recorded and the loop goes on, so one bad rule never stops the
                // rest; the error list is locked while added to.
                if (err != null) { lock (_fixErrors) _fixErrors.Add(r.Name + ": " + err); }
            }
        }
        // Most severe first.
        private static int BySeverity(Finding a, Finding b) => b.Sev - a.Sev;
        private static long UaHits(UaRow r) { return r.N; }
        private static string UaIp(UaRow r) { return r.Ip; }

        private class DupRow { public string Name, Dirs; public int Copies, Extra; }
        private class OldVerRow { public string Name, Newest; public string[] OldPaths; public int Versions, RemoveCount; }

        private class PortSorter : IComparer
        {
            /// <summary>
            /// Column 1 compares as a number, so 80 sorts before 443; non-numeric text counts as 0.
            /// </summary>
            public int Compare(object a, object b)
            {
                int x, y;
                int.TryParse(((ListViewItem)a).SubItems[1].Text, out x);
                int.TryParse(((ListViewItem)b).SubItems[1].Text, out y);
                return x - y;
            }
        }
        private sealed class OwnerFill { public ListViewItem Item; public string Ip; public int Col, CountryCol; public DateTime Until; }

        private class Finding
        {
            public int Sev; public string Title, Detail, Rec; public Action Fix;
            public Finding(int s, string t, string d, string r) { Sev = s; Title = t; Detail = d; Rec = r; }
        }

        // Sees every left click in the application (WM_LBUTTONDOWN) and reports it to the form.
        private class ClickResumeFilter : IMessageFilter
        {
            private readonly MainForm _f;
            public ClickResumeFilter(MainForm f) { _f = f; }
            /// <summary>
            /// Returning false lets the click reach its control; the filter only observes.
            /// </summary>
            public bool PreFilterMessage(ref Message m) { if (m.Msg == 0x201) _f.GlobalLeftDown(m.HWnd); return false; }
        }
        private sealed class FwRow { public DateTime T; public string Text = "", What = "", Rule = "", Program = ""; public bool Serious, Trusted, RuleKind; }
        private sealed class UaRow { public string Ip = "", Owner = "", Country = ""; public int Port; public int N; public DateTime Last; }
        private sealed class ProgRow { public string Path = "", Decision = "", Where = "", Publisher = ""; public readonly List<string[]> Entries = new List<string[]>(); public bool ByName; }
        // Everything the traffic overview draws.
        private sealed class OvData
        {
            public bool Pro, LicOk, Attack, Tamper, GuardOn, HasWeb, History, FromCounter, SvcInstalled, SvcRunning,
                IncDue, IncOverdue;
            public long Attacks, MonthAttacks;
            public long[] Week;
            public int ActiveBans, BannedToday, Pending, Allowed, Logins, LoginIps, LoginBanned, LoginLan,
                Web, WebBanned, FwChanges, FwAlerts, FwTrusted, IncOpen, IncAuto, IncReview;
            public DateTime? HistStart;
            public bool MonthHas;
            public string LicText = "", Until = "", Countries = "", FwAlert = "", IncNext = "", Month = "", MonthUnit = "", Ports = "";
        }
    }
}
