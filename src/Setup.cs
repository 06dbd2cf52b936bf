/*
 * Installs and uninstalls the program from its own executable. Files travel as embedded resources,
 * and the wizard form drives both paths. A launch first passes IsSetupLaunch and EnsureElevated,
 * which may relaunch elevated and quit. RunInstaller or RunUninstaller then opens SetupForm. On
 * the install side, the form walks through license, folder and ready pages, stores the checked
 * folder in TargetDir, and runs DoInstall on a worker thread: stop the engine, copy and extract
 * files, lock down the folder, add shortcuts, register the uninstall entry, then install the
 * service and wait for it. DoUninstall reverses these steps and finally deletes the running
 * executable through a delayed shell command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WinFwView {
    /// <summary>
    /// One-file setup + uninstaller: the same Quametix.exe carries its files as embedded resources,
    /// wizard-style setup copies everything into the chosen folder - by default "Program Files\Quametix" for all users -
    /// registers the uninstall entry and installs and starts the Quametix Protection service so there is no unprotected window.
    /// Uninstall is the same file run with /uninstall and restores the firewall snapshot.
    /// </summary>
    internal static class Setup {
        public const string AppName = "Quametix - Windows AI Security Manager";
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Quametix";
        /// <summary>
        /// Relative paths of every file setup itself places in the install folder. RemoveOwnFiles
        /// deletes only these names, so any other file a user or the engine leaves in the folder
        /// survives uninstall or a folder move.
        /// </summary>
        private static readonly string[] OwnFiles = { "Quametix.exe", "help.html", "README.txt", "THIRD-PARTY-NOTICES.txt", "EULA.txt", @"sqlite\x64\sqlite3.dll", @"sqlite\x86\sqlite3.dll" };

        /// <summary>The suggested installation folder for all users.</summary>
        public static string DefaultDir {
            get {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Quametix");
            }
        }

        /// <summary>
        /// Lazily filled cache. The first read of TargetDir fixes its value until the setter
        /// replaces it, which the wizard does on leaving the folder page.
        /// </summary>
        private static string _targetDir;
        /// <summary>Where setup installs / uninstall removes; the folder the user chose on the setup screen (once that has a valid choice), otherwise where Quametix is currently installed, otherwise the default.</summary>
        public static string TargetDir {
            get {
                // Resolution order is the registered install folder if it still exists on disk,
                // otherwise the default under Program Files. Once computed, the value stays cached
                // even if the registry changes later in the same run.
                return _targetDir ?? (_targetDir = InstalledDir() ?? DefaultDir);
            }
            set { _targetDir = value; }
        }

        /// <summary>Folder recorded at install time (the normal uninstall always runs from here), or null.</summary>
        public static string InstalledDir() {
            try {
                // Reads InstallLocation from the machine-wide uninstall entry that Register
                // writes. A missing key, a non-string value, an empty string or a folder that no
                // longer exists all yield null, and so does any registry error.
                using (RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(UninstallKey)) {
                    string path = k != null ? k.GetValue("InstallLocation") as string : null;
                    return String.IsNullOrEmpty(path) || !Directory.Exists(path) ? null : path;
                }
            } catch {
                return null;
            }
        }

        /// <summary>Validate a chosen folder: an absolute path on a fixed local drive that is not the drive root or a system folder, and is either empty or already a Quametix folder (possibly an empty new folder to be created).</summary>
        public static string CheckFolder(string dir, out string full) {
            // Returns null when the folder is acceptable and sets full to the normalized path
            // without a trailing backslash; otherwise returns a message for the user. Checks run
            // cheapest first: UNC prefix, then a drive-letter prefix, then path normalization and
            // file-system lookups.
            full = null;
            if (!String.IsNullOrWhiteSpace(dir) && dir.Trim().StartsWith(@"\\"))
                return "Choose a folder on a local drive (not a network path).";
            // Requires a drive letter, colon and backslash at the start, so relative paths and
            // bare "D:" are rejected before GetFullPath could resolve them against the current
            // directory.
            if (String.IsNullOrWhiteSpace(dir) || !System.Text.RegularExpressions.Regex.IsMatch(dir.Trim(), @"^[A-Za-z]:\\"))
                return "Enter a full folder path with a drive letter, e.g. " + DefaultDir;
            try {
                full = Path.GetFullPath(dir.Trim()).TrimEnd('\\');
                string root = Path.GetPathRoot(full);
                if (String.IsNullOrEmpty(root) || root.StartsWith(@"\\"))
                    return "Choose a folder on a local drive (not a network path).";
                // Rejects the drive itself. For example, "C:\" normalizes and trims to "C:", whose
                // length 2 fails the length test. Any path of three characters or fewer is treated
                // as a root.
                if (String.Equals(full + "\\", root, StringComparison.OrdinalIgnoreCase) || full.Length <= 3)
                    return "Choose a folder, not a whole drive.";
                DriveInfo drive = new DriveInfo(root);
                if (drive.DriveType != DriveType.Fixed)
                    return "Choose a folder on a fixed local drive.";
                // Helper returning a known folder without its trailing backslash, or an empty
                // string when the folder is not defined, so the comparisons below are not done
                // against an empty prefix.
                Func<Environment.SpecialFolder, string> kf = f => (Environment.GetFolderPath(f) ?? "").TrimEnd('\\');
                foreach (string k in new[] { kf(Environment.SpecialFolder.Windows), kf(Environment.SpecialFolder.ProgramFiles), kf(Environment.SpecialFolder.CommonApplicationData) }) {
                    // The Windows folder is blocked together with everything beneath it. Program
                    // Files and ProgramData are blocked only as exact matches, so a subfolder such
                    // as the default "Program Files\<name>" passes.
                    if (k.Length > 0 && (String.Equals(full, k, StringComparison.OrdinalIgnoreCase) || (k == kf(Environment.SpecialFolder.Windows) && full.StartsWith(k + @"\", StringComparison.OrdinalIgnoreCase))))
                        return "This system folder cannot be used - choose a folder of its own, e.g. " + DefaultDir;
                }
                // Takes the parent of the current user's profile (for example the folder holding
                // all profiles) and rejects anything below it, since the service runs from the
                // install folder for every user.
                string profiles = Path.GetDirectoryName(kf(Environment.SpecialFolder.UserProfile));
                if (!String.IsNullOrEmpty(profiles) && full.StartsWith(profiles + @"\", StringComparison.OrdinalIgnoreCase))
                    return "Do not install into a user profile - the protection service runs from this folder for all users.";
                // A non-empty folder is accepted only if it already holds the executable, which
                // covers updating an existing installation in place.
                if (Directory.Exists(full) && Directory.GetFileSystemEntries(full).Length > 0 && !File.Exists(Path.Combine(full, "Quametix.exe")))
                    return "This folder already contains other files. Choose an empty or new folder (e.g. " + Path.Combine(full, "Quametix") + ").";
                return null;
            } catch (Exception ex) {
                return "This folder cannot be used: " + ex.Message;
            }
        }

        /// <summary>
        /// True only for strict descendants: the folder itself does not count, because a trailing
        /// backslash is added to the known path before the prefix test.
        /// </summary>
        private static bool IsUnder(string dir, Environment.SpecialFolder f) {
            string p = (Environment.GetFolderPath(f) ?? "").TrimEnd('\\');
            return p.Length > 0 && dir.StartsWith(p + @"\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A folder under Program Files keeps its inherited ACL. Anywhere else is made changeable only by administrators, because sqlite3.dll and Quametix.exe run in the protection service and a writable one would be a privilege escalation.</summary>
        private static void SecureFolder(string dir) {
            // Folders below either Program Files keep their inherited permissions, which already
            // restrict writing to administrators; only folders elsewhere get the explicit ACL
            // below.
            if (IsUnder(dir, Environment.SpecialFolder.ProgramFiles) || IsUnder(dir, Environment.SpecialFolder.ProgramFilesX86))
                return;
            DirectorySecurity acl = new DirectorySecurity();
            // Turns on inheritance protection and discards the inherited rules, so the new ACL
            // holds exactly the three grants below.
            acl.SetAccessRuleProtection(true, false);
            // Container and object inheritance make each rule apply to the folder, its subfolders
            // and its files, including the sqlite subfolders created afterwards.
            InheritanceFlags inh = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            Action<System.Security.Principal.WellKnownSidType, FileSystemRights> grant = (sid, r) => acl.AddAccessRule(new FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(sid, null), r, inh, PropagationFlags.None, AccessControlType.Allow));
            grant(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, FileSystemRights.FullControl);
            grant(System.Security.Principal.WellKnownSidType.LocalSystemSid, FileSystemRights.FullControl);
            grant(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, FileSystemRights.ReadAndExecute);
            // Setting Administrators as owner may fail without the needed privilege. That failure
            // is ignored, and the access rules are still applied on the next line.
            try { acl.SetOwner(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null)); } catch { }
            // Unlike the owner change, a failure here is not caught and propagates to DoInstall,
            // failing the copy step.
            Directory.SetAccessControl(dir, acl);
        }

        /// <summary>Delete only Quametix's own files (and empty folders left after a folder change); reports are never touched.</summary>
        private static void RemoveOwnFiles(string dir, bool keepRunningExe) {
            // Nothing to do for a null, empty or missing folder, so calling this for an
            // already-removed old install is harmless.
            if (String.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            foreach (string f in OwnFiles) {
                string p = Path.Combine(dir, f);
                // When the caller is running from this folder, its own executable is left alone
                // because a running image cannot be deleted; DoUninstall removes it later through
                // a delayed command.
                if (keepRunningExe && String.Equals(p, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                    continue;
                try { if (File.Exists(p)) File.Delete(p); } catch { }
            }
            // Subfolders are visited deepest first so that "sqlite" can become empty once x64 and
            // x86 are gone; each is removed only if empty.
            foreach (string sub in new[] { @"sqlite\x64", @"sqlite\x86", "sqlite" }) {
                try {
                    string p = Path.Combine(dir, sub);
                    if (Directory.Exists(p) && Directory.GetFileSystemEntries(p).Length == 0) Directory.Delete(p);
                } catch { }
            }
            // The install folder itself goes only when nothing at all is left in it, so reports or
            // other user files keep it in place.
            try { if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir); } catch { }
        }
        public static string TargetExe { get { return Path.Combine(TargetDir, "Quametix.exe"); } }

        /// <summary>True when this process started as setup: the explicit /setup switch, or the file itself being a Quametix setup build - filename contains "setup" - when nothing was passed. A normally built Quametix.exe carries the resources too, but must keep running the normal app for any argument.</summary>
        public static bool IsSetupLaunch(string mode) {
            // An explicit "/setup" always selects setup. Otherwise setup runs only with no
            // argument and a file name containing "setup" in any case, e.g. "App-Setup.exe" with
            // mode "" gives true, while "App.exe" with mode "" or any other argument gives false.
            if (mode == "/setup") return true;
            string name = Path.GetFileNameWithoutExtension(Application.ExecutablePath) ?? "";
            return mode == "" && name.IndexOf("setup", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Installing and uninstalling need administrator rights (service install, firewall restore, machine-wide files). If not elevated, relaunch the same built-in program with runas and continue there. Returns true when this process should do the work.</summary>
        public static bool EnsureElevated(string arg) {
            // Already elevated: this process continues with the work itself.
            if (MainForm.IsElevated()) return true;
            try {
                // The runas verb with shell execute shows the elevation prompt. If the user
                // declines, Process.Start throws and the catch explains why nothing happens.
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, arg) { UseShellExecute = true, Verb = "runas" });
            } catch {
                MessageBox.Show("Installing Quametix needs administrator rights.", Setup.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // Returns false in both the relaunch and the failure case, so the unelevated process
            // stops here and only the elevated copy proceeds.
            return false;
        }

        /// <summary>
        /// Entry point for setup. It passes "/setup" on relaunch so the elevated copy takes the
        /// setup path regardless of its file name.
        /// </summary>
        public static void RunInstaller() {
            if (!EnsureElevated("/setup"))
                return;
            Application.EnableVisualStyles();
            using (SetupForm form = new SetupForm(false))
                Application.Run(form);
        }

        /// <summary>
        /// Entry point for removal. Confirmation is asked only in the elevated process, after the
        /// relaunch, so the user answers once.
        /// </summary>
        public static void RunUninstaller() {
            if (!EnsureElevated("/uninstall"))
                return;
            Application.EnableVisualStyles();
            if (MessageBox.Show("Remove Quametix from this computer?\n\nThe Quametix Protection service, the program and its shortcuts are removed, and the firewall is put back as it was before Quametix (outbound blocking, Quametix's rules). Your settings in C:\\ProgramData\\Quametix are kept.", "Uninstall Quametix - Windows AI Security Manager", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            using (SetupForm form = new SetupForm(true))
                Application.Run(form);
        }

        /// <summary>Stop the engine - the service may be the only protection - and any other copy of this program so files can be replaced.</summary>
        private static void StopEverything() {
            try {
                // The flag file is written before the service is stopped, as the comment on the
                // write explains. Failure to write it is ignored, and stopping goes ahead anyway.
                string flagDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quametix");
                Directory.CreateDirectory(flagDir);
                File.WriteAllText(Path.Combine(flagDir, "updating.flag"), UtcTime.Iso(DateTime.UtcNow));   // not mere quitting: the installed service must not re-enforce the outbound block over the update / reinstall while rules are being removed and copied
            } catch { }
            try {
                // Any exception here, including the one raised when the service is not installed,
                // is swallowed, so a first install proceeds normally. Waiting is limited to 30
                // seconds, and a timeout is ignored as well.
                using (ServiceController sc = new ServiceController("QuametixProtection")) {
                    if (sc.Status != ServiceControllerStatus.Stopped) {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                }
            } catch { }
            // Runs after the service stop so that both the service and window copies release the
            // files before copying begins.
            KillOtherQuametix();
        }

        private static void KillOtherQuametix() {
            // Matches processes by the executable's base name and skips the current process, which
            // may itself be the installed executable run as setup.
            int me = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcessesByName("Quametix")) using (p) {
                if (p.Id == me) continue;
                // Each process gets up to 5 seconds to exit after Kill. Access-denied or
                // already-exited errors are ignored.
                try { p.Kill(); p.WaitForExit(5000); } catch { }
            }
        }

        private static void CopyWithRetry(string from, string to) {
            // Up to 11 attempts in total (attempt 0 through 10), one second apart, so a locked
            // target is retried for about 10 seconds. Only IOException is retried; other errors
            // such as access denied propagate at once.
            for (int attempt = 0; ; attempt++) {
                try { File.Copy(from, to, true); return; } catch (IOException) {
                    if (attempt >= 10) throw;
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Detects the text encoding from a byte-order mark. A missing resource or a read error
        /// yields a placeholder sentence naming the resource instead of throwing, so the license
        /// page still opens.
        /// </summary>
        private static string ReadResource(string name) {
            try {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                    if (s != null)
                        using (StreamReader r = new StreamReader(s, true)) return r.ReadToEnd();
            } catch { }
            return "(" + name + " is missing)";
        }

        /// <summary>
        /// Overwrites any existing file. A missing resource or any write error is silently skipped,
        /// so a gap in the documentation files never fails the install.
        /// </summary>
        private static void ExtractResource(string name, string path) {
            try {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
                    if (s == null) return;
                    using (FileStream f = File.Create(path)) s.CopyTo(f);
                }
            } catch { }
        }

        /// <summary>
        /// Polls the service state every 500 ms until it reports Running or the deadline passes.
        /// Any other result, including null, keeps it waiting.
        /// </summary>
        private static bool WaitForService(TimeSpan max) {
            DateTime until = DateTime.UtcNow + max;
            while (DateTime.UtcNow < until) {
                ServiceControllerStatus? st = EngineIpc.ServiceStatus();
                if (st == ServiceControllerStatus.Running) return true;
                Thread.Sleep(500);
            }
            return false;
        }

        private static void Shortcuts(bool create) {
            // Machine-wide Start menu and desktop links are created on install. Per-user links in
            // the running administrator's profile are always deleted, and uninstall deletes all
            // four.
            foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory }) {
                string link;
                // A folder path that cannot be resolved skips that location instead of aborting
                // the loop.
                try { link = Path.Combine(Environment.GetFolderPath(folder), "Quametix.lnk"); } catch { continue; }
                bool machineWide = folder == Environment.SpecialFolder.CommonPrograms || folder == Environment.SpecialFolder.CommonDesktopDirectory;
                if (!create || !machineWide) {
                    try { if (File.Exists(link)) File.Delete(link); } catch { }
                    continue;
                }
                try {
                    // Creates the .lnk through the WScript.Shell COM object with late binding, so
                    // no interop assembly is needed. Any COM failure just leaves that shortcut
                    // out.
                    Type t = Type.GetTypeFromProgID("WScript.Shell");
                    object shell = Activator.CreateInstance(t);
                    object lnk = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { link });
                    Type lt = lnk.GetType();
                    lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { TargetExe });
                    lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { TargetDir });
                    lt.InvokeMember("Description", BindingFlags.SetProperty, null, lnk, new object[] { AppName });
                    lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
                } catch { }
            }
        }

        private static void RemoveOldPerUserInstall() {
            try {
                // Removes a per-user install in the elevated account's local application data, but
                // only when the executable is present there, so an unrelated folder of the same
                // name is not deleted recursively.
                string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quametix");
                if (File.Exists(Path.Combine(old, "Quametix.exe")))
                    Directory.Delete(old, true);
            } catch { }
        }

        /// <summary>
        /// Single window serving both wizard modes. In install mode, pages 1 and 2 are panels laid
        /// over the page-3 controls; in uninstall mode only the step list is shown. The work runs
        /// on a background thread and reports back through Mark.
        /// </summary>
        private sealed class SetupForm : Form {
            private readonly bool _uninstall;
            /// <summary>
            /// _go is Next or Install or Uninstall depending on page and mode. _open starts the
            /// installed program after success, or copies the error details after a failure.
            /// </summary>
            private readonly Button _go, _close, _open;
            private readonly Label _result;
            private readonly ProgressBar _bar;
            /// <summary>
            /// Step captions, indexed in step with _marks and _texts and with the step counter in
            /// DoInstall or DoUninstall; the progress bar maximum equals their count.
            /// </summary>
            private readonly string[] _steps;
            private CheckBox _keepBans;
            private Label _desc;
            private Panel _p1, _p2;
            private Button _back;
            private RadioButton _accept;
            private TextBox _dir;
            private Label _dirInfo;
            private TextBox _key;
            private Label _licState;
            private readonly List<Label> _marks = new List<Label>();
            private readonly List<Label> _texts = new List<Label>();
            /// <summary>
            /// Controls that belong to the final page (license row, step list, bar, result), hidden
            /// while page 1 or 2 is showing.
            /// </summary>
            private readonly List<Control> _final = new List<Control>();
            /// <summary>
            /// Full exception text collected by Work for the "Copy details" button.
            /// </summary>
            private string _details = "";
            /// <summary>
            /// Current wizard page: 1 license, 2 folder, 3 ready/progress. Uninstall mode keeps it
            /// at 1 and never consults it.
            /// </summary>
            private int _page = 1;

            public SetupForm(bool uninstall) {
                _uninstall = uninstall;
                Text = (uninstall ? "Uninstall " : "Install ") + Setup.AppName;
                ClientSize = new Size(560, 530);
                FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
                BackColor = Color.White;
                try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
                Panel head = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Color.FromArgb(21, 71, 140) };
                PictureBox logo = new PictureBox { Left = 18, Top = 12, Width = 60, Height = 60, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
                // Falls back to the executable's own icon, scaled to 64 pixels, when no brand logo
                // is available.
                logo.Image = Brand.Logo(60);
                if (logo.Image == null) {
                    // the bitmap does not keep the Icon alive, so the Icon is freed at once
                    try { using (Icon i = new Icon(Icon, new Size(64, 64))) logo.Image = i.ToBitmap(); } catch { }
                }
                head.Controls.Add(logo);
                head.Controls.Add(new Label { Left = 92, Top = 12, AutoSize = true, Text = "Quametix", ForeColor = Color.White, BackColor = Color.Transparent, Font = new Font("Segoe UI Semibold", 19f) });
                Version v = typeof(Setup).Assembly.GetName().Version;
                head.Controls.Add(new Label { Left = 95, Top = 50, AutoSize = true, Text = "Windows AI Security Manager" + "  ·  Version " + v.Major + "." + v.Minor + "  (build " + v.Build + ")", ForeColor = Color.FromArgb(200, 222, 255), BackColor = Color.Transparent, Font = new Font("Segoe UI", 9.5f) });
                Controls.Add(head);
                Controls.Add(_desc = new Label { Left = 22, Top = 98, Width = 516, Height = 36, Font = new Font("Segoe UI", 9.5f),
                    Text = uninstall ? "This removes Quametix and its protection service and puts the Windows Firewall back as it was before Quametix. Your settings are kept."
                        : "Quametix will be installed for all users to " + Setup.TargetDir + ", together with the Quametix Protection service that keeps protecting this computer in the background." });
                if (!uninstall) LicenseRow();
                _steps = uninstall
                    ? new[] { "Stop and remove the Quametix Protection service", "Close running Quametix windows", "Put the firewall back as it was before Quametix", "Remove shortcuts", "Remove from Apps & features", "Remove the program files" }
                    : new[] { "Stop the running Quametix service and windows", "Copy the program to " + Setup.TargetDir, "Create Start menu and desktop shortcuts", "Register in Apps & features (for uninstall)", "Install / update and start the Quametix Protection service", "Check that protection is running" };
                for (int i = 0; i < _steps.Length; i++) {
                    // Rows are 28 pixels apart starting at 246. The uninstall branch later moves
                    // every control below 240 up by 60 to fill the space the license row would
                    // have taken.
                    Label mark = new Label { Left = 26, Top = 246 + i * 28, Width = 24, Height = 22, Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Color.Silver, Text = "○" };
                    Label text = new Label { Left = 54, Top = 249 + i * 28, Width = 480, Height = 22, Font = new Font("Segoe UI", 9.5f), ForeColor = Color.DimGray, Text = _steps[i], UseMnemonic = false };
                    _marks.Add(mark); _texts.Add(text);
                    Controls.Add(mark); Controls.Add(text);
                }
                // Maximum equals the number of steps, and Mark sets the value to the finished
                // step's index plus one.
                _bar = new ProgressBar { Left = 22, Top = 422, Width = 516, Height = 14, Maximum = _steps.Length };
                _result = new Label { Left = 22, Top = 442, Width = 516, Height = 40, Font = new Font("Segoe UI Semibold", 10f) };
                _go = new Button { Text = uninstall ? "Uninstall" : "Install", Left = 330, Top = 488, Width = 100, Height = 30 };
                _close = new Button { Text = "Cancel", Left = 438, Top = 488, Width = 100, Height = 30 };
                _open = new Button { Text = "Open Quametix", Left = 22, Top = 488, Width = 130, Height = 30, Visible = false };
                Controls.AddRange(new Control[] { _bar, _result, _go, _close, _open });
                AcceptButton = _go;
                // Before the last install page the button only advances. Otherwise it hides Back,
                // disables both buttons so the work cannot be started twice or the window closed
                // mid-way, and runs Work on a background thread that will not keep the process
                // alive.
                _go.Click += delegate {
                    if (!_uninstall && _page < 3) Next();
                    else { if (_back != null) _back.Visible = false; _go.Enabled = false; _close.Enabled = false; new Thread(Work) { IsBackground = true }.Start(); }
                };
                _close.Click += delegate { Close(); };
                // SyncLicense runs before BuildWizard, so the license state is shown once page 3
                // appears; BuildWizard's ShowPage then sets the button for page 1.
                if (!uninstall) { SyncLicense(); BuildWizard(); }
                else {
                    ClientSize = new Size(560, 500);
                    // Shifts the step list, bar, result and buttons up because uninstall has no
                    // license row.
                    foreach (Control c in Controls) if (c.Top > 240) c.Top -= 60;
                    _keepBans = new CheckBox { Left = 22, Top = 140, Width = 516, Height = 40, Font = new Font("Segoe UI", 9.5f), Text = "Keep the banned addresses blocked (they then stay blocked for good - delete the 'Quametix Ban' rules to release them)" };
                    Controls.Add(_keepBans);
                }
                _open.Click += delegate {
                    // After a failure the button is relabelled "Copy details" and gets its own
                    // handler from Work, so this handler must do nothing then.
                    if (_open.Text != "Open Quametix") return;
                    try { Process.Start(new ProcessStartInfo(Setup.TargetExe) { UseShellExecute = true, WorkingDirectory = Setup.TargetDir }); } catch { }
                    Close();
                };
            }

            /// <summary>Classic three-page Windows setup look: License agreement, Installation folder, Ready to install. Wraps the existing install page (page 3) together with a folder page (2) and a license page (1) - one window, Back/Next between them.</summary>
            private void BuildWizard() {
                // Captured before the panels and Back button exist, so _final holds every page-3
                // control except the header and the three bottom buttons.
                foreach (Control c in Controls) if (c.Dock != DockStyle.Top && c != _go && c != _close && c != _open) _final.Add(c);
                Func<string, Label> heading = t => new Label { Left = 22, Top = 96, Width = 516, Height = 26, Text = t, Font = new Font("Segoe UI Semibold", 12f), ForeColor = Color.FromArgb(21, 71, 140) };

                // Top 84 sits just below the header, and a height of 396 stops short of the
                // buttons at 488, so each panel covers the page-3 controls while leaving
                // navigation visible.
                _p1 = new Panel { Left = 0, Top = 84, Width = ClientSize.Width, Height = 396, BackColor = Color.White };
                Label h1 = heading("License agreement"); h1.Top = 10;
                _p1.Controls.Add(h1);
                _p1.Controls.Add(new Label { Left = 22, Top = 40, Width = 516, Height = 20, Font = new Font("Segoe UI", 9.5f), Text = "Please read the license agreement. You must accept it to install Quametix." });
                // Normalizes line endings to CRLF, which a multiline TextBox needs to break lines,
                // whatever endings the resource text uses.
                TextBox eula = new TextBox { Left = 22, Top = 64, Width = 516, Height = 262, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(250, 250, 250), Font = new Font("Segoe UI", 9f), Text = Setup.ReadResource("EULA.txt").Replace("\r\n", "\n").Replace("\n", "\r\n") };
                _p1.Controls.Add(eula);
                _accept = new RadioButton { Left = 22, Top = 334, Width = 516, Text = "I accept the terms of the license agreement", Font = new Font("Segoe UI", 9.5f) };
                // Decline starts selected, so Next stays disabled until the user accepts.
                RadioButton decline = new RadioButton { Left = 22, Top = 358, Width = 516, Text = "I do not accept the terms of the license agreement", Font = new Font("Segoe UI", 9.5f), Checked = true };
                _p1.Controls.Add(_accept); _p1.Controls.Add(decline);
                _accept.CheckedChanged += delegate { SyncButtons(); };

                _p2 = new Panel { Left = 0, Top = 84, Width = ClientSize.Width, Height = 396, BackColor = Color.White, Visible = false };
                Label h2 = heading("Installation folder"); h2.Top = 10;
                _p2.Controls.Add(h2);
                _p2.Controls.Add(new Label { Left = 22, Top = 40, Width = 516, Height = 36, Font = new Font("Segoe UI", 9.5f), Text = "Quametix will be installed for all users into this folder. To install into a different folder, click Browse." });
                _dir = new TextBox { Left = 22, Top = 82, Width = 410, Font = new Font("Segoe UI", 9.5f), Text = Setup.TargetDir };
                Button browse = new Button { Text = "Browse...", Left = 440, Top = 80, Width = 98, Height = 27 };
                _dirInfo = new Label { Left = 22, Top = 116, Width = 516, Height = 120, Font = new Font("Segoe UI", 9f) };
                _p2.Controls.AddRange(new Control[] { _dir, browse, _dirInfo });
                _dir.TextChanged += delegate { SyncButtons(); };
                browse.Click += delegate {
                    using (FolderBrowserDialog d = new FolderBrowserDialog { Description = "Choose the folder for Quametix", ShowNewFolderButton = true }) {
                        // Starts the dialog at the typed folder, or at its parent when the folder
                        // does not exist yet. An invalid path is ignored and the dialog opens at
                        // its default.
                        try { d.SelectedPath = Directory.Exists(_dir.Text) ? _dir.Text : Path.GetDirectoryName(_dir.Text); } catch { }
                        if (d.ShowDialog(this) != DialogResult.OK) return;
                        string path = d.SelectedPath.TrimEnd('\\');
                        // A non-empty folder that is not an existing installation gets a program
                        // subfolder appended instead, so the choice passes the empty-folder rule
                        // in CheckFolder.
                        try { if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length > 0 && !File.Exists(Path.Combine(path, "Quametix.exe")) && !path.EndsWith(@"\Coinetic", StringComparison.OrdinalIgnoreCase)) path = Path.Combine(path, "Quametix"); } catch { }
                        if (path.Length <= 3) path = Path.Combine(path, "Quametix");   // drive root chosen: offer a Quametix subfolder
                        // Setting the text raises TextChanged, which revalidates through
                        // SyncButtons.
                        _dir.Text = path;
                    }
                };

                // BringToFront places the panels above the page-3 controls already on the form.
                Controls.Add(_p1); Controls.Add(_p2); _p1.BringToFront(); _p2.BringToFront();
                _back = new Button { Text = "< Back", Left = 222, Top = _go.Top, Width = 100, Height = 30 };
                Controls.Add(_back);
                _back.Click += delegate { if (_page > 1) { _page--; ShowPage(); } };
                ShowPage();
            }

            private void ShowPage() {
                _p1.Visible = _page == 1; _p2.Visible = _page == 2;
                // _open stays hidden on every page; Work makes it visible only once the work has
                // finished.
                foreach (Control c in _final) c.Visible = _page == 3 && c != _open;
                _back.Visible = _page > 1;
                _go.Text = _page < 3 ? "Next >" : "Install";
                if (_page == 3) {
                    _desc.Text = "Quametix will be installed for all users to " + Setup.TargetDir + ", together with the Quametix Protection service that keeps protecting this computer in the background.";
                    // Updates both the stored caption and the visible label, because Mark rebuilds
                    // the label from _steps when it appends a note.
                    _texts[1].Text = _steps[1] = "Copy the program to " + Setup.TargetDir;   // the final step list: the folder was chosen on page 2
                    // On page 3 the Install button is enabled by the license state, not by the
                    // folder or acceptance checks.
                    SyncLicense();
                }
                else SyncButtons();
            }

            private void SyncButtons() {
                // Page 1 enables Next only while Accept is selected. Page 2 enables it only when
                // CheckFolder returns no problem.
                if (_page == 1) { _go.Enabled = _accept.Checked; }
                else if (_page == 2) {
                    string full;
                    string problem = Setup.CheckFolder(_dir.Text, out full);
                    _go.Enabled = problem == null;
                    if (problem != null) { _dirInfo.ForeColor = Color.FromArgb(200, 0, 0); _dirInfo.Text = problem; }
                    else {
                        System.Text.StringBuilder info = new System.Text.StringBuilder();
                        try {
                            DriveInfo drive = new DriveInfo(Path.GetPathRoot(full));
                            // Integer division truncates to whole gigabytes, e.g. 53,687,091,200
                            // free bytes show as 50 GB.
                            info.AppendLine("Space required: about 2 MB.   Free on " + drive.Name.TrimEnd('\\') + ": " + (drive.AvailableFreeSpace / 1024 / 1024 / 1024) + " GB");
                        } catch { }
                        string current = Setup.InstalledDir();
                        // Compares the registered folder without its trailing backslash to the
                        // normalized choice, ignoring case, to tell a move from an in-place
                        // update.
                        if (current != null && !String.Equals(current.TrimEnd('\\'), full, StringComparison.OrdinalIgnoreCase))
                            info.AppendLine("Quametix is installed in " + current + " now - it will be moved to this folder.");
                        else if (current != null)
                            info.AppendLine("Quametix is installed in this folder - it will be updated.");
                        // Matches the rule in SecureFolder: only folders outside both Program
                        // Files trees get the restrictive ACL.
                        if (!Setup.IsUnder(full, Environment.SpecialFolder.ProgramFiles) && !Setup.IsUnder(full, Environment.SpecialFolder.ProgramFilesX86))
                            info.AppendLine("This folder is outside Program Files: setup will allow only administrators to change it, because the protection service runs from it.");
                        _dirInfo.ForeColor = Color.DimGray; _dirInfo.Text = info.ToString();
                    }
                }
            }

            private void Next() {
                // Guards Next against being pressed without a valid page, such as the Enter key
                // through AcceptButton while _go is disabled.
                if (_page == 1 && !_accept.Checked) return;
                // Revalidates and stores the normalized path, so TargetDir never holds the raw
                // text typed by the user.
                if (_page == 2) { string full; if (Setup.CheckFolder(_dir.Text, out full) != null) return; Setup.TargetDir = full; }
                _page++;
                ShowPage();
            }

            // ---------- license key on the install page ----------
            private void LicenseRow() {
                Controls.Add(new Label { Left = 22, Top = 144, Width = 90, Height = 20, Font = new Font("Segoe UI", 9.5f), Text = "License key:" });
                // Upper-cases input as it is typed and starts from any key already stored.
                _key = new TextBox { Left = 112, Top = 141, Width = 250, Font = new Font("Consolas", 10f), CharacterCasing = CharacterCasing.Upper, Text = License.Key };
                Button check = new Button { Text = "Check", Left = 370, Top = 139, Width = 76, Height = 27 };
                Button trial = new Button { Text = "30-day trial", Left = 452, Top = 139, Width = 86, Height = 27 };
                _licState = new Label { Left = 112, Top = 172, Width = 426, Height = 54, Font = new Font("Segoe UI", 9f) };
                Controls.AddRange(new Control[] { _key, check, trial, _licState });
                Controls.Add(new Label { Left = 22, Top = 226, Width = 516, Height = 18, ForeColor = Color.Gray, Font = new Font("Segoe UI", 8.5f), Text = "This computer: " + Environment.MachineName + "   fingerprint " + License.Fingerprint + "   (a license is for one computer)" });
                // Each callback returns null on success or an error text; the check saves the key
                // before validating it.
                check.Click += delegate { LicenseCall(delegate { License.SetKey(_key.Text); string err; License.Info i = License.Check(out err); return i != null && i.Valid ? null : (err ?? "not valid"); }); };
                trial.Click += delegate { LicenseCall(delegate { string err; License.Info i = License.StartTrial(out err); if (i != null && i.Valid) _key.Text = License.Key; return i != null && i.Valid ? null : (err ?? "not started"); }); };
                // Enter runs Check and suppresses the key so the form's AcceptButton (Next or
                // Install) is not triggered too.
                _key.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; check.PerformClick(); } };
            }

            /// <summary>Runs a license server call and handles the one-time trust confirmation for a server with its own certificate: the license call then fails with UntrustedCertificate, and after the user confirms the call is simply repeated with the certificate trusted.</summary>
            private void LicenseCall(Func<string> call) {
                // The call runs on the UI thread. Refresh paints the waiting message before the
                // window blocks on the network.
                Cursor = Cursors.WaitCursor;
                _licState.ForeColor = Color.DimGray;
                _licState.Text = "Contacting the Quametix license server...";
                Refresh();
                string err;
                try {
                    try { err = call(); }
                    catch (AiRelayClient.UntrustedCertificate ex) {
                        Cursor = Cursors.Default;
                        // No is the default button, so pressing Enter declines trust.
                        if (MessageBox.Show(this, "The Quametix server at " + AiRelayClient.Host + " uses its own certificate:\n\n" + ex.Subject + "\nFingerprint: " + ex.Thumbprint + "\n\nOnly trust it if your Quametix supplier gave you this fingerprint.\n\nTrust this server?", Setup.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes) {
                            AiRelayClient.TrustCertificate(ex.Thumbprint);
                            Cursor = Cursors.WaitCursor;
                            // Repeated once after trust. A second failure, of any type, lands in
                            // the outer catch and is shown as its message.
                            err = call();
                        } else err = "the server's certificate was not trusted";
                    }
                } catch (Exception ex) { err = ex.Message; }
                Cursor = Cursors.Default;
                SyncLicense(err);
            }

            /// <summary>
            /// Enables Install only when the latest license information is valid. With no error
            /// text, the neutral instruction is shown instead of a red message.
            /// </summary>
            private void SyncLicense(string err = null) {
                License.Invalidate();
                License.Info last = License.Last;
                bool ok = last != null && last.Valid;
                _go.Enabled = ok;
                if (ok) { _licState.ForeColor = Color.FromArgb(0, 120, 50); _licState.Text = "✔ " + License.StateText; }
                else { _licState.ForeColor = err != null ? Color.FromArgb(200, 0, 0) : Color.DimGray; _licState.Text = err != null ? "✖ " + err : "Enter your Quametix license key and click Check - or start a 30-day trial. A valid license is needed to install."; }
            }

            private void Mark(int i, int state, string note = null) {
                // Called from the worker thread, so UI changes are posted to the UI thread without
                // waiting. State 0 means running, 1 done, 2 failed, any other value skipped.
                BeginInvoke(new Action(() => {
                    _marks[i].Text = state == 0 ? "▶" : state == 1 ? "✔" : state == 2 ? "✖" : "–";
                    _marks[i].ForeColor = state == 0 ? Color.FromArgb(21, 71, 140) : state == 1 ? Color.FromArgb(0, 140, 60) : state == 2 ? Color.FromArgb(200, 0, 0) : Color.Gray;
                    _texts[i].ForeColor = state == 0 ? Color.Black : state == 2 ? Color.FromArgb(200, 0, 0) : Color.DimGray;
                    if (note != null) _texts[i].Text = _steps[i] + "  -  " + note;
                    // Only a finished or failed state advances the bar; starting a step does not.
                    if (state != 0) _bar.Value = Math.Min(_bar.Maximum, i + 1);
                }));
            }

            /// <summary>
            /// Converts any exception from the work into a red result line and keeps the full text
            /// for Copy details. The result is then posted back to the UI thread.
            /// </summary>
            private void Work() {
                bool ok = true;
                string err = null;
                try {
                    if (_uninstall) DoUninstall(); else DoInstall();
                } catch (Exception ex) {
                    ok = false;
                    err = ex.Message;
                    _details += ex + Environment.NewLine;
                }
                BeginInvoke(new Action(() => {
                    // Close becomes the default button, because Install or Uninstall stays
                    // disabled after the run.
                    _close.Text = "Close"; _close.Enabled = true; AcceptButton = _close;
                    if (ok) {
                        _result.ForeColor = Color.FromArgb(0, 120, 50);
                        _result.Text = _uninstall ? "Quametix was removed and the firewall put back. Your settings in C:\\ProgramData\\Quametix were kept." : "Quametix is installed and protecting this computer.";
                        _open.Visible = !_uninstall;
                    } else {
                        _result.ForeColor = Color.FromArgb(200, 0, 0);
                        _result.Text = (_uninstall ? "Uninstall" : "Installation") + " did not complete: " + err;
                        _open.Text = "Copy details"; _open.Visible = true;
                        // Adds a second handler; the first one returns early once the button text
                        // is no longer the open caption.
                        _open.Click += delegate { try { Clipboard.SetText(_details); } catch { } };
                    }
                }));
            }

            private void DoInstall() {
                int step = 0;
                // The firewall snapshot is taken after the engine and other copies are stopped,
                // and before any file is replaced.
                Mark(step, 0); Setup.StopEverything(); FirewallRestore.Snapshot(); Mark(step++, 1);

                Mark(step, 0);
                string oldDir = Setup.InstalledDir();
                // Creates the folder before SecureFolder, which replaces its ACL. Files copied
                // afterwards inherit those permissions.
                Directory.CreateDirectory(Setup.TargetDir);
                Setup.SecureFolder(Setup.TargetDir);
                string src = Application.ExecutablePath;
                // When setup runs from the target executable itself, copying onto itself is
                // skipped.
                if (!String.Equals(Path.GetFullPath(src), Path.GetFullPath(Setup.TargetExe), StringComparison.OrdinalIgnoreCase))
                    Setup.CopyWithRetry(src, Setup.TargetExe);
                foreach (string f in new[] { "help.html", "README.txt", "THIRD-PARTY-NOTICES.txt", "EULA.txt" })
                    Setup.ExtractResource(f, Path.Combine(Setup.TargetDir, f));
                foreach (string arch in new[] { "x64", "x86" }) {
                    Directory.CreateDirectory(Path.Combine(Setup.TargetDir, @"sqlite\" + arch));
                    // The resources "sqlite-x64.dll" and "sqlite-x86.dll" are written under the
                    // same file name into per-architecture folders.
                    Setup.ExtractResource("sqlite-" + arch + ".dll", Path.Combine(Setup.TargetDir, @"sqlite\" + arch + @"\sqlite3.dll"));
                }
                // The old copy is removed only when the folder actually changed. The running
                // executable is kept if setup was launched from the old folder.
                if (oldDir != null && !String.Equals(oldDir.TrimEnd('\\'), Setup.TargetDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    Setup.RemoveOwnFiles(oldDir, true);   // folder moved: the old copy no longer protects anything
                Mark(step++, 1);

                Mark(step, 0); Shortcuts(true); RemoveOldPerUserInstall(); Mark(step++, 1);

                Mark(step, 0); Register(); Mark(step++, 1);

                Mark(step, 0);
                // A non-zero code marks the step failed and ends the install with an exception;
                // the remaining steps stay unmarked.
                int code = QuametixService.Install(Setup.TargetExe);
                if (code != 0) { Mark(step, 2, "failed (code " + code + ")"); throw new Exception("the protection service could not be installed (code " + code + "). Quametix still works while its window is open."); }
                Mark(step++, 1);

                Mark(step, 0);
                // Up to 45 seconds for the service to report Running. The status call then gets up
                // to 15000 ms, and a null answer still counts as success with a "still starting
                // up" note.
                bool up = Setup.WaitForService(TimeSpan.FromSeconds(45));
                if (!up) { Mark(step, 2, "not running"); throw new Exception("the protection service did not start. See C:\\ProgramData\\Quametix\\service.log"); }
                Dictionary<string, object> st = EngineIpc.Call("status", null, 15000);
                Mark(step++, 1, st != null ? "running" + (st.ContainsKey("bans") ? ", " + EngineIpc.S(st, "bans") + " active bans" : "") : "running (still starting up)");
            }

            private void DoUninstall() {
                int step = 0;
                // The service goes first, so nothing restarts the engine or holds its files while
                // the rest is removed.
                Mark(step, 0); QuametixService.Uninstall(false); Mark(step++, 1);

                Mark(step, 0); Setup.KillOtherQuametix(); Mark(step++, 1);

                // read the checkbox on the UI thread, then restore the firewall on this worker: the restore should not freeze the window
                bool keep = false;
                // Invoke blocks the worker until the UI thread has read the checkbox, so keep is
                // set before the restore.
                Invoke(new Action(() => keep = _keepBans != null && _keepBans.Checked));
                Mark(step, 0);
                string restored;
                // A restore error does not stop the uninstall. It becomes a "failed:" text, and
                // the step is shown red while the later steps still run.
                try { restored = FirewallRestore.Restore(keep); } catch (Exception ex) { restored = "failed: " + ex.Message; }
                Mark(step++, restored.StartsWith("failed") ? 2 : 1, restored);

                Mark(step, 0); Shortcuts(false); Mark(step++, 1);

                // Resolved before the uninstall entry is deleted, because afterwards InstalledDir
                // could no longer find the folder.
                string dir = Setup.TargetDir;   // resolved while the uninstall entry with InstallLocation still exists
                Mark(step, 0); try { Registry.LocalMachine.DeleteSubKeyTree(UninstallKey); } catch { } Mark(step++, 1);

                Mark(step, 0);
                if (Directory.Exists(dir)) {
                    // Deletes the other files now while keeping the running executable, which the
                    // command below removes after this process exits.
                    Setup.RemoveOwnFiles(dir, true);
                    string exe = Path.Combine(dir, "Quametix.exe");
                    if (File.Exists(exe)) {
                        try {
                            // The ping to localhost only delays for a few seconds so this process
                            // can exit and release its image. del then deletes the executable, and
                            // rmdir removes the folder only if it is empty.
                            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/d /c ping -n 4 127.0.0.1 >nul & del /f /q \"" + exe + "\" & rmdir \"" + dir + "\"");
                            psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.WindowStyle = ProcessWindowStyle.Hidden;
                            Process.Start(psi);
                        } catch { }
                    }
                }
                // The last step is marked done even when the executable still exists, since its
                // deletion happens after this process ends.
                Mark(step++, 1);
            }

            private void Register() {
                // Writes the entry that Apps & features shows and that InstalledDir reads back
                // through InstallLocation.
                using (RegistryKey k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(UninstallKey)) {
                    Version v = typeof(Setup).Assembly.GetName().Version;
                    k.SetValue("DisplayName", AppName);
                    k.SetValue("DisplayVersion", v.Major + "." + v.Minor + "." + v.Build);
                    k.SetValue("Publisher", "Quametix");
                    k.SetValue("URLInfoAbout", "https://quametix.example");
                    k.SetValue("HelpLink", "https://quametix.example");
                    k.SetValue("DisplayIcon", Setup.TargetExe + ",0");
                    k.SetValue("InstallLocation", Setup.TargetDir);
                    k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                    // The path is quoted so folders containing spaces still pass "/uninstall" to
                    // the right executable.
                    k.SetValue("UninstallString", "\"" + Setup.TargetExe + "\" /uninstall");
                    // NoModify and NoRepair hide the Modify and Repair actions; only removal is
                    // offered.
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // EstimatedSize is in kilobytes: the executable's size plus 64 KB for the
                    // other files, e.g. 5,242,880 bytes gives 5120 + 64 = 5184.
                    try { long bytes = new FileInfo(Setup.TargetExe).Length; k.SetValue("EstimatedSize", (int)(bytes / 1024 + 64), RegistryValueKind.DWord); } catch { }
                }
            }
        }
    }
}
