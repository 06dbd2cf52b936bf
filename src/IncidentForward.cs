/*
 * Forwards incidents to up to three targets: an HTTP endpoint, a SQL Server or ODBC database, and
 * the alert mail server. Enqueue adds one "target TAB id" line per target that is on at that
 * moment. Run, started by the timer that Start creates or by Flush, reads the queue, fetches each
 * incident fresh, sends it, and removes only the lines whose send did not fail, so failures are
 * retried on a later pass. _lock serialises every read-modify-write of the queue file, and _busy
 * keeps two passes from overlapping. The web secret and the connection string are stored
 * DPAPI-protected for the local machine.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace WinFwView
{
    /// <summary>Sends every new or changed incident on to a central register: a REST endpoint (JSON POST),
    /// a database (SQL Server or ODBC) and / or e-mail. What could not be sent waits in a queue file
    /// (one line per target and incident) and is sent later - the queue survives restarts.</summary>
    internal static class IncidentForward
    {
        /// <summary>
        /// Every read-modify-write of the queue file happens inside this lock, so Enqueue and a
        /// running pass cannot overwrite each other's changes to the file.
        /// </summary>
        static readonly object _lock = new object();
        /// <summary>
        /// Extra entropy for DPAPI; Protect and Unprotect must use the same bytes, or stored values
        /// can no longer be read back.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Quametix.IncidentForward.v1");
        /// <summary>
        /// The limit is raised so that incidents with long timelines still serialise; 8 * 1024 *
        /// 1024 allows 8,388,608 characters.
        /// </summary>
        static readonly JavaScriptSerializer Js = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
        static Timer _timer;
        /// <summary>
        /// 1 while a Run pass is in progress, otherwise 0; it is swapped with Interlocked so the
        /// timer and Flush never run passes at the same time.
        /// </summary>
        static int _busy;
        /// <summary>
        /// A no-op until Start supplies a logger, so Run can always call it.
        /// </summary>
        static Action<string> _log = s => { };

        /// <summary>
        /// Kept in the application folder rather than in memory, so queued lines survive a restart.
        /// </summary>
        static string QueueFile { get { return Path.Combine(EngineSettings.AppDir, "incident-queue.txt"); } }

        // --- settings (engine.ini; secrets stored protected like the alert mail password) ---

        public static string WebUrl { get { return EngineSettings.Text("IncFwdUrl", ""); } }
        public static string WebHeader { get { return EngineSettings.Text("IncFwdHeader", "Authorization"); } }
        /// <summary>
        /// Decrypted on every read; this is "" when nothing is stored or decryption fails.
        /// </summary>
        public static string WebSecret { get { return Unprotect("IncFwdSecret"); } }
        public static string DbKind { get { return EngineSettings.Text("IncFwdDbKind", "none"); } }
        public static string DbConnectionString { get { return Unprotect("IncFwdDbConn"); } }
        public static string MailTo { get { return EngineSettings.Text("IncFwdMailTo", ""); } }

        static bool WebOn { get { return WebUrl.Length > 0; } }
        /// <summary>
        /// The database counts as set up only with a known kind and a connection string, so a kind
        /// such as "none" turns it off.
        /// </summary>
        static bool DbOn { get { return (DbKind == "sqlserver" || DbKind == "odbc") && DbConnectionString.Length > 0; } }
        static bool MailOn { get { return MailTo.Length > 0; } }
        /// <summary>
        /// When this is false, Enqueue queues nothing at all.
        /// </summary>
        public static bool Configured { get { return WebOn || DbOn || MailOn; } }

        public static string LastOk { get { return EngineSettings.Text("IncFwdLastOk", ""); } }
        public static string LastError { get { return EngineSettings.Text("IncFwdLastError", ""); } }

        /// <summary>
        /// Returns "" for a missing value, and also for text that is not Base64 or cannot be
        /// decrypted under this machine's LocalMachine DPAPI key, for example a value copied from
        /// another computer.
        /// </summary>
        static string Unprotect(string key)
        {
            string s = EngineSettings.Text(key, "");
            if (s.Length == 0) return "";
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s), Entropy, DataProtectionScope.LocalMachine)); } catch { return ""; }
        }

        /// <summary>
        /// Stores Base64 of the DPAPI-protected UTF-8 bytes; LocalMachine scope lets any account on
        /// this computer read it back, but no other computer.
        /// </summary>
        static void Protect(string key, string value)
        {
            EngineSettings.SetText(key, Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.LocalMachine)));
        }

        /// <summary>Stores the dialog's settings; an empty secret or connection string keeps the stored one.</summary>
        public static void ApplyConfig(string url, string header, string secret, string dbKind, string connection, string mailTo)
        {
            EngineSettings.SetText("IncFwdUrl", (url ?? "").Trim());
            EngineSettings.SetText("IncFwdHeader", (header ?? "").Trim());
            // A null or empty secret keeps the stored one; a whitespace-only secret is stored as
            // "" after Trim, so WebSecret then reads as empty.
            if (!string.IsNullOrEmpty(secret)) Protect("IncFwdSecret", secret.Trim());
            // The kind is neither trimmed nor checked; any value other than "sqlserver" or "odbc"
            // leaves DbOn false.
            EngineSettings.SetText("IncFwdDbKind", dbKind ?? "none");
            if (!string.IsNullOrEmpty(connection)) Protect("IncFwdDbConn", connection.Trim());
            EngineSettings.SetText("IncFwdMailTo", (mailTo ?? "").Trim());
        }

        /// <summary>
        /// Reads the settings and the queue file on each call, so the dialog text reflects the
        /// latest pass.
        /// </summary>
        public static string Status()
        {
            if (!Configured) return "No target set - nothing is forwarded.";
            var t = new List<string>();
            if (WebOn) t.Add("REST API " + WebUrl);
            if (DbOn) t.Add("database (" + (DbKind == "sqlserver" ? "SQL Server" : "ODBC") + ")");
            if (MailOn) t.Add("e-mail to " + MailTo);
            return "Forwarded to: " + string.Join(", ", t.ToArray()) + ".\nQueue: " + Waiting + " waiting" +
                   (LastOk.Length > 0 ? "; last sent " + LastOk : "") + (LastError.Length > 0 ? "\nLast error: " + LastError : "");
        }

        // --- the queue: lines "target<TAB>incident id" ---

        static List<string> ReadQueue()
        {
            try { return File.Exists(QueueFile) ? File.ReadAllLines(QueueFile, Encoding.UTF8).Where(l => l.Length > 0).ToList() : new List<string>(); }
            catch { return new List<string>(); }
        }

        static void WriteQueue(List<string> lines)
        {
            try { File.WriteAllLines(QueueFile, lines.ToArray(), new UTF8Encoding(false)); } catch { }
        }

        /// <summary>Incidents waiting to be sent.</summary>
        public static int Waiting
        {
            // Counts distinct incident ids, not lines: "web\tINC-1" and "mail\tINC-1" together
            // give 1.
            get { lock (_lock) return ReadQueue().Select(l => l.Substring(l.IndexOf('\t') + 1)).Distinct().Count(); }
        }

        /// <summary>Queues the incident for every target set now; sent by the next Flush.</summary>
        public static void Enqueue(string id)
        {
            // A null or empty id is ignored.
            if (string.IsNullOrEmpty(id) || !Configured) return;
            lock (_lock)
            {
                var q = ReadQueue();
                // The targets are fixed at enqueue time: a target switched on later only gets
                // older incidents through EnqueueAll. A line whose target has since been switched
                // off is dropped by Run without sending.
                foreach (string target in new[] { WebOn ? "web" : null, DbOn ? "db" : null, MailOn ? "mail" : null })
                    if (target != null && !q.Contains(target + "\t" + id)) q.Add(target + "\t" + id);
                WriteQueue(q);
            }
        }

        public static void EnqueueAll()
        {
            // Each Enqueue takes the lock and rewrites the whole file, once per incident.
            foreach (var i in Incidents.All()) Enqueue(i.Id);
        }

        /// <summary>The protection engine: sends the queue every minute.</summary>
        public static void Start(Action<string> log)
        {
            // Repeated calls replace the logger, but the timer is created only once.
            _log = log ?? (s => { });
            // The first pass runs 30 s after Start, then one every 60 s.
            if (_timer == null) _timer = new Timer(_ => Run(), null, 30 * 1000, 60 * 1000);
        }

        /// <summary>Sends what waits, in the background.</summary>
        public static void Flush()
        {
            // If a pass is already running, Run returns false and this request does nothing; the
            // lines wait for the next timer tick.
            ThreadPool.QueueUserWorkItem(_ => Run());
        }

        /// <summary>One pass over the queue; what fails stays queued. False when another pass runs.</summary>
        internal static bool Run()
        {
            // Exchange returns the previous value, so 1 means another pass already holds the flag.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return false;
            try
            {
                List<string> q;
                // Works on a snapshot, and the lock is not held during sends, so Enqueue is not
                // blocked by a slow endpoint; lines added meanwhile wait for the next pass.
                lock (_lock) q = ReadQueue();
                foreach (string line in q)
                {
                    int tab = line.IndexOf('\t');
                    // For "web\tINC-7", tab is 3, the target is "web" and the id is "INC-7". A
                    // line without a tab gives IndexOf -1, target "" and the whole line as id,
                    // which the unknown-target branch then removes.
                    string target = tab > 0 ? line.Substring(0, tab) : "", id = line.Substring(tab + 1);
                    // Fetched at send time, so the payload holds the incident's current state, not
                    // its state when it was queued.
                    var inc = Incidents.Get(id);
                    // A null result means the line is finished: it was sent, its incident is gone,
                    // or its target is off or unknown. In every one of these cases the line leaves
                    // the queue.
                    string err = inc == null ? null                  // deleted meanwhile: nothing to send
                        : target == "web" ? (WebOn ? PostWeb(Payload(inc)) : null)
                        : target == "db" ? (DbOn ? WriteDb(inc) : null)
                        : target == "mail" ? (MailOn ? Mail(inc) : null) : null;
                    if (err != null)
                    {
                        // Timestamped in local time; the line stays queued and is retried on the
                        // next pass.
                        EngineSettings.SetText("IncFwdLastError", DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " " + id + " (" + target + "): " + err);
                        _log("incident forwarding: " + id + " (" + target + "): " + err);
                        continue;
                    }
                    // The file is re-read under the lock instead of removing from the snapshot, so
                    // lines Enqueue added during the pass are kept; Remove drops the first
                    // matching line only.
                    lock (_lock) { var queue = ReadQueue(); queue.Remove(line); WriteQueue(queue); }
                    // Deleted incidents leave LastOk alone; any other finished line also clears
                    // the stored last error.
                    if (inc != null)
                    {
                        EngineSettings.SetText("IncFwdLastOk", DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " " + id + " (" + target + ")");
                        EngineSettings.SetText("IncFwdLastError", "");
                    }
                }
                return true;
            }
            catch (Exception ex) { _log("incident forwarding: " + ex.Message); return true; }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }

        // --- what is sent ---

        static string Iso(DateTime t) { return t > DateTime.MinValue ? UtcTime.Iso(t) : null; }

        /// <summary>The incident as JSON: its fields, the derived classification and deadlines, the timeline.</summary>
        internal static string Payload(Incident i)
        {
            // Unset times come through Iso as null. timelineIntact is true when Incidents.Verify
            // returns null for this incident.
            var d = new Dictionary<string, object>
            {
                { "source", "Quametix" }, { "computer", Environment.MachineName },
                { "id", i.Id }, { "title", i.Title }, { "category", i.Category }, { "status", i.Status }, { "statusText", i.StatusText },
                { "kind", i.Kind }, { "origin", i.Source }, { "owner", i.Owner },
                { "detected", Iso(i.Detected) }, { "classified", Iso(i.Classified) }, { "initialSent", Iso(i.InitialSent) },
                { "intermediateSent", Iso(i.IntermediateSent) }, { "finalSent", Iso(i.FinalSent) }, { "closed", Iso(i.Closed) },
                { "major", i.IsMajor }, { "majorDecided", i.MajorDecided }, { "nextDue", i.NextDue }, { "overdue", i.Overdue },
                { "criteria", new Dictionary<string, object> {
                    { "criticalServices", i.CriticalServices }, { "maliciousAccess", i.MaliciousAccess }, { "clients", i.Clients },
                    { "reputation", i.Reputation }, { "duration", i.Duration }, { "spread", i.Spread }, { "dataLoss", i.DataLoss }, { "economic", i.Economic } } },
                { "impact", i.Impact }, { "rootCause", i.RootCause }, { "measures", i.Measures },
                { "timelineIntact", Incidents.Verify(i) == null },
                { "timeline", i.Timeline.Select(e => (object)new Dictionary<string, object> {
                    { "time", Iso(e.Time) }, { "who", e.Who }, { "text", e.Text }, { "hash", e.Hash } }).ToList() },
            };
            return Js.Serialize(d);
        }

        /// <summary>POSTs the JSON; null when the endpoint answered 2xx, otherwise the error.</summary>
        internal static string PostWeb(string json)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(WebUrl);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                // Requests that take longer than 30 s count as failures and stay queued.
                req.Timeout = 30000;
                req.UserAgent = "Quametix";
                string secret = WebSecret;
                // The header is added only when both its name and the secret are non-empty. The
                // secret goes out exactly as stored, so with the default "Authorization" it must
                // carry any scheme prefix itself.
                if (WebHeader.Length > 0 && secret.Length > 0) req.Headers[WebHeader] = secret;
                byte[] body = Encoding.UTF8.GetBytes(json);
                // The byte count, not the character count: "ä" takes 2 bytes in UTF-8.
                req.ContentLength = body.Length;
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                    return (int)resp.StatusCode >= 200 && (int)resp.StatusCode < 300 ? null : "HTTP " + (int)resp.StatusCode;
            }
            catch (WebException ex)
            {
                // HttpWebRequest throws on 4xx and 5xx, giving for example "HTTP 404 Not Found".
                // Timeouts and name or connection errors have no response and return the exception
                // message instead.
                var r = ex.Response as HttpWebResponse;
                return r != null ? "HTTP " + (int)r.StatusCode + " " + r.StatusDescription : ex.Message;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>The incident in short, with its report attached, to MailTo through the alert mail server.</summary>
        internal static string Mail(Incident i)
        {
            // Returned as an error, so Run keeps mail lines queued until a mail server is set up.
            if (!Alerts.MailConfigured) return "set up the mail server first: Security > Alerts";
            // The detection time is converted to local time for readers; the Next and Last entry
            // lines appear only when there is something to show.
            string body = i.Id + " - " + i.Title + "\r\nCategory: " + i.Category + "\r\nStatus: " + i.StatusText +
                "\r\nDetected: " + UtcTime.ToLocal(i.Detected).ToString("yyyy-MM-dd HH:mm") + "\r\nMajor: " + (i.IsMajor ? "yes" : "no") +
                (i.NextDue.Length > 0 ? "\r\nNext: " + i.NextDue + (i.Overdue ? " - OVERDUE" : "") : "") +
                (i.Timeline.Count > 0 ? "\r\nLast entry: " + i.Timeline[i.Timeline.Count - 1].Text : "") +
                "\r\n\r\nThe incident report is attached (open it in a browser).";
            // The report HTML goes as an attachment named "<id>-report.html"; SendTo's result is
            // passed on as this method's error text, with null meaning sent.
            return Alerts.SendTo(MailTo, "Incident " + i.Id + ": " + i.Title, body, Incidents.ReportHtml(i), i.Id + "-report.html");
        }

        // --- database: quametix_incidents (one row per incident) and quametix_incident_timeline ---

        static DbConnection OpenDb()
        {
            // Any kind other than "sqlserver" opens ODBC; callers check the kind first. Open
            // throws on failure, and every caller catches it.
            DbConnection c = DbKind == "sqlserver" ? (DbConnection)new SqlConnection(DbConnectionString) : new OdbcConnection(DbConnectionString);
            c.Open();
            return c;
        }

        static void EnsureTables(DbConnection c)
        {
            // SQL Server gets Unicode columns with unlimited text; ODBC gets plain VARCHAR capped
            // at 4000, for drivers without a MAX type.
            string text = c is SqlConnection ? "NVARCHAR(MAX)" : "VARCHAR(4000)", s = c is SqlConnection ? "NVARCHAR" : "VARCHAR";
            // The WHERE 1=0 probe returns no rows when the table exists. Any failure is taken as a
            // missing table, and if CREATE then fails as well, that exception reaches the caller.
            try { Exec(c, null, "SELECT COUNT(*) FROM quametix_incidents WHERE 1=0"); }
            catch
            {
                // Times are stored as 20-character ISO text, and the criteria as one
                // comma-separated list.
                Exec(c, null, "CREATE TABLE quametix_incidents (id " + s + "(40) NOT NULL PRIMARY KEY, computer " + s + "(100), title " + s + "(400), category " + s + "(100), " +
                        "status " + s + "(40), kind " + s + "(40), origin " + s + "(200), owner " + s + "(200), major INT, major_decided INT, " +
                        "detected " + s + "(20), classified " + s + "(20), initial_sent " + s + "(20), intermediate_sent " + s + "(20), " +
                        "final_sent " + s + "(20), closed " + s + "(20), next_due " + s + "(100), impact " + text + ", root_cause " + text + ", measures " + text + ", " +
                        "criteria " + s + "(200), updated " + s + "(20))");
            }
            try { Exec(c, null, "SELECT COUNT(*) FROM quametix_incident_timeline WHERE 1=0"); }
            catch
            {
                // The key is (incident_id, seq), and seq keeps the entries in timeline order.
                Exec(c, null, "CREATE TABLE quametix_incident_timeline (incident_id " + s + "(40) NOT NULL, seq INT NOT NULL, time " + s + "(20), who " + s + "(200), " +
                        "text " + text + ", hash " + s + "(64), PRIMARY KEY (incident_id, seq))");
            }
        }

        /// <summary>Replaces the incident's rows: the row itself and its whole timeline.</summary>
        internal static string WriteDb(Incident i)
        {
            try
            {
                using (var c = OpenDb())
                {
                    // Runs on every write, costing one probe query per table per send.
                    EnsureTables(c);
                    // Null entries are dropped when the list is joined: with only Clients and
                    // DataLoss set, the column reads "clients, data loss".
                    var crit = new[] { i.CriticalServices ? "critical services" : null, i.MaliciousAccess ? "malicious access" : null, i.Clients ? "clients" : null,
                        i.Reputation ? "reputation" : null, i.Duration ? "duration" : null, i.Spread ? "spread" : null, i.DataLoss ? "data loss" : null, i.Economic ? "economic" : null };
                    // A statement that throws leaves the transaction disposed without Commit,
                    // which rolls it back, so the incident's earlier rows stay in place.
                    using (var tx = c.BeginTransaction())
                    {
                        Func<string, object[], int> X = (sql, a) => Exec(c, tx, sql, a);
                        // Delete-then-insert replaces the rows instead of updating them, so
                        // sending the same incident twice leaves one copy.
                        X("DELETE FROM quametix_incident_timeline WHERE incident_id=?", new object[] { i.Id });
                        X("DELETE FROM quametix_incidents WHERE id=?", new object[] { i.Id });
                        // 22 placeholders match 22 values in order. The status column receives
                        // StatusText, and updated is the time of this write in UTC.
                        X("INSERT INTO quametix_incidents (id, computer, title, category, status, kind, origin, owner, major, major_decided, detected, classified, " +
                          "initial_sent, intermediate_sent, final_sent, closed, next_due, impact, root_cause, measures, criteria, updated) " +
                          "VALUES (?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)", new object[] {
                            i.Id, Environment.MachineName, i.Title, i.Category, i.StatusText, i.Kind, i.Source, i.Owner, i.IsMajor ? 1 : 0, i.MajorDecided ? 1 : 0,
                            Iso(i.Detected), Iso(i.Classified), Iso(i.InitialSent), Iso(i.IntermediateSent), Iso(i.FinalSent), Iso(i.Closed), i.NextDue,
                            i.Impact, i.RootCause, i.Measures, string.Join(", ", crit.Where(x => x != null).ToArray()), UtcTime.Iso(DateTime.UtcNow) });
                        for (int n = 0; n < i.Timeline.Count; n++)
                        {
                            var e = i.Timeline[n];
                            // seq is the entry's 1-based position, so entry n becomes seq n + 1.
                            X("INSERT INTO quametix_incident_timeline (incident_id, seq, time, who, text, hash) VALUES (?,?,?,?,?,?)",
                              new object[] { i.Id, n + 1, Iso(e.Time), e.Who, e.Text, e.Hash });
                        }
                        tx.Commit();
                    }
                }
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        static int Exec(DbConnection c, DbTransaction tx, string sql, params object[] args)
        {
            using (var cmd = c.CreateCommand())
            {
                // SqlClient takes named parameters, ODBC positional '?'
                int n = 0;
                // Each ? becomes @p0, @p1 and so on, in order, matching the names given below.
                // ODBC keeps the ? marks and binds the parameters by position.
                if (c is SqlConnection) sql = System.Text.RegularExpressions.Regex.Replace(sql, @"\?", m => "@p" + n++);
                cmd.CommandText = sql;
                cmd.Transaction = tx;
                for (int k = 0; k < args.Length; k++)
                {
                    var p = cmd.CreateParameter();
                    p.ParameterName = "@p" + k;
                    // A null parameter Value is not sent as SQL NULL, so DBNull stands in for it.
                    p.Value = args[k] ?? (object)DBNull.Value;
                    cmd.Parameters.Add(p);
                }
                return cmd.ExecuteNonQuery();
            }
        }

        // --- the dialog's test buttons ---

        static Incident TestIncident()
        {
            // The id is fixed, so every test uses "INC-TEST"; it goes through Incidents.Add under
            // the current Windows user.
            var i = new Incident { Id = "INC-TEST", Title = "Quametix test - please ignore", Category = "Other", Status = "closed",
                Source = "Quametix forwarding test", Detected = DateTime.UtcNow, Closed = DateTime.UtcNow };
            Incidents.Add(i, Environment.UserName, "Forwarding test");
            return i;
        }

        public static Task<string> TestWebAsync()
        {
            // Runs on the thread pool so the dialog is not blocked while the request waits up to
            // 30 s.
            return Task.Run(() =>
            {
                if (!WebOn) return "Enter the address first.";
                string err = PostWeb(Payload(TestIncident()));
                return err == null ? "OK - " + WebUrl + " accepted the test incident." : "FAILED: " + err;
            });
        }

        public static Task<string> TestMailAsync()
        {
            return Task.Run(() =>
            {
                if (!MailOn) return "Enter the address first.";
                string err = Mail(TestIncident());
                return err == null ? "OK - a test incident was sent to " + MailTo + "." : "FAILED: " + err;
            });
        }

        /// <summary>
        /// Checks the kind and the connection string separately to give a specific hint, then
        /// connects and creates any missing tables, without writing an incident.
        /// </summary>
        public static string TestDb()
        {
            if (DbKind != "sqlserver" && DbKind != "odbc") return "Choose the type first.";
            if (DbConnectionString.Length == 0) return "Enter the connection string first.";
            try
            {
                using (var c = OpenDb()) EnsureTables(c);
                return "OK - connected; the tables quametix_incidents and quametix_incident_timeline are ready.";
            }
            catch (Exception ex) { return "FAILED: " + ex.Message; }
        }
    }
}
