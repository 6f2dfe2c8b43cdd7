using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using StudyGuard.Updates;

namespace StudyGuard
{
    /// <summary>
    /// StudyGuard.Updater.exe --stage &lt;folder&gt;, as the desktop program's UpdateWindow starts it: the staged
    /// release.envelope.json and release.zip are copied into a new folder under
    /// UpdateSecurity.WorkRoot, checked again against the installed updates.json key, and applied
    /// after the parent password: back up, stop the guard, move the old install aside, put the
    /// payload in place, start the service; on any failure the old install is restored.
    /// </summary>
    public static class UpdaterProgram
    {
        [STAThread]
        public static int Main(string[] args)
        {
            int at = Array.IndexOf(args, "--stage");
            if (at < 0 || at + 1 >= args.Length) return 2;
            string work = Stage(args[at + 1]);
            // The install folder cannot be moved aside while this process runs from it, so the
            // updater goes on from a copy of the install folder in the work folder.
            string here = AppDomain.CurrentDomain.BaseDirectory;
            if (InstallationLocation.SameDirectory(here, UpdateSecurity.InstallDirectory))
            {
                string copy = Path.Combine(work, "updater");
                CopyDirectory(here, copy);
                Process.Start(new ProcessStartInfo(Path.Combine(copy, "StudyGuard.Updater.exe"), "--stage \"" + work + "\"") { UseShellExecute = false, WorkingDirectory = copy }).Dispose();
                return 0;
            }
            return new System.Windows.Application().Run(new UpdateApplyWindow(work));
        }

        public static SignedRelease PreparePayload(string work)
        {
            string envelope = Path.Combine(work, "release.envelope.json");
            UpdateSecurity.RejectReparseAncestors(envelope);
            if (!File.Exists(envelope) || new FileInfo(envelope).Length > UpdateSecurity.MaximumEnvelopeBytes) throw new InvalidDataException("更新清单缺失或过大。");
            // The key comes from the installed copy, never from the stage.
            var source = UpdateSecurity.ReadSource(Path.Combine(UpdateSecurity.InstallDirectory, "updates.json"));
            if (!UpdateSecurity.IsConfigured(source)) throw new InvalidDataException("已安装的程序未配置发布源。");
            var release = UpdateSecurity.VerifyEnvelope(File.ReadAllText(envelope, new UTF8Encoding(false, true)), source.PublicKeyXml, UpdateSecurity.CurrentVersion);
            Unpack(work, release);
            return release;
        }

        public static void Apply(string work, SignedRelease release, string password, IProgress<string> report)
        {
            report.Report("正在验证家长密码…");
            var snapshot = GuardMaintenance.SignIn(password);
            if (!snapshot.IsService) throw new InvalidOperationException("便携试用版不支持在线替换，请先使用正式安装版。");
            if (snapshot.Mode != "idle" || snapshot.Maintenance) throw new InvalidOperationException("请先结束课堂并解除锁定，再安装更新。");
            Replace(UpdateSecurity.InstallDirectory, work, GuardMaintenance.StopGuard, GuardMaintenance.StartService, report);
            report.Report("更新完成，当前版本 " + release.Version + "。");
        }

        /// <summary>Checks release.zip against the signed hash and size, then extracts it to payload.</summary>
        internal static void Unpack(string work, SignedRelease release)
        {
            string zip = Path.Combine(work, "release.zip");
            UpdateSecurity.VerifyPackage(zip, release);
            UpdateSecurity.ExtractVerifiedArchive(zip, Path.Combine(work, "payload"));
        }

        /// <summary>
        /// The file steps of an update: a complete backup, then the old install moved to
        /// work\previous and work\payload moved into its place, keeping the installed updates.json.
        /// Any failure after the backup restores the old install and starts the guard again.
        /// </summary>
        internal static void Replace(string install, string work, Action stopGuard, Action startGuard, IProgress<string> report)
        {
            report.Report("正在备份当前版本…");
            CopyDirectory(install, Path.Combine(work, "backup"));
            UpdateRecoveryFiles.MarkBackupComplete(work);
            try
            {
                report.Report("正在暂时关闭守护程序…");
                stopGuard();
                report.Report("正在替换程序文件…");
                string previous = Path.Combine(work, "previous");
                Directory.Move(install, previous);
                Directory.Move(Path.Combine(work, "payload"), install);
                string source = Path.Combine(previous, "updates.json");
                if (File.Exists(source)) File.Copy(source, Path.Combine(install, "updates.json"), true);
                report.Report("正在启动守护服务…");
                startGuard();
            }
            catch (Exception error)
            {
                report.Report("更新失败，正在恢复原版本…");
                UpdateRecoveryFiles.Restore(install, work);
                startGuard();
                throw new InvalidOperationException("更新失败，已恢复原版本：" + error.Message, error);
            }
        }

        /// <summary>
        /// The stage sits in a user-writable folder; the updater works on its own copy under the
        /// machine's work root (a stage already there, from the relaunch above, is used as it is).
        /// </summary>
        private static string Stage(string stage)
        {
            string root = UpdateSecurity.WorkRoot;
            if (InstallationLocation.SameDirectory(Path.GetDirectoryName(Path.GetFullPath(stage).TrimEnd('\\', '/')), root)) return stage;
            string work = Path.Combine(root, Guid.NewGuid().ToString("N"));
            UpdateSecurity.RejectReparseAncestors(work);
            Directory.CreateDirectory(work);
            foreach (string name in new[] { "release.envelope.json", "release.zip" })
            {
                string file = Path.Combine(stage, name);
                UpdateSecurity.RejectReparseAncestors(file);
                // A missing file is left missing; PreparePayload then rejects the update.
                if (File.Exists(file)) File.Copy(file, Path.Combine(work, name));
            }
            return work;
        }

        private static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, directory)));
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                File.Copy(file, Path.Combine(target, Path.GetRelativePath(source, file)));
        }
    }
}
