using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace WinFwView {
    // Which process owns a socket, read from the live TCP / UDP tables:
    // (protocol, local port, PID) -> the owning module as the IP helper reports it.
    // Nothing but the table rows and the owner module is read.
    internal static class SocketOwner {
        private const int AF_INET = 2, AF_INET6 = 23;
        private const int TCP_TABLE_OWNER_MODULE_ALL = 8;
        private const int UDP_TABLE_OWNER_MODULE = 2;
        private const int INFO_BASIC = 0;                         // TCPIP_OWNER_MODULE_INFO_BASIC

        [DllImport("iphlpapi.dll")]
        private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order,
            int af, int cls, int reserved);
        [DllImport("iphlpapi.dll")]
        private static extern uint GetExtendedUdpTable(IntPtr table, ref int size, bool order,
            int af, int cls, int reserved);
        [DllImport("iphlpapi.dll")]
        private static extern uint GetOwnerModuleFromTcpEntry(IntPtr row, int cls, IntPtr buf, ref int size);
        [DllImport("iphlpapi.dll")]
        private static extern uint GetOwnerModuleFromTcp6Entry(IntPtr row, int cls, IntPtr buf, ref int size);
        [DllImport("iphlpapi.dll")]
        private static extern uint GetOwnerModuleFromUdpEntry(IntPtr row, int cls, IntPtr buf, ref int size);
        [DllImport("iphlpapi.dll")]
        private static extern uint GetOwnerModuleFromUdp6Entry(IntPtr row, int cls, IntPtr buf, ref int size);

        private struct Layout { public int Size, Port, Pid; }      // byte offsets in a row
        // MIB_*ROW_OWNER_MODULE layouts: row size and where the local port and the
        // owning PID sit in each row.
        private static readonly Layout Tcp4 = new Layout { Size = 160, Port = 8,  Pid = 20 };
        private static readonly Layout Tcp6 = new Layout { Size = 192, Port = 20, Pid = 52 };
        private static readonly Layout Udp4 = new Layout { Size = 160, Port = 4,  Pid = 8  };
        private static readonly Layout Udp6 = new Layout { Size = 176, Port = 20, Pid = 24 };

        // "tcp|port|pid" / "udp|port|pid" -> owning module.
        private static Dictionary<string, string> _map = new Dictionary<string, string>();
        private static DateTime _when = DateTime.MinValue;
        private static readonly object _lock = new object();

        // One socket's owner. The local port alone is not unique (TCP :445 and
        // UDP :445 can be different processes), so proto|port|pid disambiguates.
        // proto: 6 TCP, 17 UDP.
        public static string Owner(int proto, int localPort, int pid) {
            // Anything other than TCP (6) or UDP (17), or a port of zero or less, returns ""
            // without touching the cache, so such calls never trigger a snapshot.
            if ((proto != 6 && proto != 17) || localPort <= 0) return "";
            lock (_lock) {
                // _when starts at MinValue, so the first call always builds the map. A socket
                // opened after a snapshot reads "" for up to about 3 s.
                if ((DateTime.UtcNow - _when).TotalSeconds > 3) {  // snapshot at most every 3 s
                    // The map is replaced rather than merged, so closed sockets drop out on the
                    // next snapshot.
                    _map = Snapshot();
                    _when = DateTime.UtcNow;
                }
                string o;
                return _map.TryGetValue((proto == 6 ? "tcp|" : "udp|") + localPort + "|" + pid, out o) ? o : "";
            }
        }

        private static Dictionary<string, string> Snapshot() {
            var map = new Dictionary<string, string>();
            Read(map, "tcp", AF_INET,  Tcp4, tcp: true);
            Read(map, "tcp", AF_INET6, Tcp6, tcp: true);
            Read(map, "udp", AF_INET,  Udp4, tcp: false);
            Read(map, "udp", AF_INET6, Udp6, tcp: false);
            return map;
        }

        private static void Read(Dictionary<string, string> m, string proto, int af, Layout L, bool tcp) {
            IntPtr buf = IntPtr.Zero;
            try {
                int size = 0;
                // With a null buffer the call only reports the size it needs, so its return code
                // is ignored here.
                if (tcp) GetExtendedTcpTable(IntPtr.Zero, ref size, false, af, TCP_TABLE_OWNER_MODULE_ALL, 0);
                else     GetExtendedUdpTable(IntPtr.Zero, ref size, false, af, UDP_TABLE_OWNER_MODULE, 0);
                if (size <= 0) return;
                // The 4096 spare bytes absorb rows added between the size query and the fill. At
                // 160 bytes per IPv4 row that is 25 more rows.
                size += 4096;
                buf = Marshal.AllocHGlobal(size);
                uint rc = tcp ? GetExtendedTcpTable(buf, ref size, false, af, TCP_TABLE_OWNER_MODULE_ALL, 0)
                              : GetExtendedUdpTable(buf, ref size, false, af, UDP_TABLE_OWNER_MODULE, 0);
                if (rc != 0) return;                                   // 122 = table grew since the size query - rare, skip
                int n = Marshal.ReadInt32(buf);                        // dwNumEntries
                // Rows start 8 bytes in, and all n rows must fit in the bytes the call filled. For
                // example, 3 IPv6 UDP rows need 8 + 3 * 176 = 536 bytes.
                if (n < 0 || 8 + (long)n * L.Size > size) return;
                for (int i = 0; i < n; i++) {
                    IntPtr row = new IntPtr(buf.ToInt64() + 8 + (long)i * L.Size);
                    int pw = Marshal.ReadInt32(row, L.Port);           // network short, zero-extended
                    // The port sits in network byte order in the low 16 bits. Port 445 is stored
                    // as bytes 01 BD and reads as 0xBD01; swapping gives 0x01BD = 445.
                    int port = ((pw & 255) << 8) | ((pw >> 8) & 255);
                    int pid = Marshal.ReadInt32(row, L.Pid);
                    // PIDs 0 to 4 are skipped entirely, so ports they hold never get an owner.
                    if (pid <= 4) continue;                            // System / Idle own protocol ports
                    string key = proto + "|" + port + "|" + pid;
                    // A key seen twice keeps its first entry. IPv4 rows are read before IPv6 rows,
                    // so the IPv4 entry wins for a dual-stack socket.
                    if (m.ContainsKey(key)) continue;                  // one exe per socket is plenty
                    string path = ModuleName(row, tcp, af);
                    // Empty module names are not stored, so lookups for them return "".
                    if (!string.IsNullOrEmpty(path)) m[key] = path;
                }
            } catch { /* unsupported OS / access denied -> owner simply unknown */ }
            finally { if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf); }
        }

        // TCPIP_OWNER_MODULE_BASIC_INFO: { pModuleName, pModulePath } - both strings
        // sit inside the same buffer, after the two pointers.
        private static string ModuleName(IntPtr row, bool tcp, int af) {
            int size = 0;
            IntPtr buf = IntPtr.Zero;
            try {
                Call(row, tcp, af, IntPtr.Zero, ref size);             // query the buffer size
                // A reported size of zero or less, or over 64 KiB, is rejected before anything is
                // allocated.
                if (size <= 0 || size > 65536) return null;
                buf = Marshal.AllocHGlobal(size);
                if (Call(row, tcp, af, buf, ref size) != 0) return null;
                IntPtr path = Marshal.ReadIntPtr(buf);                 // pModuleName
                long off = path.ToInt64() - buf.ToInt64();
                // The name pointer must land inside this buffer, past the first pointer; otherwise
                // null is returned and nothing outside the buffer is read.
                if (path == IntPtr.Zero || off < IntPtr.Size || off >= size) return null;
                var sb = new System.Text.StringBuilder();
                // The loop reads UTF-16 units up to the NUL. If no terminator appears before the
                // buffer end or within 512 characters, null is returned.
                for (long i = off; i + 1 < size && sb.Length < 512; i += 2) {
                    char c = (char)Marshal.ReadInt16(buf, (int)i);
                    if (c == 0) return sb.ToString();
                    sb.Append(c);
                }
                return null;
            } catch { return null; }
            finally { if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf); }
        }

        private static uint Call(IntPtr row, bool tcp, int af, IntPtr buf, ref int size) {
            // Any address family other than AF_INET is sent to the IPv6 variant.
            if (tcp) return af == AF_INET ? GetOwnerModuleFromTcpEntry(row, INFO_BASIC, buf, ref size)
                                          : GetOwnerModuleFromTcp6Entry(row, INFO_BASIC, buf, ref size);
            return af == AF_INET ? GetOwnerModuleFromUdpEntry(row, INFO_BASIC, buf, ref size)
                                 : GetOwnerModuleFromUdp6Entry(row, INFO_BASIC, buf, ref size);
        }
    }
}
