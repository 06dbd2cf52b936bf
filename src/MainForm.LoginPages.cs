/*
 * Builds the rows, counters and header texts for the failed-login, web-error and VPN pages of the
 * main window, plus the alert settings dialog and the "Ask AI" entries in list context menus. A
 * login failure enters through OnLoginFailed, is dropped if already seen in _loginsSeen, and is
 * otherwise routed to the web or the tracked-login handler. ApplyLoginFilter and RebuildWebView
 * rebuild their visible lists from the _loginRows and _webRows dictionaries, whose items carry a
 * DateTime in Tag. The header labels list detected servers with the per-log reading state that the
 * engine reports as pipe-separated lines, then grow to their measured text. Alert settings are
 * written through EngineSettings only after the dialog closes with OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
namespace WinFwView
{
public partial class MainForm : Form
{
/// <summary>
/// Joins the short auth name with the text inside the tunnel's outer parentheses. For example, Auth
/// "4" and Tunnel "Type (ABC)" give "MS-CHAP v2 · ABC". If either part is empty, only the other is
/// returned, and two empty parts give "".
/// </summary>
static string AuthAndTunnel(VpnSession v) {
    string a = ShortAuth(v.Auth);
    string t = v.Tunnel ?? "";
    int i = t.IndexOf('(');
    int j = t.LastIndexOf(')');
    // The tunnel text is cut only when an opening parenthesis comes before the last closing one;
    // otherwise the whole text is kept.
    if (i >= 0 && j > i) t = t.Substring(i + 1, j - i - 1);
    return a.Length > 0 && t.Length > 0 ? a + " · " + t : a.Length > 0 ? a : t;
}
static string ShortAuth(string a) {
    if (string.IsNullOrEmpty(a)) return "";
    int i = a.IndexOf('(');
    int j = a.LastIndexOf(')');
    // Text in parentheses wins over the code table, so "x (EAP)" yields "EAP" without reaching the
    // switch.
    if (i >= 0 && j > i) return a.Substring(i + 1, j - i - 1);
    // Only the codes "1" to "5" are mapped; any other value is returned unchanged.
    switch (a) { case "1": return "PAP"; case "2": return "CHAP"; case "3": return "MS-CHAP"; case "4": return "MS-CHAP v2"; case "5": return "EAP"; }
    return a;
}
// The list of accounts allowed to connect is read from Active Directory off the UI thread (RefreshVpnAllowedAsync).
void RefreshVpnAllowed(List<VpnSession> connected) {
    // The cache is stored before the domain check, so it is kept even when the allowed list is not
    // read.
    _vpnCache = connected;
    if (!IsDomainJoined())
    {
        _vpnAllowView.Items.Clear();
        _vpnAllowHead.Text = "Allowed to connect by VPN: this server is not in a domain - access is set per local user";
        return;
    }
    RefreshVpnAllowedAsync();
}
// Search: blank-separated words, all must match, order free
bool LoginMatches(ListViewItem it) {
    // A missing filter box counts as an empty filter, and an empty filter matches every row.
    string filter = _loginFilter == null ? "" : _loginFilter.Text.Trim();
    if (filter.Length == 0) return true;
    // All sub-item texts are joined with spaces, so a word may match in any column, or even across
    // a column boundary. The Contains match is case-sensitive.
    var line = string.Join(" ", it.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text).ToArray());
    return filter.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).All(line.Contains);
}
void ApplyLoginFilter()
{
    // Bounded: only the newest 2000 matching rows are shown.
    _loginView.BeginUpdate();
    // Rows are sorted newest first before filtering and Take, so the 2000 newest matches are shown
    // rather than the first 2000 in dictionary order. Every Tag must hold a DateTime or the cast
    // throws.
    try { _loginView.Items.Clear(); _loginView.Items.AddRange(_loginRows.Values.OrderByDescending(x => (DateTime)x.Tag).Where(LoginMatches).Take(2000).ToArray()); }
    finally { _loginView.EndUpdate(); }
    _ftpHead.Visible = _loginFilter.Text.StartsWith("FTP (");
    if (_ftpHead.Visible) UpdateFtpHead();       // the FTP product names and watched logs can change while the view is open
    if (_loginPanel.Visible) FitColumns(_loginView, false);
    UpdateLoginCount();
}
void UpdateFtpHead()
{
    // Strips the five characters of "FTP (" and the closing ")". For example, "FTP (abc)" has
    // length 9, so Substring(5, 3) gives "abc". Any other filter text gives an empty kind.
    string kind = _loginFilter.Text.StartsWith("FTP (") && _loginFilter.Text.EndsWith(")") ? _loginFilter.Text.Substring(5, _loginFilter.Text.Length - 6) : "";
    _ftpHead.Text = FtpHeadText(kind);
    // Grow to the text, so nothing below it gets cut off - measure the text the way the label draws it.
    _ftpHead.Height = Math.Max(44, TextRenderer.MeasureText(_ftpHead.Text, _ftpHead.Font,
        new Size(Math.Max(300, _loginPanel.Width - 12), 1000), TextFormatFlags.WordBreak).Height + 10);
}
string FtpHeadText(string kind)
{
    var sb = new StringBuilder();
    // Per-log reading state from the service.
    List<string> st = null; try { st = _engine.WebStatus; } catch { }
    // A server matches when its Kind equals the selected kind or starts with that kind followed by
    // " - ".
    var servers = FtpServers.Detect().Where(s => s.Kind == kind || s.Kind.StartsWith(kind + " - ")).ToList();
    foreach (var sv in servers)
    {
        sb.Append(sv.Title + (sv.Service.Length > 0 ? " (service " + sv.Service + ", " : " (") + (sv.Running ? "running" : "not running") + ")  -  ");
        if (sv.Logs.Count == 0) sb.AppendLine("NO LOG: " + sv.Hint);
        else sb.AppendLine("watching " + string.Join(", ", sv.Logs.Take(3).Select(p => LogState(st, p))) + (sv.Logs.Count > 3 ? " and " + (sv.Logs.Count - 3) + " more" : ""));
    }
    // The license check comes first, so without the "server" feature the ban setting is not
    // mentioned.
    if (!License.Has("server")) sb.AppendLine("FTP protection is part of the Quametix Pro plan - Help > License.");
    else sb.AppendLine(EngineSettings.LoginBan
        ? "Bans an internet address after " + EngineSettings.LoginFailures + " failed FTP logins within " + EngineSettings.LoginWindowHours + " h (Security > Failed-login protection). LAN and whitelisted addresses are never banned."
        : "Automatic banning is OFF (Security > Failed-login protection) - failures are only shown.");
    // TrimEnd drops the final line break so the measured height has no empty last line.
    return sb.ToString().TrimEnd();
}
void UpdateLoginCount()
{
    int n = 0;
    int tries;
    // Only the visible rows are summed, that is, after the filter and the 2000 cap. Column 6 holds
    // the try count, and text that does not parse is skipped.
    foreach (ListViewItem it in _loginView.Items) if (int.TryParse(it.SubItems[6].Text, out tries)) n += tries;
    // Column 7 holds the status; rows whose status starts with "auto-banned" are counted as
    // banned.
    int banned = _loginView.Items.Cast<ListViewItem>().Count(x => x.SubItems[7].Text.StartsWith("auto-banned"));
    SetViewCount("Logins", "Failed logins: " + n + " from " + _loginView.Items.Count + " sources · banned: " + banned + " · rule: " + EngineSettings.LoginFailures + " failures in " + EngineSettings.LoginWindowHours + " h");
}
void OnLoginFailed(LoginFailure f)
{
    // The check and the add run under one lock on the list, so a duplicate cannot slip in between
    // them.
    lock (_loginsSeen)
    {
        // The watcher may read the same records twice - keep one per event, or every resend is counted again.
        if (_loginsSeen.Exists(x => x.Utc == f.Utc && x.Ip == f.Ip && x.Service == f.Service && x.User == f.User)) return;
        // Keeps the 3000 newest entries in arrival order; at 3001 the single oldest is removed.
        _loginsSeen.Add(f); if (_loginsSeen.Count > 3000) _loginsSeen.RemoveRange(0, _loginsSeen.Count - 3000);
    }
    try
    {
        // A failure arriving before the window handle exists is still recorded as seen, so a later
        // resend of it is ignored too.
        if (!IsHandleCreated) return;
        // Counted per source address: one row per address, service and user (web: per address and server).
        if ((f.Service ?? "").StartsWith("Web (")) AddWebFailure(f);
        else AddTrackedLogin(f);
    }
    catch { }
}
void ShowAlertSettings()
{
    // The using block disposes the dialog after the settings are saved or the dialog is cancelled.
    using (var f = new Form { Text = "Alerts - e-mail and script", ClientSize = new Size(640, 600), StartPosition = FormStartPosition.CenterParent,
        FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false })
    {
        // Labels sit 3 px lower than text boxes on the same row so their text lines up. This pair
        // of helpers adds to the form and the next pair adds to the group box.
        Func<string, int, int, int, Label> label = delegate(string t, int x, int y, int w) { var lb = new Label { Text = t, Left = x, Top = y + 3, Width = w }; f.Controls.Add(lb); return lb; };
        Func<string, int, int, int, TextBox> text = delegate(string t, int x, int y, int w) { var tb = new TextBox { Text = t, Left = x, Top = y, Width = w }; f.Controls.Add(tb); return tb; };
        f.Controls.Add(new Label { Left = 12, Top = 10, Width = 616, Height = 32, Text = "Quametix sends these alerts from the protection service - also when nobody is logged on. The first alert goes out at once; further ones are collected into one mail." });
        var g = new GroupBox { Text = "E-mail (SMTP)", Left = 12, Top = 46, Width = 616, Height = 168 };
        f.Controls.Add(g);
        Func<string, int, int, int, Label> glabel = delegate(string t, int x, int y, int w) { var lb = new Label { Text = t, Left = x, Top = y + 3, Width = w }; g.Controls.Add(lb); return lb; };
        Func<string, int, int, int, TextBox> gtext = delegate(string t, int x, int y, int w) { var tb = new TextBox { Text = t, Left = x, Top = y, Width = w }; g.Controls.Add(tb); return tb; };
        glabel("Server:", 12, 24, 70);
        var host = gtext(Alerts.Host, 86, 24, 240);
        glabel("Port:", 336, 24, 36);
        var port = gtext(Alerts.Port.ToString(), 374, 24, 50);
        var tls = new CheckBox { Text = "Encrypted (STARTTLS)", Left = 436, Top = 25, Width = 170, Checked = Alerts.Tls };
        g.Controls.Add(tls);
        glabel("User:", 12, 54, 70);
        var user = gtext(Alerts.User, 86, 54, 240);
        Tips.SetToolTip(user, "Leave User and Password EMPTY for a mail server / relay without login (e.g. your own Exchange or hMailServer on the LAN).");
        glabel("Password:", 336, 54, 70);
        // The stored password is never put into the box; an empty box means keep the stored one.
        var pass = gtext("", 410, 54, 190);
        pass.UseSystemPasswordChar = true;
        if (Alerts.Password.Length > 0) Tips.SetToolTip(pass, "A password is stored (encrypted). Leave empty to keep it, type a new one to replace it.");
        glabel("From:", 12, 84, 70);
        var from = gtext(Alerts.From, 86, 84, 240);
        glabel("To:", 336, 84, 70);
        var to = gtext(Alerts.To, 410, 84, 190);
        Tips.SetToolTip(to, "One or more addresses, separated by ; or ,");
        glabel("Collect further alerts for", 12, 116, 160);
        var batch = new NumericUpDown { Left = 174, Top = 114, Width = 50, Minimum = 1, Maximum = 240, Value = Alerts.BatchMinutes };
        g.Controls.Add(batch);
        glabel("minutes into one mail", 230, 116, 150);
        var test = new Button { Text = "Send test mail", Left = 470, Top = 112, Width = 130, Height = 28 };
        g.Controls.Add(test);
        var testRes = new Label { Left = 12, Top = 144, Width = 590, Height = 18, ForeColor = Color.DimGray };
        g.Controls.Add(testRes);
        test.Click += delegate {
            // A port that fails to parse leaves 0, which falls back to 587 below.
            int tp; int.TryParse(port.Text, out tp);
            testRes.Text = "Sending...";
            // Refresh paints "Sending..." before SendWith runs on the UI thread and the window
            // stops updating until it returns.
            testRes.Refresh();
            // SendWith returns null on success, which shows the success text; any other return
            // value is shown as the result. An empty password box uses the stored password.
            testRes.Text = Alerts.SendWith(host.Text.Trim(), tp > 0 ? tp : 587, tls.Checked, user.Text.Trim(), pass.Text.Length > 0 ? pass.Text : Alerts.Password, from.Text.Trim(), to.Text.Trim(),
                "Test mail", "This is a test mail from Quametix on " + Environment.MachineName + ".") ?? "Test mail sent to " + to.Text.Trim();
        };
        label("Quametix events:", 12, 222, 300);
        label("Mail", 488, 222, 40);
        var scriptHead = label("Script", 548, 222, 50);
        var mails = new List<CheckBox>();
        var scripts = new List<CheckBox>();
        // Event rows start at y 244 and are 24 px apart; the script controls are placed below the
        // last row.
        int row = 244;
        foreach (var ev in Alerts.Events)
        {
            label(ev.Name, 24, row, 450);
            // Tag holds the event key, which names the setting written on save.
            var mail = new CheckBox { Left = 496, Top = row + 2, Width = 20, Checked = Alerts.MailOn(ev.Key), Tag = ev.Key };
            f.Controls.Add(mail);
            mails.Add(mail);
            var run = new CheckBox { Left = 560, Top = row + 2, Width = 20, Checked = Alerts.ScriptOn(ev.Key), Tag = ev.Key };
            f.Controls.Add(run);
            scripts.Add(run);
            row += 24;
        }
        var scriptLbl = label("Script / program:", 12, row + 8, 110);
        var script = text(Alerts.Script, 124, row + 8, 504);
        var scriptNote = new Label { Left = 124, Top = row + 34, Width = 504, Height = 46, ForeColor = Color.DimGray,
            Text = "e.g.  powershell -ExecutionPolicy Bypass -File C:\\scripts\\alert.ps1 %event% %ip% %user%\nPlaceholders: %event% %title% %ip% %user% %country% %owner% %rule% %port% %detail% %computer% %time%" };
        f.Controls.Add(scriptNote);
        // The script column checkboxes can only be changed while the script text is not blank.
        Action syncScript = delegate { foreach (var s in scripts) s.Enabled = script.Text.Trim().Length > 0; };
        script.TextChanged += delegate { syncScript(); };
        syncScript();
        // The link occupies the same spot as the script label, and showScript makes exactly one of
        // them visible.
        var adv = new LinkLabel { Left = 12, Top = row + 8, Width = 300, Text = "Advanced: also run a script..." };
        f.Controls.Add(adv);
        Action<bool> showScript = delegate(bool show) {
            scriptHead.Visible = scriptLbl.Visible = script.Visible = scriptNote.Visible = show;
            foreach (var s in scripts) s.Visible = show;
            adv.Visible = !show;
        };
        adv.LinkClicked += delegate { showScript(true); };
        // The script section opens expanded when a script is set or any event already runs it.
        showScript(Alerts.Script.Length > 0 || Alerts.Events.Any(x => Alerts.ScriptOn(x.Key)));
        f.Controls.Add(new Label { Left = 12, Top = 540, Width = 430, Height = 34, ForeColor = Color.FromArgb(0, 90, 160),
            Text = "Alerts for individual firewall rules (mail and/or that rule's own script):\nRule editor > Actions > \"When this rule is hit\"." });
        var ok = new Button { Text = "OK", Left = 452, Top = 560, Width = 85, Height = 28, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 543, Top = 560, Width = 85, Height = 28, DialogResult = DialogResult.Cancel };
        f.Controls.AddRange(new Control[] { ok, cancel });
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        // Nothing is saved on Cancel, or when NeedAdmin returns true.
        if (f.ShowDialog(this) != DialogResult.OK || NeedAdmin()) return;
        int p;
        int.TryParse(port.Text, out p);
        EngineSettings.SetText("AlertSmtpHost", host.Text.Trim());
        // Uses the same 587 fallback as the test mail.
        EngineSettings.Set("AlertSmtpPort", p > 0 ? p : 587);
        EngineSettings.Set("AlertSmtpTls", tls.Checked ? 1 : 0);
        EngineSettings.SetText("AlertSmtpUser", user.Text.Trim());
        // The password is replaced only when a new one was typed.
        if (pass.Text.Length > 0) Alerts.Password = pass.Text;
        EngineSettings.SetText("AlertFrom", from.Text.Trim());
        EngineSettings.SetText("AlertTo", to.Text.Trim());
        EngineSettings.Set("AlertBatchMin", (int)batch.Value);
        EngineSettings.SetText("AlertScript", script.Text.Trim());
        // Each event is stored under "AlertMail." or "AlertScript." followed by its key, read from
        // Tag.
        foreach (var m in mails) EngineSettings.Set("AlertMail." + m.Tag, m.Checked ? 1 : 0);
        foreach (var s in scripts) EngineSettings.Set("AlertScript." + s.Tag, s.Checked ? 1 : 0);
        _stState.Text = "alerts saved" + (Alerts.MailConfigured ? " - mail to " + Alerts.To : " (no mail server set - mail alerts are off)");
    }
}
void WireAskAiMenus(Control root)
{
    foreach (Control c in root.Controls)
    {
        var l = c as ListView;
        // _askWired.Add returns false for a menu already seen, so a menu shared by several lists
        // or visited on a repeat call gets one entry. Add runs before the Ask AI check, so a menu
        // with its own entry is also recorded and skipped on later calls.
        if (l != null && l.ContextMenuStrip != null && _askWired.Add(l.ContextMenuStrip)
            && !l.ContextMenuStrip.Items.Cast<ToolStripItem>().Any(x => x.Text.StartsWith("Ask AI")))      // a menu with its own Ask AI entry keeps it
        {
            // The entry names the row under the mouse at the moment the menu opens, not the tab.
            var cm = l.ContextMenuStrip;
            // t is shared by both delegates: Opening sets it and the click reads it.
            ListViewItem t = null;
            cm.Items.Insert(0, new ToolStripMenuItem("Ask AI...", null, delegate {
                if (t != null) AskAi("What is this " + RowKind(l) + ", is it a problem, and what should I do about it?", RowKind(l) + ": " + RowText(l, t), null);
            }));
            cm.Opening += delegate(object s, CancelEventArgs e) {
                // An index outside the items leaves t null, which disables the entry.
                int idx = RowIndexAt(l);
                t = (idx < 0 || idx >= l.Items.Count) ? null : l.Items[idx];
                // Items[0] is the inserted entry only while nothing else is inserted above it.
                cm.Items[0].Text = "Ask AI about this " + RowKind(l);
                cm.Items[0].Enabled = t != null;
                cm.Items[0].ToolTipText = "";
            };
        }
        // Recurses into containers so list views nested in panels or tabs are wired too.
        if (c.HasChildren) WireAskAiMenus(c);
    }
}
static string WebKind(string service)
{
    string s = service ?? "";
    int a = s.IndexOf('('), b = s.LastIndexOf(')');
    // Returns the text inside the outer parentheses, or the whole string when there are none.
    return a >= 0 && b > a ? s.Substring(a + 1, b - a - 1) : s;
}
void RebuildWebView()
{
    _webView.BeginUpdate();
    _webView.Items.Clear();
    // A null _webFilter shows every row; otherwise column 4 must equal the filter exactly. Rows
    // are ordered newest first by their DateTime Tag, with no row cap.
    foreach (var it in _webRows.Values.Where(x => _webFilter == null || x.SubItems[4].Text == _webFilter).OrderByDescending(x => (DateTime)x.Tag))
        _webView.Items.Add(it);
    _webView.EndUpdate();
    FitColumns(_webView, false);
    UpdateWebCount();
}
void UpdateWebCount()
{
    var rows = _webRows.Values.Where(x => _webFilter == null || x.SubItems[4].Text == _webFilter).ToList();
    // Sums column 5 over the rows matching the filter; text that does not parse counts as 0.
    int n = rows.Sum(x => { int t; int.TryParse(x.SubItems[5].Text, out t); return t; });
    SetViewCount("Web", "Web errors: " + n + " from " + rows.Count + " addresses · banned: " + rows.Count(x => x.SubItems[7].Text.StartsWith("auto-banned"))
        + " · rule: " + EngineSettings.WebFailures + " errors in " + EngineSettings.WebWindowMin + " min" + (EngineSettings.WebSignatures ? ", attack patterns at once" : ""));
}
void UpdateWebHead()
{
    var b = new StringBuilder();
    var servers = WebServers.Detect().Where(w => _webFilter == null || w.Kind == _webFilter).ToList();
    foreach (var w in servers)
    {
        b.Append(w.Title + (w.Service.Length > 0 ? " (service " + w.Service + ", " : " (") + (w.Running ? "running" : "not running") + ")  -  ");
        b.AppendLine(w.Logs.Count > 0
            ? "watching " + string.Join(", ", w.Logs.Take(3).Select(p => LogState(p))) + (w.Logs.Count > 3 ? " and " + (w.Logs.Count - 3) + " more" : "")
            : "NO ACCESS LOG: " + w.Hint);
    }
    var extra = LoginGuard.WebLogList(EngineSettings.WebLogs).Where(x => _webFilter == null || _webFilter == x.Value || WebKindHit(x.Value)).ToList();
    if (extra.Count > 0) b.AppendLine("Also watching: " + string.Join(", ", extra.Select(x => x.Key)));
    // Three cases in order: no license, protection turned off, or the full rule text.
    if (!License.Has("server")) b.AppendLine("Web server and connection-flood protection are part of the Quametix Pro plan - Help > License.");
    else if (!EngineSettings.WebBan) b.AppendLine("Web protection is OFF (Security > Web & flood protection).");
    else b.AppendLine("Bans an internet address after " + EngineSettings.WebFailures + " errors (400/401/403/404) within "
        + EngineSettings.WebWindowMin + " min" + (EngineSettings.WebSignatures ? " - and at once for attack patterns (/.env, /.git, ../, ${jndi:...)" : "") + ".  "
        + "Connection flood: " + (EngineSettings.RateBan ? "more than " + EngineSettings.RateLimit + " connections/min" : "off") + ".  LAN and whitelisted addresses are never banned.");
    _webHead.Text = b.ToString().TrimEnd();
    // Same sizing as the FTP header, with at least 48 px and 12 px of padding.
    _webHead.Height = Math.Max(48, TextRenderer.MeasureText(_webHead.Text, _webHead.Font,
        new Size(Math.Max(300, _webPanel.Width - 12), 1000), TextFormatFlags.WordBreak).Height + 12);
}
// One line per watched log: is it actually being READ and what has been made of it.
string LogState(string path)
{
    // Reads the engine status again for each call, so the head text makes one read per log it
    // names.
    List<string> st = null;
    try { st = _engine.WebStatus; } catch { }
    return LogState(st, path);
}
string LogState(List<string> st, string path)
{
    // Each status entry is "path|lines read|understood|time stamp". The first entry with at least
    // four fields whose path equals the argument exactly is used.
    var p = st == null ? null : st.Select(x => x.Split('|')).FirstOrDefault(x => x.Length >= 4 && x[0] == path);
    if (p == null) return path + " (" + (EngineSettings.WebBan ? "starting..." : "web protection off") + ")";
    long linesRead, understood;
    // A count that does not parse stays 0.
    long.TryParse(p[1], out linesRead);
    long.TryParse(p[2], out understood);
    var when = UtcTime.FromStamp(p[3]);
    // Zero lines read gives the waiting message, whatever the understood count is.
    if (linesRead == 0) return path + " (watching - no new request since Quametix started)";
    var age = DateTime.UtcNow - when;
    // Whole units are shown with the fraction dropped: 45 s shows as "45 s", 125 s as "2 min", and
    // 7300 s (about 121 minutes) as "2 h".
    var ago = age.TotalSeconds < 60 ? (int)age.TotalSeconds + " s" : age.TotalMinutes < 60 ? (int)age.TotalMinutes + " min" : (int)age.TotalHours + " h";
    if (understood == 0)
        return path + " - " + linesRead + " lines read but NONE understood: log format not recognised"
            + (path.IndexOf("caddy", StringComparison.OrdinalIgnoreCase) >= 0 ? " (set  format json  in the Caddyfile log block)" : " (use W3C, JSON or the combined format)");
    // "N0" groups digits by the current culture, for example 12,345 in English.
    return path + " - " + linesRead.ToString("N0") + " requests read (" + understood.ToString("N0") + " understood), last " + ago + " ago";
}
}
}
