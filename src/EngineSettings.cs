/*
 * Machine-wide settings kept in a dictionary cache guarded by one lock: every public read or write
 * first calls Load, which rereads the file only when its write time or size differs from the
 * version last read or written. A change is saved right away as a whole file: written to a
 * temporary file, then swapped in, so another process reading at the same moment sees the old or
 * the new file. Numbers are stored as invariant-culture text and flags as 1 or 0. The typed
 * properties at the end clamp many values on read but store whatever they are given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace WinFwView
{
    // The machine-wide settings the window and the protection service share: engine.ini under
    // %ProgramData%\Quametix, one "key=value" per line. Every process reads the file again when it changed.
    public static class EngineSettings
    {
        static readonly object _lock = new object();
        static Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// _stamp and _length describe the file version now held in _values; MinValue and -1 match
        /// no real file, so the first Load always reads it.
        /// </summary>
        static DateTime _stamp = DateTime.MinValue;
        static long _length = -1;

        // the data folder; QUAMETIX_DATA points it elsewhere (tests)
        public static string AppDir
        {
            get
            {
                string d = Environment.GetEnvironmentVariable("QUAMETIX_DATA");
                if (string.IsNullOrEmpty(d)) d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix");
                // Creation failure is ignored; the path is returned even if the folder cannot be
                // made.
                try { Directory.CreateDirectory(d); } catch { }
                return d;
            }
        }
        static string IniFile { get { return Path.Combine(AppDir, "engine.ini"); } }

        // whether the settings file exists yet (first start migrates the old per-user values)
        public static bool Exists { get { return File.Exists(IniFile); } }

        static void Load()
        {
            string f = IniFile;
            try
            {
                var fi = new FileInfo(f);
                // A missing file leaves the cached values as they are rather than clearing them.
                if (!fi.Exists) return;          // not written yet, or being replaced by another process right now
                // Checking the size as well as the time also catches a rewrite within the clock's
                // resolution, as long as the size changed.
                if (fi.LastWriteTimeUtc == _stamp && fi.Length == _length) return;
                var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in File.ReadAllLines(f, Encoding.UTF8))
                {
                    int i = line.IndexOf('=');
                    // Lines with no '=' or an empty key (i == 0) are skipped; for "a = b=c" the
                    // key is "a" and the value " b=c", untrimmed. A repeated key keeps its last
                    // value.
                    if (i <= 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                    d[line.Substring(0, i).Trim()] = Unescape(line.Substring(i + 1));
                }
                // The new dictionary replaces the old one only after the whole file parsed, so a
                // failed read keeps the previous settings.
                _values = d; _stamp = fi.LastWriteTimeUtc; _length = fi.Length;
            }
            catch { /* locked or damaged: keep what we had */ }
        }

        static void Save()
        {
            string f = IniFile, tmp = f + ".tmp";
            var sb = new StringBuilder();
            foreach (var kv in _values.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)) sb.Append(kv.Key).Append('=').Append(Escape(kv.Value)).Append("\r\n");
            // Up to five tries, 50 ms apart; after the fifth failure the exception reaches the
            // SetText, Set or Remove caller.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                    if (File.Exists(f)) File.Replace(tmp, f, null);   // readers in the other process never see it missing
                    else File.Move(tmp, f);
                    // Recording our own write's time and size stops the next Load from reading the
                    // file straight back.
                    var fi = new FileInfo(f); _stamp = fi.LastWriteTimeUtc; _length = fi.Length;
                    return;
                }
                catch { if (attempt >= 4) throw; System.Threading.Thread.Sleep(50); }
            }
        }

        /// <summary>
        /// Backslashes are doubled before CR and LF are turned into \r and \n, so a value can never
        /// be read back as an escape it did not contain.
        /// </summary>
        static string Escape(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n"); }
        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // A lone backslash at the very end is kept as it is.
                if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                // An unknown escape such as \x gives just the character after the backslash, "x".
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }

        public static string Text(string key, string def)
        {
            lock (_lock) { Load(); string v; return _values.TryGetValue(key, out v) ? v : def; }
        }

        public static void SetText(string key, string value)
        {
            lock (_lock)
            {
                Load();
                string old;
                // A null value is stored as ""; an unchanged value returns without rewriting the
                // file.
                if (_values.TryGetValue(key, out old) && old == (value ?? "")) return;
                _values[key] = value ?? "";
                Save();
            }
        }

        public static int Int(string key, int def)
        {
            int v;
            // A missing key gives "" from Text, which fails to parse, so def is returned; text
            // that is no integer also gives def.
            return int.TryParse(Text(key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        public static void Set(string key, int value) { SetText(key, value.ToString(CultureInfo.InvariantCulture)); }

        public static void Remove(string key)
        {
            // Only saves when the key was actually there.
            lock (_lock) { Load(); if (_values.Remove(key)) Save(); }
        }

        // every setting whose key starts with the prefix (full keys)
        public static Dictionary<string, string> WithPrefix(string prefix)
        {
            lock (_lock)
            {
                Load();
                // A copy is returned so the caller can use it outside the lock.
                return _values.Where(kv => kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                              .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Any nonzero number reads as true; a value that is no number gives def.
        /// </summary>
        static bool Bool(string key, bool def) { return Int(key, def ? 1 : 0) != 0; }
        static void SetBool(string key, bool value) { Set(key, value ? 1 : 0); }

        // ---- port-scan detection and bans ----
        public const int DefaultScanMinPorts = 10;
        public const string DefaultTrapPorts = "21,22,23,135,137,138,139,161,445,1433,1434,1521,2323,2375,3306,5432,5900,5985,5986,6379,9200,11211,27017";
        // the ban lengths offered, in hours (0 = never expires)
        public static readonly int[] BanHourChoices = { 1, 24, 168, 720, 0 };

        /// <summary>
        /// Getters clamp and setters do not: a stored ScanPorts of 0 reads back as 2 but stays 0 in
        /// the file.
        /// </summary>
        public static int ScanPorts { get { return Math.Max(2, Int("ScanPorts", DefaultScanMinPorts)); } set { Set("ScanPorts", value); } }
        public static int ScanGapSec { get { return Math.Max(1, Int("ScanGapSec", MainForm.DefaultScanGapSec)); } set { Set("ScanGapSec", value); } }
        public static bool AutoBanScans { get { return Bool("AutoBanScans", true); } set { SetBool("AutoBanScans", value); } }
        public static int AutoBanHours { get { return Int("AutoBanHours", 168); } set { Set("AutoBanHours", value); } }
        public static bool TrapBan { get { return Bool("TrapBan", true); } set { SetBool("TrapBan", value); } }
        public static string TrapPorts { get { return Text("TrapPorts", DefaultTrapPorts); } set { SetText("TrapPorts", value); } }
        /// <summary>
        /// Parsed again from the text on each access.
        /// </summary>
        public static HashSet<int> TrapPortSet { get { return ParsePorts(TrapPorts); } }

        public static string BanLengthText(int hours)
        {
            switch (hours)
            {
                case 0: return "Never";
                case 1: return "1 hour";
                case 24: return "1 day";
                case 168: return "1 week";
                case 720: return "1 month";
            }
            // Examples: 36 gives "36 hours", 336 gives "2 weeks", 100 gives 4.17 days and so "4
            // days".
            return hours < 48 ? hours + " hours" : hours % 168 == 0 ? (hours / 168) + " weeks" : (int)Math.Round(hours / 24.0) + " days";
        }

        // "23, 445;6660-6662" -> the port numbers 1..65535 it names; anything else is skipped
        public static HashSet<int> ParsePorts(string text)
        {
            var r = new HashSet<int>();
            // "23, 445;6660-6662" splits into three parts, and the range adds 6660, 6661 and 6662.
            foreach (string part in (text ?? "").Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int a, b, dash = part.IndexOf('-');
                // A leading '-' such as "-5" has dash 0, falls to the single-number branch and is
                // skipped there, since NumberStyles.None allows no sign.
                if (dash > 0)
                {
                    if (!int.TryParse(part.Substring(0, dash), NumberStyles.None, CultureInfo.InvariantCulture, out a)
                        || !int.TryParse(part.Substring(dash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out b)) continue;
                    // A range that is reversed or reaches outside 1..65535 is dropped whole, not
                    // cut down.
                    if (a < 1 || b > 65535 || a > b) continue;
                    for (int p = a; p <= b; p++) r.Add(p);
                }
                else if (int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out a) && a >= 1 && a <= 65535) r.Add(a);
            }
            return r;
        }

        // ---- failed logins ----
        public static bool LoginBan { get { return Bool("LoginBan", false); } set { SetBool("LoginBan", value); } }
        /// <summary>
        /// Failure counts and time windows have a floor of 1, so 0 or a negative stored value reads
        /// as 1.
        /// </summary>
        public static int LoginFailures { get { return Math.Max(1, Int("LoginFailures", 10)); } set { Set("LoginFailures", value); } }
        public static int LoginWindowHours { get { return Math.Max(1, Int("LoginWindowHours", 24)); } set { Set("LoginWindowHours", value); } }
        public static bool LoginIpsec { get { return Bool("LoginIpsec", false); } set { SetBool("LoginIpsec", value); } }

        // ---- web server and connection flood ----
        public static bool WebBan { get { return Bool("WebBan", false); } set { SetBool("WebBan", value); } }
        public static int WebFailures { get { return Math.Max(1, Int("WebFailures", 30)); } set { Set("WebFailures", value); } }
        public static int WebWindowMin { get { return Math.Max(1, Int("WebWindowMin", 10)); } set { Set("WebWindowMin", value); } }
        public static bool WebSignatures { get { return Bool("WebSignatures", true); } set { SetBool("WebSignatures", value); } }
        // extra web/FTP/mail log files, ';'-separated (LoginGuard.WebLogList reads them)
        public static string WebLogs { get { return Text("WebLogs", ""); } set { SetText("WebLogs", value); } }
        public static bool RateBan { get { return Bool("RateBan", false); } set { SetBool("RateBan", value); } }
        /// <summary>
        /// Also at least 1; default 300.
        /// </summary>
        public static int RateLimit { get { return Math.Max(1, Int("RateLimit", 300)); } set { Set("RateLimit", value); } }
    }
}
