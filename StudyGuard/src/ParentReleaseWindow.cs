/*
 * Shows a window that asks for the parent password and lifts the current lock or class/homework
 * restriction through the request delegate passed in by the caller. While the window is open, a
 * dispatcher timer polls the service's status every two seconds, and Refresh turns each reply into
 * the status text and decides whether submit is enabled. Release logs in with the password, picks
 * unlock or endClass from the mode, sends that command with the token and then logs out. On
 * success it closes the window; otherwise it refreshes. The busy and closed flags keep polling and
 * release apart and stop work after the window closes.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System;
using System.IO.Pipes;
using System.Media;
using System.Runtime.Serialization.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Speech.Synthesis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WinPoint = System.Windows.Point;

namespace StudyGuard
{
    public sealed class ParentReleaseWindow : Window
    {
        /// <summary>
        /// Invoked only inside Task.Run, so the delegate runs on a thread-pool thread rather than
        /// the UI thread.
        /// </summary>
        readonly Func<GuardRequest, GuardResponse> send;
        readonly PasswordBox password = new PasswordBox { Height = 42, FontSize = 17, Padding = new Thickness(11, 8, 11, 8) };
        readonly TextBlock state = new TextBlock { FontSize = 13, Foreground = Brushes.SlateGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) };
        readonly TextBlock message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0), FontSize = 13 };
        /// <summary>
        /// Starts disabled; only Refresh enables it, and only for a locked, class or study mode
        /// outside maintenance.
        /// </summary>
        readonly Button submit = new Button { Content = "验证并解除", Height = 44, FontSize = 15, Margin = new Thickness(0, 16, 0, 0), Background = new SolidColorBrush(Color.FromRgb(192, 95, 60)), Foreground = Brushes.White, BorderThickness = new Thickness(0), IsEnabled = false };
        readonly DispatcherTimer poll = new DispatcherTimer();
        /// <summary>
        /// Last mode seen in a status reply, reset to empty when the reply is missing or failed;
        /// Release falls back to it when the login reply carries no snapshot.
        /// </summary>
        string mode = "";
        /// <summary>
        /// busy covers a whole release so timer ticks skip refreshing; closed keeps late replies
        /// from touching controls after the window closes.
        /// </summary>
        bool busy, closed;

        internal ParentReleaseWindow(Func<GuardRequest, GuardResponse> requestSender)
        {
            send = requestSender;
            Title = "解除限制 · 珅泽守护";
            Width = 430;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;
            Background = Brushes.White;
            FontFamily = new FontFamily("Microsoft YaHei UI");

            var panel = new StackPanel { Margin = new Thickness(28, 24, 28, 24) };
            panel.Children.Add(new TextBlock { Text = "解除当前限制", FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10) });
            panel.Children.Add(state);
            panel.Children.Add(new TextBlock { Text = "家长密码", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 7) });
            panel.Children.Add(password);
            panel.Children.Add(submit);
            panel.Children.Add(message);
            Content = panel;

            // The click and the Enter key both go through Release, whose guard blocks a second
            // submission while one is running.
            submit.Click += async (sender, args) => await Release();
            password.KeyDown += async (sender, args) => { if (args.Key == Key.Return) { args.Handled = true; await Release(); } };
            poll.Interval = TimeSpan.FromSeconds(2);
            poll.Tick += async (sender, args) => { if (!busy && !closed) await Refresh(); };
            // The first status check runs right away on load instead of waiting for the first
            // two-second tick.
            Loaded += async (sender, args) => { password.Focus(); poll.Start(); await Refresh(); };
            Closed += (sender, args) => { closed = true; poll.Stop(); password.Clear(); };
        }

        void Say(string text, bool bad)
        {
            message.Text = text;
            message.Foreground = bad ? new SolidColorBrush(Color.FromRgb(167, 57, 46)) : new SolidColorBrush(Color.FromRgb(79, 106, 75));
        }

        async Task Refresh()
        {
            var response = await Task.Run(() => Status());
            // Checked again after the await because the window may have closed, or a release may
            // have started, while the query was running.
            if (closed || busy) return;
            if (response == null || !response.Ok || response.Snapshot == null) {
                mode = "";
                state.Text = "后台没有响应，暂时无法确认当前状态。";
                submit.IsEnabled = false;
                return;
            }
            mode = response.Snapshot.Mode ?? "";
            // Maintenance takes priority over any mode, so even a locked mode leaves the button
            // disabled.
            if (response.Snapshot.Maintenance) {
                state.Text = "电脑正在维护，管控已暂停。";
                submit.IsEnabled = false;
                return;
            } else if (mode == "locked") {
                state.Text = "电脑当前处于家长锁定。验证后立即解锁。";
                submit.Content = "验证并解锁";
            } else if (mode == "class" || mode == "study") {
                state.Text = (mode == "class" ? "课堂管控" : "作业管控") + "正在生效，未允许的软件会被关闭。验证后立即解除。";
                submit.Content = "验证并解除";
            } else {
                state.Text = "当前没有正在生效的管控，不需要解除。";
                submit.IsEnabled = false;
                return;
            }
            // Reached only for locked, class or study modes.
            submit.IsEnabled = !busy;
        }

        async Task Release()
        {
            if (busy || !submit.IsEnabled) return;
            var secret = password.Password;
            if (secret.Length == 0) { Say("请输入家长密码。", true); return; }
            // The box is cleared before verification, so a failed attempt has to be typed again.
            password.Clear();
            busy = true;
            submit.IsEnabled = false;
            Say("正在验证家长密码…", false);
            var released = false;
            try {
                var login = await Task.Run(() => send(new GuardRequest { Command = "login", Password = secret }));
                secret = null;
                if (login == null || !login.Ok || String.IsNullOrEmpty(login.Token)) {
                    Say(login == null ? "后台没有响应，请稍后重试。" : login.Error, true);
                } else {
                    // Any mode other than locked, including an empty one, results in endClass
                    // being sent.
                    var current = login.Snapshot == null ? mode : login.Snapshot.Mode;
                    var command = current == "locked" ? "unlock" : "endClass";
                    var response = await Task.Run(() => AuthenticatedReleaseSend(login.Token, command));
                    if (response == null || !response.Ok) Say(response == null ? "解除结果暂时无法确认，请重试。" : response.Error, true);
                    else released = true;
                }
            } catch (Exception error) {
                Say("解除未完成：" + error.Message, true);
            } finally {
                // Clearing busy in finally lets polling resume even after an exception; the error
                // text stays visible because Refresh changes only the status line and the button.
                secret = null;
                busy = false;
            }
            if (released) {
                Say("已解除限制，其他软件可以正常使用。", false);
                submit.Content = "已解除";
                // The 1.2 s pause leaves the success message on screen before the window closes.
                await Task.Delay(1200);
                Close();
            } else {
                await Refresh();
            }
        }

        GuardResponse Status()
        {
            return send(new GuardRequest { Command = "status" });
        }

        /// <summary>
        /// Logout runs in finally so the token is ended even if the release command throws, and its
        /// own exceptions are swallowed so they cannot replace the returned response or the
        /// original exception.
        /// </summary>
        GuardResponse AuthenticatedReleaseSend(string token, string command)
        {
            try { return send(new GuardRequest { Command = command, Token = token }); }
            finally { try { send(new GuardRequest { Command = "logout", Token = token }); } catch { } }
        }
    }
}
