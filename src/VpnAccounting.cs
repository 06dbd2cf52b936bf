/*
 * Tails the RRAS/NPS accounting logs and turns each line into a Rec, keeping the latest record per
 * user plus capped lists of accepted and rejected sign-ins. Every public read (Accepts, Rejects,
 * LastFor, LastLogons) first calls Refresh, which, under one lock, reads only the bytes added
 * since the last call, tracked by the current file name and byte offset. Each line is split as CSV
 * and classified as IAS or database-compatible format. It is then mapped to a Rec and passed to
 * Store, which removes duplicate accepts and merges fields into the per-user record. Read and
 * parse errors are swallowed, so callers simply see fewer records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace WinFwView
{
    // RRAS / NPS accounting: reads the IN*.log files from %SYSTEMROOT%\System32\LogFiles and keeps,
    // per user, the latest record as well as the accepted and rejected sign-ins.
    // A missing directory is not a fault: then simply no record is available.
    internal static class VpnAccounting
    {
        /// <summary>
        /// Resolves to the LogFiles folder under the system directory, typically
        /// C:\Windows\System32\LogFiles.
        /// </summary>
        private static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "LogFiles"); } }

        /// <summary>
        /// One parsed log line. String fields are empty rather than null when absent, and Time is
        /// DateTime.MinValue when the date cannot be parsed. Store may fill Calling, VpnIp, Device
        /// and Auth from the user's previous record.
        /// </summary>
        public sealed class Rec
        {
            public DateTime Time;
            public int Type;          // 1 request, 2 accept, 3 reject, 4 accounting
            public int Status;        // Acct-Status-Type: 1 start, 2 stop, 3 interim
            public string User;
            public string Calling;
            public string VpnIp;
            public string Device;
            public string Auth;
        }

        /// <summary>
        /// Guards the collections and the read position; ReadFile, Add and Store run only inside
        /// Refresh while this lock is held.
        /// </summary>
        private static readonly object _lock = new object();
        // per user: the latest registered record
        private static readonly Dictionary<string, Rec> _lastByUser = new Dictionary<string, Rec>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rejects and accepts are capped at 1000 entries each, with the oldest dropped first.
        /// </summary>
        private static readonly List<Rec> _rejects = new List<Rec>();
        private static readonly List<Rec> _accepts = new List<Rec>();
        /// <summary>
        /// _file is the log currently being tailed and _pos the byte offset where its next read
        /// starts; only Refresh changes them.
        /// </summary>
        private static string _file;
        private static long _pos;

        /// <summary>
        /// Returns a copy, so callers can enumerate it while later refreshes add records.
        /// </summary>
        public static List<Rec> Accepts { get { Refresh(); lock (_lock) return _accepts.ToList(); } }

        public static bool Available
        {
            // Any exception, such as access denied on the folder, is reported as false rather than
            // thrown.
            get { try { return Directory.Exists(Dir) && Directory.GetFiles(Dir, "IN*.log").Length > 0; } catch { return false; } }
        }

        public static Rec LastFor(string user)
        {
            Refresh();
            Rec r;
            if (string.IsNullOrEmpty(user)) return null;
            lock (_lock)
            {
                if (_lastByUser.TryGetValue(user, out r)) return r;
                var a = user.IndexOf('@');
                // a > 0 skips names that start with '@', which would yield an empty key.
                if (a > 0 && _lastByUser.TryGetValue(user.Substring(0, a), out r)) return r;
                var b = user.IndexOf('\\');
                if (b >= 0 && _lastByUser.TryGetValue(user.Substring(b + 1), out r)) return r;
            }
            return null;
        }

        // the latest file — and, ONLY for the first reading, the preceding one as well.
        public static void Refresh()
        {
            lock (_lock)
            {
                List<string> files;
                try
                {
                    // Files are sorted by name, and the last one is treated as the current log.
                    files = Directory.GetFiles(Dir, "IN*.log").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
                    if (files.Count == 0) return;
                    // Only on the very first call (_file still null) is the previous file read in
                    // full, so recent history is available; it is never read again later.
                    if (_file == null && files.Count > 1) ReadFile(files[files.Count - 2], 0);
                    var cur = files[files.Count - 1];
                    // A different name means a new log, so reading restarts at byte 0 of that
                    // file.
                    if (cur != _file) { _file = cur; _pos = 0; }
                    _pos = ReadFile(cur, _pos);
                }
                catch { }
            }
        }

        private static long ReadFile(string path, long from)
        {
            // The share flags let the file be opened while another process is still writing to it
            // or deleting it.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // A file shorter than the saved offset has been truncated or replaced, so it is
                // read again from the start.
                if (fs.Length < from) from = 0;
                fs.Seek(from, SeekOrigin.Begin);
                using (var sr = new StreamReader(fs, Encoding.Default))
                {
                    string l;
                    while ((l = sr.ReadLine()) != null)
                    {
                        // A malformed line is skipped without stopping the rest of the file.
                        try { Add(Split(l)); }
                        catch { }
                    }
                    // The returned length becomes the next offset; after reading a 4096-byte file,
                    // the next Refresh seeks to 4096 and sees only lines appended since.
                    return fs.Length;
                }
            }
        }

        /// <summary>
        /// The count check protects IsIasFormat, which indexes field 6.
        /// </summary>
        private static void Add(List<string> f)
        {
            // IAS format (address first, then attribute/value pairs), otherwise the database-compatible format
            if (f.Count >= 8 && IsIasFormat(f)) AddIas(f); else AddDb(f);
        }

        private static bool IsIasFormat(List<string> f)
        {
            IPAddress ip;
            int t;
            // IAS lines start with an IP address, have a numeric attribute id at field 6 and an
            // even number of fields after the six fixed ones. Database lines start with a server
            // name such as 'RASSRV', so they fail the first test.
            return IPAddress.TryParse(f[0], out ip) && int.TryParse(f[6], out t) && (f.Count - 6) % 2 == 0;
        }

        // field 0 = NAS address, 1 = user, 2 = date, 3 = time, 4 = service, 5 = computer;
        // then attribute-number/value pairs: 4136 = packet type, 31 = Calling-Station-Id,
        // 8 = Framed-IP-Address, 40 = Acct-Status-Type, 4127 = authentication type.
        private static void AddIas(List<string> f)
        {
            // For a repeated attribute, the first value wins; non-numeric ids are ignored.
            var attr = new Dictionary<int, string>();
            for (var i = 6; i + 1 < f.Count; i += 2)
            {
                int k;
                if (int.TryParse(f[i], out k) && !attr.ContainsKey(k)) attr[k] = f[i + 1];
            }
            // Absent ids give "", which ToInt turns into 0 and AuthType into "".
            Func<int, string> g = k => attr.ContainsKey(k) ? attr[k] : "";
            // Attribute 4155 text, when present, takes precedence over the numeric 4127 code. No
            // device attribute is read, so Device stays empty.
            Store(new Rec
            {
                Type = ToInt(g(4136)),
                User = f[1],
                Time = When(f[2], f[3]),
                Calling = g(31),
                VpnIp = g(8),
                Status = ToInt(g(40)),
                Auth = g(4155).Length > 0 ? g(4155) : AuthType(g(4127)),
                Device = ""
            });
        }

        private static void AddDb(List<string> f)
        {
            // Lines with fewer than 9 fields, a non-numeric packet type in field 4 or an empty
            // user in field 5 are dropped.
            if (f.Count < 9) return;
            int type;
            if (!int.TryParse(f[4], out type)) return;
            var user = f[5];
            if (string.IsNullOrEmpty(user)) return;
            // Optional columns are read only when the line is long enough: auth text at 30,
            // otherwise the code at 23; status at 31; device at 64. In the SelfTest sample, field
            // 10 yields VpnIp 192.168.11.104.
            var r = new Rec
            {
                Type = type,
                User = user,
                Time = When(f[2], f[3]),
                Calling = f[8],                              // Calling-Station-Id
                VpnIp = f.Count > 10 ? f[10] : "",           // Framed-IP-Address
                Auth = f.Count > 30 && f[30].Length > 0 ? f[30]
                     : f.Count > 23 ? AuthType(f[23]) : "",
                Status = f.Count > 31 ? ToInt(f[31]) : 0,
                Device = f.Count > 64 ? Device(f[64]) : ""
            };
            Store(r);
        }

        private static void Store(Rec r)
        {
            if (string.IsNullOrEmpty(r.User)) return;
            var user = r.User;
            // Rejects go only to _rejects and never change the per-user latest record.
            if (r.Type == 3)
            {
                _rejects.Add(r);
                if (_rejects.Count > 1000) _rejects.RemoveAt(0);
                return;
            }
            // an accept (or an accounting start) counts once per connection
            if ((r.Type == 2 || (r.Type == 4 && r.Status == 1)) && !string.IsNullOrEmpty(r.Calling)
                && !_accepts.Any(x => x.User == r.User && x.Calling == r.Calling && Math.Abs((x.Time - r.Time).TotalMinutes) < 2))
            {
                // Deduplication requires the same user (compared case-sensitively) and calling
                // station within 2 minutes. For example, an accept at 17:17:46 followed by an
                // accounting start at 17:17:47 from the same address is kept once. A record
                // without a Calling-Station-Id is never counted.
                _accepts.Add(r);
                if (_accepts.Count > 1000) _accepts.RemoveAt(0);
            }
            Rec prev;
            _lastByUser.TryGetValue(user, out prev);
            // True when prev is less than a minute older than r, or newer than it. For example,
            // prev at 17:17:46 and r at 17:17:47 are treated as the same sign-in.
            if (prev != null && prev.Time > r.Time.AddMinutes(-1))
            {
                // later records of the same sign-in may lack fields: keep the earlier values
                if (string.IsNullOrEmpty(r.Calling)) r.Calling = prev.Calling;
                if (string.IsNullOrEmpty(r.VpnIp)) r.VpnIp = prev.VpnIp;
                if (string.IsNullOrEmpty(r.Device)) r.Device = prev.Device;
                if (string.IsNullOrEmpty(r.Auth)) r.Auth = prev.Auth;
            }
            // After the merge, a record still lacking a calling station does not replace an
            // existing one; a user's first record is stored regardless.
            if (string.IsNullOrEmpty(r.Calling) && prev != null) return;
            // The last line processed wins, in read order; times are not compared here.
            _lastByUser[user] = r;
        }

        /// <summary>
        /// Maps the numeric authentication code to a label. Unknown, empty or null codes give "",
        /// so the caller's Auth stays empty.
        /// </summary>
        private static string AuthType(string v)
        {
            switch ((v ?? "").Trim())
            {
                case "1": return "PAP (unencrypted!)";
                case "2": return "CHAP";
                case "3": return "MS-CHAP v1";
                case "4": return "MS-CHAP v2";
                case "5": return "EAP";
                case "7": return "none";
                case "8": return "extension";
                case "11": return "PEAP";
                default: return "";
            }
        }

        // last accepted VPN sign-in per account name (domain prefix and UPN suffix stripped)
        public static Dictionary<string, DateTime> LastLogons()
        {
            var d = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in Accepts)
            {
                var u = r.User ?? "";
                var i = u.IndexOf('\\');
                if (i >= 0) u = u.Substring(i + 1);
                var j = u.IndexOf('@');
                // j > 0 leaves a name that starts with '@' untouched.
                if (j > 0) u = u.Substring(0, j);
                DateTime p;
                if (!d.TryGetValue(u, out p) || r.Time > p) d[u] = r.Time;
            }
            return d;
        }

        // rejections read so far
        public static List<Rec> Rejects { get { Refresh(); lock (_lock) return _rejects.ToList(); } }

        // "MSRAS-0-DESKTOP-SAMPLE1" → "DESKTOP-SAMPLE1"
        private static string Device(string v)
        {
            if (string.IsNullOrEmpty(v)) return "";
            if (v.StartsWith("MSRAS-", StringComparison.OrdinalIgnoreCase))
            {
                // Searching from index 6 skips the 'MSRAS-' prefix and finds the dash after the
                // next token. For 'MSRAS-0-DESKTOP-SAMPLE1' that dash is at index 7, leaving
                // 'DESKTOP-SAMPLE1'; without such a dash, the value is returned unchanged.
                var i = v.IndexOf('-', 6);
                if (i > 0) return v.Substring(i + 1);
            }
            return v;
        }

        /// <summary>
        /// Empty or non-numeric text maps to 0.
        /// </summary>
        private static int ToInt(string s) { int v; return int.TryParse(s, out v) ? v : 0; }

        // dates are written as "MM/dd/yyyy" or in the local form, e.g. "dd.MM.yyyy"
        private static DateTime When(string d, string t)
        {
            DateTime v;
            // Order matters for ambiguous dates: '03/04/2026' matches MM/dd/yyyy first and reads
            // as 4 March. The dd/MM/yyyy entry only catches days above 12, such as '21/10/2026'.
            string[] fmts = { "MM/dd/yyyy HH:mm:ss", "M/d/yyyy H:mm:ss", "dd.MM.yyyy HH:mm:ss", "d.M.yyyy H:mm:ss",
                              "yyyy-MM-dd HH:mm:ss", "dd/MM/yyyy HH:mm:ss" };
            foreach (var fmt in fmts)
                if (DateTime.TryParseExact(d + " " + t, fmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out v)) return v;
            // The fallback uses the current culture; a date that still cannot be parsed becomes
            // DateTime.MinValue.
            return DateTime.TryParse(d + " " + t, out v) ? v : DateTime.MinValue;
        }

        /// <summary>
        /// Splits on commas outside double quotes and drops the quote characters, so '"a,b",c'
        /// gives 'a,b' and 'c'.
        /// </summary>
        private static List<string> Split(string line)
        {
            var r = new List<string>();
            var sb = new StringBuilder();
            var q = false;
            foreach (var ch in line)
            {
                if (ch == '"') q = !q;
                else if (ch == ',' && !q) { r.Add(sb.ToString()); sb.Length = 0; }
                else sb.Append(ch);
            }
            // The final field is always added, so an empty line yields one empty field and 'a,'
            // yields two fields.
            r.Add(sb.ToString());
            return r;
        }

        // checks the field positions of the database format, the date formats and the format detection
        internal static List<string> SelfTest()
        {
            // Collects a description of each failed check; an empty list means all checks passed.
            var miss = new List<string>();
            var l = Split("\"RASSRV\",\"RAS\",10/21/2026,17:17:47,4,\"j.sample@customer.example\",,\"203.0.113.10\",\"203.0.113.20\",,\"192.168.11.104\",\"RASSRV\",\"192.168.10.1\",12,,\"192.168.10.1\",\"RASSRV\",1792595867,,5,,1,2,,0,\"311 1 192.168.10.1 06/30/2026 21:59:07 137\",,,,,,1,,138,3,,,\"225\",1,,3,1,\"203.0.113.20\",\"203.0.113.10\",,,,,,\"MSRASV5.20\",311,,\"0x0153414\",4,,\"Microsoft Routing and Remote Access Service Policy\",1,,,\"MSRAS-0-DESKTOP-SAMPLE1\",\"MSRASV5.20\"");
            if (l.Count < 9 || l[5] != "j.sample@customer.example" || l[8] != "203.0.113.20" || l[10] != "192.168.11.104")
                miss.Add("accounting record fields at wrong positions");
            if (When("10/21/2026", "17:17:47") != new DateTime(2026, 10, 21, 17, 17, 47)) miss.Add("date MM/dd/yyyy");
            if (When("21.10.2026", "17:17:47") != new DateTime(2026, 10, 21, 17, 17, 47)) miss.Add("date dd.MM.yyyy");
            if (Device("MSRAS-0-DESKTOP-SAMPLE1") != "DESKTOP-SAMPLE1") miss.Add("device name");
            var ias = Split("192.168.10.1,m.sample,10/21/2026,17:17:46,RAS,RASSRV,4136,4,31,203.0.113.30,8,192.168.11.103,40,1");
            if (!IsIasFormat(ias)) miss.Add("IAS format not recognised");
            // The database sample must not be detected as IAS, since its field 0, 'RASSRV', is not
            // an IP address.
            if (IsIasFormat(l)) miss.Add("database format taken for IAS");
            return miss;
        }
    }
}
