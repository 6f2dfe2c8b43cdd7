/*
 * Decides from the command line and the executable's location whether to run as a screenshot
 * preview, a session watcher, a student window or a parent window, then starts the WPF application
 * in that role. Non-preview runs share one GuardClient, which talks to the background guard;
 * portable runs first make sure their own agent answers, and every window run also launches a
 * hidden watcher. Named mutexes keyed by role and install mode allow one window of each kind per
 * session, and a second launch brings the first window forward instead. DesktopActions re-checks
 * an approved app against the guard's live snapshot and the file's SHA-256 before starting it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace StudyGuard
{
    public class DesktopProgram
    {
        /// <summary>
        /// These user32 calls are used only by ActivateRunningWindow, to restore and focus another
        /// instance's window.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
        [STAThread]
        public static int Main(string[] args)
        {
            // Preview is chosen either by flag or by a fixed marker in the executable's own file
            // name, so a copy with such a name opens in preview without arguments.
            bool preview = Array.IndexOf(args, "--preview") >= 0 || Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName).Contains("预览");
            int renderAt = Array.IndexOf(args, "--render");
            // A screenshot can only be taken of the preview window, so --render forces preview
            // mode.
            if (renderAt >= 0) { preview = true; }
            bool watch = Array.IndexOf(args, "--watch") >= 0;
            bool installed = false;
            try
            {
                // Preview never resolves an install root, so root stays null and the installed
                // check and the relaunch below are both skipped.
                string root = preview ? null : InstallationLocation.ResolveExistingDirectory();
                // Installed means this process runs from the resolved install directory itself;
                // --portable turns it off even there.
                installed = !preview && Array.IndexOf(args, "--portable") < 0 && InstallationLocation.SameDirectory(AppDomain.CurrentDomain.BaseDirectory, root);
                // Asking for --installed from any other directory stops startup here, and the
                // catch below shows this message.
                if (!preview && Array.IndexOf(args, "--installed") >= 0 && !installed) { throw new IOException("请从已安装的珅泽守护快捷方式打开软件。"); }
                string mainExe = root == null ? null : Path.Combine(root, "StudyGuard.exe");
                // 安装快捷方式固定打开正式位置。测试包里的旧快捷方式不会再把家长带回旧位置。
                if (!preview && !watch && !installed && Array.IndexOf(args, "--portable") < 0 && mainExe != null && File.Exists(mainExe))
                {
                    // Control passes to the installed executable with --installed; that copy finds
                    // itself in the install directory, so it does not relaunch again.
                    Process.Start(new ProcessStartInfo(mainExe, "--installed")
                    {
                        UseShellExecute = false,
                        WorkingDirectory = Path.GetDirectoryName(mainExe)
                    });
                    return 0;
                }
                // The watcher runs with no window and the gate dialog closes before any main
                // window exists, so the app must not quit on last window close yet; each window
                // branch switches the mode after showing its window.
                Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                app.DispatcherUnhandledException += (s, e) =>
                {
                    // Marking the exception handled keeps the UI thread running; the user only
                    // sees a warning with the message.
                    e.Handled = true;
                    MessageBox.Show("操作未完成：" + e.Exception.Message, "珅泽守护", MessageBoxButton.OK, MessageBoxImage.Warning);
                };
                if (preview)
                {
                    // A null client lets preview build the UI without contacting the guard.
                    MainWindow window = new MainWindow(null, true);
                    app.MainWindow = window;
                    int page = Array.IndexOf(args, "--page");
                    // --page takes the following argument as the page name; a trailing --page with
                    // no value is ignored.
                    if (page >= 0 && page + 1 < args.Length) { window.ShowPreviewPage(args[page + 1]); }
                    window.Closed += (s, e) => app.Shutdown();
                    if (renderAt >= 0 && renderAt + 1 < args.Length)
                    {
                        string file = Path.GetFullPath(args[renderAt + 1]);
                        // Capture waits for Loaded and then ApplicationIdle so layout and binding
                        // have settled before rendering.
                        window.Loaded += delegate
                        {
                            window.Dispatcher.BeginInvoke(new Action(delegate
                            {
                                window.UpdateLayout();
                                FrameworkElement content = (FrameworkElement)window.Content;
                                Panel background = content as Panel;
                                // RenderTargetBitmap draws only the element, so copying the window
                                // background onto a Panel root keeps uncovered areas from coming
                                // out transparent.
                                if (background != null) { background.Background = window.Background; }
                                // Size is truncated to whole pixels at 96 DPI, so content 800.6
                                // units wide gives an 800-pixel-wide PNG.
                                RenderTargetBitmap bitmap = new RenderTargetBitmap((int)content.ActualWidth, (int)content.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                                bitmap.Render(content);
                                PngBitmapEncoder encoder = new PngBitmapEncoder();
                                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                                using (FileStream stream = File.Create(file)) { encoder.Save(stream); }
                                // Closing fires the Closed handler, which shuts the app down, so a
                                // render run exits by itself.
                                window.Close();
                            }), DispatcherPriority.ApplicationIdle);
                        };
                    }
                    window.Show();
                    return app.Run();
                }
                GuardClient client = new GuardClient(installed);
                // Portable runs need an agent answering before any window opens; installed runs
                // rely on the installed guard.
                if (!installed && !watch) { EnsurePortableAgent(client); }
                if (watch)
                {
                    // 所有安装方式都需要一个会话内守望者。
                    using (Mutex mutex = new Mutex(true, @"Local\StudyGuard.Watch." + (installed ? "Installed" : "Portable"), out bool owner))
                    {
                        // The mutex name separates installed and portable watchers, so each mode
                        // has at most one watcher per session and a second one exits at once with
                        // 0.
                        if (!owner) { return 0; }
                        if (installed)
                        {
                            // Only the installed watcher asks for protection against termination
                            // by the signed-in user.
                            SelfProtection.DenyUserTermination(out string protectionError);
                        }
                        // The watcher runs a windowless message loop until something calls
                        // Shutdown; the companion is disposed when Run returns.
                        using (SessionCompanion companion = new SessionCompanion(client, installed)) { return app.Run(); }
                    }
                }
                // Every window launch also starts a hidden watcher; if one is already running for
                // this mode, the new one exits on its mutex check.
                StartOwn("StudyGuard.Watch.exe", installed ? "--watch --installed" : "--watch --portable", true);
                bool student = Array.IndexOf(args, "--student") >= 0;
                // Parent and student windows use separate mutexes, so both can be open in one
                // session, but never two of the same kind in the same mode.
                using (Mutex mutex = new Mutex(true, @"Local\StudyGuard." + (student ? "Student." : "Parent.") + (installed ? "Installed" : "Portable"), out bool owner))
                {
                    // Another instance holds the mutex, so that one is focused and this run exits
                    // with 0.
                    if (!owner) { ActivateRunningWindow(); return 0; }
                    if (student)
                    {
                        StudentWindow window = new StudentWindow(client);
                        app.MainWindow = window;
                        window.Show();
                        app.ShutdownMode = ShutdownMode.OnLastWindowClose;
                        return app.Run();
                    }
                    ParentGateWindow gate = new ParentGateWindow(client.Send);
                    // Cancelling or failing the gate ends the run with 0 and no parent window is
                    // shown.
                    if (gate.ShowDialog() != true) { return 0; }
                    // A locked snapshot keeps the parent window above others; any null along the
                    // chain counts as not locked.
                    bool locked = gate.Authorization != null && gate.Authorization.Snapshot != null && gate.Authorization.Snapshot.Mode == "locked";
                    // --legacy-ui selects MainWindow in place of the default WebUiWindow; both
                    // receive the same gate authorization and topmost setting.
                    if (Array.IndexOf(args, "--legacy-ui") >= 0)
                    {
                        MainWindow window = new MainWindow(client, false);
                        window.UseParentAuthorization(gate.Authorization);
                        window.Topmost = locked;
                        app.MainWindow = window;
                        window.Show();
                        app.ShutdownMode = ShutdownMode.OnLastWindowClose;
                        return app.Run();
                    }
                    WebUiWindow ui = new WebUiWindow(client, gate.Authorization);
                    ui.Topmost = locked;
                    app.MainWindow = ui;
                    ui.Show();
                    app.ShutdownMode = ShutdownMode.OnLastWindowClose;
                    return app.Run();
                }
            }
            catch (Exception error)
            {
                // Any startup exception, including the installed-location check, ends with exit
                // code 1 after a message pointing to the recovery tool.
                MessageBox.Show("无法启动珅泽守护：\n" + error.Message + "\n\n请使用安装包中的恢复与卸载工具。", "启动失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }

        /// <summary>
        /// Looks for another process with the same executable in the same session and brings its
        /// main window forward; every failure is swallowed, so the worst case is that nothing gets
        /// focused.
        /// </summary>
        private static void ActivateRunningWindow()
        {
            try
            {
                Process current = Process.GetCurrentProcess();
                string ownExe = current.MainModule.FileName;
                foreach (Process existing in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ownExe)))
                {
                    using (existing)
                    {
                        try
                        {
                            if (existing.Id == current.Id || existing.SessionId != current.SessionId) { continue; }
                            // Matching by full path keeps an installed and a portable copy with
                            // the same file name from activating each other.
                            if (!string.Equals(existing.MainModule.FileName, ownExe, StringComparison.OrdinalIgnoreCase)) { continue; }
                            IntPtr handle = existing.MainWindowHandle;
                            if (handle == IntPtr.Zero) { continue; }
                            // 9 is the Win32 restore command; it is sent only to a minimized
                            // window, since SetForegroundWindow alone would not unminimize it.
                            if (IsIconic(handle)) { ShowWindow(handle, 9); }
                            SetForegroundWindow(handle);
                            return;
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        private static void EnsurePortableAgent(GuardClient client)
        {
            // An agent that already answers status is reused, so a second launch never starts
            // another agent.
            GuardResponse status = client.Send(new GuardRequest { Command = "status" });
            if (status.Ok) { return; }
            // Portable mode supervises its own agent so users feel one product, not a foreground background service.
            StartOwn("StudyGuard.Agent.exe", "--portable", true);
            // Ten polls at 250 ms give the agent about 2.5 seconds to answer before startup fails
            // with the message below.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                Thread.Sleep(250);
                if (client.Send(new GuardRequest { Command = "status" }).Ok) { return; }
            }
            throw new IOException("测试后台没有响应。请查看 agent-error.txt；不会自动重置原有密码或策略。");
        }

        /// <summary>
        /// Starts a sibling executable from this program's own directory, with that directory as
        /// working directory; hidden asks for no console and a hidden window.
        /// </summary>
        public static void StartOwn(string name, string args, bool hidden)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            Process.Start(new ProcessStartInfo(path, args)
            {
                UseShellExecute = false,
                CreateNoWindow = hidden,
                WindowStyle = hidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
        }
    }

    public static class DesktopActions
    {
        public static void LaunchApp(AppRule rule, GuardClient client = null)
        {
            // A disabled, expired or missing-file rule is refused before the guard is asked; every
            // refusal shows a message and returns instead of throwing.
            if (rule == null || !rule.Enabled || !PolicyRules.IsNotExpired(rule.ExpiresUtc) || !File.Exists(rule.Path)) { MessageBox.Show("请家长先在允许清单里配置这个软件的实际位置，或延长临时放行时间。", "尚未配置或已到期"); return; }
            try
            {
                // The UI is not the enforcement point. Re-read the running guard each time a launcher is used.
                if (client != null)
                {
                    GuardResponse statusResponse = client.Send(new GuardRequest { Command = "status" });
                    if (!statusResponse.Ok || statusResponse.Snapshot == null) { throw new InvalidOperationException("无法核对后台允许状态"); }
                    GuardSnapshot snapshot = statusResponse.Snapshot;
                    // The app is allowed only if the guard is set up, has a parent, is neither in
                    // maintenance nor locked, reports fresh non-degraded health, and lists an
                    // enabled unexpired rule with the same path and hash, both compared
                    // case-insensitively.
                    bool ruleStillValid = snapshot.Initialized && snapshot.ParentRegistered && !snapshot.Maintenance && snapshot.Mode != "locked" && HealthRules.IsFresh(snapshot.Health, DateTime.UtcNow) && snapshot.Health.Status != "degraded"
                        && snapshot.Config.Apps.Any(a => a.Enabled && PolicyRules.IsNotExpired(a.ExpiresUtc) && string.Equals(a.Path, rule.Path, StringComparison.OrdinalIgnoreCase) && string.Equals(a.Sha256, rule.Sha256, StringComparison.OrdinalIgnoreCase));
                    // In learning mode the monitor block list can still refuse an app the allow
                    // list approves.
                    if (PolicyRules.IsLearningMode(snapshot.Mode) && MonitorRules.BlocksApp(rule.Path, snapshot.Config)) { ruleStillValid = false; }
                    if (!ruleStillValid)
                    {
                        // The refusal is reported to the guard as a blocked_app event first;
                        // QuietAlerts suppresses only the message box, not the report.
                        client.Send(new GuardRequest { Command = "report", Event = new GuardEvent { Kind = "blocked_app", Target = Path.GetFileName(rule.Path), Detail = "学习入口中的应用不符合当前家长规则", Outcome = "已阻止启动" } });
                        if (!snapshot.Config.QuietAlerts) { MessageBox.Show("这个应用被当前家长规则限制。", "暂时无法打开"); }
                        return;
                    }
                }
                using (FileStream stream = File.OpenRead(rule.Path))
                using (SHA256 hash = SHA256.Create())
                {
                    // The hash is the SHA-256 in hex with dashes removed, so "AB-01" becomes
                    // "AB01", and it must match the stored rule hash; an updated binary needs the
                    // parent to save the rule again.
                    string actual = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "");
                    if (!string.Equals(actual, rule.Sha256, StringComparison.OrdinalIgnoreCase)) { MessageBox.Show("软件文件已经更新，请家长重新保存此应用规则后再打开。", "需要核对软件"); return; }
                }
                // Use the approved executable path, not a user-writable .lnk/.bat target.
                Process.Start(new ProcessStartInfo(rule.Path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(rule.Path) });
            }
            catch (Exception error) { MessageBox.Show("无法打开软件：" + error.Message, "珅泽守护"); }
        }

        public static void LockOverlay(GuardClient client)
        {
            // Each call creates and shows a new, non-modal lock window.
            new LockWindow(client).Show();
        }
    }
}
