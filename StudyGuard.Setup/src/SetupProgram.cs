using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using StudyGuard.Updates;

namespace StudyGuard
{
    /// <summary>
    /// StudyGuard.Setup.exe: installs, repairs and uninstalls the program from the folder the setup
    /// itself runs from. The program files go to the install folder, recorded for
    /// InstallationLocation; the agent runs as the service "StudyGuard"; accounts and settings live
    /// outside the install folder (GuardPaths), so a repair keeps them.
    /// </summary>
    public static class SetupProgram
    {
        private const string ProductName = "珅泽守护";
        private static string installDir;

        [STAThread]
        public static int Main(string[] args)
        {
            return new System.Windows.Application().Run(new SetupWindow(args));
        }

        public static string ExistingInstallDirectory { get { return InstallationLocation.ResolveExistingDirectory(); } }

        /// <summary>The chosen folder, else the recorded one, else the default one.</summary>
        public static string InstallDir { get { return installDir ?? InstallationLocation.ResolveDirectory(); } }

        public static string SourceDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        public static string ProductVersion { get { return typeof(SetupProgram).Assembly.GetName().Version.ToString(3); } }

        /// <summary>An error text, or null when the folder can take the program.</summary>
        public static string ValidateInstallDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "请选择安装位置。";
            path = path.Trim();
            if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal)) return "请选择本机磁盘上的完整路径。";
            string full = Path.GetFullPath(path);
            if (Path.GetPathRoot(full).TrimEnd('\\', '/') == full.TrimEnd('\\', '/')) return "不能直接安装到磁盘根目录。";
            // Uninstall removes the whole folder, so it must be new, empty, or hold this program.
            if (Directory.Exists(full) && Directory.EnumerateFileSystemEntries(full).Any() && !File.Exists(Path.Combine(full, "StudyGuard.exe")))
                return "所选文件夹不是空文件夹，请另选安装位置。";
            return null;
        }

        public static void ConfigureInstallDirectory(string path)
        {
            installDir = Path.GetFullPath(path.Trim());
        }

        public static void Install(bool createDesktopShortcut, Action<string> report)
        {
            Deploy(InstallDir, createDesktopShortcut, report);
        }

        public static void Repair(string password, bool createDesktopShortcut, Action<string> report)
        {
            string install = ExistingInstallDirectory;
            if (install == null) throw new InvalidOperationException("未找到已安装的珅泽守护，请选择安装。");
            report("正在验证家长密码…");
            CheckParent(password);
            Deploy(install, createDesktopShortcut, report);
        }

        /// <summary>eraseData also removes the service's accounts, settings and update work.</summary>
        public static void Uninstall(string password, bool eraseData, Action<string> report)
        {
            string install = ExistingInstallDirectory;
            if (install == null) throw new InvalidOperationException("未找到已安装的珅泽守护。");
            report("正在验证家长密码…");
            CheckParent(password);
            report("正在停止守护服务…");
            GuardMaintenance.StopGuard();
            if (GuardMaintenance.ServiceExists()) ServiceControl("delete", GuardMaintenance.ServiceName);
            report("正在删除快捷方式和登记信息…");
            foreach (string shortcut in Shortcuts()) if (File.Exists(shortcut)) File.Delete(shortcut);
            string menu = StartMenuFolder();
            if (Directory.Exists(menu)) Directory.Delete(menu, true);
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, InstallationLocation.View))
                root.DeleteSubKeyTree(InstallationLocation.RegistryKeyPath, false);
            report("正在删除程序文件…");
            // The running setup (and the files it has loaded) sits in the install folder; what
            // cannot be deleted now goes at the next restart.
            foreach (string path in RemoveProgramFiles(install)) MoveFileEx(path, null, MoveFileDelayUntilReboot);
            if (eraseData)
            {
                string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), InstallationLocation.DefaultFolderName);
                if (Directory.Exists(data)) Directory.Delete(data, true);
            }
        }

        /// <summary>
        /// Opens the installed Start-menu shortcut (StudyGuard.exe --installed) through the shell, so
        /// the app runs as the signed-in user rather than elevated like the setup.
        /// </summary>
        public static void OpenInstalledApp()
        {
            string explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            string shortcut = Shortcuts()[0];
            if (!File.Exists(shortcut)) throw new FileNotFoundException("开始菜单中没有珅泽守护的快捷方式，请先修复。", shortcut);
            Process.Start(new ProcessStartInfo(explorer, "\"" + shortcut + "\"") { UseShellExecute = false }).Dispose();
        }

        private static void Deploy(string install, bool createDesktopShortcut, Action<string> report)
        {
            report("正在关闭正在运行的守护程序…");
            GuardMaintenance.StopGuard();
            report("正在复制程序文件…");
            CopyProgramFiles(SourceDir, install);
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, InstallationLocation.View))
            using (var key = root.CreateSubKey(InstallationLocation.RegistryKeyPath))
                key.SetValue(InstallationLocation.RegistryValueName, install, RegistryValueKind.String);
            report("正在注册并启动守护服务…");
            string command = "\"" + Path.Combine(install, "StudyGuard.Agent.exe") + "\" --service";
            if (GuardMaintenance.ServiceExists()) ServiceControl("config", GuardMaintenance.ServiceName, "binPath=", command, "start=", "auto");
            else ServiceControl("create", GuardMaintenance.ServiceName, "binPath=", command, "start=", "auto", "DisplayName=", ProductName);
            GuardMaintenance.StartService();
            report("正在创建快捷方式…");
            Directory.CreateDirectory(StartMenuFolder());
            string app = Path.Combine(install, "StudyGuard.exe");
            var shortcuts = Shortcuts();
            CreateShortcut(shortcuts[0], app, "--installed");
            CreateShortcut(shortcuts[1], app, "--student");
            if (createDesktopShortcut) CreateShortcut(shortcuts[2], app, "--installed");
        }

        /// <summary>
        /// Copies the package folder into the install folder, overwriting program files. An
        /// installed updates.json is kept; the packaged one only seeds an empty source. Nothing
        /// is copied when the setup runs from the install folder itself (a repair started there).
        /// </summary>
        internal static void CopyProgramFiles(string source, string install)
        {
            if (InstallationLocation.SameDirectory(source, install)) return;
            source = Path.GetFullPath(source);
            Directory.CreateDirectory(install);
            foreach (string directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(install, Path.GetRelativePath(source, directory)));
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(source, file);
                if (string.Equals(relative, "updates.json", StringComparison.OrdinalIgnoreCase)) continue;
                File.Copy(file, Path.Combine(install, relative), true);
            }
            string installed = Path.Combine(install, "updates.json"), packaged = Path.Combine(source, "updates.json");
            if (UpdateSecurity.CanInitializeSource(installed, packaged)) File.Copy(packaged, installed, true);
        }

        /// <summary>
        /// Deletes the install folder; returns what could not be deleted (files in use, then their
        /// folders, deepest first), which stays behind.
        /// </summary>
        internal static List<string> RemoveProgramFiles(string install)
        {
            var left = new List<string>();
            foreach (string file in Directory.GetFiles(install, "*", SearchOption.AllDirectories))
            {
                try { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { left.Add(file); }
            }
            var directories = new List<string>(Directory.GetDirectories(install, "*", SearchOption.AllDirectories));
            directories.Sort((a, b) => b.Length.CompareTo(a.Length));
            directories.Add(install);
            foreach (string directory in directories)
            {
                try { Directory.Delete(directory, false); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { left.Add(directory); }
            }
            return left;
        }

        private static string StartMenuFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), ProductName);
        }

        /// <summary>Start-menu entry, student entry, desktop entry.</summary>
        private static string[] Shortcuts()
        {
            return new[] {
                Path.Combine(StartMenuFolder(), ProductName + ".lnk"),
                Path.Combine(StartMenuFolder(), ProductName + " 学习入口.lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), ProductName + ".lnk")
            };
        }

        private static void CreateShortcut(string path, string target, string arguments)
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            dynamic shell = Activator.CreateInstance(type);
            try
            {
                dynamic link = shell.CreateShortcut(path);
                link.TargetPath = target;
                link.Arguments = arguments;
                link.WorkingDirectory = Path.GetDirectoryName(target);
                link.Save();
                Marshal.FinalReleaseComObject(link);
            }
            finally { Marshal.FinalReleaseComObject(shell); }
        }

        /// <summary>Runs sc.exe with the given arguments; a non-zero exit is an error.</summary>
        private static void ServiceControl(params string[] arguments)
        {
            var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe")) { UseShellExecute = false, CreateNoWindow = true };
            foreach (string argument in arguments) start.ArgumentList.Add(argument);
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException("守护服务设置失败（sc " + arguments[0] + " 返回 " + process.ExitCode + "）。");
            }
        }

        /// <summary>
        /// Repair and uninstall need the parent password, checked by the running agent, unless the
        /// guard was never set up (the same test as the window's).
        /// </summary>
        private static void CheckParent(string password)
        {
            var client = new GuardClient(true);
            var status = client.Send(new GuardRequest { Command = "status" });
            if (!status.Ok && GuardMaintenance.ServiceExists())
            {
                GuardMaintenance.StartService();
                status = client.Send(new GuardRequest { Command = "status" });
            }
            if (SetupWindow.CanMaintainWithoutPassword(status)) return;
            if (!status.Ok) throw new InvalidOperationException(status.Error);
            GuardMaintenance.SignIn(password);
        }

        private const int MoveFileDelayUntilReboot = 4;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string existing, string replacement, int flags);
    }

    public static class SetupAppLauncher
    {
        public static string FailureMessage(Exception error)
        {
            return "未能打开珅泽守护：" + error.Message;
        }
    }
}
