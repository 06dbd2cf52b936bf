/*
 * Opens a modal editor for one incident. The form is laid out in code, with a running y offset
 * moving down the form. Edits stay in the controls and in captured locals (report-sent times,
 * pending notes) until Save. Save then runs apply, which reloads the stored incident, compares it
 * with the controls, writes a "Changed" summary and the pending notes to the timeline, and saves.
 * Reopen, report export and the AI narrative act straight away without that comparison.
 * SaveIncidentReport renders the latest stored copy of an incident to HTML and tries to open the
 * file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace WinFwView;

public partial class MainForm
{
    /// <summary>
    /// The lambdas below capture the parameter inc, and apply reassigns it to the reloaded copy, so
    /// handlers running after apply see that copy.
    /// </summary>
    void EditIncident(Incident inc)
    {
        using (var f = new Form
        {
            Text = inc.Id + " - " + inc.Title,
            ClientSize = new Size(820, 720),      // room for the timeline above the bottom bar
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            ShowInTaskbar = false,
            MinimumSize = new Size(760, 700),
        })
        {
            // y is the top of the next row. Each section adds its own height plus a gap, and the
            // box helper advances it too, so the sections must be built in on-screen order.
            int y = 10;
            // L puts a label on the form itself, not in a group box. It shifts the label 4 px down
            // to line up with the input beside it, and returns the label so callers can change its
            // width.
            Func<string, int, int, Label> L = (t, lx, ly) => { var l = new Label { Left = lx, Top = ly + 4, Width = 86, Text = t }; f.Controls.Add(l); return l; };
            L("Title:", 12, y);
            var title = new TextBox { Left = 100, Top = y, Width = 700, Text = inc.Title, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            f.Controls.Add(title);
            y += 30;
            L("Category:", 12, y);
            // The category combo is editable, and cat.Text is what gets saved, so a category typed
            // in or stored outside this list is kept as it is.
            var cat = new ComboBox { Left = 100, Top = y, Width = 220 };
            cat.Items.AddRange(new object[] { "Cyber attack", "Unauthorised change", "Unauthorised access", "Malware",
                "Data loss / leak", "Security control unavailable", "Security logging interrupted",
                "Availability / outage", "Other" });
            cat.Text = inc.Category;
            f.Controls.Add(cat);
            L("Status:", 340, y).Width = 50;
            // DropDownList allows only the four listed statuses to be chosen.
            var st = new ComboBox { Left = 392, Top = y, Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
            st.Items.AddRange(new object[] { "open", "investigating", "resolved", "closed" });
            st.SelectedItem = inc.Status;
            // A stored status that is not in the list leaves the index at -1, so the box falls
            // back to "open". Saving then records that as a status change.
            if (st.SelectedIndex < 0) st.SelectedIndex = 0;
            f.Controls.Add(st);
            L("Responsible:", 540, y);
            var owner = new TextBox { Left = 620, Top = y, Width = 180, Text = inc.Owner };
            f.Controls.Add(owner);
            y += 30;
            // The auto-closed text wins over the needs-review text because of the nested
            // conditional. When neither applies, only the detection time and source are shown.
            L("Detected " + UtcTime.ToLocal(inc.Detected).ToString("yyyy-MM-dd HH:mm") + "  -  " + inc.Source +
                        (inc.AutoClosed ? "  -  CLOSED AUTOMATICALLY: " + inc.AutoCloseReason
                         : inc.NeedsReview ? "  -  NEEDS REVIEW (firewall changed outside Quametix - never closed automatically)" : ""), 12, y).Width = 790;
            y += 26;

            // --- classification + major decision ------------------------------------------
            var cg = new GroupBox { Left = 12, Top = y, Width = 790, Height = 152, Text = "Classification (DORA criteria)",
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            f.Controls.Add(cg);
            // These checkboxes go into the group box, so their coordinates are relative to cg
            // rather than to the form.
            Func<string, int, int, bool, CheckBox> cb = (t, cx, cy, v) =>
            {
                var c = new CheckBox { Text = t, Left = cx, Top = cy, Width = 380, Checked = v };
                cg.Controls.Add(c);
                return c;
            };
            var c1 = cb("Critical or important functions / services affected", 12, 20, inc.CriticalServices);
            var c2 = cb("Malicious unauthorised access (data losses possible)", 400, 20, inc.MaliciousAccess);
            var c3 = cb("Clients / counterparts / transactions affected", 12, 44, inc.Clients);
            var c4 = cb("Reputational impact", 400, 44, inc.Reputation);
            var c5 = cb("Duration or service downtime above threshold", 12, 68, inc.Duration);
            var c6 = cb("Two or more EU Member States affected", 400, 68, inc.Spread);
            var c7 = cb("Data losses (availability, integrity, confidentiality)", 12, 92, inc.DataLoss);
            var c8 = cb("Economic impact above threshold", 400, 92, inc.Economic);
            var suggLabel = new Label { Left = 12, Top = 122, Width = 380, Height = 20, Font = new Font(Font, FontStyle.Bold) };
            cg.Controls.Add(suggLabel);
            var dec = new ComboBox { Left = 400, Top = 118, Width = 370, DropDownStyle = ComboBoxStyle.DropDownList };
            dec.Items.AddRange(new object[] { "Decision: follow the criteria", "Decision: MAJOR incident", "Decision: not major" });
            // Index 0 means no explicit decision, 1 means decided major, and 2 means decided not
            // major. For example, MajorDecided true with Major false selects 2.
            dec.SelectedIndex = !inc.MajorDecided ? 0 : inc.Major ? 1 : 2;
            cg.Controls.Add(dec);
            // current builds a temporary Incident from the eight criteria and the decision. This
            // lets Incident's own SuggestMajor logic run without touching inc, and apply reuses it
            // to detect classification changes.
            Func<Incident> current = () => new Incident
            {
                CriticalServices = c1.Checked, MaliciousAccess = c2.Checked, Clients = c3.Checked, Reputation = c4.Checked,
                Duration = c5.Checked, Spread = c6.Checked, DataLoss = c7.Checked, Economic = c8.Checked,
                MajorDecided = dec.SelectedIndex != 0, Major = dec.SelectedIndex == 1,
            };
            Action syncSugg = () => suggLabel.Text = "Suggestion from the criteria: " + (current().SuggestMajor ? "MAJOR" : "not major");
            // Only the checkboxes are wired here, so changing the decision combo does not refresh
            // the suggestion label.
            foreach (var c in new[] { c1, c2, c3, c4, c5, c6, c7, c8 }) c.CheckedChanged += (_, _) => syncSugg();
            syncSugg();
            y += 160;

            // --- DORA reporting phases -----------------------------------------------------
            var rp = new GroupBox { Left = 12, Top = y, Width = 790, Height = 56, Text = "Reporting to the competent authority (major incidents)",
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            f.Controls.Add(rp);
            // These are local copies that the buttons toggle. inc is only updated in apply, so
            // cancelling the dialog discards the toggles.
            DateTime iS = inc.InitialSent, mS = inc.IntermediateSent, fS = inc.FinalSent;      // MinValue = not sent yet
            Func<DateTime, string> on = t => " " + UtcTime.ToLocal(t).ToString("MM-dd HH:mm");
            var b1 = new Button { Left = 12, Top = 20, Width = 250, Height = 26 };
            var b2 = new Button { Left = 268, Top = 20, Width = 250, Height = 26 };
            var b3 = new Button { Left = 524, Top = 20, Width = 250, Height = 26 };
            rp.Controls.AddRange(new Control[] { b1, b2, b3 });
            Action syncR = () =>
            {
                // The "due" hint uses inc.IsMajor from the stored classification, not the
                // checkboxes, so it does not follow classification edits until they are saved.
                b1.Text = iS > DateTime.MinValue ? "Initial notification - sent" + on(iS) : inc.IsMajor ? "Mark INITIAL sent - due" + on(inc.InitialDue) : "Mark INITIAL notification as sent";
                // When the final report is marked sent but the intermediate one is not, the
                // intermediate button still reads "sent", without a time.
                b2.Text = mS > DateTime.MinValue ? "Intermediate report - sent" + on(mS) : fS > DateTime.MinValue ? "Intermediate report - sent" : "Mark INTERMEDIATE report as sent";
                b3.Text = fS > DateTime.MinValue ? "Final report - sent" + on(fS) : "Mark FINAL report as sent";
            };
            // One click marks a report sent at the current UTC time, and a second click clears the
            // mark back to MinValue.
            Func<DateTime, DateTime> flip = t => t > DateTime.MinValue ? DateTime.MinValue : DateTime.UtcNow;
            b1.Click += (_, _) => { iS = flip(iS); syncR(); };
            b2.Click += (_, _) => { mS = flip(mS); syncR(); };
            // Marking the final report sent also fills in an unsent intermediate report with the
            // same time. Unmarking the final one leaves the intermediate time in place. For
            // example, mS unset and a click at 10:00 set both fS and mS to 10:00; a second click
            // clears fS, but mS stays 10:00.
            b3.Click += (_, _) => { fS = flip(fS); if (fS > DateTime.MinValue && mS == DateTime.MinValue) mS = fS; syncR(); };
            syncR();
            y += 62;

            // Each call adds a label row of 22 px, then a 38 px multiline box with a 46 px step,
            // and advances the shared y. Successive calls therefore stack downwards.
            Func<string, string, TextBox> box = (t, v) =>
            {
                L(t, 12, y);
                y += 22;
                var tb = new TextBox { Left = 12, Top = y, Width = 790, Height = 38, Text = v, Multiline = true,
                    ScrollBars = ScrollBars.Vertical, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
                f.Controls.Add(tb);
                y += 46;
                return tb;
            };
            var impact = box("Impact:", inc.Impact);
            var cause = box("Root cause:", inc.RootCause);
            var meas = box("Measures:", inc.Measures);

            // The timeline is the only control here anchored to the bottom, so it takes up extra
            // height when the form is resized. The bottom bar is docked below it.
            var tl = new ListView
            {
                Left = 12,
                Top = y,
                Width = 790,
                Height = 96,
                View = View.Details,
                FullRowSelect = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            };
            tl.Columns.Add("Time", 120);
            tl.Columns.Add("By", 90);
            tl.Columns.Add("Entry", 560);
            foreach (var e in inc.Timeline)
                tl.Items.Add(new ListViewItem(new[] { UtcTime.ToLocal(e.Time).ToString("yyyy-MM-dd HH:mm:ss"), e.Who, e.Text }));
            f.Controls.Add(tl);

            // null means the hash chain verified. Any other value is a description of the break,
            // shown in red on the bottom bar.
            var chain = Incidents.Verify(inc);
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 78 };
            f.Controls.Add(bottom);
            var note = new TextBox { Left = 12, Top = 6, Width = 560, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            bottom.Controls.Add(note);
            var addNote = new Button { Text = "Add to timeline", Left = 580, Top = 4, Width = 120, Height = 26, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            bottom.Controls.Add(addNote);
            // Reopen is offered only when the stored status is "closed".
            var reopen = new Button { Text = "Reopen", Left = 708, Top = 4, Width = 100, Height = 26, Anchor = AnchorStyles.Top | AnchorStyles.Right, Visible = inc.Status == "closed" };
            bottom.Controls.Add(reopen);
            bottom.Controls.Add(new Label { Left = 12, Top = 34, Width = 360, Height = 18, ForeColor = chain == null ? Color.FromArgb(0, 110, 40) : Color.FromArgb(190, 0, 0), Text = chain == null ? "Timeline intact (hash chain verified)" : "Timeline CHANGED: " + chain });
            var save = new Button { Text = "Save", Left = 452, Top = 44, Width = 90, Height = 28, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            var report = new Button
            {
                Text = "Incident report (DORA)...",
                Left = 548,
                Top = 44,
                Width = 164,
                Height = 28,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            };
            var ai = new Button { Text = "Ask AI...", Left = 718, Top = 44, Width = 90, Height = 28, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            bottom.Controls.AddRange(new Control[] { save, report, ai });

            // Notes added in this dialog wait here and are only written to the timeline on Save.
            // Closing the dialog any other way drops them, even though the list already shows
            // them.
            var pending = new List<string>();
            reopen.Click += (_, _) =>
            {
                // Reopen writes through Incidents.Reopen at once and closes the dialog. Other
                // edits and pending notes are not applied.
                Incidents.Reopen(inc, Environment.UserName);
                f.DialogResult = DialogResult.OK;
                f.Close();
            };
            addNote.Click += (_, _) =>
            {
                // Blank notes are ignored. The row added to the list shows the local time and user
                // for display only.
                if (string.IsNullOrWhiteSpace(note.Text)) return;
                pending.Add(note.Text.Trim());
                tl.Items.Add(new ListViewItem(new[] { DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Environment.UserName, note.Text.Trim() }));
                note.Clear();
            };

            Action apply = () =>
            {
                // apply runs only from Save. The stored copy is reloaded so the comparison and the
                // write-back start from the latest record, and the dialog's copy is used when Get
                // returns null.
                inc = Incidents.Get(inc.Id) ?? inc;      // what the service appended meanwhile stays
                // what changed goes into the timeline too
                var changes = new List<string>();
                // diff treats null and empty as equal and records the new value. For example,
                // Owner null with an empty box adds nothing, while an empty owner changed to
                // "alice" adds "responsible: alice".
                Action<string, string, string> diff = (what, a, b) => { if ((a ?? "") != (b ?? "")) changes.Add(what + ": " + (b ?? "")); };
                diff("title", inc.Title, title.Text.Trim()); diff("category", inc.Category, cat.Text.Trim());
                // An empty status selection keeps the stored status, so that case never counts as
                // a change.
                diff("status", inc.Status, st.SelectedItem as string ?? inc.Status); diff("responsible", inc.Owner, owner.Text.Trim());
                diff("impact", inc.Impact, impact.Text); diff("root cause", inc.RootCause, cause.Text); diff("measures", inc.Measures, meas.Text);
                var cc = current();
                // decCh covers all eight criteria plus the decision, compared against the reloaded
                // copy.
                bool decCh = cc.CriticalServices != inc.CriticalServices || cc.MaliciousAccess != inc.MaliciousAccess || cc.Clients != inc.Clients
                    || cc.Reputation != inc.Reputation || cc.Duration != inc.Duration || cc.Spread != inc.Spread || cc.DataLoss != inc.DataLoss
                    || cc.Economic != inc.Economic || cc.MajorDecided != inc.MajorDecided || cc.Major != inc.Major;
                // Sent times are compared against the reloaded copy, so only toggles that differ
                // from the stored state are recorded.
                if (iS != inc.InitialSent) changes.Add(iS > DateTime.MinValue ? "initial notification sent" : "initial notification not sent");
                if (mS != inc.IntermediateSent) changes.Add(mS > DateTime.MinValue ? "intermediate report sent" : "intermediate report not sent");
                if (fS != inc.FinalSent) changes.Add(fS > DateTime.MinValue ? "final report sent" : "final report not sent");
                inc.Title = title.Text.Trim();
                inc.Category = cat.Text.Trim();
                inc.Status = st.SelectedItem as string ?? inc.Status;
                inc.Owner = owner.Text.Trim();
                inc.Impact = impact.Text;
                inc.RootCause = cause.Text;
                inc.Measures = meas.Text;
                inc.CriticalServices = c1.Checked;
                inc.MaliciousAccess = c2.Checked;
                inc.Clients = c3.Checked;
                inc.Reputation = c4.Checked;
                inc.Duration = c5.Checked;
                inc.Spread = c6.Checked;
                inc.DataLoss = c7.Checked;
                inc.Economic = c8.Checked;
                inc.MajorDecided = dec.SelectedIndex != 0;
                inc.Major = dec.SelectedIndex == 1;
                inc.InitialSent = iS;
                inc.IntermediateSent = mS;
                inc.FinalSent = fS;
                // The close time is set the first time the status becomes closed and is cleared
                // whenever it is not closed. Re-saving a closed incident keeps its original close
                // time.
                if (inc.Status == "closed" && inc.Closed == DateTime.MinValue) inc.Closed = DateTime.UtcNow;
                if (inc.Status != "closed") inc.Closed = DateTime.MinValue;
                if (decCh)
                {
                    // The classification time is stamped only on the first classification change.
                    // IsMajor in the next line already reflects the new field values.
                    if (inc.Classified == DateTime.MinValue) inc.Classified = DateTime.UtcNow;
                    changes.Add("classification: " + (inc.IsMajor ? "MAJOR" : "not major") + (inc.MajorDecided ? " (decided)" : " (by the criteria)"));
                }
                // The change summary goes first, so the timeline order is: summary, notes in the
                // order they were added, then "Record updated.". All entries are written before
                // the single Save call.
                if (changes.Count > 0) pending.Insert(0, "Changed - " + string.Join("; ", changes.ToArray()));
                foreach (var t in pending) Incidents.Add(inc, Environment.UserName, t);
                pending.Clear();
                Incidents.Save(inc);
            };
            save.Click += (_, _) =>
            {
                // When NeedAdmin returns true, the save is abandoned and the dialog stays open
                // with its edits.
                if (NeedAdmin()) return;
                // Adding this entry means every save writes at least one timeline entry, even when
                // nothing changed.
                pending.Add("Record updated.");
                apply();
                f.DialogResult = DialogResult.OK;
                f.Close();
            };
            // The report reloads the stored copy by Id, so edits not yet saved in this dialog are
            // not in it.
            report.Click += (_, _) => SaveIncidentReport(inc);
            // The narrative is generated from inc as it is when clicked, and the result is only
            // displayed.
            ai.Click += async (_, _) => ShowAi(await Ai.IncidentNarrativeAsync(inc),
                "AI wording - NOT added to the timeline; copy what you accept. Nothing is changed.");
            f.ShowDialog(this);
        }
        // This refresh runs however the dialog closed, including Cancel and Reopen.
        RefreshIncidents();
    }

    /// <summary>
    /// The file name is the incident Id plus the local time to the minute, for example
    /// Id-report-yyyy-MM-dd-HHmm.html. Two exports within the same minute share that name.
    /// </summary>
    void SaveIncidentReport(Incident i)
    {
        try
        {
            var path = ReportBuilder.Save(Incidents.ReportHtml(Incidents.Get(i.Id) ?? i), i.Id + "-report-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".html");
            _stState.Text = "incident report saved: " + path;
            // The open attempt has its own try, so a failed launch does not turn a saved report
            // into a reported failure.
            try { System.Diagnostics.Process.Start(path); } catch { /* opens in the browser */ }
        }
        catch (Exception ex)
        {
            // Failures in building or saving the report appear only in the status bar text.
            _stState.Text = "incident report failed: " + ex.Message;
        }
    }
}
