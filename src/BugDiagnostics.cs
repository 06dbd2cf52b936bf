/*
 * Builds the plain-text diagnostic block for a bug report by running a fixed series of section
 * collectors and concatenating their output under "==== name ====" headers. Collect drives
 * everything: it wraps each collector so that an exception becomes a "(not available: ...)" line,
 * then caps each section to its own length. The collectors read the program's own state, the
 * Windows registry and Win32 APIs, the firewall settings, and files in the problem-report
 * directory. The joined text is passed through ProblemReport.Scrub and then capped once more at
 * MaxTotal.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WinFwView
{
    /// <summary>
    /// The environment snapshot attached to a bug report. It answers the questions that the exact
    /// error alone leaves open - which Windows, which build, which language, what the firewall was
    /// doing at that moment - so a failure can be reproduced instead of asked back.
    ///
    /// Everything here has to be collectable from inside a catch block on a machine where something
    /// just went wrong, so every section catches its own failure rather than throwing.
    /// </summary>
    internal static class BugDiagnostics
    {
        [DllImport("kernel32.dll")] private static extern ulong GetTickCount64();
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetGetJoinInformation(string server, out IntPtr name, out int status);
        [DllImport("netapi32.dll")] private static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>Upper bound on the whole diagnostic block.</summary>
        public const int MaxTotal = 400000;

        public static string Collect()
        {
            var sb = new StringBuilder();
            // Runs one section. The collector runs inside its own try, so a failing section still
            // leaves its header and the sections after it. A null result becomes empty text, and
            // trailing whitespace is trimmed before the per-section cap is applied.
            Action<string, Func<string>, int> part = (head, f, cap) =>
            {
                sb.AppendLine("==== " + head + " ====");
                string v;
                try { v = f() ?? ""; } catch (Exception ex) { v = "(not available: " + ex.Message + ")"; }
                sb.AppendLine(ProblemReport.Cap(v.TrimEnd(), cap));
                sb.AppendLine();
            };

            // The per-section caps add up to 368000 characters (3 × 6000 + 100000 + 40000 + 180000
            // + 30000), which leaves room for the headers under MaxTotal.
            part("QUAMETIX", Quametix, 6000);
            part("WINDOWS", Windows, 6000);
            part("FIREWALL", Firewall, 6000);
            part("WINDOW CRASH LOG (crash.log, last 300 lines)",
                 () => ProblemReport.Tail(Path.Combine(ProblemReport.Dir, "crash.log"), 300, 100000), 100000);
            part("PROTECTION SERVICE CRASH NOTES", ServiceNotes, 40000);
            part("QUAMETIX ERRORS IN THE WINDOWS APPLICATION LOG (.NET Runtime 1026, Application Error 1000, WER 1001 - last 7 days)",
                 () =>
                 {
                     var ev = ProblemReport.QuametixEvents(DateTime.UtcNow.AddDays(-7), 12);
                     return ev.Count == 0 ? "(none)" : string.Join("\r\n", ev.Select(e => e.Text).ToArray());
                 }, 180000);
            part("ENGINE.INI (machine-wide settings; keys, tokens, passwords, secrets and connections removed)",
                 EngineIni, 30000);

            // The whole text is scrubbed first and then capped, so the final cut is made on the
            // scrubbed text.
            return ProblemReport.Cap(ProblemReport.Scrub(sb.ToString()), MaxTotal);
        }

        /// <summary>
        /// Formats an elapsed time at two levels of detail. For example, 26.5 hours gives "1 d 2
        /// h", 90 minutes gives "1 h 30 min", and 45 seconds gives "0 min". A negative span, which
        /// comes from a start time in the future, gives "?".
        /// </summary>
        private static string Ago(TimeSpan t)
        {
            if (t.TotalSeconds < 0) return "?";
            return t.TotalDays >= 1 ? (int)t.TotalDays + " d " + t.Hours + " h"
                 : t.TotalHours >= 1 ? (int)t.TotalHours + " h " + t.Minutes + " min"
                 : (int)t.TotalMinutes + " min";
        }

        private static string Quametix()
        {
            var sb = new StringBuilder();
            var asm = typeof(BugDiagnostics).Assembly;
            string exe = Application.ExecutablePath;
            // DateTime.MinValue marks that the program file's timestamp could not be read, and in
            // that case the date part of the Version line is left out.
            DateTime exeTime = DateTime.MinValue;
            try { exeTime = File.GetLastWriteTimeUtc(exe); } catch { }
            sb.AppendLine("Version:            " + asm.GetName().Version +
                (exeTime > DateTime.MinValue ? "   (program file from " + exeTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + " local, " + exeTime.ToString("yyyy-MM-dd HH:mm") + " UTC)" : ""));
            sb.AppendLine("Program:            " + exe);

            var lic = License.Last;
            sb.AppendLine("Plan:               " + (lic == null ? "(no signed license)"
                : (lic.Plan.Length > 0 ? lic.Plan : "?") + (lic.Trial ? " (trial)" : "") + (License.Paid ? " (paid subscription)" : "") +
                  ", status " + lic.Status +
                  (lic.ValidUntil.HasValue ? ", valid until " + lic.ValidUntil.Value.ToString("yyyy-MM-dd") : "") +
                  (lic.Features.Length > 0 ? ", modules " + lic.Features : "")));
            sb.AppendLine("License state:      " + License.StateText);
            sb.AppendLine("View:               " + ProblemReport.ViewName);
            sb.AppendLine("Window runs as:     " + (MainForm.IsElevated() ? "administrator" : "viewer (not elevated - read only)") +
                ", " + (Environment.Is64BitProcess ? "64-bit" : "32-bit") + " process");
            // Reading the process start time can throw; if it does, the "Window started" line is
            // left out and the rest of the section continues.
            try
            {
                DateTime startedUtc = Process.GetCurrentProcess().StartTime.ToUniversalTime();
                sb.AppendLine("Window started:     " + startedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + " local - up " + Ago(DateTime.UtcNow - startedUtc));
            }
            catch { }

            // A null status means the service is not installed. The pipe is queried only when the
            // service reports Running, with a 3000 ms timeout, and a null reply means it did not
            // answer.
            ServiceControllerStatus? st = EngineIpc.ServiceStatus();
            string svc = st == null ? "not installed (standalone: the window does the protection)" : st.Value.ToString();
            if (st != null && st.Value == ServiceControllerStatus.Running)
            {
                var s = EngineIpc.Call("status", null, 3000);
                if (s == null) svc += " - NOT answering on its pipe";
                else
                {
                    svc += ", version " + EngineIpc.S(s, "version") + ", " + EngineIpc.S(s, "bans") + " active bans";
                    DateTime since;
                    // RoundtripKind keeps any offset or "Z" in the service's timestamp. The value
                    // is then converted to UTC before the uptime is subtracted from UtcNow.
                    if (DateTime.TryParse(EngineIpc.S(s, "started"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out since))
                    {
                        since = since.ToUniversalTime();
                        svc += ", started " + since.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + " local - up " + Ago(DateTime.UtcNow - since);
                    }
                }
            }
            sb.AppendLine("Protection service: " + svc);
            sb.AppendLine("Problem reports:    " + ProblemReport.Mode);
            sb.AppendLine("Privacy (AI names hidden): " + (Privacy.Enabled ? "on" : "off"));
            return sb.ToString();
        }

        private static string Windows()
        {
            var sb = new StringBuilder();
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    // Returns "" for a missing value and also when the key itself could not be
                    // opened, so each part of the line can test Length instead of checking for
                    // null.
                    Func<string, string> v = n => { object o = k == null ? null : k.GetValue(n); return o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); };
                    sb.AppendLine("Edition:            " + v("ProductName") + " (" + v("EditionID") + ", " + v("InstallationType") + ")" + (v("CSDVersion").Length > 0 ? " " + v("CSDVersion") : ""));
                    // DisplayVersion is preferred and ReleaseId is used only when it is empty. UBR
                    // is appended after a dot, so for example build "19045" with UBR "3803" is
                    // printed as "19045.3803".
                    sb.AppendLine("Version / build:    " + (v("DisplayVersion").Length > 0 ? v("DisplayVersion") : v("ReleaseId")) + "  build " + v("CurrentBuildNumber") + (v("UBR").Length > 0 ? "." + v("UBR") : "") + "  (" + Environment.OSVersion.Version + ")");
                }
            }
            catch { sb.AppendLine("Windows:            " + Environment.OSVersion.VersionString); }
            sb.AppendLine("Architecture:       " + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit") + " Windows");
            sb.AppendLine("Languages:          UI " + CultureInfo.CurrentUICulture.Name + " (installed " + CultureInfo.InstalledUICulture.Name +
                "), regional format " + CultureInfo.CurrentCulture.Name + " (date " + CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern +
                ", decimal '" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "')");
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    sb.AppendLine(".NET Framework:     release " + (k == null ? "?" : Convert.ToString(k.GetValue("Release"), CultureInfo.InvariantCulture)) + " (" + (k == null ? "" : Convert.ToString(k.GetValue("Version"), CultureInfo.InvariantCulture)) + "), CLR " + Environment.Version);
            }
            catch { }
            try
            {
                IntPtr buf; int status;
                // A return of 0 means success. The returned name is copied into a managed string
                // before NetApiBufferFree releases the native buffer. If the call fails, no Domain
                // line is written.
                if (NetGetJoinInformation(null, out buf, out status) == 0)
                {
                    string name = Marshal.PtrToStringUni(buf);
                    NetApiBufferFree(buf);
                    // These codes follow the Win32 NETSETUP_JOIN_STATUS values: 3 is a domain name
                    // and 2 is a workgroup name. Any other code is reported as not joined.
                    sb.AppendLine("Domain:             " + (status == 3 ? "joined to " + name : status == 2 ? "workgroup " + name : "not joined"));
                }
            }
            catch { }
            var tz = TimeZoneInfo.Local;
            // The sign is added by hand because the "hh\:mm" TimeSpan format drops it. An offset
            // of -5 hours therefore prints as "UTC-05:00".
            sb.AppendLine("Time zone:          " + tz.Id + " (UTC" + (tz.GetUtcOffset(DateTime.Now) < TimeSpan.Zero ? "-" : "+") + tz.GetUtcOffset(DateTime.Now).ToString(@"hh\:mm") + ")  now " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " local = " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
            try
            {
                // A graphics object for the null window handle measures the screen. The scale is
                // relative to 96 DPI, so 144 DPI shows as "150 %".
                using (var g = Graphics.FromHwnd(IntPtr.Zero))
                    sb.AppendLine("Display:            " + g.DpiX + " DPI (" + (int)Math.Round(g.DpiX * 100.0 / 96.0) + " %), " + Screen.AllScreens.Length + " screen(s), primary " + Screen.PrimaryScreen.Bounds.Width + "x" + Screen.PrimaryScreen.Bounds.Height);
            }
            catch { }
            // GetTickCount64 counts milliseconds since Windows started.
            try { sb.AppendLine("Windows up:         " + Ago(TimeSpan.FromMilliseconds(GetTickCount64()))); } catch { }
            sb.AppendLine("Computer:           " + Environment.MachineName + (SystemInformation.TerminalServerSession ? " (remote desktop session)" : ""));
            return sb.ToString();
        }

        private static string Firewall()
        {
            var sb = new StringBuilder();
            // Each profile gets one line. Any setting that FwApi returns as null is printed as
            // "?". A default action of 1 is shown as allow and any other value as block. The
            // "BLOCK ALL" note appears only when blockAll is definitely true.
            foreach (string p in new[] { "domain", "private", "public" })
            {
                bool? en = FwApi.Enabled(p);
                int? din = FwApi.DefaultInbound(p), dout = FwApi.DefaultOutbound(p);
                bool? blockAll = FwApi.BlockAllInbound(p);
                sb.AppendLine(p.PadRight(8) + ": firewall " + (!en.HasValue ? "?" : en.Value ? "on" : "OFF") +
                    ", inbound default " + (!din.HasValue ? "?" : din.Value == 1 ? "allow" : "block") +
                    ", outbound default " + (!dout.HasValue ? "?" : dout.Value == 1 ? "allow" : "block") +
                    (blockAll == true ? ", BLOCK ALL inbound" : ""));
            }
            try
            {
                int? cur = FwApi.CurrentProfiles();
                sb.AppendLine("Active profiles: " + (cur.HasValue ? FwApi.ProfileNames(cur.Value) : "?"));
            }
            catch { }

            var rules = FwApi.Rules();
            if (rules == null) sb.AppendLine("Rules: (not readable through the firewall API)");
            else
            {
                // All four counts match on name prefixes and treat a null rule name as empty. The
                // first, broad "Quametix" count therefore also includes the ban, outbound-allow
                // and Under Attack rules.
                int coin = rules.Count(r => (r.Name ?? "").StartsWith("Quametix", StringComparison.OrdinalIgnoreCase));
                int bans = rules.Count(r => (r.Name ?? "").StartsWith("Quametix Ban ", StringComparison.OrdinalIgnoreCase));
                int attack = rules.Count(r => (r.Name ?? "").StartsWith("Quametix Under Attack", StringComparison.OrdinalIgnoreCase));
                int outAllow = rules.Count(r => (r.Name ?? "").StartsWith("Quametix Allow out ", StringComparison.OrdinalIgnoreCase));
                sb.AppendLine("Rules: " + rules.Count + " in total, " + coin + " Quametix rules (" + bans + " ban rules, " + outAllow + " outbound allow rules, " + attack + " Under Attack rules)");
            }
            // A profile counts as outbound-controlled only when its default outbound action reads
            // exactly 0. A profile whose value cannot be read is left out.
            string[] outProfiles = new[] { "domain", "private", "public" }.Where(p => { int? d = FwApi.DefaultOutbound(p); return d == 0; }).ToArray();
            sb.AppendLine("Outbound control: " + (outProfiles.Length > 0 ? "on (" + string.Join(", ", outProfiles) + ")" : "off"));
            sb.AppendLine("Under Attack mode: " + (UnderAttack.Active ? "ON " + UnderAttack.UntilText + (UnderAttack.Why.Length > 0 ? " - " + UnderAttack.Why : "") : "off"));
            return sb.ToString();
        }

        private static string ServiceNotes()
        {
            var sb = new StringBuilder();
            // Each note is included only if it exists and was last written within 30 days. Each is
            // capped at 18000 characters, so the two notes together stay under the 40000 cap that
            // Collect sets for this section.
            foreach (string f in new[] { "service-crash.txt", "service-unexpected-stop.txt" })
            {
                string p = Path.Combine(ProblemReport.Dir, f);
                if (!File.Exists(p)) continue;
                DateTime when = File.GetLastWriteTimeUtc(p);
                if ((DateTime.UtcNow - when).TotalDays > 30) continue;
                sb.AppendLine("-- " + f + " (written " + when.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + " local) --");
                sb.AppendLine(ProblemReport.Cap(File.ReadAllText(p), 18000));
            }
            return sb.Length == 0 ? "(none in the last 30 days)" : sb.ToString();
        }

        // Setting names that hint at a secret (a key, a token, a connection string); the value of
        // any setting whose name contains one of these is dropped.
        private static readonly string[] Secret = new[] { "key", "token", "password", "passwd", "pwd", "pass", "secret", "connection", "conn", "cred", "auth", "licensesig", "licensedata" };

        private static string EngineIni()
        {
            string p = Path.Combine(ProblemReport.Dir, "engine.ini");
            if (!File.Exists(p)) return "(not present)";
            var sb = new StringBuilder();
            string[] lines;
            // The share flags let other processes keep the file open for writing or deleting while
            // it is read here.
            using (var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                lines = new StreamReader(fs).ReadToEnd().Replace("\r\n", "\n").Split('\n');
            foreach (string line0 in lines)
            {
                string line = line0.TrimEnd();
                if (line.Length == 0) continue;
                int eq = line.IndexOf('=');
                // Lines that have no '=', or that start with one, are copied unchanged; this
                // covers section headers and comment lines. Blank lines are dropped just above.
                if (eq <= 0) { sb.AppendLine(line); continue; }
                string name = line.Substring(0, eq).Trim();
                string low = name.ToLowerInvariant();
                string val = line.Substring(eq + 1).Trim();
                // The match is a substring test on the lower-cased name. For example, "ApiKey"
                // becomes "apikey", which contains "key", so the line is written as
                // "ApiKey=(set)".
                if (Secret.Any(s => low.Contains(s))) sb.AppendLine(name + "=" + (val.Length > 0 ? "(set)" : "(empty)"));
                else if (val.Contains("://") && val.Contains("?")) sb.AppendLine(name + "=" + val.Substring(0, val.IndexOf('?')) + "?(query removed - may hold a token)");
                else sb.AppendLine(line.Length > 600 ? line.Substring(0, 600) + "... (" + line.Length + " characters)" : line);
            }
            return sb.ToString();
        }
    }
}
