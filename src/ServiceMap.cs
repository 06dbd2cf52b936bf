using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WinFwView
{
    // Resolves pid (TCP owner / DNS source pid) -> the service(s) hosted in that
    // process, via the Service Control Manager. We reuse the PID we already have
    // and ask "which service(s) run in THIS process?" -- one enumeration per
    // refresh. This splits shared host processes into the actual service names.
    // A service that has exited drops out naturally.
    internal static class ServiceMap
    {
        // open the SCM enumerate-only is enough; bigger enum access would also pull
        // in handle rights we don't need
        const uint SC_MANAGER_ENUMERATE_SERVICE = 0x0004;
        const uint SERVICE_WIN32 = 0x30;          // SERVICE_WIN32_OWN | SERVICE_WIN32_SHARE (filter drivers excluded, no pid)
        const uint SERVICE_ACTIVE = 0x1;
        const int SC_ENUM_PROCESS_INFO = 0;
        const int ERROR_MORE_DATA = 234;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ENUM_SERVICE_STATUS_PROCESS
        {
            public IntPtr ServiceName;     // -> unicode (in the buffer)
            public IntPtr DisplayName;     // -> unicode (in the buffer)
            public SERVICE_STATUS_PROCESS Status;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_STATUS_PROCESS
        {
            public uint ServiceType;
            public uint CurrentState;
            public uint ControlsAccepted;
            public uint Win32ExitCode;
            public uint ServiceSpecificExitCode;
            public uint CheckPoint;
            public uint WaitHint;
            public uint ProcessId;          // PID hosting this service (0 if not running as one)
            public uint ServiceFlags;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machine, string db, uint access);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr h);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumServicesStatusEx(IntPtr scm, int infoLevel, uint serviceType, uint serviceState,
            IntPtr buf, int bufSize, out int bytesNeeded, out int servicesReturned, ref int resumeHandle, string groupName);

        public sealed class Svc
        {
            public string Name;     // SCM service name (short)
            public string Display;  // display name (may be same)
        }

        // short-lived cache: re-fetch at most every 5s.
        static Dictionary<int, List<Svc>> _map = new Dictionary<int, List<Svc>>();
        static readonly object _lock = new object();
        static DateTime _when;

        // pid -> services hosted in that process. If enumeration fails, the
        // previously cached map is kept and returned.
        public static Dictionary<int, List<Svc>> ByPid()
        {
            lock (_lock)
            {
                // _when starts at DateTime.MinValue, so the first call always enumerates. A failed
                // enumeration still stamps _when, so the stale map is served for another 5s before
                // retrying.
                if ((DateTime.UtcNow - _when).TotalSeconds < 5) return _map;
                var m = Enumerate();
                // The map is swapped out whole, never edited, so callers all hold the same cached
                // instance and must not modify it.
                if (m != null) _map = m;
                _when = DateTime.UtcNow;
                return _map;
            }
        }

        public static List<Svc> For(int pid)
        {
            // Enumerate never stores pid 0 or below, so these cannot match.
            if (pid <= 0) return null;
            List<Svc> s;
            return ByPid().TryGetValue(pid, out s) ? s : null;
        }

        public static string Names(int pid)
        {
            var s = For(pid);
            if (s == null || s.Count == 0) return "";
            // short names for the column
            var parts = new List<string>();
            foreach (var v in s) parts.Add(v.Name);
            // cap
            if (parts.Count > 4) return string.Join(", ", parts.GetRange(0, 4).ToArray()) + " +" + (parts.Count - 4);
            return string.Join(", ", parts.ToArray());
        }

        // full "Name - Display" string for tooltips
        public static string Describe(int pid)
        {
            var s = For(pid);
            if (s == null || s.Count == 0) return "";
            var parts = new List<string>();
            // The display name is appended only when it differs from the short name, giving "Name
            // - Display" or just "Name".
            foreach (var v in s) parts.Add(v.Name + (string.IsNullOrEmpty(v.Display) || v.Display == v.Name ? "" : " - " + v.Display));
            return string.Join("; ", parts.ToArray());
        }

        private static Dictionary<int, List<Svc>> Enumerate()
        {
            // These start at zero so the finally block releases only what was actually acquired,
            // including on the early returns.
            IntPtr scm = IntPtr.Zero, buf = IntPtr.Zero;
            try
            {
                scm = OpenSCManager(null, null, SC_MANAGER_ENUMERATE_SERVICE);
                if (scm == IntPtr.Zero) return null;

                var map = new Dictionary<int, List<Svc>>();
                int resume = 0, bufSize = 65536, entry = Marshal.SizeOf(typeof(ENUM_SERVICE_STATUS_PROCESS));
                buf = Marshal.AllocHGlobal(bufSize);

                while (true)
                {
                    int need, returned;
                    bool ok = EnumServicesStatusEx(scm, SC_ENUM_PROCESS_INFO, SERVICE_WIN32, SERVICE_ACTIVE,
                                                   buf, bufSize, out need, out returned, ref resume, null);
                    int err = ok ? 0 : Marshal.GetLastWin32Error();
                    // ERROR_MORE_DATA is not a failure: this batch's entries are already in the
                    // buffer and must still be read before the next call.
                    if (!ok && err != ERROR_MORE_DATA) return null;

                    for (int i = 0; i < returned; i++)
                    {
                        // Entries are packed from the start of the buffer at a fixed stride, and
                        // their name pointers point further into the same buffer.
                        var e = (ENUM_SERVICE_STATUS_PROCESS)Marshal.PtrToStructure(
                            new IntPtr(buf.ToInt64() + (long)i * entry), typeof(ENUM_SERVICE_STATUS_PROCESS));
                        int pid = (int)e.Status.ProcessId;
                        if (pid <= 0) continue;   // not currently running under a pid
                        List<Svc> list;
                        // Services sharing one host process end up in the same list, in
                        // enumeration order.
                        if (!map.TryGetValue(pid, out list)) map[pid] = list = new List<Svc>();
                        // The strings are copied out now because the buffer is overwritten by the
                        // next call and may be freed and reallocated.
                        list.Add(new Svc
                        {
                            Name = Marshal.PtrToStringUni(e.ServiceName),
                            Display = Marshal.PtrToStringUni(e.DisplayName),
                        });
                    }

                    // Success means the final batch has been read; the resume handle has no more
                    // to give.
                    if (ok) break;                       // got them all
                    // err==MORE_DATA: if the required size grew, grow the buffer; the
                    // resume handle carries on from where this call stopped.
                    if (need > bufSize)
                    {
                        Marshal.FreeHGlobal(buf);
                        bufSize = need;
                        buf = Marshal.AllocHGlobal(bufSize);
                    }
                }
                return map;
            }
            catch { return null; }
            finally
            {
                if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
                if (scm != IntPtr.Zero) CloseServiceHandle(scm);
            }
        }
    }
}
