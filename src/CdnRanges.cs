using System;
using System.Collections.Generic;

namespace WinFwView
{
    // The address ranges of CDN edge servers (Cloudflare's published list). An edge carries every visitor
    // of the sites behind it, so it is never banned or counted as a flood source.
    internal static class CdnRanges
    {
        static readonly string[][] Ranges = {
            new[] { "Cloudflare", "173.245.48.0/20", "103.21.244.0/22", "103.22.200.0/22", "103.31.4.0/22", "141.101.64.0/18",
                    "108.162.192.0/18", "190.93.240.0/20", "188.114.96.0/20", "197.234.240.0/22", "198.41.128.0/17",
                    "162.158.0.0/15", "104.16.0.0/13", "104.24.0.0/14", "172.64.0.0/13", "131.0.72.0/22",
                    "2400:cb00::/32", "2606:4700::/32", "2803:f800::/32", "2405:b500::/32", "2405:8100::/32", "2a06:98c0::/29", "2c0f:f248::/32" },
        };

        static List<KeyValuePair<string, byte[][]>> _parsed;

        static List<KeyValuePair<string, byte[][]>> Parsed
        {
            get
            {
                if (_parsed != null) return _parsed;
                var l = new List<KeyValuePair<string, byte[][]>>();
                foreach (string[] cdn in Ranges)
                    for (int i = 1; i < cdn.Length; i++)
                    {
                        byte[] lo, hi;
                        if (ScanExceptions.ParseRange(cdn[i], out lo, out hi)) l.Add(new KeyValuePair<string, byte[][]>(cdn[0], new[] { lo, hi }));
                    }
                return _parsed = l;
            }
        }

        // the CDN the address belongs to, or null
        public static string Owner(string ip)
        {
            string c = NetProfile.Canon(ip);
            byte[] a, b;
            if (c == null || !ScanExceptions.ParseRange(c, out a, out b)) return null;
            foreach (var r in Parsed)
                if (r.Value[0].Length == a.Length && ScanExceptions.Cmp(a, r.Value[0]) >= 0 && ScanExceptions.Cmp(a, r.Value[1]) <= 0) return r.Key;
            return null;
        }
    }
}
