/*
 * Builds a fixed-size modal dialog entirely in code and walks a parent through signing in with a
 * local password or an SMS code, registering a phone number, and setting a first password. All
 * backend work goes through the injected request delegate, which runs on the thread pool; SMS
 * start and finish requests return a job id that Poll checks until it is no longer pending. The
 * flags ready, busy, initialized, bound, the two challenge flags and settingPassword are the
 * shared state: handlers change them and then call UpdateControls, which recomputes every
 * control's enabled and visible state. The flow starts with a status and smsInfo query on Loaded
 * and ends in Complete, which stores Authorization and closes the dialog with a true result. Any
 * token that was obtained but not used, including one that arrives after the window closed, is
 * passed to QueueSignOut.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace StudyGuard
{
    /// <summary>
    /// Owners read Authorization after ShowDialog returns true; it stays null when the dialog is
    /// closed any other way.
    /// </summary>
    public sealed class ParentGateWindow : Window
    {
        private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(26, 48, 62));
        private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(0, 118, 109));
        private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(93, 113, 125));

        /// <summary>
        /// Synchronous backend call. It is invoked on the thread pool, either through Send or
        /// directly by QueueSignOut, so the UI thread never blocks on it.
        /// </summary>
        private readonly Func<GuardRequest, GuardResponse> send;
        private readonly PasswordBox password;
        private readonly PasswordBox confirm;
        private readonly PasswordBox registrationPassword;
        private readonly PasswordBox registrationConfirm;
        private readonly PasswordBox smsCode;
        private readonly PasswordBox registrationCode;
        private readonly TextBox phone;
        private readonly TextBox accountPhone;
        private readonly TextBox smsLoginPhone;
        private readonly StackPanel smsLoginPhonePane;
        private readonly StackPanel registrationPhoneField;
        private readonly TextBlock smsHint;
        private readonly TextBlock info;
        private readonly TextBlock passwordHint;
        private readonly TextBlock smsPhone;
        private readonly TextBlock registrationHint;
        private readonly TextBlock registrationReady;
        private readonly TextBlock boundHint;
        private readonly PasswordBox firstPassword;
        private readonly PasswordBox firstConfirm;
        private readonly StackPanel initialPasswordPane;
        private readonly Button setupSubmit;
        private readonly Button setupReverify;
        private readonly StackPanel confirmation;
        private readonly StackPanel registrationConfirmation;
        private readonly StackPanel passwordPane;
        private readonly StackPanel smsPane;
        private readonly StackPanel registrationPane;
        private readonly StackPanel registrationPasswordPane;
        private readonly StackPanel registrationPhonePane;
        private readonly StackPanel registrationVerifiedPane;
        private readonly Button submit;
        private readonly Button registrationAuthorize;
        private readonly Button smsSend;
        private readonly Button registrationSend;
        private readonly Button smsSubmit;
        private readonly Button registrationSubmit;
        private readonly Button registrationReset;
        /// <summary>
        /// Three tab buttons, indexed as in SelectTab: 0 password login, 1 SMS login, 2
        /// registration.
        /// </summary>
        private readonly Button[] tabs;
        private readonly UniformGrid tabsPanel;
        /// <summary>
        /// Ticks once a second while the resend countdown runs, so both "send code" buttons show
        /// the remaining seconds.
        /// </summary>
        private readonly DispatcherTimer cooldown;
        /// <summary>
        /// True when the backend reports that a parent password already exists on this computer.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// True when a parent phone is bound. InitializeAccess, AcceptSms, ResumeSmsLogin and
        /// Complete overwrite it from backend answers.
        /// </summary>
        private bool bound;
        /// <summary>
        /// Set once the initial status and smsInfo reads succeed. Until then every input stays
        /// disabled.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Set while a request is in flight. Entry points return early when it is set, so a double
        /// click or Enter press cannot start a second request.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set by the Closed handler. Async continuations check it so they stop touching the UI and
        /// hand any token to QueueSignOut instead.
        /// </summary>
        private bool closed;
        /// <summary>
        /// Set only after an SMS start reports "challenge". It unlocks the code box and submit
        /// button on the matching tab.
        /// </summary>
        private bool smsChallenge;
        private bool registrationChallenge;
        /// <summary>
        /// Set while the first-password pane is shown. SelectTab refuses to switch, and every other
        /// pane stays collapsed.
        /// </summary>
        private bool settingPassword;
        /// <summary>
        /// Records whether the SMS-login tab's last send used the registration commands (no phone
        /// bound). VerifySms then finishes with the same command family.
        /// </summary>
        private bool smsLoginUsesRegistration;
        /// <summary>
        /// Token from a local-password check or an unfinished SMS login. It authorises
        /// smsRegisterStart/Finish and completeRegistration and is logged out when discarded.
        /// </summary>
        private string registrationToken;
        /// <summary>
        /// Most recent fire-and-forget logout. ResetRegistration awaits it so the old token is gone
        /// before the UI is unlocked.
        /// </summary>
        private Task logoutPending = Task.FromResult(0);
        /// <summary>
        /// UTC time before which no new code may be requested. Its default lies in the past, so
        /// sending is allowed until the first successful start.
        /// </summary>
        private DateTime nextSendUtc;

        public GuardResponse Authorization { get; private set; }

        /// <summary>
        /// The window is built without XAML. The constructor creates every control first, then
        /// wires handlers, and only then selects tab 0; it runs before `ready` is set, so the
        /// "connecting" message stays visible.
        /// </summary>
        internal ParentGateWindow(Func<GuardRequest, GuardResponse> requestSender)
        {
            send = requestSender;
            Title = "珅泽守护";
            Topmost = true;
            Width = 480;
            Height = 650;
            const double MinimumHeight = 420;
            var work = SystemParameters.WorkArea;
            // Keeps the window 40 px inside the work area but never below 420. For example, a 1040
            // px work area gives a MaxHeight of 1000, and a 400 px work area still gives 420; the
            // ScrollViewer handles any overflow.
            MaxHeight = Math.Max(MinimumHeight, work.Height - 40);
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            FontSize = 14;
            Foreground = Ink;
            Background = Brushes.White;

            // The 128-character limit matches the upper bound that SetInitialPassword checks.
            password = SecretBox(128);
            confirm = SecretBox(128);
            registrationPassword = SecretBox(128);
            registrationConfirm = SecretBox(128);
            // Six characters, the same as the six-digit pattern that VerifySms requires.
            smsCode = SecretBox(6);
            registrationCode = SecretBox(6);
            phone = PhoneBox();
            accountPhone = PhoneBox();
            smsLoginPhone = PhoneBox();
            smsLoginPhonePane = new StackPanel();
            registrationPhoneField = new StackPanel();
            smsHint = Hint("");
            info = Hint("正在连接后台…");
            passwordHint = Hint("本机密码可在没有网络时使用。");
            smsPhone = Hint("正在读取绑定状态…");
            registrationHint = Hint("第 1 步 · 家长短信注册\n填写家长手机号，验证收到的短信后再设置家长密码。");
            registrationReady = Hint("已验证本机家长身份");
            boundHint = Hint("");
            firstPassword = SecretBox(128);
            firstConfirm = SecretBox(128);
            initialPasswordPane = new StackPanel();
            setupSubmit = ActionButton("设置密码并开始使用");
            setupReverify = LinkButton("重新短信验证");
            confirmation = new StackPanel();
            registrationConfirmation = new StackPanel();
            passwordPane = new StackPanel();
            smsPane = new StackPanel();
            registrationPane = new StackPanel();
            registrationPasswordPane = new StackPanel();
            registrationPhonePane = new StackPanel();
            registrationVerifiedPane = new StackPanel();
            submit = ActionButton("验证并打开家长面板");
            registrationAuthorize = ActionButton("验证本机家长密码");
            smsSend = ActionButton("获取验证码");
            registrationSend = ActionButton("获取验证码");
            smsSubmit = ActionButton("登录家长面板");
            registrationSubmit = ActionButton("验证并完成家长注册");
            registrationReset = LinkButton("重新验证本机密码");
            tabs = new Button[3];
            tabsPanel = new UniformGrid { Columns = 3, Margin = new Thickness(0, 24, 0, 8) };
            cooldown = new DispatcherTimer();

            var stack = new StackPanel { Margin = new Thickness(36, 30, 36, 18) };
            stack.Children.Add(new Border
            {
                Width = 54, Height = 54, CornerRadius = new CornerRadius(16), Background = Accent,
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "守", FontSize = 29, FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });
            stack.Children.Add(new TextBlock
            {
                Text = "珅泽守护", FontSize = 26, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 3)
            });
            var subtitle = Hint("登录家长账号，安心管理学习");
            subtitle.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(subtitle);

            string[] names = { "账号密码登录", "验证码登录", "注册账号" };
            for (int i = 0; i < tabs.Length; i++)
            {
                // The loop variable is copied into a local so each Click lambda captures its own
                // index. Without the copy every tab would see the final value of i.
                int tab = i;
                tabs[i] = LinkButton(names[i]);
                tabs[i].Name = "ParentLoginTab" + i;
                tabs[i].FontSize = 13;
                tabs[i].Padding = new Thickness(5, 10, 5, 10);
                tabs[i].Margin = new Thickness(i == 0 ? 0 : 3, 0, 0, 0);
                tabs[i].Click += (s, a) => SelectTab(tab);
                tabsPanel.Children.Add(tabs[i]);
            }
            stack.Children.Add(tabsPanel);

            AddField(passwordPane, "账号（家长手机号）", accountPhone);
            AddField(passwordPane, "密码", password);
            passwordHint.Margin = new Thickness(0, 10, 0, 0);
            passwordHint.FontSize = 12;
            passwordPane.Children.Add(passwordHint);
            passwordPane.Children.Add(confirmation);
            submit.Margin = new Thickness(0, 22, 0, 0);
            submit.Click += async (sender, args) => await Authenticate(false);
            passwordPane.Children.Add(submit);

            AddField(smsLoginPhonePane, "家长手机号", smsLoginPhone);
            smsPane.Children.Add(smsLoginPhonePane);
            smsPhone.Margin = new Thickness(0, 16, 0, 0);
            smsPhone.FontSize = 17;
            smsPhone.Foreground = Ink;
            smsPane.Children.Add(smsPhone);
            smsHint.Margin = new Thickness(0, 10, 0, 0);
            smsHint.FontSize = 12;
            smsPane.Children.Add(smsHint);
            AddCodeRow(smsPane, smsCode, smsSend);
            smsSend.Click += async (sender, args) => await RequestSms(false);
            smsSubmit.Margin = new Thickness(0, 22, 0, 0);
            smsSubmit.Click += async (sender, args) => await VerifySms(false);
            smsPane.Children.Add(smsSubmit);

            registrationHint.FontSize = 12;
            registrationHint.Margin = new Thickness(0, 10, 0, 0);
            registrationPane.Children.Add(registrationHint);
            AddField(registrationPhoneField, "家长手机号", phone);
            registrationPane.Children.Add(registrationPhoneField);
            AddField(registrationPasswordPane, "原家长密码", registrationPassword);
            registrationPasswordPane.Children.Add(registrationConfirmation);
            registrationAuthorize.Margin = new Thickness(0, 18, 0, 0);
            registrationAuthorize.Click += async (sender, args) => await Authenticate(true);
            // Starts collapsed and is never made visible by UpdateControls. The old-password check
            // is reached by pressing Enter in that box, or through RequestSms when sending a
            // registration code.
            registrationAuthorize.Visibility = Visibility.Collapsed;
            registrationPasswordPane.Children.Add(registrationAuthorize);
            registrationPane.Children.Add(registrationPasswordPane);
            registrationVerifiedPane.Children.Add(registrationReady);
            registrationReset.HorizontalAlignment = HorizontalAlignment.Left;
            registrationReset.Margin = new Thickness(0, 5, 0, 0);
            // Drops the verified registration token (logging it out) and returns the registration
            // tab to the old-password step.
            registrationReset.Click += async (sender, args) =>
            {
                await ResetRegistration();
                SetInfo("请重新验证原家长密码。", false);
            };
            registrationVerifiedPane.Children.Add(registrationReset);
            registrationPane.Children.Add(registrationVerifiedPane);
            // A code already sent belongs to the old number. Editing the phone cancels the
            // challenge and wipes the typed code, so a code can't be verified against a different
            // number.
            phone.TextChanged += (sender, args) =>
            {
                if (registrationChallenge)
                {
                    registrationChallenge = false;
                    registrationCode.Clear();
                    SetInfo("手机号已修改，请重新获取验证码。", false);
                    UpdateControls();
                }
            };
            // Only matters when no phone is bound. With a bound phone the field is hidden and the
            // code always goes to the bound number.
            smsLoginPhone.TextChanged += (sender, args) =>
            {
                if (smsChallenge && !bound)
                {
                    smsChallenge = false;
                    smsCode.Clear();
                    SetInfo("手机号已修改，请重新获取验证码。", false);
                    UpdateControls();
                }
            };
            AddCodeRow(registrationPhonePane, registrationCode, registrationSend);
            registrationSend.Click += async (sender, args) => await RequestSms(true);
            registrationSubmit.Margin = new Thickness(0, 20, 0, 0);
            registrationSubmit.Click += async (sender, args) => await VerifySms(true);
            registrationPhonePane.Children.Add(registrationSubmit);
            registrationPane.Children.Add(registrationPhonePane);
            registrationPane.Children.Add(boundHint);
            var returnToPassword = LinkButton("返回登录");
            returnToPassword.Margin = new Thickness(0, 12, 0, 0);
            returnToPassword.Click += (sender, args) => SelectTab(0);
            // The Tag stores the "back to login" button so UpdateControls can show or hide it
            // together with boundHint.
            boundHint.Tag = returnToPassword;
            registrationPane.Children.Add(returnToPassword);

            initialPasswordPane.Children.Add(new TextBlock
            {
                Text = "设置家长密码", FontSize = 20, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 14, 0, 0)
            });
            initialPasswordPane.Children.Add(SpacingHint("手机号已验证。设置此电脑的家长密码后即可登录。"));
            AddField(initialPasswordPane, "密码（至少 8 位）", firstPassword);
            AddField(initialPasswordPane, "确认密码", firstConfirm);
            // Replaces the label given in the constructor call above.
            setupSubmit.Content = "完成并登录";
            setupSubmit.Margin = new Thickness(0, 22, 0, 0);
            setupSubmit.Click += async (sender, args) => await SetInitialPassword();
            initialPasswordPane.Children.Add(setupSubmit);
            setupReverify.Margin = new Thickness(0, 8, 0, 0);
            setupReverify.Click += async (sender, args) => await ReverifyForPassword();
            initialPasswordPane.Children.Add(setupReverify);
            stack.Children.Add(passwordPane);
            stack.Children.Add(smsPane);
            stack.Children.Add(registrationPane);
            stack.Children.Add(initialPasswordPane);
            info.Margin = new Thickness(0, 12, 0, 0);
            info.MinHeight = 22;
            info.FontSize = 12;
            stack.Children.Add(info);

            var helpPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 0)
            };
            var repair = LinkButton("修复软件");
            repair.FontSize = 12;
            // Starts the setup executable from the application's base directory with the repair
            // switch. Any failure to launch only shows an error line.
            repair.Click += (sender, args) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo(
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StudyGuard.Setup.exe"), "--repair")
                    { UseShellExecute = true });
                }
                catch { SetInfo("修复工具暂时无法打开，请检查安装是否完整。", true); }
            };
            helpPanel.Children.Add(repair);
            var help = LinkButton("使用帮助");
            help.FontSize = 12;
            help.Click += (sender, args) => new HelpWindow { Owner = this }.ShowDialog();
            helpPanel.Children.Add(help);
            stack.Children.Add(helpPanel);
            var note = SpacingHint("家长账号与 gespoj 学生账号分开使用");
            note.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(note);
            Content = new ScrollViewer
            {
                Content = stack,
                Background = Background,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            cooldown.Interval = TimeSpan.FromSeconds(1);
            // Refreshes the countdown labels each second and stops the timer once the resend
            // deadline has passed.
            cooldown.Tick += (sender, args) =>
            {
                UpdateControls();
                if (nextSendUtc <= DateTime.UtcNow) cooldown.Stop();
            };
            SelectTab(0);
            UpdateControls();
            // Enter in each secret box runs the same action as its button. Handled stops the key
            // from reaching the default handling.
            password.KeyDown += async (sender, args) =>
            {
                if (args.Key == Key.Return) { args.Handled = true; await Authenticate(false); }
            };
            confirm.KeyDown += async (sender, args) =>
            {
                if (args.Key == Key.Return) { args.Handled = true; await Authenticate(false); }
            };
            registrationPassword.KeyDown += async (sender, args) =>
            {
                if (args.Key == Key.Return) { args.Handled = true; await Authenticate(true); }
            };
            registrationConfirm.KeyDown += async (sender, args) =>
            {
                if (args.Key == Key.Return) { args.Handled = true; await Authenticate(true); }
            };
            smsCode.KeyDown += async (sender, args) =>
            {
                if (args.Key == Key.Return) { args.Handled = true; await VerifySms(false); }
            };
            registrationCode.KeyDown += async (sender, args) =>
            {
                if (args.Key == Key.Return) { args.Handled = true; await VerifySms(true); }
            };
            firstConfirm.KeyDown += async (sender, args) =>
            {
                if (args.Key == Key.Return) { args.Handled = true; await SetInitialPassword(); }
            };
            // Backend state is read only after the window is shown, so the "connecting" hint is
            // visible while it loads.
            Loaded += async (sender, args) => await InitializeAccess();
            // Runs after the dialog has closed. It marks the window closed, clears every secret
            // and phone box, and logs out any unused registration token when no authorization was
            // produced. The second argument forces a logout request even without a token when the
            // state was read and no parent password exists yet.
            Closed += (sender, args) =>
            {
                closed = true;
                cooldown.Stop();
                string pending = registrationToken;
                registrationToken = null;
                password.Clear(); confirm.Clear();
                registrationPassword.Clear(); registrationConfirm.Clear();
                firstPassword.Clear(); firstConfirm.Clear();
                smsCode.Clear(); registrationCode.Clear();
                phone.Clear(); accountPhone.Clear(); smsLoginPhone.Clear();
                if (Authorization == null) QueueSignOut(pending, ready && !initialized);
            };
        }

        /// <summary>
        /// MaxLength 11 matches the 11-digit mobile pattern that Authenticate and RequestSms check.
        /// </summary>
        private static TextBox PhoneBox()
        {
            return new TextBox
            {
                Height = 44,
                Padding = new Thickness(12, 9, 12, 9),
                MaxLength = 11,
                FontSize = 16,
                VerticalContentAlignment = VerticalAlignment.Center
            };
        }

        private static PasswordBox SecretBox(int maximum)
        {
            return new PasswordBox
            {
                Height = 44,
                Padding = new Thickness(12, 9, 12, 9),
                MaxLength = maximum,
                FontSize = 16
            };
        }

        private static TextBlock Hint(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = Muted,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 22
            };
        }

        private static TextBlock SpacingHint(string text)
        {
            var hint = Hint(text);
            hint.Margin = new Thickness(0, 12, 0, 0);
            hint.FontSize = 12;
            return hint;
        }

        private static Button ActionButton(string text)
        {
            var button = LinkButton(text);
            button.Background = Accent;
            button.Foreground = Brushes.White;
            button.FontWeight = FontWeights.SemiBold;
            button.Padding = new Thickness(13, 12, 13, 12);
            return button;
        }

        /// <summary>
        /// Replaces the default button chrome with a rounded Border whose Background and Padding
        /// are template-bound to the button's own. Triggers dim it to 0.45 opacity when disabled
        /// and 0.82 on hover; ActionButton reuses this and only recolours it.
        /// </summary>
        private static Button LinkButton(string text)
        {
            var button = new Button
            {
                Content = text,
                Background = Brushes.Transparent,
                Foreground = Accent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(7, 7, 7, 7),
                Cursor = Cursors.Hand
            };
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            border.SetValue(Border.BackgroundProperty,
                new TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.PaddingProperty,
                new TemplateBindingExtension(Button.PaddingProperty));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);
            var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
            template.Triggers.Add(disabled);
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.82));
            template.Triggers.Add(hover);
            button.Template = template;
            return button;
        }

        private static void AddField(StackPanel panel, string label, Control input)
        {
            panel.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 8) });
            panel.Children.Add(input);
        }

        /// <summary>
        /// Lays out the code box in a stretching column next to a fixed 142 px column for the send
        /// button. The caller still wires the button's click.
        /// </summary>
        private static void AddCodeRow(StackPanel panel, PasswordBox code, Button button)
        {
            panel.Children.Add(new TextBlock { Text = "短信验证码（6 位数字）", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 8) });
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(142) });
            code.Margin = new Thickness(0, 0, 10, 0);
            grid.Children.Add(code);
            Grid.SetColumn(button, 1);
            button.Height = 44;
            button.Padding = new Thickness(8);
            grid.Children.Add(button);
            panel.Children.Add(grid);
        }

        /// <summary>
        /// Moves the blocking delegate onto the thread pool. Awaiting the task resumes on the UI
        /// dispatcher, so callers can update controls right after the await.
        /// </summary>
        private Task<GuardResponse> Send(GuardRequest request)
        {
            return Task.Run(() => send(request));
        }

        /// <summary>
        /// Reads the snapshot (initialized, registered) and then the SMS binding, which overrides
        /// `bound`. Any failure leaves `ready` false, so every control stays disabled and only the
        /// error line changes.
        /// </summary>
        private async Task InitializeAccess()
        {
            try
            {
                var status = await Send(new GuardRequest { Command = "status" });
                if (closed) return;
                if (status == null || !status.Ok || status.Snapshot == null)
                {
                    // A null status falls through SetInfo's null default to the generic "backend
                    // not responding" text.
                    SetInfo(status == null ? null : status.Error, true);
                    return;
                }
                initialized = status.Snapshot.Initialized;
                bound = status.Snapshot.ParentRegistered;
                var binding = await Send(new GuardRequest { Command = "smsInfo" });
                if (closed) return;
                if (binding == null || !binding.Ok || string.IsNullOrEmpty(binding.Value))
                {
                    SetInfo("暂时无法读取家长手机状态，请关闭后重试。", true);
                    return;
                }
                var account = JsonCodec.Deserialize<SmsAccountInfo>(binding.Value);
                if (account == null)
                {
                    SetInfo("暂时无法读取家长手机状态，请关闭后重试。", true);
                    return;
                }
                bound = account.Bound;
                smsPhone.Text = account.Bound ? "家长手机  " + account.MaskedPhone : "这台电脑尚未绑定家长手机";
                ready = true;
                // Starting tab: bound and initialized gives password login (0); bound but no
                // password gives SMS login (1) to finish setup; unbound with a password gives
                // registration (2) to bind a phone; neither gives password login, whose submit
                // redirects to SMS.
                SelectTab(account.Bound ? (initialized ? 0 : 1) : (initialized ? 2 : 0));
                if (account.Bound && initialized) accountPhone.Focus();
                else if (initialized) phone.Focus();
                else accountPhone.Focus();
                UpdateControls();
            }
            catch
            {
                SetInfo("后台暂时没有响应，请使用下方恢复工具。", true);
            }
        }

        /// <summary>
        /// Ignored while a request runs or the first password is being set. Every switch clears all
        /// secret and code boxes, so no typed secret survives a tab change, but it leaves the
        /// challenge flags alone.
        /// </summary>
        private void SelectTab(int index)
        {
            if (busy || settingPassword) return;
            passwordPane.Visibility = !settingPassword && index == 0 ? Visibility.Visible : Visibility.Collapsed;
            smsPane.Visibility = !settingPassword && index == 1 ? Visibility.Visible : Visibility.Collapsed;
            registrationPane.Visibility = !settingPassword && index == 2 ? Visibility.Visible : Visibility.Collapsed;
            for (int i = 0; i < tabs.Length; i++)
            {
                tabs[i].Background = i == index ? Accent : Brushes.Transparent;
                tabs[i].Foreground = i == index ? Brushes.White : Muted;
            }
            password.Clear();
            confirm.Clear();
            registrationPassword.Clear();
            registrationConfirm.Clear();
            smsCode.Clear();
            registrationCode.Clear();
            // Clears the info line only after the backend state is known, so startup and error
            // messages are not wiped before then.
            if (ready) SetInfo("", false);
            UpdateControls();
        }

        /// <summary>
        /// Single place that derives every control's state from the flags. Every flag change must
        /// be followed by a call here, or buttons keep their stale enabled state.
        /// </summary>
        private void UpdateControls()
        {
            bool enabled = ready && !busy;
            bool verifiedRegistration = !string.IsNullOrEmpty(registrationToken);
            confirmation.Visibility = registrationConfirmation.Visibility = Visibility.Collapsed;
            submit.Content = "登录";
            registrationAuthorize.Content = "验证原家长密码";
            registrationSubmit.Content = "注册并继续";
            // Reuses the masked number by stripping the prefix that InitializeAccess and
            // ResumeSmsLogin put in front of it.
            passwordHint.Text = bound
                ? "已绑定账号：" + smsPhone.Text.Replace("家长手机  ", "") + " · 支持离线登录"
                : "此电脑首次登录请先验证手机号，再设置本机密码。";
            registrationHint.Text = initialized ? "验证原家长密码后，将手机号绑定到此电脑。" : "短信验证成功后，设置家长密码即可使用。";
            tabsPanel.Visibility = settingPassword ? Visibility.Collapsed : Visibility.Visible;
            for (int i = 0; i < tabs.Length; i++)
                tabs[i].IsEnabled = enabled && !settingPassword;
            accountPhone.IsEnabled = password.IsEnabled = submit.IsEnabled = enabled && !settingPassword;
            // The old-password step exists only when a password is set but no phone is bound.
            // Before the token is obtained it shows the password box; afterwards it shows the
            // "verified" line with the reset link.
            registrationPassword.IsEnabled = registrationAuthorize.IsEnabled = enabled && initialized && !bound;
            registrationPasswordPane.Visibility = initialized && !bound && !verifiedRegistration
                ? Visibility.Visible : Visibility.Collapsed;
            registrationVerifiedPane.Visibility = initialized && !bound && verifiedRegistration
                ? Visibility.Visible : Visibility.Collapsed;
            registrationPhonePane.Visibility = registrationPhoneField.Visibility =
                bound ? Visibility.Collapsed : Visibility.Visible;
            registrationHint.Visibility = bound || (initialized && verifiedRegistration)
                ? Visibility.Collapsed : Visibility.Visible;
            boundHint.Visibility = bound ? Visibility.Visible : Visibility.Collapsed;
            ((Button)boundHint.Tag).Visibility = bound ? Visibility.Visible : Visibility.Collapsed;
            boundHint.Text = initialized ? "此电脑已绑定家长账号，请返回登录。" : "手机号已验证，请用验证码登录后继续设置密码。";
            phone.IsEnabled = enabled && !bound;
            smsLoginPhonePane.Visibility = bound ? Visibility.Collapsed : Visibility.Visible;
            smsPhone.Visibility = bound ? Visibility.Visible : Visibility.Collapsed;
            smsLoginPhone.IsEnabled = enabled && !bound;
            smsHint.Text = bound ? "验证码将发送到已绑定的家长手机。" : "在此电脑首次登录需短信验证；已有账号会绑定此电脑。";
            registrationReset.IsEnabled = enabled;
            // Rounds the remaining time up to whole seconds and clamps it at zero. For example,
            // 12.3 s left gives 13, so the button reads "13 秒后重发"; a deadline in the past gives 0
            // and restores the normal label.
            int remaining = Math.Max(0, (int)Math.Ceiling((nextSendUtc - DateTime.UtcNow).TotalSeconds));
            string cooldownLabel = remaining > 0 ? remaining + " 秒后重发" : "获取验证码";
            registrationSend.Content = cooldownLabel;
            smsSend.Content = cooldownLabel;
            smsSend.IsEnabled = enabled && !settingPassword && remaining == 0;
            registrationSend.IsEnabled = enabled && !bound && remaining == 0;
            smsCode.IsEnabled = smsSubmit.IsEnabled = enabled && !settingPassword && smsChallenge;
            // With a password already set, registration codes can only be verified after the old
            // password produced a token. On a fresh computer no token is needed.
            registrationCode.IsEnabled = registrationSubmit.IsEnabled =
                enabled && !bound && (!initialized || verifiedRegistration) && registrationChallenge;
            smsSubmit.Content = "登录";
            initialPasswordPane.Visibility = settingPassword ? Visibility.Visible : Visibility.Collapsed;
            // When the first-password pane is shown, all three tab panes are hidden regardless of
            // what SelectTab chose.
            if (settingPassword)
            {
                passwordPane.Visibility = smsPane.Visibility = registrationPane.Visibility = Visibility.Collapsed;
            }
            firstPassword.IsEnabled = firstConfirm.IsEnabled = setupSubmit.IsEnabled = enabled && settingPassword;
            setupReverify.IsEnabled = enabled && settingPassword;
        }

        /// <summary>
        /// A null message shows the generic "backend not responding" text, and an empty one
        /// collapses the line. Calls after close are ignored because the controls are gone.
        /// </summary>
        private void SetInfo(string message, bool error)
        {
            if (closed) return;
            info.Text = message ?? "后台暂时没有响应，请稍后重试。";
            info.Visibility = info.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            info.Foreground = error ? new SolidColorBrush(Color.FromRgb(167, 57, 46)) : Muted;
        }

        /// <summary>
        /// Sends logout in the background and swallows any failure, since nothing on screen depends
        /// on the result. With no token the call is skipped unless cancelFresh is set, in which
        /// case logout is sent with a null token.
        /// </summary>
        private void QueueSignOut(string token, bool cancelFresh = false)
        {
            if (string.IsNullOrEmpty(token) && !cancelFresh) return;
            logoutPending = Task.Run(() =>
            {
                try
                {
                    send(new GuardRequest { Command = "logout", Token = token });
                }
                catch { }
            });
        }

        /// <summary>
        /// Forgets the registration token and challenge, clears the related boxes, and waits for
        /// the logout of the old token before unlocking. The finally block guarantees `busy` is
        /// cleared even if the wait throws.
        /// </summary>
        private async Task ResetRegistration()
        {
            if (busy) return;
            busy = true;
            string pending = registrationToken;
            registrationToken = null;
            registrationChallenge = false;
            registrationPassword.Clear();
            registrationConfirm.Clear();
            registrationCode.Clear();
            UpdateControls();
            QueueSignOut(pending);
            try
            {
                await logoutPending;
            }
            finally
            {
                busy = false;
                if (!closed) UpdateControls();
            }
        }

        /// <summary>
        /// Leaves the first-password pane: discards the token through ResetRegistration, clears
        /// both new-password boxes, and returns to the SMS tab so a fresh code can be requested.
        /// </summary>
        private async Task ReverifyForPassword()
        {
            if (busy) return;
            await ResetRegistration();
            if (closed) return;
            settingPassword = false;
            smsChallenge = false;
            smsLoginUsesRegistration = false;
            firstPassword.Clear(); firstConfirm.Clear();
            SelectTab(1);
        }

        /// <summary>
        /// Accepts a response only if it carries a token and a snapshot that is both initialized
        /// and parent-registered; anything else keeps the dialog open with an error. Setting
        /// DialogResult closes a window shown with ShowDialog, hence the IsVisible guard.
        /// </summary>
        private void Complete(GuardResponse response)
        {
            if (closed)
            {
                if (response != null) QueueSignOut(response.Token);
                return;
            }
            if (response == null || !response.Ok || string.IsNullOrEmpty(response.Token)
                || response.Snapshot == null || !response.Snapshot.Initialized
                || !response.Snapshot.ParentRegistered)
            {
                SetInfo("请完成短信注册并设置家长密码后再使用。", true);
                return;
            }
            bound = true;
            initialized = true;
            registrationToken = null;
            Authorization = response;
            if (IsVisible) DialogResult = true;
        }

        /// <summary>
        /// An SMS token for a computer without a password is not final. It becomes the registration
        /// token and switches to the first-password pane, and completeRegistration later exchanges
        /// it. Initialized responses go straight to Complete.
        /// </summary>
        private void AcceptSms(GuardResponse response)
        {
            if (closed)
            {
                if (response != null) QueueSignOut(response.Token);
                return;
            }
            if (response == null || !response.Ok || string.IsNullOrEmpty(response.Token)
                || response.Snapshot == null)
            {
                SetInfo(response == null ? null : response.Error, true);
                return;
            }
            if (!response.Snapshot.Initialized)
            {
                initialized = false;
                bound = true;
                settingPassword = true;
                registrationToken = response.Token;
                smsChallenge = registrationChallenge = false;
                firstPassword.Clear(); firstConfirm.Clear();
                SetInfo("", false);
                UpdateControls();
                firstPassword.Focus();
                return;
            }
            Complete(response);
        }

        /// <summary>
        /// Handles a "loginRequired" answer. The phone is now registered but this flow cannot
        /// continue, so the binding is re-read, the SMS-login tab is shown for the bound phone, and
        /// the user must request a new code.
        /// </summary>
        private async Task ResumeSmsLogin()
        {
            var binding = await Send(new GuardRequest { Command = "smsInfo" });
            if (closed) return;
            var account = binding != null && binding.Ok && !string.IsNullOrEmpty(binding.Value)
                ? JsonCodec.Deserialize<SmsAccountInfo>(binding.Value) : null;
            if (account == null || !account.Bound)
            {
                SetInfo("注册状态暂时无法确认，请关闭后重新打开。", true);
                return;
            }
            bound = true;
            initialized = !account.PasswordRequired;
            settingPassword = false;
            registrationToken = null;
            smsLoginUsesRegistration = false;
            smsPhone.Text = "家长手机  " + account.MaskedPhone;
            // SelectTab refuses to run while busy, and this method runs inside a busy request. The
            // flag is lifted only around the switch and then restored, so the caller's finally
            // block still controls it.
            bool keepBusy = busy;
            busy = false;
            SelectTab(1);
            busy = keepBusy;
            SetInfo("手机注册已完成，请获取新的短信验证码，验证后继续设置密码。", false);
        }

        private async Task SetInitialPassword()
        {
            // Valid only on the first-password pane with an SMS token in hand and no existing
            // password.
            if (busy || !ready || !settingPassword || initialized || string.IsNullOrEmpty(registrationToken)) return;
            string next = firstPassword.Password;
            // Accepts 8 to 128 characters, matching input. For example, "abc12345" typed twice
            // passes, while a 7-character entry or two different strings are rejected without
            // clearing the boxes.
            if (next.Length < 8 || next.Length > 128 || next != firstConfirm.Password)
            {
                SetInfo("两次密码需一致，且为 8 至 128 个字符。", true);
                return;
            }
            firstPassword.Clear();
            firstConfirm.Clear();
            busy = true;
            UpdateControls();
            SetInfo("正在保存家长密码…", false);
            try
            {
                var request = new GuardRequest
                {
                    Command = "completeRegistration",
                    Token = registrationToken,
                    NewPassword = next
                };
                next = null;
                GuardResponse response;
                // The plaintext is removed from the request object as soon as the send finishes,
                // even if the send throws.
                try { response = await Send(request); } finally { request.NewPassword = null; }
                if (closed)
                {
                    if (response != null) QueueSignOut(response.Token);
                    return;
                }
                if (response == null || !response.Ok)
                {
                    SetInfo(response == null ? null : response.Error, true);
                    return;
                }
                // Complete still checks the snapshot, so a successful response that is not yet
                // initialized and registered leaves the dialog open with an error.
                Complete(response);
            }
            catch
            {
                // On an exception the token may or may not have been used. The message sends the
                // user back to re-verify by SMS rather than retrying.
                SetInfo("密码设置结果暂时无法确认。请重新短信验证后继续。", true);
            }
            finally
            {
                next = null;
                busy = false;
                if (!closed) UpdateControls();
            }
        }

        /// <summary>
        /// Checks a local password. With registration false it is the password-tab login for a
        /// bound phone; with registration true it proves the existing password before a phone can
        /// be bound, storing the returned token.
        /// </summary>
        private async Task Authenticate(bool registration)
        {
            if (!ready || busy) return;
            // A password login cannot work before a phone is bound or a password exists. The typed
            // phone is carried over to the SMS tab (no password yet) or the registration tab
            // (password but no phone) instead.
            if (!initialized || (!registration && !bound))
            {
                if (!registration)
                {
                    (initialized ? phone : smsLoginPhone).Text = accountPhone.Text.Trim();
                    SelectTab(initialized ? 2 : 1);
                    SetInfo("请先验证家长手机号，再设置此电脑的登录密码。", false);
                }
                else SelectTab(2);
                return;
            }
            string phoneText = registration ? null : accountPhone.Text.Trim();
            // Accepts 11 digits starting with 1 and a second digit from 3 to 9. For example,
            // "13812345678" passes, while "12812345678" and "1381234567" fail.
            if (!registration && !Regex.IsMatch(phoneText, "\\A1[3-9][0-9]{9}\\z"))
            {
                SetInfo("请输入注册时使用的 11 位家长手机号。", true);
                return;
            }
            PasswordBox secretBox = registration ? registrationPassword : password;
            string secret = secretBox.Password;
            if (secret.Length == 0)
            {
                SetInfo("请输入本机家长密码。", true);
                return;
            }
            // The box is cleared before the request goes out, so a failed attempt always requires
            // retyping.
            secretBox.Clear();
            busy = true;
            UpdateControls();
            SetInfo("正在验证本机家长身份…", false);
            try
            {
                var request = new GuardRequest { Command = "login", Password = secret, Value = phoneText };
                secret = null;
                GuardResponse response;
                try { response = await Send(request); } finally { request.Password = null; }
                if (closed)
                {
                    if (response != null) QueueSignOut(response.Token);
                    return;
                }
                if (response == null || !response.Ok || string.IsNullOrEmpty(response.Token))
                {
                    SetInfo(response == null ? null : response.Error, true);
                    return;
                }
                // A token that cannot open the panel yet (registration check, or no registered
                // parent in the snapshot) is kept for the phone-binding step instead of being
                // passed to Complete.
                if (registration || response.Snapshot == null || !response.Snapshot.ParentRegistered)
                {
                    registrationToken = response.Token;
                    SetInfo("本机验证成功，请填写家长手机号并获取验证码。", false);
                }
                else Complete(response);
            }
            catch
            {
                SetInfo("本机验证暂时无法完成，请稍后重试。", true);
            }
            finally
            {
                secret = null;
                busy = false;
                if (!closed) UpdateControls();
            }
        }

        /// <summary>
        /// Starts an SMS job. The registration commands are used from the registration tab, or from
        /// the SMS tab when no phone is bound; the login commands send to the bound phone. A job id
        /// starts the 60-second resend cooldown and is then polled.
        /// </summary>
        private async Task RequestSms(bool registration)
        {
            if (busy || !ready || settingPassword || nextSendUtc > DateTime.UtcNow) return;
            bool useRegistration = registration || !bound;
            string number = (registration ? phone.Text : smsLoginPhone.Text).Trim();
            if (useRegistration && !Regex.IsMatch(number, "\\A1[3-9][0-9]{9}\\z"))
            {
                SetInfo("请输入正确的 11 位家长手机号。", true);
                return;
            }
            // Binding a phone on a computer that already has a password needs the old-password
            // token first. From the SMS tab the user is sent to the registration tab; from the
            // registration tab the password check runs inline, and sending stops if it yields no
            // token.
            if (useRegistration && initialized && string.IsNullOrEmpty(registrationToken))
            {
                if (!registration)
                {
                    phone.Text = number;
                    SelectTab(2);
                    SetInfo("此电脑已有家长密码，请先验证原密码再绑定手机号。", false);
                    return;
                }
                await Authenticate(true);
                if (closed || string.IsNullOrEmpty(registrationToken)) return;
            }
            // Only the SMS tab records its route, so VerifySms later picks the matching finish
            // command.
            if (!registration) smsLoginUsesRegistration = useRegistration;
            // Any earlier challenge is voided before the new request, because the code the user
            // was given will change.
            registrationChallenge = smsChallenge = false;
            registrationCode.Clear();
            smsCode.Clear();
            busy = true;
            UpdateControls();
            SetInfo("正在申请验证码，请稍候…", false);
            try
            {
                var request = new GuardRequest
                {
                    Command = useRegistration ? "smsRegisterStart" : "smsLoginStart",
                    Token = useRegistration ? registrationToken : null,
                    Value = useRegistration ? number : null
                };
                var response = await Send(request);
                if (closed)
                {
                    if (response != null) QueueSignOut(response.Token);
                    return;
                }
                var completed = response;
                if (response != null && response.Ok && !string.IsNullOrEmpty(response.Value))
                {
                    // The cooldown starts only once the backend accepted the job, so failed
                    // attempts can be retried immediately.
                    nextSendUtc = DateTime.UtcNow.AddSeconds(60);
                    cooldown.Start();
                    completed = await Poll(response.Value);
                }
                if (closed)
                {
                    if (completed != null) QueueSignOut(completed.Token);
                    return;
                }
                if (completed == null || !completed.Ok)
                {
                    SetInfo(completed == null ? null : completed.Error, true);
                    return;
                }
                // Possible results: "loginRequired" resumes SMS login for the bound phone; a token
                // means the step already authenticated; "challenge" means a code was sent.
                // Anything else is treated as unknown.
                if (completed.Value == "loginRequired")
                {
                    await ResumeSmsLogin();
                    return;
                }
                if (!string.IsNullOrEmpty(completed.Token))
                {
                    AcceptSms(completed);
                    return;
                }
                if (completed.Value != "challenge")
                {
                    SetInfo("短信请求状态暂时无法确认，请稍后重试。", true);
                    return;
                }
                // Only the tab that sent the request gets its code entry unlocked.
                if (registration) registrationChallenge = true;
                else smsChallenge = true;
                SetInfo("短信请求已受理。请填写手机收到的六位验证码，5 分钟内有效。", false);
            }
            catch
            {
                SetInfo("短信服务暂时无法连接，请检查网络后重试。", true);
            }
            finally
            {
                busy = false;
                if (!closed) UpdateControls();
            }
        }

        /// <summary>
        /// Verifies a six-digit code against the challenge of the same tab. Registration, or an
        /// SMS-tab login routed through registration, finishes with smsRegisterFinish and the
        /// registration token; otherwise smsLoginFinish is used without a token.
        /// </summary>
        private async Task VerifySms(bool registration)
        {
            if (busy || !ready || settingPassword) return;
            if (registration ? !registrationChallenge : !smsChallenge)
            {
                SetInfo("请先获取短信验证码。", true);
                return;
            }
            PasswordBox codeBox = registration ? registrationCode : smsCode;
            string code = codeBox.Password;
            // Exactly six ASCII digits; the \A and \z anchors reject a trailing newline or extra
            // characters.
            if (!Regex.IsMatch(code, "\\A[0-9]{6}\\z"))
            {
                SetInfo("请输入短信中的六位数字验证码。", true);
                return;
            }
            codeBox.Clear();
            busy = true;
            UpdateControls();
            SetInfo("正在验证短信验证码…", false);
            try
            {
                var request = new GuardRequest
                {
                    Command = registration || smsLoginUsesRegistration ? "smsRegisterFinish" : "smsLoginFinish",
                    Token = registration || smsLoginUsesRegistration ? registrationToken : null,
                    Value = code
                };
                code = null;
                GuardResponse queued;
                // The code is removed from the request object once the send completes or fails.
                try { queued = await Send(request); } finally { request.Value = null; }
                if (closed)
                {
                    if (queued != null) QueueSignOut(queued.Token);
                    return;
                }
                var completed = queued;
                if (queued != null && queued.Ok && !string.IsNullOrEmpty(queued.Value))
                {
                    completed = await Poll(queued.Value);
                }
                if (closed)
                {
                    if (completed != null) QueueSignOut(completed.Token);
                    return;
                }
                // Checked before the token test, because a "loginRequired" answer carries no token
                // but is not a failure.
                if (completed != null && completed.Ok && completed.Value == "loginRequired")
                {
                    await ResumeSmsLogin();
                    return;
                }
                if (completed == null || !completed.Ok || string.IsNullOrEmpty(completed.Token))
                {
                    SetInfo(completed == null ? null : completed.Error, true);
                    return;
                }
                AcceptSms(completed);
            }
            catch
            {
                SetInfo("验证结果暂时无法确认，请稍后重试。", true);
            }
            finally
            {
                code = null;
                busy = false;
                if (!closed) UpdateControls();
            }
        }

        /// <summary>
        /// Polls the job every 350 ms for up to 45 seconds, about 128 tries at most, and fewer when
        /// sends are slow. It returns the first response that fails or is no longer "pending", and
        /// returns null if the window closes.
        /// </summary>
        private async Task<GuardResponse> Poll(string job)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(45);
            while (!closed && DateTime.UtcNow < deadline)
            {
                await Task.Delay(350);
                if (closed) return null;
                var response = await Send(new GuardRequest { Command = "smsPoll", Value = job });
                if (response == null || !response.Ok || response.Value != "pending")
                    return response;
            }
            // A timeout is reported as a failed response with no token, so callers show its error
            // text and never treat the step as finished.
            return new GuardResponse { Ok = false, Error = "短信操作仍未确认，请稍候重试；不要关闭窗口后当作注册成功。" };
        }
    }
}
