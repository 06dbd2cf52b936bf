/*
 * Backs the firewall-rules, interface-configuration and ban-list pages of the main form. Rules are
 * read through FirewallRules.List, either synchronously or on a background thread. They are cached
 * in _allRules, narrowed by the selected interface type into _loadedRules, and painted by
 * FillRules through the protocol tab, sort column and rule filter. ShowConfig builds one adapter's
 * panel from a "type|name|addresses" spec. Its radio buttons call SetIfaceMode, which rewrites
 * interface-scoped rules with netsh and reloads the list. RefreshBans repaints the ban view only
 * when a signature of the active bans changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Runs a PowerShell command with no window, backslash-escaping double quotes so the script
        /// survives inside the quoted -Command argument. Output is read and thrown away, and any
        /// exception is swallowed, so callers get no result or error back.
        /// </summary>
        static void RunPs(string script)
        {
            try
            {
                var psi = new ProcessStartInfo("powershell",
                    "-NoProfile -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(psi)) { p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd(); p.WaitForExit(); }
            }
            catch { }
        }
        /// <summary>
        /// Treats "Any" like a missing value, so an empty field and a literal "Any" count the same.
        /// </summary>
        static bool Empty(string s) { return string.IsNullOrEmpty(s) || s == "Any"; }
        /// <summary>
        /// Opens the rule dialog preset to a blocked inbound TCP rule with empty fields. The
        /// callback lets the dialog add a ban and repaint the ban list directly.
        /// </summary>
        void NewBlankRule()
        {
            if (NeedAdmin()) return;
            using (var dlg = new RuleDialog("Blocked", "Inbound", "TCP", "", "", "", "",
                (ip, exp, reason) => { _bans.Add(ip, exp, reason); RefreshBans(); }))
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                // Apply returns null on success and an error message otherwise. The rule list is
                // reloaded only after a successful create.
                string err = dlg.Apply();
                _stState.Text = err == null ? "rule created" : "rule failed: " + err;
                if (err == null) ReloadRulesSync();
            }
        }

        /// <summary>
        /// Asks for one IP and bans it with the 'w' length code, matching the prompt's one-week
        /// wording, then switches to the "bans" tree node. Cancel or empty input changes nothing.
        /// </summary>
        void AddBanPrompt()
        {
            if (NeedAdmin()) return;
            string ip = Prompt("Ban IP address", "Enter the IP to ban (1 week):");
            if (!string.IsNullOrEmpty(ip)) { _bans.Add(ip.Trim(), 'w', "Added manually"); SelectTree("bans"); RefreshBans(); }
        }
        /// <summary>
        /// Builds a small modal input box on the fly. It returns the text exactly as typed on OK
        /// (Enter via AcceptButton) and null on Cancel or Escape.
        /// </summary>
        static string Prompt(string title, string text)
        {
            using (var f = new Form { Text = title, Width = 360, Height = 150, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false })
            {
                f.Controls.Add(new Label { Text = text, Left = 12, Top = 12, Width = 320 });
                var tb = new TextBox { Left = 12, Top = 38, Width = 320 };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 170, Top = 70, Width = 75 };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 255, Top = 70, Width = 75 };
                f.Controls.Add(tb); f.Controls.Add(ok); f.Controls.Add(cancel);
                f.AcceptButton = ok; f.CancelButton = cancel;
                return f.ShowDialog() == DialogResult.OK ? tb.Text : null;
            }
        }
        /// <summary>
        /// Searches every root for the first node tagged with the given tag. _treeQuiet is raised
        /// only while the selection changes so code reading it can tell a programmatic selection,
        /// and OpenPage is then called directly. If no node matches, nothing happens.
        /// </summary>
        void SelectTree(string tag)
        {
            foreach (TreeNode root in _tree.Nodes)
            {
                TreeNode n = FindNode(root, tag);
                if (n != null) { _treeQuiet = true; try { _tree.SelectedNode = n; } finally { _treeQuiet = false; } OpenPage(tag); return; }
            }
        }
        /// <summary>
        /// Depth-first, parent-before-children search. A node whose Tag is not a string never
        /// matches, because the cast yields null.
        /// </summary>
        TreeNode FindNode(TreeNode node, string tag)
        {
            if (node.Tag as string == tag) return node;
            foreach (TreeNode c in node.Nodes) { TreeNode r = FindNode(c, tag); if (r != null) return r; }
            return null;
        }
        /// <summary>
        /// Writes the whole firewall policy to the chosen .wfw file with "netsh advfirewall
        /// export". The status is updated once netsh has exited, and a launch exception is reported
        /// as "export failed".
        /// </summary>
        void ExportRules()
        {
            using (var dlg = new SaveFileDialog { Filter = "WFW policy (*.wfw)|*.wfw", FileName = "firewall-rules.wfw" })
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                var psi = new ProcessStartInfo("netsh", "advfirewall export \"" + dlg.FileName + "\"") { UseShellExecute = false, CreateNoWindow = true };
                try { using (var p = Process.Start(psi)) p.WaitForExit(); _stState.Text = "exported"; }
                catch (Exception ex) { _stState.Text = "export failed: " + ex.Message; }
            }
        }
        /// <summary>
        /// Maps a .NET adapter type to the interface-type words used on the config page: PPP and
        /// tunnel adapters become "RemoteAccess", loopback becomes "", and anything else not
        /// wireless becomes "LAN". The empty string is what ShowConfig shows as "Loopback" and
        /// IfaceTypeArg treats as having no controls.
        /// </summary>
        static string IfType(NetworkInterfaceType t)
        {
            switch (t)
            {
                case NetworkInterfaceType.Wireless80211: return "Wireless";
                case NetworkInterfaceType.Ppp: case NetworkInterfaceType.Tunnel: return "RemoteAccess";
                case NetworkInterfaceType.Loopback: return "";
                default: return "LAN";
            }
        }

        /// <summary>
        /// Blocking reload on the GUI thread, used right after rules are changed so the list
        /// reflects the change at once. _loadedRules is narrowed by _rulesIfType, and the view is
        /// repainted only while the rules panel is visible. Errors are swallowed, and the busy
        /// state and cursor are always reset.
        /// </summary>
        void ReloadRulesSync()
        {
            try
            {
                Busy(true);
                Cursor = Cursors.WaitCursor;
                var list = FirewallRules.List();   // all rules
                _allRules = list;
                _loadedRules = string.IsNullOrEmpty(_rulesIfType) ? list : list.Where(r => r.AppliesTo(_rulesIfType)).ToList();
                if (_rulesPanel.Visible) FillRules();
                _stState.Text = "rules updated";
            }
            catch { }
            finally { Busy(false); Cursor = Cursors.Default; }
        }
        /// <summary>
        /// Called when an interface node (or the global rules node) is opened. If rules were loaded
        /// before, the cached list is filtered and shown immediately, and a background fetch always
        /// follows to pick up changes.
        /// </summary>
        void RefreshRules(string ifType)
        {
            _rulesIfType = ifType;
            if (_allRules.Count > 0)
            {
                _loadedRules = string.IsNullOrEmpty(ifType) ? _allRules : _allRules.Where(r => r.AppliesTo(ifType)).ToList();
                FillRules();          // instant: last-known list first
            }
            else _stState.Text = "loading rules...";
            FetchRulesAsync();
        }
        /// <summary>
        /// Folds the count and each rule's key fields into a rolling hash (h = h*31 + field hash),
        /// with long arithmetic wrapping on overflow. Two lists differing in order or in any of
        /// these fields almost surely give different strings. Fields outside this set, such as
        /// profiles, do not affect the signature.
        /// </summary>
        static string RulesSig(List<FwRule> l)      // cheap change-detection
        {
            long h = l.Count;
            foreach (var r in l)
                h = h * 31 + ((r.Name ?? "") + "|" + r.Enabled + "|" + r.Action + "|" + r.RemoteIp + "|" + r.LocalPort + "|" + r.Program).GetHashCode();
            return h.ToString();
        }
        /// <summary>
        /// _rulesFetching keeps at most one fetch thread running; it is cleared only in the
        /// BeginInvoke callback on the GUI thread. The caches are replaced every time, but
        /// FillRules runs only when the new signature differs from _fillSig.
        /// </summary>
        void FetchRulesAsync()            // full netsh query off the GUI thread; repaint ONLY if it changed
        {
            if (_rulesFetching) return;
            _rulesFetching = true;
            Busy(true);
            new Thread(() =>
            {
                var all = FirewallRules.List();
                string sig = RulesSig(all);
                BeginInvoke(new Action(() =>
                {
                    _rulesFetching = false;
                    Busy(false);
                    if (_stState.Text == "loading rules...") _stState.Text = "running";
                    _allRules = all;
                    _loadedRules = string.IsNullOrEmpty(_rulesIfType) ? all : all.Where(r => r.AppliesTo(_rulesIfType)).ToList();
                    if (sig != _fillSig) { _fillSig = sig; FillRules(); }      // back onto the GUI thread, conditionally
                }));
            }) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Sorts _loadedRules by the selected column and then filters while adding items, so the
        /// counts at the end describe what is visible. Column 1 sorts the rule number padded to six
        /// digits, so string order equals numeric order (42 becomes "000042", before "000100").
        /// Column 2 and any unlisted column sort by name, and ties fall back to name then
        /// direction. For descending order the whole sequence, tiebreakers included, is reversed.
        /// </summary>
        void FillRules()
        {
            string tab = _protoTabs == null || _protoTabs.SelectedTab == null ? "ALL" : _protoTabs.SelectedTab.Text;
            // The scroll position is saved before Clear and restored after refill, so a background
            // repaint does not jump the list back to the top.
            int topIdx = SaveTop(_rulesView);
            IEnumerable<FwRule> ordered = _loadedRules.OrderBy(r =>
                    _ruleSortCol == 0 ? (string.Equals(r.Action, "Block", StringComparison.OrdinalIgnoreCase) ? "Block" : "Allow")
                    :   _ruleSortCol == 1 ? r.Num.ToString("D6")
                    :   _ruleSortCol == 3 ? Definition(r)
                    :   _ruleSortCol == 4 ? (r.Enabled ?? "")
                    :   _ruleSortCol == 5 ? (r.Profiles ?? "")
                    :   _ruleSortCol == 6 ? (r.Program ?? "")
                    :   (r.Name ?? ""), StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.Name ?? "", StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Dir ?? "");
            IEnumerable<FwRule> sortedRules = _ruleSortAsc ? ordered : ordered.Reverse();
            _rulesView.BeginUpdate();
            _rulesView.Items.Clear();
            foreach (FwRule r in sortedRules)
            {
                if (!ProtoMatch(tab, r.Protocol)) continue;
                // With the interface-specific switch on and an interface selected, rules that also
                // apply to "Any" interface type (including those with no type set) are hidden,
                // leaving only rules scoped to specific interface types.
                if (_ifaceSpecificOnly && !string.IsNullOrEmpty(_rulesIfType))
                {
                    string ifTypes = string.IsNullOrEmpty(r.InterfaceTypes) ? "Any" : r.InterfaceTypes;
                    if (ifTypes.IndexOf("Any", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                }
                // Rules whose name starts with the app's own prefix count as its own. _ruleFilter
                // 1 keeps only those, 2 keeps only the rest, and any other value keeps both.
                bool ismine = (r.Name ?? "").StartsWith("Quametix", StringComparison.OrdinalIgnoreCase);
                if (_ruleFilter == 1 && !ismine) continue;     // Quametix rules only
                if (_ruleFilter == 2 && ismine) continue;      // Windows rules only
                bool block = string.Equals(r.Action, "Block", StringComparison.OrdinalIgnoreCase);
                bool disabled = string.Equals(r.Enabled, "No", StringComparison.OrdinalIgnoreCase);
                var item = new ListViewItem(new[] { block ? "Block" : "Allow", r.Num.ToString(), AppName.Resolve(r.Name), Definition(r), r.Enabled, r.Profiles, r.Program });
                item.UseItemStyleForSubItems = true;
                item.ForeColor = disabled ? FwColor.Disabled : block ? FwColor.Deny : FwColor.Allow;
                // Image index 0 marks allow, 1 block, 2 disabled allow and 3 disabled block.
                // Disabled takes the grey colour whatever the action.
                item.ImageIndex = disabled ? (block ? 3 : 2) : (block ? 1 : 0);
                _rulesView.Items.Add(item);
            }
            RestoreTop(_rulesView, topIdx);
            _rulesView.EndUpdate();
            // Counts are taken from the shown items, so filters are respected. For example, 12
            // shown out of 40 loaded, with 3 block and 1 disabled, gives "Rules: 12 of 40 (allow 9
            // · block 3 · disabled 1)".
            int blc = 0, dis = 0;
            foreach (ListViewItem li in _rulesView.Items) { if (li.SubItems[0].Text == "Block") blc++; if (li.SubItems[4].Text == "No") dis++; }
            SetViewCount("Rules", "Rules: " + _rulesView.Items.Count + (_rulesView.Items.Count != _loadedRules.Count ? " of " + _loadedRules.Count : "") + " (allow " + (_rulesView.Items.Count - blc) + " · block " + blc + (dis > 0 ? " · disabled " + dis : "") + ")");
        }
        /// <summary>
        /// Renders a rule as "local [port]  arrow  remote [port]  (protocol)", using "--&gt;" for
        /// Out, "&lt;--" for In and "&lt;-&gt;" otherwise. An inbound TCP rule on local port 3389
        /// reads "All Addresses [3389]  &lt;--  All Addresses [All]  (TCP)". A numeric protocol
        /// other than 6 or 17 is shown as its IpProto name followed by the number.
        /// </summary>
        static string Definition(FwRule r)
        {
            string arrow = string.Equals(r.Dir, "Out", StringComparison.OrdinalIgnoreCase) ? "-->"
                : string.Equals(r.Dir, "In", StringComparison.OrdinalIgnoreCase) ? "<--" : "<->";
            string src = Addr(r.LocalIp) + " [" + Port(r.LocalPort) + "]";
            string dst = Addr(r.RemoteIp) + " [" + Port(r.RemotePort) + "]";
            int pn;
            string proto = IpProto.TryNum(r.Protocol, out pn) && pn != 6 && pn != 17 ? IpProto.Name(r.Protocol) + " " + pn : r.Protocol;
            string tail = string.IsNullOrEmpty(r.Protocol) || r.Protocol == "Any" ? "  (Any)" : "  (" + proto + ")";
            return src + "  " + arrow + "  " + dst + tail;
        }
        static string Addr(string a) { return string.IsNullOrEmpty(a) || a == "Any" ? "All Addresses" : a; }
        static string Port(string p) { return string.IsNullOrEmpty(p) || p == "Any" ? "All" : p; }
        // "ALL" shows every rule. "Any" shows only rules whose protocol is literally "any"
        // (never another tab's rules). Other tabs exclude "any"-protocol rules.
        static bool ProtoMatch(string tab, string ruleProto)
        {
            // The tab text is compared with the rule protocol after upper-casing, so "tcp" matches
            // the "TCP" tab. An empty or "ANY" protocol is a wildcard. Numbers 1 and 58 belong to
            // the ICMP tab, and 6 and 17 are kept out of OTHER alongside their names.
            if (tab == "ALL") return true;
            string p = (ruleProto ?? "").ToUpperInvariant();
            bool anyProto = p == "" || p == "ANY";
            if (tab == "ANY") return anyProto;
            if (anyProto) return false;
            if (tab == "MAC Address") return p == "MAC" || p == "0X888E";
            if (tab == "ICMP") return p.StartsWith("ICMP") || p == "1" || p == "58";
            if (tab == "OTHER")
                return p != "TCP" && p != "UDP" && !p.StartsWith("ICMP") && p != "1" && p != "58" && p != "6" && p != "17"
                    && p != "ARP" && p != "RARP" && p != "MAC" && p != "0X888E";
            return p == tab;
        }

        void ShowConfig(string spec)
        {
            string[] a = spec.Split('|');
            string ift = a.Length > 0 ? a[0] : "";
            string adapterName = a.Length > 1 ? a[1] : "";
            string addrs = a.Length > 2 ? a[2] : "";
            _configPanel.Controls.Clear();
            // Adds a bold caption and a value label on one row and returns the value label so a
            // caller can adjust it.
            Func<string, string, int, Label> mk = (label, val, top) =>
            {
                _configPanel.Controls.Add(new Label { Text = label, Left = 20, Top = top, Width = 130, Font = new Font(Font, FontStyle.Bold) });
                var v = new Label { Text = val, Left = 155, Top = top, Width = 420 };
                _configPanel.Controls.Add(v);
                return v;
            };
            _configPanel.Controls.Add(new Label { Text = adapterName, Left = 20, Top = 15, Width = 500, Font = new Font(Font.FontFamily, 11, FontStyle.Bold) });
            mk("Interface type:", ift == "" ? "Loopback" : ift, 55);
            mk("IP address:", string.IsNullOrEmpty(addrs) ? "-" : addrs.Replace(",", ", "), 80);
            // An empty profile means the adapter could not be tied to a network profile. In that
            // case the system-wide active profiles and their inbound defaults are shown instead of
            // per-adapter details.
            string aprof = NetProfile.ProfileOf(adapterName);
            if (aprof.Length > 0)
            {
                string profLow = aprof.ToLowerInvariant();
                var lblNow = mk("Network profile:", aprof + (aprof == "Public"  ? "   (strictest - untrusted network)"
                                     :  aprof == "Domain"  ? "   (authenticated to your domain)" : "   (trusted network)"), 105);
                lblNow.Width = 290;
                string adapterId = NetProfile.AdapterId(adapterName);
                if (adapterId != null)
                {
                    // LockOf returns the profile held for the adapter, or null if none is held.
                    // When the held profile differs from the current one, the checkbox text says
                    // it is being restored.
                    string held = ProfileGuard.LockOf(adapterId);
                    var lockBox = new CheckBox { Left = 450, Top = 102, Width = 300,
                        Checked = held != null,
                        Text = held != null && held != aprof
                            ? "Profile lock on " + held + " (Windows changed it - being restored)"
                            : "Profile lock on " + (held ?? aprof) };
                    Tips.SetToolTip(lockBox, "Windows decides the profile again at every start and sometimes gets it wrong (e.g. Domain -> Public,\n"
                        + "Public -> Private). Locked, the Quametix Protection service puts it back automatically.\n"
                        + "Domain can only be restored by making Windows re-detect the domain; a network Windows authenticated\n"
                        + "as Domain cannot be forced to Public/Private.");
                    // Checking re-reads the adapter's profile and id at click time and locks that
                    // profile, or unticks the box if either is unavailable. Unchecking clears the
                    // lock by passing a null profile. Both paths then rebuild the panel from the
                    // same spec.
                    lockBox.Click += (s, e) =>
                    {
                        if (NeedAdmin()) return;
                        if (lockBox.Checked)
                        {
                            string prof = NetProfile.ProfileOf(adapterName);
                            string currentId = NetProfile.AdapterId(adapterName);
                            if (currentId != null && prof.Length > 0)
                            {
                                ProfileGuard.SetLock(currentId, prof, adapterName);
                                _stState.Text = adapterName + ": " + prof + " (locked)";
                                ShowConfig(spec);     // refresh lock state
                            }
                            else { lockBox.Checked = false; _stState.Text = "profile not available for " + adapterName; }
                        }
                        else
                        {
                            ProfileGuard.SetLock(adapterId, null, adapterName);
                            _stState.Text = adapterName + ": profile lock off";
                            ShowConfig(spec);
                        }
                    };
                    _configPanel.Controls.Add(lockBox);
                }
                // Block-all inbound outranks the default action, and a default of 1 means allow.
                // For outbound, 0 means block.
                string defaultInboundText = FwApi.BlockAllInbound(profLow) == true ? "Block all (even allowed programs)" : (FwApi.DefaultInbound(profLow) == 1 ? "Allow  - every port open unless a rule blocks it!" : "Block (unless a rule allows it)");
                mk("Default inbound:", defaultInboundText, 130);
                mk("Default outbound:", FwApi.DefaultOutbound(profLow) == 0 ? "Block - Quametix asks per program" : "Allow (any program may connect out)", 155);
            }
            else
            {
                mk("Current profile:", CurrentProfile(), 105);
                mk("Default inbound:", DefaultInbound(), 130);
            }
            _configPanel.Controls.Add(new Label { Text = "Each adapter belongs to one network profile (Domain / Private / Public); the profile's defaults apply to it.\n"
                + "Rules are scoped by profile and interface type, not by adapter name. The Rules sub-node shows the rules\n"
                + "that apply to this interface. Outbound defaults are changed in the Outbound menu.", Left = 20, Top = 185, Width = 640, Height = 60, ForeColor = Color.DimGray });

            // Only adapters with a non-empty type get mode controls. Modes apply per interface
            // type, so every adapter of that type is affected.
            string typ = IfaceTypeArg(ift);
            if (typ == null)
            {
                _configPanel.Controls.Add(new Label { Text = "(No interface-type controls for this adapter - e.g. loopback.)", Left = 20, Top = 250, Width = 560, ForeColor = Color.DimGray });
            }
            else
            {
                string gname = "Quametix iface " + typ + " ";
                // The current mode is read from which named rule exists, checked in the order
                // blockall, allowall, allowlan. With none present, the mode is "filter".
                string cur = RuleExists(gname + "blockall") ? "blockall" : RuleExists(gname + "allowall") ? "allowall" : RuleExists(gname + "allowlan") ? "allowlan" : "filter";
                var gb = new GroupBox { Text = "Controls (" + typ.ToUpperInvariant() + "-type interfaces)", Left = 20, Top = 250, Width = 440, Height = 150 };
                _configPanel.Controls.Add(gb);
                // _configLoading stays true while the radio buttons are built, so setting their
                // initial Checked state cannot trigger SetIfaceMode.
                _configLoading = true;
                Action<string, string, int, string> add = (label, val, top, tip) =>
                {
                    var rb = new RadioButton { Text = label, Left = 25, Top = top, Width = 385, Tag = val, Checked = cur == val };
                    Tips.SetToolTip(rb, tip);
                    // Only the newly checked button acts. The one being unchecked fires
                    // CheckedChanged too and is ignored.
                    rb.CheckedChanged += (s, e) => { if (!_configLoading && rb.Checked) SetIfaceMode(typ, val, spec); };
                    gb.Controls.Add(rb);
                };
                add("Filter traffic (let the firewall rules decide)", "filter", 22, "Remove Quametix's blanket interface rules - normal Windows behaviour, the individual rules + profile default apply.");
                add("Allow ALL traffic on this interface", "allowall", 48, "Allow all inbound+outbound on every " + typ.ToUpperInvariant() + " interface.");
                add("Allow LAN only (this computer's LAN / VPN networks)", "allowlan", 74, "Allow only traffic with this computer's own private networks (adapter subnets + routed LAN/VPN networks); everything else falls to the profile default.");
                add("Block ALL traffic on this interface", "blockall", 100, "Block all traffic on " + typ.ToUpperInvariant() + " interfaces (a block rule overrides allow rules).");
                _configLoading = false;
            }
        }
        static bool RuleExists(string name) { return FwApi.Exists(name); }
        /// <summary>
        /// Removes all three possible mode rules for the type first, so at most one mode's rules
        /// exist afterwards. It then adds an inbound and an outbound rule unless the mode is
        /// "filter". Declining the block-all confirmation rebuilds the panel, which puts the radio
        /// button back on the mode that is really in force.
        /// </summary>
        void SetIfaceMode(string typ, string mode, string reselectSpec)
        {
            if (NeedAdmin()) return;
            string g = "Quametix iface " + typ + " ";
            if (mode == "blockall")
            {
                var ok = MessageBox.Show("Block ALL traffic on " + typ.ToUpperInvariant()
                    + " interfaces?\n\nThis cuts every connection on these interfaces until you pick another mode. (Affects all interfaces of this type - Windows can't target one adapter by name.)",
                    "Block all traffic", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                if (ok != DialogResult.Yes) { ShowConfig(reselectSpec); return; }
            }
            foreach (string suf in (new[] { "allowall", "allowlan", "blockall" }))
                RunNetsh("advfirewall firewall delete rule name=\"" + g + suf + "\"");
            if (mode != "filter")
            {
                string name = g + mode;
                string act = mode == "blockall" ? "block" : "allow";
                // Allow-LAN rules are limited to the remote addresses in
                // NetProfile.LanRuleRemoteIps, so other traffic falls to the profile default.
                string rem = mode == "allowlan" ? " remoteip=" + NetProfile.LanRuleRemoteIps : "";
                foreach (string dir in (new[] { "in", "out" }))
                    RunNetsh("advfirewall firewall add rule name=\"" + name + "\" dir=" + dir + " action=" + act
                        + " interfacetype=" + typ + rem + " enable=yes profile=any description=\"Quametix interface-scoped rule\"");
            }
            // _rules.Refresh runs on a background thread while ReloadRulesSync reloads the visible
            // list straight away on this thread.
            new Thread(() => _rules.Refresh()) { IsBackground = true }.Start();
            ReloadRulesSync();
            _stState.Text = typ + ": " + (mode == "filter" ? "filter (rules decide)" : mode);
        }
        /// <summary>
        /// Turns a free-form type string into netsh's interfacetype keyword by substring match.
        /// Remote-access words are checked before wireless ones, so "RemoteAccess" gives "ras",
        /// "Wireless" gives "wireless", any other non-empty text gives "lan", and empty gives null.
        /// </summary>
        static string IfaceTypeArg(string ift)
        {
            string l = (ift ?? "").ToLowerInvariant();
            if (l.Length == 0) return null;
            if (l.Contains("remoteaccess") || l.Contains("ras") || l.Contains("ppp") || l.Contains("vpn")) return "ras";
            if (l.Contains("wireless") || l.Contains("wifi") || l.Contains("802.11") || l.Contains("wi-fi")) return "wireless";
            return "lan";
        }
        /// <summary>
        /// Lists the active profiles and adds a plural "s" when more than one bit is set: (v &amp;
        /// (v-1)) clears the lowest bit, so 3 (two bits) gives "profiles" and 4 (one bit) stays
        /// singular. Returns "?" when the profiles cannot be read.
        /// </summary>
        static string CurrentProfile()
        {
            int? b = FwApi.CurrentProfiles();
            if (b == null) return "?"; int v = b.Value;
            return FwApi.ProfileNames(v).Replace(",", ", ") + " profile" + ((v & (v - 1)) != 0 ? "s" : "");
        }
        static string DefaultInbound()    // inbound defaults are per profile, so show all active ones
        {
            int? b = FwApi.CurrentProfiles();
            if (b == null) return "?";
            var parts = new List<string>();
            // Profiles are visited in a fixed order and inactive ones are skipped. With private
            // and public active, the result reads like "Private: Block (unmatched), Public:
            // Allow".
            foreach (string prof in new[] { "domain", "private", "public" })
            {
                if ((b.Value & FwApi.ProfileBit(prof)) == 0) continue;
                bool? bi = FwApi.BlockAllInbound(prof);
                string s = bi == true ? "Block all (ignore allow rules)" : (FwApi.DefaultInbound(prof) == 1 ? "Allow" : "Block (unmatched)");
                parts.Add(char.ToUpperInvariant(prof[0]) + prof.Substring(1) + ": " + s);
            }
            return parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "?";
        }
        /// <summary>
        /// Ban length is expires minus banned in whole hours after converting both to UTC. The
        /// lengths 1, 24, 168 and 720 use the settings' own labels. Other lengths under 48 read as
        /// hours (at least 1), whole weeks as weeks, and the rest as rounded days. For example, 30
        /// gives "30 hours", 336 gives "2 weeks" and 72 gives "3 days".
        /// </summary>
        static string BanLength(Ban b)
        {
            if (!b.Expires.HasValue) return "Never";
            int h = (int)Math.Round((UtcTime.ToUtc(b.Expires.Value) - UtcTime.ToUtc(b.Banned)).TotalHours);
            if (h == 1 || h == 24 || h == 168 || h == 720) return EngineSettings.BanLengthText(h);
            return h < 48 ? Math.Max(1, h) + " hours" : h % 168 == 0 ? (h / 168) + " weeks" : (int)Math.Round(h / 24.0) + " days";
        }
        static string FirstAddr(string ip) { if (ip == null) return null; int i = ip.IndexOf('-'); return i > 0 ? ip.Substring(0, i) : ip; }
        /// <summary>
        /// The signature covers each ban's fields and whether its owner is known yet, so a late
        /// whois answer also triggers a repaint. When the signature is unchanged, the method
        /// returns before touching the view.
        /// </summary>
        void RefreshBans()
        {
            var list = _bans.Active;
            var sig = new System.Text.StringBuilder();
            foreach (var b0 in list) sig.Append(b0.Ip).Append('|').Append(b0.Attempts).Append('|').Append(b0.Expires).Append('|').Append(b0.Reason).Append('|').Append(Whois.Owner(FirstAddr(b0.Ip)).Length > 0).Append(';');
            var s = sig.ToString();
            if (s == _banSig) return;
            _banSig = s;
            _banView.BeginUpdate();
            try
            {
                _banView.Items.Clear();
                // Filter terms are split on spaces and must all appear, case-insensitively, in one
                // line built from the IP, owner, country, reason, ban time and length. For
                // example, "ssh de" keeps only bans matching both words.
                var terms = _banFilter == null ? new string[0] : _banFilter.Text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var b in list)
                {
                    if (terms.Length > 0)
                    {
                        string ip0 = FirstAddr(b.Ip);
                        string line = b.Ip + " " + Whois.Owner(ip0) + " " + Whois.Country(ip0) + " " + b.Reason + " " + b.Banned.ToString("yyyy-MM-dd HH:mm") + " " + BanLength(b);
                        if (!terms.All(t => line.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                    }
                    string first = FirstAddr(b.Ip);
                    string released = "Banned permanently - released only when removed by hand";
                    if (b.Expires.HasValue)
                    {
                        // Time left reads as whole days from 48 hours up, rounded hours from 90
                        // minutes up, and otherwise minutes. It is never below 1 minute, even when
                        // the ban has already expired.
                        TimeSpan left = UtcTime.ToUtc(b.Expires.Value) - DateTime.UtcNow;
                        released = "Released " + b.Expires.Value.ToString("yyyy-MM-dd HH:mm") + " (in "
                            + (left.TotalHours >= 48 ? (int)left.TotalDays + " days"
                               : left.TotalMinutes >= 90 ? (int)Math.Round(left.TotalHours) + " h"
                               : Math.Max(1, (int)left.TotalMinutes) + " min") + ")";
                    }
                    // The last-seen column shows the latest attempt only if it came after the ban,
                    // otherwise the ban time. A reason gets an offence suffix such as "[3.
                    // offence]" for repeat offenders.
                    var it = new ListViewItem(new[] {
                        b.Ip, Whois.Owner(first), Whois.Country(first),
                        b.Banned.ToString("yyyy-MM-dd HH:mm"), BanLength(b), b.Attempts.ToString(),
                        (b.LastAttempt.HasValue && b.LastAttempt.Value > b.Banned ? b.LastAttempt.Value : b.Banned).ToString("yyyy-MM-dd HH:mm"),
                        b.Reason + (b.Offense > 1 ? "  [" + b.Offense + ". offence]" : "") });
                    it.ToolTipText = released;   // shown whole on hover, even when the Released column is too narrow
                    // Bans with 50 or more attempts are drawn in dark red.
                    if (b.Attempts >= 50) it.ForeColor = Color.FromArgb(170, 0, 0);
                    _banView.Items.Add(it);
                    // Fills the owner and country cells (columns 1 and 2) for this item's first
                    // address.
                    ResolveOwnerCell(it, first, 1, 2);
                }
            }
            finally { _banView.EndUpdate(); }
            FitColumns(_banView, false);
            int perm = list.Count(b => !b.Expires.HasValue);
            // Reads "Shown: n of m IPs" while a filter hides bans, otherwise "Banned: m IPs", with
            // the count of bans that never expire appended when there are any.
            SetViewCount("Bans", (_banView.Items.Count < list.Count ? "Shown: " + _banView.Items.Count + " of " : "Banned: ") + list.Count + " IPs" + (perm > 0 ? " (" + perm + " permanent)" : ""));
            UpdateStatus();
        }
    }
}
