using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Linq;
using System.Globalization;
using System.Security.Principal;
using System.Net;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using Microsoft.Win32;
using System.ServiceProcess;

namespace WinFwView {
    // A compact inventory of THIS machine, so that suggested commands fit the system
    // they are meant for instead of another platform or shell.
    //
    // The things that matter:
    //   - the Windows BUILD, not only the marketing name.
    //   - whether the NetSecurity module (Get-NetFirewallRule) exists in the native
    //     WindowsPowerShell directory - a 32-bit process has to look through Sysnative.
    //   - the execution policy, which decides whether any saved .ps1 will run.
    //   - what is installed (curl, OpenSSH, WSL, winget) and what is running that the
    //     machine is acting as (DNS, DC, VPN, web, SQL, Hyper-V).
    // It is best-effort and never throws: Text falls back to whatever was collected.
    internal static class SystemProfile {
        private static string _text;
        /// <summary>
        /// Built on first read and then cached. Without a lock, concurrent first reads may each
        /// build it, and either result is kept.
        /// </summary>
        public static string Text { get { return _text ?? (_text = Build()); } }

        private static RegistryKey Hklm() {
            try {
                // The 64-bit view stops a 32-bit process from being redirected to the WOW6432Node
                // copies of the keys.
                return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default);
            } catch { return Registry.LocalMachine; }
        }

        private static string Reg(string path, string name) {
            try {
                using (RegistryKey root = Hklm())
                using (RegistryKey k = root.OpenSubKey(path)) {
                    object v = k != null ? k.GetValue(name) : null;
                    return v != null ? v.ToString() : null;
                }
            } catch { return null; }
        }

        // The native directory, whatever bitness this process runs as
        // (SysWOW64 for a 32-bit one, Sysnative is how a 32-bit one sees "real" System32).
        private static string Sys32 {
            get {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32");
            }
        }

        private static string Build() {
            var sb = new StringBuilder();
            try {
                string product = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName") ?? "Windows";
                string build = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber")
                    ?? Environment.OSVersion.Version.Build.ToString();
                int b;
                // An unparsable build leaves b at 0, which skips both the Windows 11 rename and
                // the Server policy default.
                int.TryParse(build, out b);
                // ProductName keeps saying "Windows 10" on Windows 11 (the registry value never
                // advanced) - recover the real name from the build number, which is what support
                // questions actually key off. Build >= 22000 is Windows 11.
                if (b >= 22000 && product.StartsWith("Windows 10")) product = "Windows 11" + product.Substring(10);
                string ver = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion")
                    ?? Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId")
                    ?? Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CSDVersion") ?? "";
                string ubr = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR");  // 10.0.19045.4957
                string instType = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType") ?? "";
                sb.AppendLine("Windows: " + product + (ver.Length > 0 ? " " + ver : "") + ", build " + build
                    + (ubr != null ? "." + ubr : "") + (instType.Length > 0 ? ", " + instType : "")
                    + ", " + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"));
                sb.AppendLine("Language: Windows display language " + CultureInfo.InstalledUICulture.Name
                    + ", regional format " + CultureInfo.CurrentCulture.Name
                    + " (command output such as netsh / ipconfig / auditpol text is in this language - "
                    + "do not parse it by English words)");

                // --- PowerShell versions: the classic edition and anything installed
                var ps = new List<string>();
                string ps1Version = Reg(@"SOFTWARE\Microsoft\PowerShell\1\PowerShellEngine", "PowerShellVersion");
                string ps3Version = Reg(@"SOFTWARE\Microsoft\PowerShell\3\PowerShellEngine", "PowerShellVersion");
                // Key 3 holds the newer engine versions, so it is preferred over key 1.
                if (ps3Version != null) ps.Add("Windows PowerShell " + ps3Version + " (powershell.exe)");
                else if (ps1Version != null) ps.Add("Windows PowerShell " + ps1Version + " (powershell.exe)");
                try {
                    // Distinct collapses the two roots when they are the same folder. A missing
                    // ProgramW6432 gives "", which is skipped below.
                    foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        Environment.GetEnvironmentVariable("ProgramW6432") ?? "" }.Distinct()) {
                        string pwsh = Path.Combine(root, "PowerShell");
                        if (root.Length == 0 || !Directory.Exists(pwsh)) continue;
                        foreach (string d in Directory.GetDirectories(pwsh)) {
                            string exe = Path.Combine(d, "pwsh.exe");
                            if (!File.Exists(exe)) continue;
                            var fvi = FileVersionInfo.GetVersionInfo(exe);
                            // Only the text before the first space of ProductVersion is kept; the
                            // folder name is used when there is no version.
                            ps.Add("PowerShell " + (fvi.ProductVersion ?? Path.GetFileName(d)).Split(' ')[0] + " (pwsh.exe)");
                        }
                    }
                } catch { }
                sb.AppendLine("PowerShell: " + (ps.Count > 0 ? string.Join(", ", ps.Distinct().ToArray()) : "not found"));

                // --- execution policy: the gate in front of every saved .ps1. The Group Policy
                // value wins over the local machine setting.
                string policy = Reg(@"SOFTWARE\Policies\Microsoft\Windows\PowerShell", "ExecutionPolicy")
                    ?? Reg(@"SOFTWARE\Microsoft\PowerShell\1\ShellIds\Microsoft.PowerShell", "ExecutionPolicy");
                // No registry value means the Windows DEFAULT applies, and the default differs:
                // client SKUs are Restricted, but Windows Server from build 9200 on ships RemoteSigned.
                if (policy == null) {
                    bool server = instType.StartsWith("Server");
                    // A failed parse of the build leaves b at 0, so such a Server reports
                    // Restricted.
                    policy = server && b >= 9200
                        ? "RemoteSigned (default)"
                        : "Restricted (default - .ps1 files do not run; use pasted commands or -ExecutionPolicy Bypass for one run)";
                }
                sb.AppendLine("Execution policy (machine): " + policy);

                // --- modules that decide which firewall cmdlets EXIST
                string mods = Path.Combine(Sys32, @"WindowsPowerShell\v1.0\Modules");
                string[] interesting = { "NetSecurity", "NetTCPIP", "NetAdapter", "Defender", "ConfigDefender",
                    "ActiveDirectory", "GroupPolicy", "DnsServer", "DhcpServer", "RemoteAccess", "Hyper-V",
                    "WebAdministration", "IISAdministration", "ScheduledTasks", "SmbShare", "Storage",
                    "BitLocker", "PKI", "NetworkConnectivityStatus" };
                var have = new List<string>();
                try {
                    // Only the folder's existence is checked, not whether the module loads.
                    foreach (string m in interesting) if (Directory.Exists(Path.Combine(mods, m))) have.Add(m);
                } catch { }
                sb.AppendLine("PowerShell modules present: " + (have.Count > 0 ? string.Join(", ", have.ToArray()) : "none of the usual ones")
                    + (have.Contains("NetSecurity") ? "" : "  -> NO NetSecurity: Get-NetFirewallRule etc. do NOT exist here; use netsh advfirewall"));

                // --- .NET + the command-line tools people reach for first
                int rel;
                // Release thresholds are tested newest first, so the highest match wins. Anything
                // below the last threshold reads "4.5"; without a Release value the Version string
                // or "?" is used.
                string net = int.TryParse(Reg(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release") ?? "", out rel)
                    ? (rel >= 533320 ? "4.8.1" : rel >= 528040 ? "4.8" : rel >= 461808 ? "4.7.2" : rel >= 461308 ? "4.7.1"
                       : rel >= 460798 ? "4.7" : rel >= 394802 ? "4.6.2" : rel >= 394254 ? "4.6.1" : rel >= 393295 ? "4.6"
                       : rel >= 379893 ? "4.5.2" : rel >= 378675 ? "4.5.1" : "4.5")
                    : Reg(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Version") ?? "?";
                sb.AppendLine(".NET Framework: " + net);
                var tools = new List<string>();
                Action<string, string> has = (name, path) => { try { if (File.Exists(path)) tools.Add(name); } catch { } };
                has("curl.exe", Path.Combine(Sys32, "curl.exe"));
                has("ssh.exe (OpenSSH client)", Path.Combine(Sys32, @"OpenSSH\ssh.exe"));
                has("wsl.exe", Path.Combine(Sys32, "wsl.exe"));
                // winget is looked up under the running account's local app data, so the result
                // depends on the user.
                has("winget", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"Microsoft\WindowsApps\winget.exe"));
                has("tar.exe", Path.Combine(Sys32, "tar.exe"));
                has("pktmon.exe", Path.Combine(Sys32, "pktmon.exe"));
                sb.AppendLine("Command-line tools: " + (tools.Count > 0 ? string.Join(", ", tools.ToArray()) : "only the classic ones (netsh, sc, ipconfig, ...)")
                    + (tools.Contains("curl.exe") ? "" : "  -> no curl.exe: use Invoke-WebRequest"));

                // --- roles: what is RUNNING tells more than what is INSTALLED about why a
                // rule of yours is interacting with something it should not
                var roles = new List<string>();
                // ProductType "LanmanNt" marks a domain controller.
                if (Reg(@"SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType") == "LanmanNt")
                    roles.Add("Active Directory domain controller");
                var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try {
                    // Each ServiceController is disposed after its status is read.
                    foreach (var s in ServiceController.GetServices()) using (s) {
                        if (s.Status == ServiceControllerStatus.Running) running.Add(s.ServiceName);
                    }
                } catch { }
                Action<string, string> runs = (svc, label) => { if (running.Contains(svc)) roles.Add(label); };
                runs("DNS", "DNS server");
                runs("DHCPServer", "DHCP server");
                runs("RemoteAccess", "Routing and Remote Access (RRAS / VPN server)");
                runs("IAS", "NPS (RADIUS)");
                runs("W3SVC", "IIS web server");
                runs("vmms", "Hyper-V host");
                runs("MSSQLSERVER", "SQL Server");
                runs("hMailServer", "hMailServer");
                runs("sshd", "OpenSSH server");
                runs("MSExchangeIS", "Exchange");
                runs("CertSvc", "Certificate Authority");
                // "MSSQL$" is 6 characters, so MSSQL$X yields instance "X".
                foreach (string s in running) if (s.StartsWith("MSSQL$", StringComparison.OrdinalIgnoreCase))
                    roles.Add("SQL Server instance " + s.Substring(6));
                // "0" means Remote Desktop connections are not denied.
                if (Reg(@"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections") == "0")
                    roles.Add("Remote Desktop allowed");
                sb.AppendLine("Roles / server software: " + (roles.Count > 0 ? string.Join(", ", roles.Distinct().ToArray()) : "none of the usual server roles"));
                string domain = null;
                try { domain = IPGlobalProperties.GetIPGlobalProperties().DomainName; } catch { }
                sb.AppendLine("Domain: " + (string.IsNullOrEmpty(domain) ? "not domain-joined (workgroup)" : domain));
            } catch (Exception ex) {
                // Lines collected before the failure are kept, followed by this note.
                sb.AppendLine("(system profile incomplete: " + ex.Message + ")");
            }
            return sb.ToString().TrimEnd();
        }
    }
}
