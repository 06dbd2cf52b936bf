/*
 * Finds the web servers installed on the local Windows machine and reports, for each, its
 * executable, version, config file, service name, running state and access-log locations. Detect
 * is the only public entry: it adds IIS from its own registry key and config, then gathers
 * candidate executables from service ImagePath values (or a wrapper's Parameters\Application) and
 * from running processes. It resolves each executable once and hands it, by file name, to a
 * per-kind reader that parses that server's config for log paths and sets a Hint when none is
 * found. Duplicates are merged, and the list is kept in two static fields for 60 seconds. Failures
 * are swallowed, so an unreadable source only drops its own part.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Win32;

namespace WinFwView
{
    // Web servers: IIS, Caddy, nginx, Apache. We do not configure them - we read them
    // to find their access logs. Each server is found through its registered service
    // or its running process. The version is read from the binary (file version).
    public static class WebServers
    {
        /// <summary>
        /// Last result of Detect. Callers get this same list instance until the cache expires, so
        /// changes they make to it persist.
        /// </summary>
        private static List<WebServerInfo> _cache;
        /// <summary>
        /// UTC time at which _cache was filled. UTC keeps the 60-second age check unaffected by
        /// local clock changes.
        /// </summary>
        private static DateTime _at;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        /// <summary>
        /// The size argument is in characters: it goes in as the buffer capacity and comes back as
        /// the length written.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        public static List<WebServerInfo> Detect()
        {
            // discovery walks the registry + process list; the result is cached for a minute
            if (_cache != null && (DateTime.UtcNow - _at).TotalSeconds < 60) return _cache;
            var found = new List<WebServerInfo>();

            // IIS is found by registry and config rather than by executable path, so it is handled
            // apart from the candidate list.
            try { var iis = Iis(); if (iis != null) found.Add(iis); } catch { }
            // service-registry scan: a web server running as a Windows service is
            // registered under HKLM\SYSTEM\CurrentControlSet\Services\<name>, with the
            // exe in ImagePath directly OR wrapped by a service manager (nssm/winsw)
            // that keeps the real exe under Parameters\Application
            var sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each pair holds an executable path and the service name that registered it.
            // Process-only finds carry an empty name.
            var cand = new List<KeyValuePair<string, string>>();
            try
            {
                using (var root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
                {
                    foreach (var name in root.GetSubKeyNames())
                    {
                        string imagePath;
                        using (var k = root.OpenSubKey(name)) imagePath = k != null ? k.GetValue("ImagePath") as string : null;
                        if (string.IsNullOrEmpty(imagePath)) continue;
                        // The match must start the string, optionally after a quote. For an
                        // ImagePath of "C:\caddy\caddy.exe" run, group 1 is C:\caddy\caddy.exe and
                        // the arguments are ignored. A bare name with no backslash before it does
                        // not match.
                        var m = Regex.Match(Environment.ExpandEnvironmentVariables(imagePath),
                            @"^""?([^""]*?\\(caddy[^\\""]*|nginx|httpd)\.exe)""?", RegexOptions.IgnoreCase);
                        if (m.Success) cand.Add(new KeyValuePair<string, string>(m.Groups[1].Value, name));
                        else if (Regex.IsMatch(imagePath, @"nssm|winsw", RegexOptions.IgnoreCase))
                        {
                            try
                            {
                                using (var ps = root.OpenSubKey(name + @"\Parameters"))
                                {
                                    var app = ps != null ? ps.GetValue("Application") as string : null;
                                    if (app != null && Regex.IsMatch(app, @"(caddy[^\\]*|nginx|httpd)\.exe$", RegexOptions.IgnoreCase))
                                        cand.Add(new KeyValuePair<string, string>(app, name));
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
            // running copies: a process started by hand / Task Scheduler is still seen
            foreach (var t in new[] { "caddy", "nginx", "httpd" })
            {
                try
                {
                    foreach (var p in Process.GetProcessesByName(t))
                        using (p)
                        {
                            var path = ProcPath(p.Id);
                            if (path != null) cand.Add(new KeyValuePair<string, string>(path, ""));
                        }
                }
                catch { }
            }

            foreach (var kv in cand)
            {
                string exe;
                try { exe = Path.GetFullPath(kv.Key); } catch { continue; }
                // GetFullPath normalises the path first, so a registry entry and a running copy
                // that spell it differently still collapse to one install. Registry candidates
                // come first, so they take precedence.
                if (!File.Exists(exe) || !sources.Add(exe)) continue;   // registry + running copy = one install
                // caddy-default / caddy.exe / caddy (winget) all map to Caddy
                string searchable = Path.GetFileNameWithoutExtension(exe).ToLowerInvariant();
                // The choice goes by lowercased file name without extension. caddy-default picks
                // Caddy, nginx picks Nginx, and every other name, which here means httpd, picks
                // Apache.
                var w = searchable.StartsWith("caddy") ? Caddy(exe) : searchable == "nginx" ? Nginx(exe) : Apache(exe);
                if (w == null) continue;
                // An empty service name is filled from another candidate with the same raw key,
                // compared case-insensitively, that does have a service name. Otherwise it stays
                // "".
                w.Service = kv.Value.Length > 0 ? kv.Value : (cand.Where(x => 0 == string.Compare(x.Key, kv.Key, StringComparison.OrdinalIgnoreCase) &&
                                                                              x.Value.Length > 0).Select(x => x.Value).FirstOrDefault() ?? "");
                // A process with the same file name counts as this install only if its full image
                // path equals exe. Each Process is disposed inside the predicate.
                try { w.Running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)).Any(p => { using (p) return string.Equals(ProcPath(p.Id), exe, StringComparison.OrdinalIgnoreCase); }); }
                catch { }
                found.Add(w);
            }
            // two installs of the same kind+logs => one entry: the richer one wins
            // (version + a live service record), a 'running' on either is kept
            found = found.GroupBy(w => w.Kind + "|" + string.Join(";", w.Logs.Select(x => x.ToLowerInvariant()).OrderBy(x => x))).Select(g =>
            {
                // A service scores 2 and a version scores 1. A service without a version (2)
                // therefore beats a version without a service (1). On equal scores the earlier
                // entry wins, because the sort is stable.
                var best = g.OrderByDescending(w => (w.Service.Length > 0 ? 2 : 0) + (w.Version.Length > 0 ? 1 : 0)).First();
                best.Running = g.Any(w => w.Running);
                return best;
            }).ToList();
            _cache = found; _at = DateTime.UtcNow;
            return found;
        }

        private static string ProcPath(int pid)
        {
            var h = OpenProcess(0x1000, false, pid);   // PROCESS_QUERY_LIMITED_INFORMATION - readable even for elevated services
            if (h == IntPtr.Zero) return null;
            // With 1024 characters of buffer, a longer path makes the call fail and the method
            // returns null.
            try { var sb = new StringBuilder(1024); int n = sb.Capacity; return QueryFullProcessImageName(h, 0, sb, ref n) ? sb.ToString() : null; }
            finally { CloseHandle(h); }
        }

        private static string FileVer(string exe)
        {
            try
            {
                var v = FileVersionInfo.GetVersionInfo(exe);
                // Only the first space-separated token is kept. For example, "2.7.6 built by x"
                // becomes "2.7.6". A null ProductVersion falls back to FileVersion.
                return (v.ProductVersion ?? v.FileVersion ?? "").Split(' ')[0].Trim();
            }
            catch { return ""; }
        }

        // ---- IIS: no single file - services + per-site logFile directories ------------
        private static WebServerInfo Iis()
        {
            string ver = null;
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp"))
                    if (k != null && k.GetValue("MajorVersion") != null)
                        ver = k.GetValue("MajorVersion") + "." + (k.GetValue("MinorVersion") ?? 0);
            }
            catch { }
            string config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"inetsrv\config\applicationHost.config");
            // null is returned only when both the registry version and the config file are absent.
            // Either one alone is enough to report IIS.
            if (ver == null && !File.Exists(config)) return null;   // IIS not installed
            var w = new WebServerInfo
            {
                Kind = "IIS", Version = ver ?? "",
                Exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"inetsrv\w3wp.exe"),
                Service = "W3SVC", Config = config
            };
            try { using (var sc = new ServiceController("W3SVC")) w.Running = sc.Status == ServiceControllerStatus.Running; }
            catch { }

            var dirs = new List<string>();
            try
            {
                if (File.Exists(config))
                {
                    // Setting XmlResolver to null stops external entities in the config from being
                    // resolved during Load.
                    var xml = new XmlDocument { XmlResolver = null }; xml.Load(config);
                    // Collects the directory attribute from both the site defaults and each site's
                    // own logFile element. Entries without that attribute are skipped.
                    foreach (XmlNode n in xml.SelectNodes("//sites/siteDefaults/logFile | //sites/site/logFile"))
                    {
                        string d = n.Attributes != null && n.Attributes["directory"] != null ? n.Attributes["directory"].Value : null;
                        if (!string.IsNullOrEmpty(d)) dirs.Add(Environment.ExpandEnvironmentVariables(d));
                    }
                }
            }
            catch { }
            // If the config gave no directory, the standard IIS log root is assumed.
            if (dirs.Count == 0) dirs.Add(Environment.ExpandEnvironmentVariables(@"%SystemDrive%\inetpub\logs\LogFiles"));
            // each enabled site writes a W3SVC<siteId> folder under the configured directory
            foreach (var d in dirs.Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists))
                try { w.Logs.AddRange(Directory.GetDirectories(d, "W3SVC*")); } catch { }
            // For IIS, Logs holds directories rather than files, so an empty list means no
            // per-site folder exists yet.
            if (w.Logs.Count == 0)
                w.Hint = "IIS writes no access log yet: IIS Manager > the site > Logging > enable (format W3C).";
            return w;
        }

        // ---- Caddy: logs are NOT written unless the Caddyfile says so - we read it ----
        private static WebServerInfo Caddy(string exe)
        {
            // Version comes only from the file version. Unlike nginx, there is no fallback to the
            // folder name.
            var w = new WebServerInfo { Kind = "Caddy", Exe = exe, Version = FileVer(exe) };
            string dir = Path.GetDirectoryName(exe);
            // the Caddyfile next to caddy.exe
            foreach (var cf in new[] { Path.Combine(dir, "Caddyfile"), Path.Combine(dir, "caddyfile"), Path.Combine(dir, "Caddyfile.txt") }
                                .Where(File.Exists).Take(1))
            {
                // Only the first existing name is read, because of Take(1).
                w.Config = cf;
                try
                {
                    // The path stops at whitespace, a quote or a brace. For output file
                    // "C:/caddy/logs/access.log", the capture is C:/caddy/logs/access.log.
                    foreach (Match m in Regex.Matches(File.ReadAllText(cf), @"output\s+file\s+""?([^\s""{}]+)"))
                    {
                        // Doubled backslashes are collapsed and forward slashes turned into
                        // backslashes, so C:/caddy/logs/access.log becomes
                        // C:\caddy\logs\access.log. Relative paths are then resolved against the
                        // executable's folder.
                        string p = Environment.ExpandEnvironmentVariables(m.Groups[1].Value).Replace(@"\\", @"\").Replace('/', '\\');
                        w.Logs.Add(Path.IsPathRooted(p) ? p : Path.Combine(dir, p));
                    }
                }
                catch { }
            }
            if (w.Logs.Count == 0)
                w.Hint = "Caddy writes its access log only to the console by default. Add to each site in the Caddyfile:"
                       + "  log { output file C:/caddy/logs/access.log  format json }  - Quametix then reads it.";
            return w;
        }

        // ---- nginx: access_log lines of nginx.conf, else logs\access.log -------------
        private static WebServerInfo Nginx(string exe)
        {
            string dir = Path.GetDirectoryName(exe);
            var w = new WebServerInfo { Kind = "nginx", Exe = exe, Version = FileVer(exe) };
            if (w.Version.Length == 0)
            {
                // This is a fallback for builds without version info. A folder named nginx-1.25.3
                // gives "1.25.3".
                var m = Regex.Match(Path.GetFileName(dir) ?? "", @"nginx-([\d.]+)");
                if (m.Success) w.Version = m.Groups[1].Value;
            }
            string conf = Path.Combine(dir, @"conf\nginx.conf");
            if (File.Exists(conf)) w.Config = conf;
            try
            {
                if (File.Exists(conf))
                    foreach (Match m in Regex.Matches(File.ReadAllText(conf), @"(?m)^\s*access_log\s+([^\s;]+)"))
                    {
                        // The capture can include surrounding quotes, as in "logs/access.log", so
                        // they are trimmed. "off" and syslog targets write no file and are
                        // skipped.
                        string p = m.Groups[1].Value.Trim('"');
                        if (p == "off" || p.StartsWith("syslog:")) continue;
                        w.Logs.Add(Path.IsPathRooted(p) ? p : Path.Combine(dir, p.Replace('/', '\\')));
                    }
            }
            catch { }
            string def = Path.Combine(dir, @"logs\access.log");   // nginx compiled-in default
            // The default file is used only when the config listed no file targets, and only if it
            // already exists.
            if (w.Logs.Count == 0 && File.Exists(def)) w.Logs.Add(def);
            if (w.Logs.Count == 0) w.Hint = "No access log found: set  access_log logs/access.log;  in nginx.conf.";
            return w;
        }

        // ---- Apache (Win64 / WAMP): CustomLog lines of httpd.conf ---------------------
        private static WebServerInfo Apache(string exe)
        {
            // The install root is two levels above the executable, so C:\Apache24\bin\httpd.exe
            // gives C:\Apache24. Relative CustomLog paths resolve against that root.
            string dir = Path.GetDirectoryName(Path.GetDirectoryName(exe));   // ...\Apache24\bin\httpd.exe
            var w = new WebServerInfo { Kind = "Apache", Exe = exe, Version = FileVer(exe) };
            string conf = Path.Combine(dir, @"conf\httpd.conf");
            if (File.Exists(conf)) w.Config = conf;
            try
            {
                if (File.Exists(conf))
                    foreach (Match m in Regex.Matches(File.ReadAllText(conf), @"(?m)^\s*CustomLog\s+""?([^\s""]+)"))
                    {
                        string p = m.Groups[1].Value;
                        if (p.StartsWith("|")) continue;   // piped to a rotator
                        w.Logs.Add(Path.IsPathRooted(p) ? p : Path.Combine(dir, p.Replace('/', '\\')));
                    }
            }
            catch { }
            string def = Path.Combine(dir, @"logs\access.log");
            // As with nginx, the default is added only when the config yielded nothing and the
            // file exists. Otherwise the Hint below is set.
            if (w.Logs.Count == 0 && File.Exists(def)) w.Logs.Add(def);
            if (w.Logs.Count == 0) w.Hint = "No access log found: enable  CustomLog \"logs/access.log\" combined  in httpd.conf.";
            return w;
        }
    }
}
