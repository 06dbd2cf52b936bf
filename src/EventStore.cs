using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace WinFwView
{
    // The event history (SQLite, events.db under %ProgramData%\Quametix): one row per anomaly in events, and
    // daily counters. The engine's writer thread batches the rows; reports, the overview and the MCP read them.
    //   events(t = UTC "yyyy-MM-dd HH:mm:ss", day = local "yyyy-MM-dd", kind, ip, port, service, user, detail,
    //          action, banned 0/1, severity)
    //   counters(name, day, n)
    public static class EventStore
    {
        /// <summary>
        /// Guards _pending, _counts, _ready, _all and the start of _writer.
        /// </summary>
        static readonly object _lock = new object();
        /// <summary>
        /// Each row holds the values in the INSERT column order used by Flush.
        /// </summary>
        static readonly List<object[]> _pending = new List<object[]>();
        /// <summary>
        /// Key is name + tab + day; Flush splits it at the tab again.
        /// </summary>
        static readonly Dictionary<string, long> _counts = new Dictionary<string, long>();
        static Thread _writer;
        static Action<string> _log = s => { };
        /// <summary>
        /// MinValue, so the writer's first pass prunes.
        /// </summary>
        static DateTime _pruned = DateTime.MinValue;
        static string _ready;                  // the file whose tables are known to exist
        static string _error = "";
        static string _dbFile;

        /// <summary>
        /// One connection per thread; _all lists every open one.
        /// </summary>
        [ThreadStatic] static Sqlite _conn;
        static readonly List<Sqlite> _all = new List<Sqlite>();

        public static string DbFile { get { return _dbFile ?? Path.Combine(EngineSettings.AppDir, "events.db"); } }
        /// <summary>
        /// Opens first, so the text reflects this thread's attempt to open.
        /// </summary>
        public static string Error { get { Open(); return _error; } }
        public static bool Available { get { return Open() != null; } }

        // how long rows are kept
        public static int HistoryMonths
        {
            // Reads as at least one month; 13 when unset.
            get { return Math.Max(1, EngineSettings.Int("HistoryMonths", 13)); }
            set { EngineSettings.Set("HistoryMonths", Math.Max(1, value)); }
        }

        // one line for the Reports page
        public static string State
        {
            get
            {
                if (!Available) return "not available" + (_error.Length > 0 ? " (" + _error + ")" : "");
                try
                {
                    // Long() accepts whatever type the driver returns for COUNT.
                    long n = Long(Query("SELECT COUNT(*) AS n FROM events").Select(r => r["n"]).FirstOrDefault());
                    string first = Query("SELECT MIN(t) AS f FROM events").Select(r => r["f"] as string).FirstOrDefault();
                    long size = 0; try { size = new FileInfo(DbFile).Length; } catch { }
                    // MIN(t) is the oldest row because the UTC text sorts in time order; the date
                    // part is taken after conversion to local time.
                    return n.ToString("N0") + " events" + (string.IsNullOrEmpty(first) ? "" : " since " + Shown(first).Split(' ')[0])
                        + ", kept " + HistoryMonths + " months, " + (size / 1024).ToString("N0") + " KB - " + DbFile;
                }
                catch (Exception ex) { return "error: " + ex.Message; }
            }
        }

        // this thread's connection, opened on first use (null when SQLite is not available)
        static Sqlite Open()
        {
            // A failed open is not cached, so the next call tries again.
            if (_conn != null) return _conn;
            try
            {
                string file = DbFile;
                var db = new Sqlite(file);
                lock (_lock)
                {
                    // The schema statements run once per file per process, and again if DbFile
                    // names another file.
                    if (_ready != file)
                    {
                        db.Exec("CREATE TABLE IF NOT EXISTS events (t TEXT NOT NULL, day TEXT NOT NULL, kind TEXT NOT NULL, ip TEXT NOT NULL DEFAULT '', port INTEGER NOT NULL DEFAULT 0, service TEXT NOT NULL DEFAULT '', user TEXT NOT NULL DEFAULT '', detail TEXT NOT NULL DEFAULT '', action TEXT NOT NULL DEFAULT '', banned INTEGER NOT NULL DEFAULT 0, severity INTEGER NOT NULL DEFAULT 0)");
                        db.Exec("CREATE INDEX IF NOT EXISTS events_t ON events(t)");
                        db.Exec("CREATE INDEX IF NOT EXISTS events_kind ON events(kind, t)");
                        db.Exec("CREATE TABLE IF NOT EXISTS counters (name TEXT NOT NULL, day TEXT NOT NULL, n INTEGER NOT NULL DEFAULT 0, PRIMARY KEY(name, day))");
                        _ready = file;
                    }
                    _error = "";
                    _all.Add(db);
                }
                _conn = db;
                return db;
            }
            catch (Exception ex)
            {
                // Both exception types mean the native sqlite3 library could not be loaded; they
                // are reported in plain words.
                _error = ex is DllNotFoundException || ex is EntryPointNotFoundException ? "sqlite3 library not found" : ex.Message;
                return null;
            }
        }

        // closes this thread's connection (a worker thread on its way out)
        public static void CloseThread()
        {
            Sqlite c = _conn;
            // Cleared before disposing, so a later call on this thread opens a fresh connection.
            _conn = null;
            if (c == null) return;
            lock (_lock) _all.Remove(c);
            c.Dispose();
        }

        public static List<Dictionary<string, object>> Query(string sql, params object[] args)
        {
            Sqlite db = Open();
            // Empty list without a database, so callers need not check Available.
            if (db == null) return new List<Dictionary<string, object>>();
            return db.Query(sql, args ?? new object[0]);
        }

        // records one event; the writer thread stores it within seconds (at once when no writer runs here)
        public static void Add(string kind, string ip, int port, string service, string user, string detail, string action, bool banned,
                               int severity = 0, bool mine = true)
        {
            // The time is taken here, not at writing, so rows that wait up to 5 s in the queue
            // keep their own moment.
            DateTime now = DateTime.UtcNow;
            // Null texts become "", matching the NOT NULL columns.
            var row = new object[] { Stamp(now), Day(now), kind ?? "", ip ?? "", port, service ?? "", user ?? "", detail ?? "", action ?? "", banned ? 1 : 0, severity };
            lock (_lock) _pending.Add(row);
            // not the writer's own bookkeeping, or no writer in this process: write it now
            if (!mine || _writer == null) Flush();
        }

        // adds n to today's counter
        public static void Count(string name, long n)
        {
            // The day is fixed when counted, so a batch written after midnight still adds to the
            // day it happened on.
            string key = name + "\t" + Day(DateTime.UtcNow);
            lock (_lock) { long v; _counts.TryGetValue(key, out v); _counts[key] = v + n; }
            if (_writer == null) Flush();
        }

        // writes what is waiting
        public static void Flush()
        {
            List<object[]> rows;
            Dictionary<string, long> counts;
            lock (_lock)
            {
                // Nothing waiting: no connection is opened.
                if (_pending.Count == 0 && _counts.Count == 0) return;
                // The queues are swapped out under the lock, so Add and Count are not held up
                // while SQLite writes.
                rows = _pending.ToList(); _pending.Clear();
                counts = new Dictionary<string, long>(_counts); _counts.Clear();
            }
            Sqlite db = Open();
            if (db == null) return;
            try
            {
                // One transaction per batch: all rows and counters commit together or are rolled
                // back together.
                db.Exec("BEGIN");
                try
                {
                    foreach (object[] r in rows)
                        db.Exec("INSERT INTO events (t, day, kind, ip, port, service, user, detail, action, banned, severity) VALUES (?,?,?,?,?,?,?,?,?,?,?)", r);
                    foreach (var kv in counts)
                    {
                        string[] k = kv.Key.Split('\t');
                        // Creates the day's row at 0 if it is missing, so the UPDATE below always
                        // has a row to add to.
                        db.Exec("INSERT OR IGNORE INTO counters (name, day, n) VALUES (?,?,0)", k[0], k[1]);
                        db.Exec("UPDATE counters SET n = n + ? WHERE name=? AND day=?", kv.Value, k[0], k[1]);
                    }
                    db.Exec("COMMIT");
                }
                catch { try { db.Exec("ROLLBACK"); } catch { } throw; }
            }
            catch (Exception ex) { _error = ex.Message; _log("history: " + ex.Message); }
        }

        // the engine's writer: stores the queue every 5 seconds and drops rows older than HistoryMonths once a day
        public static void StartWriter(Action<string> log)
        {
            // Only one writer per process; a later call only replaces the log callback.
            lock (_lock)
            {
                if (log != null) _log = log;
                if (_writer != null) return;
                _writer = new Thread(delegate ()
                {
                    while (true)
                    {
                        // Sleeps first, so the first flush comes 5 s after start.
                        Thread.Sleep(5000);
                        // Exceptions are swallowed so the loop never ends; Prune runs on this
                        // thread and uses its connection.
                        try { Flush(); if ((DateTime.UtcNow - _pruned).TotalHours >= 24) Prune(); } catch { }
                    }
                }) { IsBackground = true, Name = "Quametix history" };
                _writer.Start();
            }
            if (!Available) _log("history not available: " + _error);
        }

        static void Prune()
        {
            // Stamped before deleting, so a failing prune is tried again the next day, not every 5
            // s.
            _pruned = DateTime.UtcNow;
            // With 13 months, rows stamped before this moment 13 months ago go; events compare by
            // t, counters by day text.
            DateTime cut = DateTime.UtcNow.AddMonths(-HistoryMonths);
            Sqlite db = Open();
            if (db == null) return;
            db.Exec("DELETE FROM events WHERE t < ?", Stamp(cut));
            db.Exec("DELETE FROM counters WHERE day < ?", Day(cut));
        }

        // ---- the stored forms ----

        // an instant as stored in events.t (UTC text: sorts and compares as text)
        public static string Stamp(DateTime t) { return UtcTime.Db(t); }
        static string Day(DateTime utc) { return UtcTime.DayLabel(utc); }

        // a stored t back as local time (MinValue when it does not parse)
        public static DateTime When(object v)
        {
            DateTime d;
            // The text must match the format exactly and is read as UTC; anything else gives
            // MinValue.
            if (v == null || !DateTime.TryParseExact(v.ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d)) return DateTime.MinValue;
            return UtcTime.ToLocal(DateTime.SpecifyKind(d, DateTimeKind.Utc));
        }

        // a stored t as the window shows it (local time)
        public static string Shown(object v)
        {
            DateTime d = When(v);
            // Text that does not parse is shown as it is.
            return d == DateTime.MinValue ? (v == null ? "" : v.ToString()) : d.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        // a column value as a number (null and text that is no number = 0)
        public static long Long(object v)
        {
            if (v == null || v is DBNull) return 0;
            // Text numbers go through long first; decimals are truncated, "12.9" -> 12.
            if (v is long) return (long)v;
            long n; double d;
            if (long.TryParse(v.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
            return double.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (long)d : 0;
        }
    }
}
