/*
 * Raises the app's tray balloon notifications and builds the firewall-changes and blocked-traffic
 * list pages. The Notify* methods each turn one kind of event into a Notifier.Show call with a
 * kind key, headline, body, icon and a Go target page to open on click. Show returns whether the
 * balloon actually appeared. Most "already seen" markers (_ntWaveAt, _ntIncDue, the
 * NotifyCheckSeen and NotifyLicSeen values) are updated only when it did, so a suppressed balloon
 * can come back later. Settings are read and written through RegStr/RegInt/RegSet and edited in
 * ShowNotifySettings. For the firewall page, RefreshFwPage loads rows on a worker thread, either
 * from the event history or from the in-memory _fwChanges list, all converted by MakeFwRow.
 * ApplyFwPage then fills the table on the UI thread through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WinFwView
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Two jobs share one 10-minute window: single-ban balloons for bans newer than the
        /// _ntBanSeen watermark, then a combined "wave" balloon when bans or failed logins pile up.
        /// Example: bans at 12:01 and 12:03 with _ntBanSeen at 12:02 give fresh = [12:03], and the
        /// watermark becomes 12:03.
        /// </summary>
        private void NotifyBans()
        {
            // The watch of new bans: only those since the last check are shown
            // (clicking one opens the bans page).
            DateTime now = DateTime.UtcNow;
            // since is used both for the recent bans and for the failed-login count further down,
            // so both wave figures cover the same span.
            DateTime since = now.AddMinutes(-10);
            List<Ban> recent = _bans.Active.Where(delegate(Ban b) { return UtcTime.ToUtc(b.Banned) >= since; }).ToList();
            // Sorted oldest first, so the last element is the newest ban and the balloons come out
            // in ban order.
            List<Ban> fresh = recent.Where(delegate(Ban b) { return UtcTime.ToUtc(b.Banned) > _ntBanSeen; }).OrderBy(delegate(Ban b) { return UtcTime.ToUtc(b.Banned); }).ToList();
            if (fresh.Count > 0)
            {
                // The watermark moves before the balloons and whatever Show returns, so each ban
                // is offered at most once even if its balloon is held back.
                _ntBanSeen = UtcTime.ToUtc(fresh[fresh.Count - 1].Banned);
                foreach (Ban b in fresh)
                    Notifier.Show("ban", b.Ip + " banned",
                        string.IsNullOrEmpty(b.Reason) ? "Quametix banned an attacker." : b.Reason,
                        ToolTipIcon.Info, Go("bans"));
            }
            // A password attack in one go: many bans or many failed logins in the
            // watch window - but every 10 minutes at most, so the waves are not
            // drowned in balloons.
            if ((now - _ntWaveAt).TotalMinutes < 10) return;
            int logins;
            // _loginsSeen is locked for the count, as every read of it in this file is.
            lock (_loginsSeen) logins = _loginsSeen.Count(delegate(LoginFailure f) { return UtcTime.ToUtc(f.Time) >= since; });
            // Either figure alone is enough: 10 or more recent bans, or at least WaveLogins failed
            // logins in the window.
            if (recent.Count < 10 && logins < WaveLogins) return;
            List<string> parts = new List<string>();
            // Only non-zero figures are named. With 12 bans and no logins, the body is the Plural
            // text for 12 followed by " banned in the last 10 minutes.".
            if (recent.Count > 0) parts.Add(Plural(recent.Count, "attacker", "attackers") + " banned");
            if (logins > 0) parts.Add(Plural(logins, "failed login", "failed logins") + " from the internet");
            // The click target is the logins page when the login threshold was reached, otherwise
            // the bans page.
            bool shown = Notifier.Show("wave",
                "Password attack in progress",
                string.Join(", ", parts.ToArray()) + " in the last " + 10 + " minutes. " +
                "Quametix is blocking it" + (UnderAttack.Active ? " (Under Attack mode is on)." : ".") + " Click to see the logins.",
                ToolTipIcon.Warning, Go(logins >= WaveLogins ? "logins" : "bans"));
            // Only a shown one counts: an attack in quiet hours gets a balloon later.
            if (shown) _ntWaveAt = now;
        }
        /// <summary>
        /// When switching on, the reason from UnderAttack.Why comes first on its own line (only if
        /// it is non-empty), then the closed-ports text ending with UnderAttack.UntilText.
        /// </summary>
        private void NotifyUnderAttack(bool on)
        {
            Notifier.Show("underattack",
                on ? "Under Attack mode ON" : "Under Attack mode OFF",
                on ? (UnderAttack.Why.Length > 0 ? UnderAttack.Why + "\n" : "") +
                    "Admin ports closed to the internet, stricter limits " + UnderAttack.UntilText + "."
                   : "Everything is as before.",
                on ? ToolTipIcon.Warning : ToolTipIcon.Info, Go("underattack"));
        }
        /// <summary>
        /// The change becomes an FwRow exactly as on the firewall page, with Alert mapped to
        /// severity 1, so the same trust and seriousness rules decide whether a balloon appears.
        /// </summary>
        private void NotifyFwChange(FirewallChange c)
        {
            // Only a serious change is shown. A program allowed to manage the
            // firewall - a backup or VPN client, another security tool - is
            // recorded but not shouted about.
            FwRow row = MakeFwRow(c.Time, c.Text, c.Alert ? 1 : 0, c.Program, c.Rule);
            // A row counts as Serious only if it had an alert and is not trusted; see MakeFwRow.
            if (!row.Serious) return;
            // The body prefers the parsed What over the raw text, and adds ": rule" and "(by
            // file)" only when those parts are known.
            Notifier.Show("fwchange", "Firewall changed outside Quametix",
                (row.What.Length > 0 ? row.What : c.Text) + (row.Rule.Length > 0 ? ": " + row.Rule : "") +
                (row.Program.Length > 0 ? " (by " + FileOf(row.Program) + ")" : ""),
                ToolTipIcon.Warning, Go("fwchanges"));
        }
        private void NotifyIncident(Incident i)
        {
            // Shown once per call, with no dedupe here; the caller decides when a new incident is
            // reported.
            Notifier.Show("incident", "New incident " + i.Id, i.Title + " - see Incidents (DORA)",
                ToolTipIcon.Warning, Go("incidents"));
        }
        /// <summary>
        /// Warns about report deadlines of major incidents, and only with the "server" license
        /// feature. Example: initial report due at 14:00 and not sent. At 11:00 it is 3 hours away,
        /// so token "id|initial|due" is shown. At 14:05 the new token "id|initial|over" brings a
        /// second, overdue balloon.
        /// </summary>
        private void NotifyIncidentsDue(List<Incident> all)
        {
            if (!License.Has("server")) return;   // the reporting aids are Pro: DORA reports
            DateTime now = DateTime.UtcNow;
            foreach (Incident i in all)
            {
                // A closed incident whose final report is still unsent is not skipped and keeps
                // getting reminders.
                if (i.Status == "closed" && i.FinalSent > DateTime.MinValue) continue;
                if (!i.IsMajor) continue;
                DateTime due; string stage;
                // DateTime.MinValue means "not sent yet". The first unsent stage in the order
                // initial, intermediate, final is the one checked. With all three sent, the
                // incident is skipped.
                if (i.InitialSent == DateTime.MinValue) { due = i.InitialDue; stage = "initial"; }
                else if (i.IntermediateSent == DateTime.MinValue) { due = i.IntermediateDue; stage = "intermediate"; }
                else if (i.FinalSent == DateTime.MinValue) { due = i.FinalDue; stage = "final"; }
                else continue;
                // Overdue stages are always eligible; stages not yet due wait until they are at
                // most 4 hours away.
                bool over = now > due;
                if (!over && (due - now).TotalHours > 4) continue;  // not within 4 hours yet
                // The token includes the due/over state, so one stage can produce two balloons:
                // "due soon" and later "overdue".
                string token = i.Id + "|" + stage + "|" + (over ? "over" : "due");
                if (_ntIncDue.Contains(token)) continue;            // shown once per stage
                if (Notifier.Show("incdue", (over ? "Report OVERDUE: " : "Report due soon: ") + i.Id,
                    i.NextDue + " - " + i.Title, over ? ToolTipIcon.Error : ToolTipIcon.Warning, Go("incidents")))
                    _ntIncDue.Add(token);   // only once it was shown
            }
        }
        /// <summary>
        /// Nudges about high-risk security-check findings at most once a day for the same findings.
        /// The stored value is "signature|yyyy-MM-dd". Example: _chkHigh 2 and _chkTop "A|B" give
        /// the signature "2/A/B". A stored "2/A/B|&lt;today&gt;" skips the balloon, but a third
        /// finding changes the signature and shows it again the same day.
        /// </summary>
        private void NotifyCheck()
        {
            // With no high risks there is nothing to say, and the stored value is left alone.
            if (_chkHigh <= 0) return;
            // '|' in the finding text is replaced so that the only '|' in the stored value is the
            // one before the date.
            string sig = _chkHigh + "/" + _chkTop.Replace("|", "/");
            string last = RegStr("NotifyCheckSeen", "");
            // An empty or separator-less stored value gives cut -1, which fails the cut > 0 test,
            // so the balloon is shown.
            int cut = last.LastIndexOf('|');
            DateTime tm;
            // The same findings already nudged today: nothing to show.
            if (cut > 0 && last.Substring(0, cut) == sig && DateTime.TryParseExact(last.Substring(cut + 1), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out tm) && tm >= DateTime.Today) return;
            // The seen value is written only when the balloon appeared, so a held-back nudge is
            // tried again on the next call.
            if (Notifier.Show("check", "Security check: " + Plural(_chkHigh, "high risk", "high risks"),
                (_chkTop.Length > 0 ? _chkTop + ". " : "") + "Click to see the findings and fix them.",
                ToolTipIcon.Warning, Go("check")))
                RegSet("NotifyCheckSeen", sig + "|" + DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        // One license notification a day per cause.
        private void NotifyLicense()
        {
            // Causes are checked in priority order: not active, no key, trial ending within 3
            // days, then an unpaid non-trial license ending within 7 days. The stored value is
            // "yyyy-MM-dd|cause", so a different cause on the same day still gets its own balloon.
            // NotifySummary also calls this from its worker thread.
            if (!Notifier.Attached) return;
            // The cause and the headline - null while nothing needs saying.
            string key = null, headline = null, body = null;
            bool active = License.Active;
            License.Info last = License.Last;
            if (!active)
            {
                key = "invalid";
                headline = "Quametix license not valid";
                body = License.StateText;
            }
            else if (License.Key.Length == 0)
            {
                key = "nokey";
                headline = "No Quametix license key";
                body = License.StateText;
            }
            else if (last != null && last.ValidUntil.HasValue)
            {
                // The cast drops the fraction of TotalDays, and past dates go negative. ValidUntil
                // two days ahead gives 2; yesterday gives -1, which the headline below reports as
                // "today".
                int days = (int)(last.ValidUntil.Value - DateTime.Today).TotalDays;
                if (last.Trial && days <= 3)
                {
                    key = "trial";
                    headline = "Trial ends " + (days <= 0 ? "today" : "in " + Plural(days, "day", "days"));
                    body = "Buy a license to keep the protection running: Help > License.";
                }
                else if (!last.Trial && !License.Paid && days <= 7)
                {
                    key = "expires";
                    headline = "License expires " + (days <= 0 ? "today" : "in " + Plural(days, "day", "days"));
                    body = "Renew it to keep the protection running: Help > License.";
                }
            }
            // Nothing applies (for example a paid license, or no known end date), so nothing is
            // shown or stored.
            if (key == null) return;
            string today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "|" + key;
            if (RegStr("NotifyLicSeen", "") == today) return;
            // An invalid license uses the error icon; every other cause uses the warning icon.
            if (Notifier.Show("license", headline, body,
                active ? ToolTipIcon.Warning : ToolTipIcon.Error, Go("license")))
                RegSet("NotifyLicSeen", today);   // once the balloon was up
        }
        // The daily summary: once a day after the configured time.
        private void NotifySummary()
        {
            // _ntSummaryBusy keeps a second summary from starting while one is still being built
            // on its worker thread.
            if (_ntSummaryBusy || RegInt("NotifySummary", 0) == 0 || !Notifier.Attached) return;
            DateTime now = DateTime.Now;
            string day = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Compares minutes since midnight with the configured time. 18:30 gives 1110 against
            // the default 18*60 = 1080, so the summary may go out. Earlier, or once today's date
            // is already stored, it returns.
            if (now.Hour * 60 + now.Minute < ParseHm(RegStr("NotifySummaryAt", "18:00"), 18 * 60) ||
                RegStr("NotifySummaryLast", "") == day) return;
            // The day is marked before any work, so a failure or a missing notifier form means no
            // summary today rather than a retry on every call.
            RegSet("NotifySummaryLast", day);   // once a day, whatever happens below
            _ntSummaryBusy = true;
            OvData d = new OvData();
            // The reporting prose exists from Pro on; Personal gets the counts only.
            try { d.Pro = License.Has("server"); } catch { }
            // t0 is the start of the local day expressed in UTC; the in-memory figures count from
            // there.
            DateTime t0 = UtcTime.ToUtc(DateTime.Today);
            // The ban list is read here on the calling thread; only its Count is used inside the
            // worker.
            List<Ban> bans = _bans.Active;   // UI thread (the bans store is not thread-safe)
            List<LoginFailure> mem;
            lock (_loginsSeen)
                mem = _loginsSeen.Where(f => UtcTime.ToUtc(f.Time) >= t0).ToList();
            List<FirewallChange> fw;
            lock (_fwChanges)
                fw = _fwChanges.Where(delegate(FirewallChange c) { return UtcTime.ToUtc(c.Time) >= t0; }).ToList();
            // The heavy reads are off the UI thread until they are done.
            new Thread(delegate()
            {
                // The license nudge runs on this worker thread and applies its own once-a-day
                // rule.
                NotifyLicense();            // the daily license nudge - it carries its own show rule
                int blocked = 0, attempts = 0, serious = 0;
                // A failing log read leaves the figure at 0 instead of dropping the summary. The
                // log window starts FwLogTailHours before t0.
                try { OverviewPage.ReadLogCounts(t0.AddHours(-FwLogTailHours), out blocked, out attempts); } catch { }
                try { serious = OverviewPage.CountFwChanges(t0.AddHours(-FwLogTailHours)); } catch { }
                // {2} collects the optional parts. Example: Pro, 3 remembered plus 7 logged failed
                // logins, and 2 serious changes give ", 10 failed logins, 2 serious firewall
                // changes". Without Pro, only the firewall part can appear.
                string body = FormatCounts("In the last 24 hours: {0} attacks Windows blocked, {1} attackers banned by Quametix{2}.",
                    blocked, bans.Count,
                    (d.Pro && mem.Count + attempts > 0 ? ", " + (mem.Count + attempts) + " failed logins" : "") +
                    (serious > 0 ? ", " + serious + " serious firewall changes" : ""));
                // With no notifier form, the busy flag is cleared without showing anything, and
                // the day is already marked.
                NotifierForm ntf = Notifier.Current;
                if (ntf != null)
                    ntf.Host(delegate()
                    {
                        // One line per stoppage, bundled over the 24 hours.
                        foreach (string line in OverviewPage.ServiceSummary(t0))
                            BeginInvoke(new Action(delegate() { Notifier.Show("service", "Protection service off", line, ToolTipIcon.Warning, Go("underattack")); }));
                        // The summary balloon and the busy reset run inside the delegate given to
                        // Host. Each service-stoppage line is posted to this form with
                        // BeginInvoke.
                        Notifier.Show("summary", "Daily protection summary", body, ToolTipIcon.Info, Go("bans"));
                        _ntSummaryBusy = false;
                    });
                else _ntSummaryBusy = false;
            }) { IsBackground = true, Name = "Quametix summary" }.Start();
        }
        /// <summary>
        /// Maps a notification kind to its checkbox text in the settings dialog; a kind not listed
        /// comes back as its own key.
        /// </summary>
        private static string NotifyLabel(string kind)
        {
            switch (kind)
            {
                case "underattack": return "Under Attack mode starts or ends";
                case "service": return "The protection service stops or is not running";
                case "fwchange": return "Another program changes the firewall seriously (not a trusted program)";
                case "incident": return "A new incident (DORA), a report due within 4 hours or overdue (Pro)";
                case "wave": return "A password attack: " + 10 + "+ attackers banned or " + WaveLogins + "+ failed logins in " + 10 + " minutes";
                case "ban": return "Every single ban (many on a server reachable from the internet)";
                case "check": return "The security check finds high risks";
                case "license": return "The license expires within 7 days, the trial within 3 days, or it is not valid";
            }
            return kind;
        }
        /// <summary>
        /// Opens a modal dialog for the per-kind switches, the daily summary time and the quiet
        /// hours. Save writes every value through RegSet and closes; Cancel and Esc close without
        /// writing. Kinds that Notifier.IsAlways reports are shown checked and disabled, and are
        /// never saved.
        /// </summary>
        private void ShowNotifySettings()
        {
            // Its own small window: a list of kinds with checkboxes, the daily
            // summary with its time, the quiet hours with theirs, and a test button
            // that shows all of them once.
            using (Form f = new Form { Text = "Notifications", ClientSize = new Size(600, 548),
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false })
            {
                f.Controls.Add(new Label { Left = 12, Top = 10, Width = 576, Height = 46,
                    Text = "Quametix shows a notification at the bottom right of the screen when something needs you - " +
                        "also while the window is closed to the notification area. Click it to open the matching page. " +
                        "These settings are for your Windows user." });
                GroupBox events = new GroupBox { Left = 12, Top = 58, Width = 576, Height = 232, Text = "Show a notification when" };
                f.Controls.Add(events);
                Dictionary<string, CheckBox> boxes = new Dictionary<string, CheckBox>();
                // Rows start at 22 and step 25 inside the 232-high group box. The eighth checkbox
                // sits at 22 + 7*25 = 197 and ends at 219, so eight kinds fit.
                int y = 22;
                foreach (string kind in NotifyKinds)
                {
                    bool always = Notifier.IsAlways(kind);
                    CheckBox cb = new CheckBox { Left = 12, Top = y, Width = 556, Height = 22,
                        Text = NotifyLabel(kind) + (always ? "  - always shown" : ""),
                        Checked = NotifyOn(kind), Enabled = !always };
                    if (always) Tips.SetToolTip(cb, "Always shown, also in quiet hours - this cannot be switched off.");
                    events.Controls.Add(cb);
                    boxes[kind] = cb;
                    y += 25;
                }
                // The pickers show only HH:mm, so the date part from DateTime.Today is never read
                // back; FormatHm turns the value into the stored time text.
                Func<int, DateTimePicker> picker = delegate(int min)
                {
                    return new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true,
                        Width = 70, Value = DateTime.Today.AddMinutes(min) };
                };
                GroupBox sg = new GroupBox { Left = 12, Top = 298, Width = 576, Height = 58, Text = "Daily summary" };
                f.Controls.Add(sg);
                CheckBox sum = new CheckBox { Left = 12, Top = 24, Width = 200, Height = 22, Text = "Show a daily summary at",
                    Checked = RegInt("NotifySummary", 0) != 0 };
                sg.Controls.Add(sum);
                // The text default and the numeric default both mean 18:00 (1080 minutes), as in
                // NotifySummary.
                DateTimePicker sumAt = picker(ParseHm(RegStr("NotifySummaryAt", "18:00"), 18 * 60));
                sumAt.Left = 214; sumAt.Top = 22;
                sg.Controls.Add(sumAt);
                sg.Controls.Add(new Label { Left = 294, Top = 26, Width = 276, Height = 20, ForeColor = Color.DimGray,
                    Text = "attacks blocked, attackers banned, password attacks" });
                GroupBox qg = new GroupBox { Left = 12, Top = 364, Width = 576, Height = 80, Text = "Quiet hours" };
                f.Controls.Add(qg);
                CheckBox quiet = new CheckBox { Left = 12, Top = 24, Width = 150, Height = 22, Text = "Quiet hours from",
                    Checked = RegInt("NotifyQuiet", 0) != 0 };
                qg.Controls.Add(quiet);
                // Quiet hours default to 22:00 to 07:00, which spans midnight.
                DateTimePicker qFrom = picker(ParseHm(RegStr("NotifyQuietFrom", "22:00"), 22 * 60));
                qFrom.Left = 164; qFrom.Top = 22;
                qg.Controls.Add(qFrom);
                qg.Controls.Add(new Label { Left = 240, Top = 26, Width = 24, Height = 20, Text = "to" });
                DateTimePicker qTo = picker(ParseHm(RegStr("NotifyQuietTo", "07:00"), 7 * 60));
                qTo.Left = 266; qTo.Top = 22;
                qg.Controls.Add(qTo);
                qg.Controls.Add(new Label { Left = 12, Top = 50, Width = 556, Height = 22, ForeColor = Color.DimGray,
                    Text = "Only Under Attack mode and a stopped protection service are shown then; the rest is skipped." });
                // The summary and the quiet-hours times switch with their checkboxes.
                Action sync = delegate()
                {
                    // The time pickers follow their checkboxes; sync runs once below, so the
                    // initial state matches the stored switches.
                    sumAt.Enabled = sum.Checked;
                    qFrom.Enabled = quiet.Checked; qTo.Enabled = quiet.Checked;
                };
                sum.CheckedChanged += delegate { sync(); };
                quiet.CheckedChanged += delegate { sync(); };
                sync();
                f.Controls.Add(new Label { Left = 12, Top = 450, Width = 576, Height = 44, ForeColor = Color.DimGray,
                    Text = "The same kind is shown at most once every 10 minutes (single bans: " +
                        "5); repeats are bundled (\"3 more attackers banned\"). Nothing appears? " +
                        "Windows Settings > System > Notifications: allow them for Quametix; Focus assist / Do not disturb holds them back." });
                Button test = new Button { Text = "Send a test notification", Left = 12, Top = 508, Width = 170, Height = 28 };
                Button save = new Button { Text = "Save", Left = 406, Top = 508, Width = 85, Height = 28 };
                Button cancel = new Button { Text = "Cancel", Left = 503, Top = 508, Width = 85, Height = 28, DialogResult = DialogResult.Cancel };
                f.Controls.AddRange(new Control[] { test, save, cancel });
                // Esc triggers Cancel, whose DialogResult closes the dialog; Enter triggers Save.
                f.CancelButton = cancel;
                f.AcceptButton = save;
                test.Click += delegate
                {
                    // SetToastMinGap(0) and SetQuiet(false) are called before the samples are
                    // sent.
                    SetToastMinGap(0); SetQuiet(false);
                    Notifier.Show("underattack", "Under Attack mode ON", "Sample: admin ports closed to the internet, stricter limits.", ToolTipIcon.Warning, Go("underattack"));
                    Notifier.Show("service", "Protection service off", "Sample: Check Point Endpoint Security is not running.", ToolTipIcon.Warning, Go("underattack"));
                    Notifier.Show("fwchange", "Firewall changed outside Quametix", "Sample: a rule deleted by Firewall (SVCHOST).", ToolTipIcon.Warning, Go("fwchanges"));
                    Notifier.Show("incident", "New incident INC-2026-001", "Sample: failed logins from many addresses. Click to open Incidents.", ToolTipIcon.Warning, Go("incidents"));
                    Notifier.Show("incdue", "Report due soon: INC-2026-001", "Sample: the first notification is due in 2 hours (within 4 hours). Click to open Incidents.", ToolTipIcon.Warning, Go("incidents"));
                    Notifier.Show("wave", "Password attack in progress", "Sample: 35 attackers banned, 900 failed logins in the last 10 minutes.", ToolTipIcon.Warning, Go("logins"));
                    Notifier.Show("ban", "203.0.113.5 banned", "Sample: 12 failed Sharepoint logins.", ToolTipIcon.Info, Go("bans"));
                    Notifier.Show("check", "Security check: 2 high risks", "Sample: File and Printer Sharing is off on a public computer. Click to see the findings.",
                        ToolTipIcon.Warning, Go("check"));
                    // The license sample follows the same cause order as NotifyLicense and appears
                    // only when one of those causes currently applies.
                    if (!License.Active)
                        Notifier.Show("license", "Quametix license not valid", "The 30-day trial has ended - buy a license to keep the protection running. Click to open the License page.",
                            ToolTipIcon.Error, Go("license"));
                    else if (License.Key.Length == 0)
                        Notifier.Show("license", "No Quametix license key", "Add your license key: set the QuametixLicense variable for your user and restart Quametix. Click to open the License page.",
                            ToolTipIcon.Error, Go("license"));
                    else if (License.Last != null && License.Last.ValidUntil.HasValue)
                    {
                        int days = (int)(License.Last.ValidUntil.Value - DateTime.Today).TotalDays;
                        if (License.Last.Trial && days <= 3)
                            Notifier.Show("license", "Trial ends " + (days <= 0 ? "today" : "in " + Plural(days, "day", "days")),
                                "Buy a license to keep the protection running: Help > License.", ToolTipIcon.Error, Go("license"));
                        else if (!License.Last.Trial && !License.Paid && days <= 7)
                            Notifier.Show("license", "License expires " + (days <= 0 ? "today" : "in " + Plural(days, "day", "days")),
                                "Renew it to keep the protection running: Help > License.", ToolTipIcon.Warning, Go("license"));
                    }
                    // A sample summary is shown only when the daily summary is switched off.
                    if (RegInt("NotifySummary", 0) == 0) ShowSample(NotifierForm.SummarySample);
                };
                save.Click += delegate
                {
                    // boxes holds an entry for every kind from NotifyKinds, so the lookup cannot
                    // miss for the same list.
                    foreach (string kind in NotifyKinds)
                        if (!Notifier.IsAlways(kind)) RegSet("Notify_" + kind, boxes[kind].Checked ? 1 : 0);
                    RegSet("NotifySummary", sum.Checked ? 1 : 0);
                    RegSet("NotifySummaryAt", FormatHm(sumAt.Value));
                    RegSet("NotifyQuiet", quiet.Checked ? 1 : 0);
                    RegSet("NotifyQuietFrom", FormatHm(qFrom.Value));
                    RegSet("NotifyQuietTo", FormatHm(qTo.Value));
                    f.Close();
                };
                // Shown modally over the main window; the using block disposes the form once
                // ShowDialog returns.
                f.ShowDialog(this);
            }
        }

        // The firewall changes page: every rule change the watch (Security) has
        // recorded in the last day, week or month.
        // The change text is whatever Windows wrote ("rule changed", "rule
        // deleted"); the serious ones are marked. Program and rule name are
        // pulled out of the text when they are there.
        private static FwRow MakeFwRow(DateTime t, string text, int severity, string program, string rule)
        {
            // FwChangeText.Parse pulls what happened, the rule name, the program and whether it
            // was a rule change out of the raw text.
            string what, rname, prog;
            bool isRule;
            FwChangeText.Parse(text, out what, out rname, out prog, out isRule);
            // A non-empty program or rule passed in wins over the parsed one. A null text becomes
            // "", so later Length and EndsWith calls are safe.
            FwRow row = new FwRow { T = t, Text = text ?? "", What = what,
                Rule = string.IsNullOrEmpty(rule) ? rname : rule,
                Program = string.IsNullOrEmpty(program) ? prog : program, RuleKind = isRule };
            // Trusted: the line ends with "(trusted program)", or a rule change
            // came from a program on the trust list.
            row.Trusted = row.Text.EndsWith(" (trusted program)", StringComparison.OrdinalIgnoreCase)
                || (isRule && FwTrust.IsTrusted(row.Program));
            // Serious = an alert from the log, except for a program the admin has
            // allowed to manage the firewall (a backup or VPN client): those rule
            // changes are recorded and marked "trusted" instead.
            row.Serious = severity > 0 && !row.Trusted;
            // Trusted and Serious never both hold, because Serious requires !Trusted. Example:
            // severity 1 with a rule change by a program on the trust list gives Trusted true and
            // Serious false.
            return row;
        }
        /// <summary>
        /// Turns a database field into text, with null becoming "", so MakeFwRow gets no null
        /// detail, program or rule.
        /// </summary>
        private static string Str(object o) { return o == null ? "" : o.ToString(); }
        // The firewall changes the history holds since fromUtc, newest first (read as MainForm.Overview.cs reads the day's)
        private static List<FwRow> FwRowsSince(DateTime fromUtc)
        {
            List<FwRow> rows = new List<FwRow>();
            // The service and user columns supply the program and rule arguments of MakeFwRow. The
            // query filters on the stamped fromUtc and returns the newest rows first.
            foreach (Dictionary<string, object> ch in EventStore.Query(
                "SELECT t, detail, severity, service, user FROM events WHERE kind='fwchange' AND t>=? ORDER BY t DESC", EventStore.Stamp(fromUtc)))
                rows.Add(MakeFwRow(EventStore.When(ch["t"]), Str(ch["detail"]), (int)EventStore.Long(ch["severity"]), Str(ch["service"]), Str(ch["user"])));
            return rows;
        }
        // The leaf of a program path for the list (the full path stays a tooltip).
        private static string FileOf(string path)
        {
            // If GetFileName throws (for example on characters not allowed in a path), the whole
            // text is returned instead, or "" for null.
            try { return System.IO.Path.GetFileName(path); } catch { return path ?? ""; }
        }
        /// <summary>
        /// Builds the firewall-changes page and the blocked-traffic page, wires their buttons and
        /// table events, adds them to the right panel, then sets the initial button states.
        /// </summary>
        private void BuildSimplePages()
        {
            _fwPage = new SimpleListPage();
            _fwPage.Head.Title = "Firewall changes";
            _fwPage.Head.BackClicked += delegate() { Show("Overview"); };
            _fwTrust = _fwPage.AddButton("Trust this program's changes", true);
            _fwUntrust = _fwPage.AddButton("Untrust");
            _fwLog = _fwPage.AddButton("Show in log");
            _fwAi = _fwPage.AddButton("Ask AI");
            _fwPeriod = new SimpleButton[FwPeriods.Length];
            for (int i = 0; i < FwPeriods.Length; i++)
            {
                // The labels follow the index, so any entry of FwPeriods beyond the second is also
                // labelled "30 days".
                _fwPeriod[i] = _fwPage.AddButton(i == 0 ? "Today" : i == 1 ? "7 days" : "30 days", false, true);
                // Copied into a per-iteration local so each click handler keeps its own day count
                // instead of sharing the loop index.
                int days = FwPeriods[i];
                _fwPeriod[i].Click += delegate { _fwDays = days; RefreshFwPage(); };
            }
            // The widths add up to 100 (11+18+20+39+12). The last column's "pill" style uses the
            // colours registered below for "serious", "info" and "trusted", the values ApplyFwPage
            // writes.
            _fwPage.Table.SetColumns(new[] { "Time", "What", "Rule name", "Program that made the change", "Severity" },
                new[] { 11f, 18f, 20f, 39f, 12f }, new[] { "dim", "bold", "text", "path", "pill" });
            _fwPage.Table.Pills["serious"] = SimpleUi.Red;
            _fwPage.Table.Pills["info"] = SimpleUi.Blue;
            _fwPage.Table.Pills["trusted"] = SimpleUi.Green;
            _fwPage.Table.EmptyCell = "not recorded by Windows";
            _fwPage.Table.SelectedIndexChanged += delegate { UpdateFwButtons(); };
            // Double-click shows the full timestamp and the complete change text, which the list
            // cuts to a tooltip.
            _fwPage.Table.DoubleClick += delegate
            {
                FwRow r = SelFw();
                if (r != null)
                    MessageBox.Show(this, r.T.ToString("yyyy-MM-dd HH:mm:ss") + "\n\n" + r.Text,
                        "Firewall change", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            _fwTrust.Click += delegate { TrustFw(true); };
            _fwUntrust.Click += delegate { TrustFw(false); };
            _fwLog.Click += delegate { FwRow r = SelFw(); if (r != null) ShowFwChangeInLog(r); };
            _fwAi.Click += delegate { AskFwAi(); };
            _split.Panel2.Controls.Add(_fwPage);

            _uaPage = new SimpleListPage();
            _uaPage.Head.Title = "What was blocked?";
            _uaPage.Head.BackClicked += delegate() { Show("Overview"); };
            _uaLog = _uaPage.AddButton("Show in log");
            _uaAi = _uaPage.AddButton("Ask AI");
            // These widths also add up to 100 (13+18+26+14+18+11).
            _uaPage.Table.SetColumns(new[] { "Last attempt", "Address", "Owner", "Country", "Port / service", "Attempts" },
                new[] { 13f, 18f, 26f, 14f, 18f, 11f }, new[] { "dim", "bold", "text", "text", "text", "text" });
            _uaPage.Table.SelectedIndexChanged += delegate { UpdateUaButtons(); };
            // Switches to the log view and filters it to the selected address.
            _uaLog.Click += delegate
            {
                UaRow u = SelUa();
                if (u != null)
                {
                    // One address's attempts in the log.
                    SelectTree("log");
                    SetLogIpFilter(u.Ip);
                }
            };
            _uaAi.Click += delegate { AskUaAi(); };
            _split.Panel2.Controls.Add(_uaPage);
            UpdateFwButtons();
            UpdateUaButtons();
            BuildProgramsPage();
            BuildCheckPage();
        }
        private void ShowFwChangesPage()
        {
            Show("FwChanges");
            RefreshFwPage();
        }
        private FwRow SelFw()
        {
            // Returns null when the page is not built yet or nothing is selected. The Tag holds
            // the FwRow set in ApplyFwPage.
            SimpleTable t = _fwPage == null ? null : _fwPage.Table;
            return t != null && t.SelectedItems.Count > 0 ? t.SelectedItems[0].Tag as FwRow : null;
        }
        private void UpdateFwButtons()
        {
            if (_fwTrust == null) return;
            FwRow r = SelFw();
            // A program is trusted until the admin removes it - show the state on the
            // buttons, not only in a click's confirmation.
            bool has = r != null && r.Program.Length > 0;
            // Trust is possible only for a row with a known program that is not yet trusted, and
            // Untrust only for a trusted one.
            bool trusted = has && FwTrust.IsTrusted(r.Program);
            _fwTrust.Enabled = has && !trusted;   // already trusted: nothing to do
            _fwUntrust.Enabled = trusted;         // not trusted: nothing to do
            _fwLog.Enabled = r != null;
            _fwAi.Enabled = r != null;
            // Which period the list is on.
            for (int i = 0; i < _fwPeriod.Length; i++)
            {
                bool on = FwPeriods[i] == _fwDays;
                // Checked and Invalidate are touched only on a real change, so an unchanged period
                // button is not redrawn on every selection.
                if (_fwPeriod[i].Checked != on)
                {
                    _fwPeriod[i].Checked = on;
                    _fwPeriod[i].Invalidate();
                }
            }
        }
        private void RefreshFwPage()
        {
            // Without a window handle the BeginInvoke at the end could not run, so nothing is
            // loaded.
            if (_fwPage == null || !IsHandleCreated) return;
            _fwAt = DateTime.UtcNow;
            UpdateFwButtons();
            // Only one load runs at a time; a call during a load updates the buttons but starts no
            // second load.
            if (_fwBusy) return;
            _fwBusy = true;
            int days = _fwDays;
            // Counts whole local days including today: days 1 starts at today's midnight, days 7
            // at midnight six days earlier.
            DateTime fromLocal = DateTime.Today.AddDays(1 - days);
            DateTime fromUtc = UtcTime.ToUtc(fromLocal);
            List<FirewallChange> snapshot;
            // Copied under the lock as a fallback in case the history yields nothing.
            lock (_fwChanges)
                snapshot = _fwChanges.Where(delegate(FirewallChange c) { return UtcTime.ToUtc(c.Time) >= fromUtc; }).ToList();
            new Thread(delegate()
            {
                // Only the change's own text is listed - the bans it triggers are
                // already on the blocked-addresses page.
                List<FwRow> rows = new List<FwRow>();
                // The history holds the whole period; this window's memory only what came since it opened.
                try
                {
                    // Any history error leaves rows empty, and the memory copy takes over below.
                    if (EventStore.Available) rows = FwRowsSince(fromUtc);
                }
                catch { }
                // Called after the history query on this worker thread.
                try { EventStore.CloseThread(); } catch { }
                // The in-memory list is used only when the history produced no rows at all,
                // whether it was unavailable, failed or empty.
                if (rows.Count == 0)
                foreach (FirewallChange c in snapshot)
                    rows.Add(MakeFwRow(c.Time, c.Text, c.Alert ? 1 : 0, c.Program, c.Rule));
                // Results are handed over on the UI thread, where _fwRows is replaced and the busy
                // flag cleared before the table is filled.
                BeginInvoke(new Action(delegate() { _fwRows = rows; _fwBusy = false; ApplyFwPage(days); }));
            }) { IsBackground = true, Name = "Quametix firewall changes" }.Start();
        }
        /// <summary>
        /// Fills the page from _fwRows: a chip with counts and colour, an explanatory body, and up
        /// to 3000 rows. The chip is green with no rows, red when any row is serious, and blue
        /// otherwise. Example: 5 rows with 2 serious give the Plural text for 5 changes, the span,
        /// and "· 2 serious" in red.
        /// </summary>
        private void ApplyFwPage(int days)
        {
            SimpleListPage p = _fwPage;
            List<FwRow> rows = _fwRows;
            string span = days == 1 ? "today" : "in the last " + days + " days";
            int serious = rows.Count(delegate(FwRow r) { return r.Serious; });
            int trusted = rows.Count(delegate(FwRow r) { return r.Trusted; });
            p.Head.Chip = rows.Count == 0 ? "No changes " + span
                : Plural(rows.Count, "change", "changes") + " " + span + " · " +
                  (serious > 0 ? serious.ToString("N0") + " serious" : "nothing serious");
            p.Head.ChipColor = rows.Count == 0 ? SimpleUi.Green : serious > 0 ? SimpleUi.Red : SimpleUi.Blue;
            string body = TamperGuard.On
                ? "Changes other programs made to the Windows Firewall " + span + " (Quametix's own changes are not listed). " +
                  "Serious = the change opens this computer to the internet, switches the firewall off or removes Quametix's bans."
                : "The firewall change watch is off - nothing new is recorded. Switch it on under Security > Watch for firewall changes made outside Quametix.";
            // Name the source when the changes have one: usually one program made them all, and
            // that one is what the Trust button is for.
            IGrouping<string, FwRow> top = rows.Where(delegate(FwRow r) { return r.Program.Length > 0; })
                .GroupBy(delegate(FwRow r) { return r.Program; }, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(delegate(IGrouping<string, FwRow> g) { return g.Count(); }).FirstOrDefault();
            // Programs are grouped case-insensitively and the largest group is named. It is named
            // only when there is more than one row, since a single change needs no "most came
            // from".
            if (top != null && rows.Count > 1)
                body += " Most came from " + FileOf(top.Key) + " (" + top.Count().ToString("N0") + ").";
            body += " If they come from a program you know - a backup or VPN client, another security tool such as IPBan - " +
                "select a change and choose Trust this program's changes: its rule changes are still recorded, but no longer raise an alert.";
            List<string> trustedProgs = FwTrust.Programs;
            if (trustedProgs.Count > 0)
                body += " Trusted: " + string.Join(", ", trustedProgs.Select(FileOf).ToArray()) +
                    (trusted > 0 ? " (" + trusted.ToString("N0") + " of these changes)" : "") + ".";
            p.Head.Body = body;
            List<ListViewItem> items = new List<ListViewItem>();
            // Only the first 3000 rows are listed; the chip and the view count still use the full
            // count.
            foreach (FwRow r in rows.Take(3000))
            {
                // Today's view shows seconds; longer periods show month and day instead.
                ListViewItem it = new ListViewItem(new[] { days == 1 ? r.T.ToString("HH:mm:ss") : r.T.ToString("MM-dd HH:mm"),
                    r.What, r.Rule, r.Program, r.Trusted ? "trusted" : r.Serious ? "serious" : "info" });
                // The item name combines the timestamp ticks and the change text.
                it.Name = r.T.Ticks.ToString(CultureInfo.InvariantCulture) + "|" + r.Text;
                it.Tag = r;
                // Tooltips are cut to 400 characters plus "..."; double-click shows the full text.
                it.ToolTipText = r.Text.Length > 400 ? r.Text.Substring(0, 400) + "..." : r.Text;
                items.Add(it);
            }
            p.Table.Fill(items);
            // An empty string clears the empty-page message when rows exist; otherwise the message
            // depends on whether the change watch is on.
            p.SetEmpty(rows.Count > 0 ? "" : TamperGuard.On ? "No other program changed the firewall " + span + "." : "The firewall change watch is off.");
            p.DoLayout();
            SetViewCount("FwChanges", Plural(rows.Count, "change", "changes"));
            UpdateFwButtons();
        }
    }
}
