/*
 * Turns "%%<id>" security-log tokens into text by loading msobjs.dll once as a data file and
 * formatting the id from its message table. One lock guards both the one-time load and the
 * per-token cache. A failed lookup caches the raw token, so each distinct token reaches
 * FormatMessage at most once.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace WinFwView
{
    // Security-log fields can arrive as message ids ("%%1234") instead of
    // text; they are resolved through the message table in msobjs.dll.
    internal static class Msg
    {
        const uint LOAD_LIBRARY_AS_DATAFILE = 0x00000002;
        const uint FORMAT_MESSAGE_FROM_HMODULE = 0x00000800;
        const uint FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryEx(string file, IntPtr reserved, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int FormatMessage(uint flags, IntPtr source, uint id, uint lang,
            StringBuilder buf, int size, IntPtr args);

        // loaded once, on the first id that is not cached yet
        static IntPtr _mod = IntPtr.Zero;
        static bool _tried;

        // resolved ids are cached
        static readonly Dictionary<string, string> _cache = new Dictionary<string, string>();
        static readonly object _lock = new object();

        // "%%<id>" is resolved, anything else passes through trimmed
        public static string Resolve(string v)
        {
            uint id;
            string hit;
            if (string.IsNullOrEmpty(v) || v == "-") return "";
            if (!v.StartsWith("%%")) return v.Trim();
            // A non-numeric id such as "%%abc" comes back unchanged and is not cached.
            if (!uint.TryParse(v.Substring(2), out id)) return v;
            lock (_lock)
            {
                if (_cache.TryGetValue(v, out hit)) return hit;
                // This is the fallback when loading or formatting fails; it is cached below so the
                // failure is not retried.
                hit = v;
                try
                {
                    // _tried is set before the load, so a failed load leaves _mod zero and is
                    // never attempted again.
                    if (!_tried) { _tried = true; _mod = LoadLibraryEx(Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\msobjs.dll"), IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE); }
                    if (_mod != IntPtr.Zero)
                    {
                        StringBuilder sb = new StringBuilder(512);
                        // Language 0 lets the system choose; inserts are ignored so placeholders
                        // stay literal, and a result of 0 means nothing was written.
                        if (FormatMessage(FORMAT_MESSAGE_FROM_HMODULE | FORMAT_MESSAGE_IGNORE_INSERTS, _mod, id, 0, sb, sb.Capacity, IntPtr.Zero) > 0)
                            hit = sb.ToString().Trim().TrimEnd('.');
                    }
                }
                catch { }
                _cache[v] = hit;
                return hit;
            }
        }
    }
}
