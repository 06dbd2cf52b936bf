using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace WinFwView
{
    // The firewall as it was before Quametix changed it: a netsh export taken once, before the first change
    // (install, outbound blocking), and put back by the uninstaller.
    internal static class FirewallRestore
    {
        /// <summary>
        /// The snapshot is taken only while this file is absent. Deleting it lets the next Snapshot
        /// take a fresh one.
        /// </summary>
        public static string SnapshotFile { get { return Path.Combine(EngineSettings.AppDir, "firewall-before-quametix.wfw"); } }

        // takes the snapshot unless there is one already
        public static void Snapshot()
        {
            // Failures are swallowed. Without a snapshot, Restore falls back to deleting the
            // program's own rules.
            try
            {
                // Only the first export counts. A later one would capture rules this program has
                // already changed.
                if (File.Exists(SnapshotFile)) return;
                string output;
                int code = Netsh("advfirewall export \"" + SnapshotFile + "\"", out output);
                if (code != 0 && File.Exists(SnapshotFile)) File.Delete(SnapshotFile);    // a half-written export is no snapshot
            }
            catch { }
        }

        // puts the snapshot back (or, without one, removes Quametix's own rules); keepBans leaves the
        // "Quametix Ban" rules in place. Returns what was done, "failed: ..." when it did not work.
        public static string Restore(bool keepBans)
        {
            string output;
            // The ban rules are read before the import because the import replaces the whole rule
            // set. The list stays empty unless keepBans is set.
            List<FwRule> bans = keepBans ? FirewallRules.List().Where(r => (r.Name ?? "").StartsWith(BanStore.RulePrefix, StringComparison.OrdinalIgnoreCase)).ToList() : new List<FwRule>();
            string done;
            if (File.Exists(SnapshotFile))
            {
                // If the import fails, nothing else is touched and the ban rules are not added
                // back.
                if (Netsh("advfirewall import \"" + SnapshotFile + "\"", out output) != 0) return "failed: " + output.Trim();
                // The time shown is the file's last write time, which is when the export ran.
                done = "the firewall is back as it was on " + File.GetLastWriteTime(SnapshotFile).ToString("yyyy-MM-dd HH:mm");
                // the import dropped the ban rules: put them back when they are to stay
                foreach (FwRule r in bans)
                    Netsh("advfirewall firewall add rule name=\"" + r.Name + "\" dir=" + (string.Equals(r.Dir, "Out", StringComparison.OrdinalIgnoreCase) ? "out" : "in")
                          + " action=block remoteip=" + r.RemoteIp, out output);
            }
            else
            {
                int n = 0;
                // Names are made distinct because deleting by name removes every rule with that
                // name in one call.
                foreach (string name in FirewallRules.List().Select(r => r.Name ?? "").Where(x => x.StartsWith("Quametix ", StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
                {
                    if (keepBans && name.StartsWith(BanStore.RulePrefix, StringComparison.OrdinalIgnoreCase)) continue;
                    // n counts names deleted, not rules, so three rules sharing one name count
                    // once.
                    if (Netsh("advfirewall firewall delete rule name=\"" + name + "\"", out output) == 0) n++;
                }
                done = "no snapshot from before Quametix; " + n + " Quametix rule" + (n == 1 ? "" : "s") + " removed";
            }
            return done + (keepBans && bans.Count > 0 ? ", the ban rules kept" : "");
        }

        // runs netsh (noted as Quametix's own change); the exit code, -1 when it could not run
        internal static int Netsh(string args, out string output)
        {
            // The change is noted before netsh runs, so it is recorded even when netsh fails or
            // cannot start.
            OwnChanges.NoteNetsh(args);
            try
            {
                using (var p = Process.Start(new ProcessStartInfo("netsh", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    // The output is stdout followed by stderr. Both are read before WaitForExit so
                    // the caller gets the whole text.
                    output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (Exception ex) { output = ex.Message; return -1; }
        }
    }
}
