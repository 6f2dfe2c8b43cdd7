/*
 * The learning-environment check the settings page opens ("检查学习环境"): the guard's own health
 * from the snapshot just fetched, then the classroom check of that snapshot's config, run on the
 * thread pool once the window is loaded and listed with ClassroomCheckWindow's rows.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace StudyGuard.Core
{
    public sealed class DiagnosticsWindow : Window
    {
        private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(93, 113, 125));
        private readonly GuardConfig config;
        private readonly StackPanel list = new StackPanel();
        private readonly TextBlock status = new TextBlock();
        private bool closed;

        public DiagnosticsWindow(GuardSnapshot snapshot)
        {
            config = snapshot.Config;
            Title = "学习环境检查";
            Width = 560;
            Height = 620;
            MinHeight = 380;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.White;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            FontSize = 14;

            var root = new DockPanel { Margin = new Thickness(28, 24, 28, 20) };
            var head = new StackPanel();
            head.Children.Add(new TextBlock { Text = "学习环境检查", FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });
            // Worded as on the home page's health card.
            head.Children.Add(new TextBlock
            {
                Text = "守护状态：" + (snapshot.Health == null ? "尚未收到后台检查结果。" : snapshot.Health.Message),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
            });
            status.Text = "正在检查学习工具…";
            status.TextWrapping = TextWrapping.Wrap;
            status.Foreground = Muted;
            status.FontSize = 12.5;
            status.Margin = new Thickness(0, 0, 0, 14);
            head.Children.Add(status);
            DockPanel.SetDock(head, Dock.Top);
            root.Children.Add(head);

            var close = new Button { Content = "知道了", MinWidth = 88, Padding = new Thickness(20, 8, 20, 8), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0), IsDefault = true, IsCancel = true };
            close.Click += delegate { Close(); };
            DockPanel.SetDock(close, Dock.Bottom);
            root.Children.Add(close);

            root.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;

            Loaded += async delegate { await InspectAsync(); };
            Closed += delegate { closed = true; };
        }

        private async Task InspectAsync()
        {
            try
            {
                // Inspect reads the program files to compare fingerprints, so it stays off the UI
                // thread.
                var checks = await Task.Run(() => ClassroomChecks.Inspect(config));
                if (closed) return;
                status.Visibility = Visibility.Collapsed;
                ClassroomCheckWindow.AddRows(list, checks);
            }
            catch (Exception ex)
            {
                if (!closed) status.Text = "学习工具检查没有完成：" + ex.Message;
            }
        }
    }
}
