/*
 * Builds the plain-text answers the MCP/AI side receives: failed logins over a window, connected
 * VPN users and the AD accounts allowed to dial in, everything known about one address, and the
 * rules and traffic for one inbound port. Each builder copies the matching entries from the shared
 * _loginsSeen or _logHistory lists while holding a lock on that list, then formats the copy
 * outside the lock. Public addresses get a Whois owner and country added. The rest feeds known
 * account names to Privacy.Learn, gives the MCP URL, and runs the newsletter and plan-change
 * dialogs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace WinFwView {
    public partial class MainForm : Form {
        /// <summary>
        /// Keeps failures newer than DateTime.Now minus hours, so hours=24 drops anything older
        /// than a day. With none left, it returns one line stating the ban rule from
        /// EngineSettings, with "(auto-ban OFF)" appended when LoginBan is false.
        /// </summary>
        string McpFailedLogins(int hours)
        {
            List<LoginFailure> rows;
            // Snapshot under the lock so that the grouping and Whois look-ups below do not hold
            // it.
            lock (_loginsSeen)
                rows = _loginsSeen.Where(x => x.Time >= DateTime.Now.AddHours(-hours)).ToList();
            if (rows.Count == 0)
                return "No failed logins in the last " + hours + " h (Quametix watches RDP/Windows/OWA, VPN, SQL Server, MySQL, PostgreSQL, SSH, VNC, Exchange SMTP, hMailServer, FTP). Rule: ban after " + EngineSettings.LoginFailures + " failures in " + EngineSettings.LoginWindowHours + " h" + (EngineSettings.LoginBan ? "" : " (auto-ban OFF)") + ".";
            var sb = new System.Text.StringBuilder();
            // Header counts distinct addresses and entries flagged Banned, and restates the ban
            // rule.
            sb.AppendLine(rows.Count + " failed logins in the last " + hours + " h from " + rows.Select(x => x.Ip).Distinct().Count() + " addresses; " + rows.Count(x => x.Banned) + " bans. Rule: ban after " + EngineSettings.LoginFailures + " failures in " + EngineSettings.LoginWindowHours + " h; LAN addresses are shown, never banned.");
            sb.AppendLine("By service: " + string.Join(", ", rows.GroupBy(x => x.Service).OrderByDescending(g => g.Count()).Select(g => g.Key + " " + g.Count()).ToArray()));
            // Entries with no Ip are grouped by workstation under a key starting with "(". Only
            // the 25 largest groups are listed.
            foreach (var group in rows.GroupBy(x => string.IsNullOrEmpty(x.Ip) ? "(computer " + x.Workstation + ", no address recorded)" : x.Ip).OrderByDescending(g => g.Count()).Take(25)) {
                var last = group.OrderBy(x => x.Time).Last();
                // The "(" prefix separates workstation keys from real addresses, so Whois is only
                // asked about addresses.
                bool isIp = !group.Key.StartsWith("(");
                string owner = isIp ? Whois.Owner(group.Key) : "", country = isIp ? Whois.Country(group.Key) : "";
                // Lists at most 5 distinct user names per group. The time and action come from the
                // group's newest entry.
                sb.AppendLine("  " + group.Key + (owner.Length > 0 ? " " + owner : "") + (country.Length > 0 ? ", " + country : "") + (!(isIp && !NetProfile.IsPrivate(group.Key)) ? " [LAN]" : "") + ": " + group.Count() + "x " + string.Join("/", group.Select(x => x.Service).Distinct().ToArray()) + (group.Any(x => x.User.Length > 0) ? ", users " + string.Join(", ", group.Where(x => x.User.Length > 0).Select(x => x.User).Distinct().Take(5).ToArray()) : "") + ", last " + last.Time.ToString("MM-dd HH:mm") + (last.Action.Length > 0 ? " -> " + last.Action : ""));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only answers when _isVpnServer is set. A null list from FetchVpn means the sessions
        /// could not be read, and why holds the reason.
        /// </summary>
        string McpVpn()
        {
            if (!_isVpnServer)
                return "This machine is not a Windows VPN server (Routing and Remote Access is not running).";
            string why; bool accounting;
            List<VpnSession> s = FetchVpn(out why, out accounting);
            if (s == null)
                return "VPN users not readable: " + why;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Connected now: " + s.Count);
            // Longest sessions first. Sessions over 3*24*3600 = 259200 seconds are flagged. The
            // accounting flag picks the wording when no public address is known.
            foreach (var x in s.OrderByDescending(x => x.Seconds))
                sb.AppendLine("  " + x.User + " - from " + (string.IsNullOrEmpty(x.PublicIp) ? (accounting ? "unknown yet" : "unknown (RRAS accounting is off)") : x.PublicIp + " " + Whois.Owner(x.PublicIp) + ", " + Whois.Country(x.PublicIp)) + ", VPN address " + (x.VpnIp ?? "-") + ", device " + (string.IsNullOrEmpty(x.Device) ? "(not sent)" : x.Device) + ", " + ShortAuth(x.Auth) + ", connected " + x.Duration + (x.Seconds > 3 * 24 * 3600L ? " (more than 3 days!)" : ""));
            if (IsDomainJoined()) {
                string why2;
                // Uses the cached _vpnAllowed when present, otherwise queries AD. A null result
                // leaves this section out.
                var allowed = _vpnAllowed ?? VpnAllowedAd.Query(out why2);
                if (allowed != null) {
                    // The account names are taught to Privacy before they appear in the text
                    // below.
                    Privacy.Learn(allowed.SelectMany(x => new[] { x.User, x.Name, x.Upn }));
                    // Stale means enabled and either never logged on or last logged on more than
                    // 90 days ago. Disabled accounts are counted separately, never as stale.
                    var stale = allowed.Where(x => !x.Disabled && (!x.LastLogon.HasValue || (DateTime.Now - x.LastLogon.Value).TotalDays > 90)).ToList();
                    sb.AppendLine("Allowed to connect (AD Dial-in = Allow access): " + allowed.Count + " accounts, " + allowed.Count(x => x.Disabled) + " disabled, " + stale.Count + " unused for 90+ days" + (stale.Count > 0 ? ": " + string.Join(", ", stale.Select(x => x.User + " (last logon " + (x.LastLogon.HasValue ? x.LastLogon.Value.ToString("yyyy-MM-dd") : "never") + ")").ToArray()) : "") + ". Accounts controlled by an NPS network policy are not listed.");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Describes one address. An empty value or "-" gives an empty string.
        /// </summary>
        string IpContext(string ip)
        {
            if (string.IsNullOrEmpty(ip) || ip == "-")
                return "";
            var sb = new System.Text.StringBuilder();
            string owner = Whois.Owner(ip, true);
            // For a public address whose owner is not known yet, polls Whois.Owner every 200 ms
            // for up to 5 s on the calling thread. The finally block restores the cursor.
            if (owner.Length == 0 && !NetProfile.IsPrivate(ip)) {
                // give the look-up a moment to answer, so whoever acts here sees the owner, not "unknown"
                var cur = Cursor; Cursor = Cursors.WaitCursor;
                try {
                    DateTime waitTill = DateTime.UtcNow.AddSeconds(5);
                    while (owner.Length == 0 && DateTime.UtcNow < waitTill) {
                        System.Threading.Thread.Sleep(200);
                        owner = Whois.Owner(ip, true);
                    }
                } finally { Cursor = cur; }
            }
            string country = Whois.Country(ip);
            // An owner of "?" is reported the same as no answer.
            sb.AppendLine("Address " + ip + ": " + (owner.Length > 0 && owner != "?" ? "owner " + owner + ", country " + (country.Length > 0 ? country : "unknown") : "owner and country not known yet (the look-up did not answer in time)") + (NetProfile.IsPrivate(ip) ? " (private / LAN address)" : ""));
            sb.AppendLine("Banned now: " + (_bans.IsBanned(ip) ? "yes" : "no") + (ScanExceptions.Contains(ip) ? "; on the whitelist" : ""));
            List<LoginFailure> lf;
            lock (_loginsSeen)
                lf = _loginsSeen.Where(x => x.Ip == ip).ToList();
            if (lf.Count > 0)
                sb.AppendLine("Failed logins from it: " + lf.Count + " (" + string.Join(", ", lf.Select(x => x.Service + (x.User.Length > 0 ? " user " + x.User : "")).Distinct().Take(5).ToArray()) + ")");
            List<FwEvent> hist;
            lock (_logHistory)
                hist = _logHistory.Where(new IpMatch { ip = ip }.MatchesEvent).ToList();
            if (hist.Count > 0) {
                // Shows only the newest WaveLogins events. If WaveLogins were 10 and hist held 25,
                // it skips 15 and prints "last 10 ... (of 25".
                sb.AppendLine("Its last " + Math.Min(WaveLogins, hist.Count) + " log lines (of " + hist.Count + " this session):");
                foreach (var x in hist.Skip(Math.Max(0, hist.Count - WaveLogins)))
                    sb.AppendLine("  " + x.Time.ToString("HH:mm:ss") + "  " + LogLine(x));
            }
            return sb.ToString();
        }

        // "which rule allows this port" plus what Quametix has seen arrive at it this session
        string PortContext(int port, string proto)
        {
            if (port <= 0)
                return "";
            var sb = new System.Text.StringBuilder();
            // A rule matches when it is inbound and enabled, and either its protocol is proto or
            // Any with a LocalPort list that matches the port, or both its protocol and LocalPort
            // are Any. A null _allRules counts as no rules. At most 15 rules are listed.
            var rules = (_allRules ?? new List<FwRule>()).Where(x => x.Dir == "In" && x.Enabled == "Yes" && ((x.Protocol == proto || x.Protocol == "Any") && PortListMatches(x.LocalPort, port) || x.Protocol == "Any" && x.LocalPort == "Any")).Take(15).ToList();
            sb.AppendLine("Enabled inbound rules matching " + proto + " " + port + ": " + (rules.Count == 0 ? "none (blocked by the default unless the program has its own rule)" : ""));
            foreach (var x in rules)
                sb.AppendLine("  " + x.Action + "  " + x.Name + "  (profiles " + x.Profiles + ", remote " + x.RemoteIp + (string.IsNullOrEmpty(x.Program) || x.Program == "Any" ? "" : ", program " + x.Program) + ")");
            List<FwEvent> hist;
            lock (_logHistory)
                hist = _logHistory.Where(x => x.DstPort == port && (string.IsNullOrEmpty(x.Direction) || x.Direction == "RECEIVE" || x.Direction == "Inbound")).ToList();
            if (hist.Count > 0)
                sb.AppendLine("Inbound attempts on this port this session: " + hist.Count + " (" + hist.Count(x => x.Action == "Allowed") + " allowed, from " + hist.Select(x => x.SrcIp).Distinct().Count() + " addresses)");
            return sb.ToString();
        }

        // one row of a list view as text: its sub-item texts joined
        static string RowText(ListView lv, ListViewItem it)
        {
            // Columns beyond the item's sub-items become empty strings, so every column keeps its
            // place in the joined text.
            return string.Join("; ", lv.Columns.Cast<ColumnHeader>().Select((c, k) => it.SubItems.Count > k ? it.SubItems[k].Text : ""));
        }

        // the MCP URL for this host
        string McpUrlFor(bool remote)
        {
            // For remote use, creates the MCP server if there is none yet and returns the marker
            // "tunnel" instead of a URL.
            if (remote) {
                if (_mcp == null)
                    SetupMcp();
                return "tunnel";
            }
            // Local use needs a running server; otherwise the caller gets null.
            if (_mcp == null || !_mcp.Running)
                return null;
            string host = _mcp.BindHost;
            if (remote && (host == "127.0.0.1" || host == "::1"))
                return null;
            // The McpToken registry value becomes the path segment after the port.
            return "http://" + host + ":" + _mcp.Port + "/" + RegStr("McpToken", "") + "/";
        }

        // the account names already known (allowed VPN users, failed-login user names)
        void LearnNames()
        {
            // Collects allowed VPN user, display and UPN names plus every failed-login user name.
            // Any exception is swallowed, so the caller never sees a failure.
            try {
                var users = new List<string>();
                var allowed = _vpnAllowed;
                if (allowed != null) {
                    foreach (VpnAllowed x in allowed) {
                        users.Add(x.User);
                        users.Add(x.Name);
                        users.Add(x.Upn);
                    }
                }
                lock (_loginsSeen)
                    users.AddRange(_loginsSeen.Select(x => x.User));
                Privacy.Learn(users);
            } catch {
            }
        }

        void ShowNewsletter()
        {
            // Modal dialog built in code; the finally block disposes it however ShowDialog ends.
            Form f = new Form { Text = "Quametix newsletter", ClientSize = new Size(480, 250), StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, Font = Font };
            try {
            f.Controls.Add(new Label { Left = 14, Top = 12, Width = 452, Height = 50, Text = "About once a month: what attackers are doing right now, new Quametix features and one practical security tip. No advertising from others, unsubscribe with one click." });
            f.Controls.Add(new Label { Left = 14, Top = 72, Width = 90, Text = "E-mail:" });
            var mail = new TextBox { Left = 104, Top = 68, Width = 360 };
            f.Controls.Add(mail);
            var ok = new CheckBox { Left = 14, Top = 100, Width = 452, Height = 36, Text = "Yes, send me the Quametix newsletter. I can unsubscribe at any time (privacy policy at quametix.example/privacy.html)." };
            f.Controls.Add(ok);
            var msg = new Label { Left = 14, Top = 146, Width = 452, Height = 48, UseMnemonic = false };
            f.Controls.Add(msg);
            var go = new Button { Text = "Subscribe", Left = 270, Top = 210, Width = 100, Height = 28, Font = new Font(Font, FontStyle.Bold) };
            f.Controls.Add(go);
            var cancel = new Button { Text = "Close", Left = 378, Top = 210, Width = 88, Height = 28, DialogResult = DialogResult.Cancel };
            f.Controls.Add(cancel);
            f.CancelButton = cancel;
            f.AcceptButton = go;
            var signup = new NewsletterSignup { holder = new NewsletterFormHolder { f = f }, mail = mail, ok = ok, msg = msg, go = go };
            // Checks the consent box, then Privacy.EmailAllowed, before passing to
            // signup.OnSendClick. Each failed check shows its message and returns, so the dialog
            // stays open.
            go.Click += (s, e) => {
                msg.ForeColor = Color.Firebrick; msg.Text = "";
                if (!ok.Checked) { msg.Text = "Tick the box if you want to receive the newsletter."; return; }
                if (!Privacy.EmailAllowed(mail.Text)) {
                    msg.ForeColor = Color.Firebrick; msg.Text = "Please give a reachable work or personal e-mail address.";
                    return;
                }
                signup.OnSendClick(s, e);
            };
            f.ShowDialog(this);
            } finally {
                if (f != null)
                    f.Dispose();
            }
        }

        void OpenUpgrade(string plan, IWin32Window owner)
        {
            // Unpaid: opens the buy URL, appending "&plan=" only when plan is non-null, and
            // ignores any error from Process.Start. Paid but not elevated: only shows a notice.
            // Otherwise it opens ChangePlanDialog.
            if (!License.Paid) {
                try { Process.Start(License.BuyUrl + (plan != null ? "&plan=" + plan : "")); } catch {}
            } else if (!_elevated) {
                MessageBox.Show(owner, "Changing the plan needs Quametix running as administrator.", "Change plan", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } else ChangePlanDialog(plan, owner);
        }
    }
}
