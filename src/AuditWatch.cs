/*
 * After an audit policy was found switched off, Report works out who changed it and decides
 * whether to alert. It reads the newest policy-change event from the Security log and the
 * machine's last Group Policy end time from the registry. The search window starts two minutes
 * before the time NoteOk last stamped. A change by a system or computer account, or an
 * unattributed change after a refresh, counts as Group Policy. Other changes alert at once. Policy
 * changes are counted over 24 hours, and a second one raises one detailed alert, then mutes that
 * category list for seven days.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Security.Principal;
using Microsoft.Win32;

namespace WinFwView
{
internal static class AuditWatch
{
    /// <summary>
    /// UTC times of policy-attributed reports within the last 24 hours; the list also serves as the
    /// lock guarding the quiet fields.
    /// </summary>
    private static readonly List<DateTime> _gpoTimes = new List<DateTime>();
    private static DateTime _quietUntil = DateTime.MinValue;
    /// <summary>
    /// The mute applies only to this exact joined category string, so a different list or order
    /// alerts again.
    /// </summary>
    private static string _quietFor = "";
    /// <summary>
    /// Starts at load time, so the first report searches from two minutes before startup.
    /// </summary>
    private static DateTime _lastOk = DateTime.UtcNow;

    public static void NoteOk() { _lastOk = DateTime.UtcNow; }

    public static void Report(List<string> miss, List<string> still, Action<string> log)
    {
        DateTime since = _lastOk.AddMinutes(-2);
        string who = WhoChanged(since);
        DateTime gpRefresh = LastGroupPolicyRefresh();
        // Example: last check 10:00 gives since 09:58; no event found but a refresh ended 10:30,
        // so this counts as policy.
        bool byPolicy = who == "SYSTEM" || (who == null && gpRefresh > since);
        string missing = string.Join(", ", miss);
        string byWhom = byPolicy
            ? "by Group Policy" + (gpRefresh > since ? " (refreshed " + gpRefresh.ToLocalTime().ToString("HH:mm") + ")" : "")
            : who != null ? "by the account " + who : "by an unknown process (Windows did not record who)";
        string state = still != null && still.Count > 0
            ? " - STILL OFF: " + string.Join(", ", still) + " (enforced by a group policy - change it there)"
            : " - switched on again";
        log("audit policy: " + missing + " had been switched off " + byWhom + state);

        if (!byPolicy)
        {
            Alerts.Raise("audit", "Audit policy had been switched off " + byWhom + ": " + missing + state, null);
            return;
        }

        lock (_gpoTimes)
        {
            _gpoTimes.Add(DateTime.UtcNow);
            _gpoTimes.RemoveAll(t => t < DateTime.UtcNow.AddHours(-24));
            // Checked after adding the time, so muted repeats still count toward the 24-hour
            // total.
            if (DateTime.UtcNow < _quietUntil && _quietFor == missing) return;
            // Example: a policy report at 09:00 alerts plainly; another at 10:30 makes the count
            // 2, giving the summary alert and a mute until seven days later.
            if (_gpoTimes.Count >= 2)
            {
                _quietUntil = DateTime.UtcNow.AddDays(7);
                _quietFor = missing;
                Alerts.Raise("audit",
                    "A Group Policy keeps switching the audit policy off (" + _gpoTimes.Count + " times in 24 h): " + missing + state,
                    new Dictionary<string, string>
                    {
                        { "What happens", "Each time the domain's group policy refreshes (about every 90 minutes and at restart) it switches these audit categories off; Quametix switches them on again within 15 minutes. In between, failed logins of these kinds are not recorded." },
                        { "Fix (on the domain controller)", "Run 'gpresult /h gp.html' on this computer to see which GPO sets the audit policy. In that GPO (Computer Configuration > Policies > Windows Settings > Security Settings > Advanced Audit Policy Configuration) set these categories to at least 'Failure' (Logon: 'Success and Failure'), or remove the audit settings from the GPO." },
                        { "Further mails", "None for the next 7 days for the same categories - Quametix keeps switching them on and logs every time." }
                    });
            }
            else
            {
                Alerts.Raise("audit", "Audit policy had been switched off " + byWhom + ": " + missing + state, null);
            }
        }
    }

    /// <summary>Account behind the latest audit policy change (event 4719), "SYSTEM" for
    /// system accounts and computer accounts, null when none is found.</summary>
    private static string WhoChanged(DateTime since)
    {
        try
        {
            // timediff works in milliseconds and the window is never under one minute; since five
            // minutes ago gives 300000.
            long window = (long)Math.Max(60000, (DateTime.UtcNow - since).TotalMilliseconds);
            var query = new EventLogQuery("Security", PathType.LogName,
                "*[System[(EventID=4719) and TimeCreated[timediff(@SystemTime) <= " + window + "]]]") { ReverseDirection = true };
            using (var reader = new EventLogReader(query))
            using (EventRecord record = reader.ReadEvent())
            {
                // A missing event or one with too few properties is reported as unknown.
                if (record == null || record.Properties.Count < 3) return null;
                var sid = record.Properties[0].Value as SecurityIdentifier;
                if (sid != null && (sid.Value == "S-1-5-18" || sid.Value == "S-1-5-19" || sid.Value == "S-1-5-20")) return "SYSTEM";
                string domain = Convert.ToString(record.Properties[2].Value);
                string user = Convert.ToString(record.Properties[1].Value);
                // Account names ending in "$" are computer accounts.
                if (user.EndsWith("$")) return "SYSTEM";
                return (domain.Length > 0 ? domain + "\\" : "") + user;
            }
        }
        catch
        {
            // Any exception counts as unknown, so Report falls back to the refresh time alone.
            return null;
        }
    }

    private static DateTime LastGroupPolicyRefresh()
    {
        try
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Group Policy\\State\\Machine\\Extension-List\\{00000000-0000-0000-0000-000000000000}"))
            {
                if (key == null) return DateTime.MinValue;
                // The end time is a FILETIME split into two 32-bit values; masking drops the sign
                // extension when a half is read back as a negative int.
                long hi = Convert.ToInt64(key.GetValue("EndTimeHi", 0)) & 0xFFFFFFFFL;
                long lo = Convert.ToInt64(key.GetValue("EndTimeLo", 0)) & 0xFFFFFFFFL;
                long fileTime = hi << 32 | lo;
                // A zero or absent value gives MinValue, which is never later than since, so no
                // refresh is assumed.
                return fileTime > 0 ? DateTime.FromFileTimeUtc(fileTime) : DateTime.MinValue;
            }
        }
        catch
        {
            return DateTime.MinValue;
        }
    }
}
}
