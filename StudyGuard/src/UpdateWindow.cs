/*
 * Runs a three-step update flow in one window. A check fetches the release text and passes it
 * through UpdateSecurity.VerifyEnvelope, keeping the result in release and envelopeText. A
 * download uses release to log in, query the guard's state, and fetch the package into a fresh
 * folder recorded in stage. The install step hands stage to an elevated external process. The busy
 * flag and SetBusy keep the steps from overlapping, and the closed flag with the shared
 * cancellation token stops awaited work from touching the window after it closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using StudyGuard.Updates;

namespace StudyGuard
{
    public sealed class UpdateWindow : Window
    {
        private readonly GuardClient client;
        private readonly TextBlock status;
        private readonly TextBlock detail;
        private readonly PasswordBox password;
        private readonly ProgressBar progress;
        private readonly Button check = new Button();
        private readonly Button download = new Button();
        private readonly Button install = new Button();
        /// <summary>
        /// Cancelled once, on Closed; every download here passes its token, so closing the window
        /// aborts pending transfers.
        /// </summary>
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// Stays null if ReadSource threw, in which case the check button is disabled.
        /// </summary>
        private UpdateSource source;
        /// <summary>
        /// Set only by a check that found a newer version; the download button is enabled only
        /// while it is non-null.
        /// </summary>
        private SignedRelease release;
        /// <summary>
        /// The exact text the release was read from, kept so the same text can be saved next to the
        /// package.
        /// </summary>
        private string envelopeText;
        /// <summary>
        /// Folder of a verified download; the install button is enabled only while it is set, and
        /// each check or download clears it first.
        /// </summary>
        private string stage;
        private bool busy;
        private bool closed;

        /// <summary>
        /// Builds the whole layout in code, then reads the update source; any exception there shows
        /// its message and leaves the check button disabled.
        /// </summary>
        public UpdateWindow(GuardClient client)
        {
            this.client = client;
            Title = "在线升级 · 珅泽守护";
            Width = 620;
            Height = 565;
            MinWidth = 560; MinHeight = 540;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(245, 248, 254));
            FontFamily = new FontFamily("Microsoft YaHei UI");
            var panel = new StackPanel { Margin = new Thickness(30, 26, 30, 24) };
            panel.Children.Add(new TextBlock { Text = "让守护保持更新", FontSize = 26, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(28, 45, 73)), Margin = new Thickness(0, 0, 0, 8) });
            panel.Children.Add(new TextBlock { Text = "当前版本 " + UpdateSecurity.CurrentVersion + " · 仅正式安装版支持应用更新", FontSize = 13, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 0, 0, 22) });
            status = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(status);
            detail = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 10, 0, 16) };
            panel.Children.Add(detail);
            progress = new ProgressBar { Height = 8, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 0, 0, 20) };
            panel.Children.Add(progress);
            panel.Children.Add(new TextBlock { Text = "下载前输入家长密码", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
            password = new PasswordBox { Height = 36, MaxLength = 128, Padding = new Thickness(10, 5, 10, 5) };
            panel.Children.Add(password);
            panel.Children.Add(new TextBlock { Text = "需先结束课堂。应用更新时，独立更新器还会核验家长密码与管理员权限；密码不会写入文件或命令行。", FontSize = 12, Foreground = Brushes.SlateGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 20) });
            var actions = new WrapPanel();
            foreach (var button in new[] { check, download, install })
            {
                button.Padding = new Thickness(18, 10, 18, 10);
                button.Margin = new Thickness(0, 0, 12, 8);
                actions.Children.Add(button);
            }
            check.Content = "检查更新"; download.Content = "确认并更新"; install.Content = "继续安装";
            download.IsEnabled = false; install.IsEnabled = false;
            check.Click += async delegate { await CheckAsync(); };
            download.Click += async delegate { await DownloadAsync(); };
            install.Click += delegate { StartUpdater(); };
            panel.Children.Add(actions);
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Cancelling makes pending downloads end in OperationCanceledException, whose handlers
            // skip UI updates once closed is true.
            Closed += delegate { closed = true; cancellation.Cancel(); password.Clear(); };
            // Loaded fires after this constructor has read source, so the automatic check sees the
            // configuration.
            Loaded += async delegate { await CheckAsync(); };
            try
            {
                source = UpdateSecurity.ReadSource(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates.json"));
                if (!UpdateSecurity.IsConfigured(source))
                {
                    status.Text = "未配置发布源"; detail.Text = "在线升级入口已保留。正式发布地址和验签公钥准备好后随安装包配置，当前不会访问更新服务器。";
                    check.IsEnabled = false;
                }
                else { UpdateSecurity.RequireHttps(source.ManifestUrl); status.Text = "可以检查新版本"; detail.Text = "仅接受由安装包内公钥验证通过的发布清单与更新包。"; }
            }
            catch (Exception error) { status.Text = "更新配置不可用"; detail.Text = error.Message; check.IsEnabled = false; }
        }

        /// <summary>
        /// Recomputes each control from state rather than toggling it, so after a check that found
        /// nothing, release is null and download stays off.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            check.IsEnabled = !value && UpdateSecurity.IsConfigured(source);
            download.IsEnabled = !value && release != null;
            install.IsEnabled = !value && stage != null;
            password.IsEnabled = !value;
        }

        private async Task CheckAsync()
        {
            // Also stops a click from starting a second check while the Loaded check is still
            // running.
            if (busy || !UpdateSecurity.IsConfigured(source)) return;
            // Clearing release and stage first means a failed check leaves download and install
            // disabled.
            SetBusy(true); release = null; stage = null; status.Text = "正在检查签名发布清单…"; progress.IsIndeterminate = true;
            try
            {
                // The manifest is limited to MaximumEnvelopeBytes; with no progress and no file
                // path the bytes are returned in memory.
                var bytes = await UpdateSecurity.DownloadBytesAsync(source.ManifestUrl, UpdateSecurity.MaximumEnvelopeBytes, cancellation.Token, null, null);
                // The throwing UTF-8 decoder rejects invalid bytes instead of substituting them,
                // so a malformed manifest lands in the general catch.
                var text = new UTF8Encoding(false, true).GetString(bytes);
                var verified = await Task.Run(() => UpdateSecurity.VerifyEnvelope(text, source.PublicKeyXml, UpdateSecurity.CurrentVersion, false));
                if (closed) return;
                // new Version throws on a malformed string, which is shown as an error; an equal
                // version counts as current, e.g. 2.1.0 against 2.1.0.
                if (new Version(verified.Version) <= UpdateSecurity.CurrentVersion)
                { status.Text = "当前已是最新版本"; detail.Text = "发布清单签名已验证，无需重复安装。"; return; }
                envelopeText = text; release = verified;
                status.Text = "发现新版本 " + release.Version;
                // Size is in bytes, e.g. 5242880 / 1024 / 1024 shows as 5.0 MB.
                detail.Text = "新版本 " + release.Version + "，约 " + (release.Size / 1024.0 / 1024.0).ToString("0.0") + " MB。确认后自动下载、校验并打开安装流程；按提示完成管理员权限与家长验证即可。";
            }
            catch (OperationCanceledException) { if (!closed) { status.Text = "检查已取消或超时"; detail.Text = "当前安装与课堂设置没有改变。"; } }
            catch (Exception error) { if (!closed) { status.Text = "未取得可安装的新版本"; detail.Text = error.Message; } }
            finally { if (!closed) { progress.IsIndeterminate = false; SetBusy(false); } }
        }

        private async Task DownloadAsync()
        {
            if (busy || release == null) return;
            // The box is emptied at once, so any failed attempt requires typing the password
            // again.
            var secret = password.Password; password.Clear();
            // An empty password returns before SetBusy, so no state changes.
            if (string.IsNullOrEmpty(secret)) { status.Text = "请先输入家长密码"; return; }
            // launch defers StartUpdater until after finally has reset busy, because StartUpdater
            // returns early while busy is true.
            SetBusy(true); stage = null; bool launch = false;
            status.Text = "正在验证家长身份…";
            try
            {
                // The login token is then used for checkParent, and updating proceeds only when
                // that snapshot reports the service build, idle mode and no maintenance.
                var auth = await Task.Run(() => client.Send(new GuardRequest { Command = "login", Password = secret }));
                secret = null;
                if (!auth.Ok || string.IsNullOrEmpty(auth.Token)) throw new InvalidOperationException(auth.Error ?? "家长验证失败。");
                var current = await Task.Run(() => client.Send(new GuardRequest { Command = "checkParent", Token = auth.Token }));
                // The token served only this check (the updater verifies the password itself), so
                // it is logged out like every other short-lived login.
                await Task.Run(() => client.Send(new GuardRequest { Command = "logout", Token = auth.Token }));
                if (!current.Ok || current.Snapshot == null) throw new InvalidOperationException(current.Error ?? "家长身份核对失败。");
                if (!current.Snapshot.IsService) throw new InvalidOperationException("便携试用版不支持在线替换，请先使用正式安装版。");
                if (current.Snapshot.Mode != "idle" || current.Snapshot.Maintenance) throw new InvalidOperationException("请先结束课堂并解除锁定，再下载更新。");
                var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenveraStudyGuard", "Updates");
                UpdateSecurity.RejectReparseAncestors(baseDir);
                // The "N" format gives 32 hex digits without hyphens, so every attempt gets its
                // own empty folder.
                var dir = Path.Combine(baseDir, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "release.envelope.json"), envelopeText, new UTF8Encoding(false));
                status.Text = "正在下载并校验更新包…"; progress.Value = 0;
                // Progress created on the UI thread posts callbacks back to it; e.g. 2621440 of
                // 5242880 bytes sets 50, and Math.Min caps overshoot at 100.
                var report = new Progress<long>(bytes => { if (!closed) { progress.Value = Math.Min(100, 100.0 * bytes / release.Size); detail.Text = (bytes / 1024.0 / 1024.0).ToString("0.0") + " / " + (release.Size / 1024.0 / 1024.0).ToString("0.0") + " MB"; } });
                var zip = Path.Combine(dir, "release.zip");
                // The expected package size is passed as the byte limit, as the 64 KiB cap was for
                // the manifest.
                await UpdateSecurity.DownloadBytesAsync(release.Url, release.Size, cancellation.Token, report, zip);
                // Both checks run off the UI thread; if either throws, the catch shows the message
                // and stage stays null, so install stays disabled.
                await Task.Run(() => { UpdateSecurity.VerifyPackage(zip, release); UpdateSecurity.ValidateArchive(zip, true); });
                if (closed) return;
                stage = dir; progress.Value = 100;
                status.Text = "更新包校验通过";
                detail.Text = "即将请求管理员权限并进入安装流程。更新器会备份当前程序并独立验证家长密码，保留原有设置。";
                launch = true;
            }
            catch (OperationCanceledException) { if (!closed) { status.Text = "下载已取消或超时"; detail.Text = "当前程序没有改变，可以重新下载。"; } }
            catch (Exception error) { if (!closed) { status.Text = "更新未就绪"; detail.Text = error.Message; } }
            finally
            {
                // Repeats the clearing for paths that threw before the login call returned.
                secret = null;
                if (!closed) SetBusy(false);
            }
            // Runs only after finally, so busy is already false; if the window closed meanwhile,
            // nothing is launched.
            if (launch && !closed) StartUpdater();
        }

        private void StartUpdater()
        {
            // Guards both the install button and the automatic call from DownloadAsync.
            if (stage == null || busy) return;
            try
            {
                var updater = Path.Combine(UpdateSecurity.InstallDirectory, "StudyGuard.Updater.exe");
                // The updater path is checked the same way as the download folder before anything
                // is launched.
                UpdateSecurity.RejectReparseAncestors(updater);
                if (!File.Exists(updater)) throw new FileNotFoundException("正式更新器不存在，请通过安装包修复。");
                // Verb runas with UseShellExecute requests elevation, and declining the prompt
                // raises Win32Exception; the stage path is quoted so spaces inside it stay in one
                // argument, and no password is passed.
                Process.Start(new ProcessStartInfo(updater, "--stage \"" + stage + "\"") { UseShellExecute = true, Verb = "runas", WorkingDirectory = UpdateSecurity.InstallDirectory });
                status.Text = "已打开独立更新器"; detail.Text = "请在更新器窗口完成家长验证。课堂运行中会拒绝更新。";
            }
            catch (System.ComponentModel.Win32Exception) { status.Text = "未获得管理员权限"; detail.Text = "更新尚未应用，当前版本可继续使用。"; }
            catch (Exception error) { status.Text = "无法启动更新器"; detail.Text = error.Message; }
        }
    }
}
