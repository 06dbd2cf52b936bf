/*
 * Adds the main window's actions for ports, rules and cleanup. These actions stop whatever owns a
 * listening port, create a rule from a port, import a policy, and edit, enable, disable or delete
 * the selected rule. Most of them return at once when NeedAdmin() is true, confirm with a message
 * box, then run an external tool (sc, taskkill, netsh, powershell) or an FwApi/FirewallRules call,
 * reload the rules and report in the _stState label. The two cleanup scans run on background
 * threads and hand their rows back through BeginInvoke to a checklist dialog. The ticked rows are
 * then deleted on another background thread, which refreshes _rules before RefreshAll runs on the
 * UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace WinFwView {
    public partial class MainForm {
        /// <summary>
        /// The branch is chosen by whether any Windows service sits in the process's ancestor
        /// chain: if so, those services are stopped with sc, otherwise the process tree is
        /// force-killed. Every path ends with RefreshPorts unless the user cancels or a guard
        /// returns first.
        /// </summary>
        void StopOwningProcess(int pid, string name) {
            if (NeedAdmin()) return;
            // Lowercased so the critical-name check below ignores case; a null name becomes "" and
            // matches nothing.
            string low = (name ?? "").ToLowerInvariant();
            // PIDs 0 and 4 are the Idle and System processes on Windows, which cannot be ended
            // from user mode.
            if (pid <= 4) {
                MessageBox.Show("This is a System process (PID " + pid + ") and cannot be stopped.", "Stop process");
                return;
            }
            // NEVER touch the Windows core - stopping these BLUE-screens / reboots the machine.
            string[] critical = { "wininit.exe", "csrss.exe", "services.exe", "lsass.exe", "smss.exe", "winlogon.exe" };
            if (critical.Contains(low)) {
                MessageBox.Show(name + " is a critical Windows process and must not be stopped - " +
                    "the machine would crash/reboot.", "Stop process", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // chain lists the process and its ancestors as "name (PID n)"; svcs holds every
            // distinct service hosted by any of them. Both are empty if the PowerShell query
            // failed, which sends control to the kill branch.
            List<string> chain; var svcs = ServicesInTree(pid, out chain);
            if (svcs.Count > 0) {
                if (MessageBox.Show("Port owned by " + name + " (PID " + pid + ").\n\nThe owning service(s) " +
                    "in its process tree:\n\n  " + string.Join("\n  ", svcs.ToArray()) + "\n\nProcess tree:\n  " +
                    string.Join("\n  -> ", chain.ToArray()) + "\n\nStop the service(s)? This releases the port " +
                    "AND stops it respawning. You can restart the service later.", "Stop service",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                // RunExe waits only for sc itself to exit, and sc stop returns once the stop
                // request is sent, so the pause below gives the services time to finish stopping
                // before they are checked.
                foreach (var svc in svcs) RunExe("sc", "stop \"" + svc + "\"");
                Thread.Sleep(1500);
                // Only services still in the Running state count as stuck; one that is still
                // stopping, or whose status cannot be read, is treated as stopped.
                var stuck = svcs.Where(delegate(string svc) { return IsServiceRunning(svc); }).ToList();
                if (stuck.Count > 0) {
                    _stState.Text = "could not stop: " + string.Join(", ", stuck.ToArray());
                    MessageBox.Show("Could NOT stop: " + string.Join(", ", stuck.ToArray()) + "\n\nThe stop was refused - " +
                        "almost always because the app has SELF-PROTECTION / anti-tampering (e.g. Acronis Active " +
                        "Protection) that blocks stopping its services and killing its processes, even as Administrator.\n\n" +
                        "To actually stop it you must first disable that product's self-protection in ITS OWN console.\n\n" +
                        "Simpler alternative: use 'Block this program' - the Windows Firewall (WFP) blocks its traffic and the " +
                        "app cannot override that. The port stays bound but no traffic flows.",
                        "Stop blocked by self-protection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                } else _stState.Text = "stopped service(s): " + string.Join(", ", svcs.ToArray());
            } else {
                // The tree is shown only when there is at least one ancestor, because a chain of
                // one entry is just the process itself.
                if (MessageBox.Show("Force-kill process " + name + " (PID " + pid + ") and its children?\n\n" +
                    (chain.Count > 1 ? "Process tree:\n  " + string.Join("\n  -> ", chain.ToArray()) + "\n\n" : "") +
                    "No Windows service was found in its tree, so killing should free the port. (If a parent " +
                    "program relaunches it, use 'Block this program' instead.)", "Kill process",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                // /F forces termination and /T also ends the child processes of that PID.
                RunExe("taskkill", "/F /T /PID " + pid);
                Thread.Sleep(800);
                // Checked after a short wait, since taskkill can return before the process has
                // fully exited.
                if (IsPidAlive(pid)) {
                    _stState.Text = "could not kill PID " + pid;
                    MessageBox.Show("PID " + pid + " (" + name + ") is still running - the kill was refused.\n\n" +
                        "This usually means the program has SELF-PROTECTION / anti-tampering (e.g. Acronis Active " +
                        "Protection) that blocks being killed, even as Administrator.\n\n" +
                        "Use 'Block this program' instead - the Windows Firewall blocks its traffic and the app cannot override that.",
                        "Kill blocked by self-protection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                } else _stState.Text = "killed PID " + pid;
            }
            RefreshPorts();
        }

        /// <summary>
        /// Any exception, such as an unknown service name, gives false, so a service that cannot be
        /// queried counts as not running.
        /// </summary>
        static bool IsServiceRunning(string svc) {
            try { using (var sc = new System.ServiceProcess.ServiceController(svc)) return sc.Status == System.ServiceProcess.ServiceControllerStatus.Running; }
            catch { return false; }
        }

        /// <summary>
        /// Returns true while no rules are loaded, so callers do not refuse a name before the list
        /// exists. The case-insensitive name set is rebuilt only when _allRules points to a
        /// different list than the one it was built from. src is read once, so a list swapped in
        /// during the call does not mix two sources. Rules with a null name are left out, and a
        /// null n is never known.
        /// </summary>
        bool IsKnownRuleName(string n) {
            var src = _allRules;
            if (src == null || src.Count == 0) return true;   // not loaded yet -> don't block creation
            lock (_ruleNameLock) {
                if (!ReferenceEquals(src, _ruleNameSrc)) {
                    _ruleNameSet = new HashSet<string>(src.Where(delegate(FwRule r) { return r.Name != null; }).Select(delegate(FwRule r) { return r.Name; }), StringComparer.OrdinalIgnoreCase);
                    _ruleNameSrc = src;
                }
                return n != null && _ruleNameSet.Contains(n);
            }
        }
        /// <summary>
        /// GetProcessById throws when no process has that id, and that case is reported as not
        /// alive.
        /// </summary>
        static bool IsPidAlive(int pid) {
            try { using (var p = Process.GetProcessById(pid)) return !p.HasExited; }
            catch { return false; }
        }

        /// <summary>
        /// Runs a PowerShell script that walks from pid up through its parents. It takes at most 8
        /// steps and stops at PID 4 or below, or when a process is not found. For each step it
        /// prints "pid|name|services", with services comma-joined. For example, lines
        /// "1234|a.exe|SvcA,SvcB" and "800|b.exe|" give chain ["a.exe (PID 1234)", "b.exe (PID
        /// 800)"] and svcs ["SvcA", "SvcB"]. Any failure keeps what was parsed so far.
        /// </summary>
        static List<string> ServicesInTree(int pid, out List<string> chain) {
            chain = new List<string>();
            var svcs = new List<string>();
            try {
                // The 8-step cap bounds the walk even if parent ids loop. Win32_Service filtered
                // by ProcessId lists every service hosted in that one process.
                string ps = "$cur=" + pid + ";for($i=0;$i -lt 8 -and $cur -gt 4;$i++){" +
                    "$p=Get-CimInstance Win32_Process -Filter ('ProcessId='+$cur) -EA SilentlyContinue;if(-not $p){break};" +
                    "$svc=(Get-CimInstance Win32_Service -Filter ('ProcessId='+$cur) -EA SilentlyContinue|ForEach-Object Name) -join ',';" +
                    "Write-Output ($cur.ToString()+'|'+$p.Name+'|'+$svc);$cur=[int]$p.ParentProcessId}";
                string o;
                // The script uses only single quotes, so it can sit inside the double-quoted
                // -Command argument unescaped. Output is read to the end before WaitForExit so a
                // full pipe cannot block the child.
                using (var p = Process.Start(new ProcessStartInfo("powershell", "-NoProfile -ExecutionPolicy Bypass -Command \"" + ps + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })) {
                    o = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                }
                // Lines are split on '\n' and then trimmed, which also drops a trailing '\r';
                // blank lines have fewer than two parts and are skipped.
                foreach (string line in o.Split(new char[] { '\n' })) {
                    var parts = line.Trim().Split('|');
                    if (parts.Length < 2) continue;
                    chain.Add(parts[1] + " (PID " + parts[0] + ")");
                    if (parts.Length >= 3 && parts[2].Trim().Length > 0) {
                        // A service already seen in a lower process is not added twice; the
                        // comparison is case-sensitive.
                        foreach (string sv in parts[2].Split(',')) { string s = sv.Trim(); if (s.Length > 0 && !svcs.Contains(s)) svcs.Add(s); }
                    }
                }
            } catch { }
            return svcs;
        }

        /// <summary>
        /// Runs the tool without a window and drains both output streams before waiting. Exit codes
        /// and start failures are ignored, so callers confirm the outcome separately, as with
        /// IsServiceRunning and IsPidAlive.
        /// </summary>
        static void RunExe(string exe, string args) {
            try {
                var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(psi)) { p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd(); p.WaitForExit(); }
            } catch { }
        }

        /// <summary>
        /// The port view's columns are read as 0 protocol, 1 port, 2 process name and 3 executable
        /// path; the last two may be missing. The dialog starts as an inbound rule for that
        /// protocol and local port, and its ban callback adds to _bans and redraws the ban list.
        /// </summary>
        void MakeRuleFromPort(bool block) {
            if (NeedAdmin()) return;
            if (_portsView.SelectedItems.Count == 0) return;
            var it = _portsView.SelectedItems[0];
            string proto = it.SubItems[0].Text, port = it.SubItems[1].Text;
            string proc = it.SubItems.Count > 2 ? it.SubItems[2].Text : "", path = it.SubItems.Count > 3 ? it.SubItems[3].Text : "";
            string act = block ? "Blocked" : "Allowed";
            using (var dlg = new RuleDialog(act, "Inbound", proto, "", "", port, "", delegate(string ip, char exp, string reason) { _bans.Add(ip, exp, reason); RefreshBans(); })) {
                // Only a drive-rooted path (containing ":\") is passed as the rule's program; any
                // other text in that column is not.
                if (!string.IsNullOrEmpty(path) && path.IndexOf(":\\", StringComparison.Ordinal) >= 0) dlg.SetProgram(path);
                dlg.SetDescription((block ? "Block " : "Allow ") + proc + " (" + proto + " " + port + ")");
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var err = dlg.Apply();
                _stState.Text = err == null ? "rule created" : "rule failed: " + err;
                // On success the rule cache is refreshed on a background thread while the visible
                // list is reloaded synchronously on the UI thread.
                if (err == null) { new Thread(delegate() { _rules.Refresh(); }) { IsBackground = true }.Start(); ReloadRulesSync(); }
            }
        }

        void ImportRules() {
            if (NeedAdmin()) return;
            // The dialog is disposed in the finally block, so the early returns on cancel also
            // release it.
            var d = new OpenFileDialog { Filter = "WFW policy (*.wfw)|*.wfw" };
            try {
            if (d.ShowDialog(this) != DialogResult.OK) return;
            if (MessageBox.Show("Import replaces ALL current firewall rules with the file. Continue?", "Import rules",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Noted before netsh starts, the same order RunNetsh uses; "*" stands for the whole
            // policy rather than one rule.
            OwnChanges.Note("*");
            // netsh advfirewall import replaces the entire firewall policy, which is why the
            // warning above asks first. Only an exception from starting or waiting on netsh is
            // reported as a failure.
            try { using (var p = Process.Start(new ProcessStartInfo("netsh", "advfirewall import \"" + d.FileName + "\"") { UseShellExecute = false, CreateNoWindow = true })) p.WaitForExit(); ReloadRulesSync(); _stState.Text = "imported"; }
            catch (Exception ex) { _stState.Text = "import failed: " + ex.Message; }
            } finally { d.Dispose(); }
        }

        /// <summary>
        /// Maps the selected row to a loaded rule by the number in column 1. Returns null when
        /// nothing is selected, the cell is not an integer, or no rule in _loadedRules has that
        /// Num.
        /// </summary>
        FwRule SelectedRule() {
            if (_rulesView.SelectedItems.Count == 0) return null;
            int num;
            if (!int.TryParse(_rulesView.SelectedItems[0].SubItems[1].Text, out num)) return null;   // "#"
            return _loadedRules.FirstOrDefault(delegate(FwRule r) { return r.Num == num; });
        }

        void EditSelectedRule() {
            if (NeedAdmin()) return;
            var r = SelectedRule(); if (r == null) return;
            using (var dlg = new RuleDialog(r, delegate(string ip, char exp, string reason) { _bans.Add(ip, exp, reason); })) {
                // The rules are reloaded even when Apply returns an error, so the list shows what
                // the firewall actually holds.
                if (dlg.ShowDialog(this) == DialogResult.OK) { var e = dlg.Apply(); ReloadRulesSync(); _stState.Text = e == null ? "rule updated" : "update failed: " + e; }
            }
        }

        /// <summary>
        /// Disabling is never blocked. Enabling is refused only for an outbound Allow rule whose
        /// program is lsass, whose remote addresses are not LAN-only, and whose remote scope
        /// FwApi.HiddenRemoteScope does not report as hidden.
        /// </summary>
        void SetRuleEnabled(bool on) {
            if (NeedAdmin()) return;
            var r = SelectedRule(); if (r == null) return;
            // Safety guard: an outbound allow rule for lsass is not re-activated unless its remote
            // scope stays on the LAN (lsass holds the sign-in credentials).
            if (on && r.Action == "Allow" && r.Dir == "Out" && OutboundGuard.IsLsass(r.Program) && !OutboundGuard.LanScopeOnly(r.RemoteIp) && !FwApi.HiddenRemoteScope(r)) {
                _stState.Text = "rule \"" + r.Name + "\" not enabled: lsass holds the sign-in credentials - Quametix never lets it reach the internet.";
                MessageBox.Show(this, "lsass holds the sign-in credentials - Quametix never lets it reach the internet.\n\nEdit the rule first: remote address Local Subnet (LAN), your domain controllers, or LAN / VPN addresses.", "Enable rule", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Toggle EXACTLY this rule: other rules can share its NAME (e.g. Teams' TCP and UDP
            // rules) - enabling by Name alone would switch on more than the selected one.
            var err = FwApi.SetEnabledExact(r, on);
            // Reloaded on success and failure alike, so the row's state matches the firewall.
            ReloadRulesSync();
            _stState.Text = err == null ? "rule \"" + r.Name + "\" (" + r.Protocol + ", " + r.Dir + ") " + (on ? "enabled" : "disabled") : "could not change the rule: " + err;
        }

        /// <summary>
        /// The rule is deleted by its exact settings through FwApi.DeleteExact. CountByName only
        /// feeds the warning text: with three rules named alike, it reads "2 other rule(s) with the
        /// same name are kept". The local port is shown unless it is empty or "Any".
        /// </summary>
        void DeleteSelectedRule() {
            if (NeedAdmin()) return;
            var r = SelectedRule(); if (r == null) return;
            int sameName = FwApi.CountByName(r.Name);
            if (MessageBox.Show("Delete the rule \"" + r.Name + "\" (" + r.Dir + ", " + r.Protocol +
                    (r.LocalPort.Length > 0 && r.LocalPort != "Any" ? " " + r.LocalPort : "") + ")?" +
                    (sameName > 1 ? "\n\n" + (sameName - 1) + " other rule(s) with the same name are kept." : ""),
                    "Delete rule", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            var err = FwApi.DeleteExact(r);
            ReloadRulesSync();
            _stState.Text = err == null ? "rule deleted" : "could not delete the rule: " + err;
        }

        /// <summary>
        /// The arguments are noted with OwnChanges before netsh runs. Exit code 0 shows "done"; any
        /// other code shows netsh's standard output followed by its error output, trimmed.
        /// </summary>
        void RunNetsh(string args) {
            OwnChanges.NoteNetsh(args);
            try {
                using (var p = Process.Start(new ProcessStartInfo("netsh", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })) {
                    string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                    p.WaitForExit(); _stState.Text = p.ExitCode == 0 ? "done" : o.Trim();
                }
            } catch (Exception ex) { _stState.Text = ex.Message; }
        }

        /// <summary>
        /// Works from a fresh FirewallRules.List() on a worker thread. Rules are grouped by
        /// FwApi.DupKey, and only groups with more than one member count. Those groups are then
        /// regrouped by the name of their first rule. Names that are empty, start with "@", or
        /// contain "ms-resource" are dropped.
        /// </summary>
        void CleanupDuplicates() {
            if (NeedAdmin()) return;
            Busy(true);
            _stState.Text = "scanning for duplicates...";
            new Thread(delegate() {
                var rules = FirewallRules.List();
                // Duplicates compare EVERY setting, not the name: two rules may only share a name
                // (e.g. the cloned "Slack" TCP+UDP rules), and those are legitimately different.
                var groups = rules.GroupBy(delegate(FwRule r) { return FwApi.DupKey(r); }).Where(delegate(IGrouping<string, FwRule> g) { return g.Count() > 1; }).ToList();
                // Copies sums the group sizes and Extra sums each size minus one. For example, a
                // name with one group of 3 inbound copies and one group of 2 outbound copies gives
                // Copies 5, Extra 3, and Dirs made of both direction values joined by "/". Rows
                // are sorted by Extra, largest first.
                var byName = groups.GroupBy(delegate(IGrouping<string, FwRule> g) { return g.First().Name; }).Where(delegate(IGrouping<string, IGrouping<string, FwRule>> n) { return !string.IsNullOrEmpty(n.Key) && !n.Key.StartsWith("@") && n.Key.IndexOf("ms-resource", StringComparison.OrdinalIgnoreCase) < 0; })
                    .Select(delegate(IGrouping<string, IGrouping<string, FwRule>> n) { return new DupRow { Name = n.Key, Copies = n.Sum(delegate(IGrouping<string, FwRule> g) { return g.Count(); }),
                        Extra = n.Sum(delegate(IGrouping<string, FwRule> g) { return g.Count() - 1; }), Dirs = string.Join("/", n.Select(delegate(IGrouping<string, FwRule> g) { return g.First().Dir; }).Distinct().ToArray()) }; })
                    .OrderByDescending(delegate(DupRow x) { return x.Extra; }).ToList();
                // Busy and the dialog touch controls, so they run back on the UI thread through
                // BeginInvoke.
                BeginInvoke((Action)delegate {
                    Busy(false);
                    ShowDuplicatesDialog(byName);
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Only rules that have a name and a program are considered; names starting with "@" or the
        /// other excluded prefix are skipped. Within each name, the distinct program paths are
        /// grouped by VersionStrip, so paths that differ only in their version part fall together.
        /// </summary>
        void CleanupOldVersions() {
            if (NeedAdmin()) return;
            Busy(true);
            _stState.Text = "scanning app versions...";
            new Thread(delegate() {
                var rules = FirewallRules.List();
                var rows = new List<OldVerRow>();
                foreach (var byName in rules.Where(delegate(FwRule r) { return !string.IsNullOrEmpty(r.Name) && !r.Name.StartsWith("@") && !r.Name.StartsWith("Quametix") && !Empty(r.Program); }).GroupBy(delegate(FwRule r) { return r.Name; })) {
                    foreach (var grp in byName.Select(delegate(FwRule r) { return r.Program; }).Distinct().GroupBy(delegate(string p) { return VersionStrip(p); })) {
                        // Paths where no version can be extracted are left out, and a group needs
                        // at least two versioned paths before anything can be removed.
                        var versions = grp.Where(delegate(string p) { return ExtractVersion(p) != null; }).ToList();
                        if (versions.Count < 2) continue;
                        // Ordered as Version objects, so 1.10 ranks above 1.9, unlike a string
                        // comparison.
                        string newest = versions.OrderByDescending(delegate(string p) { return ExtractVersion(p); }).First();
                        var old = versions.Where(delegate(string p) { return p != newest; }).ToArray();
                        // Counts the rules under this name whose program is in the group, matched
                        // without regard to case, and is not the newest path. This count is the
                        // number shown in the Remove column.
                        int cnt = byName.Count(delegate(FwRule r) { return grp.Contains(r.Program, StringComparer.OrdinalIgnoreCase) && r.Program != newest; });
                        if (cnt > 0) rows.Add(new OldVerRow { Name = byName.Key, Newest = newest, OldPaths = old, Versions = versions.Count, RemoveCount = cnt });
                    }
                }
                rows = rows.OrderByDescending(delegate(OldVerRow x) { return x.RemoveCount; }).ToList();
                BeginInvoke((Action)delegate {
                    Busy(false);
                    ShowOldVersionsDialog(rows);
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Replaces whatever VerRe matches with "#" and lowercases the result, so case differences
        /// do not split one app into separate groups; null gives "".
        /// </summary>
        static string VersionStrip(string p) { return p == null ? "" : VerRe.Replace(p, "#").ToLowerInvariant(); }
        static Version ExtractVersion(string p) {
            if (string.IsNullOrEmpty(p)) return null;
            var m = VerRe.Match(p);
            if (!m.Success) return null;
            // Version.TryParse needs at least two components, so a single-part match such as "7"
            // is parsed as "7.0".
            string v = m.Value.Split(new char[] { '.' }).Length < 2 ? m.Value + ".0" : m.Value;
            Version r; return Version.TryParse(v, out r) ? r : null;
        }

        /// <summary>
        /// Each row starts ticked and carries its OldVerRow in Tag. Clean closes the form and hands
        /// the ticked rows to CleanOldVersions; with none ticked, nothing happens and the form
        /// stays open.
        /// </summary>
        void ShowOldVersionsDialog(List<OldVerRow> rows) {
            if (rows.Count == 0) { MessageBox.Show("No old app-version rules found.", "Clean up old versions"); return; }
            using (var f = new Form { Text = "Clean up old app-version rules", Width = 640, Height = 440, MinimumSize = new System.Drawing.Size(480, 320), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.Sizable, MaximizeBox = true }) {
                var info = new Label { Dock = DockStyle.Top, Height = 44, Padding = new Padding(10, 8, 0, 0), Text = "These apps have rules for several version folders. Ticked ones keep only the\nNEWEST version and remove the older-version rules. Nothing else is touched." };
                var lv = new ListView { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true, GridLines = true };
                EnableCopy(lv);
                lv.Columns.Add("App / rule name", 180); lv.Columns.Add("Versions", 70); lv.Columns.Add("Remove", 70); lv.Columns.Add("Keeping (newest)", 300);
                foreach (var r in rows) { var it = new ListViewItem(new string[] { r.Name, r.Versions.ToString(), r.RemoveCount.ToString(), r.Newest }); it.Checked = true; it.Tag = r; lv.Items.Add(it); }
                var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42, Padding = new Padding(10, 6, 0, 0) };
                var clean = new Button { Text = "Clean selected", Width = 120 };
                var cancel = new Button { Text = "Cancel", Width = 90, DialogResult = DialogResult.Cancel };
                clean.Click += delegate { var tick = new List<OldVerRow>(); foreach (ListViewItem it in lv.Items) if (it.Checked) tick.Add((OldVerRow)it.Tag); if (tick.Count > 0) { f.Close(); CleanOldVersions(tick); } };
                bar.Controls.Add(clean); bar.Controls.Add(cancel);
                // Docking is laid out from the last-added control back to the first, so the label
                // and button bar take their edges before the list fills the remaining space.
                f.Controls.Add(lv); f.Controls.Add(bar); f.Controls.Add(info);
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Every old path of each ticked row is passed to FirewallRules.DeleteByProgram, and the
        /// returned counts are summed into the status message.
        /// </summary>
        void CleanOldVersions(List<OldVerRow> rows) {
            Busy(true);
            _stState.Text = "removing old-version rules...";
            new Thread(delegate() {
                int removed = 0;
                foreach (var r in rows) foreach (var p in r.OldPaths) removed += FirewallRules.DeleteByProgram(p);
                // The cache refresh stays on the worker thread so the UI does not block;
                // RefreshAll then runs on the UI thread.
                _rules.Refresh();
                BeginInvoke((Action)delegate { _stState.Text = "removed " + removed + " old-version rule(s)"; Busy(false); RefreshAll(); });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Same layout as the old-versions dialog, but Tag holds only the rule name, because the
        /// deletion step re-lists the rules itself.
        /// </summary>
        void ShowDuplicatesDialog(List<DupRow> rows) {
            if (rows.Count == 0) { MessageBox.Show("No duplicate app rules found.", "Clean up duplicate rules"); return; }
            using (var f = new Form { Text = "Clean up duplicate rules", Width = 560, Height = 440, MinimumSize = new System.Drawing.Size(420, 320), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.Sizable, MaximizeBox = true }) {
                var info = new Label { Dock = DockStyle.Top, Height = 40, Padding = new Padding(10, 8, 0, 0), Text = "These rules exist several times with exactly the same settings. Ticked ones keep ONE copy of each\n(an enabled one); rules that only share the name (e.g. TCP and UDP) are all kept. Windows store/system rules are not touched." };
                var lv = new ListView { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true, GridLines = true };
                EnableCopy(lv);
                lv.Columns.Add("Program / rule name", 300); lv.Columns.Add("Copies", 60); lv.Columns.Add("Extra", 60); lv.Columns.Add("Direction", 90);
                foreach (var r in rows) { var it = new ListViewItem(new string[] { r.Name, r.Copies.ToString(), r.Extra.ToString(), r.Dirs }); it.Checked = true; it.Tag = r.Name; lv.Items.Add(it); }
                var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42, Padding = new Padding(10, 6, 0, 0) };
                var clean = new Button { Text = "Clean selected", Width = 120 };
                var cancel = new Button { Text = "Cancel", Width = 90, DialogResult = DialogResult.Cancel };
                clean.Click += delegate { var tick = new List<string>(); foreach (ListViewItem it in lv.Items) if (it.Checked) tick.Add((string)it.Tag); if (tick.Count > 0) { f.Close(); CleanDuplicateNames(tick); } };
                bar.Controls.Add(clean); bar.Controls.Add(cancel);
                f.Controls.Add(lv); f.Controls.Add(bar); f.Controls.Add(info);
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Works on a fresh rule list instead of the scan's groups, so rules changed since the
        /// dialog opened are seen as they are now. Each rule whose name matches a ticked name
        /// exactly, with case counting, is passed to FirewallRules.DeleteExactDup, and the returned
        /// counts are summed.
        /// </summary>
        void CleanDuplicateNames(List<string> names) {
            Busy(true);
            _stState.Text = "removing duplicates...";
            new Thread(delegate() {
                int removed = 0;
                // "Clean duplicates" removes redundant COPIES only (extra rules sharing every
                // setting). Rules that merely SHARE A NAME but differ in any setting (e.g. one
                // name-group holds a TCP and a UDP rule for the same program) are distinct
                // permissions and must survive - deleting by name would wipe them like the
                // cloned Slack TCP+UDP twins that broke voice calls.
                foreach (var r in FirewallRules.List()) {
                    // The break stops after the first matching name, so one rule is never handed
                    // to DeleteExactDup twice.
                    foreach (var n in names)
                        if (string.Equals(r.Name, n, StringComparison.Ordinal)) { removed += FirewallRules.DeleteExactDup(r); break; }
                }
                // Refreshed before RefreshAll runs on the UI thread, so the redraw sees the rules
                // left after deletion.
                _rules.Refresh();
                BeginInvoke((Action)delegate { _stState.Text = "removed " + removed + " duplicate(s)"; Busy(false); RefreshAll(); });
            }) { IsBackground = true }.Start();
        }
    }
}
