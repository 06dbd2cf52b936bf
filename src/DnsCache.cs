/*
 * Host answers lookups from a static dictionary keyed by each address's canonical text. When the
 * last build is older than the refresh window, Host calls Build on the caller's own thread. Build
 * runs the resolver-cache listing, parses its text into a new dictionary and swaps the reference
 * in one assignment, so a reader sees either the old map or the new one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;

namespace WinFwView
{
    // Maps an IP address to a host name by reading the Windows resolver cache (ipconfig /displaydns)
    // instead of sending a query. Only A and AAAA records count, and the first name seen for an
    // address wins. The map is rebuilt at most every 20 seconds.
    public static class DnsCache
    {
        static Dictionary<string, string> _map = new Dictionary<string, string>();
        /// <summary>
        /// Starts at DateTime.MinValue, so the first Host call always builds.
        /// </summary>
        static DateTime _built;

        public static string Host(string ip)
        {
            if (String.IsNullOrEmpty(ip)) return "";
            // Build waits for the child process to finish, so the call that crosses the 20-second
            // mark pays for the whole rebuild.
            if ((DateTime.UtcNow - _built).TotalSeconds > 20) Build();
            string h;
            // Keys come from IPAddress.ToString, so an address passed in any other textual form
            // finds no entry and gets "".
            return _map.TryGetValue(ip, out h) ? h : "";
        }

        static void Build()
        {
            var map = new Dictionary<string, string>();
            // Stamped before parsing, so a failing or empty listing still holds off another
            // attempt for the full window.
            _built = DateTime.UtcNow;
            try
            {
                var psi = new ProcessStartInfo("ipconfig", "/displaydns")
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true
                };
                string o;
                using (var p = Process.Start(psi))
                {
                    o = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                }

                string header = null;
                var vals = new List<string>();
                // Flush closes one record block. At least six values are needed, the second is the
                // record type, and the last must parse as an address. The name comes from the
                // header line above the dash rule, or else the first value.
                Action flush = delegate
                {
                    if (vals.Count >= 6)
                    {
                        int t;
                        IPAddress ip;
                        if (Int32.TryParse(vals[1], out t) && (t == 1 || t == 28)
                            && IPAddress.TryParse(vals[vals.Count - 1], out ip))
                        {
                            string k = ip.ToString();
                            string hostName = header ?? vals[0];
                            if (hostName.Length > 0 && !map.ContainsKey(k)) map[k] = hostName;
                        }
                    }
                    vals.Clear();
                };
                string[] ln = o.Replace("\r", "").Split('\n');
                for (int i = 0; i < ln.Length; i++)
                {
                    string l = ln[i].Trim();
                    if (l.Length == 0) { flush(); continue; }
                    if (l.Length > 3 && l.Trim('-').Length == 0) continue;   // the ---------- rule
                    int c = l.IndexOf(" : ");
                    if (c < 0) c = l.IndexOf(": ");
                    if (c < 0)
                    {
                        // A line without a colon counts as a header only when the next line is a
                        // dash rule; the previous block is flushed before the header changes.
                        string next = (i + 1 < ln.Length) ? ln[i + 1].Trim() : "";
                        if (next.Length > 3 && next.Trim('-').Length == 0) { flush(); header = l; }
                        continue;
                    }
                    // Takes the value after the separator: 3 characters for " : ", 2 for ": ". For
                    // example, "Record Type . . . : 1" gives "1".
                    vals.Add(l.Substring(c + (l[c] == ' ' ? 3 : 2)).Trim());
                }
                // Flushes the last block when the output has no trailing blank line.
                flush();
            }
            catch { }
            // If parsing throws midway, whatever was collected so far still replaces the old map.
            _map = map;
        }
    }
}
