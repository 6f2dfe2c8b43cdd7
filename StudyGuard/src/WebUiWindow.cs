/*
 * Hosts the parent panel page inside an embedded browser and relays its JSON messages to the guard
 * service, replying to each with the latest snapshot. Page messages enter through OnWebMessage,
 * pass through Handle and then a per-command method. Edits work on a cloned config and are sent
 * with the parent token, and an accepted response replaces the cached snapshot. All service
 * traffic is serialized by one semaphore shared by page commands, the two-second background
 * refresh and recovery. If the page fails to load, crashes, reports a script error or misses its
 * startup deadline, RecoverUi tears the browser down and opens a native fallback panel instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace StudyGuard
{
    /// <summary>
    /// The WebView2 parent panel.
    /// </summary>
    public sealed class WebUiWindow : Window
    {
        /// <summary>
        /// Host name mapped to the local assets folder; navigation is allowed only under this
        /// origin.
        /// </summary>
        private const string VirtualHost = "studyguard.ui";
        private const string StartPage = "https://" + VirtualHost + "/index.html";

        /// <summary>
        /// Passed to the parent dialogs, the fallback window and, by default, used to send every
        /// service request.
        /// </summary>
        private readonly GuardClient client;
        /// <summary>
        /// Sends one request and blocks until the response arrives; Send runs it on a worker
        /// thread.
        /// </summary>
        private readonly Func<GuardRequest, GuardResponse> requestSender;
        /// <summary>
        /// When set, used instead of the parent sign-in dialog to obtain an authorization.
        /// </summary>
        private readonly Func<GuardResponse> parentAuthorizer;
        /// <summary>
        /// When set, recovery runs this instead of opening the fallback window.
        /// </summary>
        private readonly Func<Task> fallbackOp;
        private WebView2 web;
        /// <summary>
        /// Background poll that pushes fresh state to the page every two seconds.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// Ticks once a second until the page reports ready, so a stuck load can be detected.
        /// </summary>
        private readonly DispatcherTimer startupTimer = new DispatcherTimer();
        /// <summary>
        /// Last service snapshot; edits clone its config and replies carry it back to the page.
        /// </summary>
        private GuardSnapshot snapshot;
        private string phoneMasked;
        private bool phoneBound;
        /// <summary>
        /// Parent session token; empty means no verified parent, and commands that change anything
        /// will prompt first.
        /// </summary>
        private string token = "";
        /// <summary>
        /// Whether the last status round trip reached the service.
        /// </summary>
        private bool connected;
        private bool closed;
        /// <summary>
        /// Prevents overlapping Refresh calls across awaits.
        /// </summary>
        private bool refreshing;
        /// <summary>
        /// Set while a session or lock command is in progress; a second one is rejected.
        /// </summary>
        private bool working;
        /// <summary>
        /// Set only when the page sends "ready"; until then state pushes are skipped and the
        /// startup deadline stays active.
        /// </summary>
        private bool ready;
        private DateTime startupDeadline;
        /// <summary>
        /// Set once recovery begins; page messages, initialization and further recovery are then
        /// ignored.
        /// </summary>
        private bool recovering;
        /// <summary>
        /// The fallback window, when open; cleared when it closes.
        /// </summary>
        private MainWindow legacy;
        private HelpWindow help;

        // Services are not thread-safe. Only one bridge command may talk to the
        // service at a time; page events and the background refresh wait here.
        private readonly SemaphoreSlim commands = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Public entry point that uses the real client for requests and the sign-in dialog for
        /// parent checks.
        /// </summary>
        public WebUiWindow(GuardClient client, GuardResponse authorization)
            : this(client, authorization, null, null)
        {
        }

        internal WebUiWindow(GuardClient client, GuardResponse authorization,
            Func<GuardRequest, GuardResponse> requestSender, Func<GuardResponse> parentAuthorizer)
            : this(client, authorization, requestSender, parentAuthorizer, null)
        {
        }

        /// <summary>
        /// The authorization from an earlier sign-in seeds the token, snapshot and connected flag
        /// so the first page reply already has data.
        /// </summary>
        internal WebUiWindow(GuardClient client, GuardResponse authorization,
            Func<GuardRequest, GuardResponse> requestSender, Func<GuardResponse> parentAuthorizer,
            Func<Task> fallbackOp)
        {
            this.client = client;
            // Defaults to a direct client.Send when no sender is supplied.
            this.requestSender = requestSender == null ? new Func<GuardRequest, GuardResponse>(r => client.Send(r)) : requestSender;
            this.parentAuthorizer = parentAuthorizer;
            this.fallbackOp = fallbackOp;
            if (authorization != null)
            {
                token = authorization.Token ?? "";
                snapshot = authorization.Snapshot;
                connected = authorization.Ok;
            }

            Title = "珅泽守护";
            Width = 1120;
            Height = 760;
            MinWidth = 960;
            MinHeight = 640;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(251, 246, 239));

            // Browser setup starts only once the window is loaded and has a handle.
            Loaded += async delegate
            {
                await Initialize();
            };
            startupTimer.Interval = TimeSpan.FromSeconds(1);
            startupTimer.Tick += async delegate
            {
                await CheckStartupDeadline(DateTime.UtcNow);
            };
            timer.Interval = TimeSpan.FromSeconds(2);
            // Takes the lock with a zero timeout, so a tick that finds a command running is
            // skipped rather than queued behind it.
            timer.Tick += async delegate
            {
                if (!await commands.WaitAsync(0)) return;
                try { await Refresh(true); }
                finally { commands.Release(); }
            };
            // Closing stops both timers, closes the fallback window and releases the browser, then
            // logs the parent session out. Failures are ignored because the window is already
            // going away.
            Closed += delegate
            {
                closed = true;
                timer.Stop();
                startupTimer.Stop();
                if (legacy != null)
                {
                    try { legacy.Close(); } catch { }
                    legacy = null;
                }
                if (web != null)
                {
                    try { web.Dispose(); } catch { }
                    web = null;
                }
                if (!string.IsNullOrEmpty(token))
                {
                    try { this.requestSender(new GuardRequest { Command = "logout", Token = token }); } catch { }
                }
            };
        }

        /// <summary>
        /// Builds the browser with a per-user profile folder, locks its settings down, maps the
        /// asset folder to the virtual host and navigates to the start page. Any exception during
        /// setup, including missing assets, ends in RecoverUi with its message.
        /// </summary>
        private async Task Initialize()
        {
            if (closed || recovering) return;
            // Gives the page fifteen seconds from this point to send "ready"; CheckStartupDeadline
            // enforces it.
            startupDeadline = DateTime.UtcNow.AddSeconds(15);
            startupTimer.Start();
            string loadError = null;
            try
            {
                web = new WebView2();
                Content = web;
                string userData = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZenveraStudyGuard", "ParentUi");
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "ui");
                // Runs before the browser environment is created, so a missing asset throws
                // immediately and goes to recovery.
                ValidateUiAssets(folder);
                var environment = await CoreWebView2Environment.CreateAsync(null, userData,
                    new CoreWebView2EnvironmentOptions(
                        "--disable-features=msEdgeSidebarV2,msEdgeShoppingAssistant"));
                // Each await can span a timeout or a window close, so later steps stop if either
                // has happened meanwhile.
                if (closed || recovering) return;
                await web.EnsureCoreWebView2Async(environment);
                if (closed || recovering) return;
                var core = web.CoreWebView2;
                core.Settings.IsWebMessageEnabled = true;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                // Do not expose host objects to the web page; it talks to the
                // window only through JSON web messages.
                core.Settings.AreHostObjectsAllowed = false;
                // Page assets are served from the install folder under the virtual host instead of
                // through file URLs.
                core.SetVirtualHostNameToFolderMapping(VirtualHost, folder,
                    CoreWebView2HostResourceAccessKind.Allow);
                core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
                {
                    // WebView2's host resource mapping is only for the packaged UI.
                    // Block every other origin, file URL and external navigation.
                    if (!e.Uri.StartsWith("https://" + VirtualHost + "/", StringComparison.OrdinalIgnoreCase))
                        e.Cancel = true;
                };
                // Marking the request handled without supplying a window means no popup opens.
                core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
                {
                    e.Handled = true;
                };
                core.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e)
                {
                    e.Cancel = true;
                };
                core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e)
                {
                    e.State = CoreWebView2PermissionState.Deny;
                };
                core.LaunchingExternalUriScheme += delegate(object s, CoreWebView2LaunchingExternalUriSchemeEventArgs e)
                {
                    e.Cancel = true;
                };
                core.WebMessageReceived += OnWebMessage;
                // A failed navigation, such as a missing start page, switches to the recovery
                // path; successful ones need nothing here.
                core.NavigationCompleted += async delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
                {
                    if (e.IsSuccess) return;
                    await RecoverUi("界面加载失败");
                };
                core.ProcessFailed += async delegate
                {
                    await RecoverUi("界面组件已停止响应");
                };
                // The background poll starts right after navigation, but its pushes wait until the
                // page has sent "ready".
                core.Navigate(StartPage);
                timer.Start();
                return;
            }
            catch (Exception ex)
            {
                loadError = ex.Message;
            }
            await RecoverUi(loadError);
        }

        /// <summary>
        /// Throws if any of the three required page files is missing from the asset folder.
        /// </summary>
        private static void ValidateUiAssets(string folder)
        {
            foreach (string file in new[] { "index.html", "app.js", "app.css" })
            {
                if (!File.Exists(Path.Combine(folder, file)))
                    throw new FileNotFoundException("界面文件缺失，请使用安装包修复。");
            }
        }

        private async Task CheckStartupDeadline(DateTime now)
        {
            // The default-value check keeps this from firing before Initialize sets a deadline.
            // Example: a deadline of T+15s is met on the first tick at or after that time, if
            // "ready" has not arrived.
            if (!ready && startupDeadline != default(DateTime) && now >= startupDeadline)
            {
                // Never leave the parent seeing an indefinite loading state.
                await RecoverUi("界面启动超时");
            }
        }

        /// <summary>
        /// Runs at most once per recovery, because the flag is set before the first await. It stops
        /// both timers and then waits for the command lock without a timeout, so a command in
        /// flight finishes before the browser is disposed.
        /// </summary>
        private async Task RecoverUi(string reason)
        {
            if (closed || recovering) return;
            // The recovery UI must also use the service bridge only after the
            // normal WebView2 bridge has stopped operating. This is usually the
            // path used when WebView2 is missing or its profile is damaged.
            recovering = true;
            ready = false;
            timer.Stop();
            startupTimer.Stop();
            // Unlike the timer, this wait blocks, so recovery always gets its turn.
            await commands.WaitAsync();
            try
            {
                if (closed) return;
                if (web != null)
                {
                    try { web.Dispose(); } catch { }
                    web = null;
                }
                // The notice is shown first so the window is never blank while the fallback opens.
                ShowRecoveryPanel();
                try
                {
                    if (fallbackOp != null) await fallbackOp();
                    else await OpenLegacy(null, null);
                    // The main window hides only when a fallback window actually opened; closing
                    // that fallback then closes this window through its Closed handler.
                    if (!closed && legacy != null) Hide();
                }
                catch
                {
                    // No UI can be opened from a broken parent installation;
                    // leave the resource-light recovery notice in place.
                    if (!closed) ShowRecoveryPanel();
                }
            }
            finally { commands.Release(); }
        }

        /// <summary>
        /// Builds a small native panel with two actions: reopen the fallback window, or open the
        /// parent release dialog. It replaces whatever content the window had.
        /// </summary>
        private void ShowRecoveryPanel()
        {
            var panel = new System.Windows.Controls.StackPanel
            {
                Margin = new Thickness(48),
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "家长界面暂时无法打开",
                FontSize = 26,
                Margin = new Thickness(0, 0, 0, 18)
            });
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "可使用简版面板管理，或验证家长身份后解除限制。也可通过安装包修复界面。",
                TextWrapping = TextWrapping.Wrap
            });
            var open = new System.Windows.Controls.Button
            {
                Content = "打开简版家长面板",
                Margin = new Thickness(0, 24, 0, 12),
                Padding = new Thickness(16)
            };
            open.Click += async delegate
            {
                if (closed) return;
                // Clearing the flag lets RecoverUi run again; OpenLegacy then activates an
                // existing fallback window or creates a new one.
                recovering = false;
                await RecoverUi(null);
            };
            panel.Children.Add(open);
            var release = new System.Windows.Controls.Button
            {
                Content = "解除限制（家长验证）",
                Padding = new Thickness(16)
            };
            // The release dialog is modal and does not take the command lock.
            release.Click += delegate
            {
                var gate = new ParentReleaseWindow(client.Send) { Owner = this };
                gate.ShowDialog();
            };
            panel.Children.Add(release);
            Content = panel;
        }

        /// <summary>
        /// Only string messages are accepted; a non-string message makes TryGetWebMessageAsString
        /// throw and is dropped.
        /// </summary>
        private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (closed || recovering) return;
            string message;
            try { message = e.TryGetWebMessageAsString(); }
            catch { return; }
            UiRequest request;
            try { request = JsonCodec.Deserialize<UiRequest>(message); }
            catch { return; }   // malformed page message; never pass it to the service
            // Messages with no command get no reply at all.
            if (request == null || string.IsNullOrEmpty(request.Command)) return;
            // The page reports its own script failure with this command, and it bypasses the
            // command queue.
            if (request.Command == "uiFailed")
            {
                await RecoverUi("界面脚本异常");
                return;
            }
            // Not awaited: each request queues on the lock by itself, and its reply is posted when
            // it finishes.
            Handle(request);
        }

        /// <summary>
        /// Waits for the command lock, runs the command, then releases the lock before posting.
        /// Every reply carries the current snapshot, connection state, version and masked phone,
        /// whatever the command. Exceptions become an error reply, but a close or recovery seen
        /// after the wait returns without posting anything.
        /// </summary>
        private async void Handle(UiRequest request)
        {
            // The reply defaults to success with the request's Id, so the page can match it to the
            // call; handlers only change what differs.
            var reply = new UiReply { Type = "reply", Id = request.Id, Ok = true };
            await commands.WaitAsync();
            try
            {
                // The window may have closed or started recovery while this request waited for the
                // lock.
                if (closed || recovering) return;
                switch (request.Command)
                {
                    case "refresh":
                        await Refresh(false);
                        break;
                    case "startClass":
                    case "endClass":
                    case "lock":
                    case "unlock":
                        await RunParentCommand(request, reply);
                        break;
                    case "setFlag":
                        await SetFlag(request, reply);
                        break;
                    case "setChoice":
                        await SetChoice(request, reply);
                        break;
                    case "usageQuery":
                        await QueryUsage(request, reply);
                        break;
                    case "changePassword":
                        await ChangePassword(reply);
                        break;
                    case "scanApps":
                        await ScanApps(reply);
                        break;
                    case "pickExe":
                        PickExecutable(reply);
                        break;
                    case "saveApp":
                        await SaveApp(request, reply);
                        break;
                    case "saveSite":
                        await SaveSite(request, reply);
                        break;
                    case "removeApp":
                    case "removeSite":
                    case "removeSchedule":
                        await RemoveRule(request, reply);
                        break;
                    case "saveSchedule":
                        await SaveSchedule(request, reply);
                        break;
                    case "checkUpdate":
                        await OpenLegacy("旧版面板已打开，请在「设置 → 版本与维护」中检查更新。", reply);
                        break;
                    case "openLegacy":
                        await OpenLegacy("旧版面板已打开，低频设置仍在其中。", reply);
                        break;
                    // This handshake ends the startup deadline and loads fresh state, and from
                    // then on the timer may push state.
                    case "ready":
                        ready = true;
                        startupTimer.Stop();
                        await Refresh(false);
                        reply.Notice = null;
                        break;
                    // Keeps a single help window; a second request brings the existing one to the
                    // front.
                    case "openHelp":
                        if (help == null)
                        {
                            help = new HelpWindow { Owner = this };
                            help.Closed += delegate { help = null; };
                            help.Show();
                        }
                        else
                        {
                            help.Activate();
                        }
                        break;
                    case "openUninstall":
                        OpenUninstall(reply);
                        break;
                    default:
                        reply.Ok = false;
                        reply.Error = "界面请求无法识别。";
                        break;
                }
            }
            catch (Exception ex)
            {
                reply.Ok = false;
                reply.Error = "操作未完成：" + ex.Message;
            }
            finally { commands.Release(); }
            // Set after the command so the page sees any snapshot change the command caused.
            reply.Snapshot = snapshot;
            reply.Connected = connected;
            reply.Version = ProductVersion();
            reply.PhoneMasked = phoneMasked;
            reply.PhoneBound = phoneBound;
            Post(reply);
        }

        /// <summary>
        /// Starts the setup program with an uninstall argument and reports whether it launched.
        /// </summary>
        private void OpenUninstall(UiReply reply)
        {
            // The setup executable hosts the uninstall wizard. This bridge must
            // not delete files itself; it only starts that flow.
            string setup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StudyGuard.Setup.exe");
            if (!File.Exists(setup))
            {
                reply.Ok = false;
                reply.Error = "找不到卸载程序，请使用安装包中的修复与卸载工具。";
                return;
            }
            try
            {
                // Shell execute launches the program as its own process, which this window does
                // not wait for.
                Process.Start(new ProcessStartInfo(setup, "--uninstall") { UseShellExecute = true });
                reply.Notice = "卸载程序已打开，请在新窗口中输入家长密码继续。";
            }
            catch (Exception ex)
            {
                reply.Ok = false;
                reply.Error = "卸载程序未能打开：" + ex.Message;
            }
        }

        /// <summary>
        /// Handles starting and ending a session and locking and unlocking. It verifies the parent,
        /// runs the start checks only for startClass, then sends the command and refreshes if the
        /// service accepts it.
        /// </summary>
        private async Task RunParentCommand(UiRequest request, UiReply reply)
        {
            if (working)
            {
                reply.Ok = false;
                reply.Error = "上一步还在处理，请稍候。";
                return;
            }
            working = true;
            try
            {
                if (!await EnsureParent())
                {
                    reply.Ok = false;
                    reply.Error = "需要家长验证后才能继续。";
                    return;
                }
                if (request.Command == "startClass" && !await ReadyToStart(request, reply)) return;
                // A negative minute count on startClass means an open-ended session. Example: -1
                // is sent as Minutes 0 with Permanent true, 45 stays 45, and -5 on any other
                // command becomes 0.
                bool permanent = request.Command == "startClass" && request.Minutes < 0;
                var data = new GuardRequest
                {
                    Command = request.Command,
                    Token = token,
                    Minutes = permanent ? 0 : Math.Max(0, request.Minutes),
                    Permanent = permanent
                };
                // On a rejection Accept writes the service error into the reply and the refresh is
                // skipped.
                var response = await Send(data);
                if (!Accept(response, reply)) return;
                await Refresh(false);
            }
            finally { working = false; }
        }

        /// <summary>
        /// Returns true only when the start checks pass, either because an allowed program exists
        /// or because the parent confirmed. Error-level check results go back to the page in
        /// reply.Checks, and lower levels do not block.
        /// </summary>
        private async Task<bool> ReadyToStart(UiRequest request, UiReply reply)
        {
            // Runs while the command lock is held, so no application or website
            // rule can change between these checks and START.
            GuardConfig config;
            if (snapshot == null || snapshot.Config == null)
            {
                reply.Ok = false;
                reply.Error = "尚未取得当前设置，请稍候重试。";
                return false;
            }
            // The checks run on a copy, so the worker thread never reads the live snapshot.
            config = CloneConfig(reply);
            if (config == null) return false;

            List<ClassroomCheck> checks;
            // Runs off the UI thread; a thrown exception becomes an error reply rather than a
            // start.
            try { checks = await Task.Run(() => ClassroomChecks.Inspect(config)); }
            catch (Exception ex)
            {
                reply.Ok = false;
                reply.Error = "课前检查未能完成：" + ex.Message;
                return false;
            }
            var errors = checks.Where(c => c.Level == "error").ToList();
            if (errors.Count > 0)
            {
                reply.Ok = false;
                reply.Error = "请先处理课前检查中的问题，再开始学习。";
                reply.Checks = errors.Select(c => new UiCheck
                {
                    Level = c.Level, Name = c.Name, Message = c.Message
                }).ToList();
                return false;
            }

            // Counts only apps that are enabled and whose expiry has not passed.
            bool anyAllowance = config.Apps.Any(a => a.Enabled &&
                PolicyRules.IsNotExpired(a.ExpiresUtc));
            // Setting Confirm with Ok false asks the page to show the warning and resend the same
            // request with Confirmed set.
            if (!anyAllowance && !request.Confirmed)
            {
                reply.Ok = false;
                reply.Confirm = "还没有添加任何允许的软件。\n\n开始学习后，除了学习浏览器以外，这台电脑上正在运行的其它程序都会被关闭，包括 Chrome、Edge 和正在编辑的文档。请先保存工作。\n\n建议先到「允许使用」添加需要的软件，再开始。";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets one named boolean in a cloned config and saves it. The page sends the value in
        /// Minutes, so any non-zero number means on; unknown names are refused.
        /// </summary>
        private async Task SetFlag(UiRequest request, UiReply reply)
        {
            if (!await EnsureParent())
            {
                reply.Ok = false;
                reply.Error = "需要家长验证后才能修改设置。";
                return;
            }
            var config = CloneConfig(reply);
            if (config == null) return;
            bool on = request.Minutes != 0;
            switch (request.Value)
            {
                case "MonitorVideo": config.MonitorVideo = on; break;
                case "MonitorGames": config.MonitorGames = on; break;
                case "MonitorAI": config.MonitorAI = on; break;
                case "ExternalBrowserControl": config.ExternalBrowserControl = on; break;
                case "AutoClassOnStartup": config.AutoClassOnStartup = on; break;
                case "PermanentClassOnStartup": config.PermanentClassOnStartup = on; break;
                case "WarningEnabled": config.WarningEnabled = on; break;
                case "QuietAlerts": config.QuietAlerts = on; break;
                // SMS can be turned on only when a phone is bound or the snapshot shows a
                // registered parent; turning it off is always accepted.
                case "SmsEnabled":
                    if (on && !phoneBound &&
                        (snapshot == null || !snapshot.ParentRegistered))
                    {
                        reply.Ok = false;
                        reply.Error = "请先完成家长手机号注册，再开启短信通知。";
                        return;
                    }
                    config.SmsEnabled = on;
                    break;
                case "CloudVisionEnabled":
                    config.CloudVisionEnabled = on;
                    break;
                default:
                    reply.Ok = false;
                    reply.Error = "这一项设置需要在旧版面板中修改。";
                    return;
            }
            await Save(config, reply, "设置已保存。");
        }

        /// <summary>
        /// AfterClassMode is the only choice edited here, and its value is limited to idle, study
        /// or locked.
        /// </summary>
        private async Task SetChoice(UiRequest request, UiReply reply)
        {
            if (!await EnsureParent())
            {
                reply.Ok = false;
                reply.Error = "需要家长验证后才能修改设置。";
                return;
            }
            var config = CloneConfig(reply);
            if (config == null) return;
            if (request.Value == "AfterClassMode")
            {
                if (request.Name != "idle" && request.Name != "study" && request.Name != "locked")
                {
                    reply.Ok = false;
                    reply.Error = "到期安排无效。";
                    return;
                }
                config.AfterClassMode = request.Name;
            }
            else
            {
                reply.Ok = false;
                reply.Error = "这一项设置需要在旧版面板中修改。";
                return;
            }
            await Save(config, reply, "到期安排已保存。");
        }

        /// <summary>
        /// Lists installed programs for the allow-list picker. It marks each one already allowed by
        /// comparing paths with the cached snapshot, ignoring case.
        /// </summary>
        private async Task ScanApps(UiReply reply)
        {
            if (!await EnsureParent())
            {
                reply.Ok = false;
                reply.Error = "需要家长验证后才能浏览本机软件。";
                return;
            }
            // Shortcut resolution may touch slow or unavailable shell objects,
            // so the scan runs off the UI thread.
            ApplicationScan scan;
            try { scan = await Task.Run(() => ApplicationCatalog.Scan()); }
            catch (Exception ex)
            {
                reply.Ok = false;
                reply.Error = "读取本机软件清单失败：" + ex.Message;
                return;
            }
            // Only rules with a path are collected, so an empty path never matches.
            var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (snapshot != null && snapshot.Config != null && snapshot.Config.Apps != null)
            {
                foreach (var rule in snapshot.Config.Apps)
                    if (!string.IsNullOrEmpty(rule.Path)) allowed.Add(rule.Path);
            }
            var result = new List<UiInstalledApp>();
            foreach (var app in scan.Applications)
            {
                if (app == null || string.IsNullOrEmpty(app.ExePath)) continue;
                result.Add(new UiInstalledApp
                {
                    Name = app.Name,
                    Path = app.ExePath,
                    Publisher = app.Publisher,
                    Origin = app.Origin,
                    Added = allowed.Contains(app.ExePath)
                });
                // The list stops at 400 entries to keep the page message bounded.
                if (result.Count >= 400) break;
            }
            reply.Apps = result;
            reply.UnreadableSources = scan.UnreadableSources;
        }

        private void PickExecutable(UiReply reply)
        {
            var dialog = new OpenFileDialog
            {
                Title = "选择学习软件的主程序",
                Filter = "应用程序 (*.exe)|*.exe",
                CheckFileExists = true
            };
            // Cancelling returns Ok false with no error text, so the page can stay quiet.
            if (dialog.ShowDialog(this) != true)
            {
                reply.Ok = false;
                reply.Error = null;      // ordinary cancel, no message
                return;
            }
            reply.PickedPath = dialog.FileName;
            reply.PickedName = Path.GetFileNameWithoutExtension(dialog.FileName);
        }

        /// <summary>
        /// Converts the page's expiry minutes to the rule's stored value. Example: -1 keeps the
        /// current value, 0 gives null (no expiry), and 30 gives the UTC time thirty minutes from
        /// now in round-trip ISO format.
        /// </summary>
        private static string Expiry(int minutes, string current)
        {
            if (minutes < 0) return current;          // keep existing on edit
            if (minutes == 0) return null;            // permanent
            return DateTime.UtcNow.AddMinutes(minutes).ToString("o");
        }

        /// <summary>
        /// Adds or edits an allowed program in a cloned config. An empty Value means add, otherwise
        /// Value is the Id of the rule to edit. The rule is checked against the monitoring
        /// categories and, for adds only, against duplicate paths before Save sends it.
        /// </summary>
        private async Task SaveApp(UiRequest request, UiReply reply)
        {
            if (!await EnsureParent())
            {
                reply.Ok = false;
                reply.Error = "需要家长验证后才能修改允许清单。";
                return;
            }
            var config = CloneConfig(reply);
            if (config == null) return;
            string name = (request.Name ?? "").Trim();
            string path = (request.Path ?? "").Trim();
            if (name.Length == 0 || path.Length == 0)
            {
                reply.Ok = false;
                reply.Error = "请填写软件名称并选择主程序。";
                return;
            }
            bool add = string.IsNullOrEmpty(request.Value);
            AppRule item;
            if (add)
            {
                item = new AppRule { Id = Guid.NewGuid().ToString("N") };
            }
            else
            {
                // The rule may have been removed elsewhere since the page last refreshed.
                item = config.Apps.FirstOrDefault(a => a.Id == request.Value);
                if (item == null)
                {
                    reply.Ok = false;
                    reply.Error = "这条规则已被移除，请刷新后重试。";
                    return;
                }
            }
            // The old expiry is captured before the item is overwritten, because Expiry keeps it
            // when the page sends a negative value.
            string current = add ? null : item.ExpiresUtc;
            item.Name = name;
            item.Path = path;
            // Any kind other than meeting or compiler is stored as custom.
            item.Kind = request.Kind == "meeting" ? "meeting"
                      : request.Kind == "compiler" ? "compiler" : "custom";
            item.Enabled = request.Enabled;
            // The stored hash is cleared on every save.
            item.Sha256 = "";
            item.ExpiresUtc = Expiry(request.Expiry, current);
            // An enabled program that a monitoring category would block is refused; the error
            // names that category.
            if (item.Enabled && MonitorRules.BlocksApp(item.Path, config))
            {
                reply.Ok = false;
                reply.Error = "此软件受「" + MonitorRules.Label(MonitorRules.ClassifyApp(item.Path)) +
                              "」限制，请先在「设置 → 限制内容」核对。";
                return;
            }
            // The duplicate check runs only on adds and compares paths ignoring case.
            if (add && config.Apps.Any(a => string.Equals(a.Path, item.Path,
                StringComparison.OrdinalIgnoreCase)))
            {
                reply.Ok = false;
                reply.Error = "此程序已在允许清单中，请编辑已有条目。";
                return;
            }
            if (add) config.Apps.Add(item);
            await Save(config, reply, add ? "软件已加入允许清单。" : "软件规则已保存。");
        }

        /// <summary>
        /// Works like SaveApp for websites: add when Value is empty, otherwise edit the rule with
        /// that Id. The host is the only required field.
        /// </summary>
        private async Task SaveSite(UiRequest request, UiReply reply)
        {
            if (!await EnsureParent())
            {
                reply.Ok = false;
                reply.Error = "需要家长验证后才能修改允许清单。";
                return;
            }
            var config = CloneConfig(reply);
            if (config == null) return;
            string host = (request.Host ?? "").Trim();
            string name = (request.Name ?? "").Trim();
            if (host.Length == 0)
            {
                reply.Ok = false;
                reply.Error = "请填写域名，例如 gespoj.com。";
                return;
            }
            bool add = string.IsNullOrEmpty(request.Value);
            SiteRule item;
            if (add)
            {
                item = new SiteRule { Id = Guid.NewGuid().ToString("N") };
            }
            else
            {
                item = config.Sites.FirstOrDefault(s => s.Id == request.Value);
                if (item == null)
                {
                    reply.Ok = false;
                    reply.Error = "这条规则已被移除，请刷新后重试。";
                    return;
                }
            }
            string current = add ? null : item.ExpiresUtc;
            // With no display name, the host itself is used as the name.
            item.Name = name.Length == 0 ? host : name;
            item.Host = host;
            item.IncludeSubdomains = request.Subdomains;
            item.AllowMedia = request.Media;
            item.Enabled = request.Enabled;
            item.ExpiresUtc = Expiry(request.Expiry, current);
            // The host is checked as an https address against the monitoring categories.
            if (item.Enabled && MonitorRules.BlocksSite("https://" + item.Host, config))
            {
                reply.Ok = false;
                reply.Error = "此网站受「" + MonitorRules.Label(MonitorRules.ClassifySite(item.Host)) +
                              "」限制，请先在「设置 → 限制内容」核对。";
                return;
            }
            if (add) config.Sites.Add(item);
            await Save(config, reply, add ? "网站已加入允许清单。" : "网站规则已保存。");
        }

        /// <summary>
        /// Opens the password dialog after verifying the parent. The dialog returns a new session
        /// token, which replaces the old one before the refresh.
        /// </summary>
        private async Task ChangePassword(UiReply reply)
        {
            if (!await EnsureParent())
            {
                reply.Ok = false;
                reply.Error = "需要家长验证后才能修改密码。";
                return;
            }
            var dialog = new PasswordChangeWindow(client.Send) { Owner = this };
            bool? result = dialog.ShowDialog();
            if (result != true)
            {
                reply.Ok = false;
                reply.Error = null;
                return;
            }
            token = dialog.Token ?? "";
            await Refresh(false);
            reply.Notice = "家长密码已修改，其它设备上的家长会话已退出。";
        }

        /// <summary>
        /// Adds or edits a schedule entry. Name and Days must be non-empty here, and Save runs the
        /// config validator before anything is sent.
        /// </summary>
        private async Task SaveSchedule(UiRequest request, UiReply reply)
        {
            if (!await EnsureParent())
            {
                reply.Ok = false;
                reply.Error = "需要家长验证后才能修改学习计划。";
                return;
            }
            var config = CloneConfig(reply);
            if (config == null) return;
            string name = (request.Name ?? "").Trim();
            if (name.Length == 0)
            {
                reply.Ok = false;
                reply.Error = "请填写这节课的名称。";
                return;
            }
            if (string.IsNullOrEmpty(request.Days))
            {
                reply.Ok = false;
                reply.Error = "请至少选择一天。";
                return;
            }

            bool add = string.IsNullOrEmpty(request.Value);
            ScheduleRule item;
            if (add)
            {
                // The cap of forty applies only to new entries, so existing ones can still be
                // edited at the limit.
                if (config.Schedules.Count >= 40)
                {
                    reply.Ok = false;
                    reply.Error = "最多只能添加 40 节课表。";
                    return;
                }
                item = new ScheduleRule { Id = Guid.NewGuid().ToString("N") };
            }
            else
            {
                item = config.Schedules.FirstOrDefault(s => s.Id == request.Value);
                if (item == null)
                {
                    reply.Ok = false;
                    reply.Error = "这节课表已被删除，请刷新后重试。";
                    return;
                }
            }
            item.Name = name;
            item.Days = request.Days;
            item.Start = request.Start;
            item.End = request.End;
            item.Enabled = request.Enabled;
            if (add) config.Schedules.Add(item);
            await Save(config, reply, add ? "课表已添加。" : "课表已保存。");
        }

        /// <summary>
        /// Removes a site, schedule or app by Id from a cloned config and saves the result.
        /// </summary>
        private async Task RemoveRule(UiRequest request, UiReply reply)
        {
            if (!await EnsureParent())
            {
                reply.Ok = false;
                reply.Error = "需要家长验证后才能修改允许清单。";
                return;
            }
            var config = CloneConfig(reply);
            if (config == null) return;
            // The command picks the list; any command other than the site or schedule removals
            // falls through to apps.
            int removed = request.Command == "removeSite"
                ? config.Sites.RemoveAll(s => s.Id == request.Value)
                : request.Command == "removeSchedule"
                ? config.Schedules.RemoveAll(s => s.Id == request.Value)
                : config.Apps.RemoveAll(a => a.Id == request.Value);
            // Zero removed means the Id is already gone, so nothing is sent.
            if (removed == 0)
            {
                reply.Ok = false;
                reply.Error = "这一项已经不在清单中。";
                return;
            }
            await Save(config, reply, request.Command == "removeSite" ? "网站已移除。" :
                request.Command == "removeSchedule" ? "这节课表已删除。" :
                "软件已移除；原软件不会被卸载。");
        }

        /// <summary>
        /// Returns a deep copy of the cached config made by a JSON round trip. Edits stay out of
        /// the snapshot until the service accepts them and a response replaces it; it returns null
        /// with the reply filled when there is nothing to copy or the copy fails.
        /// </summary>
        private GuardConfig CloneConfig(UiReply reply)
        {
            if (snapshot == null || snapshot.Config == null)
            {
                reply.Ok = false;
                reply.Error = "尚未取得当前设置，请稍候重试。";
                return null;
            }
            try { return JsonCodec.Deserialize<GuardConfig>(JsonCodec.Serialize(snapshot.Config)); }
            catch
            {
                reply.Ok = false;
                reply.Error = "当前设置无法复制，请刷新后重试。";
                return null;
            }
        }

        /// <summary>
        /// Prunes cloud-check entries, validates locally, sends the config with the parent token
        /// and refreshes if it is accepted. Every edit command ends here.
        /// </summary>
        private async Task Save(GuardConfig config, UiReply reply, string notice)
        {
            // Cloud checks only apply to allowed programs that are not meetings.
            if (config.CloudVisionAppIds != null)
            {
                // Keeps only Ids that still name a non-meeting app. Example: with Ids [a, b],
                // where a was deleted and b is a meeting, the list empties, and if browser checks
                // are off cloud vision is turned off.
                int before = config.CloudVisionAppIds.Count;
                config.CloudVisionAppIds.RemoveAll(id => !config.Apps.Any(a => a.Id == id && a.Kind != "meeting"));
                if (before > 0 && config.CloudVisionAppIds.Count == 0 && !config.CloudVisionBrowser)
                    config.CloudVisionEnabled = false;
            }
            // Validation is cheap and local; do not bother the service for an
            // obviously malformed rule.
            string invalid = PolicyRules.ValidateConfig(config);
            // The validator returns null for a valid config, otherwise a message the parent can
            // read.
            if (invalid != null)
            {
                reply.Ok = false;
                reply.Error = invalid;
                return;
            }
            var response = await Send(new GuardRequest
            {
                Command = "saveConfig", Token = token, Config = config
            });
            if (!Accept(response, reply)) return;
            reply.Notice = notice;
            await Refresh(false);
        }

        private async Task QueryUsage(UiRequest request, UiReply reply)
        {
            if (!await EnsureParent())
            {
                reply.Ok = false;
                reply.Error = "需要家长验证后才能查看使用记录。";
                return;
            }
            // Fetches one page of fifty records; a negative offset is raised to 0.
            var response = await Send(new GuardRequest
            {
                Command = "usageQuery", Token = token,
                Value = request.Value,
                Minutes = request.Minutes,
                Offset = Math.Max(0, request.Offset),
                Limit = 50
            });
            // Usage data is copied even when the service reports an error.
            reply.Usage = response.Usage;
            if (!response.Ok)
            {
                reply.Ok = false;
                reply.Error = response.Error;
            }
        }

        /// <summary>
        /// Turns a service response into the reply and returns whether it succeeded. Any snapshot
        /// in the response is cached even on failure.
        /// </summary>
        private bool Accept(GuardResponse response, UiReply reply)
        {
            if (response == null)
            {
                reply.Ok = false;
                reply.Error = "后台没有响应。";
                return false;
            }
            if (response.Snapshot != null)
            {
                snapshot = response.Snapshot;
                connected = true;
            }
            if (!response.Ok)
            {
                reply.Ok = false;
                reply.Error = response.Error;
                // An error that mentions parent verification drops the token, so the next command
                // asks the parent to sign in again.
                if (!string.IsNullOrEmpty(response.Error) && response.Error.Contains("家长验证"))
                    token = "";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when a verified parent token is available. An existing token is first
        /// checked with a status call; when it is missing or rejected, the injected authorizer or
        /// the modal sign-in dialog supplies a new one.
        /// </summary>
        private async Task<bool> EnsureParent()
        {
            if (!string.IsNullOrEmpty(token))
            {
                var status = await Send(new GuardRequest { Command = "status", Token = token });
                if (status.Ok)
                {
                    if (status.Snapshot != null)
                    {
                        snapshot = status.Snapshot;
                        connected = true;
                    }
                    return true;
                }
                // A rejected token is discarded before the parent is prompted.
                token = "";
            }
            GuardResponse authorization;
            if (parentAuthorizer != null)
            {
                authorization = parentAuthorizer();
            }
            else
            {
                var gate = new ParentGateWindow(client.Send) { Owner = this };
                bool? result = gate.ShowDialog();
                // Closing or cancelling the dialog means not authorized.
                if (result != true) return false;
                authorization = gate.Authorization;
            }
            if (authorization == null || !authorization.Ok) return false;
            token = authorization.Token ?? "";
            if (authorization.Snapshot != null)
            {
                snapshot = authorization.Snapshot;
                connected = true;
            }
            // An authorization that succeeded but carries no token still counts as not verified.
            return !string.IsNullOrEmpty(token);
        }

        /// <summary>
        /// The blocking sender runs on a worker thread; the await resumes on the UI thread, so
        /// callers can update window state afterwards.
        /// </summary>
        private async Task<GuardResponse> Send(GuardRequest request)
        {
            return await Task.Run(() => requestSender(request));
        }

        /// <summary>
        /// Polls status, with the token when there is one, and the SMS account info, then updates
        /// the cache. With push set and the page ready, it also posts a "state" message. Any
        /// exception just marks the window disconnected.
        /// </summary>
        private async Task Refresh(bool push)
        {
            // Re-entry is refused while a refresh is still awaiting.
            if (refreshing || closed) return;
            refreshing = true;
            try
            {
                GuardResponse response;
                try
                {
                    response = string.IsNullOrEmpty(token)
                        ? await Send(new GuardRequest { Command = "status" })
                        : await Send(new GuardRequest { Command = "status", Token = token });
                    if (closed) return;
                    // A rejected token means the session expired, so the token is dropped and
                    // status is requested again without it.
                    if (!response.Ok && !string.IsNullOrEmpty(token))
                    {
                        // A read-only status fallback lets us stop showing the
                        // editable cached view when the parent session expires.
                        token = "";
                        response = await Send(new GuardRequest { Command = "status" });
                        if (closed) return;
                    }
                    // A failed status clears the connected flag but keeps the last snapshot.
                    connected = response.Ok;
                    if (response.Ok && response.Snapshot != null) snapshot = response.Snapshot;

                    // Phone is account-level (not part of the snapshot), so query
                    // it read-only on the same poll; SMS on/off comes in the snapshot.
                    var sms = await Send(new GuardRequest { Command = "smsInfo" });
                    if (closed) return;
                    // Phone fields update only when the info parses; bad JSON leaves the previous
                    // values.
                    if (sms.Ok && !string.IsNullOrEmpty(sms.Value))
                    {
                        try
                        {
                            var info = JsonCodec.Deserialize<SmsAccountInfo>(sms.Value);
                            phoneBound = info.Bound;
                            phoneMasked = info.MaskedPhone;
                        }
                        catch { }
                    }

                    // Pushes are skipped before "ready", when the page could not yet handle them.
                    if (push && ready)
                    {
                        Post(new UiReply
                        {
                            Type = "state", Ok = true, Connected = connected,
                            Snapshot = snapshot, Version = ProductVersion(),
                            PhoneMasked = phoneMasked, PhoneBound = phoneBound
                        });
                    }
                }
                catch { connected = false; }
            }
            finally { refreshing = false; }
        }

        /// <summary>
        /// Sends a reply to the page as a JSON string; it does nothing once the window is closed or
        /// the browser is gone, and ignores failures.
        /// </summary>
        private void Post(UiReply reply)
        {
            if (closed || web == null || web.CoreWebView2 == null) return;
            try { web.CoreWebView2.PostWebMessageAsString(JsonCodec.Serialize(reply)); }
            catch { }
        }

        /// <summary>
        /// Opens or activates the fallback window and writes the notice into the reply when there
        /// is one. A valid token is checked first and handed over, so the parent is not asked to
        /// sign in again there.
        /// </summary>
        private async Task OpenLegacy(string notice, UiReply reply)
        {
            // Only one fallback window exists; a second request just brings it forward.
            if (legacy != null)
            {
                legacy.Activate();
                if (reply != null) reply.Notice = notice;
                return;
            }
            GuardResponse authorization = null;
            if (!string.IsNullOrEmpty(token))
            {
                // A rejected token is dropped, and the fallback window then opens without
                // authorization.
                var status = await Send(new GuardRequest { Command = "checkParent", Token = token });
                if (status.Ok)
                {
                    if (status.Snapshot != null)
                    {
                        snapshot = status.Snapshot;
                        connected = true;
                    }
                    authorization = new GuardResponse
                    {
                        Ok = true, Token = token, Snapshot = status.Snapshot ?? snapshot
                    };
                }
                else token = "";
            }
            // Reuse an already authorized session where possible without
            // exposing its token to the web page.
            legacy = new MainWindow(client, false);
            if (authorization != null) legacy.UseParentAuthorization(authorization);
            // The window may have closed during the token check; the new fallback window is closed
            // again rather than left open without an owner.
            if (closed)
            {
                legacy.Close();
                legacy = null;
                return;
            }
            // During recovery this window is hidden, so closing the fallback window closes it as
            // well.
            legacy.Closed += delegate { legacy = null; if (recovering && !closed) Close(); };
            legacy.Show();
            legacy.Activate();
            if (reply != null) reply.Notice = notice;
        }

        private static string ProductVersion()
        {
            return typeof(WebUiWindow).Assembly.GetName().Version.ToString(3);
        }
    }
}
