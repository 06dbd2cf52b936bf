using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace WinFwView
{
    // The Firewall sheet's unexpected-change alerts. Quametix NOTES each change it makes, in a note file and in memory, and the poll checks the log
    // only for the RULES named in the notes. No match, no alert. So changes made outside Quametix, by another program, by hand, or by a policy, are
    // always reported.
    internal static class OwnChanges
    {
        private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Quametix\ownchanges.txt");
        private static readonly object _lock = new object();
        private static readonly List<KeyValuePair<DateTime, string>> _mem = new List<KeyValuePair<DateTime, string>>();
        private static readonly Regex NetshName = new Regex("name=\"([^\"]+)\"", RegexOptions.IgnoreCase);

        // Called right before a change is made. A bare token, not a full log line, because all the poll needs is to match a log line by CONTAINMENT.
        public static void Note(string what)
        {
            // An empty token would be contained in every log line, so it is ignored.
            if (string.IsNullOrEmpty(what)) return;
            var now = DateTime.UtcNow;
            lock (_lock)
            {
                _mem.Add(new KeyValuePair<DateTime, string>(now, what));
                // Memory keeps only ten minutes of notes. Recent windows longer than that depend
                // on the file.
                _mem.RemoveAll(delegate(KeyValuePair<DateTime, string> x) { return (now - x.Key).TotalMinutes > 10; });
                // The file holds one tab-separated record per line, so tabs and line breaks in the
                // token are flattened. Write failures are ignored so that noting never stops the
                // change itself.
                try { File.AppendAllText(FilePath, UtcTime.Stamp(now) + "\t" + what.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ') + "\r\n"); }
                catch { }
            }
        }

        // The netsh commands Quametix issues ARE the changes it makes, so they are noted in one place. A rule-level command makes its rule's NAME the
        // token; import and reset are an "*" that matches no line.
        public static void NoteNetsh(string args)
        {
            string a = args ?? "";
            if (Regex.IsMatch(a, @"^\s*advfirewall\s+firewall\s+(add|set|delete)\b", RegexOptions.IgnoreCase))
            {
                foreach (Match m in NetshName.Matches(a)) Note(m.Groups[1].Value);
                // A rule command with no name="..." still leaves a note, as "*".
                if (NetshName.Matches(a).Count == 0) Note("*");
            }
            else if (Regex.IsMatch(a, @"^\s*advfirewall\s+(set|reset|import)\b", RegexOptions.IgnoreCase))
                Note(a.IndexOf("import", StringComparison.OrdinalIgnoreCase) >= 0 || a.IndexOf("reset", StringComparison.OrdinalIgnoreCase) >= 0 ? "*" : "policy");
            // netsh advfirewall SET turns Windows Firewall's POLICY for a profile. That is a GLOBAL change that no named rule represents, so the
            // POLICY CHANGE ITSELF is noted as "policy": a deliberate toggle matches, while a switch-off by anything else leaves no such note.
        }

        // The rules noted in the last while. The fence is built on the noted UTC times, and a line matches by containment since the log decorates
        // its lines with ports, programs, and grouping.
        public static HashSet<string> Recent(TimeSpan within)
        {
            // Notes are stamped in UTC, so the fence is measured from UTC now.
            DateTime min = DateTime.UtcNow - within;
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            lock (_lock)
            {
                // Memory and file are both read. The set removes repeats case-insensitively.
                foreach (var x in _mem) if (x.Key >= min) set.Add(x.Value);
                try
                {
                    if (File.Exists(FilePath))
                    {
                        string[] lines = File.ReadAllLines(FilePath);
                        bool old = false;
                        foreach (string ln in lines)
                        {
                            string[] p = ln.Split(new char[] { '\t' }, 2);
                            DateTime t = p.Length < 2 ? DateTime.MinValue : UtcTime.FromStamp(p[0]);
                            // A line without a tab, or whose stamp reads as MinValue, is skipped.
                            if (t == DateTime.MinValue) continue;
                            if (t >= min) set.Add(p[1]); else old = true;
                        }
                        // Keep the file bounded. Once a check has SEEN an expired line and the file has passed 500 lines, rewrite it down to the
                        // last fifteen minutes of notes.
                        if (old && lines.Length > 500)
                        {
                            // Lines stamped before this point are dropped, including any whose
                            // stamp reads as MinValue.
                            DateTime keep = DateTime.UtcNow.AddMinutes(-15);
                            File.WriteAllLines(FilePath, Array.FindAll(lines, delegate(string ln) { DateTime t = UtcTime.FromStamp(ln.Split(new char[] { '\t' })[0]); return t >= keep; }));
                        }
                    }
                }
                catch { }
            }
            return set;
        }
    }
}
