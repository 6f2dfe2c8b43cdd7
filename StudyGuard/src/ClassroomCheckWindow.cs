/*
 * Shows the results of the classroom check (ClassroomChecks.Inspect) as a modal list: one row per
 * check with its level, name and message, in the order given. It only shows; the caller has
 * already run the check off the UI thread and decides what an error stops. DiagnosticsWindow
 * draws its rows with the same AddRows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace StudyGuard
{
    public sealed class ClassroomCheckWindow : Window
    {
        private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(26, 48, 62));
        private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(93, 113, 125));

        public ClassroomCheckWindow(Window owner, List<ClassroomCheck> checks)
        {
            Owner = owner;
            Title = "课前检查";
            Width = 560;
            Height = 600;
            MinHeight = 360;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.White;
            Foreground = Ink;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            FontSize = 14;

            checks = checks ?? new List<ClassroomCheck>();
            int errors = checks.Count(c => c.Level == "error");
            int warnings = checks.Count(c => c.Level == "warning");

            var root = new DockPanel { Margin = new Thickness(28, 24, 28, 20) };
            var head = new StackPanel();
            head.Children.Add(new TextBlock { Text = "课前检查", FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });
            head.Children.Add(new TextBlock
            {
                Text = errors > 0 ? "有 " + errors + " 项需要处理，处理后再开始学习。"
                    : warnings > 0 ? "没有阻止开始的问题，有 " + warnings + " 项提醒请核对。"
                    : "检查通过。",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Muted,
                FontSize = 12.5,
                Margin = new Thickness(0, 0, 0, 14),
            });
            DockPanel.SetDock(head, Dock.Top);
            root.Children.Add(head);

            var close = new Button { Content = "知道了", MinWidth = 88, Padding = new Thickness(20, 8, 20, 8), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0), IsDefault = true, IsCancel = true };
            close.Click += delegate { Close(); };
            DockPanel.SetDock(close, Dock.Bottom);
            root.Children.Add(close);

            var list = new StackPanel();
            AddRows(list, checks);
            root.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;
        }

        internal static void AddRows(Panel list, IEnumerable<ClassroomCheck> checks)
        {
            foreach (var check in checks)
            {
                Color color = check.Level == "error" ? Color.FromRgb(180, 35, 24)
                    : check.Level == "warning" ? Color.FromRgb(140, 89, 31)
                    : Color.FromRgb(0, 118, 109);
                var row = new Grid { Margin = new Thickness(0, 0, 0, 12) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.Children.Add(new TextBlock
                {
                    Text = check.Level == "error" ? "需处理" : check.Level == "warning" ? "提醒" : "正常",
                    Foreground = new SolidColorBrush(color),
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 12.5,
                });
                var text = new StackPanel();
                text.Children.Add(new TextBlock { Text = check.Name, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                text.Children.Add(new TextBlock { Text = check.Message, Foreground = Muted, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
                Grid.SetColumn(text, 1);
                row.Children.Add(text);
                list.Children.Add(row);
            }
        }
    }
}
