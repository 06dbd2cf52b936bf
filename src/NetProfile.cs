using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;


namespace WinFwView {
  // Network-profile helpers.
  //
  //  - Classify / ProfileOf: adapter (GUID-keyed category) -> "Public"/"Private"/"Domain"
  //    (NLM COM interfaces, raw vtables).
  //  - IsPrivate(ip): RFC1918 / loopback / link-local / ULA / ...
  //  - InLocalSubnet(ip): does this address fall inside one of *this* machine's
  //    own directly-connected subnets?
  //  - LanRuleRemoteIps: the LAN ranges taken from the adapters and the routing table.
  internal static class NetProfile {
    public const int AttackPrefixV6 = 64;
    public const string InternetRanges = "1.0.0.0-9.255.255.255,11.0.0.0-126.255.255.255,128.0.0.0-169.253.255.255,169.255.0.0-172.15.255.255,172.32.0.0-192.167.255.255,192.169.0.0-223.255.255.255,2000::/3";

    // --- Cache: snapshot the adapters + GUIDs of the profiles we need ---
    private static List<Iface> _ifaces = new List<Iface>();
    private static DateTime _when = DateTime.MinValue;
    private static readonly object _lock = new object();
    // Any address or availability change drops the snapshot.
    static NetProfile() {
      try {
        // An exception escaping a static constructor would make the whole class unusable, so a
        // failed subscription is ignored and only the 20-second expiry remains.
        NetworkChange.NetworkAddressChanged += (s, e) => Invalidate();
        NetworkChange.NetworkAvailabilityChanged += (s, e) => Invalidate();
      } catch { }
    }

    // Forces the next Refresh to re-read the adapters; otherwise the snapshot is
    // valid for twenty seconds.
    public static void Invalidate() { lock (_lock) { _when = DateTime.MinValue; } }

    public static void Refresh(bool force) {
      lock (_lock) {
        // A snapshot younger than 20 seconds is reused unless forced. MinValue means none has been
        // taken yet.
        if (!force && _when != DateTime.MinValue && (DateTime.UtcNow - _when).TotalSeconds < 20) return;
      // Categories by adapter GUID.
      Dictionary<string, string> catByGuid = CategoriesByAdapter();
      List<Iface> list = new List<Iface>();
      try {
        foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces()) {
          if (n.OperationalStatus != OperationalStatus.Up) continue;
          // Loopback adapters never enter the snapshot, which is why IsOwnAddress tests loopback
          // separately.
          if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
          Iface ifc = new Iface { Name = n.Name, Id = n.Id };
          string prof;
          if (n.Id != null && catByGuid.TryGetValue(n.Id, out prof)) ifc.Profile = prof;
          try {
            foreach (UnicastIPAddressInformation ua in n.GetIPProperties().UnicastAddresses) {
              // Own holds every family, but Nets gets IPv4 entries only.
              ifc.Own.Add(Norm(ua.Address.ToString()));
              if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
              uint ip = ToUint(ua.Address);
              uint mask = uint.MaxValue;
              // A missing or zero mask leaves the all-ones mask, so the entry is a /32 that
              // matches only the address itself.
              try { if (ua.IPv4Mask != null) { uint m = ToUint(ua.IPv4Mask); if (m != 0) mask = m; } } catch { }
              ifc.Nets.Add(new uint[] { ip & mask, mask });
            }
          } catch { }
          // An adapter with no unicast address is dropped from the snapshot.
          if (ifc.Own.Count > 0) list.Add(ifc);
        }
      } catch { }
      foreach (KeyValuePair<IPAddress, int> p in OnLinkV6()) {
        byte[] b = p.Key.GetAddressBytes();
        // Only global unicast (first three bits 001, i.e. 2000::/3) with a prefix of 32 to 128
        // bits counts as a routable on-link network. For example, 2001:db8:1:2::5 with length 64
        // gives b[0] = 0x20, and 0x20 & 0xE0 = 0x20.
        bool routable = (b[0] & 0xE0) == 0x20 && p.Value >= 32 && p.Value <= 128;
        if (!routable) continue; // link-local, ULA, multicast: already in the LAN class
        string own = Norm(p.Key.ToString());
        foreach (Iface ifc in list) {
          // Both sides are in Norm form. Every adapter that owns the address gets the prefix.
          if (!ifc.Own.Contains(own)) continue;
          byte[] lo, hi;
          Ipv6.Prefix(b, p.Value, out lo, out hi);
          // One entry per prefix, however many of the adapter's addresses lie in it.
          if (!ifc.Nets6.Any(n => n.Len == p.Value && Ipv6.Cmp(n.Lo, lo) == 0)) ifc.Nets6.Add(new Net6 { Lo = lo, Hi = hi, Len = p.Value });
        }
      }
      // The list is swapped in whole, never changed in place. Readers copy the reference under the
      // lock and then iterate without it, so a built snapshot must stay unmodified.
      _ifaces = list;
      _when = DateTime.UtcNow;
      }
    }

    /// <summary>
    /// Profile stays "" when Network List Manager gave no category for the adapter's GUID.
    /// </summary>
    private sealed class Iface {
      public string Name;
      public string Id;
      public string Profile = "";
      public readonly List<uint[]> Nets = new List<uint[]>();  // {ip, mask}
      public readonly HashSet<string> Own = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      public readonly List<Net6> Nets6 = new List<Net6>();  // directly connected, global-scope
    }

    /// <summary>
    /// Lo and Hi are the inclusive bounds of the prefix. Text reads like "2001:db8:1:2::/64".
    /// </summary>
    private sealed class Net6 { public byte[] Lo, Hi; public int Len; public string Text { get { return new IPAddress(Lo) + "/" + Len; } } }

    [DllImport("iphlpapi.dll", SetLastError = false)]
    private static extern int GetUnicastIpAddressTable(ushort family, out IntPtr table);
    [DllImport("iphlpapi.dll", SetLastError = false)]
    private static extern void FreeMibTable(IntPtr p);
    [DllImport("iphlpapi.dll", SetLastError = false)]
    private static extern int GetIpForwardTable(IntPtr table, ref int size, bool order);

    // GetUnicastIpAddressTable returns MIB_UNICASTIPADDRESS_TABLE: ULONG NumEntries at [0],
    // then rows of 80 bytes from offset 8. In a row: the address family at 0, the IPv6
    // address at 8, OnLinkPrefixLength at 60 and DadState at 64.
    private static List<KeyValuePair<IPAddress, int>> OnLinkV6() {
      var result = new List<KeyValuePair<IPAddress, int>>();
      IntPtr table = IntPtr.Zero;
      try {
        if (GetUnicastIpAddressTable(23 /* AF_INET6 */, out table) != 0 || table == IntPtr.Zero) return result;
        int count = Marshal.ReadInt32(table);
        // The 100000 cap keeps a bad count from walking far past the table.
        for (int i = 0; i < count && i < 100000; i++) {
          // Rows start after the 8-byte header and are 80 bytes each, so row 2 starts at offset 8
          // + 2*80 = 168.
          IntPtr row = new IntPtr(table.ToInt64() + 8 + (long)i * 80);
          if (Marshal.ReadInt16(row) != 23 /* AF_INET6 */) continue;
          if (Marshal.ReadInt32(row, 64) < 3) continue; // DadState: only deprecated or preferred addresses
          byte[] b = new byte[16];
          Marshal.Copy(new IntPtr(row.ToInt64() + 8), b, 0, 16);
          // The on-link prefix length is a single byte in the row.
          result.Add(new KeyValuePair<IPAddress, int>(new IPAddress(b), Marshal.ReadByte(row, 60)));
        }
      } catch { } finally { if (table != IntPtr.Zero) { try { FreeMibTable(table); } catch { } } }
      return result;
    }

    // The on-link IPv6 prefixes of the adapters. Trusted means only those on a
    // Private or Domain network; a Public adapter is left out.
    private static List<Net6> OnLink6(bool trusted) {
      Refresh(false);
      List<Iface> snapshot;
      lock (_lock) { snapshot = _ifaces; }
      var nets = new List<Net6>();
      // Without trusted, every adapter's prefixes are returned, Public ones included.
      foreach (Iface ifc in snapshot) if (!trusted || ifc.Profile == "Domain" || ifc.Profile == "Private") nets.AddRange(ifc.Nets6);
      return nets;
    }

    private static bool In6(List<Net6> nets, byte[] b) {
      foreach (Net6 n in nets) if (Ipv6.Cmp(b, n.Lo) >= 0 && Ipv6.Cmp(b, n.Hi) <= 0) return true;
      return false;
    }

    // Map an address to (adapter name, firewall profile) for the UI.
    public static void Classify(string localIp, string remoteIp, out string adapter, out string profile) {
      adapter = "";
      profile = "";
      Refresh(false);
      List<Iface> snapshot;
      lock (_lock) { snapshot = _ifaces; }

      // An exact owned address beats a subnet match, and the local side is tried before the remote
      // at each stage.
      Iface hit = ByOwn(snapshot, localIp) ?? ByOwn(snapshot, remoteIp)
                  ?? BySubnet(snapshot, localIp) ?? BySubnet(snapshot, remoteIp);
      if (hit != null) { adapter = hit.Name; profile = hit.Profile; }
    }

    // Interface that owns the exact IP (local = the machine's own address).
    private static Iface ByOwn(List<Iface> ifaces, string ip) {
      if (string.IsNullOrEmpty(ip)) return null;
      string key = Norm(ip);
      foreach (Iface f in ifaces) if (f.Own.Contains(key)) return f;
      return null;
    }

    // Longest-prefix subnet match (remote going out through that NIC).
    private static Iface BySubnet(List<Iface> ifaces, string ip) {
      uint v;
      if (!TryIp(ip, out v)) return null;
      Iface best = null;
      uint bestMask = 0;
      foreach (Iface f in ifaces) {
        foreach (uint[] n in f.Nets) {
          if ((v & n[1]) == n[0] && (best == null || n[1] >= bestMask)) { best = f; bestMask = n[1]; }
        }
      }
      return best;
    }

    // Normalize IPv4 / IPv6 for comparison.
    private static string Norm(string ip) {
      if (string.IsNullOrEmpty(ip)) return "";
      return Canon(ip) ?? ip.ToLowerInvariant();
    }

    // Normalize an address into one spelling - unwrapping an [IPv6]:port, dropping
    // a zone id, turning a v4-mapped address into plain v4. Null if it is no address.
    public static string Canon(string ip) {
      string host = HostOf(ip);
      int zone = host.IndexOf('%');
      if (zone >= 0) host = host.Substring(0, zone);
      IPAddress ip2;
      // A dotted address with fewer than four parts parses as a shortened form
      // (10.1 = 10.0.0.1), so an incomplete address is refused instead.
      if (host.Length < 2 || !IPAddress.TryParse(host, out ip2)) return null;
      if (ip2.AddressFamily == AddressFamily.InterNetwork && host.Split('.').Length != 4) return null;
      byte[] b = ip2.GetAddressBytes();
      if (IsV4Mapped(b)) return new IPAddress(new byte[] { b[12], b[13], b[14], b[15] }).ToString();
      return ip2.ToString().ToLowerInvariant();    // lowercase makes compare case-agnostic
    }

    // The host part of an endpoint: [v6]:port loses the brackets and port, v4:port
    // loses the port. A bare v6 has several colons and is left as it is.
    public static string HostOf(string ep) {
      string s = (ep ?? "").Trim();
      if (s.Length == 0) return "";
      // Without a closing bracket, only the leading '[' is dropped.
      if (s[0] == '[') { int b = s.IndexOf(']'); return b > 0 ? s.Substring(1, b - 1) : s.TrimStart('['); }
      int c = s.IndexOf(':');
      // Exactly one colon marks a v4:port, so "*:*" gives "*".
      return c > 0 && c == s.LastIndexOf(':') ? s.Substring(0, c) : s;
    }

    // The port of an endpoint, "" when it carries none - same test as HostOf.
    public static string PortOf(string ep) {
      string s = (ep ?? "").Trim();
      if (s.Length == 0) return "";
      // A bracketed host without "]:" has no port.
      if (s[0] == '[') { int b = s.IndexOf("]:", StringComparison.Ordinal); return b > 0 ? s.Substring(b + 2) : ""; }
      int c = s.IndexOf(':');
      return c > 0 && c == s.LastIndexOf(':') ? s.Substring(c + 1) : ""; // one colon: a v4:port (a bare v6 has many)
    }

    // The endpoint as ip:port, with brackets around a v6 address.
    public static string Endpoint(string ip, int port) { return (ip ?? "").IndexOf(':') >= 0 ? "[" + ip + "]:" + port : ip + ":" + port; }

    public static string AttackKey(string ip) {
      // Key on /64 for v6: a scanner rotates through its routed prefix, so an exact
      // address rarely repeats. v4 keys on the full address.
      string host = Canon(ip);
      // Text that is no address comes back unchanged, and null comes back as "".
      if (host == null) return ip ?? "";
      if (host.IndexOf(':') < 0) return host;
      byte[] lo, hi;
      // Canon returned a valid spelling, so Parse cannot fail here. For example,
      // 2001:db8:1:2:aaaa:bbbb:cccc:dddd becomes 2001:db8:1:2::/64.
      Ipv6.Prefix(IPAddress.Parse(host).GetAddressBytes(), AttackPrefixV6, out lo, out hi);
      return new IPAddress(lo) + "/" + AttackPrefixV6;
    }

    // --- Address scanning ----------------------------------------------------------
    // Candidate tokens: runs of hex digits, colons and dots not glued to a word.
    private static readonly Regex AddrToken = new Regex(@"(?<![0-9A-Za-z.])[0-9A-Fa-f:.]{3,}");

    public static IEnumerable<string> Addresses(string text) {
      foreach (Match m in AddrToken.Matches(text ?? "")) {
        string host = FromToken(m.Value);
        if (host != null) yield return host;
      }
    }

    private static string FromToken(string t) {
      t = t.TrimEnd('.');   // a sentence's own period
      // Pure hex words such as "cafe" match the pattern but are dropped, since they have no dot or
      // colon.
      if (t.IndexOf('.') < 0 && t.IndexOf(':') < 0) return null;
      string host = Canon(t);
      if (host != null) return host;
      // "::" followed by digits is host::port. Cut at the last "::"; if the host then
      // ends in a lone colon ("x:::port"), keep one colon of it.
      int at = t.LastIndexOf("::", StringComparison.Ordinal);
      // "2001:db8::9::26206" cuts to "2001:db8::9". "2001:db8:::5000" cuts to "2001:db8:", which
      // fails, so the cut one character later, "2001:db8::", is used.
      if (at > 0 && at + 2 < t.Length && t.Substring(at + 2).All(char.IsDigit))
        return Canon(t.Substring(0, at)) ?? Canon(t.Substring(0, at + 1));
      return null;
    }

    public static string FirstAddress(string text) { return Addresses(text).FirstOrDefault(); }

    public static bool IsOwnAddress(string ip) {
      if (string.IsNullOrEmpty(ip)) return false;
      ip = Canon(ip) ?? ip;
      IPAddress parsed;
      // The machine's own loopback counts as owned without consulting the adapters, which never
      // list it.
      if (TryParse(ip, out parsed) && IPAddress.IsLoopback(parsed)) return true;
      Refresh(false);
      List<Iface> snapshot;
      lock (_lock) { snapshot = _ifaces; }
      return ByOwn(snapshot, ip) != null;
    }

    // Does any address of this machine fall inside [lo, hi]? Only addresses of the
    // same length as the range are compared.
    public static bool OwnInRange(byte[] lo, byte[] hi) {
      Refresh(false);
      List<Iface> snapshot;
      lock (_lock) { snapshot = _ifaces; }
      foreach (Iface f in snapshot) {
        foreach (string o in f.Own) {
          IPAddress ip;
          if (!IPAddress.TryParse(o, out ip)) continue;
          byte[] b = ip.GetAddressBytes();
          // The length test keeps v4 addresses out of v6 ranges and v6 addresses out of v4 ranges.
          if (b.Length == lo.Length && Ipv6.Cmp(b, lo) >= 0 && Ipv6.Cmp(b, hi) <= 0) return true;
        }
      }
      return false;
    }

    // Self-test of the address parsing and range helpers; returns the failures.
    internal static List<string> Ipv6SelfTest() {
      var fails = new List<string>();
      Action<string, string, string> check = (name, got, want) => {
        if (got != want) fails.Add(name + ": expected [" + (want ?? "null") + "] got [" + (got ?? "null") + "]");
      };
      check("AttackKey v4", AttackKey("1.2.3.4"), "1.2.3.4");
      check("AttackKey mapped", AttackKey("::ffff:1.2.3.4"), "1.2.3.4");
      check("AttackKey v6", AttackKey("2001:db8:1:2:aaaa:bbbb:cccc:dddd"), "2001:db8:1:2::/64");
      check("AttackKey [v6]:port", AttackKey("[2001:DB8:1:2::5]:443"), "2001:db8:1:2::/64");
      check("Canon scope", Canon("fe80::1%12"), "fe80::1");
      check("Canon mapped", Canon("::FFFF:5.6.7.8"), "5.6.7.8");
      check("Canon incomplete", Canon("10.1"), null);
      check("HostOf [v6]:port", HostOf("[2001:db8::1]:443"), "2001:db8::1");
      check("PortOf [v6]:port", PortOf("[2001:db8::1]:443"), "443");
      check("HostOf v4:port", HostOf("1.2.3.4:80"), "1.2.3.4");
      check("PortOf v4:port", PortOf("1.2.3.4:80"), "80");
      check("HostOf bare v6", HostOf("2001:db8::1"), "2001:db8::1");
      check("PortOf bare v6", PortOf("2001:db8::1"), "");
      check("HostOf UDP *:*", HostOf("*:*"), "*");                 // an unbound UDP socket
      check("Endpoint v6", Endpoint("2001:db8::1", 80), "[2001:db8::1]:80");
      // Log-line wrappings, end to end: a token that never parses must not end the
      // scan before an address to its right.
      check("First by position", FirstAddress("from 2001:db8::5 via 1.2.3.4"), "2001:db8::5");
      check("First [v6]:port", FirstAddress("peer [2001:db8::7]:5000 (x)"), "2001:db8::7");
      check("First %scope", FirstAddress("fe80::1%12 and 1.1.1.1"), "fe80::1");
      check("First v6::port", FirstAddress("rejecting blacklisted connection: 2001:db8::9::26206"), "2001:db8::9");
      check("First v6:::port", FirstAddress("connected: 2001:db8:::5000"), "2001:db8::");
      check("First v4::port", FirstAddress("disconnected: 86.38.187.163::26206 (x)"), "86.38.187.163");
      check("First mapped", FirstAddress("[CLIENT: ::ffff:77.1.2.3]"), "77.1.2.3");
      check("First v4 end of sentence", FirstAddress("Invalid password from 7.7.7.7."), "7.7.7.7");
      check("First no address (time/date)", FirstAddress("23.10.2026 10:00:00.000 started"), null);
      // A v4-mapped loopback is our own, and a /64 ban has to reach the whole block.
      check("Loopback mapped is own", IsOwnAddress("::ffff:127.0.0.1").ToString(), "True");
      check("Private mapped", IsPrivate("::ffff:192.168.1.5").ToString(), "True");
      check("/64 ban range", BanStore.Norm(AttackKey("2001:db8:1:2::99")), "2001:db8:1:2::-2001:db8:1:2:ffff:ffff:ffff:ffff");
      check("Ban mapped -> v4", BanStore.Norm("::ffff:1.2.3.4"), "1.2.3.4");
      // Entries that do not parse as a range are dropped before Internet6 sees them.
      Func<string[], string> net = keep => string.Join(",", UnderAttack.Internet6(keep.Select(s => {
        byte[] lo, hi;
        return ScanExceptions.ParseRange(s, out lo, out hi) ? new byte[][] { lo, hi } : null;
      }).Where(r => r != null).ToList()).ToArray());
      check("Internet6 no exceptions", net(new string[0]), "2000::/3");
      // fe80::/10 lies outside 2000::/3, so it leaves no trace in the expected result. The single
      // address 2a01:4f8:1:2::77 is already inside the /64 carved out.
      check("Internet6 LAN + whitelist + admin", net(new[] { "2001:db8::/32", "2a01:4f8:1:2::/64", "fe80::/10", "2a01:4f8:1:2::77" }), "2000::-2001:db7:ffff:ffff:ffff:ffff:ffff:ffff,2001:db9::-2a01:4f8:1:1:ffff:ffff:ffff:ffff,2a01:4f8:1:3::-3fff:ffff:ffff:ffff:ffff:ffff:ffff:ffff");
      check("Internet6 at the edges", net(new[] { "2000::/16", "3fff::-3fff:ffff:ffff:ffff:ffff:ffff:ffff:ffff" }), "2001::-3ffe:ffff:ffff:ffff:ffff:ffff:ffff:ffff");
      check("Internet6 all excepted", net(new[] { "::/0" }), "");
      check("Internet6 one address", net(new[] { "2400::1" }), "2000::-2400::,2400::2-3fff:ffff:ffff:ffff:ffff:ffff:ffff:ffff");
      return fails;
    }

    public static List<string> Adapters() {
      Refresh(false);
      var names = new List<string>();
      // Two snapshot entries can share a name, and it is listed once.
      lock (_lock) { foreach (Iface f in _ifaces) if (!names.Contains(f.Name)) names.Add(f.Name); }
      return names;
    }

    // Is this address on a non-public (loopback / RFC1918 / link-local / ULA) network?
    public static bool IsPrivate(string ip) {
      IPAddress a;
      if (!TryParse(ip, out a)) return false;
      byte[] b = a.GetAddressBytes();
      if (a.AddressFamily == AddressFamily.InterNetwork) {
        // 0/8 counts as private as well.
        if (b[0] == 10 || b[0] == 127 || b[0] == 0) return true;                   // 10/8, 127/8, 0/8
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;                  // 172.16/12
        if (b[0] == 192 && b[1] == 168) return true;                               // 192.168/16
        if (b[0] == 169 && b[1] == 254) return true;                               // link-local
        if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return true;                 // 100.64/10 carrier-grade NAT
        // This also catches 240/4 and 255.255.255.255.
        if (b[0] >= 224) return true;                                              // multicast / reserved
        return false;
      }
      if (a.IsIPv6LinkLocal || a.IsIPv6Multicast || a.IsIPv6SiteLocal) return true;
      // IPv6None is the unspecified address ::.
      if (IPAddress.IsLoopback(a) || a.Equals(IPAddress.IPv6None)) return true;
      if ((b[0] & 0xFE) == 0xFC) return true;                                      // fc00::/7 ULA
      // The recursion ends at once, because the inner address is four bytes long.
      if (IsV4Mapped(b)) return IsPrivate(new IPAddress(new byte[] { b[12], b[13], b[14], b[15] }).ToString());
      return false;
    }

    // Does this address belong to one of this machine's own directly-connected
    // networks? Loopback, link-local and multicast count; otherwise the adapters'
    // own addresses and subnets (v4) or on-link prefixes (v6) decide.
    public static bool InLocalSubnet(string ip) {
      IPAddress a;
      if (!TryParse(ip, out a)) return false;
      if (IPAddress.IsLoopback(a)) return true;
      if (a.AddressFamily == AddressFamily.InterNetworkV6) {
        byte[] b6 = a.GetAddressBytes();
        if (IsV4Mapped(b6)) return InLocalSubnet(new IPAddress(new byte[] { b6[12], b6[13], b6[14], b6[15] }).ToString());
        // Unlike LanRuleCovers, this includes prefixes on Public adapters.
        return a.IsIPv6LinkLocal || a.IsIPv6Multicast || In6(OnLink6(false), b6);
      }
      // 224.0.0.0/4 and above, 169.254/16.
      byte[] b = a.GetAddressBytes();
      if (b[0] >= 224 || (b[0] == 169 && b[1] == 254)) return true;
      Refresh(false);
      List<Iface> snapshot;
      lock (_lock) { snapshot = _ifaces; }
      return ByOwn(snapshot, ip) != null || BySubnet(snapshot, ip) != null;
    }

    // The remote-address list this machine's own LAN rules should carry: its directly
    // connected private prefixes plus link-local, multicast, broadcast and the trusted
    // on-link v6 prefixes.
    public static string LanRuleRemoteIps {
      get {
        var parts = new List<string>();
        foreach (uint[] n in MyLanNets()) parts.Add(new IPAddress(new byte[] { (byte)(n[0] >> 24), (byte)(n[0] >> 16), (byte)(n[0] >> 8), (byte)n[0] }) + "/" + PrefixLen(n[1]));
        parts.Add("169.254.0.0/16");
        parts.Add("224.0.0.0/4");
        parts.Add("255.255.255.255");
        // Two adapters on one prefix give one entry.
        foreach (Net6 n in OnLink6(true)) if (!parts.Contains(n.Text)) parts.Add(n.Text);
        parts.Add("fe80::/10");
        parts.Add("ff00::/8");
        // fc00::/7 is added only when an adapter of this machine has a ULA address.
        if (HasUla()) parts.Add("fc00::/7");
        return string.Join(",", parts.ToArray());
      }
    }

    // Identifies a generated LAN list: the remote IPs it opens to.
    public static string LanSignature { get { return LanRuleRemoteIps; } }


    // Does the generated LAN rule cover this address? Same classes as LanRuleRemoteIps:
    //   v4: loopback, link-local, multicast, broadcast and the private prefixes off
    //       the adapters and the routing table.
    //   v6: loopback, link-local, multicast, ULA (only when this LAN has one) and
    //       the trusted on-link prefixes.
    public static bool LanRuleCovers(string ip) {
      IPAddress a;
      if (!TryParse(ip, out a)) return false;
      if (IPAddress.IsLoopback(a)) return true;
      byte[] b = a.GetAddressBytes();
      if (a.AddressFamily == AddressFamily.InterNetwork) {
        if (b[0] == 169 && b[1] == 254) return true;  // link-local
        if (b[0] >= 224 && b[0] <= 239) return true;  // multicast
        if (b[0] == 255 && b[1] == 255 && b[2] == 255 && b[3] == 255) return true;
        uint v = ToUint(a);
        foreach (uint[] n in MyLanNets()) if ((v & n[1]) == n[0]) return true;
        return false;
      }
      if (IsV4Mapped(b)) return LanRuleCovers(new IPAddress(new byte[] { b[12], b[13], b[14], b[15] }).ToString());
      // 254 is 0xFE, and a second byte of 0x80 to 0xBF spans fe80::/10.
      if (b[0] == 254 && (b[1] & 0xC0) == 0x80) return true;  // fe80::/10 link-local
      if (b[0] == 0xFF) return true;                           // ff00::/8 multicast
      if ((b[0] & 0xFE) == 0xFC) return HasUla();               // fc00::/7 ULA, but only on a LAN that actually has ULAs
      // Only Private or Domain adapters' prefixes count, matching the list.
      return In6(OnLink6(true), b);
    }

    public static List<uint[]> MyLanNets() {
      Refresh(false);
      List<uint[]> nets = new List<uint[]>();
      List<Iface> snapshot;
      lock (_lock) { snapshot = _ifaces; }
      foreach (Iface f in snapshot) foreach (uint[] n in f.Nets) AddPrivateNet(nets, n[0], n[1]);
      foreach (uint[] r in Routes()) AddPrivateNet(nets, r[0], r[1]);
      // Sorting by network address keeps the list, and so LanRuleRemoteIps, in a stable order.
      nets.Sort((x, y) => x[0].CompareTo(y[0]));
      return nets;
    }

    // Private ranges only - a public subnet is genuinely reachable, and granting the
    // box's *own* public subnet would turn an ISP upstream into "our network".
    // Loopback/link-local/multicast ranges would only add dead rules.
    private static void AddPrivateNet(List<uint[]> nets, uint net, uint mask) {
      net &= mask;
      if (mask < 0xFF000000) return;  // never anything wider than a /8
      IPAddress lead = new IPAddress(new byte[] { (byte)(net >> 24), (byte)(net >> 16), (byte)(net >> 8), (byte)net });
      byte t = (byte)(net >> 24);
      if (t == 127 || t >= 224 || (t == 169 && (byte)(net >> 16) == 254)) return;
      // The ISP's shared addressing (CGNAT, 100.64/10) is not this machine's network.
      if (t == 100 && (net >> 16 & 0xC0) == 0x40) return;
      // Only the first address of the range is classified.
      if (!IsPrivate(lead.ToString())) return;
      foreach (uint[] n in nets) if ((net & n[1]) == n[0] && mask >= n[1]) return; // already covered
      // Entries narrower than the new range and inside it are dropped, so the list never holds
      // nested ranges.
      nets.RemoveAll(n => (n[0] & mask) == net && n[1] >= mask);
      nets.Add(new uint[] { net, mask });
    }

    private static int PrefixLen(uint mask) {
      int len = 0;
      // Counts leading one-bits, so 0xFFFFFF00 gives 24. In a non-contiguous mask only the leading
      // run counts.
      while ((mask & 0x80000000) != 0) { len++; mask <<= 1; }
      return len;
    }

    private static bool HasUla() {
      Refresh(false);
      List<Iface> snapshot;
      lock (_lock) { snapshot = _ifaces; }
      foreach (Iface f in snapshot) foreach (string s in f.Own) {
        IPAddress ip;
        if (IPAddress.TryParse(s, out ip) && ip.AddressFamily == AddressFamily.InterNetworkV6 && (ip.GetAddressBytes()[0] & 0xFE) == 0xFC) return true;
      }
      return false;
    }

    // The machine's own IPv4 routing table as {dest, mask} pairs (MIB_IPFORWARDROW,
    // 56 bytes a row after the 4-byte count).
    private static List<uint[]> Routes() {
      List<uint[]> routes = new List<uint[]>();
      int size = 0;
      // The first call passes no buffer, only to learn the size needed.
      try { GetIpForwardTable(IntPtr.Zero, ref size, false); } catch { return routes; }   // no iphlpapi.dll (Mono): the adapters alone
      if (size <= 0) return routes;
      IntPtr buf = Marshal.AllocHGlobal(size);
      try {
        // Any nonzero result leaves the route list empty.
        if (GetIpForwardTable(buf, ref size, false) != 0) return routes;
        int n = Marshal.ReadInt32(buf);
        for (int i = 0; i < n; i++) {
          // For example, row 3 starts at 4 + 3*56 = 172.
          IntPtr row = new IntPtr(buf.ToInt64() + 4 + i * 56);
          byte[] d = new byte[4], m = new byte[4];
          Marshal.Copy(row, d, 0, 4);
          Marshal.Copy(new IntPtr(row.ToInt64() + 4), m, 0, 4);
          // Bytes are in network order, giving the same big-endian value as ToUint.
          routes.Add(new uint[] { (uint)d[0] << 24 | (uint)d[1] << 16 | (uint)d[2] << 8 | d[3],
                                  (uint)m[0] << 24 | (uint)m[1] << 16 | (uint)m[2] << 8 | m[3] });
        }
      } catch { } finally { Marshal.FreeHGlobal(buf); }
      return routes;
    }

    private static bool TryParse(string ip, out IPAddress a) {
      a = null;
      // "-" and "*" stand for no address in endpoint text and are refused before parsing.
      if (string.IsNullOrEmpty(ip) || ip == "-" || ip == "*") return false;
      int z = ip.IndexOf('%');
      if (z >= 0) ip = ip.Substring(0, z);
      return IPAddress.TryParse(ip, out a);
    }

    // ::ffff:a.b.c.d - IPv4 stuffed into an IPv6 socket.
    private static bool IsV4Mapped(byte[] b) {
      if (b.Length != 16) return false;
      for (int i = 0; i < 10; i++) if (b[i] != 0) return false;
      return b[10] == 255 && b[11] == 255;
    }

    // --- Public helpers -------------------------------------------------------

    // The firewall category Windows gave a named adapter (Public / Private / Domain).
    public static string ProfileOf(string adapterName) {
      Refresh(false);
      lock (_lock) {
        foreach (Iface f in _ifaces) if (string.Equals(f.Name, adapterName, StringComparison.OrdinalIgnoreCase)) return f.Profile;
      }
      return "";
    }


    // Distinct categories of the machine's *current* adapters, sorted.
    public static List<string> Profiles() {
      Refresh(false);
      var profiles = new List<string>();
      lock (_lock) {
        foreach (Iface f in _ifaces) {
          if (f.Profile.Length > 0 && !profiles.Contains(f.Profile)) profiles.Add(f.Profile);
        }
      }
      profiles.Sort();
      return profiles;
    }

    // --- COM Interfaces for Network List Manager (Raw vtable bindings) ---

    [ComImport]
    [Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface INetworkListManager {
      /// <summary>
      /// Each stub takes one vtable slot in declaration order, and the four leading ones are the
      /// IDispatch methods. Reordering or removing a stub shifts every later call to the wrong
      /// method.
      /// </summary>
      void _d0(); void _d1(); void _d2(); void _d3();
      void _GetNetworks();
      void _GetNetwork();
      [PreserveSig]
      int GetNetworkConnections([MarshalAs(UnmanagedType.Interface)] out IEnumNetworkConnections ppEnum);
    }

    [ComImport]
    [Guid("DCB00006-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEnumNetworkConnections {
      void _d0(); void _d1(); void _d2(); void _d3();
      void _get__NewEnum();
      [PreserveSig]
      int Next(uint celt, [MarshalAs(UnmanagedType.Interface)] out INetworkConnection rgelt, out uint pceltFetched);
    }

    [ComImport]
    [Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface INetworkConnection {
      void _d0(); void _d1(); void _d2(); void _d3();
      [PreserveSig]
      int GetNetwork([MarshalAs(UnmanagedType.Interface)] out INetwork ppNetwork);
      void _IsConnectedToInternet();
      void _IsConnected();
      void _GetConnectivity();
      void _GetConnectionId();
      [PreserveSig]
      int GetAdapterId(out Guid pgdAdapterId);
    }

    [ComImport]
    [Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface INetwork {
      void _d0(); void _d1(); void _d2(); void _d3();
      void _GetName(); void _SetName();
      void _GetDescription(); void _SetDescription();
      [PreserveSig]
      int GetNetworkId(out Guid pgdGuidNetworkId);
      void _GetDomainType();
      void _GetNetworkConnections();
      void _GetTimeCreatedAndConnected();
      void _IsConnectedToInternet();
      void _IsConnected();
      void _GetConnectivity();
      [PreserveSig]
      int GetCategory(out int pCategory);
      [PreserveSig]
      int SetCategory(int newCategory);
    }

    // adapter GUID -> "Public"/"Private"/"Domain". Returns empty dictionary on failure.
    [HandleProcessCorruptedStateExceptions]
    [SecurityCritical]
    private static Dictionary<string, string> CategoriesByAdapter() {
      var byId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      object nlmObj = null;
      try {
        Type t = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
        if (t == null) return byId;
        nlmObj = Activator.CreateInstance(t);
        INetworkListManager nlm = nlmObj as INetworkListManager;
        if (nlm == null) return byId;

        IEnumNetworkConnections conns;
        // Every failure path returns the empty dictionary, so callers see missing categories as
        // "".
        if (nlm.GetNetworkConnections(out conns) != 0 || conns == null) return byId;
        try {
          while (true) {
            INetworkConnection c;
            uint fetched;
            // Any nonzero result, including the end of the list, stops the loop.
            if (conns.Next(1, out c, out fetched) != 0 || fetched == 0 || c == null) break;
            try {
              Guid pgdAdapterId;
              if (c.GetAdapterId(out pgdAdapterId) == 0) {
                INetwork net;
                if (c.GetNetwork(out net) == 0 && net != null) {
                  try {
                    int cat;
                    // The key is the braced upper-case GUID, the form compared against
                    // NetworkInterface.Id in Refresh. The dictionary ignores case in any case.
                    if (net.GetCategory(out cat) == 0) byId["{" + pgdAdapterId.ToString().ToUpperInvariant() + "}"] = CatName(cat);
                  } finally { Marshal.ReleaseComObject(net); }
                }
              }
            } finally { Marshal.ReleaseComObject(c); }
          }
        } finally { Marshal.ReleaseComObject(conns); }
      } catch { }
      finally {
        if (nlmObj != null) {
          try { Marshal.ReleaseComObject(nlmObj); } catch { }
        }
      }
      return byId;
    }

    /// <summary>
    /// Goes to Network List Manager directly each time and bypasses the 20-second snapshot.
    /// </summary>
    public static Dictionary<string, string> CategoriesNow() {
      return CategoriesByAdapter();
    }

    public static string AdapterId(string name) {
      Refresh(false);
      lock (_lock) {
        foreach (Iface f in _ifaces) if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(f.Id)) return f.Id;
      }
      // Down or loopback adapters are not in the snapshot, so the live adapter list is searched
      // for them.
      try {
        foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces()) {
          if (string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase)) return n.Id;
        }
      } catch { }
      return null;
    }

    [SecurityCritical]
    [HandleProcessCorruptedStateExceptions]
    public static int SetCategory(string adapterId, string profile) {
      return SetCategoryCore(adapterId, profile, false);
    }

    // Skips INetwork.SetCategory and writes the network's profile entry in the
    // registry directly.
    internal static int SetCategoryViaProfile(string adapterId, string profile) {
      return SetCategoryCore(adapterId, profile, true);
    }

    [SecurityCritical]
    [HandleProcessCorruptedStateExceptions]
    private static int SetCategoryCore(string adapterId, string profile, bool profileOnly) {
      // Only Private (1) and Public (0) can be set. Domain and anything else return -1.
      int cat = profile == "Private" ? 1 : (profile == "Public" ? 0 : -1);
      if (cat < 0) return -1;

      object nlmObj = null;
      // -2 remains when no connection matches adapterId.
      int hr = -2;
      try {
        Type t = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
        nlmObj = Activator.CreateInstance(t);
        INetworkListManager nlm = nlmObj as INetworkListManager;
        if (nlm == null) return -3;

        IEnumNetworkConnections conns;
        if (nlm.GetNetworkConnections(out conns) != 0 || conns == null) return -3;
        try {
          while (true) {
            INetworkConnection c;
            uint fetched;
            if (conns.Next(1, out c, out fetched) != 0 || fetched == 0 || c == null) break;
            try {
              Guid pgdAdapterId;
              // Guid.ToString is lower case without braces, so braces are added and case is
              // ignored.
              if (c.GetAdapterId(out pgdAdapterId) == 0 && string.Equals("{" + pgdAdapterId.ToString() + "}", adapterId, StringComparison.OrdinalIgnoreCase)) {
                INetwork net;
                if (c.GetNetwork(out net) == 0 && net != null) {
                  try {
                    // In profile-only mode, -1 forces the registry path. A failed SetCategory
                    // falls through to it as well.
                    hr = profileOnly ? -1 : net.SetCategory(cat);
                    Guid gid;
                    if (hr != 0 && net.GetNetworkId(out gid) == 0) hr = SetCategoryInRegistry(gid, cat);
                  } finally {
                    Marshal.ReleaseComObject(net);
                  }
                }
              }
            } finally { Marshal.ReleaseComObject(c); }
          }
        } finally { Marshal.ReleaseComObject(conns); }
      } catch (Exception ex) {
        // Any COM or interop failure comes back as its HRESULT.
        hr = Marshal.GetHRForException(ex);
      }
      finally {
        if (nlmObj != null) {
          try { Marshal.ReleaseComObject(nlmObj); } catch { }
        }
      }
      return hr;
    }

    // Writes the category into the network's profile key. 0 = already set,
    // 1 = written (and the Network List Service restarted), -4 = no such profile.
    private static int SetCategoryInRegistry(Guid networkId, int category) {
      try {
        // On 64-bit Windows a 32-bit process would otherwise see the redirected view of SOFTWARE.
        RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;
        using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view)) {
          using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkList\Profiles\{" + networkId.ToString().ToUpperInvariant() + "}", true)) {
            if (key == null) return -4;
            object cur = key.GetValue("Category");
            // A REG_DWORD reads back as int, so a matching value means nothing to write.
            if (cur is int && (int)cur == category) return 0;
            key.SetValue("Category", category, RegistryValueKind.DWord);
          }
        }
        // The Network List Service reads the profiles when it starts, so restart it
        // to make the new category take effect.
        try {
          using (var nla = new System.ServiceProcess.ServiceController("netprofm")) {
            // The service is stopped first only when it is running. A stop or start that times out
            // throws, is swallowed, and the write still reports 1.
            if (nla.Status != System.ServiceProcess.ServiceControllerStatus.Stopped) {
              nla.Stop();
              nla.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            nla.Start();
            nla.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
          }
        } catch { }
        // The cached categories are stale now, so the next Refresh rereads them.
        Invalidate();
        return 1;
      } catch (Exception ex) {
        return Marshal.GetHRForException(ex);
      }
    }

    private static string CatName(int c) {
      switch (c) {
        case 1: return "Private";
        case 2: return "Domain";
        default: return "Public";
      }
    }

    private static uint ToUint(IPAddress ip) {
      byte[] b = ip.GetAddressBytes();
      return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    private static bool TryIp(string s, out uint v) {
      v = 0;
      IPAddress a;
      // Only IPv4 yields a value. IPv6 and unparseable input return false.
      if (string.IsNullOrEmpty(s) || !IPAddress.TryParse(s, out a) || a.AddressFamily != AddressFamily.InterNetwork) return false;
      v = ToUint(a);
      return true;
    }
  }
}
