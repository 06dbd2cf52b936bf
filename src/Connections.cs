/*
 * Builds a snapshot of every TCP and UDP socket on the machine, for IPv4 and IPv6, and tags each
 * with the owning process id, name and image path. List takes one process-name map and one path
 * map, then four table readers append Conn rows to a shared list; each reader first asks for the
 * buffer size, then fills an unmanaged buffer and walks its rows. Process names and paths sit in
 * static caches under one lock, so calls within 500 ms reuse one process listing, and image paths
 * are looked up only for processes not seen before. NtPath separately maps kernel device paths
 * back to drive letters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;

namespace WinFwView
{
    /// <summary>A local endpoint that talks to the outside - one entry per socket, from both
    /// the IPv4 and the IPv6 tables.</summary>
    public class Conn
    {
        public string Proto;
        /// <summary>
        /// Local and Remote are "address:port" text; UDP rows always carry "*:*" as Remote and
        /// "LISTEN" as State.
        /// </summary>
        public string Local;
        public string Remote;
        public string State;
        public string Process;
        /// <summary>
        /// Either the process image path or the text "[Process ID : n]" when no path is known for
        /// the pid.
        /// </summary>
        public string Path;
        public int Pid;
        public int LocalPort;
    }

    /// <summary>Translates NT device paths ("\device\...", as firewall logs name them) to
    /// DOS drive paths.</summary>
    public static class NtPath
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern int QueryDosDevice(string name, System.Text.StringBuilder target, int len);
        /// <summary>
        /// Drive letter to device target, filled on the first device path seen and never rebuilt
        /// afterwards.
        /// </summary>
        private static Dictionary<string, string> _map;

        /// <summary>"\device\HarddiskVolume4\x\y.exe" becomes "C:\x\y.exe". Unknown paths pass through.</summary>
        public static string ToDos(string p)
        {
            // Null, empty, "-", one-character strings and anything with a drive colon at index 1,
            // such as "C:\x", come back unchanged.
            if (string.IsNullOrEmpty(p) || p == "-" || p.Length < 2 || p[1] == ':') return p;
            if (!p.StartsWith(@"\device", StringComparison.OrdinalIgnoreCase)) return p;
            if (_map == null) Build();
            // The length check keeps "\Device\HarddiskVolume1" from matching
            // "\Device\HarddiskVolume10\x": the character after the prefix must be a backslash or
            // the end of the string.
            foreach (var kv in _map)
                if (p.StartsWith(kv.Value, StringComparison.OrdinalIgnoreCase)
                    && (p.Length == kv.Value.Length || p[kv.Value.Length] == '\\'))
                    return kv.Key + p.Substring(kv.Value.Length);
            return p;
        }
        private static void Build()
        {
            _map = new Dictionary<string, string>();
            var sb = new System.Text.StringBuilder(260);
            // Letters with no device behind them make QueryDosDevice return 0 and are left out of
            // the map.
            for (char c = 'A'; c <= 'Z'; c++)
                if (QueryDosDevice(c + ":", sb, sb.Capacity) != 0)
                    _map[c + ":"] = sb.ToString();
        }
    }

    /// <summary>Matches local connections to a process via the Windows TCP/UDP tables (no admin needed).</summary>
    public static class Connections
    {
        private const int AF_INET = 2;
        private const int TCP_OWNER_PID = 5;
        private const int UDP_OWNER_PID = 1;
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const int AF_INET6 = 23;

        [StructLayout(LayoutKind.Sequential)]
        private struct TcpRow { public uint state, local, localPort, remote, remotePort, pid; }
        [StructLayout(LayoutKind.Sequential)]
        private struct UdpRow { public uint local, localPort, pid; }

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int af, int cls, int reserved);
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedUdpTable(IntPtr table, ref int size, bool order, int af, int cls, int reserved);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr hProcess, int dwFlags, System.Text.StringBuilder lpExeName, ref int lpdwSize);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Indexed by the MIB TCP state number; index 0 is unused, 1 is CLOSED and 12 is
        /// DELETE-TCB.
        /// </summary>
        private static readonly string[] TcpStates = { "", "CLOSED", "LISTEN", "SYN-SENT", "SYN-RCVD",
            "ESTABLISHED", "FIN-WAIT1", "FIN-WAIT2", "CLOSE-WAIT", "CLOSING", "LAST-ACK", "TIME-WAIT", "DELETE-TCB" };

        // Process id -> name and path caches, shared by every caller.
        private static readonly object _procLock = new object();
        private static Dictionary<int, string> _names = new Dictionary<int, string>();
        /// <summary>
        /// MinValue makes the very first call always take a fresh process listing.
        /// </summary>
        private static DateTime _namesAt = DateTime.MinValue;
        /// <summary>
        /// Pid mapped to the process name at lookup time and the image path, which is null when the
        /// lookup failed.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<string, string>> _pathCache = new Dictionary<int, KeyValuePair<string, string>>();

        public static List<Conn> List()
        {
            List<Conn> list = new List<Conn>();
            Dictionary<int, string> names = ProcNames();
            Dictionary<int, string> paths = ProcPaths();
            // Each table is read in its own try, so a failure in one still leaves the rows already
            // added by the others.
            try { ReadTable(true, list, names, paths); } catch { }
            try { ReadTable(false, list, names, paths); } catch { }
            // IPv6 tables - a socket listening on the dual stack will stay invisible without it
            try { ReadTable6(true, list, names, paths); } catch { }
            try { ReadTable6(false, list, names, paths); } catch { }
            return list;
        }

        // The IPv6 rows are read at fixed offsets: the 16-byte local address at 0 and its port
        // at 20; for TCP the remote address at 24, its port at 44, the state at 48 and the pid
        // at 52 (56-byte rows); for UDP the pid at 24 (28-byte rows).
        private static void ReadTable6(bool tcp, List<Conn> list, Dictionary<int, string> names, Dictionary<int, string> paths)
        {
            int size = 0;
            int entry = tcp ? 56 : 28;
            // The first call passes no buffer and only learns the required size.
            if (tcp) GetExtendedTcpTable(IntPtr.Zero, ref size, true, AF_INET6, TCP_OWNER_PID, 0);
            else GetExtendedUdpTable(IntPtr.Zero, ref size, true, AF_INET6, UDP_OWNER_PID, 0);
            if (size <= 0) return;
            // The 4096 extra bytes leave room for sockets opened between the size query and the
            // real read.
            size += 4096;
            IntPtr buf = Marshal.AllocHGlobal(size);
            try
            {
                uint rc = tcp ? GetExtendedTcpTable(buf, ref size, true, AF_INET6, TCP_OWNER_PID, 0)
                              : GetExtendedUdpTable(buf, ref size, true, AF_INET6, UDP_OWNER_PID, 0);
                if (rc != 0) return;
                int n = Marshal.ReadInt32(buf);
                // The row count must fit the buffer: ten TCP rows need 4 + 10 * 56 = 564 bytes,
                // and anything larger than size is rejected.
                if (n < 0 || 4 + (long)n * entry > size) return;
                for (int i = 0; i < n; i++)
                {
                    // Rows follow the 4-byte count, so row i starts at 4 + i * entry bytes.
                    IntPtr row = new IntPtr(buf.ToInt64() + 4L + (long)i * entry);
                    Func<int, string> ip = off =>
                    {
                        byte[] a = new byte[16];
                        Marshal.Copy(new IntPtr(row.ToInt64() + off), a, 0, 16);
                        return new IPAddress(a).ToString();
                    };
                    Func<int, int> port = off => Port((uint)Marshal.ReadInt32(row, off));
                    int pid = Marshal.ReadInt32(row, tcp ? 52 : 24);
                    var c = new Conn
                    {
                        Proto = tcp ? "TCP" : "UDP",
                        Local = NetProfile.Endpoint(ip(0), port(20)),
                        LocalPort = port(20),
                        Pid = pid,
                        Process = names.ContainsKey(pid) ? names[pid] : "",
                        Path = paths.ContainsKey(pid) ? paths[pid] : "[Process ID : " + pid + "]"
                    };
                    if (tcp)
                    {
                        uint st = (uint)Marshal.ReadInt32(row, 48);
                        c.Remote = NetProfile.Endpoint(ip(24), port(44));
                        // A state number past the table is shown as its digits.
                        c.State = st < TcpStates.Length ? TcpStates[st] : st.ToString();
                    }
                    else { c.Remote = "*:*"; c.State = "LISTEN"; }
                    list.Add(c);
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        private static void ReadTable(bool tcp, List<Conn> list, Dictionary<int, string> names, Dictionary<int, string> paths)
        {
            int size = 0;
            if (tcp) GetExtendedTcpTable(IntPtr.Zero, ref size, true, AF_INET, TCP_OWNER_PID, 0);
            else GetExtendedUdpTable(IntPtr.Zero, ref size, true, AF_INET, UDP_OWNER_PID, 0);
            // The same slack as the IPv6 read, covering growth between the two calls.
            size += 4096;
            IntPtr buf = Marshal.AllocHGlobal(size);
            try
            {
                uint rc = tcp ? GetExtendedTcpTable(buf, ref size, true, AF_INET, TCP_OWNER_PID, 0)
                              : GetExtendedUdpTable(buf, ref size, true, AF_INET, UDP_OWNER_PID, 0);
                if (rc != 0) return;
                int n = Marshal.ReadInt32(buf);
                // Rows follow the 4-byte count, and each pass advances by the struct size: six
                // uints (24 bytes) for TCP, three (12 bytes) for UDP.
                IntPtr row = (IntPtr)((long)buf + 4);
                for (int i = 0; i < n; i++)
                {
                    if (tcp)
                    {
                        TcpRow r = (TcpRow)Marshal.PtrToStructure(row, typeof(TcpRow));
                        row = (IntPtr)((long)row + Marshal.SizeOf(typeof(TcpRow)));
                        list.Add(new Conn
                        {
                            Proto = "TCP", Local = Ip(r.local) + ":" + Port(r.localPort),
                            Remote = Ip(r.remote) + ":" + Port(r.remotePort), LocalPort = Port(r.localPort),
                            State = r.state < TcpStates.Length ? TcpStates[r.state] : r.state.ToString(),
                            Pid = (int)r.pid, Process = names.ContainsKey((int)r.pid) ? names[(int)r.pid] : "",
                            Path = paths.ContainsKey((int)r.pid) ? paths[(int)r.pid] : "[Process ID : " + r.pid + "]"
                        });
                    }
                    else
                    {
                        UdpRow r = (UdpRow)Marshal.PtrToStructure(row, typeof(UdpRow));
                        row = (IntPtr)((long)row + Marshal.SizeOf(typeof(UdpRow)));
                        list.Add(new Conn
                        {
                            Proto = "UDP", Local = Ip(r.local) + ":" + Port(r.localPort), Remote = "*:*",
                            LocalPort = Port(r.localPort), State = "LISTEN",
                            Pid = (int)r.pid, Process = names.ContainsKey((int)r.pid) ? names[(int)r.pid] : "",
                            Path = paths.ContainsKey((int)r.pid) ? paths[(int)r.pid] : "[Process ID : " + r.pid + "]"
                        });
                    }
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        private static string Ip(uint a) { return new IPAddress(a).ToString(); }
        /// <summary>
        /// Swaps the two low bytes from network order: port 80 arrives as 0x5000, and (0x00
        /// &lt;&lt; 8) + 0x50 gives 80.
        /// </summary>
        private static int Port(uint p) { return ((int)(p & 0xFF) << 8) + (int)((p >> 8) & 0xFF); }

        /// <summary>Process ids now running, refreshed at most every 500 ms so that callers
        /// asking many times a second share one snapshot.</summary>
        private static Dictionary<int, string> ProcNames()
        {
            lock (_procLock)
            {
                // Within 500 ms every caller gets the same dictionary instance.
                if ((DateTime.UtcNow - _namesAt).TotalMilliseconds < 500) return _names;
                var m = new Dictionary<int, string>();
                foreach (var p in Process.GetProcesses())
                {
                    // A process that exits during the listing can throw here; it is skipped, and
                    // every Process object is disposed.
                    try { m[p.Id] = p.ProcessName; } catch { }
                    finally { p.Dispose(); }
                }
                // The map is replaced, not changed in place, so dictionaries already handed out
                // stay as they were.
                _names = m; _namesAt = DateTime.UtcNow;
                return m;
            }
        }

        /// <summary>Image paths keyed by pid, cached per (pid, process name): the id is reused as
        /// soon as that process exits, and the name tells a different process that took the id.</summary>
        private static Dictionary<int, string> ProcPaths()
        {
            // Names are taken before the lock; ProcNames takes the same lock itself and finishes
            // before this block begins.
            Dictionary<int, string> names = ProcNames();
            lock (_procLock)
            {
                foreach (var kv in names)
                {
                    KeyValuePair<string, string> c;
                    // The cached path is reused only when the name still matches; if pid 1234 now
                    // belongs to a process with another name, its path is looked up again.
                    if (_pathCache.TryGetValue(kv.Key, out c) && c.Key == kv.Value) continue;
                    _pathCache[kv.Key] = new KeyValuePair<string, string>(kv.Value, ImagePath(kv.Key));
                }
                // Keys are copied to a list first, because the dictionary cannot be changed while
                // it is being enumerated.
                foreach (int gone in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_pathCache.Keys, k => !names.ContainsKey(k))))
                    _pathCache.Remove(gone);
                var r = new Dictionary<int, string>();
                // Failed lookups stay in the cache but are left out of the result, so List shows
                // the placeholder for those pids.
                foreach (var kv in _pathCache) if (kv.Value.Value != null) r[kv.Key] = kv.Value.Value;
                return r;
            }
        }

        private static string ImagePath(int pid)
        {
            // Pids at or below 4 are skipped without an OpenProcess call.
            if (pid <= 4) return null;
            // Only limited query rights are asked for; when the open fails the path stays null.
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new System.Text.StringBuilder(1024);
                // The capacity is passed in characters and is updated by the call to the length
                // written.
                int cap = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref cap) ? sb.ToString() : null;
            }
            finally { CloseHandle(h); }
        }
    }
}
