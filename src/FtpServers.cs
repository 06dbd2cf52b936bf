/*
 * Reads Windows Firewall rules, either from FwApi or, when that returns null, by parsing verbose
 * netsh text. It deletes rules by program path or removes one exact duplicate. It also finds
 * installed IIS FTP and FileZilla Server services through the registry, their running state and
 * the folders holding their logs, caching that result for 60 seconds. DeleteExactDup re-reads the
 * whole rule list through List before choosing which copy to delete.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Contexts;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Xml;

namespace WinFwView
{
    public class FwRule {
    /// <summary>
    /// All settings stay as the raw text of the source; Num is the rule's 1-based position in the
    /// listing when read through netsh.
    /// </summary>
    public int Num; public string Name, Enabled, Dir, Action, Protocol;
    public string LocalPort, RemotePort, LocalIp, RemoteIp, Profiles, Program, InterfaceTypes;

    // Empty or "Any" interface types match every interface; otherwise the comma separated
    // list must name the current one (e.g. "Ethernet").
    public bool AppliesTo(string ifType) {
        // No interface type given means no filter, so every rule applies.
        if (string.IsNullOrEmpty(ifType)) return true;
        string types = string.IsNullOrEmpty(InterfaceTypes) ? "Any" : InterfaceTypes;
        // Matching is by case-insensitive substring, so "Lan" is found inside "RemoteAccess,Lan".
        return types.IndexOf("Any", StringComparison.OrdinalIgnoreCase) >= 0
            || types.IndexOf(ifType, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}

public static class FirewallRules {
    public static List<FwRule> List() {
        return FwApi.Rules() ?? ListViaNetshText();
    }

    // Fallback: parses `netsh advfirewall firewall show rule name=all verbose`.
    public static List<FwRule> ListViaNetshText() {
        List<FwRule> rules = new List<FwRule>();
        string txt;
        try {
            // Standard output is read to the end before WaitForExit, so a full output pipe cannot
            // block netsh while this waits for it to exit.
            using (var p = Process.Start(new ProcessStartInfo("netsh",
                       "advfirewall firewall show rule name=all verbose")
                   { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })) {
                txt = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
        } catch { return rules; }
        // cur is the rule being filled; each "Rule Name:" line closes the previous rule and opens
        // the next one.
        FwRule cur = null; int num = 0;
        foreach (string raw in txt.Split('\n')) {
            // Splitting on '\n' leaves the '\r' of CRLF output, which would otherwise end up in
            // every value.
            string ln = raw.TrimEnd('\r');
            if (ln.StartsWith("Rule Name:", StringComparison.OrdinalIgnoreCase)) {
                if (cur != null) rules.Add(cur);
                cur = new FwRule { Num = ++num, Name = Val(ln) };
                continue;
            }
            // Lines before the first rule header, such as banners or separators, are skipped.
            if (cur == null) continue;
            if (ln.StartsWith("Enabled:", StringComparison.OrdinalIgnoreCase)) cur.Enabled = Val(ln);
            else if (ln.StartsWith("Direction:", StringComparison.OrdinalIgnoreCase)) cur.Dir = Val(ln);
            else if (ln.StartsWith("Action:", StringComparison.OrdinalIgnoreCase)) cur.Action = Val(ln);
            else if (ln.StartsWith("Protocol:", StringComparison.OrdinalIgnoreCase)) cur.Protocol = Val(ln);
            else if (ln.StartsWith("LocalPort:", StringComparison.OrdinalIgnoreCase)) cur.LocalPort = Val(ln);
            else if (ln.StartsWith("RemotePort:", StringComparison.OrdinalIgnoreCase)) cur.RemotePort = Val(ln);
            else if (ln.StartsWith("LocalIP:", StringComparison.OrdinalIgnoreCase)) cur.LocalIp = Val(ln);
            else if (ln.StartsWith("RemoteIP:", StringComparison.OrdinalIgnoreCase)) cur.RemoteIp = Val(ln);
            else if (ln.StartsWith("Profiles:", StringComparison.OrdinalIgnoreCase)) cur.Profiles = Val(ln);
            else if (ln.StartsWith("Program:", StringComparison.OrdinalIgnoreCase)) cur.Program = Val(ln);
            else if (ln.StartsWith("InterfaceTypes:", StringComparison.OrdinalIgnoreCase)) cur.InterfaceTypes = Val(ln);
        }
        // The last rule has no following header, so it is added here.
        if (cur != null) rules.Add(cur);
        return rules;
    }

    // Removes every rule for this program (an old app-version folder); the number removed.
    public static int DeleteByProgram(string program) {
        string o;
        if (string.IsNullOrEmpty(program)) return 0;
        // A nonzero netsh exit code counts as nothing removed; the path is quoted so spaces in it
        // survive.
        if (FirewallRestore.Netsh("advfirewall firewall delete rule name=all program=\"" + program + "\"", out o) != 0) return 0;
        // The count is read from netsh's message, e.g. "Deleted 3 rule(s)." gives 3; unmatched
        // text gives 0 even after success.
        Match m = Regex.Match(o, @"Deleted (\d+) rule");
        return m.Success ? int.Parse(m.Groups[1].Value) : 0;
    }

    // Removes ONE redundant copy of a rule that exists more than once with every setting the same
    // (FwApi.DupKey), keeping an enabled copy; 1 when a copy went, 0 when the rule has no twin.
    public static int DeleteExactDup(FwRule r) {
        string key = FwApi.DupKey(r);
        // The fresh list includes r itself, so a rule with one identical twin yields two entries.
        List<FwRule> twins = List().Where(x => FwApi.DupKey(x) == key).ToList();
        if (twins.Count < 2) return 0;
        // The first copy not enabled is preferred, otherwise the last; with copies Yes, No, Yes
        // the "No" one goes. A null result from DeleteExact counts as success.
        return FwApi.DeleteExact(twins.FirstOrDefault(x => x.Enabled != "Yes") ?? twins[twins.Count - 1]) == null ? 1 : 0;
    }

    static string Val(string line) {
        int i = line.IndexOf(':');
        // Text after the first colon, trimmed: "Program:  C:\a.exe" gives "C:\a.exe", because
        // later colons stay in the value.
        return i >= 0 ? line.Substring(i + 1).Trim() : line.Trim();
    }
}

public sealed class FtpServerInfo {
    public string Kind = "", Version = "", Service = "";
    public bool Running;
    public List<string> Logs = new List<string>();
    public string Hint = "";
    /// <summary>
    /// Kind "IIS FTP" with Version "10.0" gives "IIS FTP 10.0"; an empty Version gives Kind alone.
    /// </summary>
    public string Title { get { return Kind + (Version.Length > 0 ? " " + Version : ""); } }
}

public static class FtpServers {
    static List<FtpServerInfo> _cache;
    static DateTime _at;

    public static List<FtpServerInfo> Detect() {
        // Within 60 seconds the same list instance is returned, so callers share and can see each
        // other's changes to it.
        if (_cache != null && (DateTime.UtcNow - _at).TotalSeconds < 60) return _cache;
        var list = new List<FtpServerInfo>();
        try {
            FtpServerInfo iis = IisFtp();
            if (iis != null) list.Add(iis);
        } catch { }
        try {
            using (Microsoft.Win32.RegistryKey root = Microsoft.Win32.Registry.LocalMachine
                       .OpenSubKey(@"SYSTEM\CurrentControlSet\Services")) {
                foreach (string name in root.GetSubKeyNames()) {
                    string img;
                    using (var k = root.OpenSubKey(name)) img = k != null ? k.GetValue("ImagePath") as string : null;
                    if (string.IsNullOrEmpty(img)) continue;
                    // The ImagePath is expanded and may be quoted; group 1 is the executable path,
                    // and group 2 is its name, where "filezilla-server" selects the newer layout.
                    // "\"C:\FZ\filezilla-server.exe\" -x" gives C:\FZ\filezilla-server.exe and v1
                    // true.
                    Match m = Regex.Match(Environment.ExpandEnvironmentVariables(img),
                        @"^""?([^""]*?\\(FileZilla Server|filezilla-server)\.exe)""?",
                        RegexOptions.IgnoreCase);
                    if (!m.Success) continue;
                    var fz = FileZilla(m.Groups[1].Value,
                        m.Groups[2].Value.Equals("filezilla-server", StringComparison.OrdinalIgnoreCase));
                    if (fz == null) continue;
                    fz.Service = name;
                    fz.Running = Running(name);
                    list.Add(fz);
                }
            }
        } catch { }
        _cache = list; _at = DateTime.UtcNow;
        return list;
    }

    static bool Running(string service) {
        // Any error, such as a missing service, reads as not running.
        try { using (var c = new ServiceController(service)) return c.Status == ServiceControllerStatus.Running; }
        catch { return false; }
    }

    static FtpServerInfo IisFtp() {
        // The presence of the FTPSVC service key alone decides whether IIS FTP is reported.
        using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\FTPSVC"))
            if (k == null) return null;
        var s = new FtpServerInfo { Kind = "IIS FTP", Service = "FTPSVC", Running = Running("FTPSVC") };
        try {
            // The version is MajorVersion.MinorVersion, with the minor part defaulting to 0, e.g.
            // 10 and 0 give "10.0".
            using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp"))
                if (k != null && k.GetValue("MajorVersion") != null)
                    s.Version = k.GetValue("MajorVersion") + "." + (k.GetValue("MinorVersion") ?? 0);
        } catch { }
        var cfgLogs = new List<string>();
        try {
            string cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                @"inetsrv\config\applicationHost.config");
            if (File.Exists(cfg)) {
                var xd = new XmlDocument(); xd.Load(cfg);
                // Log directories come from both the site defaults and each site's own ftpServer
                // logFile element.
                foreach (XmlNode n in xd.SelectNodes("//sites/siteDefaults/ftpServer/logFile | //sites/site/ftpServer/logFile")) {
                    string dir = n.Attributes != null && n.Attributes["directory"] != null ? n.Attributes["directory"].Value : null;
                    if (!string.IsNullOrEmpty(dir)) cfgLogs.Add(Environment.ExpandEnvironmentVariables(dir));
                }
            }
        } catch { }
        // The default IIS log root is always tried, even when the config names other folders.
        cfgLogs.Add(Environment.ExpandEnvironmentVariables(@"%SystemDrive%\inetpub\logs\LogFiles"));
        // Only existing directories are searched; their FTPSVC* subfolders, one per site, become
        // the log entries.
        foreach (string dir in cfgLogs.Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists)) {
            try { s.Logs.AddRange(Directory.GetDirectories(dir, "FTPSVC*")); } catch { }
        }
        s.Logs = s.Logs.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (s.Logs.Count == 0)
            s.Hint = "IIS FTP writes no log yet: IIS Manager > the FTP site > FTP Logging > enable (one log file per site).";
        return s;
    }

    static FtpServerInfo FileZilla(string exe, bool v1) {
        string dir = Path.GetDirectoryName(exe) ?? "";
        var s = new FtpServerInfo { Kind = "FileZilla Server" };
        try {
            FileVersionInfo fv = FileVersionInfo.GetVersionInfo(exe);
            // Only the text before the first space is kept, so "1.8.0 (x64)" becomes "1.8.0".
            s.Version = (fv.ProductVersion ?? fv.FileVersion ?? "").Split(' ')[0].Trim();
        } catch { }
        string[] candidates = v1
            ? new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                          @"filezilla-server\Logs"),
                      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                          @"filezilla-server"),
                      Path.Combine(dir, "Logs") }
            : new[] { Path.Combine(dir, "Logs") };
        // Candidates are tried in order, and the first that exists and holds a .log file is the
        // only log folder recorded.
        foreach (string d in candidates) {
            try { if (Directory.Exists(d) && Directory.EnumerateFiles(d, "*.log").Any()) { s.Logs.Add(d); break; } }
            catch { }
        }
        if (s.Logs.Count == 0)
            s.Hint = v1
                ? "FileZilla Server writes no log file yet: Administration > Server > Configure > Logging > log to file."
                : "FileZilla Server writes no log file yet: Settings > Logging > Enable logging to file.";
        return s;
    }
}
}
