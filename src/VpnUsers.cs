/*
 * Reads the live remote-access sessions from the local RRAS server through the mprapi admin API
 * and turns them into VpnSession rows. Current opens one admin handle and enumerates connections
 * at level 0 to create one session per connection handle. It then uses level 1 and the port tables
 * to fill in address, byte counts and tunnel device, joining every level on the connection handle
 * value. Each native buffer is released with MprAdminBufferFree right after its entries are copied
 * out. Accounting records, looked up by user name, supply the public IP and authentication method
 * last, and IsVpnServer is a separate check on the RemoteAccess service.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.ServiceProcess;
using System.Windows.Forms;

namespace WinFwView
{
    // Active RRAS sessions (user, tunnel, duration, device, VPN and public IP).
    internal static class VpnUsers
    {
        /// <summary>
        /// The native arrays are walked with a stride of Marshal.SizeOf, so every struct here must
        /// keep the field order and fixed character counts of its native layout; a wrong size
        /// shifts every entry after the first.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RAS_CONNECTION_0
        {
            public IntPtr hConnection, hInterface;
            public uint dwConnectDuration, dwInterfaceType, dwConnectionFlags;
            /// <summary>
            /// ByValTStr with SizeConst reserves that many UTF-16 characters inline, terminator
            /// included, and the marshaled string ends at the first null.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string wszInterfaceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string wszUserName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string wszLogonDomain;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string wszRemoteComputer;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PPP_NBFCP_INFO
        {
            public uint dwError;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string wszWksta;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PPP_IPCP_INFO
        {
            public uint dwError;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string wszAddress;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string wszRemoteAddress;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PPP_IPXCP_INFO
        {
            public uint dwError;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 23)] public string wszAddress;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PPP_ATCP_INFO
        {
            public uint dwError;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string wszAddress;
        }
        /// <summary>
        /// The four protocol blocks sit inline one after another, so RAS_CONNECTION_1 reaches the
        /// IP and NBF data at fixed offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PPP_INFO
        {
            public PPP_NBFCP_INFO nbf;
            public PPP_IPCP_INFO ip;
            public PPP_IPXCP_INFO ipx;
            public PPP_ATCP_INFO at;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RAS_CONNECTION_1
        {
            public IntPtr hConnection, hInterface;
            public PPP_INFO PppInfo;
            public uint dwBytesXmited, dwBytesRcved, dwFramesXmited, dwFramesRcved;
            public uint dwCrcErr, dwTimeoutErr, dwAlignmentErr, dwHardwareOverrunErr,
                        dwFramingErr, dwBufferOverrunErr, dwCompressionRatioIn, dwCompressionRatioOut;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RAS_PORT_0
        {
            public IntPtr hPort, hConnection;
            public uint dwPortCondition, dwTotalNumberOfCalls, dwConnectDuration;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string wszPortName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string wszMediaName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)] public string wszDeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string wszDeviceType;
        }
        /// <summary>
        /// No CharSet is set because this layout holds only handles and counters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RAS_PORT_1
        {
            public IntPtr hPort, hConnection;
            public uint dwHardwareCondition, dwLineSpeed, dwBytesXmited, dwBytesRcved,
                        dwFramesXmited, dwFramesRcved, dwCrcErr, dwTimeoutErr, dwAlignmentErr,
                        dwHardwareOverrunErr, dwFramingErr, dwBufferOverrunErr,
                        dwCompressionRatioIn, dwCompressionRatioOut;
        }

        [DllImport("mprapi.dll", CharSet = CharSet.Unicode)]
        private static extern int MprAdminServerConnect(string server, out IntPtr h);
        [DllImport("mprapi.dll")]
        private static extern void MprAdminServerDisconnect(IntPtr h);
        [DllImport("mprapi.dll")]
        private static extern int MprAdminConnectionEnum(IntPtr h, uint level,
            out IntPtr buf, uint prefMax, out uint read, out uint total, IntPtr resume);
        [DllImport("mprapi.dll")]
        private static extern int MprAdminBufferFree(IntPtr buf);
        [DllImport("mprapi.dll")]
        private static extern int MprAdminPortEnum(IntPtr h, uint level, IntPtr hConnection,
            out IntPtr buf, uint prefMax, out uint read, out uint total, IntPtr resume);
        [DllImport("mprapi.dll")]
        private static extern int MprAdminPortGetInfo(IntPtr h, uint level, IntPtr hPort, out IntPtr buf);

        /// <summary>
        /// True only when the RemoteAccess service reports Running; any exception, such as the
        /// service not being installed, yields false instead of propagating.
        /// </summary>
        public static bool IsVpnServer()
        {
            try
            {
                using (ServiceController sc = new ServiceController("RemoteAccess"))
                    return sc.Status == ServiceControllerStatus.Running;
            }
            catch { return false; }
        }

        /// <summary>
        /// These attributes let the catch below also catch corrupted-state exceptions such as
        /// access violations from the native calls, so a bad read returns an error instead of
        /// ending the process.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static List<VpnSession> Current(out string error)
        {
            error = null;
            IntPtr h = IntPtr.Zero;
            try
            {
                // A null server name targets the local machine.
                int rc = MprAdminServerConnect(null, out h);
                if (rc != 0) { error = "RRAS admin connection failed (" + rc + ")"; return null; }
                IntPtr buf; uint read, total;
                // level 0: user sessions (hConnection is the RRAS-level connection handle).
                Dictionary<long, VpnSession> byConn = new Dictionary<long, VpnSession>();
                List<VpnSession> list = new List<VpnSession>();
                // uint.MaxValue as preferred length with no resume handle asks for everything in
                // one buffer, and only the `read` entries of that buffer are visited.
                if (MprAdminConnectionEnum(h, 0, out buf, uint.MaxValue, out read, out total, IntPtr.Zero) == 0
                    && buf != IntPtr.Zero)
                {
                    try
                    {
                        int sz = Marshal.SizeOf(typeof(RAS_CONNECTION_0));
                        for (int i = 0; i < read; i++)
                        {
                            // Entry i starts at buf + i*sz; the long multiplication keeps the
                            // offset from overflowing int.
                            RAS_CONNECTION_0 c = (RAS_CONNECTION_0)Marshal.PtrToStructure(
                                new IntPtr(buf.ToInt64() + (long)i * sz), typeof(RAS_CONNECTION_0));
                            VpnSession s = new VpnSession();
                            s.User = c.wszUserName; s.Domain = c.wszLogonDomain;
                            s.Seconds = c.dwConnectDuration; s.Interface = c.wszInterfaceName;
                            s.Device = c.wszRemoteComputer;
                            byConn[c.hConnection.ToInt64()] = s;
                            list.Add(s);
                        }
                    }
                    finally { MprAdminBufferFree(buf); }
                }
                // level 1 enriches the same sessions with the VPN IP, byte counters and the
                // PPP NBF workstation name.
                if (MprAdminConnectionEnum(h, 1, out buf, uint.MaxValue, out read, out total, IntPtr.Zero) == 0
                    && buf != IntPtr.Zero)
                {
                    try
                    {
                        int sz = Marshal.SizeOf(typeof(RAS_CONNECTION_1));
                        for (int i = 0; i < read; i++)
                        {
                            RAS_CONNECTION_1 c = (RAS_CONNECTION_1)Marshal.PtrToStructure(
                                new IntPtr(buf.ToInt64() + (long)i * sz), typeof(RAS_CONNECTION_1));
                            VpnSession s;
                            // Level 1 rows whose handle did not appear at level 0 are ignored, so
                            // no session is created here.
                            if (!byConn.TryGetValue(c.hConnection.ToInt64(), out s)) continue;
                            s.VpnIp = c.PppInfo.ip.wszRemoteAddress;
                            s.BytesOut = c.dwBytesXmited;
                            s.BytesIn = c.dwBytesRcved;
                            // The NBF workstation name is only a fallback; the level 0 remote
                            // computer name wins when present.
                            if (string.IsNullOrEmpty(s.Device)) s.Device = c.PppInfo.nbf.wszWksta;
                        }
                    }
                    finally { MprAdminBufferFree(buf); }
                }
                // Port level 0 gives each session's line device (e.g. "PPTP S002") for `Tunnel`;
                // port level 1 backfills bytes where level 1 above gave none. Results are collected
                // first and applied to the sessions afterwards.
                Dictionary<long, long> bytesIn = new Dictionary<long, long>();
                Dictionary<long, long> bytesOut = new Dictionary<long, long>();
                Dictionary<long, string> portDev = new Dictionary<long, string>();
                // Ports are requested with -1 as the connection handle and then filtered here to
                // those whose hConnection matches a session; ports with a zero handle are skipped.
                if (MprAdminPortEnum(h, 0, new IntPtr(-1), out buf, uint.MaxValue, out read, out total, IntPtr.Zero) == 0
                    && buf != IntPtr.Zero)
                {
                    try
                    {
                        int sz = Marshal.SizeOf(typeof(RAS_PORT_0));
                        for (int i = 0; i < read; i++)
                        {
                            RAS_PORT_0 p = (RAS_PORT_0)Marshal.PtrToStructure(
                                new IntPtr(buf.ToInt64() + (long)i * sz), typeof(RAS_PORT_0));
                            long conn = p.hConnection.ToInt64();
                            if (conn == 0 || !byConn.ContainsKey(conn)) continue;
                            // If a connection owns several ports, the last one with a non-empty
                            // device name sets the tunnel.
                            if (!string.IsNullOrEmpty(p.wszDeviceName)) portDev[conn] = p.wszDeviceName;
                            IntPtr pb;
                            // Each port's level 1 info comes from its own call and buffer, freed
                            // in the inner finally before the next port is read.
                            if (MprAdminPortGetInfo(h, 1, p.hPort, out pb) == 0 && pb != IntPtr.Zero)
                            {
                                try
                                {
                                    RAS_PORT_1 pi = (RAS_PORT_1)Marshal.PtrToStructure(
                                        pb, typeof(RAS_PORT_1));
                                    long prev;
                                    // Counters from all ports of one connection are summed as
                                    // long: two ports receiving 100 and 50 bytes give 150.
                                    bytesIn[conn] = (bytesIn.TryGetValue(conn, out prev) ? prev : 0)
                                                    + pi.dwBytesRcved;
                                    bytesOut[conn] = (bytesOut.TryGetValue(conn, out prev) ? prev : 0)
                                                     + pi.dwBytesXmited;
                                }
                                finally { MprAdminBufferFree(pb); }
                            }
                        }
                    }
                    finally { MprAdminBufferFree(buf); }
                }
                foreach (KeyValuePair<long, VpnSession> kv in byConn)
                {
                    long v;
                    // Port totals are used only where level 1 reported zero, so nonzero level 1
                    // counters are never replaced.
                    if (kv.Value.BytesIn == 0 && bytesIn.TryGetValue(kv.Key, out v)) kv.Value.BytesIn = v;
                    if (kv.Value.BytesOut == 0 && bytesOut.TryGetValue(kv.Key, out v)) kv.Value.BytesOut = v;
                    string dev;
                    // Tunnel stays unset for sessions that have no port with a device name.
                    if (portDev.TryGetValue(kv.Key, out dev)) kv.Value.Tunnel = dev;
                }
                // RRAS accounting: the calling-station (public) IP and the authentication method,
                // plus device name and VPN IP where the calls above gave none.
                foreach (VpnSession s in list)
                {
                    // The lookup uses the user name alone, so sessions of the same user are
                    // matched with the same key.
                    VpnAccounting.Rec a = VpnAccounting.LastFor(s.User);
                    if (a == null) continue;
                    // PublicIp and its time are set only when the record has a calling-station
                    // value, while Auth is copied whenever a record is found.
                    if (!string.IsNullOrEmpty(a.Calling)) { s.PublicIp = a.Calling; s.PublicSeen = a.Time; }
                    if (string.IsNullOrEmpty(s.Device)) s.Device = a.Device;
                    if (string.IsNullOrEmpty(s.VpnIp)) s.VpnIp = a.VpnIp;
                    s.Auth = a.Auth;
                }
                return list;
            }
            catch (Exception ex) { error = ex.Message; return null; }
            finally { if (h != IntPtr.Zero) { try { MprAdminServerDisconnect(h); } catch { } } }
        }
    }
}
