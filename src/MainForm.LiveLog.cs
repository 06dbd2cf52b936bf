/*
 * Builds and drives the live firewall log and the main window's server and adapter menus. Firewall
 * events arrive on a background thread in OnFwEvent, which feeds the engine, applies the display
 * filters, queues outbound-guard prompts and appends each kept event to a recent-text buffer, the
 * full history and a pending queue. A 200 ms UI timer started in StartUp drains that queue through
 * FlushQueue into the visible list. Draining stops while the view is frozen by hovering, a
 * selection, an open menu, the Pause button or scrolling away from the bottom. RebuildLogView
 * re-renders the list from history whenever a filter changes, and clears the pending queue so no
 * event is added twice.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Net;
using System.ServiceProcess;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

namespace WinFwView
{
  public partial class MainForm : Form
  {
    /// <summary>
    /// Creates a hidden details list whose Tag names its column layout. Columns named Process,
    /// Destination, Source, Reason, Remote or Local start 180 px wide and all others 80 px.
    /// Hovering sets the hover flag only when the list was not already paused, which is how a
    /// Pause-button pause is told apart from a hover pause.
    /// </summary>
    ListView MakeList(string tag, params string[] cols)
    {
      ListView lv = new DoubleBufferedListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, Visible = false, Tag = tag };   // tag = column-layout key
      foreach (string c in cols) lv.Columns.Add(c, (c=="Process"||c=="Destination"||c=="Source"||c=="Reason"||c=="Remote"||c=="Local") ? 180 : 80);
      lv.MouseEnter += delegate { if (!_paused) _paused = _hoverPaused = true; };   // pause while hovering so tooltips/rows don't move
      lv.MouseLeave += (s, e) => { if (_hoverPaused) _paused = _hoverPaused = false; ResumeLog(); };   // a pause from the Pause button stays
      lv.MouseDown += OnTabListMouseDown;
      EnableCopy(lv);
      return lv;
    }

    /// <summary>
    /// SaveTop and RestoreTop form a pair that keeps the scroll position across a refill.
    /// RestoreTop ignores index 0 and any index past the end, so a saved top of 120 with only 100
    /// rows left does nothing, and errors from setting TopItem are swallowed.
    /// </summary>
    static int SaveTop(ListView lv) { return lv.TopItem != null ? lv.TopItem.Index : 0; }
    static void RestoreTop(ListView lv, int top) { try { if (top > 0 && top < lv.Items.Count) lv.TopItem = lv.Items[top]; } catch { } }
    /// <summary>
    /// Switches tabs by visibility alone. The incident and report panels are null-checked because
    /// they may not exist yet, and a few tabs refresh their data as they appear. _curView is set
    /// before ShowViewCount so the status strip shows the count for the new tab.
    /// </summary>
    void Show(string which)
    {
      _logView.Visible = which == "Log"; _banPanel.Visible = which == "Bans";
      _connView.Visible = which == "Conns"; _scanPanel.Visible = which == "Scans"; _loginPanel.Visible = which == "Logins"; if (_incPanel != null) _incPanel.Visible = which == "Incidents"; if (_repPanel != null) _repPanel.Visible = which == "Reports"; _vpnPanel.Visible = which == "Vpn"; _webPanel.Visible = which == "Web";
      if (which == "Web") { RebuildWebView(); UpdateWebHead(); }
      if (which == "Vpn") { _vpnAllowedAt = DateTime.MinValue; RefreshVpn(); }
      if (which == "Logins") FitColumns(_loginView, false);
      if (which == "Scans") RefreshScanSummary();
      _portsView.Visible = which == "Ports"; _rulesPanel.Visible = which == "Rules"; _configPanel.Visible = which == "Config";
      _curView = which;
      ShowViewCount();
      UpdateFilterStatus();
      ShowSimplePage(which);
    }
    /// <summary>
    /// Stores the count text per view but repaints the status field only for the current view, so
    /// tabs in the background can update their counts without flicker.
    /// </summary>
    void SetViewCount(string view, string txt) { _viewCount[view] = txt; if (view == _curView) ShowViewCount(); }
    void ShowViewCount()
    {
      // Returns early when called before the status strip has been built.
      if (_stView == null) return;
      string t; _viewCount.TryGetValue(_curView, out t);
      _stView.Text = t ?? "";
      _stViewSep.Visible = !string.IsNullOrEmpty(t);
    }
    /// <summary>
    /// Builds a fresh menu on each call, so check marks and the Pause/Resume label always match the
    /// current state. Each hide option saves itself to the registry and rebuilds the log from
    /// history, so lines that are already shown get filtered too.
    /// </summary>
    ContextMenuStrip ServerMenu()
    {
      ContextMenuStrip m = new ContextMenuStrip();
      var loop = new ToolStripMenuItem("Hide loopback (127.0.0.1 / ::1)") { Checked = _hideLoopback, CheckOnClick = true };
      loop.CheckedChanged += (s, e) => { _hideLoopback = loop.Checked; RegSet("HideLoopback", _hideLoopback ? 1 : 0); RebuildLogView(); };
      var lan = new ToolStripMenuItem("Hide LAN-to-LAN traffic") { Checked = _hideLan, CheckOnClick = true };
      lan.CheckedChanged += (s, e) => { _hideLan = lan.Checked; RegSet("HideLan", _hideLan ? 1 : 0); RebuildLogView(); };
      m.Items.Add(loop); m.Items.Add(lan);
      var banExp = new ToolStripMenuItem("Default ban duration");       // how long a manual ban lasts
      foreach (string[] bd in new[] { new[] { "One Day", "d" }, new[] { "One Week", "w" }, new[] { "Never", "n" } })
      {
        // Keeps the first letter of the code, d, w or n. It is captured per loop pass, so each
        // Click handler stores its own value.
        char exp = bd[1][0];
        var mi = new ToolStripMenuItem(bd[0]) { Checked = _defaultBanExpiry == exp };
        mi.Click += (s, e) => { _defaultBanExpiry = exp; RegSet("DefaultBanExpiry", (int)exp); };
        banExp.DropDownItems.Add(mi);
      }
      m.Items.Add(banExp);
      m.Items.Add(new ToolStripSeparator());
      m.Items.Add("Clear log", null, (s, e) => { _logView.Items.Clear(); lock (_logHistory) _logHistory.Clear(); _count = 0; UpdateStatus(); });      // wipes view + backup
      m.Items.Add(_frozen ? "Resume log view (back to live)" : "Pause log view", null, (s, e) => TogglePause());
      m.Items.Add(new ToolStripSeparator());
      m.Items.Add("Export rules...", null, (s, e) => ExportRules());
      m.Items.Add("Import rules...", null, (s, e) => ImportRules());
      m.Items.Add("Add Remote System...", null, (s, e) => MessageBox.Show("Remote administration of other machines is planned for a later version.", "Add Remote System"));
      return m;
    }
    /// <summary>
    /// Builds the adapter menu from the tree node. Node.Name holds the adapter's IPs separated by
    /// ';', and the live interface is looked up by exact name. When no interface matches, only the
    /// stored addresses are listed.
    /// </summary>
    ContextMenuStrip AdapterMenu(TreeNode node)
    {
      ContextMenuStrip m = new ContextMenuStrip();
      var track = new ToolStripMenuItem("Show this adapter's traffic in the log") { Checked = node.Checked, CheckOnClick = true, ToolTipText = "Display only. Untick to HIDE this adapter's packets from the Log (e.g. loopback noise).\nThe firewall keeps allowing/blocking exactly as before; port-scan detection keeps running." };
      track.CheckedChanged += (s, e) => SetAdapterTracked(node, track.Checked);
      m.Items.Add(track);
      string[] ips = (node.Name ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
      string name = node.Text; int sp = name.IndexOf("  ("); if (sp > 0) name = name.Substring(0, sp);      // the adapter's NAME is the tree text up to "  ("
      NetworkInterface ni = null;
      try { foreach (NetworkInterface x in NetworkInterface.GetAllNetworkInterfaces()) if (x.Name == name) { ni = x; break; } } catch { }
      StringBuilder details = new StringBuilder();
      Font mono = new Font("Consolas", 9.5f);   // monospace for alignment
      Action<string> head = delegate (string t) { var hi = new ToolStripMenuItem(t) { Enabled = false }; hi.Font = new Font(hi.Font, FontStyle.Bold); m.Items.Add(hi); };
      // Each detail row both becomes a disabled menu line and goes into the text used by "Copy all
      // details" and the AI question.
      Action<string, string> row = delegate (string k, string v) { details.AppendLine(k + v); var ri = new ToolStripMenuItem(k + v) { Enabled = false }; ri.Font = mono; m.Items.Add(ri); };
      if (ni == null) { head("Addresses"); foreach (string ip in ips) row("  ", ip); }
      else
      {
        string profile = NetProfile.ProfileOf(ni.Name);   // Domain / Private / Public
        // Works in whole units. For example 2,500,000,000 bit/s shows as "2 Gbps", 100,000,000
        // shows as "100 Mbps", and an unknown or zero speed shows nothing.
        string speed = ni.Speed > 0 ? (ni.Speed >= 1000000000L ? (ni.Speed / 1000000000L) + " Gbps" : (ni.Speed / 1000000L) + " Mbps") : "";
        head(ni.Name + "  -  " + ni.NetworkInterfaceType + (profile.Length > 0 ? ", " + profile + " profile" : "") + (speed.Length > 0 ? ", " + speed : ""));
        details.AppendLine(ni.Name + " (" + ni.Description + ")");
        IPInterfaceProperties ip2 = null; try { ip2 = ni.GetIPProperties(); } catch { }
        try { byte[] mac = ni.GetPhysicalAddress().GetAddressBytes(); if (mac.Length > 0) row("  MAC      ", string.Join("-", Array.ConvertAll(mac, b => b.ToString("X2")))); } catch { }
        if (ip2 != null)
        {
          var v4 = new List<UnicastIPAddressInformation>(); var v6 = new List<UnicastIPAddressInformation>();
          foreach (UnicastIPAddressInformation u in ip2.UnicastAddresses) { if (u.Address.AddressFamily == AddressFamily.InterNetwork) v4.Add(u); else if (u.Address.AddressFamily == AddressFamily.InterNetworkV6) v6.Add(u); }
          head("IPv4");
          if (v4.Count == 0) m.Items.Add(new ToolStripMenuItem("  (none)") { Enabled = false });
          foreach (UnicastIPAddressInformation u in v4)
          {
            int bits = 0; try { if (u.IPv4Mask != null) foreach (byte b in u.IPv4Mask.GetAddressBytes()) for (int k = 0; k < 8; k++) if ((b & (0x80 >> k)) != 0) bits++; } catch { }
            row("  Address  ", u.Address.ToString() + (bits > 0 ? "/" + bits : ""));
          }
          try { foreach (GatewayIPAddressInformation g in ip2.GatewayAddresses) if (g.Address.AddressFamily == AddressFamily.InterNetwork) row("  Gateway  ", g.Address.ToString()); } catch { }
          try { foreach (IPAddress dns in ip2.DnsAddresses) if (dns.AddressFamily == AddressFamily.InterNetwork) row("  DNS      ", dns.ToString()); } catch { }
          if (!string.IsNullOrEmpty(ip2.DnsSuffix)) row("  Domain   ", ip2.DnsSuffix);
          head("IPv6");
          if (v6.Count == 0) m.Items.Add(new ToolStripMenuItem("  (none)") { Enabled = false });
          foreach (UnicastIPAddressInformation u in v6)
          {
            string a = u.Address.ToString(); int pct = a.IndexOf('%'); if (pct >= 0) a = a.Substring(0, pct);   // drop the zone id
            // Addresses in fc00::/7 are classed as unique-local. A first byte of 0xfd gives 0xfd &
            // 0xfe = 0xfc.
            string kind = u.Address.IsIPv6LinkLocal ? "link-local" : ((u.Address.GetAddressBytes()[0] & 0xfe) == 0xfc) ? "unique-local" : "global";
            try { if (u.SuffixOrigin == SuffixOrigin.Random) kind += ", temporary"; } catch { }
            row("  " + kind.PadRight(21), a);
          }
        }
      }
      if (details.Length > 0)
      {
        m.Items.Add(new ToolStripSeparator());
        string all = details.ToString();
        // The details are copied into a string once, when the menu is built, so the copied text
        // matches what the menu shows.
        m.Items.Add(new ToolStripMenuItem("Copy all details", null, (s, e) => { try { Clipboard.SetText(all); } catch { } }));
      }
      // Filters on the adapter's first address only. With no addresses the empty string clears the
      // filter instead.
      m.Items.Add(new ToolStripMenuItem("Show log for this adapter only", null, (s, e) => SetLogIpFilter(ips.Length > 0 ? ips[0] : "")));
      string adCtx = details.ToString();   // name + MAC + profile + addressing - what AI sees about this adapter
      m.Items.Add(new ToolStripMenuItem("Ask AI about this adapter", null, (s, e) => AskAi("Is this network adapter \"" + node.Text + "\" (" + (node.Checked ? "shown in" : "hidden from") + " my traffic log) set up safely, and is anything unusual?", adCtx, null)));
      return m;
    }

    /// <summary>
    /// Starts the flush timer before _log.Start, so events arriving from the moment the log starts
    /// are drained into the view. Slow work such as audit enabling, rule refresh, the security-log
    /// check and LAN-rule repair runs on background threads so the window shows at once.
    /// </summary>
    void StartUp()
    {
      _flush = new Timer { Interval = 200 }; _flush.Tick += FlushQueue; _flush.Tick += LiveRefresh; _flush.Start();
      _stState.Text = "starting...";
      ProblemReport.Attach(this, () => _simple ? "Simple view" : "Full view",
        delegate { ShowFromTray(null); });
      FetchRulesAsync();
      new Thread(delegate () { try { if (_elevated) FirewallLog.EnableAudit(); } catch { } try { _rules.Refresh(); } catch { } }) { IsBackground = true }.Start();
      if (!_elevated) _stState.Text = "Viewer mode (read-only) - run as administrator to make changes";
      try { _log.Start(); } catch (Exception ex) { _stState.Text = "log error: " + ex.Message; }
      UpdateStatus();
      _watchdog = new Timer { Interval = 3000 }; _watchdog.Tick += Watchdog; _watchdog.Start();
      new Thread(delegate () { CheckSecurityLog(true); }) { IsBackground = true }.Start();
      if (_elevated && RegInt("RebrandV1", 0) == 0)      // one-time: rename the rules left over from before the rebrand
      {
        // The flag is written before the migration thread runs, so a migration that fails is not
        // tried again on the next start.
        RegSet("RebrandV1", 1);
        new Thread(delegate () { try { MigrateRuleNames(); _rules.Refresh(); } catch { } }) { IsBackground = true }.Start();
      }
      if (RegInt("ScanDone", 0) == 0)
      {
        RegSet("ScanDone", 1);               // scan once per install, at startup
        // A one-shot 4 s delay that stops and disposes itself on its first tick, so the first scan
        // starts after the window has settled.
        var st = new Timer { Interval = 4000 };
        st.Tick += delegate { st.Stop(); st.Dispose(); StartBackgroundCheck(false); };
        st.Start();
      }
      if (_elevated)
      {
        new Thread(delegate ()
        {
          _guard.UpdateLanRules();
          int fixedRules = _guard.RepairRules();
          if (fixedRules > 0)
          {
            // The count is reported through BeginInvoke because this runs off the UI thread. The
            // catch covers a form that has already closed.
            try { BeginInvoke((Action)delegate { _stState.Text = "Repaired " + fixedRules + " outbound rule(s) Windows had fixed for the wrong program."; }); }
            catch { }
          }
        }) { IsBackground = true }.Start();
        System.Threading.Timer lanTimer = null;
        // Created disarmed (Infinite), so it never fires on its own. Each address change re-arms
        // it for 8 s, so a burst of changes leads to a single LAN-rule update 8 s after the last
        // one.
        lanTimer = new System.Threading.Timer(delegate (object st)
        {
          try { _guard.UpdateLanRules(); } catch { }
        }, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        NetworkAddressChangedEventHandler networkChanged = delegate { try { lanTimer.Change(8000, System.Threading.Timeout.Infinite); } catch { } };   // a new VPN/LAN range shouldn't wait
        NetworkChange.NetworkAddressChanged += networkChanged;
      }
      if (RegInt("McpOn", 0) != 0)   // AI / MCP bridge: opt-in
      {
        SetupMcp();
        string tok = RegStr("McpToken", "");
        // A token is generated only once and then saved, so clients keep the same token across
        // restarts.
        if (string.IsNullOrEmpty(tok)) { tok = McpServer.NewToken(); RegSet("McpToken", tok); }
        string err = _mcp.Start(RegInt("McpPort", 8731), tok, RegStr("McpHost", "127.0.0.1"));
        if (err != null) _stState.Text = "AI access: " + err;
        SyncMcpFirewall();
        // This final status replaces any error text written just above.
        _stState.Text = err == null ? "AI (MCP) server on " + _mcp.BindHost + ":" + _mcp.Port : "MCP server failed: " + err;
      }
    }

    /// <summary>
    /// The engine sees every event first; only after that do the Allowed/Blocked/Dropped toggles,
    /// the loopback, LAN and per-adapter filters decide whether the event is logged. Events dropped
    /// here never reach history, the recent buffer or Alerts.
    /// </summary>
    void OnFwEvent(FwEvent fe)   // background thread - keep light
    {
      _engine.Observe(fe);       // fed with every event, before any display filter
      if (fe.Action == "Allowed" && !_showAllowed) return;
      if (fe.Action == "Blocked" && !_showBlocked) return;
      if (fe.Action == "Dropped" && !_showDropped) return;
      if (_hideLoopback && (IsLoopback(fe.SrcIp) || IsLoopback(fe.DstIp))) return;
      if (_hideLan && IsLan(fe.SrcIp) && IsLan(fe.DstIp)) return;
      lock (_untrackedIps) { if (_untrackedIps.Contains(fe.SrcIp) || _untrackedIps.Contains(fe.DstIp)) return; }   // adapter's traffic hidden from the log
      // Queues a prompt only for outbound non-allowed traffic from a named program that the guard
      // has not yet decided. Trusted names are auto-healed instead of being asked about.
      if (_guardOn && fe.Action != "Allowed" && string.Equals(fe.Direction, "Outbound", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(fe.Process) && fe.Process != "-" && !_guard.IsDecided(fe.Process, fe.DstIp))
      {
        if (_guard.IsTrustedName(fe.Process)) _guard.AutoHeal(fe.Process);
        else
        {
          // _asking stays set until ShowNextOutboundPrompt removes the program, so repeated hits
          // queue only one event per program.
          lock (_asking) { if (_asking.Add(fe.Process)) _askQueue.Enqueue(fe); }   // one prompt per program
        }
      }
      fe.Rule = _rules.Name(fe.FilterId);
      // Allowed hits on system, pre-filter or unknown rules are all shown under one "(allowed)"
      // label.
      if (fe.Action == "Allowed" && (fe.Rule == "(system)" || fe.Rule.IndexOf("pre-filter", StringComparison.OrdinalIgnoreCase) >= 0 || !IsKnownRuleName(fe.Rule))) fe.Rule = "(allowed)";
      if (fe.Action != "Allowed" && (_bans.IsBanned(fe.SrcIp) || _bans.IsBanned(fe.DstIp) || (fe.Rule != null && fe.Rule.StartsWith("Quametix Ban ", StringComparison.OrdinalIgnoreCase)))) fe.FromBannedIp = true;
      // Applies only to non-IPsec events (Kind null). The raw Windows filter name is kept in
      // WinFilter, and Alerts uses it before the display label.
      if (fe.Action != "Allowed" && fe.Kind == null && !string.IsNullOrEmpty(fe.Rule) && !IsKnownRuleName(fe.Rule))
      { fe.WinFilter = fe.Rule; fe.Rule = DefaultBlockLabel; }   // the default-deny drop
      // Keeps the newest 2000 text lines. At 2001 entries the oldest one is removed.
      lock (_recentLock) { _recentLog.Add(fe.Time.ToString("yyyy-MM-dd HH:mm:ss") + "  " + LogLine(fe)); if (_recentLog.Count > 2000) _recentLog.RemoveRange(0, _recentLog.Count - 2000); }
      if (Alerts.Active && fe.Kind == null)   // rule hits go to IT staff via Alerts
      {
        try { Alerts.RuleHit(fe.WinFilter ?? fe.Rule, fe); } catch { }
      }
      // History is unfiltered by the log filter and is trimmed from its oldest end. It is the
      // source for RebuildLogView.
      lock (_logHistory) { _logHistory.Add(fe); if (_logHistory.Count > 32000) _logHistory.RemoveRange(0, _logHistory.Count - LogHistoryMax); }
      // Handed to FlushQueue, which drains it on the UI thread.
      lock (_queue) _queue.Add(fe);
    }

    void FlushQueue(object s, EventArgs e)
    {
      // Freeze the live list while the user is reading/selecting; resume on selection clear or when they scroll back to the bottom.
      bool wantFrozen = _logView.Visible && (_paused || _menuOpen || _logView.SelectedItems.Count > 0 || !WasAtBottom(_logView));
      // Refreshes the live UI when the frozen state flips and also on every tick while frozen.
      if (wantFrozen != _frozen || wantFrozen) { _frozen = wantFrozen; RefreshLiveUi(); }
      if (wantFrozen)
      {
        // While frozen the pending queue keeps only its newest 8000 events. For example, 9000
        // pending loses the oldest 1000, and those events survive only in history.
        lock (_queue) { if (_queue.Count > 8000) _queue.RemoveRange(0, _queue.Count - 8000); }
        return;                          // history keeps growing; the visible list stays frozen
      }
      List<FwEvent> batch;
      // Copies and clears under the lock, so the background thread can keep adding while the batch
      // is rendered.
      lock (_queue) { if (_queue.Count == 0) return; batch = new List<FwEvent>(_queue); _queue.Clear(); }
      if (!_logView.Visible)             // tab not shown: keep history, skip the UI work, but still count what arrived
      {
        // The total still counts events that arrive while another tab is shown, even though none
        // of them are rendered.
        _count += batch.Count;
        UpdateStatus();
        return;
      }
      _logView.BeginUpdate();
      foreach (FwEvent fe in batch)
      {
        // The text/IP log filter is applied only at display time, and _count still includes events
        // that were skipped.
        if (!MatchesLogFilter(fe)) continue;
        _logView.Items.Add(MakeLogItem(fe));
      }
      while (_logView.Items.Count > 5000) _logView.Items.RemoveAt(0);
      _logView.EndUpdate();
      // Scrolls to the newest row unless paused. The list itself is capped at its last 5000 rows.
      if (!_paused && _logView.Items.Count > 0) { _logView.EnsureVisible(_logView.Items.Count - 1); ((DoubleBufferedListView)_logView).ScrollToBottom(); }
      _count += batch.Count;
      UpdateStatus();
    }

    /// <summary>
    /// Colours a row by kind. IPsec rows are red when failed, orange when weak and teal otherwise.
    /// Other rows are orange and bold when their line did not parse (RawLine set), and green or red
    /// by action otherwise.
    /// </summary>
    ListViewItem MakeLogItem(FwEvent fe)
    {
      var row = new ListViewItem(new string[] { LogLine(fe), fe.Time.ToString("yyyy/MM/dd HH:mm:ss") });
      // The bold font is created once from the list font and shared by every highlighted row.
      if (_boldLogFont == null) _boldLogFont = new Font(_logView.Font, FontStyle.Bold);
      if (fe.Kind == "ipsec")
      {
        row.ForeColor = fe.Failed ? FwColor.Deny : (fe.Weak ? Color.DarkOrange : Color.FromArgb(0, 110, 130));   // failed IKE = red
        if (fe.Failed || fe.Weak) row.Font = _boldLogFont;
        row.ImageIndex = fe.Failed ? 1 : 0;                       // plain negotiations share the allow icon; failures carry the deny icon + red
      }
      else
      {
        row.ForeColor = (fe.RawLine != null) ? Color.DarkOrange : (fe.Action == "Allowed" ? FwColor.Allow : FwColor.Deny);   // unparsed = attention
        if (fe.RawLine != null) row.Font = _boldLogFont;
        row.ImageIndex = (fe.Action == "Allowed") ? 0 : 1;
      }
      // The event object rides on the row so later handlers can reach all of its fields.
      row.Tag = fe;
      return row;
    }

    // Rebuild the visible log from the full history (used when switching to the Log tab so nothing
    // that arrived while it was grey shows up missing). Writes the tail's last 5000 MATCHING lines.
    void RebuildLogView()
    {
      List<FwEvent> snapshot;
      // Copies the history under the lock and does the filtering outside it, so OnFwEvent is not
      // blocked.
      lock (_logHistory) snapshot = new List<FwEvent>(_logHistory);
      var vis = new List<FwEvent>();
      // Walks backwards so the newest 5000 matches are kept, then reverses them back into time
      // order.
      for (int i = snapshot.Count - 1; i >= 0 && vis.Count < 5000; i--)
        if (MatchesLogFilter(snapshot[i])) vis.Add(snapshot[i]);
      vis.Reverse();
      lock (_queue) _queue.Clear();              // those events are in the view already - don't double-process them
      _logView.BeginUpdate();
      _logView.Items.Clear();
      foreach (FwEvent fe in vis) _logView.Items.Add(MakeLogItem(fe));
      _logView.EndUpdate();
      ResumeLog();                                // shows the end and resumes live updates
    }

    void SetLogIpFilter(string ip)
    {
      // Both empty and "-" clear the filter; any other value becomes the active IP filter.
      _logIpFilter = string.IsNullOrEmpty(ip) || ip == "-" ? null : ip;
      RebuildLogView();
      UpdateFilterStatus();
      _stState.Text = _logIpFilter != null ? _logView.Items.Count + " lines" : "";
    }

    void UpdateGuardState()
    {
      // The guard counts as on when any one of the three profiles blocks outbound traffic.
      _guardOn = OutboundGuard.IsProfileBlockingOutbound("domain") || OutboundGuard.IsProfileBlockingOutbound("private") || OutboundGuard.IsProfileBlockingOutbound("public");
      _stState.Text = _guardOn ? "outbound guard ON - will ask per program" : "outbound guard off";
    }

    /// <summary>
    /// Handles at most one queued event per call. Events that a rule has already answered are
    /// discarded silently.
    /// </summary>
    void ShowNextOutboundPrompt()        // always on the UI thread
    {
      if (_promptShowing || !_guardOn) return;
      FwEvent fe = null;
      lock (_asking) { if (_askQueue.Count > 0) fe = _askQueue.Dequeue(); }
      if (fe == null) return;
      if (_guard.IsDecided(fe.Process, fe.DstIp))   // answered by a rule since this queued
      {
        lock (_asking) _asking.Remove(fe.Process);
        return;
      }
      if (_guard.AdoptIfAllowed(fe.Process))        // an existing rule already answers this prompt
      {
        lock (_asking) _asking.Remove(fe.Process);
        return;
      }
      // try/finally clears the flag even if the prompt throws, so later prompts are not blocked.
      _promptShowing = true;              // never two on the desktop at once
      try
      {
        // Maps each answer to a guard call. When the allow call returns false, the refusal is
        // shown and SetUntil is skipped. "allver", "block" and "ignore" set no time limit.
        switch (OutboundPrompt(fe))
        {
          case "allver":
            if (!_guard.TrustName(fe.Process)) _stState.Text = "lsass holds the sign-in credentials - Quametix never lets it reach the internet.";
            break;
          case "all":
            if (!_guard.Allow(fe.Process)) { _stState.Text = "lsass holds the sign-in credentials - Quametix never lets it reach the internet."; break; }
            _guard.SetUntil(fe.Process, _promptFor); break;
          case "lan":
            _guard.AllowLan(fe.Process);
            _guard.SetUntil(fe.Process, _promptFor); break;
          case "ip":
            if (!_guard.AllowIp(fe.Process, fe.DstIp)) { _stState.Text = "lsass holds the sign-in credentials - Quametix never lets it reach the internet."; break; }
            _guard.SetUntil(fe.Process, _promptFor); break;
          case "certs":
            if (!_guard.AllowCerts(fe.Process, fe.DstPort == 443)) { _stState.Text = "lsass holds the sign-in credentials - Quametix never lets it reach the internet."; break; }
            _guard.SetUntil(fe.Process, _promptFor); break;
          case "block":
            _guard.Block(fe.Process); break;
          case "ignore":
            _guard.Ignore(fe.Process); break;
        }
        // Removing the program lets a later hit queue it again. An answer that matches no case
        // simply ends up here.
        lock (_asking) _asking.Remove(fe.Process);
      }
      finally { _promptShowing = false; }
    }

    /// <summary>
    /// Selects the file in Explorer when it exists, otherwise opens its folder when that exists.
    /// All errors are swallowed.
    /// </summary>
    static void OpenInExplorer(string path)
    {
      try
      {
        if (!string.IsNullOrEmpty(path) && File.Exists(path)) Process.Start("explorer.exe", "/select,\"" + path + "\"");       // highlight the file
        else { string d = string.IsNullOrEmpty(path) ? null : Path.GetDirectoryName(path); if (!string.IsNullOrEmpty(d) && Directory.Exists(d)) Process.Start("explorer.exe", "\"" + d + "\""); }
      } catch { }
    }

    // the file's own description and company (product name as a fallback)
    static string FileDescLine(string path)
    {
      // Joins the description and company with "  -  ". The product name is used only when both
      // are empty, and a missing file or any read error gives "".
      try
      {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "";
        FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(path);
        List<string> parts = new List<string>();
        if (!string.IsNullOrEmpty(fvi.FileDescription)) parts.Add(fvi.FileDescription.Trim());
        if (!string.IsNullOrEmpty(fvi.CompanyName)) parts.Add(fvi.CompanyName.Trim());
        if (parts.Count == 0 && !string.IsNullOrEmpty(fvi.ProductName)) parts.Add(fvi.ProductName.Trim());
        return string.Join("  -  ", parts.ToArray());
      }
      catch { return ""; }
    }

    // who signed the file: catalog-signed or embedded. "" = no signer found (or unreadable); signed = the signature verified
    static string SignerName(string path, out bool signed)
    {
      // Catalog or Authenticode verification is tried first, and only a success there sets signed.
      // Otherwise the embedded certificate's simple name, or its subject, is returned while signed
      // stays false.
      signed = false;
      if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "";
      try { string catSigner; if (Signature.Verify(path, out catSigner)) { signed = true; return string.IsNullOrEmpty(catSigner) ? "valid (catalog-signed)" : catSigner; } } catch { }
      try { X509Certificate cert = X509Certificate.CreateFromSignedFile(path); using (var c2 = new X509Certificate2(cert)) { string cn = c2.GetNameInfo(X509NameType.SimpleName, false); return string.IsNullOrEmpty(cn) ? c2.Subject : cn; } }
      catch { return ""; }
    }
  }
}
