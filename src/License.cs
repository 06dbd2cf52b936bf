/*
 * Keeps named address groups in a text file under the common application data folder, does range
 * arithmetic on byte-array IP addresses, decides whether protection may run under a signed
 * licence, and holds one failed-login record. IpGroups loads its file into a case-insensitive
 * dictionary on first use and rewrites the whole file after each change. License derives a machine
 * id from the registry machine GUID and the SMBIOS UUID, verifies server answers against an
 * embedded RSA public key and stores accepted answers through EngineSettings. Check or StartTrial
 * fetch an answer and Store keeps it; Periodic repeats the check once the last one is 6 or more
 * hours old, and Evaluate rebuilds the cached state from the stored values when that state is more
 * than 10 seconds old.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace WinFwView
{
    // Named IP address groups, stored in %ProgramData%\Coinetic\ipgroups.txt in the format
    //     [GroupName]
    //     203.0.113.89
    //     2001:db8:0:7b00::/64
    //     [AnotherGroup]
    // Files exported with Export/Import carry the same format.
    public static class IpGroups
    {
        /// <summary>
        /// Group name to member entries, case-insensitive on names; null until the first
        /// EnsureLoaded, which is why every public member calls EnsureLoaded before touching it.
        /// </summary>
        static Dictionary<string, List<string>> _g;

        /// <summary>
        /// Creates the vendor folder on each call, so both Save and ExportTo can rely on the
        /// directory existing.
        /// </summary>
        static string FilePath()
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix");
            Directory.CreateDirectory(d);
            return Path.Combine(d, "ipgroups.txt");
        }

        /// <summary>
        /// Runs the parse only once per process; afterwards the dictionary is the source of truth
        /// and the file is only written, never reread.
        /// </summary>
        static void EnsureLoaded()
        {
            if (_g != null) return;
            // The dictionary is assigned before reading, so a missing file or a read error still
            // leaves an empty, usable set of groups rather than a retry on every call.
            _g = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(FilePath())) return;
                string cur = null;
                foreach (string raw in File.ReadAllLines(FilePath()))
                {
                    string t = raw.Trim();
                    // Blank lines and lines starting with # are skipped. Entries that come before
                    // any header are dropped because cur is still null.
                    if (t.Length == 0 || t.StartsWith("#")) continue;
                    if (t.StartsWith("[") && t.EndsWith("]"))
                    {
                        // A header "[ Web ]" yields the group "Web". A second header with the same
                        // name, in any case, appends to the existing list instead of replacing it.
                        cur = t.Substring(1, t.Length - 2).Trim();
                        // An empty header "[]" clears cur, so the entries after it are discarded
                        // until the next valid header.
                        if (cur.Length == 0) cur = null;
                        else if (!_g.ContainsKey(cur)) _g[cur] = new List<string>();
                    }
                    else if (cur != null)
                        _g[cur].Add(t);
                }
            }
            catch { }
        }

        public static IEnumerable<string> Names
        {
            // Returns a sorted snapshot list, so callers can enumerate it while groups are being
            // changed.
            get { EnsureLoaded(); return _g.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList(); }
        }
        public static bool Any { get { EnsureLoaded(); return _g.Count > 0; } }

        public static List<string> Get(string name)
        {
            EnsureLoaded();
            List<string> v;
            // Hands back a copy, so callers that edit the list do not change the cached group
            // until they pass it to Set. An unknown or null name gives an empty list.
            return _g.TryGetValue(name ?? "", out v) ? new List<string>(v) : new List<string>();
        }

        /// <summary>All members of the group, comma-joined, ready to be used as one address
        /// entry.</summary>
        public static string Resolve(string name)
        {
            EnsureLoaded();
            List<string> v;
            return _g.TryGetValue(name ?? "", out v) ? string.Join(",", v.ToArray()) : "";
        }

        public static void Set(string name, IEnumerable<string> entries)
        {
            EnsureLoaded();
            name = (name ?? "").Trim();
            if (name.Length == 0) return;
            // Replaces the group wholesale. Entries are trimmed and blank ones removed, so a group
            // can end up empty but still exist.
            _g[name] = entries.Select(e => (e ?? "").Trim()).Where(e => e.Length > 0).ToList();
            Save();
        }

        public static void Remove(string name)
        {
            EnsureLoaded();
            // Writes the file only when a group was actually removed.
            if (_g.Remove(name ?? "")) Save();
        }

        public static void Rename(string oldName, string newName)
        {
            EnsureLoaded();
            List<string> v;
            if (!_g.TryGetValue(oldName ?? "", out v)) return;
            newName = (newName ?? "").Trim();
            // The check is case-insensitive, so renaming "web" to "Web" is refused because the
            // dictionary already holds that key; an empty new name is refused too.
            if (newName.Length == 0 || _g.ContainsKey(newName)) return;
            // The member list object is moved under the new key unchanged.
            _g.Remove(oldName);
            _g[newName] = v;
            Save();
        }

        /// <summary>
        /// Rewrites the whole file from the dictionary. Comment lines from the loaded file are
        /// therefore not kept, and write errors are swallowed, so the in-memory change stays even
        /// if the file was not updated.
        /// </summary>
        static void Save()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# Quametix IP address groups");
                // Groups are written in case-insensitive name order, each followed by a blank
                // line, which EnsureLoaded and ImportFrom skip when reading.
                foreach (KeyValuePair<string, List<string>> kv in _g.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                {
                    sb.AppendLine("[" + kv.Key + "]");
                    foreach (string e in kv.Value) sb.AppendLine(e);
                    sb.AppendLine();
                }
                File.WriteAllText(FilePath(), sb.ToString());
            }
            catch { }
        }

        public static void ExportTo(string path)
        {
            // Overwrites the target. If the groups file was never saved, the copy fails and
            // nothing is exported.
            try { File.Copy(FilePath(), path, true); } catch { }
        }

        public static void ImportFrom(string path)
        {
            try
            {
                string cur = null;
                // Parsed into a separate dictionary first, so a file that cannot be read leaves
                // the current groups untouched.
                Dictionary<string, List<string>> add = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (string raw in File.ReadAllLines(path))
                {
                    string t = raw.Trim();
                    if (t.Length == 0 || t.StartsWith("#")) continue;
                    if (t.StartsWith("[") && t.EndsWith("]"))
                    {
                        cur = t.Substring(1, t.Length - 2).Trim();
                        // Unlike EnsureLoaded, a repeated header inside the imported file starts a
                        // fresh list, so the last section with that name wins.
                        if (cur.Length == 0) cur = null;
                        else add[cur] = new List<string>();
                    }
                    else if (cur != null) add[cur].Add(t);
                }
                // Loaded only after the import parsed, so the existing groups are merged into
                // rather than replaced; groups absent from the import are kept.
                EnsureLoaded();
                foreach (KeyValuePair<string, List<string>> kv in add) _g[kv.Key] = kv.Value; // imported groups replace same-named ones
                Save();
            }
            catch { }
        }
    }

    /// <summary>IPv6 arithmetic on 16-byte big-endian (network order) addresses.</summary>
    static class Ipv6
    {
        /// <summary>
        /// Accepts only IPv6 text; an IPv4 address or unparsable text gives null. The result is 16
        /// bytes in network order.
        /// </summary>
        public static byte[] Bytes(string s)
        {
            s = (s ?? "").Trim();
            // Drops a zone suffix such as "%12" before parsing, so "fe80::1%12" is treated as
            // "fe80::1".
            int pct = s.IndexOf('%');
            if (pct >= 0) s = s.Substring(0, pct);
            System.Net.IPAddress a;
            if (!System.Net.IPAddress.TryParse(s, out a) || a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6) return null;
            return a.GetAddressBytes();
        }

        public static int Cmp(byte[] x, byte[] y) { return ScanExceptions.Cmp(x, y); }

        /// <summary>Address + 1, or null if it wraps past ffff...f.</summary>
        public static byte[] Inc(byte[] b)
        {
            // Works on a copy, so the caller's array is never changed. The carry runs from the
            // last byte: ...00ff becomes ...0100.
            byte[] r = (byte[])b.Clone();
            for (int i = r.Length - 1; i >= 0; i--)
            {
                // Only a full run of 255 bytes gets past this loop, which is the wrap case that
                // returns null.
                if (r[i] != 255) { r[i]++; return r; }
                r[i] = 0;
            }
            return null;
        }

        /// <summary>Address - 1, or null if it wraps below ::.</summary>
        public static byte[] Dec(byte[] b)
        {
            // Mirror of Inc with a borrow: ...0100 becomes ...00ff. All-zero input returns null.
            byte[] r = (byte[])b.Clone();
            for (int i = r.Length - 1; i >= 0; i--)
            {
                if (r[i] != 0) { r[i]--; return r; }
                r[i] = 255;
            }
            return null;
        }

        /// <summary>The first and last address of the prefix the address belongs to.</summary>
        public static void Prefix(byte[] addr, int bits, out byte[] lo, out byte[] hi)
        {
            // Both copies start as the address. Each host bit from position bits onward is cleared
            // in lo and set in hi.
            lo = (byte[])addr.Clone();
            hi = (byte[])addr.Clone();
            // A negative bits count is treated as 0 (the whole address space). A count at or
            // beyond the address length leaves lo and hi equal to the address. The length comes
            // from the array, so 4-byte addresses work too.
            for (int i = Math.Max(0, bits); i < addr.Length * 8; i++)
            {
                // For bits = 120 on a 16-byte address, i runs 120..127, all in byte 15, so lo ends
                // in 00 and hi in ff.
                lo[i / 8] &= (byte)~(0x80 >> (i % 8));
                hi[i / 8] |= (byte)(0x80 >> (i % 8));
            }
        }

        /// <summary>Union of closed ranges: sorted, overlapping and adjacent ranges joined.</summary>
        public static List<byte[][]> Merge(IEnumerable<byte[][]> ranges)
        {
            List<byte[][]> res = new List<byte[][]>();
            List<byte[][]> sorted = ranges.ToList();
            // Sorting by start address lets one pass join ranges: each range either extends the
            // last output range or begins a new one.
            sorted.Sort(delegate(byte[][] a, byte[][] b) { return Cmp(a[0], b[0]); });
            foreach (byte[][] r in sorted)
            {
                if (res.Count > 0)
                {
                    byte[][] last = res[res.Count - 1];
                    // next == null means the last range already reaches the highest address, so
                    // every later range overlaps it.
                    byte[] next = Inc(last[1]);
                    if (next == null || Cmp(r[0], next) <= 0) // touching or overlapping
                    {
                        // Only the end can grow, because the sort guarantees r starts no earlier
                        // than last. A range inside last changes nothing.
                        if (Cmp(r[1], last[1]) > 0) last[1] = r[1];
                        continue;
                    }
                }
                // A new outer array is added, so extending last[1] later never alters the caller's
                // range arrays, though the byte arrays are shared.
                res.Add(new[] { r[0], r[1] });
            }
            return res;
        }

        /// <summary>The range lo..hi minus the union of the holes, as the remaining ranges.</summary>
        public static List<byte[][]> Subtract(byte[] lo, byte[] hi, IEnumerable<byte[][]> holes)
        {
            List<byte[][]> res = new List<byte[][]>();
            byte[] pos = lo;
            // Holes of another address length, such as IPv4 holes against an IPv6 range, are
            // ignored. Merging first keeps the holes sorted and disjoint for the single pass
            // below.
            foreach (byte[][] h in Merge(holes.Where(h => h[0].Length == lo.Length)))
            {
                if (pos == null) break;
                // The hole ends before the uncovered part begins, so it removes nothing.
                if (Cmp(h[1], pos) < 0) continue;
                if (Cmp(h[0], hi) > 0) break;
                // The gap before the hole survives. With lo ::0, hi ::ff and hole ::10-::1f, this
                // adds ::0-::f.
                if (Cmp(h[0], pos) > 0) res.Add(new[] { pos, Dec(h[0]) });
                // Skips past the hole, to ::20 in that example. Null marks that the rest up to hi
                // is covered, and also avoids Inc wrapping at the top address.
                pos = Cmp(h[1], hi) >= 0 ? null : Inc(h[1]);
            }
            // Adds the tail after the last hole, ::20-::ff in the example. Nothing is added when
            // the range is fully covered.
            if (pos != null && Cmp(pos, hi) <= 0) res.Add(new[] { pos, hi });
            return res;
        }

        /// <summary>Shortest text for a range: a single address, or CIDR, or "lo-hi".</summary>
        public static string RangeText(byte[] lo, byte[] hi)
        {
            System.Func<byte[], string> txt = b => new System.Net.IPAddress(b).ToString();
            if (Cmp(lo, hi) == 0) return txt(lo);
            int total = lo.Length * 8;
            // Tries the widest prefix first, and only one prefix length can match lo and hi
            // exactly. For 2001:db8:: to 2001:db8::ff the match is at bits = 120, giving
            // "2001:db8::/120".
            for (int bits = 0; bits < total; bits++)
            {
                byte[] lo2, hi2;
                Prefix(lo, bits, out lo2, out hi2);
                // Bits equal to the full length would mean a single address, which is handled
                // above, so the loop stops one short.
                if (Cmp(lo2, lo) == 0 && Cmp(hi2, hi) == 0) return txt(lo) + "/" + bits;
            }
            // Ranges that are not a single aligned block, such as ::1 to ::ff, fall back to
            // "lo-hi".
            return txt(lo) + "-" + txt(hi);
        }
    }

    /// <summary>
    /// Licensing. A license is licence data signed by the licence server with its RSA private
    /// key; it is bound to this installation's machine id, so a copied key string is useless.
    /// Offline grace: once the server has been reached the licence is honoured for 7 days
    /// without it - but the licence's own expiry date applies.
    /// </summary>
    static class License
    {
        // Public half of the licence-signing key (the private half lives only on the licence
        // server).
        const string PublicKey = "<RSAKeyValue><Modulus>4GG9uRjpwTdleD4UoSCSW+Je2g3Yy3XSHmtZCQMG/ZaFqANDet6GcLblJC3fLB41ZLVRbIj/CJ+Dv3SxNiBjoVXv7fZ3VxjjgUapI5PtA1t2tLFU8lWf1I3IOo2gRRvG/PSlHxOfomgXDu8GUqWe0rVQ7onJ+KoKNI9nXxR+NGwZQymTqEkPmtOJSLVkWPzlEvq64OfKUuCn0d3ka37IPXChEEProKsNcpXw9GktKP+YibiQKJPVvaZ5TUma7kf+w4swiDP8H1stHQLmvEn8u+JAmbvBsCK5vL+rFSYruU9DAlSHlIJ41t4gB3sXMGipOsVjFhpBaeZSC/5VXdPDVQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public const int OfflineDays = 7;   // days the licence holds without reaching the server
        public const string ServerPlanNote = "part of the Quametix Pro plan - Help > License";
        static string _cacheText = "", _cacheFeatures = "";
        /// <summary>
        /// Starts true, so Periodic logs on the first run only if the licence is then inactive.
        /// </summary>
        static bool _lastActive = true;

        static string _machineId, _fingerprint;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern uint GetSystemFirmwareTable(uint provider, uint id, byte[] buf, uint size);

        public static string MachineId { get { Ident(); return _machineId; } }
        public static string Fingerprint { get { Ident(); return _fingerprint; } }

        static void Ident()
        {
            // The ids are computed once per process and cached, because the registry and firmware
            // reads are not repeated.
            if (_machineId != null) return;
            string guid = null;
            try
            {
                // The 64-bit registry view is opened on a 64-bit OS, so a 32-bit process reads the
                // same MachineGuid as a 64-bit one.
                using (Microsoft.Win32.RegistryKey bk = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                        Environment.Is64BitOperatingSystem ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Registry32))
                using (Microsoft.Win32.RegistryKey k = bk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    guid = k != null ? k.GetValue("MachineGuid") as string : null;
            }
            catch { }
            // Falls back to the computer name when the GUID cannot be read. A missing SMBIOS UUID
            // adds an empty part, so the id still forms but differs from one that includes it.
            string baseId = "quametix-machine:" + ((guid ?? Environment.MachineName).ToLowerInvariant())
                            + "|" + (SmbiosUuid() ?? "");
            byte[] h; using (SHA256 s = SHA256.Create()) h = s.ComputeHash(Encoding.UTF8.GetBytes(baseId));
            string hex = BitConverter.ToString(h).Replace("-", "");
            // The fingerprint is the first 16 hex digits of the hash in four groups of four. The
            // machine id is the Base64 of the full 32-byte hash, and it must equal field 1 of a
            // licence for Parse to accept it.
            _fingerprint = hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
            _machineId = Convert.ToBase64String(h);
        }

        static string SmbiosUuid()
        {
            try
            {
                // RSMB = SMBIOS table
                const uint RSMB = 0x52534D42;
                // The first call with a null buffer only asks for the size needed; the second
                // fills the buffer.
                uint sz = GetSystemFirmwareTable(RSMB, 0, null, 0);
                if (sz == 0) return null;
                byte[] buf = new byte[sz];
                if (GetSystemFirmwareTable(RSMB, 0, buf, sz) == 0) return null;
                // The raw firmware data begins with an 8-byte header whose 32-bit length sits at
                // offset 4, so the structures start at offset 8 and end is clamped to the buffer.
                int len = BitConverter.ToInt32(buf, 4); // table length from the header
                int pos = 8, end = Math.Min(buf.Length, 8 + len);
                while (pos + 4 <= end)
                {
                    byte type = buf[pos], slen = buf[pos + 1];
                    if (slen < 4) break;
                    // Each structure starts with its type byte and formatted-area length. A type 1
                    // record of 24 or more bytes holds the 16-byte UUID.
                    if (type == 1 && slen >= 24) // type 1 = system information, UUID at offset 8
                    {
                        byte[] u = new byte[16];
                        Array.Copy(buf, pos + 8, u, 0, 16);
                        bool allSame = true;
                        // A UUID made of one repeated byte, such as all 00 or all ff, is treated
                        // as absent so that machines with unset firmware ids do not share an id.
                        for (int i = 1; i < 16; i++) if (u[i] != u[0]) { allSame = false; break; }
                        return allSame ? null : BitConverter.ToString(u);
                    }
                    if (type == 127) break;
                    // skip the formatted area and read the string-set terminator (00 00)
                    int q = pos + slen;
                    while (q + 1 < end && (buf[q] != 0 || buf[q + 1] != 0)) q++;
                    // Steps past the double-zero terminator to the next structure's header. Type
                    // 127 above ends the walk early, and a length under 4 stops a malformed table
                    // from looping.
                    pos = q + 2;
                }
            }
            catch { }
            return null;
        }

        public static string Key { get { return EngineSettings.Text("LicenseKey", ""); } }

        /// <summary>Last stored verification result without touching the network.</summary>
        public static Info Last
        {
            get
            {
                // Reads only stored settings. Both the signed data and its signature must be
                // present; SetKey empties them, so Last is null until the next successful Check.
                string data = EngineSettings.Text("LicenseData", ""), sig = EngineSettings.Text("LicenseSig", "");
                if (data.Length == 0 || sig.Length == 0) return null;
                return Parse(data, sig, null);
            }
        }

        // data fields: QUAMETIX-LICENSE-1 | machine | key | status | valid_until | plan
        //              | customer | ai | trial | issued | nonce | message | features
        static Info Parse(string data, string sig, string nonce)
        {
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24)))
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(PublicKey);
                    // The signature is checked over the raw data before any field is trusted. A
                    // bad signature, or bad Base64 that throws into the catch, gives null.
                    if (!rsa.VerifyData(Encoding.UTF8.GetBytes(data), "SHA256", Convert.FromBase64String(sig))) return null;
                }
                string[] f = data.Split('|');
                // At least 12 fields and the exact format tag are required; the features field at
                // index 12 is optional.
                if (f.Length < 12 || f[0] != "QUAMETIX-LICENSE-1") return null;
                // Fields are percent-encoded, so a literal | inside a value cannot shift the field
                // split.
                for (int i = 0; i < f.Length; i++) f[i] = Uri.UnescapeDataString(f[i]);
                if (f[1] != MachineId) return null;          // bound to another machine
                if (nonce != null && f[10] != nonce) return null; // replayed / old answer
                Info i2 = new Info { Signed = true, Status = f[3], Plan = f[5], Customer = f[6],
                                     Ai = f[7] == "1", Trial = f[8] == "1", Message = f[11], Features = f.Length > 12 ? f[12] : "" };
                DateTime vu;
                i2.ValidUntil = DateTime.TryParseExact(f[4], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out vu) ? (DateTime?)vu : null;
                DateTime iss;
                i2.Issued = DateTime.TryParseExact(f[9], "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out iss) ? iss : DateTime.MinValue;
                // The key is compared case-insensitively against the stored key, so the key must
                // be set before an answer is parsed, which is why StartTrial calls SetKey before
                // Store.
                if (!String.Equals(f[2], Key, StringComparison.OrdinalIgnoreCase)) return null;
                // ValidUntil is a date-only value compared with today's local date, so the licence
                // stays valid through its last day. No expiry date means valid as long as the
                // status is "active".
                i2.Valid = i2.Status == "active" && (!i2.ValidUntil.HasValue || i2.ValidUntil.Value >= DateTime.Today);
                return i2;
            }
            catch { return null; }
        }

        /// <summary>Is this named feature available? An empty features list means all.</summary>
        public static bool Has(string feature)
        {
            Evaluate();
            // An empty list, also the result when there is no key or no stored licence, enables
            // every feature.
            if (_cacheFeatures.Length == 0) return true;
            string h = "," + _cacheFeatures + ",";
            // Wrapping both sides in commas matches whole names only: for "fw,ai" the search for
            // ",ai," in ",fw,ai," succeeds, while "a" would not.
            return h.IndexOf("," + feature + ",", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        public static string BuyUrl
        {
            get {
                string b = EngineSettings.Text("BuyUrl", "https://shop.example/buy.html");
                Info i = Last;
                string cur = (i != null && !i.Trial && i.Plan.Length > 0) ? i.Plan : "";
                // Uses & when the configured address already has a query. The current plan is
                // passed only for a paid, non-trial licence with a plan name.
                return b + (b.Contains("?") ? "&" : "?") + "key=" + Uri.EscapeDataString(Key)
                       + (cur.Length > 0 ? "&current=" + Uri.EscapeDataString(cur) : "");
            }
        }
        public static string ManageUrl { get { return EngineSettings.Text("LicenseManageUrl", ""); } }
        public static bool Paid { get { return EngineSettings.Text("LicensePaid", "") == "1"; } }

        public static Dictionary<string, object> PlanRequest(string action, string plan, string billing, int computers)
        {
            return AiRelayClient.Call(new Dictionary<string, object> {
                {"cmd","plan"}, {"action", action}, {"plan", plan ?? ""},
                {"billing", billing ?? ""}, {"computers", computers.ToString(CultureInfo.InvariantCulture)} }, 60, false);
        }
        public static string PlanName { get { Info i = Last; return i != null && i.Plan.Length > 0 ? i.Plan : ""; } }
        public static bool Active { get { Evaluate(); return _cacheActive; } }
        public static string StateText { get { Evaluate(); return _cacheText; } }

        public static void Invalidate() { _cacheAt = DateTime.MinValue; }

        static bool _cacheActive;
        static DateTime _cacheAt;

        static void Evaluate()
        {
            // Results are reused for 10 seconds; Invalidate sets _cacheAt to MinValue so that the
            // next read recomputes.
            if ((DateTime.UtcNow - _cacheAt).TotalSeconds < 10) return;
            string text;
            bool active = Compute(out text);
            string feat = "";
            // Features are taken only when a key exists, so without a key Has reports every
            // feature as available.
            try { if (Key.Length > 0) { Info fi = Last; if (fi != null) feat = fi.Features ?? ""; } } catch { }
            _cacheActive = active; _cacheText = text; _cacheFeatures = feat; _cacheAt = DateTime.UtcNow;
        }

        static bool Compute(out string text)
        {
            DateTime now = DateTime.UtcNow;
            // Anti clock-rollback: remember the latest point in time seen.
            long seen;
            DateTime lastSeen = Int64.TryParse(EngineSettings.Text("LicenseSeenUtc", ""), out seen) ? new DateTime(seen, DateTimeKind.Utc) : DateTime.MinValue;
            // If the stored latest time is more than 2 hours ahead of now, the clock was set back,
            // and protection stops until the time is corrected.
            if (lastSeen > now.AddHours(2)) { text = "The computer's clock is behind the last licence check - set the correct time."; return false; }
            // The latest time is written at most once an hour, which limits setting writes while
            // keeping the rollback check current.
            if ((now - lastSeen).TotalHours >= 1)
                try { EngineSettings.SetText("LicenseSeenUtc", now.Ticks.ToString(CultureInfo.InvariantCulture)); } catch { }

            if (Key.Length == 0)
            {
                // Without a key protection runs for 7 days from the first check.
                long since;
                // The first check without a key stores its time, and every later check counts from
                // that stored time.
                if (!Int64.TryParse(EngineSettings.Text("LicenseNoKeySince", ""), out since))
                {
                    since = now.Ticks;
                    try { EngineSettings.SetText("LicenseNoKeySince", since.ToString(CultureInfo.InvariantCulture)); } catch { }
                }
                // The day count is truncated: 2.5 days after the first check gives 7 - 2 = 5 days
                // left; from 7 full days on it is 0 and protection stops.
                int reminder = OfflineDays - (int)((now - new DateTime(since, DateTimeKind.Utc)).TotalDays);
                text = reminder <= 0
                    ? "No license key - protection is stopped. Enter your key: Help > License."
                    : "No license key - enter one within " + reminder + " day" + (reminder == 1 ? "" : "s") + " (Help > License).";
                return reminder > 0;
            }
            Info info = Last;
            if (info == null) { text = "The license has not been checked yet - Help > License > Check license."; return false; }
            if (!info.Valid)
            {
                text = (info.Status == "active" && info.ValidUntil.HasValue)
                    ? (info.Trial ? "The trial ended on " : "The license ended on ") + info.ValidUntil.Value.ToString("yyyy-MM-dd") + " - protection is stopped."
                    : (info.Message.Length > 0 ? info.Message : "The license is not valid") + " - protection is stopped.";
                return false;
            }
            long ok;
            // The grace period counts from the last valid server answer; before any has been
            // stored it counts from the licence's issue time.
            DateTime last = Int64.TryParse(EngineSettings.Text("LicenseOkUtc", ""), out ok) ? new DateTime(ok, DateTimeKind.Utc) : info.Issued;
            double days = (now - last).TotalDays;
            // Offline grace is 7 days (must reconnect to the internet weekly).
            if (days > OfflineDays)
            {
                text = "The license server could not be reached for " + (int)days + " days - protection is stopped until it is reached again.";
                return false;
            }
            StringBuilder sb = new StringBuilder(info.Trial ? "Trial" : "Licensed");
            if (!info.Trial && info.Customer.Length > 0) sb.Append(" to " + info.Customer);
            if (info.ValidUntil.HasValue)
            {
                // For a paid licence with more than 30 days left the end date is shown; otherwise
                // the days left, which can be 0 on the last day.
                int left = (int)(info.ValidUntil.Value - DateTime.Today).TotalDays;
                sb.Append(!info.Trial && left > 30 ? " until " + info.ValidUntil.Value.ToString("yyyy-MM-dd")
                                                   : " - " + left + " day" + (left == 1 ? "" : "s") + " left");
            }
            // From the second day offline the remaining grace is shown: 3.4 days gives "3 days - 4
            // left".
            if (days > 1) sb.Append(" (server not reached for " + (int)days + " days - " + (OfflineDays - (int)days) + " left)");
            text = sb.ToString();
            return true;
        }

        static string NewNonce()
        {
            byte[] b = new byte[16];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return Convert.ToBase64String(b);
        }

        static Info Store(Dictionary<string, object> r, string nonce, out string error)
        {
            error = null;
            string data = S(r, "license"), sig = S(r, "sig");
            // A missing licence field means the server refused; its error text is passed through
            // when present.
            if (data.Length == 0) { error = S(r, "error").Length > 0 ? S(r, "error") : "the license server sent no license"; return null; }
            Info info = Parse(data, sig, nonce);
            if (info == null)
            {
                error = "the answer is not a genuine Quametix license (wrong signature or not for this computer)";
                // Leaves an in-product trace so a wording or signature mismatch no longer
                // looks like a perfectly good server answer.
                string[] f = data.Split('|');
                try { ProblemReport.Note("license-answer", "The license server's answer was not accepted",
                        "License.Store: " + error + ".\r\nFormat: " + (f.Length > 0 ? f[0] : "")
                        + ", fields: " + f.Length + ", signature: " + (sig.Length > 0 ? sig.Length + " characters" : "missing")
                        + "\r\nIssued for this computer: " + (f.Length > 1 ? (Uri.UnescapeDataString(f[1]) == MachineId ? "yes" : "NO") : "?")
                        + ", for this key: " + (f.Length > 2 ? (String.Equals(Uri.UnescapeDataString(f[2]), Key, StringComparison.OrdinalIgnoreCase) ? "yes" : "NO") : "?")
                        + ", answer to this request: " + (f.Length > 10 ? (Uri.UnescapeDataString(f[10]) == nonce ? "yes" : "NO (replayed / old answer)") : "?")
                        + "\r\nServer: " + AiRelayClient.Host + ":" + AiRelayClient.Port, null); } catch { }
                return null;
            }
            // genuine, here and fresh -> store
            EngineSettings.SetText("LicenseData", data);
            EngineSettings.SetText("LicenseSig", sig);
            EngineSettings.SetText("LicenseManageUrl", S(r, "manage"));
            EngineSettings.SetText("LicensePaid", S(r, "paid") == "True" ? "1" : "");
            // Only a valid answer moves the offline-grace anchor that Compute reads.
            if (info.Valid) EngineSettings.SetText("LicenseOkUtc", DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
            // Stored for every accepted answer, valid or not, so Periodic waits 6 hours before
            // asking again.
            EngineSettings.SetText("LicenseCheckedUtc", DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
            Invalidate();
            if (!info.Valid) error = info.Message.Length > 0 ? info.Message : "the license is not valid";
            return info;
        }

        static string S(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }

        /// <summary>Ask the licence server for a fresh licence. Needs an existing key.</summary>
        public static Info Check(out string error)
        {
            // A check needs a key, because the server answer must carry the same key to pass
            // Parse.
            if (Key.Length == 0) { error = "no license key"; return null; }
            string nonce = NewNonce();
            Dictionary<string, object> r;
            // The fresh nonce must come back in field 10, so a stored or replayed answer is
            // rejected. An untrusted certificate is rethrown for the caller; any other failure
            // becomes the error text.
            try { r = AiRelayClient.Call(new Dictionary<string, object> { {"cmd","license"}, {"nonce", nonce} }, 30, false); }
            catch (AiRelayClient.UntrustedCertificate) { throw; }
            catch (Exception ex) { error = "the license server cannot be reached: " + ex.Message; return null; }
            return Store(r, nonce, out error);
        }

        /// <summary>Start an evaluation period: the server mints a key for this computer with a
        /// time-limited grant, and this installation adopts it.</summary>
        public static Info StartTrial(out string error)
        {
            string nonce = NewNonce();
            Dictionary<string, object> r;
            try { r = AiRelayClient.Call(new Dictionary<string, object> { {"cmd","trial"}, {"nonce", nonce} }, 30, true); }
            catch (AiRelayClient.UntrustedCertificate) { throw; }
            catch (Exception ex) { error = "the license server cannot be reached: " + ex.Message; return null; }
            if (S(r, "key").Length == 0) { error = S(r, "error").Length > 0 ? S(r, "error") : "no trial was started"; return null; }
            // The key must be stored before Store, since Parse compares the answer's key with the
            // stored one. SetKey also clears the old licence data and token, so the token from
            // this answer is set after it.
            SetKey(S(r, "key"));
            if (S(r, "token").Length > 0) AiRelayClient.SetToken(S(r, "token"));
            return Store(r, nonce, out error);
        }

        public static void SetKey(string key)
        {
            // Keys are normalised to upper case. The same key again is a no-op, which keeps the
            // current licence data and relay token.
            key = (key ?? "").Trim().ToUpperInvariant();
            if (key == Key) return;
            // the relay token belongs to a key -> drop it so the next AI call re-authenticates
            EngineSettings.SetText("AiRelayToken", "");
            // The old licence belonged to the previous key, so it is dropped until the new key is
            // checked.
            EngineSettings.SetText("LicenseData", "");
            EngineSettings.SetText("LicenseSig", "");
            EngineSettings.SetText("LicenseKey", key);
            Invalidate();
        }

        /// <summary>Once every few hours refresh in the background; optionally log state changes.</summary>
        public static void Periodic(Action<string> log)
        {
            try
            {
                long ch;
                DateTime checked_ = Int64.TryParse(EngineSettings.Text("LicenseCheckedUtc", ""), out ch) ? new DateTime(ch, DateTimeKind.Utc) : DateTime.MinValue;
                // The server is asked only when a key exists and the last accepted answer is 6 or
                // more hours old. A failed answer does not update that time, so it is retried on
                // the next call.
                if ((DateTime.UtcNow - checked_).TotalHours >= 6 && Key.Length > 0)
                {
                    string err = null;
                    try { Check(out err); } catch (Exception ex) { err = ex.Message; }
                    if (err != null && log != null) log("license check: " + err);
                }
                // Forces a fresh evaluation, so the state change is seen at once instead of after
                // the 10-second cache.
                Invalidate();
                bool active = Active;
                // Logs only when the active state flips, with the state text for either direction.
                if (active != _lastActive && log != null)
                    log(active ? "license: valid - protection active (" + StateText + ")" : "license: " + StateText);
                _lastActive = active;
            }
            catch { }
        }

        public sealed class Info
        {
            public bool Signed, Valid, Ai, Trial;
            public string Status = "", Customer = "", Plan = "", Message = "", Features = "";
            public DateTime? ValidUntil;
            public DateTime Issued;
        }
    }

    /// <summary>A failed-login record: where it came from, which service, and how often.</summary>
    public class LoginFailure
    {
        /// <summary>
        /// Time converts to and from this field, so the value is always kept in UTC.
        /// </summary>
        public DateTime Utc;  // stored in UTC
        public string   Ip;
        public string   Service;
        public string   User;
        public int      Count;
        public bool     Banned;
        public DateTime Time
        {
            get { return UtcTime.ToLocal(Utc); }   // shown in local time
            set { Utc = UtcTime.ToUtc(value); }
        }
        public string Line
        {
            // Null Ip or Service values simply print as empty text, and Action starts as "" so
            // that its length check here never sees null.
            get { return "Failed login from " + Ip + "  -  " + Service + (String.IsNullOrEmpty(User) ? "" : ", user " + User)
                         + "  (" + Count + " in " + EngineSettings.LoginWindowHours + " h" + (Action.Length > 0 ? ", " + Action : "") + ")"; }
        }
        public string Action = "";       // what was done about it (empty = nothing)
        public string Workstation = "";  // caller computer name
        public string Detail = "";       // event-specific extra lines
    }
}
