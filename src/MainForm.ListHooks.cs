/*
 * Wires up the main form's lists and menus. It builds the incidents tab with its toolbar and
 * action menu, and it refreshes context-menu text and enabled state each time a menu opens. It
 * also applies ban-list actions (reset attempts, unban, whitelist) to the selected addresses.
 * Handlers share form fields such as _menuOpen, _hover, _banSig and the log filters, and each ban
 * action clears _banSig before calling RefreshBans. Small helpers filter incident, web server and
 * rule collections by simple predicates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        // --- Incidents (Security tab) ---
        void BuildIncidents()
        {
            DoubleBufferedListView lv = (DoubleBufferedListView)MakeList("incidents", "Id", "Detected", "Title", "Category", "Status", "Major", "Next report due");
            Func<Incident> sel = SelectedIncident;
            Panel bar = new Panel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(6) };
            Button add = new Button { Text = "+ Add", Left = 8, Top = 4, Width = 78, Height = 26 };
            // Toolbar buttons after Add start at x = 94, which leaves a gap after the Add button
            // (8 + 78 = 86).
            int x = 94;
            // Places each new button at the running x and moves x on by its width plus 6, so "More
            // actions" sits at 94 and a next button would start at 220.
            Func<string, int, Button> b = delegate (string t, int w) {
                Button a = new Button { Text = t, Left = x, Top = 4, Width = w, Height = 26 };
                bar.Controls.Add(a);
                x += w + 6;
                return a;
            };
            Button more = b("More actions", 120);
            ContextMenuStrip mm = new ContextMenuStrip();
            ToolStripMenuItem autoClose = new ToolStripMenuItem("Close automatically when the incident ends");
            autoClose.CheckOnClick = true;
            autoClose.Checked = Incidents.AutoCloseOn;
            autoClose.Click += delegate {
                // When NeedAdmin returns true, the check that CheckOnClick just flipped is put
                // back from Incidents.AutoCloseOn, so the menu never shows an unsaved state.
                if (NeedAdmin()) { autoClose.Checked = Incidents.AutoCloseOn; return; }
                Incidents.AutoCloseOn = autoClose.Checked;
                _stState.Text = "automatic incident close " + (autoClose.Checked ? "on" : "off");
            };
            // Resyncs the check every time the menu opens, so it matches the stored setting when
            // shown.
            mm.Opening += delegate { autoClose.Checked = Incidents.AutoCloseOn; };
            mm.Items.Add(autoClose);
            mm.Items.Add(new ToolStripMenuItem("Open this incident", null, delegate { Incident s = sel(); if (s != null) EditIncident(s); }));
            // With a row selected, only that incident is reviewed; with none, a register-wide
            // question goes out with IncidentsText(WaveLogins) as context.
            mm.Items.Add(new ToolStripMenuItem("Ask AI to review", null, delegate {
                Incident s = sel();
                if (s != null) AskAiIncident(s, null);
                else AskAi("Review this computer's ICT incident register for DORA: is anything misclassified, overdue or missing?", IncidentsText(WaveLogins), null);
            }));
            // Drops the menu down directly under the button, at its bottom edge.
            more.Click += delegate { mm.Show(more, 0, more.Height); };

            add.Click += delegate { NewIncident(); };
            bar.Controls.Add(add);
            lv.DoubleClick += delegate { Incident s = sel(); if (s != null) EditIncident(s); };

            // The copy menu builds its text only when used, passing 3650 to IncidentsText.
            lv.ContextMenu = CopyMenu(delegate { return IncidentsText(3650); });
            _tab["incidents"] = lv;
        }

        // Open incidents, and closed ones detected within the last days.
        List<Incident> RecentIncidents(int days)
        {
            // Keeps an incident if it was detected within the window or its status is not exactly
            // "closed" (case-sensitive). With days = 30, a closed incident from 40 days ago is
            // dropped, but an open one from a year ago stays.
            return new List<Incident>(Incidents.All()).FindAll(delegate (Incident i) { return i.Detected >= DateTime.UtcNow.AddDays(-days) || i.Status != "closed"; });
        }

        static bool HasAnyWord(string line, string[] words)
        {
            // Case-insensitive substring test, true when any word occurs in the line. An empty
            // words array gives false, while an empty string among the words matches every line.
            return Array.Exists(words, delegate (string w) { return line.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0; });
        }

        // Web servers of one kind.
        List<WebServerInfo> WebServersOfKind(string k)
        {
            // Runs WebServers.Detect on every call and keeps exact, case-sensitive Kind matches.
            return new List<WebServerInfo>(WebServers.Detect()).FindAll(delegate (WebServerInfo x) { return x.Kind == k; });
        }

        // Keeps the port scanner ban entry in step with the setting each time the menu opens.
        void HookScanMenu(ContextMenuStrip cm)
        {
            cm.Opening += delegate {
                foreach (ToolStripItem it in cm.Items)
                {
                    ToolStripMenuItem mi = it as ToolStripMenuItem;
                    // Matches by prefix because the item's text is rewritten below with the ban
                    // length, so the match still holds on later openings.
                    if (mi != null && mi.Text.StartsWith("Ban port scanners"))
                    {
                        mi.Checked = _autoBanScans;
                        mi.Text = "Ban port scanners automatically (" + EngineSettings.BanLengthText(EngineSettings.AutoBanHours) + ")";
                    }
                }
            };
        }

        // --- Log and ban list menus ---
        void HookLogAndBanMenus(SplitContainer vsplit, ContextMenuStrip logMenu, ToolStripMenuItem miFilterProc, ToolStripMenuItem miClearFilter, ToolStripMenuItem miFilterIp, ToolStripMenuItem miClearIp, ContextMenuStrip banMenu, Func<List<string>> selBans)
        {
            vsplit.SizeChanged += delegate {
                try
                {
                    // Only adjusts when the VPN panel is shown and the split is taller than 200,
                    // capping the splitter at 220 or half the height: 300 gives 150, 600 gives
                    // 220. Exceptions from setting the distance are swallowed.
                    if (_vpnPanel.Visible && vsplit.Height > 200) vsplit.SplitterDistance = Math.Min(220, vsplit.Height / 2);
                }
                catch { }
            };
            logMenu.Opening += delegate {
                // Set on opening; this handler never clears it.
                _menuOpen = true;
                FwEvent ev = SelectedEvent();
                string proc = ev != null ? ProcNameOf(ev) : null;
                miFilterProc.Text = string.IsNullOrEmpty(proc) ? "Filter log to this program" : "Filter log: only " + proc;
                miFilterProc.Enabled = !string.IsNullOrEmpty(proc);
                miClearFilter.Visible = _logProcFilter != null;
                // The text is built even with no filter, but the item is hidden then.
                miClearFilter.Text = "Show all programs (clear \"" + _logProcFilter + "\" filter)";
                string ip = ev != null ? LogExternalIp() : null;
                // A "-" address is treated like no address: generic text and the item disabled.
                miFilterIp.Text = string.IsNullOrEmpty(ip) || ip == "-" ? "Filter log to this address" : "Filter log: only " + ip + " (all its lines this session)";
                miFilterIp.Enabled = !string.IsNullOrEmpty(ip) && ip != "-";
                miClearIp.Visible = _logIpFilter != null;
                miClearIp.Text = "Show all addresses (clear \"" + _logIpFilter + "\" filter)";
            };

            ToolStripItem miReset = banMenu.Items.Add("Reset attempts count");
            ToolStripItem miRemove = banMenu.Items.Add("Remove (unban)");
            ToolStripItem miWhitelist = banMenu.Items.Add("Whitelist (unban + never ban again)");
            miReset.Click += delegate {
                List<string> ips = selBans();
                // An empty selection returns before NeedAdmin is consulted.
                if (ips.Count == 0 || NeedAdmin()) return;
                // Each address is edited in place, passing the same address as both the first and
                // second argument.
                foreach (string ip in ips) _bans.Edit(ip, ip, null, "keep", true);
                _banSig = null;
                RefreshBans();
                _stState.Text = "attempts reset for " + ips.Count + " address" + (ips.Count == 1 ? "" : "es");
            };
            miRemove.Click += delegate {
                List<string> ips = selBans();
                if (ips.Count == 0 || NeedAdmin()) return;
                // Asks for confirmation only when more than one address is selected; a single
                // unban goes straight through.
                if (ips.Count > 1 && MessageBox.Show("Unban " + ips.Count + " addresses?", "Remove", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                foreach (string ip in ips) _bans.Remove(ip);
                _banSig = null;
                RefreshBans();
                _stState.Text = ips.Count + " address" + (ips.Count == 1 ? "" : "es") + " unbanned";
            };
            miWhitelist.Click += delegate {
                List<string> ips = selBans();
                if (ips.Count == 0 || NeedAdmin()) return;
                if (ips.Count > 1 && MessageBox.Show("Unban and whitelist " + ips.Count + " addresses? They will never be banned automatically again.", "Whitelist", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                foreach (string ip in ips)
                {
                    // Removes the ban first, then whitelists, for each address in turn.
                    _bans.Remove(ip);
                    Whitelist(ip);
                }
                _banSig = null;
                RefreshBans();
                _stState.Text = ips.Count + " address" + (ips.Count == 1 ? "" : "es") + " unbanned and whitelisted - never banned automatically again";
            };
            banMenu.Opening += delegate {
                int n = _banView.SelectedItems.Count;
                // The suffix appears only for two or more rows; with 3 selected the item reads
                // "Remove (unban)  (3 selected)". It counts _banView's selection, while the
                // actions use selBans.
                string suffix = n > 1 ? "  (" + n + " selected)" : "";
                miReset.Text = "Reset attempts count" + suffix;
                miRemove.Text = "Remove (unban)" + suffix;
                miWhitelist.Text = "Whitelist (unban + never ban again)" + suffix;
            };
            _banView.KeyDown += delegate (object s, KeyEventArgs e) {
                if (e.Control && e.KeyCode == Keys.A)
                {
                    foreach (ListViewItem it in _banView.Items) it.Selected = true;
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.Delete) miRemove.PerformClick();
            };
        }

        // The firewall rule a list row shows.
        FwRule RuleOf(IEnumerable<FwRule> rules, ListViewItem it)
        {
            // Matches the row's third column (index 2) against the rule name and returns the first
            // match, or null when none matches. The rules are copied into a new list on every
            // call.
            return new List<FwRule>(rules).Find(delegate (FwRule x) { return x.Name == it.SubItems[2].Text; });
        }

        // Remembers the list under the mouse, and selects the row under a right click.
        void HookList(DoubleBufferedListView lv)
        {
            lv.MouseEnter += delegate { _hover = lv; };
            // Clears _hover only if it still points to this list, so an Enter on another list that
            // fired first is not undone.
            lv.MouseLeave += delegate { if (_hover == lv) _hover = null; };
            lv.MouseDown += delegate (object s, MouseEventArgs e) {
                if (e.Button == MouseButtons.Right)
                {
                    ListViewItem it = lv.GetItemAt(e.X, e.Y);
                    // A right click on an unselected row replaces the selection with that row. On
                    // an already selected row the multi-selection is kept, so menu actions cover
                    // all selected rows; a click on blank space leaves the selection as it is.
                    if (it != null && !it.Selected)
                    {
                        lv.SelectedItems.Clear();
                        it.Selected = true;
                    }
                }
            };
        }

        void HookTrafficFilters(ToolStripMenuItem loop, ToolStripMenuItem lan)
        {
            // The hide flags just follow the check state; nothing is refreshed here.
            loop.CheckedChanged += delegate { _hideLoopback = loop.Checked; };
            lan.CheckedChanged += delegate { _hideLan = lan.Checked; };
        }
    }
}
