/*
 * The presence check during a class with the camera on. The page assets/presence.html runs the
 * camera in a WebView2 and posts one result a second: present, absent or unavailable. The window
 * polls the guard's status every two seconds and lets the page run only while
 * DesktopSafety.CanUseCamera holds; otherwise the camera is released and nothing is counted. After
 * AbsenceSeconds without the student it reports presence_absent and warns as WarningMode says; the
 * next present result reports presence_returned. A camera that cannot be used is reported once as
 * camera_unavailable until the student is seen again, and never counts as absence.
 */
using System;
using System.IO;
using System.Speech.Synthesis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace StudyGuard
{
    public sealed class PresenceWindow : Window
    {
        private const string VirtualHost = "studyguard.presence";
        private readonly GuardClient client;
        private readonly WebView2 web = new WebView2();
        private readonly TextBlock status = new TextBlock { FontSize = 13, Foreground = Brushes.SlateGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(18, 0, 18, 10) };
        private readonly TextBlock warning = new TextBlock { FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(18, 0, 18, 10) };
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        private GuardSnapshot state;
        /// <summary>
        /// running is what the page was last told; pageReady is set once the page has loaded, and
        /// the current running value is sent to it then.
        /// </summary>
        private bool polling, closed, running, pageReady;
        private bool absentReported, unavailableReported;
        private DateTime? absentSince;
        private SpeechSynthesizer voice;

        public PresenceWindow(GuardClient client)
        {
            this.client = client;
            Title = "在座检测 · 珅泽守护";
            Width = 520;
            Height = 470;
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(244, 247, 252));
            FontFamily = new FontFamily("Microsoft YaHei UI");

            var panel = new DockPanel();
            var heading = new TextBlock { Text = "在座检测", FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(18, 14, 18, 6) };
            DockPanel.SetDock(heading, Dock.Top);
            panel.Children.Add(heading);
            status.Text = "正在读取后台状态…";
            DockPanel.SetDock(status, Dock.Top);
            panel.Children.Add(status);
            DockPanel.SetDock(warning, Dock.Top);
            panel.Children.Add(warning);
            panel.Children.Add(web);
            Content = panel;

            Loaded += async (s, e) => await Initialize();
            timer.Tick += async (s, e) => await Refresh();
            timer.Start();
            Closed += (s, e) =>
            {
                closed = true;
                timer.Stop();
                web.Dispose();
                if (voice != null) voice.Dispose();
            };
        }

        private async Task Initialize()
        {
            try
            {
                await Refresh();
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenveraStudyGuard", "Presence");
                // The experimental web platform features bring the page its FaceDetector.
                var environment = await CoreWebView2Environment.CreateAsync(null, folder, new CoreWebView2EnvironmentOptions("--enable-experimental-web-platform-features"));
                if (closed) return;
                await web.EnsureCoreWebView2Async(environment);
                if (closed) return;
                var core = web.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.IsWebMessageEnabled = true;
                core.SetVirtualHostNameToFolderMapping(VirtualHost, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets"), CoreWebView2HostResourceAccessKind.Allow);
                // Only the packaged page loads, and it gets the camera and nothing else.
                core.NavigationStarting += (s, e) => { if (!e.Uri.Equals("https://" + VirtualHost + "/presence.html", StringComparison.OrdinalIgnoreCase)) e.Cancel = true; };
                core.NewWindowRequested += (s, e) => e.Handled = true;
                core.DownloadStarting += (s, e) => e.Cancel = true;
                core.PermissionRequested += (s, e) => e.State = e.PermissionKind == CoreWebView2PermissionKind.Camera ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                core.WebMessageReceived += (s, e) => OnResult(e.TryGetWebMessageAsString());
                core.NavigationCompleted += (s, e) =>
                {
                    if (!e.IsSuccess) { status.Text = "在座检测页面无法加载，请使用家长修复工具。"; return; }
                    pageReady = true;
                    Tell();
                };
                core.ProcessFailed += (s, e) => status.Text = "检测组件异常，请关闭此窗口后重开。";
                core.Navigate("https://" + VirtualHost + "/presence.html");
            }
            catch (Exception ex)
            {
                status.Text = "在座检测无法启动：" + ex.Message + "。请检查 Microsoft Edge WebView2 Runtime。";
                Report("camera_unavailable", "在座检测组件无法启动");
            }
        }

        /// <summary>
        /// A failed status reply pauses the check like any other state in which the camera may not
        /// be used.
        /// </summary>
        private async Task Refresh()
        {
            if (polling || closed) return;
            polling = true;
            try
            {
                GuardResponse response = await Task.Run(() => client.Send(new GuardRequest { Command = "status" }));
                if (closed) return;
                state = response.Ok ? response.Snapshot : null;
                bool wanted = DesktopSafety.CanUseCamera(state, DateTime.UtcNow);
                if (wanted != running) { running = wanted; Tell(); }
                if (!running)
                {
                    absentSince = null;
                    warning.Text = "";
                    Topmost = false;
                    status.Text = state == null ? "后台状态待确认，在座检测暂停。" : "当前不在课堂中或摄像头检测已关闭，在座提醒暂停，摄像头已释放。";
                }
                else status.Text = "课堂中 · 在座检测进行中 · 不录制、不上传画面、不采集麦克风";
            }
            catch { }
            finally { polling = false; }
        }

        private void Tell()
        {
            if (pageReady && !closed) web.CoreWebView2.PostWebMessageAsString(running ? "run" : "stop");
        }

        private void OnResult(string message)
        {
            // Results that arrive after a stop are left out.
            if (!running || closed || message == null) return;
            string[] parts = message.Split(new[] { '|' }, 2);
            string detail = parts.Length > 1 ? parts[1] : "";
            if (parts[0] == "present")
            {
                absentSince = null;
                unavailableReported = false;
                if (absentReported)
                {
                    absentReported = false;
                    warning.Text = "";
                    Topmost = false;
                    Report("presence_returned", "重新检测到学生在座");
                }
            }
            else if (parts[0] == "absent")
            {
                DateTime now = DateTime.UtcNow;
                if (absentSince == null) absentSince = now;
                int seconds = state.Config.AbsenceSeconds;
                if (!absentReported && now - absentSince.Value >= TimeSpan.FromSeconds(seconds))
                {
                    absentReported = true;
                    Report("presence_absent", "连续 " + seconds + " 秒未检测到在座");
                    Warn(state.Config);
                }
            }
            else if (parts[0] == "unavailable")
            {
                // Darkness, a covered lens or a busy camera says nothing about the student.
                absentSince = null;
                if (!unavailableReported)
                {
                    unavailableReported = true;
                    Report("camera_unavailable", detail);
                }
            }
        }

        /// <summary>
        /// "visual" brings this window to the front with the message; "tts" also speaks it at the
        /// configured volume, held to 0–85; "silent" or warnings switched off only record.
        /// </summary>
        private void Warn(GuardConfig config)
        {
            if (!config.WarningEnabled || config.WarningMode == "silent") return;
            warning.Text = "请回到座位，继续学习。";
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Topmost = true;
            Activate();
            if (config.WarningMode != "tts") return;
            try
            {
                if (voice == null) { voice = new SpeechSynthesizer(); voice.SetOutputToDefaultAudioDevice(); }
                voice.Volume = DesktopSafety.SpeechVolume(config.WarningVolume);
                voice.SpeakAsync("请回到座位，继续学习。");
            }
            catch { }
        }

        private void Report(string kind, string detail)
        {
            Task.Run(() =>
            {
                try { client.Send(new GuardRequest { Command = "report", Event = new GuardEvent { Kind = kind, Target = "在座检测", Detail = detail, Outcome = "recorded" } }); }
                catch { }
            });
        }
    }
}
