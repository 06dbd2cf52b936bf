/*
 * Wraps one native SQLite connection and writes CSV text. Every SQL call goes through Query, which
 * prepares, binds, steps and finalizes one statement under the connection lock; Exec, Insert and
 * Scalar all reuse it. LocalToUtc rewrites a timestamp column from local time to UTC in place. It
 * profiles the time zone's offsets over the data's range, fixes rows inside fall-back folds one at
 * a time, and shifts the rest with a single UPDATE. Csv collects rows in memory until ToString or
 * Save, and IEngine declares events and queries for a separate implementer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace WinFwView
{
    /// <summary>Thin P/Invoke layer over sqlite3.dll (UTF-16 API variants only, so .NET strings map directly).
    /// <para>Values are always bound (utf16); one connection, with a lock around every statement.</para></summary>
    internal sealed class Sqlite : IDisposable
    {
        private const string Dll = "sqlite3.dll";
        private const int OK = 0, ROW = 100, DONE = 101, T_NULL = 5;
        /// <summary>
        /// A destructor of -1 is SQLITE_TRANSIENT, so SQLite copies bound text at once; the
        /// marshalled UTF-16 buffer is released when the P/Invoke call returns.
        /// </summary>
        private static readonly IntPtr Transient = new IntPtr(-1);
        /// <summary>
        /// Guards _db and every statement. Monitor locks are reentrant, so Insert can hold the lock
        /// while it calls Query.
        /// </summary>
        private readonly object _lock = new object();
        private IntPtr _db;

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)] private static extern int sqlite3_open16([MarshalAs(UnmanagedType.LPWStr)] string file, out IntPtr db);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_close_v2(IntPtr db);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_busy_timeout(IntPtr db, int ms);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)] private static extern int sqlite3_prepare16_v2(IntPtr db, [MarshalAs(UnmanagedType.LPWStr)] string sql, int nBytes, out IntPtr stmt, IntPtr tail);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)] private static extern int sqlite3_bind_text16(IntPtr stmt, int i, [MarshalAs(UnmanagedType.LPWStr)] string v, int nBytes, IntPtr destructor);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_bind_int64(IntPtr stmt, int i, long v);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_bind_null(IntPtr stmt, int i);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_step(IntPtr stmt);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_finalize(IntPtr stmt);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_column_count(IntPtr stmt);
        /// <summary>
        /// The returned pointer belongs to SQLite and is valid only until the next step or
        /// finalize, so callers copy it at once with PtrToStringUni.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sqlite3_column_name16(IntPtr stmt, int i);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_column_type(IntPtr stmt, int i);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sqlite3_column_text16(IntPtr stmt, int i);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern long sqlite3_column_int64(IntPtr stmt, int i);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sqlite3_errmsg16(IntPtr db);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern long sqlite3_last_insert_rowid(IntPtr db);

        /// <summary>sqlite3.dll must sit next to the exe.</summary>
        public static void Check(string dir)
        {
            if (!File.Exists(Path.Combine(dir, Dll))) throw new Exception("sqlite3.dll is missing - it must be in the same folder as QuametixRelayer.exe (" + dir + ")");
        }

        public Sqlite(string file)
        {
            // Err reads the message through the handle that the failed open left in _db.
            if (sqlite3_open16(file, out _db) != OK) throw new Exception("cannot open database " + file + ": " + Err());
            // A locked database is retried for up to 5000 ms before a step returns SQLITE_BUSY,
            // which Query then throws.
            sqlite3_busy_timeout(_db, 5000);
            Exec("PRAGMA journal_mode=WAL");
            Exec("PRAGMA foreign_keys=ON");
        }

        public void Dispose()
        {
            // Zeroing the handle makes a second Dispose a no-op.
            lock (_lock) { if (_db != IntPtr.Zero) sqlite3_close_v2(_db); _db = IntPtr.Zero; }
        }

        private string Err()
        {
            try { return Marshal.PtrToStringUni(sqlite3_errmsg16(_db)); } catch { return "?"; }
        }

        /// <summary>SELECT/PRAGMA: each row -> a column-name-keyed dictionary.</summary>
        public List<Dictionary<string, object>> Query(string sql, params object[] args)
        {
            lock (_lock)
            {
                IntPtr stmt;
                // An nBytes of -1 makes SQLite read up to the terminator. If prepare fails, no
                // statement exists, so the exception is thrown before the try/finally.
                if (sqlite3_prepare16_v2(_db, sql, -1, out stmt, IntPtr.Zero) != OK) throw new Exception("SQL error: " + Err() + " in: " + sql);
                try
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        object a = args[i];
                        // SQLite parameter indexes are 1-based, hence i + 1. A bool binds as 1 or
                        // 0, int and long bind as int64, DateTime binds as invariant "yyyy-MM-dd
                        // HH:mm:ss" text, and any other type binds via ToString().
                        if (a == null) sqlite3_bind_null(stmt, i + 1);
                        else if (a is int || a is long || a is bool) sqlite3_bind_int64(stmt, i + 1, a is bool ? ((bool)a ? 1 : 0) : Convert.ToInt64(a));
                        else sqlite3_bind_text16(stmt, i + 1, a is DateTime ? ((DateTime)a).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : a.ToString(), -1, Transient);
                    }
                    var rows = new List<Dictionary<string, object>>();
                    int r;
                    while ((r = sqlite3_step(stmt)) == ROW)
                    {
                        // Keys ignore case, so row["C"] finds column "c". If two result columns
                        // share a name, the later one overwrites the earlier.
                        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        int n = sqlite3_column_count(stmt);
                        for (int c = 0; c < n; c++)
                        {
                            string name = Marshal.PtrToStringUni(sqlite3_column_name16(stmt, c));
                            int t = sqlite3_column_type(stmt, c);
                            // Only INTEGER columns come back as long. REAL, TEXT and BLOB values
                            // are all read through text16, so a REAL 1.5 arrives as the string
                            // "1.5".
                            row[name] = t == T_NULL ? null : (t == 1 ? (object)sqlite3_column_int64(stmt, c) : Marshal.PtrToStringUni(sqlite3_column_text16(stmt, c)));
                        }
                        rows.Add(row);
                    }
                    // Any step result other than DONE throws, for example BUSY after the timeout
                    // or a constraint failure; the finally block still finalizes the statement.
                    if (r != DONE) throw new Exception("SQL error: " + Err());
                    return rows;
                }
                finally { sqlite3_finalize(stmt); }
            }
        }

        /// <summary>For INSERT/UPDATE/DDL.</summary>
        public void Exec(string sql, params object[] args) { Query(sql, args); }

        public long Insert(string sql, params object[] args)
        {
            // Holding the lock across the statement and the rowid read stops another thread's
            // insert from landing in between.
            lock (_lock) { Query(sql, args); return sqlite3_last_insert_rowid(_db); }
        }

        public object Scalar(string sql, params object[] args)
        {
            var rows = Query(sql, args);
            // Gives the first value of the first row, or null when there are no rows or no
            // columns.
            return rows.Count > 0 && rows[0].Count > 0 ? new List<object>(rows[0].Values)[0] : null;
        }

        /// <summary>
        /// Shifts every <c>yyyy-MM-dd HH:MM:SS</c> value in <paramref name="col"/> from local time to UTC.
        /// Returns the number of rows considered; <paramref name="ambiguous"/> and <paramref name="firstPass"/>
        /// count the rows that fell into a fall-back fold and those resolved to its first pass.
        /// </summary>
        public int LocalToUtc(string table, string col, ref int ambiguous, ref int firstPass)
        {
            var inv = CultureInfo.InvariantCulture;
            // Normalises a value to "date time" form: characters 1–10, a space, then characters
            // 12–19 with dots turned into colons. For example, "…T14.05.30" becomes "… 14:05:30".
            string n = "(substr(" + col + ",1,10) || ' ' || replace(substr(" + col + ",12,8),'.',':'))"; // accept '.' as time separator
            // Only values of at least 19 characters are touched or counted.
            string like = "length(" + col + ") >= 19";
            // Fixed-width stamps sort lexically in chronological order, so MIN and MAX give the
            // real range.
            var rng = Query("SELECT MIN(" + n + ") AS a, MAX(" + n + ") AS b, COUNT(*) AS c FROM " + table + " WHERE " + like);
            long cnt = 0; object c; if (rng.Count > 0 && rng[0].TryGetValue("c", out c) && c != null) long.TryParse(c.ToString(), out cnt);
            DateTime lo, hi;
            // Returns 0 without changing anything when no rows qualify or when either bound fails
            // to parse.
            if (cnt == 0 || !DateTime.TryParseExact(Convert.ToString(rng[0]["a"]), "yyyy-MM-dd HH:mm:ss", inv, DateTimeStyles.None, out lo)
                         || !DateTime.TryParseExact(Convert.ToString(rng[0]["b"]), "yyyy-MM-dd HH:mm:ss", inv, DateTimeStyles.None, out hi)) return 0;

            Func<DateTime, string> sqlStamp = x => x.ToString("yyyy-MM-dd HH:mm:ss", inv);

            // Local-time offset profile at 15-minute resolution.
            // int.MinValue = ambiguous instant (clocks going back).
            var probes = new List<KeyValuePair<DateTime, int>>();
            TimeZoneInfo tz = TimeZoneInfo.Local;
            // Samples from the day before the minimum to two days after the maximum. An entry is
            // added only when the offset changes, so each entry marks the start of a run. For
            // example, runs at +60 then +120 give two entries, the second at the first quarter
            // hour showing +120.
            for (DateTime t = lo.Date.AddDays(-1), end = hi.Date.AddDays(2); t < end; t = t.AddMinutes(15))
            {
                int off = tz.IsAmbiguousTime(t) ? int.MinValue : (int)Math.Round(tz.GetUtcOffset(DateTime.SpecifyKind(t, DateTimeKind.Local)).TotalMinutes);
                if (probes.Count == 0 || probes[probes.Count - 1].Value != off) probes.Add(new KeyValuePair<DateTime, int>(t, off));
            }

            // First the rows inside an ambiguous fall-back fold, resolved one by one.
            var rid = new List<KeyValuePair<long, string>>();
            var stmts = new StringBuilder();
            var prm = new List<object>();
            for (int i = 0; i < probes.Count; i++)
            {
                if (probes[i].Value != int.MinValue) continue;
                // The ambiguous run spans [f, tt), ending where the next run starts or at the end
                // of the window. The matching NOT clause keeps these rows out of the bulk UPDATE.
                string f = sqlStamp(probes[i].Key), tt = i + 1 < probes.Count ? sqlStamp(probes[i + 1].Key) : sqlStamp(hi.Date.AddDays(2));
                stmts.Append(" AND NOT (" + n + " >= ? AND " + n + " < ?)"); prm.Add(f); prm.Add(tt);
                DateTime first = DateTime.MaxValue;
                // Rows are read newest rowid first, so `first` holds the earliest wall time among
                // rows inserted after the current one.
                foreach (var r in Query("SELECT rowid AS rid, " + col + " AS v, " + n + " AS w FROM " + table + " WHERE " + like + " AND " + n + " >= ? AND " + n + " < ? ORDER BY rowid DESC", f, tt))
                {
                    DateTime wall;
                    if (!DateTime.TryParseExact(Convert.ToString(r["w"]), "yyyy-MM-dd HH:mm:ss", inv, DateTimeStyles.None, out wall)) continue;
                    // A later-inserted row with a wall time more than a minute earlier means the
                    // clock has since gone back, so this row belongs to the first pass. For
                    // example, rowid 11 at 02:10 is processed first with first=Max, so it takes
                    // the smaller offset. Rowid 10 at 02:40 then sees 02:10 < 02:39, so it takes
                    // the larger offset.
                    bool pickFirst = first < wall.AddSeconds(-60);
                    if (wall < first) first = wall;
                    TimeSpan later = TimeSpan.MinValue, earlier = TimeSpan.MaxValue;
                    // `later` ends up as the larger of the fold's offsets and `earlier` as the
                    // smaller; UTC is the wall time minus the chosen offset.
                    foreach (TimeSpan o in tz.GetAmbiguousTimeOffsets(wall)) { if (o > later) later = o; if (o < earlier) earlier = o; }
                    DateTime utc = wall - (pickFirst ? later : earlier);
                    string v = Convert.ToString(r["v"]);
                    // Keeps a 'T' separator when the original had one at index 10; otherwise the
                    // result uses a space.
                    rid.Add(new KeyValuePair<long, string>(Convert.ToInt64(r["rid"]), utc.ToString(v.Length > 10 && v[10] == 'T' ? "yyyy-MM-dd'T'HH:mm:ss" : "yyyy-MM-dd HH:mm:ss", inv)));
                    // The counters are only incremented, never reset, so they add up across calls.
                    ambiguous++; if (pickFirst) firstPass++;
                }
            }

            // Then one *set-based* UPDATE: a CASE keyed on the wall instant gives every unambiguous
            // row its own UTC; the ambiguous ranges are excluded, COALESCE keeps values that don't parse.
            Func<int, string> shiftExpr = mins => {
                // The offset is negated and always signed: +60 gives '-60 minutes', and 0 gives
                // '+0 minutes'.
                string mod = "'" + (-mins).ToString("+0;-0", inv) + " minutes'";
                return "CASE WHEN substr(" + col + ",11,1)='T' THEN strftime('%Y-%m-%dT%H:%M:%S', " + n + ", " + mod + ") ELSE strftime('%Y-%m-%d %H:%M:%S', " + n + ", " + mod + ") END";
            };
            var cs = new StringBuilder(); var pr = new List<object>(); int last = 0;
            // WHEN clauses go in ascending run order, so the first one whose next-run start
            // exceeds the value picks its run's offset. The last unambiguous run has no upper
            // bound and becomes the ELSE.
            for (int i = 0; i < probes.Count; i++)
            {
                if (probes[i].Value == int.MinValue) continue;
                last = probes[i].Value;
                if (i + 1 < probes.Count) { cs.Append(" WHEN " + n + " < ? THEN " + shiftExpr(probes[i].Value)); pr.Add(sqlStamp(probes[i + 1].Key)); }
            }
            string expr = cs.Length > 0 ? "CASE" + cs + " ELSE " + shiftExpr(last) + " END" : shiftExpr(last);
            // The CASE placeholders come before the WHERE exclusions in the SQL text, so their
            // values go first as well.
            pr.AddRange(prm);
            Exec("UPDATE " + table + " SET " + col + " = COALESCE(" + expr + ", " + col + ") WHERE " + like + stmts, pr.ToArray());
            // These rows were excluded from the bulk UPDATE, so each is shifted exactly once.
            foreach (var r in rid) Exec("UPDATE " + table + " SET " + col + "=? WHERE rowid=?", r.Value, r.Key);
            // The count covers every row that passed the length test, including rows whose text
            // did not parse and were left as they were.
            return (int)cnt;
        }
    }

    /// <summary>Minimal UTF-8 CSV writer (locale list separator, unless it clashes with the decimal mark).</summary>
    internal sealed class Csv
    {
        public readonly string Sep;
        private readonly StringBuilder _sb = new StringBuilder();
        private readonly CultureInfo _c = CultureInfo.CurrentCulture;

        public Csv()
        {
            string s = _c.TextInfo.ListSeparator;
            // Uses the culture's list separator only if it is a single character different from
            // the decimal mark. Otherwise it uses ";" when the decimal mark is "," and "," in all
            // other cases. For example, a list separator of "," with a decimal "," gives ";".
            Sep = !string.IsNullOrEmpty(s) && s.Length <= 1 && s != _c.NumberFormat.NumberDecimalSeparator ? s : (_c.NumberFormat.NumberDecimalSeparator == "," ? ";" : ",");
        }

        public Csv Row(params object[] cells)
        {
            // Each record ends with CRLF.
            _sb.Append(string.Join(Sep, cells.Select(Cell).ToArray())).Append("\r\n");
            return this;
        }

        private string Cell(object v)
        {
            if (v == null || v is DBNull) return "";
            // DateTime.MinValue is written empty, and a value at exactly midnight is written as
            // the date alone.
            if (v is DateTime) { var d = (DateTime)v; return d == DateTime.MinValue ? "" : d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
            if (v is bool) return (bool)v ? "1" : "0";
            if (v is int || v is long || v is short) return Convert.ToInt64(v).ToString(_c);
            // Floating values are rounded to at most two decimals with the culture's decimal mark,
            // which the constructor keeps distinct from Sep. For example, 3.14159 is written as
            // "3.14" or "3,14".
            if (v is double || v is decimal || v is float) return Convert.ToDecimal(v).ToString("0.##", _c);
            // Line breaks become spaces so a record stays on one line, and embedded quotes are
            // doubled inside the quoted cell.
            string s = v.ToString().Replace("\r", " ").Replace("\n", " ");
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        public override string ToString() { return _sb.ToString(); }

        /// <summary>
        /// The file is overwritten, and a UTF-8 byte-order mark precedes the text.
        /// </summary>
        public void Save(string file) { File.WriteAllText(file, _sb.ToString(), new UTF8Encoding(true)); }

        /// <summary>Numeric strings become decimals so they are written as numbers.</summary>
        public static object Num(object v)
        {
            if (v == null) return null; decimal d;
            // NumberStyles.Any with the invariant culture also accepts group separators, currency
            // symbols, parentheses and exponents, so "1,234" becomes 1234. Text that does not
            // parse comes back as a string, and null stays null.
            return decimal.TryParse(v.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? (object)d : (object)v.ToString();
        }
    }

    /// <summary>
    /// Declares the events an engine raises, the probe statistics it reports, and the calls that
    /// clear session state or reload stored data.
    /// </summary>
    public interface IEngine
    {
        event System.Action<ScanInfo> ScanDetected;
        event System.Action<LoginFailure> LoginFailed;
        event System.Action<FirewallChange> FirewallChanged;
        void Observe(FwEvent fe);
        /// <summary>Human-readable description of what touched the host in the last N minutes.</summary>
        string ProbeSummary(int minutes, bool forAi);
        /// <summary>How many probes in the last N minutes; <paramref name="sources"/> = how many different sources.</summary>
        int ProbeCount(int minutes, out int sources);
        /// <summary>Forget the open remote sessions.</summary>
        void ForgetSessions();
        /// <summary>Drop in-memory session state for one source.</summary>
        void Forget(string ip);
        bool IsRemote { get; }
        List<string> WebStatus { get; }
        /// <summary>Read the stored data again (the service may have written it meanwhile).</summary>
        void ReloadData();
    }
}
