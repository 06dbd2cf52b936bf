/*
 * Collects security events, decides for each event kind whether to queue an e-mail or run an
 * external command, and carries out both away from the caller's thread. Raise checks the licence
 * and the per-event settings, then RaiseDirect adds a copy to a shared queue guarded by _lock.
 * Urgent kinds are flushed at once on the thread pool; other kinds wait for a timer whose Flush
 * sends only once BatchMinutes have passed since the last mail. Mail and script paths both fill in
 * owner and country for the address before use, and a failed mail is put back at the front of the
 * queue. Rule hits are throttled per rule, and VPN logons are checked against a file of known
 * countries per user.
 */
namespace WinFwView
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Mail;
    using System.Net.Security;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.ServiceProcess;
    using System.Text;
    using System.Threading;
    using System.Web.Script.Serialization;
    using System.Windows.Forms;
    using System.IO.Compression;


    internal static class Alerts
    {
        /// <summary>
        /// Master switch read from several threads. While false, RaiseDirect, RuleHit and
        /// CheckVpnCountries return at once and Raise records no incident note.
        /// </summary>
        public static volatile bool Active;

        /// <summary>
        /// One alert kind. Key is the settings suffix and queue key, MailDefault is what MailOn
        /// uses when no setting exists, and Urgent makes RaiseDirect flush immediately instead of
        /// batching.
        /// </summary>
        public sealed class Ev
        {
            public string Key, Name;
            public bool MailDefault, Urgent;
        }

        /// <summary>
        /// Keys are compared exactly and case-sensitively by MailOn and RaiseDirect. The key "rule"
        /// used by RuleHit is not listed, so rule alerts are never urgent.
        /// </summary>
        public static readonly Ev[] Events = new Ev[] {
            new Ev { Key = "ban",          Name = "Address banned (port scan, trap port, failed logins)", MailDefault = true },
            new Ev { Key = "loginlimit",   Name = "Failed-login limit reached",                           MailDefault = true },
            new Ev { Key = "vpncountry",   Name = "VPN logon from a country new for that user",           MailDefault = true  },
            new Ev { Key = "service",      Name = "Protection service stopped / restarted unexpectedly",  MailDefault = true,  Urgent = true },
            new Ev { Key = "audit",        Name = "Security log full / auditing switched off",            MailDefault = true  },
            new Ev { Key = "profile",      Name = "Network profile changed by Windows (profile lock)",    MailDefault = true  },
            new Ev { Key = "underattack",  Name = "Under Attack mode started / ended",                    MailDefault = true,  Urgent = true },
            new Ev { Key = "tamper",       Name = "Firewall changed outside Quametix (switched off, opened, bans removed)", MailDefault = true, Urgent = true },
            new Ev { Key = "scan",         Name = "Port scan detected",                                    MailDefault = false }
        };

        /// <summary>
        /// Starts as a no-op, so messages logged before the host assigns a sink are dropped.
        /// </summary>
        public static Action<string> Log = s => { };
        /// <summary>
        /// Extra entropy for ProtectedData; changing it makes every stored SMTP password
        /// unreadable, and the Password getter then returns an empty string.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Quametix.Alerts.v1");

        /// <summary>
        /// Created once by EnsureTimer and kept, so after the first batched alert Flush(false) runs
        /// every 30 seconds.
        /// </summary>
        private static System.Threading.Timer _timer;
        /// <summary>
        /// Guards _queue, _lastMail, timer creation, _lastScript and _ruleLast.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly List<Item> _queue = new List<Item>();
        /// <summary>
        /// Starts at MinValue so the first non-forced flush passes the batch-interval check
        /// straight away.
        /// </summary>
        private static DateTime _lastMail = DateTime.MinValue;

        /// <summary>
        /// A queued mail entry; Time is UTC and turned to local time only when the body is built.
        /// </summary>
        private sealed class Item
        {
            public DateTime Time;
            public string Key, Title;
            public Dictionary<string, string> Fields;
        }

        /// <summary>
        /// Settings are read on every access, so changes take effect without a restart.
        /// </summary>
        public static string Host { get { return EngineSettings.Text("AlertSmtpHost", ""); } }
        public static int Port { get { return EngineSettings.Int("AlertSmtpPort", 587); } }
        public static bool Tls { get { return EngineSettings.Int("AlertSmtpTls", 1) != 0; } }
        public static string User { get { return EngineSettings.Text("AlertSmtpUser", ""); } }
        public static string From { get { return EngineSettings.Text("AlertFrom", ""); } }
        public static string To { get { return EngineSettings.Text("AlertTo", ""); } }
        /// <summary>
        /// Clamped to 1..240; a stored 0 gives 1 and 500 gives 240.
        /// </summary>
        public static int BatchMinutes { get { return Math.Max(1, Math.Min(240, EngineSettings.Int("AlertBatchMin", 15))); } }
        public static string Script { get { return EngineSettings.Text("AlertScript", ""); } }
        /// <summary>
        /// An explicit AlertMail.&lt;key&gt; setting wins; otherwise the Events default applies,
        /// and an unknown key defaults to off.
        /// </summary>
        public static bool MailOn(string key) { var ev = Events.FirstOrDefault(x => x.Key == key); return EngineSettings.Int("AlertMail." + key, ev != null && ev.MailDefault ? 1 : 0) != 0; }
        public static bool ScriptOn(string key) { return EngineSettings.Int("AlertScript." + key, 0) != 0; }
        /// <summary>
        /// Only host and recipient are required; From and User may stay empty.
        /// </summary>
        public static bool MailConfigured { get { return Host.Length > 0 && To.Length > 0; } }

        /// <summary>
        /// Stored as base64 of machine-scope protected UTF-8 bytes, so it can be decrypted only on
        /// the machine that wrote it.
        /// </summary>
        public static string Password
        {
            get
            {
                // An empty setting or any decode failure yields an empty password rather than an
                // exception.
                string s = EngineSettings.Text("AlertSmtpPass", ""); if (s.Length == 0) return "";
                try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s), Entropy, DataProtectionScope.LocalMachine)); } catch { return ""; }
            }
            set { if (string.IsNullOrEmpty(value)) EngineSettings.SetText("AlertSmtpPass", ""); else EngineSettings.SetText("AlertSmtpPass", Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.LocalMachine))); }
        }

        /// <summary>
        /// Builds one "  Key: Value" line per non-empty field, joined with CRLF; a null dictionary
        /// gives an empty string.
        /// </summary>
        private static string DetailOf(Dictionary<string, string> f)
        {
            return f == null ? "" : string.Join("\r\n", f.Where(kv => !string.IsNullOrEmpty(kv.Value)).Select(kv => "  " + kv.Key + ": " + kv.Value).ToArray());
        }

        /// <summary>
        /// Adds Owner and Country for the "Address" field when either is empty, keeping values
        /// already set. A range such as "a-b" uses the part before the dash. It polls every 250 ms
        /// until Whois.Owner returns text or the wait passes maxMs: with 8000 that is up to 33
        /// attempts, about 8.25 s of sleep. Country is read once after the owner is found and may
        /// still be empty.
        /// </summary>
        private static void FillOwner(Dictionary<string, string> f, int maxMs = 8000)
        {
            string ip; if (f == null || !f.TryGetValue("Address", out ip) || string.IsNullOrEmpty(ip)) return;
            int dash = ip.IndexOf('-'); if (dash > 0) ip = ip.Substring(0, dash);
            string owner; f.TryGetValue("Owner", out owner); string cc; f.TryGetValue("Country", out cc);
            if (!string.IsNullOrEmpty(owner) && !string.IsNullOrEmpty(cc)) return;
            for (int waited = 0; waited <= maxMs; waited += 250)
            {
                string o = Whois.Owner(ip, true);
                if (!string.IsNullOrEmpty(o)) { if (string.IsNullOrEmpty(owner)) f["Owner"] = o; if (string.IsNullOrEmpty(cc)) f["Country"] = Whois.Country(ip); return; }
                Thread.Sleep(250);
            }
        }



        /// <summary>
        /// The incident note is written whenever Active is set, even without the "server" licence;
        /// mail and script need the licence and follow the per-event settings.
        /// </summary>
        public static void Raise(string key, string title, Dictionary<string, string> f = null)
        {
            if (Active) Incidents.Note(key, title);
            if (!License.Has("server")) return;
            RaiseDirect(key, MailOn(key), ScriptOn(key), title, f);
        }

        /// <summary>
        /// Exceptions are logged, never thrown, so callers on detection paths are not interrupted.
        /// </summary>
        public static void RaiseDirect(string key, bool mail, bool script, string title, Dictionary<string, string> f = null, string scriptCmd = null)
        {
            if (!Active) return;
            try
            {
                if (mail && MailConfigured)
                {
                    bool urgent = Events.Any(e => e.Key == key && e.Urgent);
                    // The fields are copied so later changes by the caller do not reach the queued
                    // mail, and FillOwner can add to the copy.
                    lock (_lock) _queue.Add(new Item { Time = DateTime.UtcNow, Key = key, Title = title,
                        Fields = new Dictionary<string, string>(f ?? new Dictionary<string, string>()) });
                    if (urgent) ThreadPool.QueueUserWorkItem(_ => Flush(true)); else EnsureTimer();
                }
                // For "rule" only the rule's own command counts, with no fallback to the global
                // script. Other keys use scriptCmd when given, else the global Script.
                string cmd = key == "rule" ? (scriptCmd ?? "") : (string.IsNullOrEmpty(scriptCmd) ? Script : scriptCmd);
                if (script && cmd.Length > 0)
                {
                    var snap = new Dictionary<string, string>(f ?? new Dictionary<string, string>());
                    // Throttle key for RunScript; with a rule command it becomes "rule:<command>",
                    // so rules that share one command also share one 5-second window.
                    string skey = key + (string.IsNullOrEmpty(scriptCmd) ? "" : ":" + scriptCmd);
                    // Enrichment (up to 5 s) and the launch run on a pool thread, so the caller
                    // never waits for lookups.
                    ThreadPool.QueueUserWorkItem(_ => { try { FillOwner(snap, 5000); RunScript(skey, title, snap, cmd); } catch (Exception ex) { Alerts.Log("alert script: " + ex.Message); } });
                }
            }
            catch (Exception ex) { Alerts.Log("alert: " + ex.Message); }
        }

        private static void EnsureTimer()
        {
            // First tick after 2 s, then every 30 s, so a batched alert goes out between
            // BatchMinutes and about 30 s later.
            lock (_lock) if (_timer == null) _timer = new System.Threading.Timer(_ => Flush(false), null, 2000, 30000);
        }

        /// <summary>
        /// The whole queue is taken under the lock, then enriched and sent outside it, so callers
        /// of RaiseDirect are not blocked by lookups or SMTP. force skips the interval check.
        /// </summary>
        public static void Flush(bool force)
        {
            List<Item> batch;
            lock (_lock)
            {
                if (_queue.Count == 0) return;
                if (!force && (DateTime.UtcNow - _lastMail).TotalMinutes < BatchMinutes) return;
                // _lastMail is set before sending, so a failed send also restarts the batch
                // interval.
                batch = _queue.ToList(); _queue.Clear(); _lastMail = DateTime.UtcNow;
            }
            // The 10-second enrichment budget is shared by the whole batch: if the first item uses
            // it all, later items get maxMs 0, which is one attempt plus one 250 ms sleep.
            DateTime enrichBy = DateTime.UtcNow.AddSeconds(10);
            foreach (Item i in batch)
            {
                try { FillOwner(i.Fields, (int)Math.Max(0, (enrichBy - DateTime.UtcNow).TotalMilliseconds)); } catch { }
            }
            // One item uses its own title as subject; three items give "3 security alerts".
            string err = Send(batch.Count == 1 ? batch[0].Title : batch.Count + " security alerts",
                "Quametix on " + Environment.MachineName + " reports:\r\n\r\n" +
                string.Join("\r\n\r\n", batch.Select(i => { string d = DetailOf(i.Fields); return i.Time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "  " + i.Title + (d.Length > 0 ? "\r\n" + d : ""); }).ToArray()) +
                "\r\n\r\n--\r\nQuametix - Windows AI Security Manager (Security > Alerts to change what is sent)");
            Log(err == null ? "alert mail sent (" + batch.Count + " event" + (batch.Count == 1 ? "" : "s") + ")" : "alert mail FAILED: " + err);
            // Failed items go back in front of newer ones; if 500 or more are already waiting, the
            // batch is dropped.
            if (err != null) lock (_lock) if (_queue.Count < 500) _queue.InsertRange(0, batch);
        }

        public static string Send(string subject, string body)
        {
            // Send, SendReport and SendTo all use the stored settings; SendTo replaces only the
            // recipient list.
            return SendWith(Host, Port, Tls, User, Password, From, To, subject, body);
        }

        public static string SendReport(string subject, string body, string attachment, string fileName)
        {
            return SendWith(Host, Port, Tls, User, Password, From, To, subject, body, attachment, fileName);
        }

        public static string SendTo(string to, string subject, string body, string attachment = null, string fileName = null)
        {
            return SendWith(Host, Port, Tls, User, Password, From, to, subject, body, attachment, fileName);
        }

        /// <summary>
        /// Returns null on success or an error text, never throwing. Recipients are split on
        /// semicolon, comma and space; an empty sender becomes an address built from the
        /// lower-cased machine name.
        /// </summary>
        public static string SendWith(string host, int port, bool tls, string user, string pass, string from, string to, string subject, string body, string attachment = null, string fileName = null)
        {
            try
            {
                if (string.IsNullOrEmpty(host)) return "no SMTP server set";
                var recipients = (to ?? "").Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (recipients.Length == 0) return "no recipient set";
                if (string.IsNullOrEmpty(from)) from = "quametix@" + Environment.MachineName.ToLowerInvariant();
                using (var msg = new MailMessage { From = new MailAddress(from, "Quametix " + Environment.MachineName),
                    Subject = "[Quametix " + Environment.MachineName + "] " + subject, Body = body,
                    BodyEncoding = Encoding.UTF8, SubjectEncoding = Encoding.UTF8 })
                using (var client = new SmtpClient(host, port) { EnableSsl = tls, Timeout = 30000, DeliveryMethod = SmtpDeliveryMethod.Network })
                {
                    foreach (string recipient in recipients) msg.To.Add(recipient);
                    // The attachment string is sent as UTF-8 text/html, named report.html when no
                    // name is given.
                    if (attachment != null) msg.Attachments.Add(new Attachment(new MemoryStream(Encoding.UTF8.GetBytes(attachment)), fileName ?? "report.html", "text/html"));
                    // Credentials are set only when a user name is stored; otherwise the
                    // connection is unauthenticated.
                    if (!string.IsNullOrEmpty(user)) client.Credentials = new NetworkCredential(user, pass); else client.UseDefaultCredentials = false;
                    // Adds TLS 1.2 to the process-wide allowed protocols, leaving those already
                    // enabled in place, so it also affects later connections in this process.
                    if (tls) System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                    client.Send(msg);
                }
                return null;
            }
            catch (Exception ex) { Exception ie = ex; while (ie.InnerException != null) ie = ie.InnerException; return ex.Message + (ie != ex ? " (" + ie.Message + ")" : ""); }
        }

        /// <summary>
        /// Last start time per throttle key, guarded by _lock.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _lastScript = new Dictionary<string, DateTime>();

        /// <summary>
        /// Runs within 5 s of the last run for the same key are dropped. Environment variables are
        /// expanded first, then %name% placeholders are replaced with quoted values, so substituted
        /// values are never expanded again.
        /// </summary>
        private static void RunScript(string key, string title, Dictionary<string, string> f, string cmdLine)
        {
            lock (_lock)
            {
                DateTime last;
                if (_lastScript.TryGetValue(key, out last) && (DateTime.UtcNow - last).TotalSeconds < 5) return;
                _lastScript[key] = DateTime.UtcNow;
            }
            string cmd = Environment.ExpandEnvironmentVariables(cmdLine.Trim());
            Func<string, string> g = k => { string v; return f.TryGetValue(k, out v) ? (v ?? "") : ""; };
            var vals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                { "event", key }, { "title", title }, { "ip", g("Address") }, { "user", g("User") },
                { "country", g("Country") }, { "owner", g("Owner") }, { "rule", g("Rule") },
                { "port", g("Port") }, { "detail", g("Detail") }, { "computer", Environment.MachineName },
                { "time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) }
            };
            foreach (var kv in vals) cmd = cmd.Replace("%" + kv.Key + "%", Quote(kv.Value));
            string exe, args;
            // A leading quote marks the program path up to the next quote; without a closing quote
            // the whole string, quotes removed, is the program and there are no arguments.
            if (cmd.StartsWith("\""))
            {
                int end = cmd.IndexOf('"', 1);
                exe = end > 0 ? cmd.Substring(1, end - 1) : cmd.Trim('"');
                args = end > 0 ? cmd.Substring(end + 1).Trim() : "";
            }
            else
            {
                // Unquoted commands split at the first space, so a program path containing spaces
                // must be quoted.
                int sp = cmd.IndexOf(' ');
                exe = sp > 0 ? cmd.Substring(0, sp) : cmd;
                args = sp > 0 ? cmd.Substring(sp + 1) : "";
            }
            // A dedicated background thread holds the up-to-2-minute wait instead of a pool
            // thread, and does not keep the process alive.
            new Thread(() =>
            {
                try
                {
                    using (Process pr = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden }))
                        if (pr != null && !pr.WaitForExit(120000)) { try { pr.Kill(); } catch { } Alerts.Log("alert script timed out after 2 min: " + exe); }
                }
                catch (Exception ex) { Alerts.Log("alert script failed: " + ex.Message + " (" + exe + ")"); }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Double quotes become single quotes, percent signs are removed and line breaks become
        /// spaces. Values with spaces or shell metacharacters are wrapped in quotes, and trailing
        /// backslashes are doubled so they cannot escape the closing quote: C:\dir x\ has bs = 1
        /// and becomes "C:\dir x\\". An empty value becomes "".
        /// </summary>
        private static string Quote(string s)
        {
            s = (s ?? "").Replace("\"", "'").Replace("%", "").Replace("\r", " ").Replace("\n", " ");
            int bs = s.Length - s.TrimEnd('\\').Length;
            return s.Length == 0 ? "\"\"" : s.IndexOfAny(new char[] { ' ', '\t', '&', '|', '<', '>', '^', '(', ')', ',', ';', '=', '!' }) >= 0 ? "\"" + s + new string('\\', bs) + "\"" : s;
        }

        /// <summary>
        /// Rule names that have a RuleAlert setting, refreshed at most every 30 s by
        /// AnyRuleWatched.
        /// </summary>
        private static HashSet<string> _watched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static DateTime _watchedAt = DateTime.MinValue;
        private static readonly Dictionary<string, DateTime> _ruleLast = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Parses "mail,script,minutes": "1,0,30" gives mail on, script off, 30 minutes. Fewer than
        /// three parts leaves all off with 10 minutes; minutes are clamped to 1..1440, and a value
        /// that does not parse keeps 10.
        /// </summary>
        public static void RuleGet(string rule, out bool mail, out bool script, out int minutes)
        {
            mail = script = false; minutes = 10;
            string[] p = EngineSettings.Text("RuleAlert." + rule, "").Split(',');
            if (p.Length < 3) return;
            mail = p[0] == "1"; script = p[1] == "1";
            int m; if (int.TryParse(p[2], out m)) minutes = Math.Max(1, Math.Min(1440, m));
        }

        public static string RuleScript(string rule) { return EngineSettings.Text("RuleScript." + rule, ""); }

        /// <summary>
        /// A rename removes the old name's settings. Turning both off deletes the rule's settings.
        /// Minutes are stored as given and clamped by RuleGet on read.
        /// </summary>
        public static void RuleSet(string rule, bool mail, bool script, int minutes, string oldName = null, string scriptCmd = null)
        {
            if (!string.IsNullOrEmpty(oldName) && oldName != rule) { EngineSettings.Remove("RuleAlert." + oldName); EngineSettings.Remove("RuleScript." + oldName); }
            if (!mail && !script) { EngineSettings.Remove("RuleAlert." + rule); EngineSettings.Remove("RuleScript." + rule); return; }
            EngineSettings.SetText("RuleAlert." + rule, (mail ? "1" : "0") + "," + (script ? "1" : "0") + "," + minutes);
            if (string.IsNullOrEmpty(scriptCmd)) EngineSettings.Remove("RuleScript." + rule); else EngineSettings.SetText("RuleScript." + rule, scriptCmd.Trim());
        }

        public static bool AnyRuleWatched
        {
            get
            {
                if ((DateTime.UtcNow - _watchedAt).TotalSeconds > 30)
                {
                    // Substring(10) strips the 10-character "RuleAlert." prefix; a newly watched
                    // rule can take up to 30 s to be noticed.
                    _watched = new HashSet<string>(EngineSettings.WithPrefix("RuleAlert.").Keys.Select(k => k.Substring(10)), StringComparer.OrdinalIgnoreCase);
                    _watchedAt = DateTime.UtcNow;
                }
                return _watched.Count > 0;
            }
        }

        /// <summary>
        /// Returns quickly when no rule is watched. The timestamp is set before sending, so a hit
        /// inside the window is dropped, not delayed.
        /// </summary>
        public static void RuleHit(string rule, FwEvent fe)
        {
            if (!Active || string.IsNullOrEmpty(rule) || !AnyRuleWatched || !_watched.Contains(rule)) return;
            bool mail, script; int minutes; RuleGet(rule, out mail, out script, out minutes);
            lock (_lock)
            {
                DateTime last;
                if (_ruleLast.TryGetValue(rule, out last) && (DateTime.UtcNow - last).TotalMinutes < minutes) return;
                _ruleLast[rule] = DateTime.UtcNow;
            }
            bool inbound = !string.Equals(fe.Direction, "Outbound", StringComparison.OrdinalIgnoreCase);
            string ip = inbound ? fe.SrcIp : fe.DstIp;
            RaiseDirect("rule", mail, script,
                "Rule \"" + rule + "\" hit: " + fe.Action + " " + (inbound ? "inbound" : "outbound") + " " + fe.Protocol + " " + fe.SrcIp + " -> " + fe.DstIp + (fe.DstPort > 0 ? ":" + fe.DstPort : ""),
                new Dictionary<string, string> {
                    { "Rule", rule }, { "Address", ip }, { "Port", fe.DstPort > 0 ? fe.DstPort.ToString() : "" },
                    { "Owner", Whois.Owner(ip) }, { "Country", Whois.Country(ip) }, { "Program", fe.Process },
                    { "Detail", "(at most one alert every " + minutes + " min for this rule)" }
                },
                RuleScript(rule));
        }

        /// <summary>
        /// One line per user: lower-cased user name, a tab, then country codes joined with '|'.
        /// </summary>
        private static readonly string CountryFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix", "vpn_countries.txt");
        /// <summary>
        /// Starts at process start, so older accounting records are never checked; it then moves to
        /// the newest record time seen.
        /// </summary>
        private static DateTime _vpnFrom = DateTime.Now;
        /// <summary>
        /// Logons waiting for a country lookup; touched only by CheckVpnCountries, without a lock.
        /// </summary>
        private static readonly List<VpnAccounting.Rec> _vpnPending = new List<VpnAccounting.Rec>();

        public static void CheckVpnCountries()
        {
            if (!Active || !VpnUsers.IsVpnServer() || !VpnAccounting.Available) return;
            try
            {
                foreach (VpnAccounting.Rec r in VpnAccounting.Accepts)
                    if (r.Time > _vpnFrom) { _vpnFrom = r.Time; if (!string.IsNullOrEmpty(r.Calling)) _vpnPending.Add(r); }
                if (_vpnPending.Count == 0) return;
                var known = LoadCountries(); bool changed = false;
                foreach (VpnAccounting.Rec r in _vpnPending.ToList())
                {
                    string cc = Whois.Country(r.Calling);
                    // An unresolved country is retried on later calls, and the logon is dropped
                    // once it is over 30 minutes old.
                    if (string.IsNullOrEmpty(cc)) { if ((DateTime.Now - r.Time).TotalMinutes > 30) _vpnPending.Remove(r); continue; }
                    _vpnPending.Remove(r);
                    string user = r.User.ToLowerInvariant(); HashSet<string> set;
                    // The first country seen for a user is recorded silently; only later, new
                    // countries raise "vpncountry".
                    if (!known.TryGetValue(user, out set)) { known[user] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase); set.Add(cc); changed = true; }
                    else if (set.Add(cc))
                    {
                        changed = true;
                        Raise("vpncountry", "VPN logon of " + r.User + " from " + cc + " (new for this user)", new Dictionary<string, string> {
                            { "User", r.User }, { "Address", r.Calling }, { "Country", cc }, { "Owner", Whois.Owner(r.Calling) },
                            { "Known countries before", string.Join(", ", set.Where(x => x != cc).ToArray()) } });
                    }
                }
                // The file is rewritten only when a country was added.
                if (changed) SaveCountries(known);
            }
            catch (Exception ex) { Log("vpn country check: " + ex.Message); }
        }

        private static Dictionary<string, HashSet<string>> LoadCountries()
        {
            var d = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(CountryFile))
                    foreach (string line in File.ReadAllLines(CountryFile))
                    {
                        string[] p = line.Split('\t');
                        // Lines without exactly two tab-separated fields are skipped; a read error
                        // returns whatever was loaded so far.
                        if (p.Length == 2) d[p[0]] = new HashSet<string>(p[1].Split('|').Where(x => x.Length > 0), StringComparer.OrdinalIgnoreCase);
                    }
            }
            catch { }
            return d;
        }

        private static void SaveCountries(Dictionary<string, HashSet<string>> d)
        {
            // Overwrites the whole file; write errors are ignored, so newly learned countries are
            // kept only in this call.
            try { File.WriteAllLines(CountryFile, d.Select(kv => kv.Key + "\t" + string.Join("|", kv.Value.ToArray())).ToArray()); } catch { }
        }
    }
}
