/*
 * Holds the main window's license and subscription dialogs, the Ask AI entry point and the
 * status-bar license indicator. ChangePlanDialog asks the license server for the current plan and
 * its options, lets the user preview a price, and applies the change only after a confirmation.
 * ShowLicenseDialog checks keys, starts trials and sends buy clicks either to ChangePlanDialog
 * (paid license, no change-plan window showing) or to the buy page. Several server calls go
 * through WithServerTrust, which asks once about an untrusted certificate, trusts its thumbprint
 * and repeats the call. The _changePlan field is shared between the two dialogs.
 * UpdateLicenseStatus and the license dialog's refresh call License.Invalidate before reading
 * License state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Linq;

namespace WinFwView
{
public partial class MainForm : Form
{
	/// <summary>
	/// Shows the plan-change window modally over owner. preselect is a plan id to select first;
	/// without it the current plan is selected. The server is asked with "info" here, with
	/// "preview" from Show price, and with "change" only after the confirmation box behind Change
	/// plan.
	/// </summary>
	void ChangePlanDialog(string preselect, IWin32Window owner)
	{
		// The wait cursor covers the blocking info request. The finally block restores it on every
		// path, including the early return from the catch.
		Cursor = Cursors.WaitCursor;
		Dictionary<string, object> info;
		// Any exception from the info request ends the dialog with a warning before any window is
		// built.
		try { info = License.PlanRequest("info", null, null, 0); }
		catch (Exception ex)
		{ MessageBox.Show(owner, "The Quametix license server cannot be reached: " + ex.Message, "Change plan", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
		finally { Cursor = Cursors.Default; }
		// S reads a server value as text. It gives "" for a null dictionary, a missing key or a
		// null value, so later tests can compare strings and use Length without null checks.
		// Example: {"computers": 5} gives "5", and a missing "error" gives "".
		Func<Dictionary<string, object>, string, string> S = (d, k) => d != null && d.TryGetValue(k, out var v) && v != null ? v.ToString() : "";
		// When the server reports "nopaddle" as the text "True", no dialog is shown. The buy page
		// opens, with &plan= and the preselected id appended when one was given, and a failure to
		// start the browser is ignored.
		if (S(info, "nopaddle") == "True")
		{ try { System.Diagnostics.Process.Start(License.BuyUrl + (preselect != null ? "&plan=" + preselect : "")); } catch { } return; }
		// A non-empty "error" from the server is shown as it stands and ends the dialog.
		if (S(info, "error").Length > 0) { MessageBox.Show(owner, S(info, "error"), "Change plan", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
		// curQty stays 0 when "computers" is missing or not a number, because int.TryParse sets
		// its out value to 0 on failure.
		var cur = S(info, "plan"); var curBill = S(info, "billing"); int.TryParse(S(info, "computers"), out var curQty);
		// all keeps the options of every billing period and later feeds the billing list. opts
		// keeps only the options in the current period and feeds the plan list.
		var all = ((object[])info["options"]).Cast<Dictionary<string, object>>().ToList();
		var opts = all.Where(o => S(o, "billing") == curBill).ToList();           //only the running billing period (Paddle keeps it)
		// Known plan ids get display names. Any other id is shown unchanged, and null becomes "".
		Func<string, string> planName = p => p == "team" ? "Team" : p == "startup" ? "Startup" : p == "pro" ? "Pro" : (p ?? "");
		// With no option in the current billing period, the dialog stops with a note naming that
		// period.
		if (opts.Count == 0) { MessageBox.Show(owner, "No other plan is sold with your billing period (" + curBill + ").", "Change plan", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

		using (var f = new Form { Text = "Change plan", Width = 560, Height = 430, StartPosition = FormStartPosition.CenterParent,
			FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = Font })
		{
			// Example heading: "Your plan: Team, annual, 1 computer (1 in use)". Any count other
			// than exactly 1 gets the plural s.
			f.Controls.Add(new Label { Left = 16, Top = 14, Width = 520, Height = 22, Font = new Font(Font, FontStyle.Bold),
				Text = "Your plan: " + planName(cur) + ", " + curBill + ", " + curQty + " computer" + (curQty == 1 ? "" : "s") + " (" + S(info, "used") + " in use)" });
			f.Controls.Add(new Label { Left = 16, Top = 50, Width = 90, Text = "New plan:" });
			var cbPlan = new ComboBox { Left = 120, Top = 46, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
			f.Controls.Add(cbPlan);
			f.Controls.Add(new Label { Left = 16, Top = 82, Width = 90, Text = "Billing:" });
			var cbBill = new ComboBox { Left = 120, Top = 78, Width = 260, DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false };   //fixed to the running period
			f.Controls.Add(cbBill);
			var lblBill = new Label { Left = 386, Top = 76, Width = 150, Height = 30, ForeColor = Color.DimGray, Text = "stays as it is (set when you bought)", Font = new Font(Font.FontFamily, 7.5f) };
			f.Controls.Add(lblBill);
			Tips.SetToolTip(lblBill, "A running subscription keeps its billing period. For another one: Manage subscription > cancel at the end of the period, then buy the new one.");
			f.Controls.Add(new Label { Left = 16, Top = 114, Width = 90, Text = "Computers:" });
			// Math.Max keeps the start value at or above Minimum. A missing or zero count from the
			// server shows 1 instead of making NumericUpDown throw for a value out of range.
			var qty = new NumericUpDown { Left = 120, Top = 110, Width = 70, Minimum = 1, Maximum = 1000, Value = Math.Max(1, curQty) };
			f.Controls.Add(qty);
			var btnShow = new Button { Text = "Show price", Left = 400, Top = 108, Width = 120, Height = 28 };
			f.Controls.Add(btnShow);
			var result = new Label { Left = 16, Top = 150, Width = 510, Height = 170, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(8), BackColor = Color.FromArgb(248, 248, 248) };
			f.Controls.Add(result);
			// Change plan starts disabled. Only a preview without error enables it.
			var btnOk = new Button { Text = "Change plan", Left = 300, Top = 336, Width = 120, Height = 30, Enabled = false, Font = new Font(Font, FontStyle.Bold) };
			f.Controls.Add(btnOk);
			var btnClose = new Button { Text = "Close", Left = 428, Top = 336, Width = 92, Height = 30, DialogResult = DialogResult.Cancel };
			f.Controls.Add(btnClose);
			f.CancelButton = btnClose;

			// Plan entries are added in the order of the distinct plan ids in opts. planId
			// rebuilds the same distinct sequence, so a combo index maps back to an id. Example:
			// option plans pro, team, pro give the items Pro and Team, and index 1 gives "team".
			foreach (var p in opts.Select(o => S(o, "plan")).Distinct()) cbPlan.Items.Add(planName(p));
			Func<string> planId = () => cbPlan.SelectedIndex < 0 ? "" : opts.Select(o => S(o, "plan")).Distinct().ElementAt(cbPlan.SelectedIndex);
			var billings = new List<string>();
			// fillBill lists every billing period the chosen plan is sold with, taken from all
			// rather than opts. It keeps billings parallel to the combo items, so a combo index
			// gives the raw billing value.
			Action fillBill = () =>
			{
				cbBill.Items.Clear(); billings.Clear();
				// "annual" is shown as Pay yearly, and any other value as Pay monthly.
				foreach (var o in all.Where(o => S(o, "plan") == planId())) { var b = S(o, "billing"); billings.Add(b); cbBill.Items.Add(b == "annual" ? "Pay yearly" : "Pay monthly"); }
				// The current period is selected. If the plan is not sold with it, IndexOf returns
				// -1 and Math.Max picks the first entry.
				cbBill.SelectedIndex = Math.Max(0, billings.IndexOf(curBill));
			};
			// previewed holds the sel() key of the last successful preview. It is cleared whenever
			// the selection changes.
			string previewed = null;
			// The key joins display name, raw billing and count with "|", for example
			// "Team|annual|5".
			Func<string> sel = () => planName(planId()) + "|" + (cbBill.SelectedIndex < 0 ? "" : billings[cbBill.SelectedIndex]) + "|" + (int)qty.Value;
			// Any change to plan, billing or count disables Change plan and asks for a new
			// preview. The button is only enabled again after a preview of the new selection.
			EventHandler changed = (s, e) => { previewed = null; btnOk.Enabled = false; result.Text = "Show price for the new selection first."; };
			// A plan change refills the billing list first and then resets the preview. Setting
			// cbBill.SelectedIndex inside fillBill also fires changed.
			cbPlan.SelectedIndexChanged += (s, e) => { fillBill(); changed(s, e); };
			cbBill.SelectedIndexChanged += changed; qty.ValueChanged += changed;
			// Setting SelectedIndex away from -1 fires the handler attached above, which fills
			// billings before any request reads it. The preselected id is chosen, else the current
			// plan, else the first entry. The handlers must be attached before this line.
			cbPlan.SelectedIndex = Math.Max(0, opts.Select(o => S(o, "plan")).Distinct().ToList().IndexOf(preselect ?? cur));

			// run sends cmd with the selected plan id, the raw billing value and the count. It
			// indexes billings with the combo's current selection, which fillBill has set.
			Func<string, Dictionary<string, object>> run = cmd =>
			{
				return License.PlanRequest(cmd, planId(), billings[cbBill.SelectedIndex], (int)qty.Value);
			};
			btnShow.Click += (s, e) =>
			{
				// The wait cursor is set before the blocking request, and the finally block
				// restores it on every return.
				Cursor = Cursors.WaitCursor;
				try
				{
					// null with cancelled set means the user declined the server certificate, and
					// the handler ends quietly. null without cancelled means the request gave no
					// answer. Exceptions other than the certificate one are not caught here; they
					// leave the handler after the finally block.
					var r = WithServerTrust(f, () => run("preview"), out var cancelled);
					if (r == null && cancelled) return;
					if (r == null)
					{ MessageBox.Show(f, "The Quametix license server cannot be reached.", "Change plan", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
					if (S(r, "error").Length > 0) { MessageBox.Show(f, S(r, "error"), "Change plan", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
					result.Text = S(r, "text").Replace("\n", Environment.NewLine);   //the server's breakdown, exact to the cent
					// An "upgrade" action relabels the button Upgrade now. Any other action keeps
					// Change plan.
					btnOk.Text = S(r, "action") == "upgrade" ? "Upgrade now" : "Change plan";
					previewed = sel(); btnOk.Enabled = true;
				}
				finally { Cursor = Cursors.Default; }
			};
			btnOk.Click += (s, e) =>
			{
				// The confirmation repeats the previewed text, so the user confirms the exact
				// amount that was shown.
				if (MessageBox.Show(f, "Confirm:\n\n" + result.Text, "Quametix", MessageBoxButtons.OKCancel, MessageBoxIcon.Question,
					MessageBoxDefaultButton.Button2) != DialogResult.OK) return;   //license questions default to No
				Cursor = Cursors.WaitCursor;
				try
				{
					// Same outcomes as the preview: a declined certificate, no answer or a server
					// error all keep the dialog open without changing anything here.
					var r = WithServerTrust(f, () => run("change"), out var cancelled);
					if (r == null && cancelled) return;
					if (r == null)
					{ MessageBox.Show(f, "The Quametix license server cannot be reached.", "Change plan", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
					if (S(r, "error").Length > 0) { MessageBox.Show(f, S(r, "error"), "Change plan", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
					// The license state is invalidated before the success message, as
					// UpdateLicenseStatus and the license dialog's refresh do before they read
					// License state.
					License.Invalidate();
					// The server text is put before the fixed message unless it is empty or the
					// action is "adopted".
					MessageBox.Show(f, (S(r, "text").Length > 0 && S(r, "action") != "adopted" ? S(r, "text") + "\n\n" : "") +
						"Your license now follows the new plan - nothing to type, Quametix got the update.", "Quametix",
						MessageBoxButtons.OK, MessageBoxIcon.Information);
					// Closing with OK ends ShowDialog below, and the using block disposes the
					// form.
					f.DialogResult = DialogResult.OK; f.Close();
				}
				finally { Cursor = Cursors.Default; }
			};
			// _changePlan lets the license dialog's buy handler see whether this window is
			// showing. Once the window is closed, Visible is false, so that handler opens
			// ChangePlanDialog again.
			_changePlan = f;
			f.ShowDialog(owner);
		}
	}

	/// <summary>
	/// Opens the Ask AI chat without blocking and returns it. It returns null when the license
	/// lacks the "ai" feature, or when neither a local AI tool nor the relay is available. When no
	/// owner is given, the main window owns every prompt and the chat.
	/// </summary>
	AiChatForm AskAi(string question, string context, Form owner = null)
	{
		if (!License.Has("ai"))
		{
			// have names the current plan only for an active license, and the message leaves it
			// out when empty.
			var have = License.Active ? License.PlanName : "";
			if (MessageBox.Show(owner ?? this,
				"Ask AI - the built-in AI security analyst - is part of Quametix Pro + AI.\n\n" +
				"On every screen it explains what you see in plain language, judges whether an address, login or program is dangerous, and tells you what to do.\n\n" +
				(have.Length > 0 ? "Your license: " + have + ". " : "") +
				"Upgrade now? Same key, nothing to reinstall - Ask AI works as soon as the payment is through.",
				"Ask AI - Pro + AI", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
				OpenUpgrade("serverai", owner ?? this);
			// The upgrade page opens only on Yes, with "serverai" as the target. Either way no
			// chat is opened.
			return null;
		}
		var claude = AiRunner.FindClaude();
		bool relay = AiRelayClient.Configured;   //the Quametix server's AI, used when no local AI tool exists
		if (claude == null && !relay)
		{
			if (MessageBox.Show(owner ?? this,
				"No AI is set up yet.\n\nUse the Quametix AI relay service (comes with your Quametix license: Help > AI relay service), or install an AI tool (Claude Code) " +
				"on this computer.\n\nOpen the AI relay service settings now?", "Ask AI", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes
				&& owner == null)
				ShowAiRelayDialog();
			return null;
		}
		// A machine section is appended to the context: the machine name, the system profile with
		// carriage returns removed, and whether the program runs elevated. The prompt below refers
		// to this section as THIS COMPUTER.
		context = (context ?? "").TrimEnd() + "\n\nTHIS COMPUTER (" + Environment.MachineName + "):\n" + SystemProfile.Text.Replace("\r", "") + "\nQuametix runs " + (_elevated ? "as administrator" : "WITHOUT administrator rights") + ".";
		LearnNames();
		// LearnNames runs before Privacy.Hide, the same pairing the privacy checkbox uses when
		// hiding is switched on. The chat receives the hidden context.
		context = Privacy.Hide(context);
		// local is set when a local AI tool was found, and relay when the relay is configured. The
		// prompt builder receives question, context and a tools flag. With tools, the prompt
		// allows read-only lookups limited to this machine; without them, it forbids offering to
		// check things. The privacy paragraph is added only while Privacy.Enabled is on.
		var chat = new AiChatForm(question, context, local: claude != null, relay: relay,
			relayName: AiRelayClient.ServiceName,
			mcpUrl: mcp => McpUrlFor(mcp),
			prompt: (q, ctx, tools) => "You are helping the administrator of the Windows computer " + Environment.MachineName +
				", protected by Quametix (Windows AI Security Manager: firewall log, rules, bans, failed-login and port-scan protection). " +
				"Answer in plain language for a busy administrator first, then give the technical detail. Be concrete about what to do. " +
				"If you are not sure, say so. Format the answer in Markdown (short headings, bullet lists, tables where useful, commands in code blocks) - it is shown rendered." +
				(tools ? " You can read this computer's live Quametix data with the quametix tools (read-only) - use them when the context below is not enough; call about_quametix if unsure how. " +
					"These tools only see " + Environment.MachineName + " - never offer to look at other computers; for those, tell the administrator what to check there."
				       : " You cannot look anything up - only the context below is available; never offer to check things yourself.") +
				" Every command or script you suggest must work on THIS computer as described under THIS COMPUTER in the context: use only the PowerShell version, modules and tools listed there (" +
					"on old Windows without the NetSecurity module use netsh advfirewall; on Windows PowerShell 2.0/5.1 no PowerShell 7 syntax such as ?? or ternaries), mind the execution policy (prefer commands to paste over .ps1 files), and never parse command output by English words - this Windows may use another language. " +
					"Say in which shell to run it and whether it needs 'Run as administrator'." +
				(Privacy.Enabled ? " PRIVACY: user names, e-mail addresses and people's names are replaced by placeholders (USER-1, USER-2 ...) before anything reaches you. The same placeholder always means the same person. Use the placeholders exactly as written (e.g. 'USER-3') - never guess or invent the real names; the administrator sees them resolved." : "") +
				"\n\nHOW THINGS ARE DONE IN QUAMETIX - when Quametix can do it, tell the user the Quametix way FIRST (Quametix shows, manages and expires what it does; hand-made netsh rules bypass it). Give netsh / PowerShell only where Quametix has no function for it, or as an alternative:\n" +
				"- Block an address: right-click it (Log, Connections, Port Scans, Failed Logins, Web Server page) > Ban this IP. Ban List: right-click > Unban / Edit (expiry, range).\n" +
				"- Never ban an address (own offices, partners, monitoring, a reverse proxy / CDN): right-click > Whitelist.\n" +
				"- Allow or block a program / port: right-click a log line > Make a rule matching this packet, or Rules > New rule; double-click a rule to edit it.\n" +
				"- Keep a program off the internet: right-click a log line > Block this program; outbound control: Outbound menu.\n" +
				"- Security problems: Security > Run security scan > tick findings > Fix selected (reversible).\n" +
				"- Automatic protection settings: Security > Port-scan detection / Failed-login protection / Web & flood protection.\n" +
				"- Network profile of an adapter (and locking it): right-click the adapter > Configuration.\n" +
				"- Alerts by e-mail / script: Security > Alerts; per rule: rule > When this rule is hit.\n" +
				"- Many addresses guessing passwords at once (botnet / password spraying): the red 'Under Attack' button (toolbar / tray) - admin ports closed to the internet, ban at the first failure, for a few hours; automatic start: Security menu (Pro).\n" +
				"- Let a program out only for a while: the outbound prompt's 'Allow:' choice, or Outbound > Allowed programs > Change (1 hour / 8 hours / until restart).\n" +
				"- A certificate revocation check (CRL / OCSP over port 80 to a certificate authority, e.g. c.pki.goog, ocsp.digicert.com): the outbound prompt's 'Allow certificate checks' = that program may use only TCP port 80 on the internet, everything else stays blocked; Outbound > Allowed programs > Change: 'certificate checks'. Never for lsass.exe.\n" +
				"- Firewall changed by something else: Quametix reports it (Log, tray, e-mail alert) and switches the firewall back on automatically (Security menu).\n" +
				"- Copy an address: right-click a row > Copy address (several rows = one address per line).\n" +
				"- IPv6 attackers: counted and auto-banned per /64 (never a /64 with a whitelisted address or this computer's own network); a manual ban is the exact address.\n" +
				"- A report for a period (management, auditors, DORA's regular ICT review): Reports page > Create security report (kept in the reports folder). ONE incident and its notification to the authority: Incidents (DORA) page > Report (DORA).\n" +
				"- Plan / billing: Help > License > Change plan... (with a subscription; Show price = exact pro-rata amount) or Buy / Upgrade...; card, invoices, cancel: Manage subscription....\n" +
				"\nFIREWALL FACTS - never get these wrong:\n" +
				"- Windows Firewall rules can NOT be scoped to host names or domains (no '*.pki.goog', no 'ocsp.digicert.com'): only to a program, IP addresses / ranges, ports and protocols. Never suggest a host-name rule or editing a rule 'to these hostnames'.\n" +
				"- lsass.exe (the sign-in credentials) must never get internet access - not even TCP 80 / 443 for certificate checks (blocked, Windows logon and browsers continue: soft-fail). Recommend LAN only / domain controllers only; Quametix refuses anything wider for lsass.\n" +
				"- Do not suggest PowerShell / command-line lookups for what Quametix already shows: the signature and publisher (outbound prompt, Programs page, check_program), connections (Connections page), Who is / address owner and DNS host name (Who is button, log). Point to it in Quametix instead.\n" +
				"\nQUESTION:\n" + q + "\n\nCONTEXT FROM QUAMETIX (ends with THIS COMPUTER):\n" + ctx);
		// Show rather than ShowDialog, so the caller continues at once and can keep the returned
		// form.
		chat.Show(owner ?? this);
		return chat;
	}

	/// <summary>
	/// Refreshes the status-bar license item. It does nothing while _stLicense has not been
	/// created.
	/// </summary>
	void UpdateLicenseStatus()
	{
		if (_stLicense == null) return;
		License.Invalidate();
		bool on = License.Active;
		var info = License.Last;
		string text = License.StateText;
		// The double negation reduces to Trial or "left". valid is true for an active license that
		// has no key, or whose last info is a trial, or whose state text contains "left" or "not
		// reached". Example: an active license with the text "Trial: 12 days left" gives true.
		bool valid = on && (License.Key.Length == 0 || (info != null && (!(!info.Trial && !text.Contains("left")) || text.Contains("not reached"))));
		// When valid is true, the state text is shown in amber, cut to 60 characters plus "..."
		// when longer. An active license otherwise reads "Licensed" in green, and an inactive one
		// the red UNLICENSED text.
		_stLicense.Text = !on ? "UNLICENSED - protection stopped" : valid ? (text.Length > 60 ? text.Substring(0, 60) + "..." : text) : "Licensed";
		_stLicense.ForeColor = !on ? Color.FromArgb(200, 0, 0) : valid ? Color.FromArgb(190, 110, 0) : Color.FromArgb(0, 120, 50);
		// The tooltip always carries the full, uncut state text.
		_stLicense.ToolTipText = text + "\nClick: license details";
		// Exceptions from NotifyLicense are swallowed, so the status update does not fail on them.
		try { NotifyLicense(); } catch { }
	}

	// calls that may hit OUR server (assistant, relay, license) - when it shows a certificate this program does not trust, ask and lead through trusting it
	T WithServerTrust<T>(Form owner, Func<T> call, out bool cancelled) where T : class
	{
		// cancelled becomes true only when the user declines the certificate.
		cancelled = false;
		// Only UntrustedCertificate is caught. Any other exception from call reaches the caller
		// unchanged.
		try { return call(); }
		catch (AiRelayClient.UntrustedCertificate utc)
		{
			// The busy cursor is cleared while the question is open.
			Cursor = Cursors.Default;
			// The question defaults to No. Declining returns null with cancelled set, so callers
			// can tell a refusal from an empty answer.
			if (MessageBox.Show(owner,
				"The Quametix server at " + AiRelayClient.Host + " uses its own certificate, not one from a trusted authority:" +
				"\n\n" + utc.Subject + "\nFingerprint: " + utc.Thumbprint +
				"\n\nOnly trust it if your Quametix supplier gave you this fingerprint.\n\nTrust this server?",
				"Quametix", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
			{ cancelled = true; return null; }
			// The thumbprint is trusted through AiRelayClient before the second attempt.
			AiRelayClient.TrustCertificate(utc.Thumbprint);
			Cursor = Cursors.WaitCursor;
			// A failure of any kind on this second attempt is not caught here and goes to the
			// caller.
			return call();   //re-run with trust from now on
		}
	}

	// ---------- license ----------
	void ShowLicenseDialog()
	{
		// Modal license window. refresh computes every changing text and visibility, and each key
		// or trial action calls it after touching the license.
		using (var f = new Form { Text = "Quametix license", ClientSize = new Size(620, 430), StartPosition = FormStartPosition.CenterParent,
			FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false })
		{
			var state = new Label { Left = 12, Top = 12, Width = 596, Height = 44, Font = new Font("Segoe UI Semibold", 11f) };
			f.Controls.Add(state);
			var details = new Label { Left = 12, Top = 60, Width = 596, Height = 76 };
			f.Controls.Add(details);

			var fp = new GroupBox { Text = "This computer", Left = 12, Top = 140, Width = 596, Height = 76 };
			f.Controls.Add(fp);
			fp.Controls.Add(new Label { Left = 12, Top = 22, Width = 90, Text = "Name:" });
			fp.Controls.Add(new Label { Left = 106, Top = 22, Width = 300, Text = Environment.MachineName });
			fp.Controls.Add(new Label { Left = 12, Top = 46, Width = 90, Text = "Fingerprint:" });
			fp.Controls.Add(new Label { Left = 106, Top = 44, Width = 220, Text = License.Fingerprint, Font = new Font("Consolas", 11f, FontStyle.Bold) });
			var copy = new LinkLabel { Left = 330, Top = 47, AutoSize = true, Text = "Copy" };
			fp.Controls.Add(copy);
			// Copies the machine name and the fingerprint, separated by two spaces. Clipboard
			// failures are ignored.
			copy.LinkClicked += (s, e) => { try { Clipboard.SetText(Environment.MachineName + "  " + License.Fingerprint); } catch { } };

			f.Controls.Add(new Label { Left = 12, Top = 232, Width = 100, Text = "License key:" });
			var key = new TextBox { Left = 112, Top = 229, Width = 330, Text = License.Key, Font = new Font("Consolas", 10f), CharacterCasing = CharacterCasing.Upper };
			f.Controls.Add(key);
			var btn = new Button { Text = "Check license", Left = 452, Top = 227, Width = 156, Height = 28 };
			f.Controls.Add(btn);
			var msg = new Label { Left = 112, Top = 262, Width = 496, Height = 52 };
			f.Controls.Add(msg);
			var trial = new Button { Text = "Start 30-day trial", Left = 112, Top = 318, Width = 160, Height = 28 };
			f.Controls.Add(trial);
			// The initial button and link states come from License.Paid. refresh then overwrites
			// them from the last license info.
			var buy = new Button { Text = License.Paid ? "Change plan..." : "Buy / Upgrade...", Left = 282, Top = 318, Width = 150, Height = 28, Font = new Font(Font, FontStyle.Bold) };
			f.Controls.Add(buy);
			var manage = new LinkLabel { Left = 442, Top = 324, AutoSize = true, Text = "Manage subscription...", Visible = License.ManageUrl.Length > 0 };
			f.Controls.Add(manage);
			Tips.SetToolTip(buy, License.Paid ? "Change the plan or the number of computers of your subscription: Show price shows exactly what you pay, the change applies at once - same key, same subscription." : "Opens the Quametix buy page with this computer's key: pay online and the license switches over by itself - same key, nothing to type.");
			manage.LinkClicked += (s, e) => { try { System.Diagnostics.Process.Start(License.ManageUrl); } catch { } };
			f.Controls.Add(new Label { Left = 12, Top = 358, Width = 596, Height = 32, ForeColor = Color.DimGray,
				Text = "One trial per computer and internet address. A license is for its computers (fingerprint). After paying, click Check license - or wait: Quametix checks by itself. Without a valid license, Quametix stops protecting: no automatic bans, no profile lock." });
			// refresh reads the license state again after Invalidate. i is null for an inactive
			// license, so paid and details only ever reflect an active one.
			Action refresh = () =>
			{
				License.Invalidate();
				var i = License.Active ? License.Last : null;
				bool paid = i != null && !i.Trial;
				// missing marks an active license that has no key, or a trial whose state text
				// contains "not reached".
				bool missing = License.Active && (License.Key.Length == 0 || (i != null && i.Trial && License.StateText.Contains("not reached")));
				// A pending notice replaces the state text once, in dark red. licenseNotice is
				// cleared a few lines below, so the next refresh shows the normal state.
				state.Text = licenseNotice ? NoticeText : License.StateText;
				// Otherwise the colour is green for paid, amber for missing, green for any other
				// active license, and red for an inactive one.
				state.ForeColor = licenseNotice ? Color.FromArgb(140, 0, 0) : (paid || licenseNotice) ? Color.FromArgb(0, 120, 50) : License.Active ? (missing ? Color.FromArgb(190, 110, 0) : Color.FromArgb(0, 120, 50)) : Color.FromArgb(200, 0, 0);
				// A paid license whose ValidUntil lies three days before today gets ", 3 days
				// overdue"; one valid today or later, or with no date, gets nothing. A non-paid,
				// non-missing license reads "Valid until" plus a yyyy-MM-dd date, or "Valid", then
				// "for" the customer or "this computer".
				details.Text = i == null ? ""
					: paid ? "Subscription to " + (i.Customer.Length > 0 ? i.Customer : "your Quametix account") + (!i.ValidUntil.HasValue || i.ValidUntil.Value >= DateTime.Today ? "" : ", " + (int)(DateTime.Today - i.ValidUntil.Value).TotalDays + " days overdue") + "\nNothing to type when you pay: Change plan automatically, or paste your new account key then."
					: missing ? "" : (i.ValidUntil.HasValue ? "Valid until " + i.ValidUntil.Value.ToString("yyyy-MM-dd") : "Valid") + " for " + (i.Customer.Length > 0 ? i.Customer : "this computer");
				licenseNotice = false;
				btn.Text = "Check license";
				trial.Visible = License.Key.Length == 0;   //one trial per computer and internet address - gone once it was claimed
				buy.Text = paid ? "Change plan..." : "Buy / Upgrade...";
				manage.Visible = paid && License.ManageUrl.Length > 0;
			};
			// Fills the texts once before the window is shown.
			refresh.Invoke();
			buy.Click += (s, e) =>
			{
				// a running plan is changed, never bought again
				bool isOpen = false;
				// _changePlan is read on the UI thread, through Invoke when this runs on another
				// thread.
				if (InvokeRequired) Invoke(new Action(() => isOpen = _changePlan != null && _changePlan.Visible));
				else isOpen = _changePlan != null && _changePlan.Visible;
				// A paid license with no change-plan window showing opens ChangePlanDialog, owned
				// by this dialog. Otherwise the buy page opens, after a warning about a second
				// subscription when the license is paid.
				if (License.Paid && !isOpen)
					ChangePlanDialog((string)null, f);
				else
				{
					// buying again changes NOTHING of the running subscription - stop such lost payments before Paddle
					if (License.Paid)
						MessageBox.Show(f, "The payment opens for a SECOND subscription alongside the one running now - almost never what you want.\n\nFor a higher or lower plan or the number of computers use\nHelp > License > Change plan... (the difference is settled directly).\nThis new subscription later: cancel it in Paddle (the Manage subscription link).",
							"Quametix", MessageBoxButtons.OK, MessageBoxIcon.Information);
					// With the relay configured, the buy link also carries computers set to
					// Environment.ProcessorCount and serverai=1. A failure to start the browser is
					// ignored.
					try { System.Diagnostics.Process.Start(AiRelayClient.Configured ? License.BuyUrl + "&computers=" + Environment.ProcessorCount + "&serverai=1" : License.BuyUrl); } catch { }
				}
			};
			// Buy when the whole chain runs via the shared key: only the Quametix server knows the price and which plans are sold - the page says what it is. Must NEVER break the dialog.
			Action<string, bool> show = (toShow, includeExtension) =>
			{
				// Nothing happens without a relay host.
				if (AiRelayClient.Host.Length == 0) return;
				// the normal Buy link when the server is out of reach / out of date
				Action normalBuy = () => { try { System.Diagnostics.Process.Start(License.BuyUrl + "&computers=" + Environment.ProcessorCount); } catch { } };
				// The continuations on the UI thread write these flags, and the wait loop below
				// reads them. done ends the loop, ok marks a started payment, offline and
				// disallowed record which fallback was taken.
				bool done = false, offline = false, disallowed = false, ok = false;
				((Action)(() =>
				{
					Dictionary<string, object> q = null; Exception err = null;
					bool cancelled;
					Cursor = Cursors.WaitCursor;
					// The quote request runs on a pool thread. ContinueWith posts the rest back to
					// the UI thread with BeginInvoke, where the message boxes can be shown.
					_ = System.Threading.Tasks.Task.Run(() => { try { q = AiRelayClient.Request("extension-quote"); } catch (Exception ex) { err = ex; } })
						.ContinueWith(t => BeginInvoke(new Action(() =>
						{
							Cursor = Cursors.Default;
							// When the first request threw, it is made once more through
							// WithServerTrust. The inner lambda catches its own exceptions, so the
							// result is q after the second try. A null there opens the plain buy
							// link unless cancelled is set.
							if (q == null && err != null && WithServerTrust(f, () => { try { q = AiRelayClient.Request("extension-quote"); } catch (Exception ex) { err = ex; } return q; }, out cancelled) == null)
							{ if (!cancelled) { normalBuy(); done = true; } return; }
							// No quote and no error also fall back to the plain buy link, marked
							// offline.
							if (q == null) { normalBuy(); done = true; offline = true; return; }
							// An "allowed" of 0 means the combined price does not apply, and the
							// normal buy page opens with the computer count.
							if (Convert.ToInt32(q["allowed"]) == 0)
							{
								MessageBox.Show(f, "Your installed security tool (e.g. " + q["product"] + ") is used for this computer, so the combined price with Quametix does not apply here - Quametix costs the normal buy price.", "Quametix", MessageBoxButtons.OK, MessageBoxIcon.Information);
								try { System.Diagnostics.Process.Start(License.BuyUrl + "&computers=" + Environment.ProcessorCount); } catch { }
								done = true; disallowed = true; return;
							}
							// A non-empty server message must be confirmed, and Cancel ends the
							// flow.
							if (q["message"] != null && q["message"].ToString().Length > 0)   //the warning about your tool, if any
							{
								if (MessageBox.Show(f, q["message"].ToString(), "Quametix", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
								{ done = true; return; }
							}
							var hst = (Dictionary<string, object>)null;   //no hosted account is kept on this computer
							// hw is only filled from a status answer further down, so it is null
							// at this point.
							var hw = hst != null && hst.Count > 0 ? (Dictionary<string, object>)hst["work"] : null;
							var extendingHosted = toShow == "wsecurity";   //the Quametix suite is hosted on the server: buy = payment link
							// For other offers, a status request checks whether a work security
							// account exists ("wsecurity" equals "1"). The user then picks Yes for
							// that subscription or No for this program only. Any exception leaves
							// hst null.
							if (!extendingHosted)
								try {
									var st2 = AiRelayClient.Request("status");
									if (st2["wsecurity"] != null && st2["wsecurity"].ToString() == "1")
									{
										hst = st2; hw = (Dictionary<string, object>)hst["work"];
										extendingHosted = MessageBox.Show(f, "A Work security account is already set up: you are its administrator. Apply the discount, pay the WORK SECURITY subscription (signed in as the account's owner), and Work Security follows in the same payment - the account's other computers keep working until the subscription ends.\n\nYes = pay Work Security subscription\nNo = buy Quametix only", "Quametix", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
									}
								} catch { }
							// The hosted path confirms, then requests extension-apply-suite on a
							// pool thread and handles the answer in its own continuation.
							if (extendingHosted)
							{
								var opt2 = (Dictionary<string, object>)((Dictionary<string, object>)q["discount_options"])["wsecurity"];
								// The item list joins the "text" of every entry in q["missing"]
								// with commas.
								if (MessageBox.Show(f, "The Quametix suite on work security: +" + opt2["work_text"] + "\n\nThis computer becomes MANAGED by your organization's Work Security - this computer only, your other computers stay connected and keep counting. Their alerts, self-defense list and filtered countries are used here. Its own Security tab stays usable. Switching back: Help > Unsubscribe, then un-assign here. Also one WhatsApp per blocked attacker once you add your number (Help > Messages to your WhatsApp).\n\nItems (+pay now): " + string.Join(", ", ((IEnumerable<object>)q["missing"]).Select(o2 => ((Dictionary<string, object>)o2)["text"]).ToArray()) + "\n\nContinue to the WORK SECURITY payment page (+" + (int)Math.Ceiling((double)opt2["work_amount"] / 100) + " / computer / month" + ((int)opt2["work_amount"] % 100 > 0 ? "." + ((int)opt2["work_amount"] % 100).ToString("00") : ".00") + ")?", "Quametix", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
								{ done = true; return; }
								Dictionary<string, object> wl = null; Exception werr = null;
								Cursor = Cursors.WaitCursor;
								_ = System.Threading.Tasks.Task.Run(() => { try { wl = AiRelayClient.Request("extension-apply-suite"); } catch (Exception ex) { werr = ex; } })
									.ContinueWith(_ => BeginInvoke(new Action(() =>
									{
										Cursor = Cursors.Default;
										// An answer with ok 1 makes the relay key the license key,
										// sets NoticeText and opens the payment URL. Failures of
										// SetKey or the notice are swallowed, but opening the URL
										// lies outside that try.
										if (wl != null && Convert.ToInt32(wl["ok"]) == 1)
										{ try { License.SetKey(AiRelayClient.Key); NoticeText = "Work security account set up.\nThis computer joins after the WORK SECURITY payment - Quametix keeps working until then, same protection, no trial in between. Every computer of the account needs the account's key and this email; the account email gets login codes and the payment notices.\nYour subscription covers it as soon as the payment is through; with a trial, this set-up is all - add the card once the trial runs out."; } catch { } System.Diagnostics.Process.Start((string)wl["payUrl"]); done = true; ok = true; return; }
										if (wl != null && wl.ContainsKey("error")) { MessageBox.Show(f, wl["error"].ToString(), "Suite extension", MessageBoxButtons.OK, MessageBoxIcon.Warning); done = true; return; }
										normalBuy(); done = true; offline = true;
									})));
								// done is set right after the request starts, so the wait loop
								// ends without waiting for the apply answer. That continuation
								// still runs when the answer arrives.
								done = true; return;
							}
							// opt is the discount option for the offer named by toShow.
							var opt = (Dictionary<string, object>)((Dictionary<string, object>)q["discount_options"])[toShow];
							// The surcharge text depends on the offer: workpartner gives +€100,
							// workteam +€60, and any other offer +€40.
							string isWork = toShow == "workpartner" ? "+€100" : toShow == "workteam" ? "+€60" : "+€40";
							// Without a work account, tool describes logins and ports. With one,
							// it shows the connected total and cases from hw, in generic wording
							// when hw is null or carries "error".
							var tool = hst == null ? "your Windows logins and ports 445 / 3389" : "Managed Threat Response on all " + (hw == null || hw.ContainsKey("error") ? "connected" : hw["total"] + " connected") + " computers\n(" + (hw == null ? "sign-ins, real-time banning, firewall queries - their agent keeps covering the other computers; this answers their alerts" : hw["cases"] + ", with sign-ins, real-time banning and firewall queries there") + ")";
							// The message has two variants. With a work account, a "missing" of ""
							// means nothing new to pay and the existing subscription is extended.
							// Without one, the items, the computer count and the work security
							// price are listed.
							if (MessageBox.Show(f,
								"Combined discount - Quametix together with " + tool + ".\n\n" + q["by"] + ".\n\n" +
								(hst != null
									? "Items (+pay now): " + (q["missing"].Equals("") ? "nothing - existing subscription extended" : string.Join(", ", ((IEnumerable<object>)q["missing"]).Select(o => ((Dictionary<string, object>)o)["text"]).ToArray())) +
									  "\n\n" + q["offer"] + ": " + opt["text"] + " (" + isWork + " per computer) + 100 GB backup storage per computer.\n"
									: "Items (+pay now): " + string.Join(", ", ((IEnumerable<object>)q["missing"]).Select(o => ((Dictionary<string, object>)o)["text"]).ToArray()) +
									  "\n\nQuametix (upgrade to Pro included, all " + Environment.ProcessorCount + " computers, + free workstation client): " + opt["text"] + ".\n" + isWork + " per computer - we read " + Environment.ProcessorCount + ", adjust in the Paddle dialog (the form price stays that of " + q["computers"] + " computers).\n" +
									  "Work security: " + opt["work_text"] + " (+" + (int)Math.Ceiling((double)opt["work_amount"] / 100) + " / computer / month" + ((int)opt["work_amount"] % 100 > 0 ? "." + ((int)opt["work_amount"] % 100).ToString("00") : ".00") + "), 100 GB backup storage per computer.\n") +
								"Continue to the payment page?",
								"Quametix", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
							{ done = true; return; }
							Dictionary<string, object> link = null; Exception lerr = null;
							Cursor = Cursors.WaitCursor;
							// Same pattern as the suite request. ok 1 stores the relay key, sets
							// the notice and opens the payment page; an "error" is shown; anything
							// else opens the plain buy link.
							_ = System.Threading.Tasks.Task.Run(() => { try { link = AiRelayClient.Request("extension-apply"); } catch (Exception ex) { lerr = ex; } })
								.ContinueWith(_ => BeginInvoke(new Action(() =>
								{
									Cursor = Cursors.Default;
									if (link != null && Convert.ToInt32(link["ok"]) == 1)
									{ try { License.SetKey(AiRelayClient.Key); NoticeText = "Suite extension.\nAfter the payment Quametix follows the global one by itself - no key to type. The key stays valid.\n" + (hst == null ? "With a trial running, this set-up is all - add the card in Paddle once the trial runs out."
									: "Active from now on - " + (hw == null ? "" : "in addition to " + hw["cases"] + ". " ) + "The full switch-over (all connected computers belong to this key) is free: Quametix server > your email > Login codes, or go online in Paddle > Account with that email and choose Quametix."); } catch { } System.Diagnostics.Process.Start((string)link["payUrl"]); done = true; ok = true; return; }
									if (link != null && link.ContainsKey("error")) { MessageBox.Show(f, link["error"].ToString(), "Suite extension", MessageBoxButtons.OK, MessageBoxIcon.Warning); done = true; return; }
									normalBuy(); done = true; offline = true;
								})));
						})));
					// Pumps window messages every 30 ms, so the continuations queued by
					// BeginInvoke on this same thread can run and set done. The dialog stays
					// responsive meanwhile.
					while (!done) { Application.DoEvents(); System.Threading.Thread.Sleep(30); }
					// only a subscription without a running checkout produces a NEW key: adopt it HERE, so the danger text below names the real key (never what typing the machine key at Paddle produced)
					if (ok && q["hosted"] != null)
						try { var st3 = AiRelayClient.Request("status"); if (st3["key"] != null) { License.SetKey(st3["key"].ToString()); License.Invalidate(); Inform("Your new Quametix subscription is activated on this computer - nothing to type. Work security: assign this computer to your organization (Help), or connect it from the Quametix server > Hosted security."); } } catch { }
				}))();
				done = true; return;
			};
			btn.Click += (s, e) =>
			{
				// a license question never defaults to yes: an accidental Enter must not replace the key
				if (MessageBox.Show(f, "Replace the Quametix license?\n\nOnly do this to enter ANOTHER Quametix account's key - this computer leaves the account you entered last (and its trial on the server is used up), wherever you got the key.\nTo pay for this computer, cancel and use Buy / Upgrade...", "Quametix", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) { key.Focus(); return; }
				// The key from the box is stored before the check, so License.Check works on it.
				// It stays stored even when the certificate is then declined.
				var oldKey = License.Key;            //to tell the server apart
				bool wasHosted = false;             //no hosted account is kept on this computer
				bool cancelled;
				string res = null;
				License.SetKey(key.Text);
				var checkedInfo = WithServerTrust(f, () => License.Check(out res), out cancelled);   //first contact with our own server: ask, trust, and check again with the key just entered
				if (cancelled) { msg.Text = "The Quametix server's certificate was not trusted - nothing was checked."; msg.ForeColor = Color.FromArgb(190, 110, 0); return; }
				// A valid result replaces the check's message with the state text. The label shows
				// res before refresh redraws the rest.
				if (checkedInfo != null && checkedInfo.Valid) res = License.StateText;
				msg.Text = res;
				refresh();
				// this correction happens WITHOUT a new install: the local registration says what is sold
				if ((res == "Not licensed" || res == "Invalid license key format") && res != null)
				{
					// hosted and online start false, and only the status answers below set them.
					bool hosted = false;
					bool online = false;
					// With a previous key, the typed key's status is asked from the relay host, or
					// from a fixed default host when none is configured. Any failure is ignored
					// and leaves both flags false.
					if (!hosted && oldKey.Length > 0)
						// the host's own server (Quametix server, URL on every installation) reports THIS key's state - on any error the key is simply wrong, as before
						try { var st3 = AiRelayClient.RequestAt(AiRelayClient.Host.Length > 0 ? AiRelayClient.Host : "quametix.io", "status", new Dictionary<string, string> { { "key", key.Text.Trim() } });
							// ok 1 with a "key" marks the key as known on the server. A plan value
							// starting with a digit is shown as the server answer and ends the
							// handler.
							if (Convert.ToInt32(st3["ok"]) == 1 && st3["key"] != null) { hosted = true; online = true; }
							else if (Convert.ToInt32(st3["ok"]) == 1 && st3["plan"] != null && st3["plan"].ToString()[0] >= '0' && st3["plan"].ToString()[0] <= '9')
							{ hosted = true; msg.Text = "\nServer answer: " + st3["plan"].ToString(); msg.ForeColor = Color.FromArgb(190, 110, 0); return; } }
						catch { }
					else if (oldKey.Length > 0)
						try
						{
							var st3 = AiRelayClient.Request("status", new Dictionary<string, string> { { "key", key.Text.Trim() } });
							if (Convert.ToInt32(st3["ok"]) == 1 && st3["key"] != null) { hosted = true; online = true; }
						}
						catch { }
					// l is the last license info, set by the check above.
					var l = License.Last;
					// When the server knew the key or license info exists, the trimmed key is
					// stored and the message explains the inactive state. WORK SECURITY in the
					// plan name changes the payment advice.
					if (hosted || l != null)
					{
						if (key.Text.Trim().Length > 0) License.SetKey(key.Text.Trim());   //the server accepted this key: store it, no reinstall needed
						bool isWork = l != null && l.Plan.Contains("WORK SECURITY");
						string pay = isWork ? "WORK SECURITY subscription (assigned to an organization: signed in as its owner)" : "Quametix subscription (normal buy or upgrade page)";
						string more = hosted
							? "\n\nIf the payment went through on the hosted Quametix account, switch once and no key is needed any more: Quametix server (quametix.io/account) > your email > Login codes (one-time codes by email - the video shows how)."
							: (wasHosted ? "\nThis computer was on the hosted Quametix account - use the codes from your email > Login codes again." : "");
						// Without a server message, the text falls back to "not active at the
						// moment".
						msg.Text = "The server accepted this key but says: " + (l != null && l.Message.Length > 0 ? l.Message : "not active at the moment") + "\n\nDoes this computer count as one computer of the plan you paid for, or do you want to pay now? " + pay + "." + more + "\nDownload the current Quametix.exe below if you want this Quametix to carry your plan (and switch to the hosted account) after the next check.";
						msg.ForeColor = Color.FromArgb(190, 110, 0);
					}
					// When neither flag was set, DangerText is called with the typed key.
					if (!online && !hosted) DangerText(key.Text);
				}
			};
			trial.Click += (s, e) =>
			{
				// The key box is cleared first.
				key.Text = "";
				// With any key stored, no trial starts. A notice is shown and the window
				// refreshed.
				if (License.Key.Length > 0) { NoticeText = "No trial was started because this Quametix already has a license. Enter the key in the License dialog, or buy."; Inform(NoticeText); refresh(); return; }
				bool cancelled;
				string res = null;
				// The trial request runs through WithServerTrust, so a first untrusted certificate
				// can be accepted.
				var started = WithServerTrust(f, () => License.StartTrial(out res), out cancelled);          //first contact with our own server: ask, trust, and try again
				if (cancelled) return;
				// A valid result sets res to "", which selects the green started text. "Not
				// licensed" shows ShortDanger, and any other text is shown as it stands.
				if (started != null && started.Valid) res = "";
				msg.Text = res == "" ? "Trial started. Using the software is the main way: test mode is enough to get to know it, banning works once a paid license is installed." : res == "Not licensed" ? ShortDanger : res;
				msg.ForeColor = res == "" ? Color.FromArgb(0, 120, 50) : License.Active ? Color.Black : Color.FromArgb(190, 110, 0);
				// AuditFingerprintChange runs on a pool thread, only after a started trial and
				// with telemetry enabled.
				if (res == "" && Telemetry.Enabled)
					try
					{
						System.Threading.Tasks.Task.Run(() => AuditFingerprintChange());
					}
					catch { }
				refresh();
				trial.Visible = License.Key.Length == 0;     //gone once claimed
			};
			var stats = new CheckBox { Left = 12, Top = 398, Width = 500, Text = "Share anonymous attack statistics (counts only - no addresses, names or log lines)",
				Checked = Telemetry.Enabled };
			Tips.SetToolTip(stats, "Once an hour: how many connections were blocked and how many attackers were banned, by type.\nAdded up over all Quametix installations for the public numbers on quametix.io.");
			// The telemetry choice takes effect as soon as the box is ticked or cleared.
			stats.CheckedChanged += (s, e) => Telemetry.Enabled = stats.Checked;
			f.Controls.Add(stats);
			var close = new Button { Text = "Close", Left = 523, Top = 394, Width = 85, Height = 28, DialogResult = DialogResult.OK };
			f.Controls.Add(close);
			// Enter triggers Check license, whose confirmation defaults to Cancel.
			f.AcceptButton = btn;
			f.ShowDialog(this);
		}
	}

	/// <summary>
	/// Modal settings for the relay and the privacy option. licensed needs an active license whose
	/// last info has Ai set.
	/// </summary>
	void ShowAiRelayDialog()
	{
		using (var f = new Form { Text = "AI relay service", ClientSize = new Size(600, 290), StartPosition = FormStartPosition.CenterParent,
			FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false })
		{
			f.Controls.Add(new Label { Left = 12, Top = 10, Width = 576, Height = 48, Text =
				"Ask AI works without an AI installed on this computer: it asks the Quametix AI relay service (" + AiRelayClient.Host + ", encrypted, outbound only). It comes with your Quametix license." });
			var info = License.Last;
			bool licensed = License.Active && info != null && info.Ai;
			f.Controls.Add(new Label { Left = 12, Top = 64, Width = 576, Height = 36,
				ForeColor = licensed ? Color.FromArgb(0, 120, 50) : Color.FromArgb(200, 0, 0),
				Text = licensed ? "✔ Your license includes the AI relay service." : (!License.Active ? "✖ No valid license - " + License.StateText : "✖ Your license does not include the AI relay service.") });
			var use = new CheckBox { Left = 12, Top = 104, Width = 560, Text = "Use the AI relay service for Ask AI", Enabled = licensed,
				Checked = licensed && EngineSettings.Int("AiRelayOff", 0) == 0 };
			f.Controls.Add(use);
			use.CheckedChanged += (s, e) =>
			{
				// The setting is written only when licensed. Telemetry.Purge runs on every change.
				if (licensed) EngineSettings.Set("AiRelayOff", use.Checked ? 0 : 1);
				Telemetry.Purge();
			};
			var buyService = new LinkLabel { Left = 12, Top = 134, AutoSize = true, Text = "License..." };
			f.Controls.Add(buyService);
			// Opens the license dialog on top, owned by the main window.
			buyService.LinkClicked += (s, e) => ShowLicenseDialog();
			f.Controls.Add(new Label { Left = 12, Top = 160, Width = 576, Height = 34, ForeColor = Color.DimGray,
				Text = "Questions and the context Quametix adds are sent to the relay service and its AI. The AI can only READ - it never changes anything on this computer." });
			var hide = new CheckBox { Left = 12, Top = 200, Width = 576,
				Text = "Hide user names, e-mail addresses and people's names from the AI (recommended)",
				Checked = Privacy.Enabled };
			f.Controls.Add(hide);
			f.Controls.Add(new Label { Left = 30, Top = 222, Width = 558, Height = 30, ForeColor = Color.DimGray,
				Text = "They are replaced by USER-1, USER-2 ... before sending; the answer shows the real names on this computer only. IP addresses stay visible." });
			// Switching hiding on also calls LearnNames.
			hide.CheckedChanged += (s, e) => { Privacy.Enabled = hide.Checked; if (hide.Checked) LearnNames(); };
			var close = new Button { Text = "Close", Left = 503, Top = 254, Width = 85, Height = 28, DialogResult = DialogResult.OK };
			f.Controls.Add(close);
			f.AcceptButton = close;
			f.ShowDialog(this);
		}
	}
}
}
