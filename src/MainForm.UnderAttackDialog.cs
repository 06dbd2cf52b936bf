/*
 * Builds the main window's status bar and runs the pause/resume toggle for the live log view.
 * Shows the Under Attack dialog, which either summarises a running attack mode and lets the user
 * stop it, extend it or ask the AI about it, or explains the mode and starts it with a chosen
 * duration. Turns incidents into plain text for AI prompts and saves an HTML incident report. The
 * pause flags and the event queue feed RefreshLiveUi. UnderAttack's state feeds both the dialog
 * and UpdateAttackState, and the dialog calls UpdateAttackState once it closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Windows.Forms;

namespace WinFwView {
    public partial class MainForm : Form {
		void BuildStatusBar() {
			var strip = new StatusStrip { Dock = DockStyle.Bottom };
			_stBusy = new ToolStripStatusLabel("") { AutoSize = false, Width = 16, ForeColor = Color.FromArgb(0, 90, 160), Font = new Font("Consolas", 9f) };
			_stState = new ToolStripStatusLabel("starting...");
			_stCount = new ToolStripStatusLabel("0 events");
			_stBans = new ToolStripStatusLabel("0 bans");
			_stFeed = new ToolStripStatusLabel("last: -") { ToolTipText = "age of the last firewall audit event; red = the watcher looks stalled or the Security log is full" };
			_stFilter = new ToolStripStatusLabel("") { ForeColor = Color.FromArgb(0, 90, 160), ToolTipText = "Active log filter. Network filters: right-click Log in the tree and click a ticked entry to remove it. Program / address: right-click a log line." };
			_stView = new ToolStripStatusLabel("") { Font = new Font(strip.Font, FontStyle.Bold) };
			_stViewSep = new ToolStripStatusLabel("|") { Visible = false };
			_stFilterSep = new ToolStripStatusLabel("|");
			// The view counters are seeded before UpdateFilterStatus runs, so the first status
			// text has values for the Scans and Logins views.
			_viewCount["Scans"] = "Port scans: 0 (this session)";
			_viewCount["Logins"] = "Failed logins: 0";
			UpdateFilterStatus();
			_stLicense = new ToolStripStatusLabel("") { IsLink = false, Font = new Font(strip.Font, FontStyle.Bold) };
			_stLicense.Click += (s, e) => ShowLicenseDialog();
			// Every 30 seconds the licence label is refreshed, so a licence that expires or
			// changes shows up without a restart.
			var t = new Timer { Interval = 30000 };
			t.Tick += (s, e) => UpdateLicenseStatus();
			t.Start();
			UpdateLicenseStatus();
			// The order of this array is the left-to-right order on the bar. The filter and view
			// separators are fields, so they can be shown or hidden together with their labels.
			strip.Items.AddRange(new ToolStripItem[] { _stLicense, _stBusy, _stState, new ToolStripStatusLabel("|"), _stCount, new ToolStripStatusLabel("|"), _stBans, new ToolStripStatusLabel("|"), _stFeed, _stFilterSep, _stFilter, _stViewSep, _stView });
			Controls.Add(strip);
		}

		void TogglePause() {
			// A single click leaves either paused state and goes back to live. ResumeLog runs
			// before _frozen is cleared. Otherwise the view pauses and freezes at once.
			if (_frozen || _paused) { _paused = false; ResumeLog(); _frozen = false; }
			else { _paused = true; _frozen = true; }
			RefreshLiveUi();
		}

		// One place that keeps both the toolbar button and the status bar in step.
		void RefreshLiveUi() {
			// This can run before the toolbar has been built, and the button is still null then.
			if (_btnPause == null) return;
			int pending = 0;
			// The queue is only counted while frozen, and under its lock, because the watcher adds
			// to it from another thread.
			if (_frozen) lock (_queue) pending = _queue.Count;
			// For example, with 5 queued events the button reads "▶ Resume (5 new)". With none
			// queued it reads "▶ Resume".
			string text = _frozen ? "▶ Resume" + (pending > 0 ? " (" + pending + " new)" : "") : "Pause";
			// The text is only assigned when it differs, so frequent refreshes don't repaint the
			// button for nothing.
			if (_btnPause.Text != text) _btnPause.Text = text;
			_btnPause.ForeColor = _frozen ? Color.FromArgb(0, 90, 160) : SystemColors.ControlText;
			_btnPause.ToolTipText = _frozen ? "The log view is paused - everything is still being recorded.\nClick to go back to live (or press Esc)." : "Pause the log view to read it. It stays paused until you press Resume, even if you switch windows.\nEverything keeps being recorded; protection keeps running.";
			UpdateStatus();
		}

		// Whether Under Attack mode is running - the toolbar button says so both ways.
		void UpdateAttackState() {
			if (_btnAttack == null) return;
			bool on = UnderAttack.Active;
			// While the mode is on, the button shows the end time from UntilText and turns red.
			// The colours below apply on every call.
			string text = on ? "UNDER ATTACK " + UnderAttack.UntilText : "Under Attack";
			if (_btnAttack.Text != text) _btnAttack.Text = text;
			_btnAttack.BackColor = on ? Color.FromArgb(200, 0, 0) : SystemColors.Control;
			_btnAttack.ForeColor = on ? Color.White : Color.FromArgb(180, 0, 0);
			// The tray text and the notification change only when the state flips, not on every
			// refresh. Tray errors are swallowed so the button update still counts.
			if (on == _attackShown) return;
			_attackShown = on;
			try {
				if (_tray != null) { _tray.Text = on ? "Quametix - UNDER ATTACK mode" : "Quametix - Windows AI Security Manager"; NotifyUnderAttack(on); }
			} catch {}
		}

		void ShowUnderAttack() {
			bool on = UnderAttack.Active;
			// The dialog is taller when the mode is off, to make room for the duration, tool and
			// auto-start options.
			var f = new Form {
				Text = "Under Attack mode", ClientSize = new Size(600, on ? 330 : 400),
				StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
				MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false
			};
			try {
				var head = new Label {
					Left = 14, Top = 12, Width = 572, Height = 30,
					Font = new Font(Font.FontFamily, 13f, FontStyle.Bold),
					ForeColor = Color.FromArgb(180, 0, 0),
					Text = on ? "UNDER ATTACK mode is ON " + UnderAttack.UntilText : "Under Attack mode"
				};
				f.Controls.Add(head);
				Button bStop;
				if (on) {
					var since = UnderAttack.Since;
					var sinceUtc = UtcTime.ToUtc(since);	// bans are stored in UTC, so compare in UTC
					int bans = _bans.Active.Count(b => UtcTime.ToUtc(b.Banned) >= sinceUtc);
					// Copy the failed logins under their lock so the watcher can't change the list mid-read.
					List<LoginFailure> fl; lock (_loginsSeen) fl = _loginsSeen.Where(x => x.Time >= since).ToList();
					// Port scans are counted from list rows whose Text parses as a date at or
					// after the start. Rows that don't parse are skipped.
					int scans = _scanAll.Count(item => { DateTime t; return DateTime.TryParse(item.Text, CultureInfo.CurrentCulture, DateTimes.Styles, out t) && t >= since; });
					// Logins with an empty user name are left out. The three most frequent names
					// are shown with their counts, for example "admin (12)".
					string[] topUsers = fl.Where(x => x.User.Length > 0).GroupBy(x => x.User).OrderByDescending(g => g.Count()).Take(3)
						.Select(g => g.Key + " (" + g.Count() + ")").ToArray();
					// Each failed login's address is mapped to a country. Addresses with no known
					// country give an empty string and are dropped before the top three are taken.
					string[] topCountries = fl.Select(x => Whois.Country(x.Ip)).Where(c => c.Length > 0).GroupBy(c => c).OrderByDescending(g => g.Count()).Take(3)
						.Select(g => g.Key + " (" + g.Count() + ")").ToArray();
					f.Controls.Add(new Label {
						Left = 14, Top = 48, Width = 572, Height = 200, UseMnemonic = false,
						Text = "Since " + since.ToString("yyyy-MM-dd HH:mm") + (UnderAttack.Why.Length > 0 ? " - " + UnderAttack.Why : "") +
							"\n\nAdmin ports closed to the internet: " + UnderAttack.Ports +
							"\n" + (UnderAttack.BlockTools ? "PowerShell and download tools blocked to the internet.\n" : "") +
							"Ban at the first failed login, port scan at 3 ports, 5 web errors, bans of at least a month.\nStill open: LAN, VPN, the whitelist" + (EngineSettings.Text("UnderAttackKeep", "").Length > 0 ? ", " + EngineSettings.Text("UnderAttackKeep", "") : "") + ".\n\n" +
							"Since it started: " + bans + " addresses banned, " + fl.Count + " failed logins from " + fl.Select(x => x.Ip).Distinct().Count() + " addresses, " + scans + " port scans." +
							(topUsers.Length > 0 ? "\nMost attacked users: " + string.Join(", ", topUsers) : "") +
							(topCountries.Length > 0 ? "\nTop countries: " + string.Join(", ", topCountries) : "")
					});
					var bMore = new Button { Text = "4 hours more", Left = 132, Top = 286, Width = 110, Height = 30 };
					var bClose = new Button { Text = "Close", Left = 496, Top = 286, Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
					var bAi = new Button { Text = "Ask AI about this attack", Left = 250, Top = 286, Width = 180, Height = 30 };
					bStop = new Button { Text = "Stop now", Left = 14, Top = 286, Width = 110, Height = 30 };
					f.Controls.AddRange(new Control[] { bStop, bMore, bAi, bClose });
					f.CancelButton = bClose;
					// After stopping, the firewall policy is refreshed before the dialog closes,
					// so the view reflects the reopened ports.
					bStop.Click += (s, e) => { UnderAttack.Stop("stopped by hand"); RefreshPolicy(); f.Close(); };
					// Extending restarts the mode with four hours added to the current end,
					// measured from now. For example, an end of 18:00 at 15:00 gives 7 hours. If
					// there is no end, or the end is DateTime.MaxValue, null is passed and the
					// mode keeps running with no end. The keep list is reread from the
					// comma-separated setting.
					bMore.Click += (s, e) => { var u = UnderAttack.Until; UnderAttack.Start(u.HasValue && u.Value != DateTime.MaxValue ? u.Value.AddHours(4) - DateTime.Now : (TimeSpan?)null, UnderAttack.Why, EngineSettings.Text("UnderAttackKeep", "").Split(','), UnderAttack.BlockTools); RefreshPolicy(); f.Close(); };
					// The prompt reuses the counts and top lists worked out when the dialog
					// opened, so it matches what the window shows.
					bAi.Click += (s, e) => {
						var sb = new StringBuilder();
						sb.AppendLine("Under Attack mode is on since " + since.ToString("yyyy-MM-dd HH:mm") + " (" + UnderAttack.Why + ")");
						sb.AppendLine("Admin ports closed: " + UnderAttack.Ports);
						sb.AppendLine("Bans so far: " + bans + " addresses; port scans: " + scans + "; failed logins: " + fl.Count + " from " + fl.Select(x => x.Ip).Distinct().Count() + " addresses.");
						if (topUsers.Length > 0) sb.AppendLine("Most attacked users: " + string.Join(", ", topUsers));
						if (topCountries.Length > 0) sb.AppendLine("Top countries: " + string.Join(", ", topCountries));
						AskAi("Help me with this password attack: is it a brute force or credential stuffing, what should I check on the server, and what else can I do to stop it?", sb.ToString(), f);
					};
				} else {
					f.Controls.Add(new Label {
						Left = 14, Top = 48, Width = 572, Height = 150, UseMnemonic = false,
						Text = "For attacks that banning single addresses cannot stop - e.g. a botnet guessing passwords from thousands of addresses. While it is on:\n\n" +
						  "  - the admin doors (RDP, SSH, WinRM, SQL, VNC, SMB) are closed to the internet - LAN, VPN and the whitelist stay open\n" +
						  "  - web, mail and the VPN itself keep running\n" +
						  "  - an address is banned at its first failed login; port scans, web errors and floods are judged stricter; bans last a month\n" +
						  "  - optionally PowerShell and download tools cannot reach the internet\n\n" +
						  "When the time is up, everything is put back automatically."
					});
					f.Controls.Add(new Label { Left = 14, Top = 212, AutoSize = true, Text = "How long:" });
					var dur = new ComboBox { Left = 90, Top = 208, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
					dur.Items.AddRange(new object[] { "1 hour", "4 hours", "24 hours", "until I switch it off" });
					dur.SelectedIndex = 1;
					f.Controls.Add(dur);
					var tool = new CheckBox { Left = 14, Top = 242, Width = 572, Text = "Also block PowerShell and download tools (certutil, mshta, curl ...) to the internet", Checked = true };
					f.Controls.Add(tool);
					// The current remote client is read when the window opens, so turning this on does not
					// lock out the person clicking it.
					string rdp = UnderAttack.CurrentRdpClient();
					// Only a remote client on a public address counts here. A private address is
					// already covered by the LAN rule.
					bool keepRdp = rdp != null && !NetProfile.IsPrivate(rdp);
					f.Controls.Add(new Label { Left = 14, Top = 272, Width = 572, Height = 40, ForeColor = keepRdp ? Color.FromArgb(0, 110, 40) : Color.DimGray, UseMnemonic = false,
						Text = keepRdp
							? "You are connected from " + rdp + (rdp.IndexOf(':') >= 0 ? " - this address and its /64 network stay allowed" : " - this address stays allowed") + ", so you are not locked out."
							: "Stays open: LAN, VPN and the " + ScanExceptions.Entries.Count + " whitelisted addresses. Working from the internet? Put your address on the whitelist first." });
					// The auto-start option is only offered when the licence has "server".
					// Otherwise a plain note takes its place.
					if (!License.Has("server"))
						f.Controls.Add(new Label { Left = 14, Top = 314, Width = 572, Height = 20, ForeColor = Color.DimGray, Text = "Automatic start on a detected attack is part of the Pro plan." });
					else {
						var auto = new CheckBox { Left = 14, Top = 312, Width = 572, Text = "Start automatically when Quametix detects a password attack from many addresses (4 hours)", Checked = UnderAttack.AutoOn };
						// The setting changes as soon as the box is ticked, even if the dialog is
						// then cancelled.
						auto.CheckedChanged += (s, e) => UnderAttack.AutoOn = auto.Checked;
						f.Controls.Add(auto);
					}
					bStop = new Button { Text = "Start Under Attack mode", Left = 14, Top = 352, Width = 200, Height = 32, BackColor = Color.FromArgb(200, 0, 0), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font(Font, FontStyle.Bold) };
					var bClose2 = new Button { Text = "Cancel", Left = 496, Top = 352, Width = 90, Height = 32, DialogResult = DialogResult.Cancel };
					f.Controls.AddRange(new Control[] { bStop, bClose2 });
					f.CancelButton = bClose2;
					bStop.Click += (s, e) => {
						// This array is indexed by the combo box position: 1, 4 and 24 hours. The
						// 0 in last place means no end time, so null is passed.
						var h = new[] { 1, 4, 24, 0 };
						// The remote client is read again at click time, so a session that
						// connected after the dialog opened is still kept open. With no client,
						// the keep list is null.
						string rd = UnderAttack.CurrentRdpClient();
						UnderAttack.Start(h[dur.SelectedIndex] > 0 ? TimeSpan.FromHours(h[dur.SelectedIndex]) : (TimeSpan?)null, "started by hand", rd != null ? new[] { rd } : null, tool.Checked);
						RefreshPolicy(); f.Close();
					};
				}
				f.ShowDialog(this);
			} finally { if (f != null) f.Dispose(); }
			// Called after the dialog closes so the toolbar button and tray show any start, stop
			// or extension made inside it.
			UpdateAttackState();
		}

		// One incident as text for the AI prompt / excerpt.
		string IncidentText(Incident i) {
			var sb = new StringBuilder();
			// Detected and Closed are converted with UtcTime.ToLocal, so the text shows local
			// times.
			sb.AppendLine(i.Id + " - " + i.Title + " (" + i.Category + "), detected " + UtcTime.ToLocal(i.Detected).ToString("yyyy-MM-dd HH:mm") + ", status " + i.StatusText + ", " + (i.IsMajor ? "MAJOR" : "not major") + (i.MajorDecided ? " (decided)" : " (by the criteria)"));
			sb.AppendLine("Criteria: critical services " + i.CriticalServices + ", malicious access " + i.MaliciousAccess + ", clients " + i.Clients +
				", reputation " + i.Reputation + ", duration " + i.Duration + ", spread " + i.Spread + ", data loss " + i.DataLoss + ", economic " + i.Economic);
			if (i.AutoClosed) sb.AppendLine("Closed automatically by Quametix " + UtcTime.ToLocal(i.Closed).ToString("yyyy-MM-dd HH:mm") + ": " + i.AutoCloseReason + " (can be reopened: Open > Reopen)");
			if (i.NeedsReview) sb.AppendLine("Needs review: an unauthorised firewall change - Quametix never closes it automatically; a person must judge and close it.");
			if (i.NextDue.Length > 0) sb.AppendLine("Next: " + i.NextDue + (i.Overdue ? " - OVERDUE" : ""));
			if (i.Impact.Length > 0) sb.AppendLine("Impact: " + i.Impact);
			if (i.RootCause.Length > 0) sb.AppendLine("Root cause: " + i.RootCause);
			if (i.Measures.Length > 0) sb.AppendLine("Measures: " + i.Measures);
			sb.AppendLine("Timeline:");
			// Only the last 40 timeline entries are listed. For example, with 55 entries the first
			// 15 are skipped, and with 30 none are.
			foreach (var e in i.Timeline.Skip(Math.Max(0, i.Timeline.Count - 40))) sb.AppendLine("  " + UtcTime.ToLocal(e.Time).ToString("yyyy-MM-dd HH:mm") + " " + e.Who + ": " + e.Text);
			return sb.ToString();
		}

		string IncidentsText(int days) {
			// An incident is kept if it was detected within the window, or if Closed is still
			// DateTime.MinValue, which is read here as still open whatever its age.
			var list = Incidents.All().Where(i => i.Detected >= DateTime.Now.AddDays(-days) || i.Closed == DateTime.MinValue).ToList();
			string auto = "Automatic close: " + (Incidents.AutoCloseOn ? "on (Quametix's own incidents - stopped protection service, interrupted security logging, Under Attack mode - are closed once resolved and quiet for 24 h; never major ones, ones a person worked on, or firewall tampering)" : "off") + ".";
			// With nothing to list, the reply still states whether the incident log and automatic
			// close are on, so the AI has that context.
			if (list.Count == 0) return "No incidents in the last " + days + " days and none open (incident log " + (Incidents.On ? "on" : "off") + "). " + auto;
			// Auto-closed ones are marked by IncidentText, so they aren't listed separately.
			return auto + "\n" + string.Join("\n", list.Select(IncidentText).ToArray());
		}

		void SaveIncidentsReport(List<Incident> list) {
			try {
				// The file name carries the count and the time. For example, 3 incidents give
				// "incidents-3-report-" followed by the date and HHmm and ".html".
				string path = ReportBuilder.Save(Incidents.ReportHtml(list), "incidents-" + list.Count + "-report-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".html");
				_stState.Text = "report with " + list.Count + " incidents saved: " + path;
				// Failing to open the saved file is ignored. The status bar already shows where it
				// was saved.
				try { Process.Start(path); } catch { }
			} catch (Exception ex) { _stState.Text = "incident report failed: " + ex.Message; }
		}

		// Ask the AI to write / critique an incident report (DORA draft, root cause, measures).
		void AskAiIncident(Incident i, Form owner) {
			// The requested draft follows what has been sent: the initial notification if it
			// hasn't gone out, else the intermediate report if that hasn't, else the final report.
			AskAi("Help me with this ICT incident under DORA: is the classification (major or not) plausible, what is missing, and draft the text for the " + (i.InitialSent == DateTime.MinValue ? "initial notification" : i.IntermediateSent == DateTime.MinValue ? "intermediate report" : "final report") + " (what happened, impact, measures, root cause) in plain, factual language.", IncidentText(i), owner);
		}
    }
}
