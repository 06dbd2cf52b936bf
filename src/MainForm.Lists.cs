/*
 * Builds the window's right-pane lists and wires each one's context menu and mouse events.
 * BuildLists makes every list with MakeList (a key, then the column titles), sets column widths,
 * gets its menu from ListMenu and adds entries with MenuItem, whose actions call handlers
 * elsewhere in MainForm. ListMenu sets _menuOpen while a menu is open and passes the list to
 * HookList through a cast, so any list it is given must be a DoubleBufferedListView. The scan,
 * login and web lists share AttackerMenu, whose entries act only on a parseable address in column
 * 1. BuildLists ends by handing the log and ban menus, the VPN splitter and the kept filter
 * entries to HookLogAndBanMenus.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Windows.Forms;

namespace WinFwView
{
    // The window's lists (right pane) with their context menus; the pages around them are built in the constructor.
    public partial class MainForm
    {
        /// <summary>
        /// Each list is created once here; the web, VPN and rules lists go inside panels that start
        /// hidden, and _configPanel is created empty.
        /// </summary>
        private void BuildLists()
        {
            // ---- Log ----
            _logView = MakeList("log", "Event", "Time");
            _logView.Columns[0].Width = 860; _logView.Columns[1].Width = 140;
            // The log and rules lists share _icons, so the row icons come from one image list.
            _logView.SmallImageList = _icons;
            ContextMenuStrip logMenu = ListMenu(_logView);
            // Both this entry and a double click open the detail view only when SelectedEvent
            // gives an event; with nothing selected they do nothing.
            MenuItem(logMenu, "Details...", delegate { FwEvent ev = SelectedEvent(); if (ev != null) ShowLogDetail(ev); });
            MenuItem(logMenu, "Make rule...", MakeRule);
            MenuItem(logMenu, "Edit matching rule...", EditMatchingRule);
            MenuItem(logMenu, "Block this program...", BlockSelectedProgram);
            MenuItem(logMenu, "Process info...", delegate { FwEvent ev = SelectedEvent(); if (ev != null) ShowProcessInfo(ev.Process); });
            logMenu.Items.Add(new ToolStripSeparator());
            MenuItem(logMenu, "Ban this IP", delegate { DoBan(LogExternalIp(), _defaultBanExpiry); });
            MenuItem(logMenu, "Who is this?", delegate { DoWhois(LogExternalIp()); });
            logMenu.Items.Add(new ToolStripSeparator());
            // These four filter entries are kept in variables because HookLogAndBanMenus receives
            // them at the end of BuildLists.
            ToolStripMenuItem miFilterProc = MenuItem(logMenu, "Filter log to this program", delegate { SetLogProcFilter(ProcNameOf(SelectedEvent())); });
            ToolStripMenuItem miClearFilter = MenuItem(logMenu, "Show all programs", delegate { SetLogProcFilter(null); });
            ToolStripMenuItem miFilterIp = MenuItem(logMenu, "Filter log to this address", delegate { SetLogIpFilter(LogExternalIp()); });
            ToolStripMenuItem miClearIp = MenuItem(logMenu, "Show all addresses", delegate { SetLogIpFilter(null); });
            logMenu.Items.Add(new ToolStripSeparator());
            MenuItem(logMenu, "Copy", delegate { CopyRow(_logView); });
            _logView.DoubleClick += delegate { FwEvent ev = SelectedEvent(); if (ev != null) ShowLogDetail(ev); };

            // ---- Ban List ----
            _banView = MakeList("bans", "IP address", "Owner", "Country", "Banned", "Length", "Attempts", "Last attempt", "Reason");
            ContextMenuStrip banMenu = ListMenu(_banView);
            MenuItem(banMenu, "Add IP...", AddBanPrompt);
            // Column 0 of the ban list holds the ban key; "Who is this?" passes it through
            // FirstAddr because a key can be a range or subnet rather than one address.
            MenuItem(banMenu, "Edit...", delegate { ShowBanEdit(SelText(_banView, 0)); });
            MenuItem(banMenu, "Who is this?", delegate { DoWhois(FirstAddr(SelText(_banView, 0))); });
            banMenu.Items.Add(new ToolStripSeparator());
            _banView.DoubleClick += delegate { ShowBanEdit(SelText(_banView, 0)); };

            // ---- Port Scans / Failed Logins / Web Server: one attacker per row, its address in column 1 ----
            _scanView = MakeList("scans", "Time", "IP address", "Owner", "Country", "Ports", "Action", "Port list");
            AttackerMenu(_scanView, "Port scan");
            _loginView = MakeList("logins", "Time", "IP address", "Owner", "Country", "Service", "User", "Count", "Action");
            AttackerMenu(_loginView, "Failed logins");
            _webView = MakeList("web", "Time", "IP address", "Owner", "Country", "Server", "Errors", "Last request", "Action");
            // The list fills _webPanel and stays visible itself, so the page is shown and hidden
            // through the panel alone.
            _webView.Dock = DockStyle.Fill; _webView.Visible = true;
            AttackerMenu(_webView, "Web errors");
            _webHead = new Label { Dock = DockStyle.Top, Height = 48, Padding = new Padding(6, 4, 6, 0), BackColor = Color.FromArgb(244, 248, 253), UseMnemonic = false };
            _webPanel = new Panel { Dock = DockStyle.Fill, Visible = false };
            _webPanel.Controls.Add(_webView);
            // The header is added after the Fill-docked list, so docking gives it the top strip
            // first and the list takes the rest; reversing the order would let the list lie under
            // the header.
            _webPanel.Controls.Add(_webHead);

            // ---- VPN Users: who is connected (top), who may connect (bottom) ----
            _vpnView = MakeList("vpn", "User", "From", "Owner", "Country", "VPN address", "Device", "Authentication", "Connected", "In", "Out");
            _vpnView.Dock = DockStyle.Fill; _vpnView.Visible = true;
            ContextMenuStrip vpnMenu = ListMenu(_vpnView);
            MenuItem(vpnMenu, "Who is this?", delegate { DoWhois(SelIp(_vpnView, 1)); });
            MenuItem(vpnMenu, "Copy", delegate { CopyRow(_vpnView); });
            _vpnAllowView = MakeList("vpnallow", "User", "Name", "Account", "Last logon", "Password set", "Online");
            _vpnAllowView.Dock = DockStyle.Fill; _vpnAllowView.Visible = true;
            MenuItem(ListMenu(_vpnAllowView), "Copy", delegate { CopyRow(_vpnAllowView); });
            _vpnAllowHead = new Label { Dock = DockStyle.Top, Height = 40, Padding = new Padding(6, 4, 6, 0), BackColor = Color.FromArgb(244, 248, 253), UseMnemonic = false };
            // Horizontal orientation puts Panel1 (connected sessions) above Panel2 (allowed
            // accounts with their header label).
            SplitContainer vsplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            vsplit.Panel1.Controls.Add(_vpnView);
            vsplit.Panel2.Controls.Add(_vpnAllowView);
            // As with the web page, the header is added after the Fill list so it docks at the top
            // of the lower pane.
            vsplit.Panel2.Controls.Add(_vpnAllowHead);
            _vpnPanel = new Panel { Dock = DockStyle.Fill, Visible = false };
            _vpnPanel.Controls.Add(vsplit);

            // ---- Open Ports ----
            _portsView = MakeList("ports", "Protocol", "Port", "Process", "Path");
            _portsView.Columns[2].Width = 200; _portsView.Columns[3].Width = 420;
            ContextMenuStrip portMenu = ListMenu(_portsView);
            MenuItem(portMenu, "Allow this port (new rule)...", delegate { MakeRuleFromPort(false); });
            MenuItem(portMenu, "Block this port (new rule)...", delegate { MakeRuleFromPort(true); });
            portMenu.Items.Add(new ToolStripSeparator());
            MenuItem(portMenu, "Process info...", delegate { ShowProcessInfo(SelText(_portsView, 3)); });
            MenuItem(portMenu, "Block this program...", delegate { BlockProgram(SelText(_portsView, 3)); });
            MenuItem(portMenu, "Stop the program (frees the port)...", delegate
            {
                // Only a row whose Tag is an int can be stopped; that int is passed as the process
                // id with the name from column 2, and any other row is ignored.
                if (_portsView.SelectedItems.Count > 0 && _portsView.SelectedItems[0].Tag is int)
                    StopOwningProcess((int)_portsView.SelectedItems[0].Tag, SelText(_portsView, 2));
            });
            portMenu.Items.Add(new ToolStripSeparator());
            MenuItem(portMenu, "Copy", delegate { CopyRow(_portsView); });

            // ---- Connections ----
            _connView = MakeList("conns", "State", "Remote", "Host", "Owner", "Remote port", "Local port", "Protocol", "Process");
            _connView.Columns[2].Width = 200; _connView.Columns[3].Width = 160; _connView.Columns[7].Width = 200;
            ContextMenuStrip connMenu = ListMenu(_connView);
            MenuItem(connMenu, "Ban this IP", delegate { DoBan(SelIp(_connView, 1), _defaultBanExpiry); });
            MenuItem(connMenu, "Who is this?", delegate { DoWhois(SelIp(_connView, 1)); });
            connMenu.Items.Add(new ToolStripSeparator());
            // SelectedTag reads the row's Tag as a string, so a row whose Tag is not a string
            // gives null to ShowProcessInfo and BlockProgram.
            MenuItem(connMenu, "Process info...", delegate { ShowProcessInfo(SelectedTag(_connView)); });
            MenuItem(connMenu, "Block this program...", delegate { BlockProgram(SelectedTag(_connView)); });
            connMenu.Items.Add(new ToolStripSeparator());
            MenuItem(connMenu, "Copy", delegate { CopyRow(_connView); });

            // ---- Firewall rules ----
            _rulesView = MakeList("rules", "Action", "#", "Name", "Definition", "Enabled", "Profiles", "Program");
            _rulesView.SmallImageList = _icons;
            _rulesView.Columns[1].Width = 50; _rulesView.Columns[2].Width = 280; _rulesView.Columns[3].Width = 260; _rulesView.Columns[5].Width = 140; _rulesView.Columns[6].Width = 300;
            _rulesView.Dock = DockStyle.Fill; _rulesView.Visible = true;
            ContextMenuStrip ruleMenu = ListMenu(_rulesView);
            MenuItem(ruleMenu, "New rule...", NewBlankRule);
            MenuItem(ruleMenu, "Edit...", EditSelectedRule);
            MenuItem(ruleMenu, "Enable", delegate { SetRuleEnabled(true); });
            MenuItem(ruleMenu, "Disable", delegate { SetRuleEnabled(false); });
            MenuItem(ruleMenu, "Delete...", DeleteSelectedRule);
            ruleMenu.Items.Add(new ToolStripSeparator());
            MenuItem(ruleMenu, "Copy", delegate { CopyRow(_rulesView); });
            _rulesView.DoubleClick += delegate { EditSelectedRule(); };
            // Clicking the sorted column flips the direction; another column becomes the sort key,
            // ascending. E.g. clicking Name twice sorts by column 2 ascending, then descending;
            // FillRules then redraws the list.
            _rulesView.ColumnClick += delegate(object s, ColumnClickEventArgs e)
            {
                if (_ruleSortCol == e.Column) _ruleSortAsc = !_ruleSortAsc;
                else { _ruleSortCol = e.Column; _ruleSortAsc = true; }
                FillRules();
            };
            _rulesPanel = new Panel { Dock = DockStyle.Fill, Visible = false };
            _rulesPanel.Controls.Add(_rulesView);

            // ---- an adapter's configuration page (filled by ShowConfig) ----
            _configPanel = new Panel { Dock = DockStyle.Fill, Visible = false, AutoScroll = true, BackColor = Color.White };

            // The last delegate gives the column-0 key of every selected ban row, so ban actions
            // can work on several rows at once.
            HookLogAndBanMenus(vsplit, logMenu, miFilterProc, miClearFilter, miFilterIp, miClearIp, banMenu,
                delegate { return _banView.SelectedItems.Cast<ListViewItem>().Select(it => it.SubItems[0].Text).ToList(); });
        }

        // a list's context menu: lists do not refresh under an open menu, and a right click selects the row under it
        private ContextMenuStrip ListMenu(ListView lv)
        {
            ContextMenuStrip m = new ContextMenuStrip();
            // The flag is true from Opening to Closed; per the comment above, lists are not
            // refreshed while it is set, so rows do not move under an open menu.
            m.Opening += delegate { _menuOpen = true; };
            m.Closed += delegate { _menuOpen = false; };
            lv.ContextMenuStrip = m;
            HookList((DoubleBufferedListView)lv);
            return m;
        }

        /// <summary>
        /// Returns the created entry so a caller can keep it to enable, hide or change it later, as
        /// BuildLists does with the filter entries.
        /// </summary>
        private static ToolStripMenuItem MenuItem(ContextMenuStrip m, string text, Action act)
        {
            ToolStripMenuItem mi = new ToolStripMenuItem(text);
            mi.Click += delegate { act(); };
            m.Items.Add(mi);
            return mi;
        }

        private static string SelectedTag(ListView lv)
        {
            // Null when nothing is selected or when the first selected row's Tag is not a string.
            return lv.SelectedItems.Count > 0 ? lv.SelectedItems[0].Tag as string : null;
        }

        // the menu of a list of attackers (address in column 1; a failed login without an address names the computer instead)
        private void AttackerMenu(ListView lv, string why)
        {
            Func<string> ip = delegate
            {
                string a = SelIp(lv, 1);
                IPAddress parsed;
                return a != null && IPAddress.TryParse(a, out parsed) ? a : null;
            };
            ContextMenuStrip m = ListMenu(lv);
            // The why text (e.g. "Port scan") is passed to DoBan along with the default expiry.
            MenuItem(m, "Ban this IP", delegate { DoBan(ip(), _defaultBanExpiry, why); });
            MenuItem(m, "Who is this?", delegate { DoWhois(ip()); });
            MenuItem(m, "Whitelist (never ban)", delegate
            {
                string a = ip();
                // Stops when there is no address or when NeedAdmin returns true; only then is the
                // address whitelisted and the status bar told.
                if (string.IsNullOrEmpty(a) || NeedAdmin()) return;
                Whitelist(a);
                _stState.Text = a + " whitelisted - never banned automatically";
            });
            // Sets the log's address filter first, then switches the tree to the log page so the
            // filtered lines are what appears.
            MenuItem(m, "Show its lines in the log", delegate { string a = ip(); if (a != null) { SetLogIpFilter(a); SelectTree("log"); } });
            m.Items.Add(new ToolStripSeparator());
            MenuItem(m, "Copy", delegate { CopyRow(lv); });
            // Evaluated on every opening: each entry except the ones titled "Copy" and the
            // separators is enabled only when the row under it has a parseable address, so Copy
            // always works.
            m.Opening += delegate { foreach (ToolStripItem it in m.Items) if (it.Text != "Copy" && !(it is ToolStripSeparator)) it.Enabled = ip() != null; };
        }
    }
}
