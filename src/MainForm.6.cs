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
        void SaveIncidentReport(Incident inc)
        {
            string file = Path.Combine(EngineSettings.AppDir, "incident-" + inc.Id + "-" + UtcTime.ToLocal(DateTime.UtcNow).ToString("yyyy-MM-dd") + ".html");
            Busy(true);
            _stState.Text = "saving report...";
            Worker(delegate {
                string err = null;
                try { File.WriteAllText(file, ReportDoc.Incident(inc), Encoding.UTF8); }
                catch (Exception ex) { err = ex.Message; }
                Invoke((MethodInvoker)delegate {
                    Busy(false);
                    _stState.Text = err == null ? "report saved: " + file : "report failed: " + err;
                    if (err == null)
                    {
                        try { Process.Start(file); } catch { }
                    }
                });
            });
        }

        void BuildIncidents()
        {
            DoubleBufferedListView lv = MakeList(true);
            Func<Incident> sel = SelectedIncident;
            Panel bar = new Panel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(6) };
            Button add = new Button { Text = "+ Add", Left = 8, Top = 4, Width = 78, Height = 26 };
            int x = 94;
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
                if (NeedAdmin()) { autoClose.Checked = Incidents.AutoCloseOn; return; }
                Incidents.AutoCloseOn = autoClose.Checked;
                _stState.Text = "automatic incident close " + (autoClose.Checked ? "on" : "off");
            };
            mm.Opening += delegate { autoClose.Checked = Incidents.AutoCloseOn; };
            mm.Items.Add(autoClose);
            mm.Items.Add(new ToolStripMenuItem("Open this incident", null, delegate { Incident s = sel(); if (s != null) EditIncident(s); }));
            mm.Items.Add(new ToolStripMenuItem("Ask AI to review", null, delegate {
                Incident s = sel();
                if (s != null) AskAiIncident(s, null);
                else AskAi("Review this computer's ICT incident register for DORA: is anything misclassified, overdue or missing?", IncidentsText(WaveLogins), null);
            }));
            more.Click += delegate { mm.Show(more, 0, more.Height); };

            add.Click += delegate { EditIncident(new Incident { Detected = DateTime.UtcNow }); };
            bar.Controls.Add(add);
            lv.DoubleClick += delegate { Incident s = sel(); if (s != null) EditIncident(s); };

            lv.ContextMenu = CopyMenu(delegate { return IncidentsText(null); });
            _tab["incidents"] = lv;
        }

        // Open incidents, and closed ones detected within the last days.
        List<Incident> RecentIncidents(int days)
        {
            return new List<Incident>(Incidents.All()).FindAll(delegate (Incident i) { return i.Detected >= DateTime.UtcNow.AddDays(-days) || i.Status != "closed"; });
        }

        static bool HasAnyWord(string line, string[] words)
        {
            return Array.Exists(words, delegate (string w) { return line.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0; });
        }

        // --- Incident forwarding: REST API, database or e-mail ---
        void IncidentForwardingDialog()
        {
            SetSession();
            Form f = Dialog("Incident forwarding", 700, 400);
            f.Controls.Add(new Label { Left = 12, Top = 15, AutoSize = true, Text = "REST API address" });
            TextBox url = new TextBox { Left = 150, Top = 12, Width = 520, Text = IncidentForward.WebUrl };
            f.Controls.Add(new Label { Left = 12, Top = 45, AutoSize = true, Text = "Header" });
            TextBox hdr = new TextBox { Left = 150, Top = 42, Width = 520, Text = IncidentForward.WebHeader };
            f.Controls.Add(new Label { Left = 12, Top = 75, AutoSize = true, Text = "Secret" });
            TextBox sec = new TextBox { Left = 150, Top = 72, Width = 520, UseSystemPasswordChar = true };
            f.Controls.Add(new Label { Left = 12, Top = 105, AutoSize = true, Text = "Database" });
            ComboBox kind = new ComboBox { Left = 150, Top = 102, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            kind.Items.AddRange(new object[] { "(none)", "SQL Server", "ODBC" });
            kind.SelectedIndex = IncidentForward.DbKind == "sqlserver" ? 1 : IncidentForward.DbKind == "odbc" ? 2 : 0;
            f.Controls.Add(new Label { Left = 12, Top = 135, AutoSize = true, Text = "Connection" });
            TextBox conn = new TextBox { Left = 150, Top = 132, Width = 520, UseSystemPasswordChar = true };
            Label hint = new Label { Left = 150, Top = 158, Width = 520, Height = 32, ForeColor = Color.Gray };
            Action syncK = delegate {
                hint.Text = kind.SelectedIndex == 1 ? "e.g.  Server=sql01;Database=Security;Integrated Security=True   (the service runs as SYSTEM = the computer account)  or  User Id=...;Password=..."
                    : kind.SelectedIndex == 2 ? "e.g.  Driver={PostgreSQL Unicode};Server=db01;Database=security;Uid=quametix;Pwd=...   or  DSN=MyRegister" : "";
            };
            kind.SelectedIndexChanged += delegate { syncK(); };
            syncK();
            f.Controls.Add(new Label { Left = 12, Top = 203, AutoSize = true, Text = "E-mail to" });
            TextBox mto = new TextBox { Left = 150, Top = 200, Width = 520, Text = IncidentForward.MailTo };
            Label status = new Label { Left = 12, Top = 290, Width = 660, Height = 40 };

            Action save = delegate {
                IncidentForward.WebUrl = url.Text;
                IncidentForward.WebHeader = hdr.Text;
                if (sec.Text.Length > 0) IncidentForward.WebSecret = sec.Text;
                IncidentForward.DbKind = kind.SelectedIndex == 1 ? "sqlserver" : kind.SelectedIndex == 2 ? "odbc" : "";
                if (conn.Text.Length > 0) IncidentForward.DbConnection = conn.Text;
                IncidentForward.MailTo = mto.Text;
            };
            Action<string, string> show = delegate (string what, string err) {
                status.ForeColor = err == null ? Color.FromArgb(0, 110, 40) : Color.FromArgb(190, 0, 0);
                status.Text = what + (err == null ? ": OK" : ": " + err);
            };

            Button bSave = new Button { Text = "Save", Left = 12, Top = 245, Width = 90, Height = 28 };
            bSave.Click += delegate {
                if (NeedAdmin()) return;
                save();
                show("Saved", null);
            };
            Button bWeb = new Button { Text = "Test REST API", Left = 110, Top = 245, Width = 120, Height = 28 };
            bWeb.Click += delegate {
                if (NeedAdmin()) return;
                save();
                Cursor = Cursors.WaitCursor;
                Incident test = new Incident { Id = "INC-TEST", Title = "Quametix test - please ignore", Category = "Other", Status = "closed", Source = "Quametix forwarding test", Detected = DateTime.UtcNow, Classified = DateTime.MinValue, InitialSent = DateTime.MinValue, IntermediateSent = DateTime.MinValue, FinalSent = DateTime.MinValue, Closed = DateTime.UtcNow };
                try { show("REST API test", IncidentForward.WebUrl.Length == 0 ? "enter the address first" : IncidentForward.PostWeb(IncidentForward.Payload(test))); }
                finally { Cursor = Cursors.Default; }
            };
            Button bMail = new Button { Text = "Test e-mail", Left = 238, Top = 245, Width = 110, Height = 28 };
            bMail.Click += delegate {
                if (NeedAdmin()) return;
                save();
                Cursor = Cursors.WaitCursor;
                Incident test = new Incident { Id = "INC-TEST", Title = "Quametix test - please ignore", Category = "Other", Status = "closed", Source = "Quametix forwarding test", Detected = DateTime.UtcNow, Classified = DateTime.MinValue, InitialSent = DateTime.MinValue, IntermediateSent = DateTime.MinValue, FinalSent = DateTime.MinValue, Closed = DateTime.UtcNow };
                try { show("E-mail test", IncidentForward.MailTo.Length == 0 ? "enter the address first" : !Alerts.MailConfigured ? "set up the mail server first: Security > Alerts" : IncidentForward.Mail(test)); }
                finally { Cursor = Cursors.Default; }
            };
            Button bDb = new Button { Text = "Test database", Left = 356, Top = 245, Width = 110, Height = 28 };
            bDb.Click += delegate {
                if (NeedAdmin()) return;
                save();
                Cursor = Cursors.WaitCursor;
                try { show("Database test", IncidentForward.DbKind.Length == 0 ? "choose the type first" : IncidentForward.TestDb()); }
                finally { Cursor = Cursors.Default; }
            };
            Button bAll = new Button { Text = "Send all incidents", Left = 474, Top = 245, Width = 140, Height = 28 };
            bAll.Click += delegate {
                if (NeedAdmin()) return;
                save();
                foreach (Incident i in Incidents.All()) IncidentForward.Enqueue(i.Id);
                if (!_clientMode) IncidentForward.Run(true);
                show("All incidents queued (" + IncidentForward.Waiting + " waiting) - the protection service sends them within a minute", null);
            };

            f.Controls.AddRange(new Control[] { url, hdr, sec, kind, conn, hint, mto, status, bSave, bWeb, bMail, bDb, bAll });
            f.ShowDialog();
        }

        // Incident editor - criteria, notifications, root steps and bulletin log.
        void EditIncident(Incident original)
        {
            Form f = Dialog(original.Id == "" ? "New incident" : "Incident " + original.Id, 860, 700);
            f.BackColor = Color.White;
            TabControl tabs = new TabControl { Dock = DockStyle.Top, Height = 500, Padding = new Point(12, 6) };
            TabPage pInc = new TabPage { Text = " Incident ", BackColor = Color.White };
            TabPage pRes = new TabPage { Text = " Response ", BackColor = Color.White };
            TabPage pMes = new TabPage { Text = " Bulletins ", BackColor = SectionBg };
            tabs.TabPages.Add(pInc); tabs.TabPages.Add(pRes); tabs.TabPages.Add(pMes);

            int y = 12;
            Func<string, int, int, Label> L = delegate (string t, int lx, int ly) {
                Label a = new Label { Left = lx, Top = ly + 3, AutoSize = true, Text = t };
                f.Controls.Add(a);
                return a;
            };
            Button ask = new Button { Text = "Ask AI", Left = 468, Top = 6, Width = 80, Height = 22 };
            ask.Click += delegate { AskAiIncident(original, f); };
            f.Controls.Add(ask);

            TextBox title = new TextBox { Left = 100, Top = y, Width = 700, Text = original.Title }; y += 32;
            ComboBox cat = new ComboBox { Left = 100, Top = y, Width = 240 };
            cat.Items.AddRange(new object[] { "(choose)", "Ransomware", "Data breach", "System intrusion", "DDoS", "Account compromise", "Malware", "Other" });
            cat.Text = original.Category; y += 32;
            ComboBox st = new ComboBox { Left = 100, Top = y, Width = 160 };
            st.Items.AddRange(new object[] { "open", "investigating", "closed" }); st.SelectedItem = original.Status; y += 32;
            TextBox owner = new TextBox { Left = 100, Top = y, Width = 380, Text = original.Owner }; y += 44;

            GroupBox g = new GroupBox { Left = 12, Top = y, Width = 780, Height = 118, Text = "Classification (the seven criteria together)", BackColor = Color.White };
            f.Controls.Add(g);
            Func<string, int, int, bool, CheckBox> crit = delegate (string t, int cx, int cy, bool v) {
                CheckBox a = new CheckBox { Left = cx, Top = cy, Width = 380, Text = t, Checked = v };
                g.Controls.Add(a);
                return a;
            };
            CheckBox c1 = crit("Critical or important services unavailable", 12, 22, original.CriticalServices);
            CheckBox c2 = crit("Malicious access (with malware)", 12, 42, original.MaliciousAccess);
            CheckBox c3 = crit("Client impact > 10%", 12, 62, original.Clients);
            CheckBox c4 = crit("Reputational damage", 412, 22, original.Reputation);
            CheckBox c5 = crit("Duration > 24 h", 412, 42, original.Duration);
            CheckBox c6 = crit("Geographical spread", 412, 62, original.Spread);
            CheckBox c7 = crit("Confidentiality/integrity/availability breach (with data loss)", 12, 82, original.DataLoss);
            CheckBox c8 = crit("Economic damage", 412, 82, original.Economic);
            y += 130;
            Label sugg = new Label { Left = 12, Top = y, Width = 780, Font = new Font(Font, FontStyle.Bold) }; f.Controls.Add(sugg);
            y += 26;
            ComboBox dec = new ComboBox { Left = 100, Top = y, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
            dec.Items.AddRange(new object[] { "By the criteria", "Major (decided)", "Not major (decided)" });
            dec.SelectedIndex = !original.MajorDecided ? 0 : (original.Major ? 1 : 2); f.Controls.Add(dec); L("Decision", 12, y); y += 36;

            CheckBox[] crits = { c1, c2, c3, c4, c5, c6, c7, c8 };
            Func<Incident> current = delegate { return new Incident { CriticalServices = c1.Checked, MaliciousAccess = c2.Checked, Clients = c3.Checked, Reputation = c4.Checked, Duration = c5.Checked, Spread = c6.Checked, DataLoss = c7.Checked, Economic = c8.Checked }; };
            Action syncS = delegate {
                bool m = current().SuggestMajor;
                sugg.Text = "The criteria suggest: " + (m ? "MAJOR incident - report it" : "not major");
                sugg.ForeColor = m ? Color.FromArgb(190, 0, 0) : Color.FromArgb(0, 110, 40);
            };
            EventHandler synco = delegate { syncS(); };
            foreach (CheckBox c in crits) c.CheckedChanged += synco;
            syncS();

            // Notifications and report - DORA deadlines after classification.
            int yS = 12;
            DateTime iS = original.InitialSent, mS = original.IntermediateSent, fS = original.FinalSent;
            Button b1 = new Button { Left = 12, Top = yS, Width = 780, Height = 26 }; pRes.Controls.Add(b1);
            Button b2 = new Button { Left = 12, Top = yS + 30, Width = 780, Height = 26 }; pRes.Controls.Add(b2);
            Button b3 = new Button { Left = 12, Top = yS + 60, Width = 780, Height = 26 }; pRes.Controls.Add(b3);
            Action syncR = delegate {
                b1.Text = iS > DateTime.MinValue ? "Initial sent " + UtcTime.ToLocal(iS).ToString("MM-dd HH:mm") : "Initial notification sent (due " + UtcTime.ToLocal(original.InitialDue).ToString("MM-dd HH:mm") + ")";
                b2.Text = mS > DateTime.MinValue ? "Intermediate sent " + UtcTime.ToLocal(mS).ToString("MM-dd HH:mm") : "Intermediate report sent";
                b3.Text = fS > DateTime.MinValue ? "Final sent " + UtcTime.ToLocal(fS).ToString("yyyy-MM-dd") : "Final report sent";
            };
            b1.Click += delegate { if (iS == DateTime.MinValue) iS = DateTime.UtcNow; syncR(); };
            b2.Click += delegate { if (mS == DateTime.MinValue) mS = DateTime.UtcNow; syncR(); };
            b3.Click += delegate { if (fS == DateTime.MinValue) fS = DateTime.UtcNow; syncR(); };
            syncR();

            // Root steps - saved with Save.
            Func<string, string, TextBox> box = delegate (string label, string v) {
                L(label, 12, y);
                TextBox a = new TextBox { Left = 100, Top = y, Width = 700, Height = 44, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = (v ?? "").Replace("\n", "\r\n"), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
                f.Controls.Add(a);
                y += 50;
                return a;
            };
            TextBox impact = box("Impact", original.Impact),
                    cause = box("Root cause", original.RootCause),
                    meas = box("Measures", original.Measures);
            Button reopen = new Button { Text = "Reopen this incident", Left = 100, Top = y, Width = 180 };
            reopen.Click += delegate { st.SelectedItem = "open"; reopen.Enabled = false; }; f.Controls.Add(reopen);

            // Bulletins - existing history plus quick notes (saved with Save).
            ListView tl = MakeList(true);
            foreach (string e in original.Timeline)
            {
                string[] p = e.Split(new char[] { '\t' });
                while (p.Length < 3) p = new List<string>(p) { "" }.ToArray();
                tl.Items.Add(new ListViewItem(new string[] { UtcTime.ToLocal(DateTime.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture)).ToString("yyyy-MM-dd HH:mm:ss"), p[1], p[2] }));
            }
            tl.Dock = DockStyle.Top; tl.Height = 350;
            TextBox note = new TextBox { Left = 100, Top = 402, Width = 700 };
            Button addEntry = new Button { Left = 100, Top = 432, Width = 180, Text = "Add bulletin note" };
            List<string> pending = new List<string>();
            addEntry.Click += delegate {
                string t = note.Text.Trim();
                if (t.Length == 0) return;
                pending.Add(t);
                tl.Items.Add(new ListViewItem(new string[] { DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Environment.UserName, t + "  (saved with Save)" }));
                note.Clear();
            };
            pMes.Controls.Add(tl); pMes.Controls.Add(note); pMes.Controls.Add(addEntry);

            Action apply = delegate {
                Incident o = Incidents.Get(original.Id) ?? original;
                List<string> changes = new List<string>();
                Action<string, string, string> diff = delegate (string what, string a, string b) { if ((a ?? "") != (b ?? "")) changes.Add(what + ": " + (b ?? "")); };
                diff("title", o.Title, title.Text.Trim()); diff("category", o.Category, cat.Text.Trim()); diff("status", o.Status, (string)st.SelectedItem); diff("responsible", o.Owner, owner.Text.Trim());
                Incident cc = current();
                bool decCh = cc.CriticalServices != o.CriticalServices || cc.MaliciousAccess != o.MaliciousAccess || cc.Clients != o.Clients || cc.Reputation != o.Reputation || cc.Duration != o.Duration || cc.Spread != o.Spread || cc.DataLoss != o.DataLoss || cc.Economic != o.Economic || (dec.SelectedIndex != 0) != o.MajorDecided || (dec.SelectedIndex == 1) != (o.MajorDecided && o.Major);
                o.Title = title.Text.Trim(); o.Category = cat.Text.Trim(); o.Status = (string)st.SelectedItem; o.Owner = owner.Text.Trim();
                o.CriticalServices = cc.CriticalServices; o.MaliciousAccess = cc.MaliciousAccess; o.Clients = cc.Clients; o.Reputation = cc.Reputation;
                o.Duration = cc.Duration; o.Spread = cc.Spread; o.DataLoss = cc.DataLoss; o.Economic = cc.Economic;
                o.MajorDecided = dec.SelectedIndex != 0; o.Major = dec.SelectedIndex == 1;
                if (decCh)
                {
                    if (o.Classified == DateTime.MinValue) o.Classified = DateTime.UtcNow;
                    changes.Add("classification: " + (o.IsMajor ? "MAJOR" : "not major") + (o.MajorDecided ? " (decided)" : " (by the criteria)"));
                }
                if (iS != o.InitialSent) { o.InitialSent = iS; changes.Add("initial notification sent"); }
                if (mS != o.IntermediateSent) { o.IntermediateSent = mS; changes.Add("intermediate report sent"); }
                if (fS != o.FinalSent) { o.FinalSent = fS; changes.Add("final report sent"); }
                diff("impact", o.Impact, impact.Text.Trim()); diff("root cause", o.RootCause, cause.Text.Trim()); diff("measures", o.Measures, meas.Text.Trim());
                o.Impact = impact.Text.Trim(); o.RootCause = cause.Text.Trim(); o.Measures = meas.Text.Trim();
                if (o.Status == "closed" && o.Closed == DateTime.MinValue) o.Closed = DateTime.UtcNow;
                else if (o.Status != "closed" && o.Closed != DateTime.MinValue) o.Closed = DateTime.MinValue;
                if (changes.Count > 0) Incidents.Add(o, Environment.UserName, "Changed - " + string.Join("; ", changes.ToArray()));
                foreach (string n in pending) Incidents.Add(o, Environment.UserName, n);
                pending.Clear();
                Incidents.Save(o);
                original = o;
            };

            Button save = new Button { Text = "Save", Left = 582, Top = 505, Width = 100, Height = 28, Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
            Button saveRep = new Button { Text = "Save report", Left = 690, Top = 505, Width = 100, Height = 28, Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
            save.Click += delegate { if (NeedAdmin()) return; apply(); f.Close(); };
            saveRep.Click += delegate { if (!NeedAdmin()) apply(); SaveIncidentReport(original); };
            f.AcceptButton = save;

            f.Controls.Add(tabs); f.Controls.Add(save); f.Controls.Add(saveRep);
            f.Show();
        }

        // --- Under Attack mode dialog ---
        void UnderAttackDialog()
        {
            SetSession();
            bool on = UnderAttack.Active;
            Form f = Dialog("Under Attack mode", 640, on ? 520 : 560);
            string[] keep = EngineSettings.Text("UnderAttackKeep", "").Split(new char[] { ',' });
            string rdp = MyIp;
            if (rdp.Length == 0 && on) foreach (string k in keep) rdp = k;
            bool keepRdp = rdp.Length > 0 && new List<string>(keep).Contains(rdp);
            int py = 12;

            if (on)
            {
                f.Controls.Add(new Label { Left = 16, Top = 12, Width = 600, Height = 22, Font = new Font(Font.FontFamily, 11F, FontStyle.Bold), Text = "The computer is in Under Attack mode." });
                f.Controls.Add(new Label { Left = 16, Top = 40, Width = 600, Text = UnderAttack.Why + "\n" + UnderAttack.StatusText + (MyIp.Length > 0 ? "" : (rdp.Length > 0 ? "\nrecorded RDP address " + SaveReport.MaskIp(rdp) : "")) + (EngineSettings.Text("UnderAttackBlockIn", "") != "" || EngineSettings.Text("UnderAttackBlockOut", "") != "" ? "\n" + EngineSettings.Text("UnderAttackBlocked", "0") + " rules blocked: " + (EngineSettings.Text("UnderAttackBlockIn", "") != "" ? "incoming " + EngineSettings.Text("UnderAttackBlockIn", "") : "") + (EngineSettings.Text("UnderAttackBlockOut", "") != "" ? (EngineSettings.Text("UnderAttackBlockIn", "") != "" ? ", outgoing " : "outgoing ") + EngineSettings.Text("UnderAttackBlockOut", "") : "") : "") });
                // What is happening right now: which service the attacks are hitting.
                {
                    DateTime since = UnderAttack.Since == DateTime.MinValue ? DateTime.Now : UnderAttack.Since;
                    DateTime sinceUtc = since.ToUniversalTime();
                    int bans = 0; foreach (Ban b in _bans.All()) { Ban bb = b; if (UtcTime.ToUtc(bb.Banned) >= sinceUtc) bans++; }
                    List<LoginFailure> fl = new List<LoginFailure>();
                    foreach (LoginFailure x in Security.NewLoginFailures(EventLog.EntriesInLog("Security", sinceUtc))) if (x.Utc >= sinceUtc && !string.IsNullOrEmpty(x.Ip)) fl.Add(x);
                    int scans = 0;
                    foreach (System.Windows.Forms.ListViewItem x in WaveProgrammingUnscoped()) if (x.Tag is DateTime && UtcTime.ToUtc((DateTime)x.Tag) >= sinceUtc) scans++;
                    string[] topUsers = TopText(fl, delegate (LoginFailure x) { return x.User == "" ? null : x.User; }, 3);
                    string[] topCountries = TopText(fl, delegate (LoginFailure x) { return x.Country == null ? null : x.Country.Country == "" ? "-" : x.Country.Country; }, 4);
                    Button ask = new Button { Text = "Ask AI", Left = 16, Top = 90, Width = 90, Height = 26 };
                    ask.Click += delegate {
                        string snap = "Under Attack mode is ON since " + since.ToString("yyyy-MM-dd HH:mm") + " (" + UnderAttack.Why + "), " + UnderAttack.UntilText + "." + "\nSince then: " + bans + " bans, " + fl.Count + " failed logins from " + System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(fl, delegate (LoginFailure x) { return x.Ip; }))) + " addresses, " + scans + " port scans." + "\nFailed logins by service: " + string.Join(", ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.GroupBy(fl, delegate (LoginFailure x) { return x.Service; }), delegate (System.Linq.IGrouping<string, LoginFailure> g) { return System.Linq.Enumerable.Count(g); }), delegate (System.Linq.IGrouping<string, LoginFailure> g) { return g.Key + " " + System.Linq.Enumerable.Count(g); }))) + "\n" + (topUsers.Length > 0 ? "Most attacked users: " + string.Join(", ", topUsers) + "\n" : "") + (topCountries.Length > 0 ? "Top countries: " + string.Join(", ", topCountries) + "\n" : "");
                        AskAi("This computer is under attack. What kind of attack is this (targeted or a botnet), what is the attacker after, is anything at risk right now, and what should I check or do beyond Under Attack mode?", snap, f);
                    };
                    f.Controls.Add(ask);
                }
                Button off = new Button { Text = "Switch Under Attack mode off", Left = 16, Top = 122, Width = 230 }; off.Click += delegate {
                    if (NeedAdmin()) return;
                    UnderAttack.Stop("switched off by " + Environment.UserName);
                    UnderAttack.Tick();
                    f.Close();
                }; f.Controls.Add(off);
                Label onNote = new Label { Left = 16, Top = 156, Width = 590, Text = "Switching it off ends the limits. Three days after it is switched on, the status panel points out that the attack may have ended and asks whether a closed port is still needed - it asks once per stretch and does nothing by itself." }; f.Controls.Add(onNote);
                Button exAll = new Button { Text = "Add an exception to all attack locks", Left = 16, Top = 218, Width = 300 };
                exAll.Click += delegate {
                    if (NeedAdmin()) return;
                    DateTime? u = UnderAttack.Until;
                    if (!u.HasValue || u.Value == DateTime.MaxValue) f.Close(); // already unlimited - nothing to add
                    else { UnderAttack.Start(UtcTime.ToUtc(u.Value).AddHours(4) - DateTime.UtcNow, UnderAttack.Why, EngineSettings.Text("UnderAttackKeep", "").Split(new char[] { ',' }), UnderAttack.BlockTools); f.Close(); }
                };
                f.Controls.Add(exAll);
                f.Controls.Add(new Label { Left = 16, Top = 256, Width = 600, Text = "Adds a moment to the time, remembers it, and leaves the click rule open for an hour now." });
                f.Controls.Add(HelpLink(f, "attack", 16, 300));
            }
            else
            {
                Label intro = new Label { Left = 16, Top = py, Width = 600, Height = 84, Text = "Under attack mode is a quick mode to set up your firewall, antivirus and login security settings to be limited. It blocks all inbound port connections except the RDP port:" + (rdp.Length > 0 ? " " + SaveReport.MaskIp(rdp) : "") + " and relevant destinations in the VPN tunnel, allows only HTTPS, DNS and NTP to go outside, requires multi-factor login, and tightens the login limits. Security: start it with a planned duration so the computer can turn it off on its own.\nDuration:" };
                f.Controls.Add(intro);
                ComboBox dur = new ComboBox { Left = 16, Top = py+118, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Left | AnchorStyles.Top };
                dur.Items.AddRange(UnderAttack.DurationOptions);
                dur.SelectedIndex = 0;
                f.Controls.Add(dur);
                CheckBox tools = new CheckBox { Left = 16, Top = py + 148, Width = 600, Text = "Block access to the tool pages for the duration", Checked = UnderAttack.BlockTools };
                f.Controls.Add(tools);

                Label ei = new Label { Left = 16, Top = py + 182, Width = 200, Text = "Additional ports" };
                f.Controls.Add(ei);
                Label eo = new Label { Left = 232, Top = py + 182, Width = 384, Text = "Additional destinations" };
                f.Controls.Add(eo);
                TextBox extraIn = new TextBox { Left = 16, Top = py + 204, Width = 200, Text = UnderAttack.ExtraIn, Anchor = AnchorStyles.Left | AnchorStyles.Top };
                TextBox extraOut = new TextBox { Left = 232, Top = py + 204, Width = 384, Text = UnderAttack.ExtraOut, Anchor = AnchorStyles.Left | AnchorStyles.Top };
                f.Controls.Add(extraIn);
                f.Controls.Add(extraOut);
                Label exHint = new Label { Left = 16, Top = py + 232, Width = 560, Height = 32, ForeColor = Color.Gray, Text = "Ports to keep open while under attack - one per line, format tcp/port, udp/port. Destinations also outside the VPN tunnel - the keep list of the safe mode, one per line, for example Host=*.quametix.example. A URL is looked up by name at every start." };
                f.Controls.Add(exHint);

                Label statusIn = new Label { Left = 16, Top = py + 275, Width = 280, Height = 20, Text = SaveReport.MaskIp(rdp) };
                CheckBox keepBox = new CheckBox { Left = 16, Top = py + 295, Width = 600, Text = "Keep the RDP port open while under attack.", Checked = keepRdp };
                if (UnderAttack.AddRdp || UnderAttack.keptPorts.IndexOf("oma-ip-rdp") >= 0)
                    keepBox.Text = "The recorded RDP address is kept open by a standing rule - edit it in the Firewall tab to change the address.";
                if (rdp.Length == 0) keepBox.Text = "No recorded RDP address - enable standby mode or connect once first.";
                f.Controls.Add(statusIn);
                f.Controls.Add(keepBox);

                Label warn = new Label { Left = 16, Top = py + 330, Width = 560, Height = 52, ForeColor = Color.Firebrick, Text = "Only use while an active attack is going on. To leave this mode, you have to go to the status panel view and turn off Under Attack mode." };
                f.Controls.Add(warn);

                Button start = new Button { Text = "Start under attack mode", Left = 16, Top = py + 385, Width = 210 };
                start.Click += delegate {
                    if (NeedAdmin()) return;
                    if (!License.Active) { MessageBox.Show(f, "Under Attack mode needs a valid license (Help > License).", "Under Attack mode"); return; }
                    TimeSpan? tspan;
                    switch (dur.SelectedIndex) { case 0: tspan = TimeSpan.FromHours(1); break; case 1: tspan = TimeSpan.FromHours(4); break; case 2: tspan = TimeSpan.FromHours(24); break; default: tspan = null; break; }
                    UnderAttack.Start(tspan, "started by " + Environment.UserName, keepRdp ? new string[] { rdp } : null, tools.Checked);
                    if (!_clientMode) UnderAttack.Tick();
                    f.Close();
                }; f.Controls.Add(start);
            }
            f.Controls.Add(HelpLink(f, "attack", 16, py + 429));
            CheckBox auto = new CheckBox { Left = 256, Top = py + 429, Width = 360, Text = "Enable Under Attack mode automatically, and use standby mode when something is suspected", Checked = UnderAttack.AutoOn };
            auto.CheckedChanged += delegate { if (NeedAdmin()) { auto.Checked = UnderAttack.AutoOn; return; } UnderAttack.AutoOn = auto.Checked; };
            f.Controls.Add(auto);
            f.ShowInTaskbar = true; f.ShowDialog();
        }

        // Web servers of one kind.
        List<WebServerInfo> WebServersOfKind(string k)
        {
            return new List<WebServerInfo>(WebServers).FindAll(delegate (WebServerInfo x) { return x.Kind == k; });
        }

        // Keeps the port scanner ban entry in step with the setting each time the menu opens.
        void HookScanMenu(ContextMenuStrip cm)
        {
            cm.Opening += delegate {
                foreach (ToolStripItem it in cm.Items)
                {
                    ToolStripMenuItem mi = it as ToolStripMenuItem;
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
                    if (_vpnPanel.Visible && vsplit.Height > 200) vsplit.SplitterDistance = Math.Min(220, vsplit.Height / 2);
                }
                catch { }
            };
            logMenu.Opening += delegate {
                _menuOpen = true;
                FwEvent ev = SelectedEvent();
                string proc = ev != null ? ProcNameOf(ev) : null;
                miFilterProc.Text = string.IsNullOrEmpty(proc) ? "Filter log to this program" : "Filter log: only " + proc;
                miFilterProc.Enabled = !string.IsNullOrEmpty(proc);
                miClearFilter.Visible = _logProcFilter != null;
                miClearFilter.Text = "Show all programs (clear \"" + _logProcFilter + "\" filter)";
                string ip = ev != null ? LogExternalIp() : null;
                miFilterIp.Text = string.IsNullOrEmpty(ip) || ip == "-" ? "Filter log to this address" : "Filter log: only " + ip + " (all its lines this session)";
                miFilterIp.Enabled = !string.IsNullOrEmpty(ip) && ip != "-";
                miClearIp.Visible = _logIpFilter != null;
                miClearIp.Text = "Show all addresses (clear \"" + _logIpFilter + "\" filter)";
            };

            ToolStripItem miReset = banMenu.Items.Add("Reset attempts count");
            ToolStripItem miRemove = banMenu.Items.Add("Remove (unban)");
            ToolStripItem miUnWl = banMenu.Items.Add("Whitelist (unban + never ban again)");
            miReset.Click += delegate {
                List<string> ips = selBans();
                if (ips.Count == 0 || NeedAdmin()) return;
                foreach (string ip in ips) _bans.Edit(ip, ip, null, "keep", true);
                _banSig = null;
                RefreshBans();
                _stState.Text = "attempts reset for " + ips.Count + " address" + (ips.Count == 1 ? "" : "es");
            };
            miRemove.Click += delegate {
                List<string> ips = selBans();
                if (ips.Count == 0 || NeedAdmin()) return;
                if (ips.Count > 1 && MessageBox.Show("Unban " + ips.Count + " addresses?", "Remove", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                foreach (string ip in ips) _bans.Remove(ip);
                _banSig = null;
                RefreshBans();
                _stState.Text = ips.Count + " address" + (ips.Count == 1 ? "" : "es") + " unbanned";
            };
            miUnWl.Click += delegate {
                List<string> ips = selBans();
                if (ips.Count == 0 || NeedAdmin()) return;
                if (ips.Count > 1 && MessageBox.Show("Unban and whitelist " + ips.Count + " addresses? They will never be banned automatically again.", "Whitelist", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                foreach (string ip in ips)
                {
                    _bans.Remove(ip);
                    Whitelist(ip);
                }
                _banSig = null;
                RefreshBans();
                _stState.Text = ips.Count + " address" + (ips.Count == 1 ? "" : "es") + " unbanned and whitelisted - never banned automatically again";
            };
            banMenu.Opening += delegate {
                int n = _banView.SelectedItems.Count;
                string suffix = n > 1 ? "  (" + n + " selected)" : "";
                miReset.Text = "Reset attempts count" + suffix;
                miRemove.Text = "Remove (unban)" + suffix;
                miUnWl.Text = "Whitelist (unban + never ban again)" + suffix;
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
            return new List<FwRule>(rules).Find(delegate (FwRule x) { return x.Name == it.SubItems[2].Text; });
        }

        // Remembers the list under the mouse, and selects the row under a right click.
        void HookList(DoubleBufferedListView lv)
        {
            lv.MouseEnter += delegate { _hover = lv; };
            lv.MouseLeave += delegate { if (_hover == lv) _hover = null; };
            lv.MouseDown += delegate (object s, MouseEventArgs e) {
                if (e.Button == MouseButtons.Right)
                {
                    ListViewItem it = lv.GetItemAt(e.X, e.Y);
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
            loop.CheckedChanged += delegate { _hideLoopback = loop.Checked; };
            lan.CheckedChanged += delegate { _hideLan = lan.Checked; };
        }
    }
}
