/*
 * Turns indirect resource strings starting with '@' into display text through SHLoadIndirectString
 * and caches each result by the exact input; other names pass through unchanged.
 */
namespace WinFwView
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Net.Mail;
    using System.Net.Security;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.ServiceProcess;
    using System.Text;
    using System.Web.Script.Serialization;
    using System.Windows.Forms;
    using System.IO.Compression;

    public static class AppName
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int SHLoadIndirectString(string pszSource, StringBuilder pszOutBuf, int cchOutBuf, IntPtr ppvReserved);

        /// <summary>
        /// Ordinal keys, so inputs differing only in case are cached separately.
        /// </summary>
        private static readonly Dictionary<string, string> _cache = new Dictionary<string, string>(StringComparer.Ordinal);

        public static string Resolve(string name)
        {
            if (string.IsNullOrEmpty(name) || name[0] != '@') return name;
            string cached;
            if (_cache.TryGetValue(name, out cached)) return cached;
            string result = name;
            try
            {
                StringBuilder sb = new StringBuilder(1024);
                int hr = SHLoadIndirectString(name, sb, sb.Capacity, IntPtr.Zero);
                // On a failure or empty output the input itself is cached and returned, so the
                // same reference is not retried.
                if (hr == 0 && sb.Length > 0) result = sb.ToString();
            }
            catch { }
            _cache[name] = result;
            return result;
        }
    }
}
