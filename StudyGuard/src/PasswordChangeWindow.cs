/*
 * Builds a password-change dialog entirely in code and sends the current and new password to the
 * background service through the delegate given at construction. Submit checks the entries
 * locally, then calls that delegate on a worker thread. On success it keeps the returned token and
 * closes with DialogResult true; any failure is shown in the message line and the dialog stays
 * open.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using StudyGuard.Core;

namespace StudyGuard
{
    // 家长修改自己的密码。提示里说明了后果：修改后所有已登录的家长会话都会退出，需要重新验证。
    public sealed class PasswordChangeWindow : Window
    {
        /// <summary>
        /// Called on a thread-pool thread from Submit; a null return is treated as "no reply from
        /// the background service".
        /// </summary>
        private readonly Func<GuardRequest, GuardResponse> send;
        private readonly System.Windows.Controls.PasswordBox current = new System.Windows.Controls.PasswordBox();
        private readonly System.Windows.Controls.PasswordBox fresh = new System.Windows.Controls.PasswordBox();
        private readonly System.Windows.Controls.PasswordBox repeat = new System.Windows.Controls.PasswordBox();
        private readonly System.Windows.Controls.TextBlock message = new System.Windows.Controls.TextBlock();
        private readonly System.Windows.Controls.Button save = new System.Windows.Controls.Button();
        /// <summary>
        /// Set while a request is in flight so that a second Submit call returns at once instead of
        /// sending a duplicate request.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Set only after a successful change and never null then; it stays unset if the dialog is
        /// cancelled or the change fails.
        /// </summary>
        public string Token { get; private set; }

        /// <summary>
        /// Controls are added to the StackPanel top to bottom, so the order of the Children.Add
        /// calls is the on-screen order.
        /// </summary>
        internal PasswordChangeWindow(Func<GuardRequest, GuardResponse> sender)
        {
            send = sender;
            Title = "修改家长密码";
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = System.Windows.Media.Brushes.White;
            FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI");
            FontSize = 14;

            var root = new System.Windows.Controls.StackPanel { Margin = new Thickness(30, 26, 30, 22) };
            root.Children.Add(Heading("修改家长密码"));
            root.Children.Add(Hint("新密码至少 8 位。修改后所有已登录的家长会话都会退出，需要重新验证。"));

            root.Children.Add(Label("当前密码"));
            root.Children.Add(Box(current));
            root.Children.Add(Label("新密码"));
            root.Children.Add(Box(fresh));
            root.Children.Add(Label("再次输入新密码"));
            root.Children.Add(Box(repeat));

            message.TextWrapping = TextWrapping.Wrap;
            message.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(138, 94, 15));
            message.Margin = new Thickness(0, 4, 0, 0);
            message.Visibility = Visibility.Collapsed;
            root.Children.Add(message);

            var row = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0),
            };
            var cancel = new System.Windows.Controls.Button { Content = "取消", Padding = new Thickness(20, 9, 20, 9), Margin = new Thickness(0, 0, 10, 0), MinWidth = 88 };
            // DialogResult is set before Close so that a ShowDialog caller sees false for Cancel.
            cancel.Click += (_, _) => { DialogResult = false; Close(); };

            save.Content = "保存";
            save.Padding = new Thickness(22, 9, 22, 9);
            save.MinWidth = 88;
            save.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(192, 95, 60));
            save.Foreground = System.Windows.Media.Brushes.White;
            save.BorderThickness = new Thickness(0);
            // Submit handles its own exceptions, so awaiting it in this async void handler does
            // not leak errors to the dispatcher.
            save.Click += async (_, _) => await Submit();

            row.Children.Add(cancel);
            row.Children.Add(save);
            root.Children.Add(row);

            Content = root;
            // Focus is requested on Loaded because the box cannot take focus before the window is
            // shown.
            Loaded += (_, _) => current.Focus();
        }

        private static System.Windows.Controls.TextBlock Heading(string text)
        {
            return new System.Windows.Controls.TextBlock
            {
                Text = text,
                FontSize = 19,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 8),
            };
        }

        private static System.Windows.Controls.TextBlock Hint(string text)
        {
            return new System.Windows.Controls.TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(138, 122, 109)),
                Margin = new Thickness(0, 0, 0, 16),
            };
        }

        private static System.Windows.Controls.TextBlock Label(string text)
        {
            return new System.Windows.Controls.TextBlock
            {
                Text = text,
                FontSize = 12.5,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(111, 96, 85)),
                Margin = new Thickness(0, 10, 0, 6),
            };
        }

        /// <summary>
        /// Styles the given field instance in place and returns it, so the same box is both shown
        /// and later read through its field.
        /// </summary>
        private static System.Windows.Controls.PasswordBox Box(System.Windows.Controls.PasswordBox box)
        {
            box.Height = 36;
            box.FontSize = 15;
            box.Padding = new Thickness(10, 6, 10, 6);
            return box;
        }

        /// <summary>
        /// The message line stays collapsed until the first error and then shows only the latest
        /// text.
        /// </summary>
        private void Show(string text)
        {
            message.Text = text;
            message.Visibility = Visibility.Visible;
        }

        internal async Task Submit()
        {
            if (busy)
                return;
            // The mismatch check runs first: "abc12345" against "abc12346" reports the mismatch
            // even when the current password is empty, and nothing is sent.
            if (fresh.Password != repeat.Password)
            {
                Show("两次输入的新密码不一致。");
                return;
            }
            if (current.Password.Length == 0)
            {
                Show("请输入当前密码。");
                return;
            }

            // The button is disabled synchronously before the await, so the user cannot click
            // again while the request runs.
            busy = true;
            save.IsEnabled = false;
            try
            {
                var request = new GuardRequest
                {
                    Command = "changePassword",
                    Password = current.Password,
                    NewPassword = fresh.Password,
                };
                // Running send on the thread pool keeps the UI responsive. The continuation
                // resumes on the UI thread, so the controls can be touched after the await.
                var response = await Task.Run(() => send(request));
                if (response == null || !response.Ok)
                {
                    // A null response and an error response both leave the dialog open with their
                    // inputs intact.
                    Show(response == null ? "后台没有响应。" : response.Error);
                    return;
                }
                // A missing token is stored as an empty string so callers never get null after
                // success.
                Token = response.Token ?? "";
                // Clears all three boxes so the passwords do not stay in the controls after the
                // dialog closes.
                current.Clear();
                fresh.Clear();
                repeat.Clear();
                DialogResult = true;
                Close();
            }
            catch (Exception error)
            {
                // Exceptions from send, such as transport failures, are shown with a prefix
                // instead of closing the dialog.
                Show("修改未完成：" + error.Message);
            }
            finally
            {
                // Runs on every path, so after a failure the user can correct the input and try
                // again.
                busy = false;
                save.IsEnabled = true;
            }
        }
    }
}
