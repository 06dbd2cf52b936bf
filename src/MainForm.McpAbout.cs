/*
 * Builds the plain-text answers that the main form gives to an MCP assistant. McpAbout puts
 * together a fixed reference text: a product, version and machine header, the MCP instructions,
 * the system profile, a map from questions to tools, where things live in the interface,
 * ready-made workflows and style rules. McpWeb and McpFtp read the form's own web and login rows,
 * where each row's Tag holds a DateTime and its columns are read by fixed SubItems index. A caller
 * on another thread can pass such a snapshot to OnUi so that it runs on the UI thread.
 * McpFirewallChanges reads the change list from the in-process engine, or asks the service over
 * IPC, and falls back to the form's own list when the service does not answer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WinFwView
{
    public partial class MainForm
    {
        // --------------------------------------------------------- MCP (Claude)

        /// <summary>Everything the engine can do — the assistant's reference for what the user can do.</summary>
        private string McpAbout()
        {
            // Each AppendLine ends its text with Environment.NewLine, so every section below
            // becomes its own line or group of lines in the returned string.
            var sb = new StringBuilder();
            // The header carries AppVersion and Environment.MachineName, so the assistant can tell
            // which installation and which computer the rest of the text describes.
            sb.AppendLine("QUAMETIX - WINDOWS AI SECURITY MANAGER  (version " + AppVersion + ", machine " + Environment.MachineName + ")");
            sb.AppendLine();
            // _mcp.Instructions goes in word for word between two blank lines, ahead of the
            // machine-specific profile.
            sb.AppendLine(_mcp.Instructions);
            sb.AppendLine();
            sb.AppendLine("THIS COMPUTER (every command you suggest must work here: this PowerShell version, these modules and tools; output may be in another language)");
            // SystemProfile.Text is split on '\n' alone, and TrimEnd then removes the '\r' that a
            // CRLF line would keep, along with any trailing spaces. Each line is indented two
            // spaces. An empty Text still gives one line that holds only the indent.
            foreach (var l in SystemProfile.Text.Split('\n'))
                sb.AppendLine("  " + l.TrimEnd());
            sb.AppendLine();
            // Each row pairs a question the user might ask with the tool names and argument=value
            // hints the assistant should use. The column alignment comes only from spaces inside
            // the literals.
            sb.AppendLine("WHICH TOOL FOR WHICH QUESTION");
            sb.AppendLine("  'Is my PC secure? / what should I fix?'      -> security_scan (+ firewall_status)");
            sb.AppendLine("  'Why is X blocked? / why doesn't X work?'    -> recent_log contains=X action=blocked, then list_rules match=X");
            sb.AppendLine("  'What is X connecting to?'                   -> recent_log contains=X, list_connections");
            sb.AppendLine("  'Who is my PC talking to? anything odd?'     -> list_connections, recent_log action=allowed");
            // The continuation line that follows is indented to line up under the arrow, so the
            // note reads as part of the same row.
            sb.AppendLine("  'What is open / reachable from outside?'     -> security_scan (the only check of sockets AGAINST the rules);");
            sb.AppendLine("                                                  list_listening_ports alone only shows what waits for connections");
            sb.AppendLine("  'Am I being attacked / scanned?'             -> recent_port_scans, recent_failed_logins, list_bans, recent_log action=blocked");
            sb.AppendLine("  'Is someone guessing passwords?'             -> recent_failed_logins");
            sb.AppendLine("  'Who is on the VPN? who MAY connect?'        -> vpn_users");
            sb.AppendLine("  'Is my VPN working / secure?'                -> recent_log contains=IPsec, network_adapters");
            sb.AppendLine("  'Which programs did I allow out?'            -> outbound_decisions");
            sb.AppendLine("  'Which network am I on?'                     -> network_adapters, firewall_status");
            sb.AppendLine("  'Is my website attacked? web protection ok?' -> web_server (servers, logs read, attackers, bans)");
            sb.AppendLine("  'Why was X (not) banned? how strict is it?'  -> protection_settings (rules, whitelist, license modules)");
            sb.AppendLine("  'Is this program legitimate / signed?'       -> check_program program=<path or exe name>");
            sb.AppendLine("  'Did something change my firewall? who?'     -> firewall_changes (changes made outside Quametix, with the program)");
            sb.AppendLine("  'Am I under attack? is Under Attack mode on?' -> protection_settings (UNDER ATTACK MODE), recent_failed_logins, list_bans");
            sb.AppendLine("  'Which incidents (DORA)? anything overdue?'  -> incidents (register, classification, deadlines, timeline)");
            sb.AppendLine("  'How many attacks last month? trend?'        -> security_report days=30 (history: bans, logins, scans, countries)");
            sb.AppendLine("  'Is someone guessing FTP passwords?'         -> ftp_server (servers, logs read, failed FTP logins)");
            sb.AppendLine("  'Which programs are allowed only for a while?'-> outbound_decisions (temporary: '- until 14:30' / '- until restart')");
            sb.AppendLine();
            // From here the text names menus, pages and context-menu entries, because the
            // assistant can only point the user to them and cannot act itself. Entries that run
            // past one line continue with a five-space indent.
            sb.AppendLine("WHERE THE USER FIXES THINGS IN QUAMETIX (you cannot change anything yourself)");
            sb.AppendLine("  Security problems: Security > Run security scan -> tick the findings -> Fix selected (one click, reversible).");
            sb.AppendLine("  A log line: right-click it -> Make a rule matching this packet / Edit the matching rule / Ban this IP /");
            sb.AppendLine("     Block this program / Who is / Process info / Filter log to this program.");
            sb.AppendLine("  Rules: Rules view (tabs ALL/ANY/TCP/UDP/ICMP/OTHER...), double-click to edit; Rules > New rule;");
            sb.AppendLine("     Rules > IP address groups (e.g. domain controllers); Rules > Refresh (F5).");
            sb.AppendLine("  Outbound control: Outbound menu (block outbound per profile, Allowed programs); new programs ask once.");
            sb.AppendLine("  Bans: Ban List (right-click to unban); Ban List > Auto-ban port scans.");
            sb.AppendLine("  Log filters: right-click Log in the tree (profile / adapter / LAN-Internet); toolbar Show Allowed/Blocked/Dropped.");
            sb.AppendLine("  Adapters: right-click an adapter (addresses, show/hide its traffic); its Configuration page shows its profile.");
            sb.AppendLine("  Web server: Web Server page (one sub-page per server found); right-click an address -> Ban / Whitelist / Ask AI;");
            sb.AppendLine("     settings: Security > Web & flood protection (errors per minutes, attack patterns, flood limit, more log files).");
            sb.AppendLine("  Never-ban list: right-click an address > Whitelist (own offices, partners, monitoring, reverse proxy / CDN).");
            sb.AppendLine("  Protection settings: Security > Port-scan detection / Failed-login protection / Web & flood protection.");
            sb.AppendLine("  Open Ports page: what listens on this machine (IPv6 shown as [addr]:port; a dual-stack port appears twice).");
            sb.AppendLine("  Two views: Simple view (navigation Overview / Attacks & bans / Logins / Programs / Security check / Log / Incidents / Reports,");
            sb.AppendLine("     the Overview = status banner + cards, each card opens its page) and Full view (the Controls tree). Switch with the");
            sb.AppendLine("     toolbar button Simple view / Full view or View menu; View > Start in fixes the start view. Page names in Full view");
            sb.AppendLine("     (Ban List, Failed Logins, Port Scans ...) are reached in Simple view via the navigation or the View menu.");
            sb.AppendLine("  Firewall changes page (Firewall card > Review, or Security > Firewall changes...): who changed which rule (Today / 7 / 30 days);");
            sb.AppendLine("     'Trust this program's changes' = its rule changes stay recorded but raise no alert / incident (e.g. IPBan updating its rule).");
            sb.AppendLine("  Under Attack banner (Simple view): what is closed / still open; 'What was blocked?' lists blocked attempts on the closed ports.");
            sb.AppendLine("  Programs page (Simple view): the outbound decisions with filter, Allow everywhere / LAN only / Block / Remove (ask again) /");
            sb.AppendLine("     Ask AI, Advanced... = Outbound > Allowed programs. Security check page (Simple view, also 'Check now'): findings with");
            sb.AppendLine("     details and fix, Check now / Fix selected / Ignore selected / Show ignored / Copy report / Ask AI (Full view: the scan window).");
            sb.AppendLine("  Notifications (bottom right / tray balloon, click opens the page): Security > Notifications... (or 'Notification settings' under the");
            sb.AppendLine("     Overview cards), per Windows user - kinds (Under Attack + stopped service always shown; single bans and the daily summary off by");
            sb.AppendLine("     default), daily summary time, quiet hours, Send a test notification. Max one per kind per 10 min, repeats bundled. Nothing");
            sb.AppendLine("     appears: Windows Settings > System > Notifications must allow Quametix; Focus assist holds them back.");
            sb.AppendLine("  License: Help > License - plan and validity; Buy / Upgrade... (trial or no subscription). With a paid (Paddle) subscription");
            sb.AppendLine("     the button is Change plan...: plan + number of computers (billing period stays), Show price = Paddle's exact pro-rata");
            sb.AppendLine("     amount, upgrades charged now to the card on file, downgrades credited on the next invoice - the same subscription,");
            sb.AppendLine("     never a second one. Manage subscription... = the customer's Paddle page (card, invoices, cancel). Help > About shows the plan.");
            sb.AppendLine("  Plans: Essentials / Pro / Pro + AI. Ask AI (the built-in analyst, by any route incl. a local AI tool) is ONLY in Pro + AI and");
            sb.AppendLine("     the trial - in Essentials / Pro its buttons offer the upgrade. Pro includes AI access (MCP) for the customer's own AI tools.");
            sb.AppendLine("  Failed Logins page: the Action column states the result ('counted 1 of 5 in 24 h - not banned yet', 'auto-banned (1 week)',");
            sb.AppendLine("     'already banned', 'LAN address - not banned', 'whitelisted - not banned'); banned rows are bold red.");
            sb.AppendLine("  Copy address: right-click in Log, Connections, Port Scans, Failed Logins, Ban List, Web Server, VPN Users (several rows = one per line).");
            // The /64 grouping applies only to automatic bans. A manual ban stays on the exact
            // address, and unbanning one address also lifts its automatic /64 ban.
            sb.AppendLine("  IPv6: failed logins, scans and web attacks count per /64; an AUTOMATIC ban blocks the whole /64 (never one containing a");
            sb.AppendLine("     whitelisted address or this computer's own network). A manual ban blocks the exact address; unbanning one address");
            sb.AppendLine("     lifts its automatic /64 ban.");
            sb.AppendLine("  Audit policy switched off: the alert says WHO (Group Policy / an account / unknown); Quametix switches it back on. A Group");
            sb.AppendLine("     Policy doing it repeatedly -> ONE mail with how to fix the GPO, then no mail for 7 days for the same categories; an");
            sb.AppendLine("     account doing it always mails.");
            sb.AppendLine("  Newsletter: Help > Subscribe to the newsletter... (double opt-in).");
            sb.AppendLine("  Problem reports: when something goes wrong (an error, a fix Windows refuses, a crash of the protection service) Quametix");
            sb.AppendLine("     asks whether to send a bug report (Help > Problem reports: Ask / Send automatically / Never; same problem once a week).");
            sb.AppendLine("     Bug reports include diagnostics (Windows, firewall state, crash log, event-log errors, settings without secrets).");
            sb.AppendLine("  FTP: FTP Server page (one sub-page per server) = Failed Logins filtered to FTP, with which logs are read.");
            sb.AppendLine("  Firewall changes made outside Quametix: shown in the Log and as a tray message; switches in Security >");
            sb.AppendLine("     Watch for firewall changes / Switch the firewall back on automatically.");
            sb.AppendLine("  Outbound: Outbound > Allowed programs > Change... (anywhere / LAN only / certificate checks / addresses / block, and");
            sb.AppendLine("     'for 1 hour / 8 hours / until restart'); the outbound prompt has the same 'Allow:' choice.");
            sb.AppendLine("  Certificate checks: Windows checks whether a website's certificate was revoked (CRL / OCSP over port 80 to the");
            sb.AppendLine("     certificate authority: *.pki.goog, *.digicert.com, *.lencr.org, ocsp./crl. hosts ...). For such a connection the outbound");
            sb.AppendLine("     prompt offers 'Allow certificate checks' = one rule for that program, TCP remote port 80 only (443 only if that was");
            sb.AppendLine("     asked), any address - everything else stays blocked. Decision shown as 'Certificate checks' / 'LAN + certificate");
            sb.AppendLine("     checks'. The security scan does not count a port-80-only rule as 'allowed to any address'.");
            // Hard limits like this one and the lsass rule below are stated as instructions, so
            // the assistant does not propose rules the product refuses to create.
            sb.AppendLine("  Firewall rules can NOT be scoped to host names - only programs, addresses, ports, protocols. Never suggest it.");
            sb.AppendLine("  lsass.exe must never get internet access (not even certificate checks); recommend LAN only / domain controllers only.");
            sb.AppendLine("     Quametix refuses anything wider for lsass (prompt, Change..., rule editor, Programs page) and the security scan");
            sb.AppendLine("     reports any rule that lets lsass reach the internet as HIGH with a one-click fix to LAN only.");
            sb.AppendLine("  Every list page has a Filter box (Port Scans, Ban List, Failed Logins, Allowed programs).");
            sb.AppendLine("  Under Attack mode (botnet / password spraying): red 'Under Attack' button in the toolbar, tray or Security menu -");
            sb.AppendLine("     closes admin ports to the internet, bans at the first failure, for 1 / 4 / 24 h; automatic start in Security (Pro).");
            sb.AppendLine("     Stays allowed: LAN, VPN, whitelist and kept addresses, IPv6 LAN prefixes of Domain / Private networks, and the admin's");
            sb.AppendLine("     Remote Desktop client address (IPv6: its /64).");
            sb.AppendLine("  Incidents (DORA): the Incidents page / Security > Incident log. Toolbar: New incident..., Open..., Report (DORA)... (the");
            sb.AppendLine("     notification to the authority for ONE incident), Ask AI..., More > Incident register (CSV)... / Forwarding (REST API,");
            sb.AppendLine("     database, e-mail)... - the e-mail sends the incident in short with its HTML report attached, via the alert mail server");
            sb.AppendLine("     (Send a test). Quametix opens incidents for attacks, firewall tampering and stopped protection / logging itself.");
            sb.AppendLine("     Repeats within 24 h go into the same open incident. More > 'Close Quametix's own incidents automatically' (on by");
            sb.AppendLine("     default): a stopped-service / logging / Under Attack incident is closed once resolved and quiet for 24 h (status");
            sb.AppendLine("     'closed (auto)', reason in the timeline, Open > Reopen). Never: major, touched by a person, tampering ('needs review').");
            sb.AppendLine("  Reports: the Reports page / Security > Reports - Create security report for a PERIOD opens it at once (no Save dialog) and");
            // The backslashes are doubled only for the C# literal, so the text shows the folder as
            // C:\ProgramData\Quametix\Reports.
            sb.AppendLine("     keeps it in the reports folder (default C:\\ProgramData\\Quametix\\Reports, Change... for another); the monthly report");
            sb.AppendLine("     is saved there on the 1st (on by default), e-mail optional; events as CSV. A report lists the period's incidents =");
            sb.AppendLine("     evidence for DORA's regular ICT review; Incidents (DORA) = one incident and its notification.");
            sb.AppendLine();
            // These commands are given as literal text for the user to type; nothing here runs
            // them.
            sb.AppendLine("READY-MADE WORKFLOWS (the user can type these in Claude Code)");
            sb.AppendLine("  /mcp__quametix__security_review   /mcp__quametix__why_blocked <program|IP|port>   /mcp__quametix__who_is_talking");
            sb.AppendLine();
            // The closing style rules tell the assistant to use only tool output and to recommend
            // the narrowest option when advising to allow something.
            sb.AppendLine("STYLE: explain for a non-technical user first, then the technical detail; never invent data - only use what the tools return;");
            sb.AppendLine("when advising to allow something, recommend the narrowest option (one program, one address, LAN only, certificate checks);");
            sb.AppendLine("do not suggest PowerShell lookups for what Quametix already shows (signature, connections, Who is).");
            // The whole reference is built fresh on every call, so it always shows the current
            // version, instructions and system profile.
            return sb.ToString();
        }

        /// <summary>Run a snapshot on the UI thread when called from another thread.</summary>
        private string OnUi(Func<string> f)
        {
            // InvokeRequired is false when the current thread owns the form's handle, so f runs
            // directly and any exception it throws reaches the caller unchanged.
            if (!InvokeRequired) return f();   // already on the UI thread
            // Invoke blocks until f has run on the UI thread and returns object, hence the cast.
            // An exception raised during the call comes back here and is turned into an "error:
            // ..." string instead of being thrown.
            try { return (string)Invoke(f); }
            catch (Exception e) { return "error: " + e.Message; }
        }

        /// <summary>Web-server attackers, the sites they hit and whether they are banned: the state of all trackers at a glance.</summary>
        private string McpWeb(string server, int max)
        {
            // The StringBuilder collects server lines, protection settings and attacker rows in
            // that order.
            var sb = new StringBuilder();
            // An empty server argument keeps every detected server. Otherwise the argument must
            // appear anywhere in Title, ignoring case; for example, "nginx" matches any title that
            // contains "NGINX".
            var servers = WebServers.Detect().Where(s => server.Length == 0 || s.Title.IndexOf(server, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // The not-found message names the filter when one was given, and otherwise lists the
            // server kinds that are looked for.
            if (servers.Count == 0) sb.AppendLine(server.Length > 0 ? "No " + server + " web server found on this computer." : "No web server found on this computer (Quametix looks for IIS, Caddy, nginx, Apache).");
            foreach (var ws in servers)
            {
                // Gives "Title (service X, running)" when the server has a service name, or "Title
                // (running)" / "Title (NOT running)" when it has none.
                sb.AppendLine(ws.Title + (ws.Service.Length > 0 ? " (service " + ws.Service + ", " : " (") + (ws.Running ? "running" : "NOT running") + ")");
                // A server with no access logs gets a warning that includes its Hint text, because
                // there are no logs to read for it.
                if (ws.Logs.Count == 0) sb.AppendLine("  NO ACCESS LOG - Quametix cannot protect it: " + ws.Hint);
                // At most 10 log paths are shown per server, each described by LogState.
                foreach (string p in ws.Logs.Take(10)) sb.AppendLine("  log: " + LogState(p));
            }
            // LoginGuard.WebLogList turns EngineSettings.WebLogs into key/value pairs. Only pairs
            // whose value is exactly "web" are kept, and each Key is passed to LogState as the log
            // path.
            var extra = LoginGuard.WebLogList(EngineSettings.WebLogs).Where(p => p.Value == "web").ToList();
            // Logs the user added are capped at 10, as are each server's logs.
            foreach (var lg in extra.Take(10)) sb.AppendLine("  extra log (added by the user): " + LogState(lg.Key));
            sb.AppendLine();
            // Without the "server" license feature, a single sentence says nothing is banned from
            // web logs. With it, the sentence is built from the settings; for example, WebFailures
            // 5 and WebWindowMin 10 give "ON - ban an internet address after 5 errors
            // (400/401/403/404) within 10 min", followed by the flood limit and the never-banned
            // list.
            if (!License.Has("server")) sb.AppendLine("PROTECTION: web server and connection-flood protection are part of the Quametix Pro plan - Help > License - this license does not include them, so nothing is banned from web logs.");
            else sb.AppendLine("PROTECTION: " + (EngineSettings.WebBan ? "ON - ban an internet address after " + EngineSettings.WebFailures
                + " errors (400/401/403/404) within " + EngineSettings.WebWindowMin + " min"
                + (EngineSettings.WebSignatures ? ", and at once for attack patterns (/.env, /.git, ../, ${jndi:, /etc/passwd ...)" : "")
                : "OFF (Security > Web & flood protection)")
                + ". Connection flood: " + (EngineSettings.RateBan ? "ban above " + EngineSettings.RateLimit + " TCP connections/min" : "off")
                + ". Never banned: LAN, whitelisted addresses and Cloudflare (the real visitor is behind it - Cloudflare's own addresses are never banned).");
            // Only rows with a non-null Tag count as attackers, and that Tag must hold a DateTime
            // for the cast used in sorting. The rows are ordered newest first.
            var attackers = (from x in _webRows.Values where x.Tag != null select x).OrderByDescending(x => (DateTime)x.Tag).ToList();
            // With no such rows, the text ends here without the summary line.
            if (attackers.Count == 0) { sb.AppendLine("No web errors from any address since Quametix started."); return sb.ToString(); }
            // Column 5 holds the error count as text. TryParse leaves 0 for text that does not
            // parse, so such a row adds nothing; for example, "3", "x" and "12" give 15.
            int hits = attackers.Sum(x => { int n; int.TryParse(x.SubItems[5].Text, out n); return n; });
            // Both the total and the auto-banned count (column 7 starting with "auto-banned")
            // cover every attacker row, not only the rows listed below.
            sb.AppendLine("ADDRESSES WITH WEB ERRORS since Quametix started: " + attackers.Count + " (" + hits + " errors), auto-banned: " + attackers.Count(x => x.SubItems[7].Text.StartsWith("auto-banned")) + ". Newest first:");
            // Take(max) limits the listing to the newest max rows, and a max of zero or less lists
            // none. Column 1 is tested with NetProfile.IsPrivate to add " [LAN]"; columns 2, 3 and
            // 7 appear only when they are non-empty.
            foreach (var a in attackers.Take(max))
                sb.AppendLine("  " + a.SubItems[0].Text + "  " + a.SubItems[1].Text + (a.SubItems[2].Text.Length > 0 ? " " + a.SubItems[2].Text : "") + (a.SubItems[3].Text.Length > 0 ? ", " + a.SubItems[3].Text : "") + (NetProfile.IsPrivate(a.SubItems[1].Text) ? " [LAN]" : "") + "  [" + a.SubItems[4].Text + "]  " + a.SubItems[5].Text + " errors, last: " + a.SubItems[6].Text + (a.SubItems[7].Text.Length > 0 ? "  -> " + a.SubItems[7].Text : ""));
            // The returned text contains the servers, the protection line, the summary line and up
            // to max rows.
            return sb.ToString();
        }

        /// <summary>Recent firewall changes made OUTSIDE Quametix, with the program behind each change (at most the last 60).</summary>
        private string McpFirewallChanges(int hours)
        {
            // Filled from one of three sources below: the in-process engine, the service's IPC
            // reply, or the form's own list.
            List<FirewallChange> all;
            // The cast gives null when _engine is not a ProtectionEngine, and control then goes to
            // the IPC branch.
            var eng = _engine as ProtectionEngine;
            // When the engine runs inside this process with a Tamper instance, its Recent list is
            // used directly.
            if (eng != null && eng.Tamper != null) all = eng.Tamper.Recent;
            else
            {
                // The service watches: one IPC call to ask it.
                all = new List<FirewallChange>();
                // Only the "fw" entry of the reply is read below; the other request keys are sent
                // as they stand.
                var reply = EngineIpc.Call("logins", new Dictionary<string, object> { { "usince", DateTime.UtcNow.Ticks }, { "since", DateTime.Now.Ticks }, { "fsince", 0 } }, 3000);
                object rawFw;
                // The reply must be non-null and its "fw" value must be an object[]. A reply that
                // fails the type check leaves the list empty and does not use the fallback.
                if (reply != null && reply.TryGetValue("fw", out rawFw) && rawFw is object[])
                    foreach (object o in (object[])rawFw)
                    {
                        // Elements that are not dictionaries are skipped.
                        Dictionary<string, object> d = o as Dictionary<string, object>;
                        // An entry is kept only if EngineIpc.When gives a time later than
                        // DateTime.MinValue. Alert is true only for the exact string "True" under
                        // key "a", so "true" or a missing key gives false.
                        if (d != null && EngineIpc.When(d) > DateTime.MinValue)
                            all.Add(new FirewallChange { Utc = EngineIpc.When(d), Alert = EngineIpc.S(d, "a") == "True", Text = EngineIpc.S(d, "x") });
                    }
                // Only a null reply falls back to _fwChanges. The list is copied with ToList under
                // its lock, so the snapshot is taken while no other code holding the lock can
                // change it.
                if (reply == null) { lock (_fwChanges) all = _fwChanges.ToList(); }   // engine unreachable: own list
            }
            // The cutoff is in UTC because it is compared with each change's Utc. For example,
            // hours = 24 keeps changes from the last day, and hours = 0 keeps only changes stamped
            // at or after this moment.
            var since = DateTime.UtcNow.AddHours(-hours);
            // The changes are sorted oldest first, so the cap further down keeps the most recent
            // ones at the end.
            var cs = all.Where(c => c.Utc >= since).OrderBy(c => c.Utc).ToList();
            // The header always states the watch and auto-restore switches and the trusted
            // programs joined by "; ", or "none" when the list is empty. It is sent even when no
            // change matches.
            string head = "Firewall change watch: " + (TamperGuard.On ? "ON (checks every 15 s)" : "OFF (Security > Watch for firewall changes made outside Quametix)")
                + "; automatic undo (firewall back on, inbound blocked again): " + (TamperGuard.AutoRestore ? "ON" : "off") + ". Changes Quametix made itself are not listed."
                + "\nTrusted programs (their rule changes are recorded, marked '(trusted program)', but raise no alert / incident): " + (FwTrust.Programs.Count > 0 ? string.Join("; ", FwTrust.Programs.ToArray()) : "none") + " - set on the Firewall changes page (Security > Firewall changes...).";
            // With nothing in the window, the header comes back with one sentence naming the hour
            // count.
            if (cs.Count == 0) return head + "\nNo firewall changes outside Quametix in the last " + hours + " h (since the protection service started, at most).";
            // "Serious" is the count of changes whose Alert is true within the window, across all
            // of them and not only the listed ones.
            var sb = new StringBuilder(head + "\n" + cs.Count + " change(s) in the last " + hours + " h, " + cs.Count(c => c.Alert) + " serious:\n");
            // Skip(Math.Max(0, count - 60)) keeps the last 60 changes in chronological order. For
            // example, 75 changes skip 15 and print the 16th to the 75th, while 40 changes skip
            // none.
            foreach (var c in cs.Skip(Math.Max(0, cs.Count - 60))) sb.AppendLine("  " + c.Time.ToString("MM-dd HH:mm:ss") + (c.Alert ? "  [SERIOUS] " : "  ") + c.Text);
            // The returned text contains the header, the count line and up to 60 change lines.
            return sb.ToString();
        }

        /// <summary>FTP servers found on the machine, their logs, and failed FTP logins (= Failed Logins filtered to FTP).</summary>
        private string McpFtp()
        {
            // The login rows are read only when Detect finds at least one FTP server.
            var ftps = FtpServers.Detect();
            // Returns at once with the trap-port note, so no login rows are read in this case.
            if (ftps.Count == 0) return "No FTP server found on this computer (Quametix looks for IIS FTP and FileZilla Server). An internet address touching port 21 is banned as a trap-port hit when trap ports are on.";
            // The text opens with the same header that FtpHeadText builds, called with an empty
            // argument.
            var sb = new StringBuilder(FtpHeadText("") + "\n");
            // An FTP row is any login row whose column 4 starts with "FTP (". As with web rows,
            // Tag must hold a DateTime for sorting newest first.
            var rows = _loginRows.Values.Where(x => x.SubItems[4].Text.StartsWith("FTP (")).OrderByDescending(x => (DateTime)x.Tag).ToList();
            // With no FTP rows, only the header and this sentence are returned.
            if (rows.Count == 0) sb.AppendLine("No failed FTP logins since Quametix started.");
            else
            {
                // The count names every FTP row, even though at most 40 are listed.
                sb.AppendLine("FAILED FTP LOGINS (newest first, " + rows.Count + " sources):");
                // Column 5 shows "-" when empty, column 6 is printed with an "x" as a repeat
                // count, and column 7 is appended after an arrow only when it has text.
                foreach (var a in rows.Take(40)) sb.AppendLine("  " + a.SubItems[0].Text + "  " + a.SubItems[1].Text + (a.SubItems[2].Text.Length > 0 ? " " + a.SubItems[2].Text : "") + (a.SubItems[3].Text.Length > 0 ? ", " + a.SubItems[3].Text : "") + "  [" + a.SubItems[4].Text + "]  user " + (a.SubItems[5].Text.Length > 0 ? a.SubItems[5].Text : "-") + ", " + a.SubItems[6].Text + "x" + (a.SubItems[7].Text.Length > 0 ? "  -> " + a.SubItems[7].Text : ""));
            }
            // Returns the header followed by the failed-login section.
            return sb.ToString();
        }
    }
}
