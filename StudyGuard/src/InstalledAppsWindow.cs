/*
 * A modal picker of the programs installed on this computer. Once loaded it runs the scanner
 * (ApplicationCatalog.Scan unless another is given) on the thread pool and lists each program's
 * name and main executable. "添加" or a double-click closes it with DialogResult true and the
 * chosen entry in SelectedApplication; the caller then opens its own editor with it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace StudyGuard.UX
{
    public sealed class InstalledAppsWindow : Window
    {
        private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(93, 113, 125));
        private readonly Func<ApplicationScan> scanner;
        private readonly ListBox list = new ListBox();
        private readonly TextBlock status = new TextBlock();
        private readonly Button add = new Button();
        private bool closed;

        /// <summary>
        /// Set only when the dialog closes with DialogResult true.
        /// </summary>
        public InstalledApplication SelectedApplication { get; private set; }

        /// <summary>
        /// A null scanner means ApplicationCatalog.Scan.
        /// </summary>
        public InstalledAppsWindow(Func<ApplicationScan> scanner)
        {
            this.scanner = scanner ?? ApplicationCatalog.Scan;
            Title = "选择本机软件";
            Width = 560;
            Height = 620;
            MinHeight = 380;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.White;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            FontSize = 14;

            var root = new DockPanel { Margin = new Thickness(28, 24, 28, 20) };
            var head = new StackPanel();
            head.Children.Add(new TextBlock { Text = "选择本机软件", FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });
            status.Text = "正在查找本机软件…";
            status.TextWrapping = TextWrapping.Wrap;
            status.Foreground = Muted;
            status.FontSize = 12.5;
            status.Margin = new Thickness(0, 0, 0, 12);
            head.Children.Add(status);
            DockPanel.SetDock(head, Dock.Top);
            root.Children.Add(head);

            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            var cancel = new Button { Content = "取消", MinWidth = 88, Padding = new Thickness(20, 8, 20, 8), Margin = new Thickness(0, 0, 10, 0), IsCancel = true };
            add.Content = "添加";
            add.MinWidth = 88;
            add.Padding = new Thickness(20, 8, 20, 8);
            add.IsDefault = true;
            add.IsEnabled = false;
            add.Click += delegate { Choose(); };
            row.Children.Add(cancel);
            row.Children.Add(add);
            DockPanel.SetDock(row, Dock.Bottom);
            root.Children.Add(row);

            list.SelectionChanged += delegate { add.IsEnabled = list.SelectedItem != null; };
            list.MouseDoubleClick += delegate { Choose(); };
            root.Children.Add(list);
            Content = root;

            Loaded += async delegate { await ScanAsync(); };
            Closed += delegate { closed = true; };
        }

        private async Task ScanAsync()
        {
            ApplicationScan scan;
            try { scan = await Task.Run(scanner); }
            catch (Exception ex)
            {
                if (!closed) status.Text = "读取本机软件清单失败：" + ex.Message;
                return;
            }
            // The window may have been closed while the scan ran.
            if (closed) return;
            foreach (var app in scan.Applications)
            {
                var content = new StackPanel { Margin = new Thickness(4, 6, 4, 6) };
                content.Children.Add(new TextBlock { Text = app.Name, FontWeight = FontWeights.SemiBold });
                content.Children.Add(new TextBlock { Text = app.ExePath, Foreground = Muted, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis });
                list.Items.Add(new ListBoxItem { Content = content, Tag = app, ToolTip = app.ExePath });
            }
            status.Text = (scan.Applications.Count == 0 ? "没有找到可选的软件，请在编辑页用“浏览…”选择主程序。" : "找到 " + scan.Applications.Count + " 个软件，选择一个后点“添加”。")
                + (scan.UnreadableSources > 0 ? "有 " + scan.UnreadableSources + " 处软件登记无法读取。" : "");
        }

        private void Choose()
        {
            var item = list.SelectedItem as ListBoxItem;
            if (item == null) return;
            SelectedApplication = (InstalledApplication)item.Tag;
            DialogResult = true;
        }
    }
}
