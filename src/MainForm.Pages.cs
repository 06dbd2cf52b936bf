using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace WinFwView
{
    // Members only the pages' files use: Web / FTP / Failed Logins, VPN Users, the Firewall rules page and the adapter pages.
    public partial class MainForm
    {
        private bool _vpnAllowBusy;              // the Active Directory read of the VPN accounts is running
        private List<VpnSession> _vpnCache;      // who was connected at the last VPN page refresh
        private string _rulesIfType;             // the adapter's interface type the rules page is filtered to (null = all rules)
        private bool _rulesFetching;             // a full rule read is running
        private string _fillSig;                 // what the rules list was last filled from (RulesSig)
        private bool _configLoading;             // the adapter page's controls are being set up: no change events

        // runs on the UI thread once the window exists (from a worker thread)
        private void Post(Action a)
        {
            try { if (IsHandleCreated) BeginInvoke(a); } catch { }
        }

        // the row under the mouse (or the selected one when the menu came from the keyboard), -1 for none
        private static int RowIndexAt(ListView l)
        {
            ListViewItem it = l.GetItemAt(l.PointToClient(Cursor.Position).X, l.PointToClient(Cursor.Position).Y);
            if (it == null && l.SelectedItems.Count > 0) it = l.SelectedItems[0];
            return it != null ? it.Index : -1;
        }

        // what a row of this list is, for the "Ask AI about this ..." entry of its context menu
        private static string RowKind(ListView l)
        {
            switch (l.Tag as string)
            {
                case "log": return "event";
                case "bans": return "ban";
                case "scans": return "port scan";
                case "logins": return "failed login";
                case "web": return "web error";
                case "vpn": return "VPN connection";
                case "vpnallow": return "VPN account";
                case "ports": return "open port";
                case "conns": return "connection";
                case "rules": return "rule";
                default: return "entry";
            }
        }

        // A log of a kind that has no page of its own (no such server detected) belongs on the "Other" page.
        private bool WebKindHit(string kind)
        {
            return _webFilter == "Other" && !WebServers.Detect().Exists(w => w.Kind == kind);
        }

        // A folder that ordinary users can write to: a program there can be swapped by anyone who logs on.
        private static bool UserWritable(string path)
        {
            if (string.IsNullOrEmpty(path) || path == "Any" || path.IndexOf('\\') < 0) return false;
            string full = path.Replace('/', '\\');
            foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows })
            {
                string root = (Environment.GetFolderPath(f) ?? "").Replace('/', '\\').TrimEnd('\\');
                if (root.Length > 0 && full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) return false;
            }
            string l = full.ToLowerInvariant();
            return l.Contains("\\users\\") || l.Contains("\\appdata\\") || l.Contains("\\temp\\") || l.Contains("\\downloads\\") || l.Contains("\\programdata\\");
        }
    }
}
