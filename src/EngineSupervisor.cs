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

        // the service manager's word; where there is none (Mono has no ServiceController), a service that
        // answers on its pipe is installed and running
        public static bool ServiceInstalled() { return EngineIpc.ServiceStatus().HasValue || Answers(); }

        public static bool ServiceRunning()
        {
            ServiceControllerStatus? st = EngineIpc.ServiceStatus();
            // Only Running counts; pending states read as not running.
            return st.HasValue ? st == ServiceControllerStatus.Running : Answers();
        }

        /// <summary>
        /// Any reply within 500 ms counts.
        /// </summary>
        static bool Answers() { return EngineIpc.Call("status", null, 500) != null; }

        // where setup installed Quametix (or would install it)
        public static string InstallDir() { return Setup.InstalledDir() ?? Setup.DefaultDir; }

        // the service runs the installed copy when there is one, otherwise this program
        public static int InstallService()
        {
            // Prefers the copy in the install folder; without it the service points at this
            // program's own executable.
            string exe = Path.Combine(InstallDir(), SelfExe);
            return QuametixService.Install(File.Exists(exe) ? exe : Application.ExecutablePath);
        }

        /// <summary>
        /// Returns sc's exit code unchanged for the caller to judge.
        /// </summary>
        public static int StartService() { return QuametixService.Sc("start " + EngineIpc.ServiceName); }

        public static int StopService() { return QuametixService.Sc("stop " + EngineIpc.ServiceName); }

        public static int RemoveService() { return QuametixService.Uninstall(false); }
    }
}
