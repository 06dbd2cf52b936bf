using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WinFwView
{
    // MainForm members that only the MCP / help / ban-edit / connections files use
    // (MainForm.McpSetup.cs, MainForm.McpDialog.cs, MainForm.AiContext.cs, MainForm.McpTools.cs, MainForm.Handlers.cs).
    public partial class MainForm
    {
        private bool _connBusy;                          // a connections / open-ports query is running
        private Action _connFill;                        // fills a list with the last query (PortsFill / ConnsFill) ...
        private ListView _connRowsView;                  // ... and the list it fills
        private System.Windows.Forms.Timer _ownerTimer;  // fills queued owner (whois) cells

        // colours of the finding severities, indexed like SevName: info, low, medium, high
        private static readonly Color[] SevColor = { Color.DimGray, Color.FromArgb(0, 90, 160), Color.FromArgb(200, 110, 0), Color.FromArgb(190, 0, 0) };

        private string _connWhy;                         // why the socket table could not be read (null = it could)

        // The socket table; a Windows API, so where it fails the list stays empty and the page says why
        private List<Conn> ReadConns()
        {
            // A successful read clears the earlier reason, so the "Not available" text disappears
            // again.
            try { var l = Connections.List(); _connWhy = null; return l; }
            catch (Exception ex) { _connWhy = "the connection table cannot be read here (" + ex.GetType().Name + ")"; return new List<Conn>(); }
        }

        // Open Ports: the last query, shown by FillConns through PortsFill (protocol, port, program, path)
        private void PortItems(List<Conn> list)
        {
            // The fill and its target list are set together, so FillConns always shows the last
            // query in the list it belongs to.
            _connFill = new PortsFill { list = list, owner = this }.Apply; _connRowsView = _portsView;
        }

        // Connections: the last query, shown by FillConns through ConnsFill (state, remote, host, owner, ports, protocol, program)
        private void ConnItems(List<Conn> list)
        {
            _connFill = new ConnsFill { list = list, owner = this }.Apply; _connRowsView = _connView;
        }

        // Shows the last query in its list (the fill keeps the scroll position, counts, and ends the query: _connBusy, Busy)
        private void FillConns()
        {
            if (_connFill == null) return;
            _connFill();
            ListView view = _connRowsView;
            if (view == _connView)
                foreach (ListViewItem it in view.Items)
                    if (it.SubItems[3].Text.Length == 0) ResolveOwnerCell(it, it.SubItems[1].Text, 3);
            // When the table could not be read, the count line shows the reason instead.
            if (_connWhy != null) SetViewCount(view == _portsView ? "Ports" : "Conns", "Not available: " + _connWhy);
        }

        // "Select columns" menu of a list (ColumnMenu): unticking a column hides it (width 0), ticking brings its width back
        private static ContextMenuStrip ColumnsMenu(ListView lv, Action<ListView> changed)
        {
            ContextMenuStrip menu = new ColumnMenu { lv = lv }.Menu();
            if (changed != null)
                foreach (ToolStripMenuItem mi in menu.Items) mi.CheckedChanged += delegate { changed(lv); };
            return menu;
        }

        // A ban key (address, "a-b" range, subnet) in its shortest form: address, CIDR or "lo-hi"
        private static string SpanText(string key)
        {
            byte[] lo, hi;
            // A key that does not parse as a range is returned unchanged.
            return ScanExceptions.ParseRange(key, out lo, out hi) ? Ipv6.RangeText(lo, hi) : key;
        }

        // Whether a rule's port list ("Any", "80,443", "5000-5010", ...) contains the port
        private static bool PortListMatches(string ports, int port)
        {
            // A null or empty list matches no port.
            if (string.IsNullOrEmpty(ports)) return false;
            foreach (string part in ports.Split(','))
            {
                string p = part.Trim();
                // "Any" or "*" in any part matches every port.
                if (p.Equals("Any", StringComparison.OrdinalIgnoreCase) || p == "*") return true;
                int dash = p.IndexOf('-'), lo, hi;
                // dash > 0 makes only "lo-hi" a range, so "-5" is parsed as a single number.
                // "5000-5010" matches 5005, and a reversed "10-5" matches nothing. Parts that do
                // not parse are skipped.
                if (dash > 0 ? int.TryParse(p.Substring(0, dash), out lo) && int.TryParse(p.Substring(dash + 1), out hi) && port >= lo && port <= hi
                             : int.TryParse(p, out lo) && lo == port) return true;
            }
            return false;
        }

        // Changes made to bans by hand, with the state before, so they can be put back: ban-changes.log in the data folder
        private static class UndoStore
        {
            /// <summary>
            /// The lock serialises appends from this process.
            /// </summary>
            static readonly object _lock = new object();
            static string LogPath { get { return Path.Combine(EngineSettings.AppDir, "ban-changes.log"); } }

            static void Write(string ip, string text)
            {
                // Each entry is local time, Windows user, address and text, tab-separated. A
                // failed write is ignored so the ban change itself still goes through.
                try { lock (_lock) File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + Environment.UserName + "\t" + ip + "\t" + text + Environment.NewLine); }
                catch { }
            }
            // a ban edit: the reason and length code it had before, and what was changed
            public static void LogBanEdit(string ip, string oldReason, string oldLength, string change)
            { Write(ip, change + "; before: reason \"" + oldReason + "\", length " + (string.IsNullOrEmpty(oldLength) ? "custom" : oldLength)); }
            public static void LogFact(string ip, string text) { Write(ip, text); }
        }

        // Help > Quick reference (text): rendered by RenderMarkdown
        private const string QuickRefMd =
@"# Quametix quick reference
Quametix shows the Windows Firewall live, bans attackers automatically and checks this computer's security.

## The window
- **Simple view / Full view**: toolbar button or View menu. Full view has the tree on the left: Log, Ban List, Port Scans, Failed Logins, Open Ports, Connections, Network Adapters, Firewall rules, Incidents, Reports.
- **Toolbar**: Pause stops the log view (everything is still recorded), Clear empties it, Allowed / Blocked / Dropped choose what the log shows, **Under Attack** closes the admin ports to the internet.
- Closing the window keeps Quametix in the notification area; **File > Exit Quametix** ends it.

## Log
- Right-click a line: **Make a rule**, **Edit the matching rule**, **Ban this IP**, **Block this program**, **Who is**, **Process info**, filter to this program or address.
- Right-click **Log** in the tree to filter by profile, adapter or LAN / internet.

## Bans and protection
- **Ban List > Add IP...** bans an address or a range; right-click a ban to edit, unban or whitelist it.
- **Security > Port-scan detection / Failed-login protection / Web & flood protection** set when Quametix bans by itself.
- **Whitelist (never ban)**: your offices, partners, monitoring.

## Rules and programs
- **Rules > New rule...**, double-click a rule to edit it; **IP address groups...** for named address lists.
- **Outbound > Block outbound on ...** makes Quametix ask once per program; **Allowed programs...** lists the decisions.

## Security
- **Security > Run security scan...**: tick findings, **Fix selected**.
- **Firewall changes...**: changes made outside Quametix. **Incident log (DORA)...** and **Reports...** for the records.
- **Help > AI access (MCP server)...** lets an AI client read this data (read-only).

## Keys
- **F1** help, **F5** refresh the rules.
";

        // Minimal Markdown for the help texts: # / ## headings, "- " bullets and **bold**
        private static void RenderMarkdown(RichTextBox box, string md)
        {
            IntPtr handle = box.Handle;   // the fonts only stick once the box has its window (Mono)
            box.Clear();
            // The bold font is used only for ** spans in body lines.
            Font body = box.Font, bold = new Font(box.Font, FontStyle.Bold);
            foreach (string raw in (md ?? "").Replace("\r", "").Split('\n'))
            {
                string line = raw;
                Font lineFont = body; float size = body.Size;
                // A subheading gets a blank line before it and is drawn 2 pt larger in bold; a top
                // heading is 6 pt larger.
                if (line.StartsWith("## ")) { line = line.Substring(3); lineFont = new Font(body.FontFamily, size + 2, FontStyle.Bold); box.AppendText("\n"); }
                else if (line.StartsWith("# ")) { line = line.Substring(2); lineFont = new Font(body.FontFamily, size + 6, FontStyle.Bold); }
                else if (line.StartsWith("- ")) line = "  •  " + line.Substring(2);
                // Odd-numbered parts lie between "**" pairs: "a **b** c" gives ["a ", "b", " c"],
                // with "b" in bold. An unmatched "**" makes the rest of the line bold.
                string[] parts = line.Split(new[] { "**" }, StringSplitOptions.None);
                for (int i = 0; i < parts.Length; i++)
                {
                    // An empty selection at the end makes SelectionFont apply to the text appended
                    // next.
                    box.SelectionStart = box.TextLength; box.SelectionLength = 0;
                    // Heading lines keep their heading font even inside ** spans.
                    box.SelectionFont = i % 2 == 1 && lineFont == body ? bold : lineFont;
                    box.AppendText(parts[i]);
                }
                box.AppendText("\n");
            }
            // Puts the caret back at the start.
            box.Select(0, 0);
        }
    }
}
