/*
 * Shows a borderless, maximized, always-on-top lock screen that closes only after the guard
 * service accepts a parent password. The unlock button sends login, then unlock, then logout
 * through the shared GuardClient on worker threads, so the UI stays responsive. The Closing
 * handler cancels every close until AllowClose is set by a successful unlock. A second button
 * starts the setup program elevated in repair mode and reports launch failures in the same error
 * text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace StudyGuard
{
    public class LockWindow : Window
    {
        /// <summary>
        /// Set only after a successful unlock. Until then the Closing handler cancels any close
        /// request, including Alt+F4.
        /// </summary>
        public bool AllowClose;
        private readonly GuardClient client;

        public LockWindow(GuardClient client)
        {
            this.client = client;
            Title = "电脑已由家长锁定 · 学习守护";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            WindowState = WindowState.Maximized;
            ShowInTaskbar = true;
            Background = new SolidColorBrush(Color.FromRgb(18, 31, 58));
            FontFamily = new FontFamily("Microsoft YaHei UI");

            StackPanel panel = new StackPanel { Width = 430, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            panel.Children.Add(new TextBlock { Text = "暂时休息一下", FontSize = 38, Foreground = Brushes.White, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
            panel.Children.Add(new TextBlock { Text = "电脑已由家长锁定\n输入家长密码后可以恢复使用", TextAlignment = TextAlignment.Center, FontSize = 17, Foreground = Brushes.LightSteelBlue, Margin = new Thickness(0, 20, 0, 30) });

            PasswordBox password = new PasswordBox { Height = 44, FontSize = 20, Padding = new Thickness(12, 8, 12, 8) };
            panel.Children.Add(password);
            TextBlock error = new TextBlock { Foreground = Brushes.Salmon, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };
            panel.Children.Add(error);

            Button button = new Button { Content = "家长解锁", Height = 46, FontSize = 16, Background = new SolidColorBrush(Color.FromRgb(69, 111, 242)), Foreground = Brushes.White };
            button.Click += async (s, e) =>
            {
                // The button stays disabled for the whole round trip, so a second click cannot
                // start an overlapping login. The finally re-enables it even on the early return
                // after a failed login.
                button.IsEnabled = false;
                try
                {
                    string secret = password.Password;
                    // The password is copied to a local and the box is cleared before the call, so
                    // the field is empty whether or not login succeeds.
                    password.Clear();
                    // Task.Run keeps the blocking Send off the UI thread. The await resumes on the
                    // UI thread, so the error.Text updates below run on the dispatcher.
                    GuardResponse login = await System.Threading.Tasks.Task.Run(() => client.Send(new GuardRequest { Command = "login", Password = secret }));
                    if (!login.Ok)
                    {
                        error.Text = login.Error;
                        return;
                    }
                    GuardResponse unlock = await System.Threading.Tasks.Task.Run(() =>
                    {
                        // The finally sends logout with the same token whether unlock returns or
                        // throws, so the login session is not left open. An exception from unlock
                        // still propagates out of the await.
                        try { return client.Send(new GuardRequest { Command = "unlock", Token = login.Token }); }
                        finally { client.Send(new GuardRequest { Command = "logout", Token = login.Token }); }
                    });
                    error.Text = unlock.Ok ? "已解锁" : unlock.Error;
                    // AllowClose must be set before Close, otherwise the Closing handler cancels
                    // the close.
                    if (unlock.Ok) { AllowClose = true; Close(); }
                }
                finally { button.IsEnabled = true; }
            };
            panel.Children.Add(button);

            TextBlock hint = new TextBlock { Text = "恢复工具可在安装包中找到，仍需家长验证。", FontSize = 12, Foreground = Brushes.SlateGray, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 24, 0, 0) };
            panel.Children.Add(hint);
            Content = panel;

            Button repair = new Button { Content = "家长恢复 / 卸载", Height = 36, Margin = new Thickness(0, 14, 0, 0) };
            repair.Click += (s, e) =>
            {
                try
                {
                    // With UseShellExecute and the runas verb, Windows asks for elevation. If the
                    // prompt is refused or the file is missing, Process.Start throws, and the
                    // catch below reports it.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StudyGuard.Setup.exe"), "--repair") { UseShellExecute = true, Verb = "runas" });
                }
                catch (Exception ex)
                {
                    error.Text = "恢复工具未能启动：" + ex.Message;
                }
            };
            panel.Children.Add(repair);
            Closing += (s, e) => { if (!AllowClose) e.Cancel = true; };
        }
    }
}
