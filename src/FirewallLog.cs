/*
 * Reads Windows Filtering Platform connection and drop events and IPsec events from the Security
 * log and raises OnEvent with an FwEvent for each. Start seeds a record-ID high-water mark from
 * the newest matching record and enables an EventLogWatcher. PollSince reads forward from the
 * stored bookmark, or from the mark if there is no usable bookmark. Both paths pass each record
 * through SeenOrMark under one lock so that a record is delivered once, and ResetIfCleared drops
 * the mark when the log's record IDs restart. Static helpers query and set audit policy through
 * advapi32 and auditpol, and inspect or resize the Security log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Diagnostics.Eventing.Reader;
using System.Xml;

namespace WinFwView
{
    // Reads firewall and IPsec decisions from the Security event log (event subscription
    // plus polling) and parses them.
    public class FirewallLog
    {
        /// <summary>
        /// Parse maps 5156, 5157 and 5152 to Allowed, Blocked and Dropped; each of the other IDs
        /// here has its own case in ParseIpsec.
        /// </summary>
        const string Ids = "EventID=5156 or EventID=5157 or EventID=5152 or EventID=4650 or EventID=4651 or EventID=4652 or EventID=4653 or EventID=4654 or EventID=4655 or EventID=5451 or EventID=5452 or EventID=4976 or EventID=4977 or EventID=4978";
        /// <summary>
        /// The watcher, the startup reverse read and the bookmark-based poll use this query; the
        /// fallback poll builds its own with an EventRecordID bound.
        /// </summary>
        const string QueryXPath = "*[System[(" + Ids + ")]]";
        IDisposable _watcher;            // an EventLogWatcher (typed loosely: Mono has no Eventing.Reader, and a field of it stops the class loading)
        public event Action<FwEvent> OnEvent;
        public event Action<string> OnError;
        /// <summary>
        /// 0 means nothing is marked yet. Start then seeds it from the newest matching record, and
        /// ResetIfCleared sets it back to 0.
        /// </summary>
        long _lastRecordId; // high-water across the watcher and the poller
        /// <summary>
        /// The bookmark of the record that last raised the mark. It is updated together with
        /// _lastRecordId under _ridLock, so PollSince snapshots a matching pair.
        /// </summary>
        object _bookmark;                // an EventBookmark
        readonly object _ridLock = new object();
        /// <summary>
        /// Counts consecutive failed polls. A pass that completes resets it to 0, and errors are
        /// reported to OnError from the third failure on.
        /// </summary>
        int _pollFailures;
        /// <summary>
        /// Set to now for each newly seen record, from both the watcher and the poller, even when
        /// Parse yields nothing.
        /// </summary>
        public DateTime LastEventUtc { get; private set; }

        public FirewallLog()
        {
            LastEventUtc = DateTime.UtcNow; // startup grace for the inactivity detector
        }

        // advapi32 AuditQuerySystemPolicy - what the Filtering Platform audit subcategories are ACTUALLY set to.
        [StructLayout(LayoutKind.Sequential)]
        struct AUDIT_POLICY_INFORMATION { public Guid Sub; public uint Info; public Guid Cat; }
        /// <summary>
        /// Returns a buffer of AUDIT_POLICY_INFORMATION entries for the given subcategory GUIDs;
        /// the buffer is released with AuditFree.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool AuditQuerySystemPolicy([In] Guid[] guids, uint count, out IntPtr policy);
        [DllImport("advapi32.dll")]
        static extern void AuditFree(IntPtr p);

        /// <summary>
        /// Audit subcategory GUIDs; AuditNeeds pairs each one with a label and a required bit mask.
        /// </summary>
        const string GuidWfpConnection = "{0CCE9226-69AE-11D9-BED3-505054503030}";
        const string GuidWfpDrop = "{0CCE9225-69AE-11D9-BED3-505054503030}";
        const string GuidIpsecMain = "{0CCE9218-69AE-11D9-BED3-505054503030}";
        const string GuidIpsecQuick = "{0CCE9219-69AE-11D9-BED3-505054503030}";
        const string GuidLogon = "{0CCE9215-69AE-11D9-BED3-505054503030}";
        const string GuidKerberosAs = "{0CCE9242-69AE-11D9-BED3-505054503030}";
        const string GuidNps = "{0CCE9243-69AE-11D9-BED3-505054503030}";
        // what this tool needs to work, as reported by the OS: guid, required bit mask, label
        static readonly object[][] AuditNeeds = {
            new object[] { GuidWfpConnection, 3u, "Filtering Platform Connection" },
            new object[] { GuidWfpDrop,       2u, "Filtering Platform Packet Drop" },
            new object[] { GuidIpsecMain,     3u, "IPsec Main Mode" },
            new object[] { GuidIpsecQuick,    3u, "IPsec Quick Mode" },
            new object[] { GuidLogon,         2u, "Logon (failures)" },
            new object[] { GuidKerberosAs,    2u, "Kerberos Authentication Service (failures)" },
            new object[] { GuidNps,           3u, "Network Policy Server" }
        };

        // null = API unavailable; true/false = actual audit state of the Filtering Platform connection filter
        public static bool? AuditEnabled()
        {
            IntPtr p;
            try
            {
                // Queries only the connection subcategory. A false return, or any exception such
                // as the import failing to load, yields null.
                if (!AuditQuerySystemPolicy(new[] { new Guid(GuidWfpConnection) }, 1, out p)) return null;
                try
                {
                    AUDIT_POLICY_INFORMATION info = (AUDIT_POLICY_INFORMATION)Marshal.PtrToStructure(p, typeof(AUDIT_POLICY_INFORMATION));
                    // This passes if either bit is set, a looser test than AuditMissing, which
                    // requires both bits for this subcategory.
                    return (info.Info & 3u) != 0; // Success | Failure
                }
                finally { AuditFree(p); }
            }
            catch { return null; }
        }

        // every missing audit-subcategory label; null if the API cannot be queried
        public static List<string> AuditMissing()
        {
            List<string> missing = new List<string>();
            // One API call per entry. A failure on any entry makes the whole result null, and
            // labels already collected are discarded.
            foreach (object[] n in AuditNeeds)
            {
                IntPtr p;
                try
                {
                    if (!AuditQuerySystemPolicy(new[] { new Guid((string)n[0]) }, 1, out p)) return null;
                    try
                    {
                        AUDIT_POLICY_INFORMATION info = (AUDIT_POLICY_INFORMATION)Marshal.PtrToStructure(p, typeof(AUDIT_POLICY_INFORMATION));
                        // Every bit in the mask must be set. With mask 3 and Info 1 (success
                        // only), 1 != 3, so the label is reported; with mask 2, an Info of 2 or 3
                        // passes.
                        if ((info.Info & (uint)n[1]) != (uint)n[1]) missing.Add((string)n[2]);
                    }
                    finally { AuditFree(p); }
                }
                catch { return null; }
            }
            return missing;
        }

        public static void EnableAudit()
        {
            // Success and failure are enabled where the AuditNeeds mask is 3, and only failure
            // where it is 2. Each call's result is ignored, so AuditMissing is the way to confirm
            // the outcome.
            Run("auditpol", "/set /subcategory:" + GuidWfpConnection + " /success:enable /failure:enable");
            Run("auditpol", "/set /subcategory:" + GuidWfpDrop + " /failure:enable");
            Run("auditpol", "/set /subcategory:" + GuidIpsecMain + " /success:enable /failure:enable");
            Run("auditpol", "/set /subcategory:" + GuidIpsecQuick + " /success:enable /failure:enable");
            Run("auditpol", "/set /subcategory:" + GuidLogon + " /failure:enable");
            Run("auditpol", "/set /subcategory:" + GuidKerberosAs + " /failure:enable");
            Run("auditpol", "/set /subcategory:" + GuidNps + " /success:enable /failure:enable");
        }

        static void Run(string exe, string args)
        {
            try
            {
                // The console window stays hidden, and WaitForExit blocks so that each setting is
                // applied before the next call. The exit code is not read.
                using (Process p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true }))
                    p.WaitForExit();
            }
            catch { }
        }

        public void Start()
        {
            // The seed runs only when no mark is held: on the first Start, or after
            // ResetIfCleared. Reading backwards gives the newest matching record, so older history
            // is not delivered. Restart keeps an existing mark, so records written while stopped
            // are left for the next poll.
            if (_lastRecordId == 0)
            {
                try
                {
                    EventLogReader rd = new EventLogReader(
                        new EventLogQuery("Security", PathType.LogName, QueryXPath) { ReverseDirection = true });
                    using (rd)
                    using (EventRecord rec = rd.ReadEvent())
                    {
                        // A record without an ID leaves the mark at 0. The pair is set under the
                        // lock that SeenOrMark and PollSince use.
                        if (rec != null) lock (_ridLock) { _lastRecordId = rec.RecordId ?? 0; _bookmark = rec.Bookmark; }
                    }
                }
                catch { }
            }
            // The watcher has no bookmark, so it reports only records written after it is enabled;
            // earlier gaps are left to PollSince.
            EventLogQuery q = new EventLogQuery("Security", PathType.LogName, QueryXPath);
            EventLogWatcher watcher = new EventLogWatcher(q);
            // Kept as IDisposable so that Stop can dispose it without naming the Eventing.Reader
            // type.
            _watcher = watcher;
            watcher.EventRecordWritten += delegate(object s, EventRecordWrittenEventArgs e)
            {
                // A null record is dropped without calling OnError.
                if (e.EventRecord == null) return;
                try
                {
                    // Deduplication comes first, so a record the poller already delivered neither
                    // updates LastEventUtc nor raises OnEvent again.
                    if (SeenOrMark(e.EventRecord)) return;
                    LastEventUtc = DateTime.UtcNow;
                    FwEvent fe = Parse(e.EventRecord);
                    if (fe != null && OnEvent != null) OnEvent(fe);
                }
                catch (Exception ex) { if (OnError != null) OnError(ex.Message); }
                finally { e.EventRecord.Dispose(); }
            };
            try
            {
                // Access to the Security log is checked on enabling. On failure the watcher stays
                // assigned but disabled, while PollSince can still be called separately.
                watcher.Enabled = true;
            }
            catch (Exception ex)
            {
                if (OnError != null) OnError("Cannot read the Security log (run as administrator): " + ex.Message);
            }
        }

        // true = this record was already delivered (must NOT be delivered again); otherwise marks it delivered
        bool SeenOrMark(EventRecord rec)
        {
            // A record without an ID is treated as ID 0.
            long rid = rec.RecordId ?? 0;
            lock (_ridLock)
            {
                // ID 0 is never treated as seen and never raises the mark, so such a record is
                // delivered each time it is read. With a mark of 100: ID 100 is seen, ID 101
                // raises the mark to 101 and is delivered, and ID 0 is delivered with the mark
                // left at 100.
                if (rid != 0 && rid <= _lastRecordId) return true;
                if (rid > _lastRecordId)
                {
                    _lastRecordId = rid;
                    // If reading the bookmark throws, the old bookmark stays and lags the mark.
                    // Later polls then re-read from it, and SeenOrMark skips the overlap.
                    try { _bookmark = rec.Bookmark; } catch { }
                }
                return false;
            }
        }

        // Pull-based collection, because event subscriptions do not reliably deliver Security log
        // events to this process. Used in addition to the watcher; records already delivered are
        // skipped via a Record-ID high-water mark, with a bookmark for a fast incremental read.
        // Returns the number of events actually delivered.
        public int PollSince()
        {
            long lastRid;
            EventBookmark bm;
            // Runs before the snapshot, so after a clear the snapshot has mark 0 and no bookmark,
            // and the fallback query with EventRecordID>0 reads every matching record.
            ResetIfCleared();
            // The snapshot is taken under the lock, and reading then happens outside it. Records
            // the watcher delivers in the meantime raise the mark, so SeenOrMark skips them here.
            lock (_ridLock) { lastRid = _lastRecordId; bm = _bookmark as EventBookmark; }
            int delivered = 0;
            try
            {
                EventLogReader rd = null;
                if (bm != null)
                {
                    try
                    {
                        // Reading resumes from the bookmark. Any record at or below the mark that
                        // still comes back is filtered by SeenOrMark.
                        rd = new EventLogReader(new EventLogQuery("Security", PathType.LogName, QueryXPath), bm);
                    }
                    catch { rd = null; }
                }
                // The fallback when there is no bookmark or it cannot be used. For example, a
                // lastRid of 4200 gives the predicate EventRecordID>4200.
                if (rd == null)
                    rd = new EventLogReader(new EventLogQuery("Security", PathType.LogName,
                        "*[System[(" + Ids + ") and EventRecordID>" + lastRid + "]]"));
                using (rd)
                {
                    EventRecord r = rd.ReadEvent();
                    while (r != null)
                    {
                        using (r)
                        {
                            // The next record is read before continue, because continue skips the
                            // read at the bottom of the loop.
                            if (SeenOrMark(r)) { r = rd.ReadEvent(); continue; }
                            // Set before Parse, so a record that fails to parse or yields null
                            // still counts as activity.
                            LastEventUtc = DateTime.UtcNow;
                            try
                            {
                                FwEvent fe = Parse(r);
                                if (fe != null && OnEvent != null) OnEvent(fe);
                                // Incremented whenever Parse does not throw, whether or not
                                // OnEvent was raised.
                                delivered++;
                            }
                            catch (Exception pe) { if (OnError != null) OnError(pe.Message); }
                        }
                        r = rd.ReadEvent();
                    }
                }
                // Any pass that reaches here ends the failure run, even if it read nothing.
                _pollFailures = 0;
            }
            catch (Exception ex)
            {
                // e.g. the Security log was cleared and the old bookmark/record id is gone
                if (++_pollFailures >= 3 && OnError != null)
                    OnError("reading the Security log failed " + _pollFailures + " times: " + ex.Message);
            }
            return delivered;
        }

        // the Security log was cleared: record IDs restarted below the high-water mark
        void ResetIfCleared()
        {
            try
            {
                using (EventLogSession ses = new EventLogSession())
                {
                    EventLogInformation li = ses.GetLogInformation("Security", PathType.LogName);
                    // newest = oldest + count - 1. For example, oldest 1 and count 500 give 500; a
                    // mark of 9000 is then above it, so the mark and bookmark are cleared. A null
                    // OldestRecordNumber skips the reset.
                    long newest = (li.OldestRecordNumber ?? 0) + (li.RecordCount ?? 0) - 1;
                    lock (_ridLock)
                        if (li.OldestRecordNumber.HasValue && newest < _lastRecordId) { _lastRecordId = 0; _bookmark = null; }
                }
            }
            catch { }
        }

        public void Stop()
        {
            // Only the watcher is released; the mark and bookmark stay for the next Start or poll.
            if (_watcher != null)
            {
                _watcher.Dispose();              // disposing the watcher also disables it
                _watcher = null;
            }
        }

        public void Restart()
        {
            // Because the mark survives Stop, Start skips the reverse seed and delivery continues
            // from the existing high-water mark.
            Stop();
            Start();
        }

        // Status of the Security log where firewall events are written. Returns a one-line
        // summary; problem=true if the log is FULL (new events are being dropped) or is in
        // non-overwrite mode with no room left.
        public static string SecurityLogStatus(out bool problem)
        {
            // Stays false when an exception occurs; the message is then returned instead.
            problem = false;
            try
            {
                EventLogConfiguration cfg = new EventLogConfiguration("Security");
                EventLogInformation li = new EventLogSession().GetLogInformation("Security", PathType.LogName);
                long max = cfg.MaximumSizeInBytes;
                long size = li.FileSize ?? 0;
                bool full = li.IsLogFull ?? false;
                // Retain and AutoBackup do not overwrite old records, so a nearly full log in
                // these modes stops taking new events.
                bool nowrap = cfg.LogMode == EventLogMode.Retain || cfg.LogMode == EventLogMode.AutoBackup;
                // With max 20 MB in Retain mode, problem becomes true once the file passes 19 MB.
                // A circular log is flagged only when IsLogFull is reported.
                if (full || (nowrap && max > 0 && size > max * 0.95)) problem = true;
                // Invariant culture with {0:0}, so sizes print as whole MB with a dot-free format,
                // e.g. "Security log 19/20 MB, mode=Retain".
                return string.Format(CultureInfo.InvariantCulture, "Security log {0:0}/{1:0} MB, mode={2}{3}",
                    size / 1048576.0, max / 1048576.0, cfg.LogMode, full ? ", FULL" : "");
            }
            catch (Exception ex) { return "log status unknown: " + ex.Message; }
        }

        // Firewall auditing generates a large volume of 5156 events, so a small Security log
        // fills quickly and older security events are overwritten. Enlarges the log to 512 MB
        // if it is smaller; returns null if nothing had to change.
        public static string EnsureSecurityLogSize()
        {
            try
            {
                EventLogConfiguration cfg = new EventLogConfiguration("Security");
                // Larger logs are never shrunk. For example, a 20 MB maximum is saved as 512 MB
                // and the message reads "from 20 MB to 512 MB". A failed save returns a message
                // too, so a non-null result does not by itself mean a change was made.
                if (cfg.MaximumSizeInBytes >= 512L * 1024 * 1024) return null;
                long oldMb = cfg.MaximumSizeInBytes / 1048576;
                cfg.MaximumSizeInBytes = 512L * 1024 * 1024;
                cfg.SaveChanges();
                return "Security log enlarged from " + oldMb + " MB to " + (512L * 1024 * 1024 / 1048576) +
                    " MB (firewall auditing writes many events - older security events would be lost within minutes)";
            }
            catch (Exception ex) { return "could not enlarge the Security log: " + ex.Message; }
        }

        // Sets the Security log to overwrite-as-needed with at least 64 MB, so the firewall
        // log cannot overflow while this tool is running.
        public static bool FixSecurityLog(out string msg)
        {
            try
            {
                EventLogConfiguration cfg = new EventLogConfiguration("Security");
                // Circular is overwrite-as-needed. The size is only raised: 20 MB becomes 64 MB,
                // while 128 MB stays.
                cfg.LogMode = EventLogMode.Circular;
                if (cfg.MaximumSizeInBytes < 64L * 1024 * 1024) cfg.MaximumSizeInBytes = 64L * 1024 * 1024;
                cfg.SaveChanges();
                // The size is read back after saving, so the message shows the value that was set.
                msg = "Security log set to overwrite-as-needed (" + (cfg.MaximumSizeInBytes / 1048576) + " MB).";
                return true;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return false;
            }
        }

        // Message codes of cipher, integrity and DH-group values treated as weak crypto.
        static readonly HashSet<string> WeakCodes = new HashSet<string> {
            "%%8195","%%8196","%%8197","%%8198","%%8230","%%8231","%%16392","%%16393","%%16398","%%16399" };

        internal FwEvent Parse(EventRecord r)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, the parser does not fetch external resources while loading the
            // event XML.
            doc.XmlResolver = null;
            doc.LoadXml(r.ToXml());
            XmlNamespaceManager nsm = new XmlNamespaceManager(doc.NameTable);
            nsm.AddNamespace("e", "http://schemas.microsoft.com/win/2004/08/events/event");
            // Keys are case-insensitive. A later Data node with the same Name overwrites an
            // earlier one, and Data nodes without a Name are skipped.
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlNode n in doc.SelectNodes("//e:EventData/e:Data", nsm))
            {
                string name = n.Attributes != null && n.Attributes["Name"] != null ? n.Attributes["Name"].Value : null;
                if (name != null) d[name] = n.InnerText;
            }
            int id = r.Id;

            if (id == 5156 || id == 5157 || id == 5152)
            {
                FwEvent f = new FwEvent();
                f.Time = r.TimeCreated ?? DateTime.Now;
                // 5156 gives Allowed, 5157 gives Blocked, and the only remaining ID here, 5152,
                // gives Dropped.
                f.Action = id == 5156 ? "Allowed" : (id == 5157 ? "Blocked" : "Dropped");
                f.Direction = Dir(Get(d, "Direction"));
                f.Protocol = IpProto.Name(Get(d, "Protocol"));
                // The name and the number come from the same field; an unparsable value gives 0.
                f.ProtoNum = ParseInt(Get(d, "Protocol"));
                f.SrcIp = Addr(Get(d, "SourceAddress"));
                f.DstIp = Addr(Get(d, "DestAddress"));
                f.SrcPort = ParseInt(Get(d, "SourcePort"));
                f.DstPort = ParseInt(Get(d, "DestPort"));
                f.Process = NonEmpty(Get(d, "Application"));
                f.Pid = ParseInt(Get(d, "ProcessID"));
                f.LayerName = Get(d, "LayerName");
                f.FilterId = ParseUlong(Get(d, "FilterRTID"));
                // the tool's address convention for inbound events: SrcIp = this computer, DstIp = the peer
                if (f.Direction == "Inbound" && NetProfile.IsOwnAddress(f.SrcIp) && !NetProfile.IsOwnAddress(f.DstIp))
                {
                    string t = f.SrcIp; f.SrcIp = f.DstIp; f.DstIp = t;
                    int tp = f.SrcPort; f.SrcPort = f.DstPort; f.DstPort = tp;
                }
                // svchost hosts many services in one process - show which one. The windows event
                // also carries the local port: the service that OWNS that port gets the tag exactly.
                if (f.Pid > 0 && f.Process.EndsWith("svchost.exe", StringComparison.OrdinalIgnoreCase))
                {
                    // After the swap, an inbound event has this computer in DstIp, so DstPort is
                    // the local port; for outbound it is SrcPort.
                    int lport = f.Direction == "Inbound" ? f.DstPort : f.SrcPort;
                    List<ServiceMap.Svc> hosted = ServiceMap.For(f.Pid);
                    string owner = SocketOwner.Owner(f.ProtoNum, lport, f.Pid);
                    ServiceMap.Svc match = null;
                    if (owner.Length > 0 && hosted != null)
                        foreach (ServiceMap.Svc s in hosted)
                            if (string.Equals(s.Name, owner, StringComparison.OrdinalIgnoreCase)) { match = s; break; }
                    // With exactly one hosted service, that service is chosen even without a
                    // socket match. The "exact" note below is added only if a socket owner was
                    // found.
                    if (match == null && hosted != null && hosted.Count == 1) match = hosted[0];
                    if (match != null)
                    {
                        f.Service = match.Name;
                        // For example, match Dnscache with display DNS Client, a non-empty owner
                        // and lport 53 give "Dnscache - DNS Client   (exact: this service owns
                        // local port 53)".
                        f.ServiceInfo = match.Name + (string.IsNullOrEmpty(match.Display) ? "" : " - " + match.Display) +
                            (owner.Length > 0 && lport > 0 ? "   (exact: this service owns local port " + lport + ")" : "");
                    }
                    else if (hosted != null && hosted.Count > 1)
                    {
                        // With NAT running, inbound traffic on ports without a matching local socket
                        // is attributed to Routing and Remote Access when it is hosted in this process.
                        ServiceMap.Svc rras = null;
                        // The NAT attribution applies only to inbound events, and only while the
                        // cached IPNat check reports it running; otherwise the "one of N" text
                        // below is used.
                        if (f.Direction == "Inbound" && RrasNatActive())
                            rras = hosted.Find(delegate(ServiceMap.Svc s) { return string.Equals(s.Name, "RemoteAccess", StringComparison.OrdinalIgnoreCase); });
                        if (rras != null)
                        {
                            f.Service = rras.Name;
                            f.ServiceInfo = rras.Name + " - " + rras.Display + "   (determined: Routing and Remote Access NAT receives traffic for all ports of the NAT/public interface; no other service in this process has a socket on port " + lport + ")";
                        }
                        else
                        {
                            // Both ports being 0 is read as the event carrying no ports at all.
                            string why = f.SrcPort == 0 && f.DstPort == 0
                                ? "Windows recorded this without any port, so the socket tag cannot say which service"
                                : "no socket was open on local port " + lport + " to tell which";
                            f.Service = "one of " + hosted.Count + " services";
                            f.ServiceInfo = "one of these " + hosted.Count + " services sharing this process (" + why + "):; " + ServiceMap.Describe(f.Pid);
                        }
                    }
                }
                return f;
            }

            // Every other ID in the query goes to ParseIpsec, with the same fallback to local now
            // for a missing time.
            return ParseIpsec(id, d, r.TimeCreated ?? DateTime.Now);
        }

        // Whether the NAT service (IPNat) is running. The state is cached for 60 seconds so the
        // service manager is not queried for every event.
        static bool _rrasNat; static DateTime _rrasNatAt = DateTime.MinValue;
        static bool RrasNatActive()
        {
            // _rrasNatAt starts at MinValue, so the first call always queries the service; later
            // calls within 60 seconds return the cached value.
            if ((DateTime.UtcNow - _rrasNatAt).TotalSeconds < 60) return _rrasNat;
            bool nat = false;
            try
            {
                // Any exception, such as the service not existing, counts as not running, and that
                // result is still cached for 60 seconds.
                using (System.ServiceProcess.ServiceController c = new System.ServiceProcess.ServiceController("IPNat"))
                    nat = c.Status == System.ServiceProcess.ServiceControllerStatus.Running;
            }
            catch { }
            _rrasNat = nat; _rrasNatAt = DateTime.UtcNow;
            return nat;
        }

        // IPsec events 4650-4655, 5451, 5452 and INVALID negotiation packets 4976-4978:
        // algorithms, protected ports, weak crypto and failure reason.
        static FwEvent ParseIpsec(int id, Dictionary<string, string> d, DateTime time)
        {
            string local = Addr(Get(d, "LocalAddress")), remote = Addr(Get(d, "RemoteAddress"));
            // R resolves a field through Msg.Resolve for display. The weak check and the ports use
            // the unresolved values.
            Func<string, string> R = delegate(string k) { return Msg.Resolve(Get(d, k)); };
            Func<string[], bool> weak = delegate(string[] keys)
            {
                // True as soon as any listed field's raw value is in WeakCodes; a missing field
                // reads as "" and does not match.
                foreach (string k in keys) if (WeakCodes.Contains(Get(d, k))) return true;
                return false;
            };
            Func<string, string, string> ep = delegate(string ip, string port)
            {
                if (port.Length > 0 && port != "0") return (ip ?? "").IndexOf(':') >= 0 ? "[" + ip + "]:" + port : ip + ":" + port;
                return ip;
            };
            FwEvent f = new FwEvent();
            f.Time = time;
            f.Kind = "ipsec";
            f.Action = "IPsec";
            // Direction Outbound and protocol number 50 are fixed for every IPsec event, whatever
            // the Role field says.
            f.Direction = "Outbound";
            f.SrcIp = local;
            f.DstIp = remote;
            f.Process = "-";
            f.ProtoNum = 50;
            f.Protocol = "IPsec";
            string txt;

            switch (id)
            {
                case 4650:
                case 4651:
                    // 4650 and 4651 share one text. The weak check covers the main-mode cipher,
                    // integrity and DH group.
                    f.Weak = weak(new[] { "MMCipherAlg", "MMIntegrityAlg", "DHGroup" });
                    txt = "IPsec key exchange established, local=" + ep(local, Get(d, "LocalKeyModPort")) +
                        ", remote=" + ep(remote, Get(d, "RemoteKeyModPort")) + ", " +
                        Join(R("KeyModName"), R("MMAuthMethod"), Join2(R("MMCipherAlg"), R("MMIntegrityAlg")), R("DHGroup"),
                        R("Role"));
                    break;
                case 4652:
                case 4653:
                    // Failed is set for 4652 to 4654 and 4976 to 4978; the other cases leave it
                    // false.
                    f.Failed = true;
                    txt = "IPsec key exchange FAILED, local=" + ep(local, Get(d, "LocalKeyModPort")) +
                        ", remote=" + ep(remote, Get(d, "RemoteKeyModPort")) + Reason(R("FailureReason"), R("FailurePoint"));
                    break;
                case 4654:
                    f.Failed = true;
                    txt = "IPsec tunnel FAILED, local=" + ep(local, Get(d, "LocalPort")) +
                        ", remote=" + ep(remote, Get(d, "RemotePort")) + Reason(R("FailureReason"), R("FailurePoint"));
                    break;
                case 4976:
                case 4977:
                case 4978:
                    f.Failed = true;
                    // 4976 gives key exchange, 4977 tunnel setup, and the remaining 4978 extended
                    // mode.
                    txt = "IPsec INVALID negotiation packet (" + (id == 4976 ? "key exchange" : (id == 4977 ? "tunnel setup" : "extended mode")) +
                        "), local=" + local + ", remote=" + remote +
                        (R("KeyModName").Length > 0 ? ", " + R("KeyModName") : "") + " - a misconfigured IPsec/VPN peer, or a probe";
                    break;
                case 4655:
                    txt = "IPsec key exchange ended, local=" + local + ", remote=" + remote +
                        (R("KeyModName").Length > 0 ? ", " + R("KeyModName") : "");
                    break;
                case 5451:
                    f.Weak = weak(new[] { "EspAuthType", "CipherType", "AhAuthType" });
                    // A failed parse leaves life at 0, which omits the re-key text.
                    int life; int.TryParse(Get(d, "LifetimeSeconds"), out life);
                    string algs = Join2(R("EspAuthType"), R("CipherType"));
                    // Lifetimes of 120 seconds and above are shown in whole minutes: 3600 gives
                    // "re-key every 60 min", while 90 gives "re-key every 90 s".
                    txt = "IPsec tunnel established, local=" + ep(local, Get(d, "LocalPort")) +
                        ", remote=" + ep(remote, Get(d, "RemotePort")) + ", protects " + Protects(Get(d, "IpProtocol"), Get(d, "LocalPort"), Get(d, "RemotePort")) + ", " +
                        Join(algs.Length > 0 ? "ESP " + algs : "", R("AhAuthType").Length > 0 ? "AH " + R("AhAuthType") : "",
                        R("Mode"), R("Role"), life > 0 ? "re-key every " + (life >= 120 ? (life / 60) + " min" : life + " s") : "");
                    break;
                case 5452:
                    txt = "IPsec tunnel ended (closed or re-keyed), local=" + ep(local, Get(d, "LocalPort")) +
                        ", remote=" + ep(remote, Get(d, "RemotePort"));
                    break;
                default:
                    // Returning null means Parse returns null, and the callers raise OnEvent only
                    // for non-null results.
                    return null;
            }

            // Appended after the switch, so only the cases that set Weak (4650, 4651 and 5451) can
            // add it.
            if (f.Weak) txt += "  - WEAK ENCRYPTION (outdated algorithms)";
            f.RawLine = txt;
            return f;
        }

        static string Protects(string proto, string lport, string rport)
        {
            int n;
            // An unparsable or zero protocol is reported as "all traffic".
            if (!int.TryParse(proto, out n) || n == 0) return "all traffic";
            // L2TP gets its real name instead of just the protocol number
            if (n == 17 && (lport == "1701" || rport == "1701")) return "L2TP VPN (UDP 1701)";
            // The remote port is preferred. For protocol 6 with lport "0" and rport "443", the
            // result is IpProto.Name("6") followed by " 443".
            string p = rport.Length > 0 && rport != "0" ? rport : (lport.Length > 0 && lport != "0" ? lport : "");
            return IpProto.Name(proto) + (p.Length > 0 ? " " + p : "");
        }

        static string Reason(string reason, string point)
        {
            if (reason.Length == 0) return "";
            // Reason "No policy configured." with point "Local computer" gives ", reason: No
            // policy configured (Local computer)". An empty reason gives "" even if a point is
            // set.
            return ", reason: " + reason.TrimEnd('.') + (point.Length > 0 ? " (" + point + ")" : "");
        }

        /// <summary>
        /// "AES" and "SHA" give "AES/SHA"; if either is empty, the other is returned alone.
        /// </summary>
        static string Join2(string a, string b) { return a.Length > 0 && b.Length > 0 ? a + "/" + b : a + b; }

        static string Join(params string[] parts)
        {
            List<string> r = new List<string>();
            // Null, empty and "-" parts are skipped, so unset fields leave no stray commas.
            foreach (string p in parts) if (!string.IsNullOrEmpty(p) && p != "-") r.Add(p);
            return string.Join(", ", r.ToArray());
        }

        /// <summary>
        /// A missing key gives "" rather than null, so callers can test Length directly.
        /// </summary>
        static string Get(Dictionary<string, string> d, string k) { return d.ContainsKey(k) ? d[k] : ""; }
        static string NonEmpty(string s) { return string.IsNullOrEmpty(s) ? "-" : s; }
        /// <summary>
        /// If Canon returns null, the raw string is kept.
        /// </summary>
        static string Addr(string s) { return NetProfile.Canon(s) ?? s; }
        static int ParseInt(string s) { int v; return int.TryParse(s, out v) ? v : 0; }
        static ulong ParseUlong(string s) { ulong v; return ulong.TryParse(s, out v) ? v : 0; }

        static string Dir(string s)
        {
            // The message-code, word and digit forms are all accepted. Any other value is returned
            // unchanged, so the Inbound tests in Parse do not match it.
            if (string.Equals(s, "%%14592", StringComparison.OrdinalIgnoreCase) || s == "Inbound" || s == "1") return "Inbound";
            if (string.Equals(s, "%%14593", StringComparison.OrdinalIgnoreCase) || s == "Outbound" || s == "0") return "Outbound";
            return s;
        }
    }
}
