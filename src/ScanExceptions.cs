/*
 * Three file-level helpers sit behind the firewall view. RuleMap runs netsh to export the WFP
 * filter list into a temporary XML file and turns it into a lookup from filter id to a readable
 * name. ScanExceptions keeps a text file of exempt addresses, ranges, subnets and IP groups, turns
 * them into inclusive byte ranges, and answers point and overlap queries from a cache that is
 * rechecked at most every 10 seconds. ScanIgnore keeps a text file of ignored finding titles, read
 * afresh on each query and rewritten in full on each change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Linq;
using System.Xml;

namespace WinFwView
{
    /// <summary>
    /// Name reads whatever map the latest successful Refresh stored, and Refresh swaps in a newly
    /// built dictionary rather than editing the old one.
    /// </summary>
    public class RuleMap
    {
        /// <summary>Raised when a refresh fails unexpectedly.</summary>
        public event Action<string> OnError;

        // Resolve a filter id to its display name.
        public string Name(ulong filterId)
        {
            string n;
            // Ids missing from the last map fall back: 0 becomes "-" and any other unknown id
            // "(system)", so before any successful Refresh every nonzero id reads "(system)".
            if (_map.TryGetValue(filterId, out n)) return n;
            return filterId == 0 ? "-" : "(system)";
        }
        // Re-enumerate once: run netsh (UseShellExecute off, hidden), parse the
        // filter list, build the map.
        public void Refresh()
        {
            // netsh writes the export to this path, and the finally block deletes it whether
            // parsing succeeded or not.
            string file = Path.Combine(Path.GetTempPath(), "quametix_filters.xml");
            try
            {
                var psi = new ProcessStartInfo("netsh", "wfp show filters file=\"" + file + "\"")
                    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                using (Process p = Process.Start(psi))
                {
                    // Draining stdout before WaitForExit keeps the child from blocking on a full
                    // pipe; the text is discarded because only the exported file is parsed.
                    p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                }
                // Without an export file, the earlier map stays in place.
                if (!File.Exists(file)) return;

                var map = new Dictionary<ulong, string>();
                using (XmlReader r = XmlReader.Create(file))
                {
                    // itemDepth marks the depth of the outermost open item, with -1 meaning none
                    // is open, so nested item elements neither reset the filter's id and name nor
                    // commit it early.
                    ulong id = 0; string name = null; int itemDepth = -1;
                    while (r.Read())
                    {
                        if (r.NodeType == XmlNodeType.Element)
                        {
                            if (r.Name == "item" && itemDepth < 0) { itemDepth = r.Depth; id = 0; name = null; }
                            // The first <name> inside a filter item is its own display name.
                            else if (r.Name == "name" && name == null)
                            { try { name = r.ReadElementContentAsString(); } catch { } }
                            else if (r.Name == "filterId")
                            { try { ulong.TryParse(r.ReadElementContentAsString(), out id); } catch { } }
                        }
                        else if (r.NodeType == XmlNodeType.EndElement && r.Name == "item" && r.Depth == itemDepth)
                        {
                            // An item needs both a nonzero id and a name; for example, filterId
                            // 12345 with name "@x,-1;Block" stores map[12345] = "Block". An id
                            // that failed to parse stays 0, so its item is dropped, and a repeated
                            // id keeps the later name.
                            if (id != 0 && !string.IsNullOrEmpty(name)) map[id] = Clean(name);
                            itemDepth = -1; id = 0; name = null;
                        }
                    }
                }
                if (map.Count > 0) _map = map; // never replace with empty
            }
            catch (Exception e) { if (OnError != null) OnError("RuleMap: " + e.Message); }
            finally { try { if (File.Exists(file)) File.Delete(file); } catch { } }
        }

        // Strip firewall indirect-string references, keeping the readable part:
        //   "@device.ipsec.h,-202;CFS-filter-block-main" -> "CFS-filter-block-main"
        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            if (s.StartsWith("@"))
            {
                // Only strings starting with "@" change; with no ';' after the first character, as
                // in "@foo", the text comes back unchanged.
                int semi = s.IndexOf(';');
                return semi > 0 ? s.Substring(semi + 1) : s;
            }
            return s;
        }

        Dictionary<ulong, string> _map = new Dictionary<ulong, string>();
    }

    /// <summary>Admin-managed port-scan exceptions: addresses, ranges, subnets and
    /// group:Name entries, never reported or banned as scanners. One entry per line
    /// in ProgramData\Quametix\scan_exceptions.txt; '#' starts a comment.</summary>
    internal static class ScanExceptions
    {
        private static readonly string _file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix", "scan_exceptions.txt");
        private static readonly object _lock = new object();
        /// <summary>
        /// _entries holds the non-comment lines as written, including group lines and malformed
        /// ones, while _ranges holds only parsed lo/hi pairs with groups expanded; Load swaps both
        /// together under _lock.
        /// </summary>
        private static List<string> _entries = new List<string>();
        private static List<byte[][]> _ranges = new List<byte[][]>();
        /// <summary>
        /// _stamp is the file's write time at the last load and _checked the time of the last
        /// check; MinValue in either one forces the next Load to look again.
        /// </summary>
        private static DateTime _stamp = DateTime.MinValue;
        private static DateTime _checked = DateTime.MinValue;

        /// <summary>
        /// Callers get a copy, so they cannot change the cached list.
        /// </summary>
        public static List<string> Entries { get { Load(); lock (_lock) return new List<string>(_entries); } }

        public static void Save(IEnumerable<string> entries)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                // The header begins with '#', so Load skips it on reread.
                var lines = new List<string> { "# Quametix port-scan exceptions - never reported or banned as scanners" };
                foreach (string e in entries)
                {
                    // Null and blank entries are dropped, but nothing is validated, so a malformed
                    // entry is saved and listed in Entries yet adds no range.
                    string t = (e ?? "").Trim();
                    if (t.Length > 0) lines.Add(t);
                }
                File.WriteAllLines(_file, lines.ToArray());
            }
            catch { }
            // Clearing both fields bypasses the 10-second throttle and the timestamp check, so the
            // reload reads whatever reached disk even if the write failed.
            lock (_lock) { _stamp = DateTime.MinValue; _checked = DateTime.MinValue; } // force reload
            Load();
        }

        /// <summary>Why an exception entry cannot match anything, or null when it is valid:
        /// a known group:Name, or the strict address/range/subnet spellings (a-b, a/len) Contains uses.</summary>
        public static string Validate(string entry)
        {
            string t = (entry ?? "").Trim();
            if (t.Length == 0) return "empty";
            if (t.StartsWith("group:", StringComparison.OrdinalIgnoreCase))
                return IpGroups.Names.Contains(t.Substring(6).Trim()) ? null : "no IP group named \"" + t.Substring(6).Trim() + "\"";
            byte[] lo, hi;
            return ParseRange(t, out lo, out hi) ? null : "not an address, range (a-b) or subnet (a/len)";
        }

        // The entries as inclusive raw-byte ranges — address literals, address
        // ranges and subnets alike. Malformed entries were already skipped at
        // load, so every returned pair parses. Empty when nothing is excepted.
        public static List<byte[][]> Ranges
        {
            // Only the list is new; the byte arrays inside are the cached ones and must not be
            // altered.
            get { Load(); lock (_lock) return new List<byte[][]>(_ranges); }
        }

        public static bool Contains(string ip)
        {
            // A null result from NetProfile.Canon, or text that does not parse, counts as not
            // excepted.
            ip = NetProfile.Canon(ip);
            IPAddress a;
            if (ip == null || !IPAddress.TryParse(ip, out a)) return false;
            Load();
            byte[] b = a.GetAddressBytes();
            lock (_lock)
                foreach (byte[][] r in _ranges)
                    if (r[0].Length == b.Length && Cmp(b, r[0]) >= 0 && Cmp(b, r[1]) <= 0) return true;
            return false;
        }

        /// <summary>Does the block's whole address set [lo,hi] intersect any exception?</summary>
        public static bool Overlaps(byte[] lo, byte[] hi)
        {
            Load();
            lock (_lock)
                foreach (byte[][] r in _ranges)
                    if (r[0].Length == lo.Length && Cmp(r[1], lo) >= 0 && Cmp(r[0], hi) <= 0) return true;
            return false;
        }

        private static void Load()
        {
            lock (_lock)
            {
                // Every accessor calls Load, and within 10 seconds of the last check it returns
                // without touching the disk.
                if ((DateTime.UtcNow - _checked).TotalSeconds < 10) return;
                _checked = DateTime.UtcNow;
                DateTime stamp;
                // If the timestamp cannot be read, the cache is kept, and because _checked is
                // already updated, the next try waits another 10 seconds.
                try { stamp = File.Exists(_file) ? File.GetLastWriteTimeUtc(_file) : DateTime.MinValue; }
                catch { return; }
                // The MinValue clause means a missing file is looked at again on each check and
                // yields empty lists.
                if (stamp == _stamp && _stamp != DateTime.MinValue) return;
                var entries = new List<string>();
                var ranges = new List<byte[][]>();
                try
                {
                    if (File.Exists(_file)) foreach (string l in File.ReadAllLines(_file))
                    {
                        string t = l.Trim();
                        if (t.Length == 0 || t.StartsWith("#")) continue;
                        entries.Add(t);
                        if (t.StartsWith("group:", StringComparison.OrdinalIgnoreCase))
                        {
                            // Expand the group into exempt ranges.
                            try
                            {
                                // The group resolves to a comma-separated member list, and each
                                // member is parsed like a literal entry; an unknown group adds no
                                // ranges but stays in the entries.
                                foreach (string m in (IpGroups.Resolve(t.Substring(6).Trim()) ?? "").Split(','))
                                    AddRange(ranges, m.Trim());
                            }
                            catch { }
                        }
                        else AddRange(ranges, t);
                    }
                }
                catch { return; }
                // The new lists replace the old ones only after the whole file has parsed, so a
                // read failure keeps the previous set and readers never see a half-built one.
                _entries = entries; _ranges = ranges; _stamp = stamp;
            }
        }

        private static void AddRange(List<byte[][]> ranges, string s)
        {
            byte[] lo, hi;
            if (ParseRange(s, out lo, out hi)) ranges.Add(new[] { lo, hi });
        }

        private static bool StrictParse(string s, out IPAddress a)
        {
            a = null; s = (s ?? "").Trim();
            if (!IPAddress.TryParse(s, out a)) return false;
            // IPv4 must be dotted-quad: "192.168.2" is not accepted.
            if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && s.Split('.').Length != 4) { a = null; return false; }
            return true;
        }

        // One full-length raw-byte range from an address, "a-b" range or "a/len" subnet
        // (bare v4, dotted-mask or v6; /0 covers the whole family). Shared with IpGroups.
        internal static bool ParseRange(string s, out byte[] lo, out byte[] hi)
        {
            lo = hi = null;
            s = (s ?? "").Trim();
            // The dash is tested first, so a string containing both '-' and '/' is treated as a
            // range and fails because one side is not a plain address.
            int dash = s.IndexOf('-'), slash = s.IndexOf('/');
            if (dash > 0)
            {
                IPAddress a, b;
                if (!StrictParse(s.Substring(0, dash), out a) || !StrictParse(s.Substring(dash + 1), out b)) return false;
                a = Unmap(a); b = Unmap(b);
                if (a.AddressFamily != b.AddressFamily) return false;
                lo = a.GetAddressBytes(); hi = b.GetAddressBytes();
                if (Cmp(lo, hi) > 0) { byte[] t = lo; lo = hi; hi = t; }
            }
            else if (slash > 0)
            {
                IPAddress a;
                if (!StrictParse(s.Substring(0, slash), out a)) return false;
                byte[] ab = a.GetAddressBytes();
                string rest = s.Substring(slash + 1).Trim();
                int bits;
                if (rest.IndexOf('.') >= 0) // dotted netmask (192.168.0.0/255.255.0.0)
                {
                    IPAddress m;
                    if (!StrictParse(rest, out m) || a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
                    bits = 0;
                    foreach (byte b in m.GetAddressBytes())
                        for (int k = 0; k < 8; k++) if ((b & (128 >> k)) != 0) bits++;
                }
                else if (!int.TryParse(rest, out bits) || bits < 0 || bits > ab.Length * 8) return false;
                lo = (byte[])ab.Clone(); hi = (byte[])ab.Clone();
                for (int i = 0; i < ab.Length * 8; i++) if (i >= bits)
                {
                    lo[i / 8] &= (byte)~(128 >> (i % 8));
                    hi[i / 8] |= (byte)(128 >> (i % 8));
                }
            }
            else
            {
                IPAddress a;
                if (!StrictParse(s, out a)) return false;
                // A single address is a one-element range, and the clone gives hi its own array.
                lo = Unmap(a).GetAddressBytes(); hi = (byte[])lo.Clone();
            }
            return true;
        }

        private static IPAddress Unmap(IPAddress a)
        {
            byte[] v = a.GetAddressBytes();
            if (v.Length != 16 || v[10] != 255 || v[11] != 255) return a;
            for (int i = 0; i < 10; i++) if (v[i] != 0) return a;
            return new IPAddress(new[] { v[12], v[13], v[14], v[15] });
        }

        // Unsigned byte-wise compare: negative/equal/positive like an IP ordering.
        internal static int Cmp(byte[] x, byte[] y)
        {
            // Comparing from the most significant byte gives numeric address order, so [10,0,0,5]
            // vs [10,0,0,255] returns -1 at index 3; when one array is a prefix of the other, the
            // shorter sorts first.
            for (int i = 0; i < x.Length && i < y.Length; i++)
                if (x[i] != y[i]) return x[i] < y[i] ? -1 : 1;
            return x.Length.CompareTo(y.Length);
        }
    }

    /// <summary>Security-scan findings the administrator never wants flagged, keyed by
    /// the title with its " (N rules)" suffix stripped, so "FTP (3 rules)"
    /// and "FTP (5 rules)" share one entry. One entry per line in
    /// ProgramData\Quametix\scan_ignored.txt; '#' starts a comment.</summary>
    internal static class ScanIgnore
    {
        private static readonly string _file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix", "scan_ignored.txt");

        public static string Key(string title)
        {
            // Strips a trailing "(N rule)" or "(N rules)" and the whitespace before it, so "SMB (1
            // rule)" becomes "SMB"; other titles are only trimmed.
            return Regex.Replace((title ?? "").Trim(), @"\s*\(\d+ rules?\)$", "");
        }

        public static HashSet<string> All()
        {
            // Keys that differ only in case collapse into one, and a read failure returns an empty
            // set.
            var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(_file))
                    foreach (string l in File.ReadAllLines(_file))
                    {
                        string t = l.Trim();
                        if (t.Length > 0 && !t.StartsWith("#")) s.Add(t);
                    }
            }
            catch { }
            return s;
        }

        public static bool IsIgnored(string title)
        {
            // No cache is kept, so each call rereads the file.
            return All().Contains(Key(title));
        }

        public static void Set(IEnumerable<string> titles, bool ignore)
        {
            // This is a read-modify-write of the whole file: the current keys are loaded, changed
            // and written back sorted under a comment header.
            var all = All();
            foreach (string t in titles)
            {
                // Normalising through Key lets removal match however many rules the title
                // mentioned.
                string k = Key(t);
                if (ignore) all.Add(k); else all.Remove(k);
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                var lines = new List<string> { "# Quametix security-scan findings accepted by the administrator (not shown again)" };
                lines.AddRange(all.OrderBy(x => x));
                // If the write fails, the change is lost, because All rereads only the file.
                File.WriteAllLines(_file, lines.ToArray());
            }
            catch { }
        }
    }
}
