/*
 * Holds the main form's incident pieces: a settings dialog for forwarding incidents to a REST
 * endpoint, a database and e-mail; the refresh of the incident header and list; manual incident
 * creation; and a one-line text prompt. Forwarding settings stay in the dialog's controls until a
 * button runs savecfg. Every test and send button saves first, so each test uses what is on
 * screen. RefreshIncidents tracks incident ids already seen, so notifications fire only for
 * incidents that appear after the first load. It then rebuilds the header and the filtered list,
 * keeping the selection. NewIncident asks for a title, creates the record and opens it in the
 * editor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WinFwView;

public partial class MainForm
{
    void ShowIncidentForwarding()
    {
        using (var f = new Form
        {
            Text = "Incident forwarding - central register",
            ClientSize = new Size(640, 560),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
        })
        {
            int y = 10;
            f.Controls.Add(new Label { Left = 12, Top = y, Width = 616, Height = 48,
                Text = "Every new or changed incident on this computer is also sent to your central register - a REST API (SIEM, ServiceNow, Jira, TOPdesk, Sentinel, your own endpoint), a database and / or by e-mail. If a target is unreachable, the incident waits in a queue and is sent later." });
            y += 54;

            // Without the licence a red note is added and the groups below move down 24 px.
            // Nothing here disables the controls.
            if (!License.Has("server"))
            {
                f.Controls.Add(new Label { Left = 12, Top = y, Width = 616, Height = 20,
                    ForeColor = Color.FromArgb(190, 0, 0),
                    Text = "Incident forwarding is part of the Quametix Pro plan - Help > License." });
                y += 24;
            }

            var web = new GroupBox { Left = 12, Top = y, Width = 616, Height = 130, Text = "REST API (HTTPS POST, JSON)" };
            f.Controls.Add(web);
            web.Controls.Add(new Label { Left = 10, Top = 26, Width = 90, Text = "Address:" });
            var url = new TextBox { Left = 104, Top = 22, Width = 500, Text = IncidentForward.WebUrl };
            web.Controls.Add(url);
            web.Controls.Add(new Label { Left = 10, Top = 56, Width = 90, Text = "Header:" });
            var hdr = new TextBox { Left = 104, Top = 52, Width = 150, Text = IncidentForward.WebHeader };
            web.Controls.Add(hdr);
            web.Controls.Add(new Label { Left = 262, Top = 56, Width = 50, Text = "Value:" });
            // The stored value is never loaded into this box, so it always opens empty. The
            // tooltip only says whether a value is stored.
            var sec = new TextBox { Left = 314, Top = 52, Width = 290, UseSystemPasswordChar = true };
            web.Controls.Add(sec);
            Tips.SetToolTip(sec, IncidentForward.WebSecret.Length > 0
                ? "A value is stored (encrypted). Leave empty to keep it, type a new one to replace it."
                : "e.g. Bearer <token>, or the API key - stored encrypted");
            web.Controls.Add(new Label { Left = 104, Top = 80, Width = 500, Height = 20, ForeColor = Color.DimGray,
                Text = "e.g.  Authorization: Bearer abc...   or   X-API-Key: abc...   (leave the value empty for none)" });
            var wtest = new Button { Text = "Send a test", Left = 104, Top = 98, Width = 110, Height = 26 };
            web.Controls.Add(wtest);
            y += 138;

            var db = new GroupBox { Left = 12, Top = y, Width = 616, Height = 150, Text = "Database" };
            f.Controls.Add(db);
            var kind = new ComboBox { Left = 104, Top = 22, Width = 260, DropDownStyle = ComboBoxStyle.DropDownList };
            kind.Items.AddRange(new object[] { "none", "SQL Server", "ODBC (MySQL, PostgreSQL, Oracle ...)" });
            // "sqlserver" maps to index 1 and "odbc" to index 2; any other stored kind shows as
            // "none". savecfg maps the index back to these strings.
            kind.SelectedIndex = IncidentForward.DbKind == "sqlserver" ? 1 : IncidentForward.DbKind == "odbc" ? 2 : 0;
            db.Controls.Add(new Label { Left = 10, Top = 26, Width = 90, Text = "Type:" });
            db.Controls.Add(kind);
            db.Controls.Add(new Label { Left = 10, Top = 56, Width = 90, Text = "Connection:" });
            var conn = new TextBox { Left = 104, Top = 52, Width = 500, UseSystemPasswordChar = true };
            db.Controls.Add(conn);
            Tips.SetToolTip(conn, IncidentForward.DbConnectionString.Length > 0
                ? "A connection string is stored (encrypted). Leave empty to keep it."
                : "The connection string - stored encrypted");
            var hint = new Label { Left = 104, Top = 78, Width = 500, Height = 36, ForeColor = Color.DimGray };
            db.Controls.Add(hint);
            // Index 0 ("none") shows the ODBC example as well, because only index 1 gets the SQL
            // Server hint.
            Action syncK = () =>
                hint.Text = kind.SelectedIndex == 1
                    ? "e.g. Data Source=SRV01;Initial Catalog=quametix;Integrated Security=SSPI;  - needs the .NET SqlClient driver (present on every modern Windows)."
                    : "e.g. Server=SRV01;Database=quametix;Uid=quametix;Pwd=...;  - needs the matching driver installed on this computer.";
            kind.SelectedIndexChanged += (_, _) => syncK();
            syncK();
            var dtest = new Button { Text = "Test + create tables", Left = 104, Top = 116, Width = 150, Height = 26 };
            db.Controls.Add(dtest);
            db.Controls.Add(new Label { Left = 262, Top = 121, Width = 340, Height = 20, ForeColor = Color.DimGray,
                Text = "tables: quametix_incidents, quametix_incident_timeline" });
            y += 158;

            var mail = new GroupBox { Left = 12, Top = y, Width = 616, Height = 78, Text = "E-mail (the incident in short + its report attached)" };
            f.Controls.Add(mail);
            mail.Controls.Add(new Label { Left = 10, Top = 26, Width = 90, Text = "To:" });
            var mto = new TextBox { Left = 104, Top = 22, Width = 380, Text = IncidentForward.MailTo };
            mail.Controls.Add(mto);
            var mtest = new Button { Text = "Send a test", Left = 494, Top = 20, Width = 110, Height = 26 };
            mail.Controls.Add(mtest);
            mail.Controls.Add(new Label { Left = 104, Top = 50, Width = 500, Height = 20, ForeColor = Color.DimGray,
                Text = "e.g. compliance@yourcompany.com; several with ; - uses the mail server from Security > Alerts" });
            y += 86;

            // This status is a snapshot from when the dialog opened and is not updated after tests
            // or sends. UseMnemonic is off so an '&' in an error message shows literally.
            var status = new Label { Left = 12, Top = y, Width = 616, Height = 40, UseMnemonic = false,
                Text = "Queue: " + IncidentForward.Waiting + " waiting" +
                       (IncidentForward.LastOk.Length > 0 ? "  -  last sent " + IncidentForward.LastOk : "") +
                       (IncidentForward.LastError.Length > 0 ? "\nLast error: " + IncidentForward.LastError : "") };
            f.Controls.Add(status);

            // The bottom buttons sit at a fixed Top of 520, independent of y, which works because
            // the dialog has a fixed size.
            var send = new Button { Text = "Send all incidents now", Left = 12, Top = 520, Width = 170, Height = 28 };
            var save = new Button { Text = "Save", Left = 446, Top = 520, Width = 85, Height = 28 };
            var close = new Button { Text = "Close", Left = 543, Top = 520, Width = 85, Height = 28, DialogResult = DialogResult.Cancel };
            f.Controls.AddRange(new Control[] { send, save, close });
            f.CancelButton = close;

            // All fields are written in one ApplyConfig call. A false return means NeedAdmin
            // stopped the save, and every caller then does nothing more.
            Func<bool> savecfg = () =>
            {
                if (NeedAdmin()) return false;         // the settings are machine-wide
                IncidentForward.ApplyConfig(url.Text, hdr.Text, sec.Text,
                    kind.SelectedIndex == 1 ? "sqlserver" : kind.SelectedIndex == 2 ? "odbc" : "none", conn.Text, mto.Text);
                return true;
            };
            // Only the exact caption "Incident forwarding" gets the warning icon and the plain
            // title. Every other caption is treated as a test result with the information icon.
            Action<string, string> show = (a, b) =>
                MessageBox.Show(this, a + "\n\n" + b,
                    a == "Incident forwarding" ? "Incident forwarding" : "Incident forwarding test",
                    MessageBoxButtons.OK,
                    a == "Incident forwarding" ? MessageBoxIcon.Warning : MessageBoxIcon.Information);

            save.Click += (_, _) => { if (!savecfg()) return; MessageBox.Show(this, "Saved.\n\n" + IncidentForward.Status(), "Incident forwarding", MessageBoxButtons.OK, MessageBoxIcon.Information); };
            // The REST and e-mail tests are awaited, while the database test at dtest runs
            // synchronously on the UI thread.
            wtest.Click += async (_, _) => { if (!savecfg()) return; show("Test - REST API", await IncidentForward.TestWebAsync()); };
            mtest.Click += async (_, _) => { if (!savecfg()) return; show("Test - e-mail", await IncidentForward.TestMailAsync()); };
            dtest.Click += (_, _) => { if (!savecfg()) return; show("Test - database", IncidentForward.TestDb()); };
            send.Click += (_, _) =>
            {
                if (!savecfg()) return;
                // Every incident is queued before the flush. The count shown is
                // Incidents.All().Count read at message time, not the number actually delivered.
                IncidentForward.EnqueueAll();
                IncidentForward.Flush();
                show("Incident forwarding", "Queued " + Incidents.All().Count + " incident(s).\n\n" + IncidentForward.Status());
            };
            f.ShowDialog(this);
        }
    }

    void RefreshIncidents()
    {
        // Before the incident view exists there is nothing to update, so the method returns
        // without marking anything as loaded.
        if (_incView == null) return;
        var all = Incidents.All();
        // New incidents are collected with ToList before their ids go into _incKnown, so the set
        // is not changed during the query.
        foreach (var inc in all.Where(i => !_incKnown.Contains(i.Id)).ToList())
        {
            _incKnown.Add(inc.Id);
            // First load = the existing log: raise nothing for old incidents.
            if (_incLoaded) NotifyIncident(inc);
        }
        // From now on, ids not yet in _incKnown raise NotifyIncident on later refreshes.
        _incLoaded = true;
        // Errors from the due-report notifications are swallowed so the header and list still
        // refresh.
        try { NotifyIncidentsDue(all); } catch { /* best effort */ }

        // Open and major counts leave out closed incidents. Overdue, auto-closed and needs-review
        // are counted over all incidents.
        int open = all.Count(i => i.Status != "closed");
        int major = all.Count(i => i.IsMajor && i.Status != "closed");
        int overdue = all.Count(i => i.Overdue);
        int auto = all.Count(i => i.AutoClosed);
        int review = all.Count(i => i.NeedsReview);
        // Among incidents with a non-empty NextDue, the one detected earliest is chosen and
        // formatted as "Id: due text".
        var next = all.Where(i => i.NextDue.Length > 0).OrderBy(i => i.Detected)
                      .Select(i => i.Id + ": " + i.NextDue).FirstOrDefault();
        // For example, 5 incidents with 2 open, 1 needing review, 1 open major and nothing overdue
        // or auto-closed give "5 incidents, 2 open (1 need review), 1 major".
        _incHead.Text = (License.Has("server") ? "" : "The incident log is part of the Pro plan - incidents are not recorded automatically. ") +
                        all.Count + " incidents, " + open + " open" + (review > 0 ? " (" + review + " need review)" : "") + ", " + major + " major" +
                        (auto > 0 ? ", " + auto + " closed automatically" : "") +
                        (overdue > 0 ? " - " + overdue + " REPORT(S) OVERDUE" : "") +
                        (IncidentForward.Configured
                            ? "  -  forwarded to the central register" +
                              (IncidentForward.Waiting > 0 ? " (" + IncidentForward.Waiting + " waiting" + (IncidentForward.LastError.Length > 0 ? ": " + IncidentForward.LastError : "") + ")" : "")
                            : "") +
                        (next != null ? "\nNext: " + next : "") +
                        "\nQuametix records attacks, firewall tampering, a stopped protection service and stopped security logging by itself" +
                        (Incidents.AutoCloseOn ? " and closes them once resolved and quiet for 24 h (not major ones, tampering or ones you worked on)" : "") +
                        "; add others with New incident.";
        _incHead.ForeColor = overdue > 0 ? Color.FromArgb(190, 0, 0) : Color.FromArgb(40, 40, 40);
        // The header is always updated, but the list is rebuilt only while its panel is visible.
        if (!_incPanel.Visible) return;
        // The filter is split on spaces. A row stays only when every term appears, ignoring case,
        // in the row's joined text. An empty filter has no terms, so every row stays. For example,
        // "mail major" matches the title "Mail server unreachable" together with the "MAJOR"
        // column.
        var terms = _incFilter.Text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var selIds = new HashSet<string>(_incView.SelectedItems.Cast<ListViewItem>().Select(x => (string)x.Tag));   // the 10 s refresh keeps the selection
        _incView.BeginUpdate();
        _incView.Items.Clear();
        foreach (var inc in all)
        {
            string[] row = { inc.Id, UtcTime.ToLocal(inc.Detected).ToString("yyyy-MM-dd HH:mm"), inc.Title,
                             inc.Category, inc.StatusText, inc.IsMajor ? "MAJOR" + (inc.MajorDecided ? "" : " (suggested)") : "no", inc.NextDue };
            string line = string.Join(" ", row);
            if (!terms.All(t => line.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
            var item = new ListViewItem(row) { Tag = inc.Id };
            // Colour precedence: overdue gives red and bold, otherwise closed gives gray,
            // otherwise needs review gives orange.
            if (inc.Overdue) { item.ForeColor = Color.FromArgb(190, 0, 0); item.Font = new Font(_incView.Font, FontStyle.Bold); }
            else if (inc.Status == "closed") item.ForeColor = Color.Gray;
            else if (inc.NeedsReview) item.ForeColor = Color.FromArgb(170, 90, 0);
            if (inc.AutoClosed) item.ToolTipText = "Closed automatically: " + inc.AutoCloseReason;
            _incView.Items.Add(item);
            // Rows whose Id was selected before the rebuild are selected again, since Tag holds
            // the Id.
            if (selIds.Contains(inc.Id)) item.Selected = true;
        }
        _incView.EndUpdate();
        FitColumns(_incView, false);
        // The count shows all incidents, not just the rows that pass the filter.
        SetViewCount("Incidents", "Incidents: " + all.Count + " (" + open + " open" + (auto > 0 ? ", " + auto + " closed automatically" : "") + ")");
    }

    void NewIncident()
    {
        // Returns without creating anything when NeedAdmin says elevation is needed.
        if (NeedAdmin()) return;
        string title = AskText("New incident", "What happened? (a short title, e.g. 'Mail server unreachable', 'Phishing - user entered password')", "");
        // Cancel returns null and a blank title returns an empty string; both stop here.
        if (string.IsNullOrEmpty(title)) return;
        // A manual incident always starts with category "Other". The refresh right after creation
        // picks up its id like any other new incident.
        var inc = Incidents.Create("manual", "Other", title, "entered on " + Environment.MachineName, Environment.UserName, null);
        SelectTree("incidents");
        RefreshIncidents();
        EditIncident(inc);
    }

    /// <summary>
    /// Returns the trimmed text on OK, or null on Cancel, Escape or closing the window. Enter
    /// triggers OK through AcceptButton.
    /// </summary>
    string AskText(string caption, string text, string value)
    {
        using (var f = new Form
        {
            Text = caption,
            ClientSize = new Size(520, 130),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
        })
        {
            f.Controls.Add(new Label { Left = 12, Top = 10, Width = 496, Height = 34, Text = text });
            var box = new TextBox { Left = 12, Top = 48, Width = 496, Text = value };
            f.Controls.Add(box);
            var ok = new Button { Text = "OK", Left = 336, Top = 90, Width = 82, Height = 28, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", Left = 426, Top = 90, Width = 82, Height = 28, DialogResult = DialogResult.Cancel };
            f.Controls.AddRange(new Control[] { ok, cancel });
            f.AcceptButton = ok;
            f.CancelButton = cancel;
            return f.ShowDialog(this) == DialogResult.OK ? box.Text.Trim() : null;
        }
    }
}
