using System;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;

namespace WinFwView
{
    // The Quametix Protection service as File > "Protection service..." manages it: its state from the
    // service manager, the installed copy that setup put in its folder, and the service manager's commands
    // (sc.exe), each returning sc's exit code.
    internal static class EngineSupervisor
    {
        public const string SelfExe = "Quametix.exe";

        public static bool ServiceInstalled() { return EngineIpc.ServiceStatus().HasValue; }

        public static bool ServiceRunning() { return EngineIpc.ServiceStatus() == ServiceControllerStatus.Running; }

        // where setup installed Quametix (or would install it)
        public static string InstallDir() { return Setup.InstalledDir() ?? Setup.DefaultDir; }

        // the service runs the installed copy when there is one, otherwise this program
        public static int InstallService()
        {
            string exe = Path.Combine(InstallDir(), SelfExe);
            return QuametixService.Install(File.Exists(exe) ? exe : Application.ExecutablePath);
        }

        public static int StartService() { return QuametixService.Sc("start " + EngineIpc.ServiceName); }

        public static int StopService() { return QuametixService.Sc("stop " + EngineIpc.ServiceName); }

        public static int RemoveService() { return QuametixService.Uninstall(false); }
    }
}
