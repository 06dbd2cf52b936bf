/*
 * Builds the plain-text answers that the MCP tool methods hand back, and hosts the About and
 * quick-reference dialogs. Each Mcp method reads either the form's shared state (engine settings,
 * bans, outbound guard entries, the recent log and scan lists, loaded rules) or the live system
 * (processes, adapters, the connection table) and never changes it. McpRecentLog and McpScans read
 * the recent lists under _recentLock, which other writers also take. McpCheckProgram reuses
 * McpListRules for its rule section. OpenHelp prefers a help file on disk and falls back to
 * ShowHelp, which the About dialog's Help button also reaches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace WinFwView
{
    public partial class MainForm
    {
        // ------------------------------------------------------------- MCP

        /// <summary>What actually stops attacks: the protection settings in force.</summary>
        private string McpProtection()
        {
            // Each AppendLine below is one labelled section, and every value is read when the
            // method runs, so the report always matches the settings in force at that moment.
            var sb = new StringBuilder();
            // The module list depends on License.Has("server") and License.Has("ai"); without the
            // server module the excluded features are named instead of the included ones.
            sb.AppendLine("LICENSE: " + License.StateText + ". Plan modules: core (firewall, log, " +
                "outbound control, port scans, RDP / Windows failed logins)" +
                (License.Has("server") ? " + server (failed logins of VPN / SQL / mail / SSH / VNC, " +
                    "web server + flood protection, VPN users, alerts, AI access)"
                 : " - NOT included: server services, web, flood, VPN users, alerts " +
                   "(part of the Quametix Pro plan - Help > License)") +
                (License.Has("ai") ? " + AI" : "") + ". Without a valid license Quametix stops banning " +
                "automatically (existing bans and rules stay).");
            // With ScanPorts 10 and ScanGapSec 5, for example, this reads "a scan = one address
            // probing 10+ different ports (gap at most 5 s)".
            sb.AppendLine("PORT-SCAN DETECTION: " + (EngineSettings.AutoBanScans ? "auto-ban ON" : "auto-ban OFF") +
                " - a scan = one address probing " + EngineSettings.ScanPorts + "+ different ports (gap at most " +
                EngineSettings.ScanGapSec + " s).");
            sb.AppendLine("TRAP PORTS: " + (EngineSettings.TrapBan
                ? "ON - an internet address touching " + EngineSettings.TrapPorts + " is banned at once" : "off"));
            // The IPsec suffix sits outside the LoginBan conditional, so it is appended whenever
            // LoginIpsec is set, even when auto-ban is off.
            sb.AppendLine("FAILED LOGINS: " + (!EngineSettings.LoginBan ? "auto-ban OFF"
                : "ban after " + EngineSettings.LoginFailures + " failures in " + EngineSettings.LoginWindowHours + " h") +
                (EngineSettings.LoginIpsec ? "; failed VPN (IPsec) negotiations count too" : ""));
            // The signature suffix is only reachable when WebBan is on; the flood part is decided
            // separately by RateBan and shares the same line.
            sb.AppendLine("WEB: " + (!EngineSettings.WebBan ? "off"
                : "ban after " + EngineSettings.WebFailures + " errors in " + EngineSettings.WebWindowMin + " min" +
                  (EngineSettings.WebSignatures ? " + attack patterns at once" : "")) + "; FLOOD: " +
                (EngineSettings.RateBan ? "ban above " + EngineSettings.RateLimit + " connections/min" : "off"));
            // FtpServers.Detect is called once for the count and again for the titles.
            sb.AppendLine("FTP: " + (FtpServers.Detect().Count == 0
                ? "no FTP server found"
                : string.Join(", ", FtpServers.Detect().Select(f => f.Title).ToArray()) +
                  " - failed FTP logins count like other failed logins (see ftp_server)"));
            // The stricter limits (3 ports, 5 web errors, one-month bans) and the automatic-start
            // triggers are literal text here, not read from settings, so they must be kept in step
            // with the code that enforces them. Why is shown only when it is non-empty.
            sb.AppendLine("UNDER ATTACK MODE: " + (UnderAttack.Active
                ? "ON " + UnderAttack.UntilText + " since " + UnderAttack.Since.ToString("yyyy-MM-dd HH:mm") +
                  (UnderAttack.Why.Length > 0 ? " (" + UnderAttack.Why + ")" : "") + " - admin ports " +
                  UnderAttack.Ports + " closed to the internet, ban at the first failed login, port scan at 3 ports, " +
                  "5 web errors, bans >= 1 month" + (UnderAttack.BlockTools ? ", PowerShell / download tools blocked to the internet" : "") +
                  ". The limits above are the NORMAL ones; these stricter ones apply now"
                : "off") + "; automatic start (Pro): " +
                (UnderAttack.AutoOn ? "on (20+ addresses failing logins in 10 min, or one user from 10+ addresses, or the firewall switched off)" : "off"));
            // AutoRestore is mentioned only when TamperGuard is on.
            sb.AppendLine("FIREWALL CHANGE WATCH: " + (TamperGuard.On ? "ON - changes made outside Quametix are reported (see firewall_changes)" : "off") +
                (TamperGuard.On && TamperGuard.AutoRestore ? "; the firewall is switched back on / inbound blocked again automatically" : ""));
            // An entry counts as a temporary allow when its second field contains " - until ";
            // entries without that marker are not counted.
            int tempAllows = _guard.Entries.Count(e => e[1].Contains(" - until "));
            sb.AppendLine("OUTBOUND: temporary allows (end by themselves, then Quametix asks again): " + tempAllows + " - see outbound_decisions");
            sb.AppendLine("BAN LENGTH: " + EngineSettings.BanLengthText(EngineSettings.AutoBanHours) + " (automatic bans). Bans block the address in both directions.");
            // The whitelist is printed up to 50 entries with " ..." after them, while the count in
            // brackets is always the full total.
            var scanEx = ScanExceptions.Entries;
            sb.AppendLine("NEVER BANNED: LAN / private addresses and the whitelist; for web and flood protection also Cloudflare's addresses " +
                "(the real visitor is behind them). Whitelist (" + scanEx.Count + "): " +
                (scanEx.Count == 0 ? "(empty)" : string.Join(", ", scanEx.Take(50).ToArray()) + (scanEx.Count > 50 ? " ..." : "")));
            return sb.ToString();
        }

        /// <summary>Describes a program: its file, signature, outbound decision and the firewall rules naming it.</summary>
        private string McpCheckProgram(string program)
        {
            // Null becomes empty; surrounding whitespace and then double quotes are stripped, so a
            // quoted path copied from a command line is accepted.
            program = (program ?? "").Trim().Trim('"');
            if (program.Length == 0) return "Give the program: a full path, or the exe name of a running program.";

            var paths = new List<string>();
            // A rooted path is used as given even if the file does not exist (that is reported
            // below); a bare name is resolved through running processes and stored decisions.
            if (Path.IsPathRooted(program)) paths.Add(program); else
            {
                string name = Path.GetFileNameWithoutExtension(program);
                // GetProcessesByName needs the name without extension, hence
                // GetFileNameWithoutExtension. Each Process is disposed, and reading MainModule
                // can throw (for example access denied), in which case that process is skipped.
                foreach (var proc in Process.GetProcessesByName(name))
                    using (proc) {
                        try {
                            string p = proc.MainModule.FileName;
                            // Paths are de-duplicated case-insensitively, since Windows paths are.
                            if (!paths.Contains(p, StringComparer.OrdinalIgnoreCase)) paths.Add(p);
                        } catch { }
                    }
                // and the decisions Quametix already made for it
                foreach (var p in _guard.Decisions.Select(d => d.Key))
                    if (string.Equals(Path.GetFileName(p), program, StringComparison.OrdinalIgnoreCase) && !paths.Contains(p, StringComparer.OrdinalIgnoreCase)) paths.Add(p);
                // Returning here guarantees paths is non-empty, which paths[0] further down relies
                // on.
                if (paths.Count == 0) return program + " is not running and Quametix has no decision for it - give its full path.";
            }

            var sb = new StringBuilder();
            // At most five paths are described; the firewall rule section afterwards uses only the
            // first path's file name.
            foreach (var path in paths.Take(5))
            {
                sb.AppendLine(path);
                // A missing file skips the signature, version and decision details for that path.
                if (!File.Exists(path)) { sb.AppendLine("  file not found"); continue; }
                string signer;
                // signer is only printed when the status is Valid; Invalid and any other status
                // ignore it.
                var sig = Signature.Check(path, out signer);
                string desc = FileDescLine(path); if (!string.IsNullOrEmpty(desc)) sb.AppendLine("  file: " + desc);
                // Version reading is optional: a failure or empty FileVersion simply omits the
                // line.
                try { var fv = FileVersionInfo.GetVersionInfo(path); if (!string.IsNullOrEmpty(fv.FileVersion)) sb.AppendLine("  version: " + fv.FileVersion); } catch { }
                sb.AppendLine("  signature: " + (sig == Signature.Status.Valid ? "VALID - signed by " + signer :
                    sig == Signature.Status.Invalid ? "SIGNED BUT NOT TRUSTED (expired, untrusted or tampered)" : "UNSIGNED"));
                try { var fi = new FileInfo(path); sb.AppendLine("  size " + fi.Length.ToString("N0") + " bytes, modified " + fi.LastWriteTime.ToString("yyyy-MM-dd")); } catch { }
                // Guard entries are string arrays whose first field is the program path and second
                // the decision text; they are matched on the exact path, ignoring case.
                var decs = _guard.Entries.Where(d => string.Equals(d[0], path, StringComparison.OrdinalIgnoreCase)).ToList();
                // Trusted names are compared by file name only, so any file carrying that name is
                // covered whatever its folder or version.
                sb.AppendLine("  outbound decision: " + (decs.Count > 0 ? string.Join("; ", decs.Select(d => d[0] + " - " + d[1]).ToArray()) : "none") +
                    (_guard.TrustedNames.Any(n => string.Equals(n, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)) ? "; its NAME is trusted in all versions" : ""));
            }
            sb.AppendLine("Firewall rules naming it:");
            // McpListRules matches the file name as a substring of the whole rule line, so it can
            // hit the rule name as well as the program field; output is capped at 20 rules.
            sb.Append(McpListRules(Path.GetFileName(paths[0]), 20));
            return sb.ToString();
        }

        /// <summary>
        /// Lists every adapter that is up and not loopback, with its firewall profile, addresses,
        /// gateways, DNS servers and DNS suffix.
        /// </summary>
        private static string McpAdapters()
        {
            var sb = new StringBuilder();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    // ProfileOf returning an empty string is shown as "profile unknown".
                    string prof = NetProfile.ProfileOf(ni.Name);
                    sb.AppendLine(ni.Name + "  (" + ni.NetworkInterfaceType + ", " +
                        (prof.Length > 0 ? prof + " profile" : "profile unknown") + ")");
                    // This inner try makes an adapter whose IP properties fail keep just its
                    // header line while the loop continues with the rest.
                    try
                    {
                        IPInterfaceProperties p = ni.GetIPProperties();
                        foreach (UnicastIPAddressInformation a in p.UnicastAddresses)
                        {
                            string ip = a.Address.ToString();
                            // For example "fe80::1%12" becomes "fe80::1"; addresses without a zone
                            // id pass through unchanged.
                            int pct = ip.IndexOf('%'); // IPv6 zone id
                            sb.AppendLine("  address  " + (pct >= 0 ? ip.Substring(0, pct) : ip));
                        }
                        foreach (GatewayIPAddressInformation g in p.GatewayAddresses)
                            sb.AppendLine("  gateway  " + g.Address);
                        foreach (System.Net.IPAddress d in p.DnsAddresses)
                        {
                            string ip = d.ToString();
                            int pct = ip.IndexOf('%');
                            sb.AppendLine("  dns      " + (pct >= 0 ? ip.Substring(0, pct) : ip));
                        }
                        if (!string.IsNullOrEmpty(p.DnsSuffix)) sb.AppendLine("  domain   " + p.DnsSuffix);
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Only a failure enumerating the adapters themselves ends here, discarding any
                // partial output.
                return "error: " + ex.Message;
            }
            // An empty builder means every adapter was down or loopback.
            return sb.Length > 0 ? sb.ToString() : "(no active adapters)";
        }

        private string McpStatus()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Machine: " + Environment.MachineName);
            sb.AppendLine("Active profile: " + CurrentProfile());
            // Reports each of the three profiles' outbound default, independently of which profile
            // is active.
            foreach (string p in new[] { "domain", "private", "public" })
                sb.AppendLine("  " + p + ": " + (OutboundGuard.IsProfileBlockingOutbound(p) ? "BlockOutbound" : "AllowOutbound"));
            sb.AppendLine("Outbound guard: " + (_guardOn ? "ON (ask/deny per program)" : "off"));
            sb.AppendLine("Events seen: " + _count + "   Bans: " + _bans.Active.Count);
            // Seconds since the log feed's last event; under 2 s shows "just now", otherwise the
            // value is truncated, so 75.9 s reads "75s ago".
            double idle = (DateTime.UtcNow - _log.LastEventUtc).TotalSeconds;
            sb.AppendLine("Log feed: last event " + (idle < 2 ? "just now" : (int)idle + "s ago"));
            // If the connection table cannot be read, only the port-count line is left out.
            try
            {
                var conns = Connections.List();
                int listen = 0, est = 0;
                // Only LISTEN and ESTABLISHED are counted; other states are in neither total.
                foreach (Conn c in conns) { if (c.State == "LISTEN") listen++; else if (c.State == "ESTABLISHED") est++; }
                sb.AppendLine("Listening ports: " + listen + "   Established: " + est);
            }
            catch { }
            return sb.ToString();
        }

        private string McpRecentLog(int count, string contains, string action)
        {
            List<string> all;
            // The list is copied under the lock so the filtering below runs without holding it.
            lock (_recentLock) all = new List<string>(_recentLog);
            var result = new List<string>();
            // Walks from newest to oldest until enough matches are found; the limit is clamped to
            // 1..1000, so a count of 0 yields one line and 5000 yields 1000.
            for (int i = all.Count - 1; i >= 0 && result.Count < System.Math.Max(1, System.Math.Min(count, 1000)); i--)
            {
                string line = all[i];
                // contains and action must be non-null, since .Length is read; an empty string
                // disables that filter.
                if (contains.Length > 0 && line.IndexOf(contains, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // The action matches anywhere in the line, ignoring case.
                if (action.Length > 0 && line.IndexOf(" " + action, StringComparison.OrdinalIgnoreCase) < 0
                    && line.IndexOf(action, StringComparison.OrdinalIgnoreCase) < 0) continue;
                result.Add(line);
            }
            // Reversing restores oldest-first order among the newest matching lines.
            result.Reverse();
            return result.Count == 0 ? "(no matching log lines)" : string.Join("\n", result.ToArray());
        }

        private string McpListRules(string match, int max)
        {
            // _allRules is copied to a local once; it is null or empty until the rules have been
            // loaded.
            var rules = _allRules;
            if (rules == null || rules.Count == 0) return "(rules not loaded yet - open the Rules view once)";
            var sb = new StringBuilder();
            int shown = 0;
            foreach (FwRule r in rules)
            {
                // The full line is built first so that match can hit any field, including the
                // "#number" prefix, program path or profiles.
                string line = "#" + r.Num + " " + r.Action + " " + r.Dir + " \"" + r.Name + "\" " + (r.Protocol ?? "")
                    + " L:" + (r.LocalPort ?? "") + " R:" + (r.RemotePort ?? "") + " remoteip=" + (r.RemoteIp ?? "Any")
                    + " prog=" + (string.IsNullOrEmpty(r.Program) ? "-" : r.Program)
                    + " [" + r.Profiles + "] en=" + r.Enabled;
                if (match.Length > 0 && line.IndexOf(match, StringComparison.OrdinalIgnoreCase) < 0) continue;
                sb.AppendLine(line);
                // max is clamped to at least 1; the "more" note is written as soon as the limit is
                // reached and the loop stops.
                if (++shown >= System.Math.Max(1, max)) { sb.AppendLine("... (more; refine 'match')"); break; }
            }
            // Checking shown rather than the builder keeps the "no matching rules" text for a
            // filter that hits nothing.
            return shown == 0 ? "(no matching rules)" : sb.ToString();
        }

        private string McpListBans()
        {
            // Bans without an expiry time are shown as "never".
            var bans = _bans.Active;
            if (bans.Count == 0) return "(no bans)";
            var sb = new StringBuilder();
            foreach (Ban b in bans)
                sb.AppendLine(b.Ip + "  banned " + b.Banned.ToString("yyyy-MM-dd HH:mm") + "  expires " +
                    (b.Expires.HasValue ? b.Expires.Value.ToString("yyyy-MM-dd HH:mm") : "never") + "  (" + b.Reason + ")");
            return sb.ToString();
        }

        /// <summary>
        /// listening true lists only LISTEN sockets; false lists every other state, not just
        /// established ones. Output stops after 400 lines with "...".
        /// </summary>
        private string McpConnections(bool listening)
        {
            List<Conn> conns;
            // Unlike McpStatus, a read failure here is returned to the caller with the exception
            // type and message.
            try { conns = Connections.List(); } catch (Exception ex) { return "error: the connection table cannot be read (" + ex.GetType().Name + ": " + ex.Message + ")"; }
            var sb = new StringBuilder();
            int n = 0;
            foreach (Conn c in conns)
            {
                bool l = c.State == "LISTEN";
                if (listening != l) continue;
                if (listening) sb.AppendLine(c.Proto + " " + c.LocalPort + "  " + c.Process + "  " + c.Path);
                else sb.AppendLine(c.Proto + " " + c.State + "  " + c.Remote + "  host=" + DnsCache.Host(IpOnly(c.Remote)) + "  " + c.Process);
                if (++n >= 400) { sb.AppendLine("..."); break; }
            }
            return n == 0 ? "(none)" : sb.ToString();
        }

        private string McpScans()
        {
            // The copy and reversal happen under the lock, giving newest-first order.
            lock (_recentLock)
            {
                if (_recentScans.Count == 0) return "(no port scans detected)";
                var all = new List<string>(_recentScans); all.Reverse();
                return string.Join("\n", all.ToArray());
            }
        }

        private string McpOutbound()
        {
            var sb = new StringBuilder();
            // Each entry prints its path, decision and third field, in the guard's own order.
            foreach (var e in _guard.Entries) sb.AppendLine(e[0] + " - " + e[1] + ":  " + e[2]);
            return sb.Length == 0 ? "(no outbound decisions)" : sb.ToString();
        }

        /// <summary>
        /// Opens help.html from the program folder through the shell; a missing file or any failure
        /// starting it falls back to the built-in quick reference.
        /// </summary>
        private void OpenHelp()
        {
            try
            {
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "help.html");
                if (File.Exists(file)) { Process.Start(new ProcessStartInfo(file) { UseShellExecute = true }); return; }
            }
            catch { }
            ShowHelp();
        }

        /// <summary>The version shown to the user: major.minor.</summary>
        public static string AppVersion
        {
            get
            {
                var v = typeof(MainForm).Assembly.GetName().Version;
                // Only major and minor are shown, so 3.4.x.y reads "3.4".
                return v.Major + "." + v.Minor;
            }
        }

        /// <summary>Build number and revision, with the build day derived from the build number.</summary>
        private static string BuildLabel()
        {
            var v = typeof(MainForm).Assembly.GetName().Version;
            // The build number counts days from the fixed base day in the code, so build 100 shows
            // the day 100 days after it.
            var day = new DateTime(2000, 1, 1).AddDays(v.Build);
            return "build " + v.Build + "." + v.Revision + " (" + day.ToString("yyyy-MM-dd") + ")";
        }

        private static string Copyright()
        {
            var attrs = (AssemblyCopyrightAttribute[])typeof(MainForm).Assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            return attrs.Length > 0 ? attrs[0].Copyright : "";
        }

        private void ShowAbout()
        {
            // The dialog is created outside the try so the finally can always dispose it after
            // ShowDialog returns or a control fails to build.
            var dlg = new Form { Text = "About Quametix", ClientSize = new Size(500, 370), StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, BackColor = Color.White };
            try
            {
                var header = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Color.FromArgb(21, 71, 140) };
                var icon = new PictureBox { Left = 20, Top = 14, Width = 64, Height = 64, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
                icon.Image = Brand.Logo(64);
                // When Brand.Logo returns null the form's own icon is scaled to 64 pixels; if that
                // throws too, the box stays empty.
                if (icon.Image == null) { try { using (var ic = new Icon(Icon, new Size(64, 64))) icon.Image = ic.ToBitmap(); } catch { } }
                header.Controls.Add(icon);
                header.Controls.Add(new Label { Left = 98, Top = 16, AutoSize = true, Text = "Quametix", ForeColor = Color.White, BackColor = Color.Transparent, Font = new Font("Segoe UI Semibold", 20f) });
                header.Controls.Add(new Label { Left = 101, Top = 56, AutoSize = true, Text = "Windows AI Security Manager", ForeColor = Color.FromArgb(200, 222, 255), BackColor = Color.Transparent, Font = new Font("Segoe UI", 11f) });
                dlg.Controls.Add(header);

                string plan = License.Active ? License.PlanName : "";
                string ver = "Version " + AppVersion + (plan.Length > 0 ? "   ·   " + plan : "");
                string build = BuildLabel();
                dlg.Controls.Add(new Label { Left = 24, Top = 108, AutoSize = true, Text = ver, Font = new Font("Segoe UI Semibold", 11f) });
                dlg.Controls.Add(new Label { Left = 24, Top = 132, AutoSize = true, Text = build + "   ·   " + (_elevated ? "Administrator" : "Viewer (read-only)"), ForeColor = Color.DimGray, Font = new Font("Segoe UI", 9f) });
                dlg.Controls.Add(new Label { Left = 24, Top = 160, Width = 452, Height = 58, Font = new Font("Segoe UI", 9.5f),
                    Text = "Protects Windows servers and PCs: live firewall view, automatic bans of port scanners, password and web attacks, outbound control, a one-click security check - and an AI security analyst that explains it all." });

                // license panel
                License.Invalidate();
                bool licensed = License.Active; License.Info info = License.Last;
                // The days left are truncated, and the date part runs only when ValidUntil has a
                // value; when not licensed or the info is missing or invalid, StateText is shown
                // instead.
                string l1 = licensed && info != null && info.Valid
                    ? ((info.Trial ? "Trial" : "Licensed" + (info.Customer.Length > 0 ? " to " + info.Customer : "")) +
                       (info.ValidUntil.HasValue ? "  -  valid until " + info.ValidUntil.Value.ToString("yyyy-MM-dd") + " (" + (int)(info.ValidUntil.Value - DateTime.Today).TotalDays + " days left)" : "  -  no end date"))
                    : License.StateText;
                // Colour rule: red when not licensed, amber when licensed but the info is missing,
                // a trial, or valid for 30 days or fewer, green otherwise.
                bool lic_warn = licensed && (info == null || info.Trial || (info.ValidUntil.HasValue && (info.ValidUntil.Value - DateTime.Today).TotalDays <= 30));
                // Only the last five characters of the key are shown, and only for keys longer
                // than ten characters.
                string keyTail = License.Key; string l2 = "This computer: " + Environment.MachineName + "   ·   fingerprint " + License.Fingerprint +
                    (keyTail.Length > 10 ? "   ·   key ..." + keyTail.Substring(keyTail.Length - 5) : "");
                var lic = new Panel { Left = 24, Top = 222, Width = 452, Height = 44, BackColor = !licensed ? Color.FromArgb(255, 241, 240) : lic_warn ? Color.FromArgb(255, 248, 230) : Color.FromArgb(237, 247, 240) };
                lic.Controls.Add(new Label { Left = 10, Top = 5, Width = 334, Height = 34, Font = new Font("Segoe UI Semibold", 9.5f),
                    Text = l1, TextAlign = ContentAlignment.MiddleLeft, ForeColor = !licensed ? Color.FromArgb(200, 0, 0) : lic_warn ? Color.FromArgb(160, 90, 0) : Color.FromArgb(0, 110, 50), BackColor = Color.Transparent });
                var lbtn = new Button { Text = "License...", Left = 352, Top = 8, Width = 90, Height = 28, BackColor = SystemColors.Control, UseVisualStyleBackColor = true };
                // The About dialog closes before the license dialog opens.
                lbtn.Click += (s, e) => { dlg.Close(); ShowLicenseDialog(); };
                lic.Controls.Add(lbtn);
                dlg.Controls.Add(lic);
                dlg.Controls.Add(new Label { Left = 24, Top = 278, AutoSize = true, Text = Copyright(), ForeColor = Color.DimGray, Font = new Font("Segoe UI", 9f) });
                var link = new LinkLabel { Left = 24, Top = 297, AutoSize = true, Text = "quametix.example", Font = new Font("Segoe UI", 9f) };
                // A failure to start the browser is ignored.
                link.LinkClicked += (s, e) => { try { Process.Start("https://quametix.example"); } catch { } };
                dlg.Controls.Add(link);

                var ok = new Button { Text = "OK", Left = 396, Top = 328, Width = 84, Height = 28, DialogResult = DialogResult.OK };
                var copy = new Button { Text = "Copy version info", Left = 24, Top = 328, Width = 130, Height = 28 };
                copy.Click += (s, e) =>
                {
                    // A clipboard failure is swallowed, so the button then does nothing visible.
                    try { Clipboard.SetText("Quametix " + AppVersion + "  " + build + "  |  .NET Framework " + Environment.Version + "  |  " + Environment.OSVersion.VersionString + "  |  " + (_elevated ? "Administrator" : "Viewer (read-only)")); } catch { }
                };
                var helpBtn = new Button { Text = "Help", Left = 162, Top = 328, Width = 84, Height = 28 };
                helpBtn.Click += (s, e) => OpenHelp();
                dlg.Controls.AddRange(new Control[] { ok, copy, helpBtn });
                // OK is both accept and cancel button, so Enter and Esc both close the dialog.
                dlg.AcceptButton = ok; dlg.CancelButton = ok; dlg.ShowDialog(this);
            }
            finally { dlg.Dispose(); }
        }

        private void ShowHelp()
        {
            // The quick reference is shown modally and disposed in the finally once it closes.
            var dlg = new Form { Text = "Quametix - Quick reference", Width = 720, Height = 640, StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.Sizable, MinimizeBox = false, BackColor = Color.White };
            try
            {
                var box = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White,
                    Font = new Font("Segoe UI", 9.75f) };
                dlg.Controls.Add(box);
                var footer = new Panel { Dock = DockStyle.Bottom, Height = 40, BackColor = Color.White };
                var open = new Button { Text = "Open full help (browser)", Left = 10, Top = 6, Width = 180, Height = 28 };
                open.Click += (s, e) => OpenHelp();
                footer.Controls.Add(open);
                dlg.Controls.Add(footer);
                // RenderMarkdown fills the box from QuickRefMd after the box is in the dialog.
                RenderMarkdown(box, QuickRefMd);
                dlg.ShowDialog(this);
            }
            finally { dlg.Dispose(); }
        }
    }
}
