using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

namespace WinFwView
{
    // The window's shared fields, controls, constants and small helpers that several partial files use.
    public partial class MainForm
    {
        // the window talks to the Quametix Protection service when it runs; otherwise it protects in-process
        private static readonly bool _clientMode = EngineIpc.ServiceStatus() == ServiceControllerStatus.Running;

        internal const int DefaultScanGapSec = 60;     // default seconds between two probes of one scan; also the "last hour" window in minutes
        internal const int WaveLogins = 50;            // failed logins in the watch window that make a password-attack wave

        private static ToolTip _tips;            // made on first use: a ToolTip needs a display (the service has none)
        /// <summary>
        /// Created lazily, so code without a display never builds it.
        /// </summary>
        internal static ToolTip Tips { get { return _tips ?? (_tips = new ToolTip { AutoPopDelay = 30000, InitialDelay = 400, ReshowDelay = 100 }); } }

        // colours of allowed / denied / disabled rows
        internal static class FwColor
        {
            public static readonly Color Allow    = Color.FromArgb(0, 120, 0);
            public static readonly Color Deny     = Color.FromArgb(190, 0, 0);
            public static readonly Color Disabled = Color.Gray;
        }

        internal static bool IsDomainJoined()
        {
            try { return System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain() != null; }
            catch { return false; }      // workgroup, or not available
        }

        private IEngine _engine;
        private McpServer _mcp;
        private NotifyIcon _tray;

        // layout
        private SplitContainer _split;
        private TreeView _tree;
        private TabControl _protoTabs;
        private ToolStripItem[] _logTools;

        // the lists (BuildLists) and the panels that hold them
        private ListView _logView, _banView, _connView, _scanView, _portsView, _rulesView, _loginView, _webView, _vpnView, _vpnAllowView;
        private Panel _banPanel, _scanPanel, _loginPanel, _incPanel, _repPanel, _webPanel, _vpnPanel, _rulesPanel, _configPanel;
        private TextBox _banFilter, _scanFilter, _loginFilter;
        private Label _scanSummary, _scanFilterCount, _ftpHead, _vpnAllowHead;
        private ListView _hover;                 // the list under the mouse (not refreshed under it)

        // status bar
        private ToolStripStatusLabel _stLicense, _stBusy, _stState, _stCount, _stBans;

        // state
        private int _count;                      // events seen
        private bool _frozen;                    // log view paused (still recording)
        private bool _menuOpen;                  // a context menu is open: no refresh under it
        private bool _loadingColumns;            // column widths being applied: don't save
        private bool _simple;                    // simple view shown
        private bool _guardOn;                   // outbound guard blocks outbound on a profile
        private bool _promptShowing;             // an outbound prompt is on screen
        private bool _scanDirty;
        private bool _ifaceSpecificOnly;
        /// <summary>
        /// Decided once, when the window is constructed.
        /// </summary>
        private bool _isVpnServer = VpnUsers.IsVpnServer();
        private int _ruleFilter;                 // 0 all rules, 1 only Quametix rules, 2 hide Quametix rules
        private string _banSig;                  // what the ban list shows (skip refills when unchanged)
        private string _logIpFilter, _logProcFilter, _logNetFilter, _logDestFilter, _webFilter;
        private bool _treeQuiet;                 // selecting a tree node in code: don't open its page twice
        private bool _vpnBusy;                   // a VPN users read is running
        private Label _webHead;                  // the Web Server page's head: servers, watched logs, rule
        private List<VpnAllowed> _vpnAllowed;
        private DateTime _vpnAllowedAt = DateTime.MinValue;

        // security check
        private bool _chkBusy, _chkManual;
        private List<Finding> _chkList;
            // ---- members only the main-window core files use -------------------------------------------------

        internal const string RegKey = @"Software\Quametix";          // per-user view settings (HKCU)
        private const int LogHistoryMax = 30000;                        // events kept in the log history once it passes 32000
        private const string LookingUp = "looking up...";
        private const string DefaultBlockLabel = "(no rule - default block)";
        // the outbound prompt's "Allow:" durations (OutboundGuard.SetUntil keys) and their captions
        internal static readonly string[] ForKeys = { "always", "1h", "8h", "restart" };
        /// <summary>
        /// Parallel to ForKeys: the same index is the same choice, so both arrays keep one length
        /// and order.
        /// </summary>
        internal static readonly string[] ForTexts = { "always", "for 1 hour", "for 8 hours", "until the computer restarts" };
        // script hosts and download tools: signed by Microsoft, but what attackers use to pull down their code
        private static readonly HashSet<string> ScriptHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "powershell.exe", "powershell_ise.exe", "pwsh.exe", "cmd.exe", "mshta.exe", "certutil.exe", "bitsadmin.exe", "curl.exe",
          "wscript.exe", "cscript.exe", "regsvr32.exe", "ftp.exe", "tftp.exe" };
        // a version folder in a program's path: "app-5.1.4", "1.3.814", "v2.0"
        private static readonly Regex VerSeg = new Regex(@"^(app-|v)?\d+(\.\d+){1,3}$", RegexOptions.IgnoreCase);

        // how list cells with dates are read back
        private static class DateTimes
        {
            public const DateTimeStyles Styles = DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal;
        }

        // a row of an address map: the address it points at
        private sealed class MapRow
        {
            public string DestIp;
        }

        private ImageList _icons;
        private Font _boldLogFont;
        private Timer _flush, _watchdog, _ntTimer, _colSaveTimer, _loginHover, _webHover, _hoverTimer;
        private ToolStripStatusLabel _stFeed, _stFilter, _stFilterSep, _stView, _stViewSep;
        private ToolStripButton _btnPause, _btnAttack;
        private ToolStripMenuItem _obMenu;
        private volatile bool _polling;          // a log poll is running
        private bool _paused;                    // log view paused by the user (or while the mouse is on a list)
        private bool _hoverPaused;               // ... only while the mouse is on a list
        private bool _attackShown;               // Under Attack state the tray shows
        private int _ntSvcDown;                  // notification ticks the service was seen down
        private bool _ntSvcTold;
        private readonly object _promptMark = new object();
        private DateTime _lastPrompt = DateTime.MinValue;   // the user last worked on an outbound prompt
        private bool SplitterSet;                // the splitter is being moved by code

        // the splitter's share of the window width (left pane)
        private double SplitterShare()
        {
            // Returns 0 before layout or at zero width, avoiding a division by zero. Distance 300
            // of width 1200 gives 0.25.
            return _split == null || _split.Width <= 0 ? 0 : (double)_split.SplitterDistance / _split.Width;
        }

        // keeps the splitter where both panes stay on screen
        private void ClampSplitter()
        {
            // At least 60 px stay for the right pane. When the window is too narrow for that, the
            // splitter is left alone.
            int max = _split.Width - 60;
            if (max <= _split.Panel1MinSize || (_split.SplitterDistance >= _split.Panel1MinSize && _split.SplitterDistance <= max)) return;
            // Marks the move as made by code, so it is not taken for a user drag. The catch covers
            // the setter rejecting an out-of-range distance.
            SplitterSet = true;
            try { _split.SplitterDistance = Math.Max(_split.Panel1MinSize, Math.Min(_split.SplitterDistance, max)); }
            catch { }
            finally { SplitterSet = false; }
        }

        // how = 1 the user dragged it (kept from now on), 2 first layout of this user, 0 layout by code
        private void WriteSplitter(int how, double share)
        {
            // how 1 writes all three values, 2 only the share, 0 nothing.
            if (how == 1) RegSet("SplitterUser", 1);
            if (how != 0) RegSet("SplitterLeft", SplitterText(share));
            if (how == 1) RegSet("Splitter", _split.SplitterDistance);
        }
        /// <summary>
        /// Invariant culture, so "0.2500" reads back alike where the locale uses a decimal comma.
        /// </summary>
        internal static string SplitterText(double share) { return share.ToString("0.0000", CultureInfo.InvariantCulture); }

        // the stored default ban length: h/d/w/m = an hour, day, week, month, n = never; anything else = one week
        internal static char BanExpiryOf(int stored)
        {
            // Stored 100 ('d') stays 'd'; 0 or any other value becomes 'w'.
            return "hdwmn".IndexOf((char)stored) >= 0 ? (char)stored : 'w';
        }

        private void NeedElevation(Action change)
        {
            if (NeedAdmin()) return;
            change();
        }

        // Under Attack mode changed here: apply it now (the service applies it itself)
        private void RefreshPolicy()
        {
            // In client mode the service runs its own tick, so only the in-process engine ticks
            // here.
            if (!_clientMode) UnderAttack.Tick();
            UpdateAttackState();
        }

        private void RefreshTray(ToolStripMenuItem status)
        {
            status.Text = (UnderAttack.Active ? "UNDER ATTACK " + UnderAttack.UntilText + " - " : "")
                + _bans.Active.Count + " bans, " + _count + " events" + (_clientMode ? " - protection service" : "");
        }

        // the Allowed / Blocked / Dropped switches: what is switched off leaves the view and history now; new events follow the switches
        private void RefilterLog()
        {
            // The same test runs on the history and on the pending queue, so queued events do not
            // bring hidden kinds back; each list is locked on its own.
            Predicate<FwEvent> hidden = fe => !KindShown(fe.Action, _showAllowed, _showBlocked, _showDropped);
            lock (_logHistory) _logHistory.RemoveAll(hidden);
            lock (_queue) _queue.RemoveAll(hidden);
            RebuildLogView();
            UpdateStatus();
        }
        internal static bool KindShown(string action, bool allowed, bool blocked, bool dropped)
        {
            // Unknown actions are always shown.
            return action == "Allowed" ? allowed : action == "Blocked" ? blocked : action == "Dropped" ? dropped : true;
        }

        private void OnTabListMouseDown(object sender, MouseEventArgs e)
        {
            ListView lv = sender as ListView;
            if (lv == _logView && e.Button == MouseButtons.Left && lv.GetItemAt(e.X, e.Y) == null) ResumeLog();   // a click on empty space: back to live
        }

        // display only: the adapter's addresses are shown in / hidden from the log (the firewall is not changed)
        private void SetAdapterTracked(TreeNode node, bool tracked)
        {
            node.Checked = tracked;
            // node.Name holds ';'-separated addresses; empty entries are skipped and a null name
            // changes nothing.
            lock (_untrackedIps)
                foreach (string ip in (node.Name ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (tracked) _untrackedIps.Remove(ip);
                    else _untrackedIps.Add(ip);
                }
            node.ForeColor = tracked ? SystemColors.WindowText : Color.Gray;
        }

        // rules made before the rebrand ("WinFwView ...") get their Quametix names
        private void MigrateRuleNames()
        {
            // Locked against other rule renames. Only the old prefix is swapped; the rest of the
            // name is kept.
            lock (_ruleNameLock)
                foreach (FwRule r in FwApi.Rules())
                    if ((r.Name ?? "").StartsWith("WinFwView ", StringComparison.OrdinalIgnoreCase))
                        FwApi.RenameExact(r, "Quametix " + r.Name.Substring("WinFwView ".Length));
        }

        private void ShowSecurityLogStatus(string status, bool problem, bool quiet)
        {
            // With no problem the status line is left unchanged.
            if (!problem) return;
            _stState.Text = status + " - new firewall events are lost";
            // Enlarging the log needs admin rights, so quiet or unelevated runs only show the
            // status.
            if (quiet || !_elevated) return;
            if (MessageBox.Show(this, status + "\n\nThe Security log is full: Windows drops new firewall events, so Quametix sees nothing new.\n\nEnlarge the log to 512 MB now?",
                    "Security log", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            string done = FirewallLog.EnsureSecurityLogSize();
            // A null result means nothing had to change.
            _stState.Text = done ?? "the Security log is large enough already";
        }

        // the port scans the engine kept from earlier runs (scans.tsv) fill the Port Scans page once the window exists, oldest first
        private void ShowHistory()
        {
            ProtectionEngine eng = _engine as ProtectionEngine;
            // Only an in-process engine holds earlier scans; in client mode nothing is replayed.
            if (eng == null) return;
            // Replayed as history so no ban refresh runs per scan; the summary is refreshed once
            // after.
            foreach (ScanInfo s in eng.RecentScans) AddScan(s, true);
            RefreshScanSummary();
        }

        // what the outbound prompt's "Who is" says about the other end and the program
        private string MakeIdentityNote(FwEvent fe, Signature.Status sig, string host, string path)
        {
            // Local and loopback destinations are not looked up.
            bool local = IsLan(fe.DstIp) || IsLoopback(fe.DstIp);
            string owner = local ? "your local network" : Whois.Owner(fe.DstIp, true), country = local ? "" : Whois.Country(fe.DstIp);
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(host)) parts.Add(host);
            // An empty owner means the lookup has not finished; a later click shows it.
            parts.Add(owner.Length > 0 ? owner : LookingUp + " (click again)");
            if (country.Length > 0) parts.Add(country);
            return fe.DstIp + ": " + string.Join("  -  ", parts.ToArray()) + "\n" + (string.IsNullOrEmpty(path) ? "" : Path.GetFileName(path) + ": ")
                + (sig == Signature.Status.Valid ? "digitally signed" : sig == Signature.Status.Invalid ? "signature not trusted" : "not signed");
        }

        // what the AI is told about an outbound prompt: the program, then where it wants to go
        private string ChatContext(FwEvent fe, string program)
        {
            bool lan = IsLan(fe.DstIp) || IsLoopback(fe.DstIp);
            // The port is left out when it is 0; local destinations get no address context.
            return program + "\nDestination: " + fe.DstIp + (fe.DstPort > 0 ? ":" + fe.DstPort : "") + " (" + fe.Protocol + ") - " + (lan ? "local network" : "internet")
                + "\n" + IpContext(lan ? "" : fe.DstIp);
        }
    }
}
