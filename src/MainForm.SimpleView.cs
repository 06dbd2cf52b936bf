/*
 * Builds and drives the simple view of the main form: a left navigation bar, an overview page, a
 * Programs page and a Security check page, switched against the full console through SetView and
 * ShowSimplePage. Security checks run on a background thread and return to the UI thread through
 * BeginInvoke. The result is kept in shared fields: _chkList holds the findings, and _chkAt,
 * _chkHigh, _chkMed, _chkLow and _chkTop hold a summary that is also written to the registry so
 * the overview card can show it at the next start. A two-second timer refreshes only the page on
 * screen, and only once its data is old enough.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace WinFwView
{
    partial class MainForm
    {
/// <summary>
/// Applies one decision ("all", "lan", any other value means block) to every selected program row
/// that is not matched by name. Block, or more than one program, asks for confirmation first. Each
/// path goes through ApplyOutboundScope, and paths it refuses are listed at the end.
/// </summary>
private void DecideProgs(string how)
{
    // Rows flagged ByName are left out, so selecting only such rows does nothing.
    var chosen = SelProgs().Where(r => !r.ByName).ToList();
    // NeedAdmin returning true stops here, before any dialog is shown.
    if (chosen.Count == 0 || NeedAdmin()) return;
    string what = how == "all" ? "Allow everywhere (LAN and internet)"
        : how == "lan" ? "LAN only (this computer's LAN and VPN networks - the internet stays blocked)"
        : "Block (stays blocked, not asked again)";
    if (chosen.Count > 1 || how == "block")
    {
        // The list shows at most 15 paths: with 20 programs, 15 lines appear and then "... (5
        // more)".
        if (MessageBox.Show(this, what + ":\n\n- " + string.Join("\n- ", chosen.Select(r => r.Path).Take(15).ToArray())
            + (chosen.Count > 15 ? "\n- ... (" + (chosen.Count - 15) + " more)" : "")
            + (how == "block" ? "\n\nThe program can no longer connect out until you change this here or in Outbound > Allowed programs." : ""),
            "Programs", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
    }
    Cursor = Cursors.WaitCursor;
    var fail = new List<string>();
    try
    {
        // The catch is outside the loop, so an exception stops the remaining programs; paths
        // already refused are still reported below.
        foreach (var r in chosen)
            if (!ApplyOutboundScope(r.Path, how == "all", how == "block", how == "lan", null, "always")) fail.Add(r.Path);
    }
    catch (Exception ex) { MessageBox.Show(this, "The decision could not be changed: " + ex.Message, "Programs", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    finally { Cursor = Cursors.Default; }
    if (fail.Count > 0)
        MessageBox.Show(this, "Not changed:\n- " + string.Join("\n- ", fail.ToArray())
            + "\n\nlsass holds the sign-in credentials - Quametix never lets it reach the internet. Choose LAN only (or double-click for single LAN addresses such as your domain controllers).", "Programs", MessageBoxButtons.OK, MessageBoxIcon.Information);
    // For a single program the status bar text is left unchanged.
    if (chosen.Count > 1)
        _stState.Text = "outbound: " + chosen.Count + " programs - " + (how == "all" ? "anywhere" : how == "lan" ? "LAN only" : "blocked");
    // Reloads the page so the rows show the new decisions.
    RefreshProgPage();
}

/// <summary>
/// Sends program entries to the outbound AI helper: the selected rows, or every row the table shows
/// when nothing is selected.
/// </summary>
private void AskProgAi()
{
    if (_progPage == null) return;
    var sel = SelProgs();
    // Rows without a ProgRow tag are skipped.
    var shown = sel.Count > 0 ? sel : _progPage.Table.Items.Cast<ListViewItem>().Select(i => i.Tag as ProgRow).Where(r => r != null).ToList();
    var entries = shown.SelectMany(r => r.Entries).ToList();
    // The last argument is true when a selection or a filter text narrows the set, false when the
    // whole list goes.
    if (entries.Count > 0)
        AskOutboundAi(null, entries, sel.Count > 0 || _progPage.Filter.Text.Trim().Length > 0);
}
/// <summary>
/// Creates the Security check page once, with its buttons, the severity table with a detail box
/// below it, and the click handlers; ApplyCheckPage fills it later.
/// </summary>
private void BuildCheckPage()
{
    var p = _chkPage = new SimpleListPage();
    p.Head.Title = "Security check";
    p.Head.BackClicked += () => Show("Overview");
    _ckNow = p.AddButton("Check now", true, false);
    _ckFix = p.AddButton("Fix selected", false, false);
    _ckIgnore = p.AddButton("Ignore selected", false, false);
    _ckShowIgn = p.AddButton("Show ignored", false, false);
    _ckCopy = p.AddButton("Copy report", false, false);
    _ckAi = p.AddButton("Ask AI", false, false);
    p.Table.MultiSelect = true;
    // Column widths are shares that add up to 100; the third array sets each column's style.
    p.Table.SetColumns(new[] { "Severity", "Finding", "Fix" }, new float[] { 13, 70, 17 }, new[] { "pill", "bold", "dim" });
    p.Table.Pills["HIGH"] = SimpleUi.Red; p.Table.Pills["MEDIUM"] = SimpleUi.Amber;
    p.Table.Pills["LOW"] = SimpleUi.Blue; p.Table.Pills["INFO"] = SimpleUi.Hex(0x5B6B7C);
    _ckDetail = new RichTextBox { ReadOnly = true, BorderStyle = BorderStyle.None, DetectUrls = false,
        Font = SimpleUi.F(9.75f, FontStyle.Regular), TabStop = false }; _ckDetail.BackColor = Color.White;
    p.SetDetail(_ckDetail);
    p.Table.SelectedIndexChanged += (s, e) => { UpdateCheckButtons(); ShowCheckDetail(); };
    // A manual check is started, then the page is redrawn at once so it shows the busy state.
    _ckNow.Click += (s, e) => { StartBackgroundCheck(true); ApplyCheckPage(); };
    _ckFix.Click += (s, e) =>
    {
        // Without elevation the fix handler goes no further; NeedAdmin handles the user message.
        if (!_elevated) { NeedAdmin(); return; }
        var fixable = SelFindings().Where(x => x.Fix != null).ToList();
        if (fixable.Count == 0)
        {
            MessageBox.Show(this, "Select one or more findings with a one-click fix first (Fix column: one click). The others show the manual steps below the list.", "Fix selected");
            return;
        }
        // A rescan runs only when ApplyFixes reports success, so the list shows the state after
        // the fixes.
        if (ApplyFixes(this, fixable)) { StartBackgroundCheck(true); ApplyCheckPage(); }
    };
    _ckIgnore.Click += (s, e) =>
    {
        var sel = SelFindings();
        if (sel.Count == 0) { MessageBox.Show(this, "Select the findings to ignore first.", "Ignore"); return; }
        // Ignoring changes only the counts, not the scan, so a recount is enough and no rescan is
        // needed.
        if (IgnoreFindings(this, sel)) { RecountCheck(); ApplyCheckPage(); }
    };
    _ckShowIgn.Click += (s, e) =>
    {
        // Works on the newest run only; nothing happens when no finding of that run is ignored.
        var ign = (_chkList ?? new List<Finding>()).Where(x => ScanIgnore.IsIgnored(x.Title)).ToList();
        if (ign.Count > 0 && ShowIgnoredFindings(this, ign)) { RecountCheck(); ApplyCheckPage(); }
    };
    _ckCopy.Click += (s, e) => CopyScanReport(ShownFindings());
    _ckAi.Click += (s, e) => AskScanAi(ShownFindings());
    _split.Panel2.Controls.Add(p);
}

/// <summary>
/// Opens the check page and starts a new background check when forced, when there is no result yet,
/// or when the last check is 6 hours old or more. _chkAt is UTC, so this is compared with UtcNow.
/// </summary>
private void ShowCheckPage(bool force)
{
    Show("Check");
    if (force || _chkList == null || (DateTime.UtcNow - _chkAt).TotalHours >= 6) StartBackgroundCheck(true);
    ApplyCheckPage();
}

/// <summary>The findings shown right now: newest run, minus the ignored ones.</summary>
private List<Finding> ShownFindings()
{
    // Ignoring is matched by title, so every finding with an ignored title is hidden.
    return (_chkList ?? new List<Finding>()).Where(x => !ScanIgnore.IsIgnored(x.Title)).ToList();
}

/// <summary>The selected findings.</summary>
private List<Finding> SelFindings()
{
    // Empty before the page is built, so handlers can call this at any time.
    var t = _chkPage == null ? null : _chkPage.Table;
    if (t == null) return new List<Finding>();
    return t.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag as Finding).Where(x => x != null).ToList();
}

/// <summary>After ignoring or restoring: recount the overview chip and store the summary.</summary>
private void RecountCheck()
{
    // After a failed run _chkAt stays MinValue, and the stored summary is then left as it is.
    if (_chkList != null && _chkAt != DateTime.MinValue)
    {
        NoteScanResult(_chkList, _chkAt); RefreshOverview();
    }
}

/// <summary>
/// Fix, Ignore and Check now stay disabled while a check runs; Copy and Ask AI only need findings
/// on screen.
/// </summary>
private void UpdateCheckButtons()
{
    if (_ckFix == null) return;
    var sel = SelFindings();
    bool idle = !_chkBusy;
    bool any = ShownFindings().Count > 0;
    _ckNow.Enabled = idle;
    // Fix is enabled only when at least one selected finding has a one-click fix.
    _ckFix.Enabled = idle && sel.Any(x => x.Fix != null);
    _ckIgnore.Enabled = idle && sel.Count > 0;
    _ckCopy.Enabled = any;
    _ckAi.Enabled = any;
}

/// <summary>
/// Writes the focused finding, or else the first selected one, into the detail box below the table.
/// </summary>
private void ShowCheckDetail()
{
    var tbl = _chkPage.Table;
    var item = (tbl.FocusedItem != null && tbl.FocusedItem.Selected) ? tbl.FocusedItem
        : (tbl.SelectedItems.Count > 0 ? tbl.SelectedItems[0] : null);
    var f = item == null ? null : item.Tag as Finding;
    // Skips redrawing when the same finding is already shown. With nothing selected it still
    // redraws while the box is empty, so the hint is written once. ApplyCheckPage sets _ckShown to
    // null to force a redraw.
    if (ReferenceEquals(f, _ckShown) && (f != null || _ckDetail.TextLength > 0)) return;
    _ckShown = f;
    if (f == null)
    {
        _ckDetail.Clear(); _ckDetail.SelectionColor = SimpleUi.Hex(0x5B6B7C);
        // With an empty table the box stays blank, because the empty-list message already explains
        // it.
        _ckDetail.AppendText(tbl.Items.Count > 0 ? "Select a finding to see what was found and how to fix it." : "");
        return;
    }
    WriteFindingDetail(_ckDetail, f, SimpleUi.F(11f, FontStyle.Bold), SimpleUi.F(9.75f, FontStyle.Regular), SimpleUi.F(9.75f, FontStyle.Bold),
        "Select it and press Fix selected to apply it automatically.");
}

/// <summary>
/// Rebuilds the whole check page from the shared state: chip text and colour, body text, button
/// labels, table rows, empty message, detail box and the nav count.
/// </summary>
private void ApplyCheckPage()
{
    var p = _chkPage;
    if (p == null) return;
    var all = _chkList;
    var show = ShownFindings();
    // For example, 12 findings with 3 of them ignored gives 9 rows and ignored = 3.
    int ignored = all == null ? 0 : all.Count - show.Count;
    bool err = all != null && all.Any(x => x.Title == "Scan error");
    // Without a usable list (none loaded yet, or a scan error) the counts come from the stored
    // summary.
    int high = _chkHigh, med = _chkMed, low = _chkLow;
    if (all != null && !err)
    {
        high = show.Count(x => x.Sev == 3);
        med = show.Count(x => x.Sev == 2);
        // Severity 1 and below are counted together as "low / info".
        low = show.Count(x => x.Sev <= 1);
    }
    var parts = new List<string>();
    if (_chkBusy) parts.Add("Checking...");
    if (_chkAt != DateTime.MinValue)
    {
        DateTime loc = UtcTime.ToLocal(_chkAt);
        parts.Add("Last checked " + (loc.Date == DateTime.Today ? loc.ToString("HH:mm") : loc.ToString("yyyy-MM-dd HH:mm")));
        parts.Add(high.ToString("N0") + " high"); parts.Add(med.ToString("N0") + " medium"); parts.Add(low.ToString("N0") + " low / info");
    }
    else if (!_chkBusy) parts.Add(err ? "The check failed" : "Not checked yet");
    p.Head.Chip = string.Join(" · ", parts.ToArray());
    // Busy or never checked: red after a scan error, else blue. Otherwise the worst level decides:
    // any high is red, then any medium is amber, else green.
    p.Head.ChipColor = _chkBusy || _chkAt == DateTime.MinValue ? (err ? SimpleUi.Red : SimpleUi.Blue)
        : high > 0 ? SimpleUi.Red : med > 0 ? SimpleUi.Amber : SimpleUi.Green;
    p.Head.Body = "Quametix checks the firewall settings and rules, the open ports, the signatures of listening programs and more, and ranks what it finds. "
        + "Select a finding to see what was found and the recommended fix. "
        + "Findings with a one-click fix: select them (Ctrl / Shift for several) and press Fix selected - Quametix checks again afterwards. "
        + "Ignore selected hides findings that are fine for you."
        + (ignored > 0 ? " " + Plural(ignored, "finding is", "findings are") + " ignored (Show ignored)." : "") + (_elevated ? "" : " Viewer mode: fixing and ignoring need administrator rights.");
    _ckNow.Text = _chkBusy ? "Checking..." : "Check now";
    _ckShowIgn.Text = "Show ignored (" + ignored + ")";
    _ckShowIgn.Enabled = ignored > 0;
    var items = new List<ListViewItem>();
    foreach (var f in show)
    {
        var it = new ListViewItem(new[] { SevName[f.Sev], f.Title, f.Fix != null ? "one click" : "manual" });
        it.Name = f.Title; it.Tag = f; it.ToolTipText = f.Title; items.Add(it);
    }
    // Forces ShowCheckDetail to redraw, because the table items are rebuilt.
    _ckShown = null;
    p.Table.Fill(items);
    // Selects the first row so the detail box never starts empty while there are findings.
    if (p.Table.SelectedItems.Count == 0 && p.Table.Items.Count > 0)
    {
        p.Table.Items[0].Selected = true; p.Table.Items[0].Focused = true;
    }
    // Three empty cases: checking for the first time, never checked, or no visible findings, which
    // also reports how many are ignored.
    p.SetEmpty(show.Count > 0 ? "" : all == null
        ? (_chkBusy ? "Checking this computer - the firewall, its rules, open ports and programs ..." : "Not checked yet - press Check now.")
        : "No issues found - good." + (ignored > 0 ? " (" + Plural(ignored, "finding", "findings") + " ignored.)" : ""));
    p.DetailOn = show.Count > 0;
    p.DoLayout();
    ShowCheckDetail();
    SetViewCount("Check", all == null ? "" : Plural(show.Count, "finding", "findings") + (_chkAt != DateTime.MinValue ? " · " + high + " high, " + med + " medium" : ""));
    UpdateCheckButtons();
}

/// <summary>
/// Reads the start-view setting; any value other than "simple" or "full" counts as "last".
/// </summary>
private static string StartIn()
{
    string v = RegStr("StartIn", "last").ToLowerInvariant();
    return v == "simple" || v == "full" ? v : "last";
}

/// <summary>
/// Adds the view switch and the "Start in" submenu to the given View menu; the start choices only
/// write the setting and switch nothing now.
/// </summary>
private void AddViewMenu(ToolStripMenuItem view)
{
    var simple = new ToolStripMenuItem("Simple view", null, (s, e) => SetView(true, true));
    var full = new ToolStripMenuItem("Full view", null, (s, e) => SetView(false, true));
    var start = new ToolStripMenuItem("Start in");
    var sS = new ToolStripMenuItem("Simple view", null, (s, e) => RegSet("StartIn", "simple"));
    var sF = new ToolStripMenuItem("Full view", null, (s, e) => RegSet("StartIn", "full"));
    var sL = new ToolStripMenuItem("Last used", null, (s, e) => RegSet("StartIn", "last")) { ToolTipText = "Quametix opens in the view you used last (default)." };
    start.DropDownItems.AddRange(new ToolStripItem[] { sS, sF, sL });
    // Check marks are set each time the menu opens, so they follow both the current view and the
    // registry.
    view.DropDownOpening += (s, e) => { simple.Checked = _simple; full.Checked = !_simple; string st = StartIn(); sS.Checked = st == "simple"; sF.Checked = st == "full"; sL.Checked = st == "last"; };
    view.DropDownItems.Add(new ToolStripSeparator());
    view.DropDownItems.Add(simple);
    view.DropDownItems.Add(full);
    view.DropDownItems.Add(start);
}

/// <summary>
/// Creates the toolbar button that toggles the view; it is stored in _btnView so UpdateViewButton
/// can relabel it.
/// </summary>
private ToolStripButton ViewButton()
{
    _btnView = new ToolStripButton("Simple view");
    _btnView.Click += (s, e) => SetView(!_simple, true);
    UpdateViewButton();
    return _btnView;
}

private void UpdateViewButton()
{
    if (_btnView == null) return;
    // The label names the view the button switches to, not the current one.
    _btnView.Text = _simple ? "Full view" : "Simple view";
    _btnView.ToolTipText = _simple
        ? "Switch to the full console (Controls tree, rules, adapters, log ...).\nView > Start in sets the view Quametix opens with."
        : "Switch to the simple view: status at a glance and the most important pages.\nView > Start in sets the view Quametix opens with.";
}

/// <summary>Opens in the view the start settings say: Last used (default) = the view saved from last time, else the
/// admin default, else Simple for a Free install and Full from PRO Server upwards.</summary>
private void ApplyStartView()
{
    // Each step falls through on any value other than "simple" or "full".
    string pref = StartIn();
    string want = pref != "last" ? pref : RegStr("View", "").ToLowerInvariant();
    if (want != "simple" && want != "full") want = EngineSettings.Text("DefaultView", "").Trim().ToLowerInvariant();
    if (want != "simple" && want != "full") want = License.Has("server") ? "full" : "simple";
    // SetView is called with remember false, so opening in a view does not count as a choice. The
    // full view needs no switch here, only the button label.
    if (want == "simple") SetView(true, false);
    else UpdateViewButton();
}

/// <summary>Switches between the simple view (left menu, simple pages) and the full console.</summary>
private void SetView(bool simple, bool remember)
{
    // Does nothing before BuildSimpleView has created the nav bar.
    if (_nav == null) return;
    if (remember) RegSet("View", simple ? "simple" : "full"); // acting remembers the view (start setting "Last used" opens it)
    _simple = simple;
    SuspendLayout();
    _nav.Visible = simple;
    try         { _split.Panel1Collapsed = simple; }
    catch       { /* MinExtent not satisfied in a tiny window - harmless */ }
    // The nav bar and the collapsed tree panel change in one layout pass.
    ResumeLayout(true);
    UpdateViewButton();
    if (simple)
    {
        UpdateNavFooter();
        Show("Overview");
    }
    else
    {
        // Overview, Programs and Check have no full-console page, so the full view lands on the
        // log node; any other page stays and is re-shown without the back link.
        if (_curView == "Overview" || _curView == "Programs" || _curView == "Check") SelectTree("log");
        else ShowSimplePage(_curView);
    }
}

/// <summary>Picks which simple page shows and updates the nav highlight.</summary>
private void ShowSimplePage(string which)
{
    // Exactly one page becomes visible. The back link to Overview appears only in the simple view.
    if (_overview != null) _overview.Visible = which == "Overview";
    if (_fwPage != null)
    {
        _fwPage.Visible = which == "FwChanges";
        _fwPage.Head.Back = _simple ? "‹ Overview" : "";
        _fwPage.DoLayout();
    }
    if (_uaPage != null)
    {
        _uaPage.Visible = which == "UaBlocked";
        _uaPage.Head.Back = _simple ? "‹ Overview" : "";
        _uaPage.DoLayout();
    }
    if (_progPage != null)
    {
        _progPage.Visible = which == "Programs";
        _progPage.Head.Back = _simple ? "‹ Overview" : "";
        _progPage.DoLayout();
    }
    if (_chkPage != null)
    {
        _chkPage.Visible = which == "Check";
        _chkPage.Head.Back = _simple ? "‹ Overview" : "";
        _chkPage.DoLayout();
    }
    if (_nav != null)
        _nav.Selected = which == "Overview" || which == "FwChanges" || which == "UaBlocked" ? "overview"
            : which == "Bans" ? "attacks" : which == "Logins" ? "logins" : which == "Programs" ? "programs" : which == "Check" ? "check" : which == "Log" ? "log"
            : which == "Incidents" ? "incidents" : which == "Reports" ? "reports" : null;
    // The log toolbar items are hidden in the simple view except on the Log page.
    if (_logTools != null) foreach (var t in _logTools) t.Visible = !_simple || which == "Log";
    if (which == "Overview")
    {
        RefreshOverview();
        // Focus can fail while the form is closing, so errors are ignored here.
        try { if (_overview.IsHandleCreated) _overview.Focus(); } catch { }
    }
}

/// <summary>
/// Maps nav-bar keys to pages; unknown keys are ignored. "full" leaves the simple view and
/// remembers that choice.
/// </summary>
private void NavPick(string key)
{
    switch (key)
    {
        case "overview": Show("Overview"); break;
        case "attacks": SelectTree("bans"); break;
        case "logins": SelectTree("logins"); break;
        case "programs": ShowProgPage(); break;
        case "check": ShowCheckPage(false); break;
        case "log": SelectTree("log"); RebuildLogView(); break;
        case "incidents": SelectTree("incidents"); break;
        case "reports": SelectTree("reports"); break;
        case "full": SetView(false, true); break;
    }
}

/// <summary>Is a node with this marker still in the full tree (some installs hide reports)?</summary>
private bool HasTreeNode(string tag)
{
    // FindNode searches each top-level node and its children for the tag.
    foreach (TreeNode n in _tree.Nodes) if (FindNode(n, tag) != null) return true;
    return false;
}

/// <summary>
/// Creates the nav bar, the overview, its card links and the simple pages, restores the last check
/// summary and starts the refresh timer. It has to run before SetView can do anything.
/// </summary>
private void BuildSimpleView()
{
    _nav = new SimpleNav { Visible = false };
    _nav.Picked += NavPick;
    Controls.Add(_nav); // Fill docking order: added last, so _split (Fill) keeps the remaining space
    // Index 1 sets the docking order against _split; see the note above.
    Controls.SetChildIndex(_nav, 1);
    _overview = new SimpleOverview();
    _split.Panel2.Controls.Add(_overview);

    _overview.Banner.RoundClicked += () =>
    {
        // While under attack the round button opens the attack view; otherwise it starts a check.
        if (UnderAttack.Active) { ShowUnderAttack(); RefreshOverview(); } else CheckNow();
    };
    _overview.Banner.PillClicked += () => { ShowUnderAttack(); RefreshOverview(); };
    _overview.Banner.LinkClicked += ShowUaBlockedPage;
    Action<string, Action> link = (key, act) => _overview.BindCard(key, act);
    Action<string> proPage = tag =>
    {
        // Simple view: the PRO features open as pages too (incidents/reports/web).
        if (License.Has("server")) SelectTree(tag); else OpenUpgrade("server", this);
    };
    link("attacks", () => SelectTree("scans"));
    link("bans", () => SelectTree("bans"));
    link("logins", () => SelectTree("logins"));
    link("programs", ShowProgPage);
    link("check", () => ShowCheckPage(false));
    link("firewall", ShowFwChangesPage);
    link("web", () => SelectTree("web"));
    // Same gate as proPage: without the "server" license feature the upgrade dialog opens instead.
    link("incidents", () => { if (License.Has("server")) SelectTree("incidents"); else OpenUpgrade("server", this); });
    link("report", () => proPage("reports"));
    _overview.NotifyLink.LinkClicked += (s, e) => ShowNotifySettings();
    // Loaded before the first paint, so the check card shows the last known result right away.
    LoadLastCheck();
    BuildSimplePages();
    _ovTimer = new System.Windows.Forms.Timer { Interval = 2000 };
    // Runs every 2 seconds but refreshes only the visible page, and only after its own interval: 5
    // s for blocked attacks, 15 s for programs, 30 s for firewall changes and the overview. A
    // change of guard or attack state refreshes at once.
    _ovTimer.Tick += (s, e) =>
    {
        // Hidden or minimized windows skip all refreshes.
        if (!Visible || WindowState == FormWindowState.Minimized) return;
        if (_curView == "UaBlocked") { if ((DateTime.UtcNow - _uaAt).TotalSeconds >= 5) RefreshUaPage(); }
        else if (_curView == "FwChanges") { if ((DateTime.UtcNow - _fwAt).TotalSeconds >= 30) RefreshFwPage(); }
        else if (_curView == "Programs") { if ((DateTime.UtcNow - _pgAt).TotalSeconds >= 15 || _guardOn != _pgGuard) RefreshProgPage(); }
        else if (_curView == "Overview") { if ((DateTime.UtcNow - _ovAt).TotalSeconds >= 30 || UnderAttack.Active != _ovAttack) RefreshOverview(); }
    };
    _ovTimer.Start();
    Shown += (s, e) => { if (_curView == "Overview") RefreshOverview(); };
}

/// <summary>
/// Simple view: opens the check page and forces a background check. Full view: runs the scan
/// through RunSecurityScan and refreshes the overview.
/// </summary>
private void CheckNow()
{
    if (_simple) ShowCheckPage(true);
    else { RunSecurityScan(); RefreshOverview(); }
}

/// <summary>
/// Writes the machine name, Windows name, plan text and read-only note into the nav footer, and
/// sets the lock on the licensed items.
/// </summary>
private void UpdateNavFooter()
{
    if (_nav == null) return;
    string plan = "";
    try
    {
        string name = License.PlanName;
        var li = License.Last;
        if (!License.Active) plan = "License: " + License.StateText;
        else plan = (name.Length > 0 ? name : "Licensed") + (li != null && li.ValidUntil.HasValue ? " · valid until " + li.ValidUntil.Value.ToString("yyyy-MM-dd") : "");
        // Long text is cut to 67 characters plus "...", 70 in total.
        if (plan.Length > 70) plan = plan.Substring(0, 67) + "...";
    }
    catch { /* never blank the footer */ }
    // Free shows a lock on the PRO simple-view items; once licensed the lock disappears
    _nav.ProLocked = !License.Has("server");
    _nav.Footer = Environment.MachineName + " · " + WinName() + "\n" + plan + (_elevated ? "" : "\nViewer mode - read only");
}

/// <summary>Friendly Windows name for the overview footer ("Windows 11 Pro"), read once from the registry.</summary>
private static string WinName()
{
    // Cached in a static field, so the registry is read once per process.
    if (_winName != null) return _winName;
    string name = "Windows";
    try
    {
        using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
        {
            if (k != null)
            {
                string pn = k.GetValue("ProductName") as string, bld = k.GetValue("CurrentBuildNumber") as string;
                int build; int.TryParse(bld, out build);
                if (!string.IsNullOrEmpty(pn)) name = pn.Trim();
                // Example: "Windows 10 Pro" with build 22631 becomes "Windows 11 Pro";
                // Substring(10) keeps " Pro".
                if (build >= 22000 && name.StartsWith("Windows 10")) name = "Windows 11" + name.Substring(10); // name fix for the ProductName quirk
                name = name.Replace(" Evaluation", "");
            }
        }
    }
    catch { /* keep the plain name */ }
    // The plain "Windows" is cached too when the read fails.
    return _winName = name;
}

/// <summary>Remembers the latest scan result for the overview card.</summary>
private void NoteScanResult(List<Finding> all)
{
    // Stamps the result with the current UTC time.
    NoteScanResult(all, DateTime.UtcNow);
}

/// <summary>Stores/publishes a scan result even when the Check page is not active.</summary>
private void NoteScanResult(List<Finding> all, DateTime atUtc)
{
    // A failed scan never replaces the stored summary.
    if (all == null || all.Any(x => x.Title == "Scan error")) return;
    var show = all.Where(x => !ScanIgnore.IsIgnored(x.Title)).ToList(); // ignored findings do not count on the card
    _chkHigh = show.Count(x => x.Sev == 3); _chkMed = show.Count(x => x.Sev == 2); _chkLow = show.Count(x => x.Sev <= 1);
    // OrderByDescending keeps list order among equals, so the first high finding wins, else the
    // first medium one, else the text is empty.
    var top = show.Where(x => x.Sev >= 2).OrderByDescending(x => x.Sev).FirstOrDefault();
    _chkTop = top != null ? top.Title : "";
    _chkAt = atUtc;
    // Stored as stamp|high|medium|low|title. A '|' in the title becomes '/', so LoadLastCheck's
    // split into 5 parts stays aligned.
    RegSet("LastCheck", UtcTime.Stamp(_chkAt) + "|" + _chkHigh + "|" + _chkMed + "|" + _chkLow + "|" + _chkTop.Replace("|", "/"));
}

/// <summary>Restores the last security-check summary, so the card shows the last known result right away.</summary>
private void LoadLastCheck()
{
    try
    {
        // The limit of 5 keeps any later separators inside the title part.
        var p = RegStr("LastCheck", "").Split(new[] { '|' }, 5);
        if (p.Length < 5) return;
        DateTime dt = UtcTime.FromStamp(p[0]);
        if (dt == DateTime.MinValue) return;
        // A field that fails to parse becomes 0, because TryParse writes its out value either way.
        int.TryParse(p[1], out _chkHigh); int.TryParse(p[2], out _chkMed); int.TryParse(p[3], out _chkLow);
        _chkTop = p[4]; _chkAt = dt;
    }
    catch { /* Corrupt value - keep Not checked yet */ }
}

private void StartBackgroundCheck()
{
    StartBackgroundCheck(false);
}

/// <summary>
/// Starts a check on a background thread unless one is running. A manual request made during a
/// running check still sets _chkManual, so that run finishes with the manual handling (page redraw,
/// no notification).
/// </summary>
private void StartBackgroundCheck(bool manual)
{
    if (manual) _chkManual = true;
    if (_chkBusy) return;
    _chkBusy = true;
    if (manual) Busy(true);
    // IsBackground keeps the thread from holding the process open at exit.
    new Thread(() =>
    {
        List<Finding> all; string err = null;
        try { all = SafeRun.Findings(() => { var l = new List<Finding>(); RunSecurityScan(l); return l; }); }
        catch (Exception ex) { all = new List<Finding>(); err = ex.Message; }
        // BeginInvoke moves the result back to the UI thread before any shared field or control is
        // touched.
        BeginInvoke(new Action(() =>
        {
            _chkBusy = false;
            if (manual) Busy(false);
            // An exception becomes a single severity-3 "Scan error" finding, which ApplyCheckPage
            // and NoteScanResult recognise by that title.
            if (err != null) all = new List<Finding> { new Finding(3, "Scan error", err, "") { Fix = null } };
            _chkList = all;
            // Reset first: NoteScanResult sets the time again on success, so after an error the
            // time stays MinValue and the page reports the failure.
            _chkAt = DateTime.MinValue;
            var tbl = _chkPage == null ? null : _chkPage.Table;
            if (tbl != null) foreach (ListViewItem it in tbl.CheckedItems) it.Checked = false; // results arrived - leftover ticks are cleared
            // Only automatic checks send a notification; errors in it are ignored.
            if (err == null) { RenderScanStatus(all); NoteScanResult(all); if (!_chkManual) try { NotifyCheck(); } catch { } }
            _stState.Text = _chkManual ? "Check finished" : "Checked";
            // The page is redrawn for manual runs or in the simple view; the flag is cleared
            // afterwards for the next run.
            if (_chkManual || _simple) ApplyCheckPage();
            _chkManual = false;
            RefreshFwPage();
            RefreshOverview();
        }));
    }) { IsBackground = true, Name = "Quametix check" }.Start();
}
    }
}
