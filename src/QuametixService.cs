using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace WinFwView
{
    /// <summary>Quametix's protection as a Windows service (delayed auto-start).
    /// It runs the protection engine - auto-ban, the release when a ban expires - so
    /// protection keeps running while the window is closed.</summary>
    public class QuametixService : ServiceBase
    {
        private static readonly string LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Quametix", "service.log");
        private static readonly object LogLock = new object();

        private FirewallLog _log;
        private BanStore _bans;
        private ProtectionEngine _engine;
        private EngineIpc.Server _ipc;
        private Timer _poll, _audit, _license, _tempAllow;
        private ProfileGuard _profiles;
        private bool _haltAlerted;
        private bool _logReadable = true;     // false where the Security log cannot be read at all (Mono has no Eventing.Reader)
        private int _ticks;

        public QuametixService()
        {
            ServiceName = "QuametixProtection";
            CanStop = true;
            CanShutdown = true;
            AutoLog = false;
        }

        /// <summary>
        /// OnStart returns at once, and failures in StartWork are only logged.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // ServiceBase waits for OnStart - the policy reads and the audit call keep that
            // comfortably past the 30 second mark.
            new Thread(StartWork) { IsBackground = true, Name = "Quametix start" }.Start();
        }
        private void StartWork()
        {
            try
            {
                Log("starting " + typeof(QuametixService).Assembly.GetName().Version);
                Alerts.Active = true;
                Alerts.Log = Log;
                // A leftover marker means the previous run did not stop cleanly (crash, power
                // loss, a hard kill) - say so, and note where the last change left off.
                string flag = Path.Combine(Path.GetDirectoryName(LogFile), "service.running");
                // The marker is deleted only in Shutdown, so its presence here means the last run
                // ended without one.
                if (File.Exists(flag))
                {
                    Alerts.Raise("service", "Quametix Protection was restarted after it stopped unexpectedly (crash, power loss or killed)", null);
                    string since = "";
                    try { since = File.ReadAllText(flag); } catch { }
                    ProblemReport.ServiceUnexpectedStopNote(since);
                }
                // The marker holds the start time in UTC, read back as "since" after an unexpected
                // stop.
                try { File.WriteAllText(flag, UtcTime.Iso(DateTime.UtcNow)); } catch { }
                try { FirewallLog.EnableAudit(); } catch (Exception e) { Log("audit: " + e.Message); }
                _bans = new BanStore(true);
                _bans.OnError += m => Log("bans: " + m);
                _bans.OnInfo += m => Log(m);
                _engine = new ProtectionEngine(_bans, canBan: true);
                _engine.ScanDetected += s => Log(s.Line);
                // StartLogins must precede StartTamper so the journal hooks into Logins.Failed.
                _engine.StartLogins(Log);
                _engine.StartTamper(Log);
                EventStore.Add("service", null, 0, null, null,
                    "Quametix Protection started (" + typeof(QuametixService).Assembly.GetName().Version + ")", null, false, 0);
                _tempAllow = new Timer(_ =>
                {
                    try { foreach (string a in OutboundGuard.ExpireFromFile()) Log("outbound: the temporary allow of " + a + " ended - it is asked about again"); }
                    catch { }
                }, null, 60000, 60000);
                TimerCallback audit = _ =>
                {
                    try
                    {
                        string autogrow = FirewallLog.EnsureSecurityLogSize();
                        if (autogrow != null) Log(autogrow);
                        bool halted;
                        string security = FirewallLog.SecurityLogStatus(out halted);
                        // Alerts fire only on the change into the halted state, while the warning
                        // is logged on every check as long as it lasts.
                        if (halted && !_haltAlerted) Alerts.Raise("audit", "Security log is full and set to keep old events - Windows has STOPPED auditing (" + security + ")", null);
                        _haltAlerted = halted;
                        if (halted) Log("WARNING: " + security + " - the Security log is full and set to keep old events, so Windows has STOPPED auditing. Open Quametix (it offers to switch the log to overwrite-as-needed) or change it in Event Viewer.");
                        var miss = FirewallLog.AuditMissing();
                        // Auditing is re-enabled only when something is missing. The before and
                        // after lists are both reported, and OK is noted when nothing remains
                        // missing.
                        if (miss == null || miss.Count == 0) { AuditWatch.NoteOk(); return; }
                        FirewallLog.EnableAudit();
                        var still = FirewallLog.AuditMissing();
                        AuditWatch.Report(miss, still, Log);
                        if (still == null || still.Count == 0) AuditWatch.NoteOk();
                    }
                    catch (Exception e) { Log("audit check: " + e.Message); }
                };
                // The first audit check runs after 1 minute, then every 15 minutes.
                _audit = new Timer(audit, null, 60000, 900000);
                _log = new FirewallLog();
                RuleMap ruleMap = new RuleMap();
                new Thread(() =>
                {
                    System.DateTime lastRuleRefresh = System.DateTime.MinValue;
                    while (true)
                    {
                        try
                        {
                            // Rule names are refreshed at most every 5 minutes, and only while
                            // some rule is watched. The loop wakes every 30 s.
                            if (Alerts.AnyRuleWatched && (System.DateTime.UtcNow - lastRuleRefresh).TotalMinutes >= 5)
                            { ruleMap.Refresh(); lastRuleRefresh = System.DateTime.UtcNow; }
                        }
                        catch { }
                        Thread.Sleep(30000);
                    }
                }) { IsBackground = true, Name = "Quametix rule names" }.Start();
                _log.OnEvent += fe =>
                {
                    try { _engine.Observe(fe); } catch { }
                    if (fe.Kind == null && fe.Action != "Allowed" && fe.Direction == "Inbound") { Telemetry.InboundBlocked(); EventStore.Count("inbound_blocked", 1L); }
                    else if (fe.Kind == null && fe.Action != "Allowed" && fe.Direction == "Outbound") EventStore.Count("outbound_blocked", 1L);
                    try { if (fe.Kind == null && Alerts.AnyRuleWatched) Alerts.RuleHit(ruleMap.Name(fe.FilterId), fe); }
                    catch { }
                };
                _log.OnError += m => Log("log: " + m);
                try { _log.Start(); }
                catch (Exception e) { _logReadable = false; Log("log: the Security log cannot be read here - " + e.Message); }
                TimerCallback poll = _ =>
                {
                    try
                    {
                        if (_logReadable) _log.PollSince();
                        // Every 20th tick of the 3 s poll runs this, about once a minute.
                        if (++_ticks % 20 == 0) Alerts.CheckVpnCountries();
                        // The reader is restarted after 90 s with no event.
                        if (_logReadable && (DateTime.UtcNow - _log.LastEventUtc).TotalSeconds > 90) { _log.Restart(); }
                    }
                    catch (Exception e) { Log("poll: " + e.Message); }
                };
                _poll = new Timer(poll, null, 3000, 3000);
                _ipc = new EngineIpc.Server(_engine, _bans) { Log = Log };
                _ipc.Start();
                _profiles = new ProfileGuard(Log);
                _profiles.Start();
                TimerCallback lic = _ =>
                {
                    License.Periodic(Log);
                    Telemetry.Report(Log);
                    ReportBuilder.MonthlyTick(Log);
                };
                // The first run is after 20 s, then every 30 minutes.
                _license = new Timer(lic, null, 20000, 1800000);
                Log("running - " + _bans.Active.Count + " active bans");
            }
            catch (Exception e) { Log("START FAILED: " + e); }
        }

        protected override void OnStop() { Shutdown("stopping"); }
        protected override void OnShutdown() { Shutdown("system shutdown"); }
        private void Shutdown(string why)
        {
            try
            {
                Log(why);
                // An update stops the service on purpose (the files cannot be replaced while it
                // runs) - that is not "protection off", so it does not raise the offline alert.
                string flag = Path.Combine(Path.GetDirectoryName(LogFile), "updating.flag");
                // Only an update flag written within the last 5 minutes counts, so a stale one is
                // ignored.
                bool updating = File.Exists(flag) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(flag)).TotalMinutes < 5;
                // A system shutdown never raises the offline alert.
                if (why == "stopping" && !updating) Alerts.Raise("service", "Quametix Protection service was stopped - protection is OFF until it runs again", null);
                Alerts.Flush(true);
                EventStore.Add("service", null, 0, null, null,
                    "Quametix Protection " + (updating ? "stopped for an update" : why), null, false, 0);
                EventStore.Flush();
                // Removing the marker keeps the next start from reporting an unexpected stop.
                try { File.Delete(Path.Combine(Path.GetDirectoryName(LogFile), "service.running")); } catch { }
                if (_poll != null) _poll.Dispose();
                if (_audit != null) _audit.Dispose();
                if (_license != null) _license.Dispose();
                if (_engine != null && _engine.Logins != null) _engine.Logins.Stop();
                if (_profiles != null) _profiles.Stop();
                if (_ipc != null) _ipc.Stop();
                if (_log != null) _log.Stop();
                if (_bans != null) _bans.Flush();
            }
            catch (Exception e) { Log("stop: " + e.Message); }
        }

        public static void Log(string msg)
        {
            try { lock (LogLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                // The log rotates at 2 MiB and keeps one older generation as ".1", so at most
                // about 4 MiB is on disk.
                if (File.Exists(LogFile) && new FileInfo(LogFile).Length > 2 * 1024 * 1024)
                {
                    string old = LogFile + ".1";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(LogFile, old);
                }
                // Timestamps are local time, unlike the UTC marker.
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + msg + Environment.NewLine);
            } } catch { }
        }

        /// <summary>Install (or repair) the service through sc.exe (returns sc's exit code).</summary>
        public static int Install(string exePath)
        {
            string binPath = "\"" + exePath + "\" /service";
            // Inner quotes are escaped as \" so sc stores a binPath whose executable path stays
            // quoted, followed by /service.
            string args = "binPath= \"" + binPath.Replace("\"", "\\\"") + "\" start= delayed-auto DisplayName= \"Quametix Protection\"";
            bool exists = EngineIpc.ServiceStatus().HasValue;
            int rc;
            if (exists)
            {
                try
                {
                    // A running service is stopped first, waiting up to 30 s. Failures are ignored
                    // and config is attempted anyway.
                    using (var svc = new System.ServiceProcess.ServiceController("QuametixProtection"))
                        if (svc.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                        { svc.Stop(); svc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped,
                              TimeSpan.FromSeconds(30)); }
                }
                catch { }
                rc = Sc("config QuametixProtection " + args);
            }
            else rc = Sc("create QuametixProtection " + args);
            // Description and failure actions are set only after create or config succeeded. Their
            // exit codes are ignored, and start's code is returned.
            if (rc != 0) return rc;
            Sc("description QuametixProtection \"Quametix - Windows AI Security Manager: detects port scans and attacks, bans attackers and releases expired bans - also when the Quametix window is closed.\"");
            // On failure the service restarts after 60 s, then 60 s, then 300 s, and the failure
            // count resets after 86400 s (one day).
            Sc("failure QuametixProtection reset= 86400 actions= restart/60000/restart/60000/restart/300000");
            return Sc("start QuametixProtection");
        }
        /// <summary>Stop and remove the service.</summary>
        public static int Uninstall(bool quiet = false)
        {
            try
            {
                using (var svc = new System.ServiceProcess.ServiceController("QuametixProtection"))
                    if (svc.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                    { svc.Stop(); svc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); }
            }
            catch { }
            return Sc("delete QuametixProtection");
        }
        internal static int Sc(string args)
        {
            // -1 means sc.exe could not be started at all.
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo("sc.exe", args)
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
                { p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd(); p.WaitForExit(); return p.ExitCode; }
            }
            catch { return -1; }
        }
    }
}
