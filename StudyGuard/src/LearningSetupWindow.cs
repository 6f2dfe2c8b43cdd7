/*
 * A WPF dialog that adds learning tools to an existing guard configuration over two pages; `step`
 * selects which page `Draw` rebuilds. The constructor takes a private copy of the config and
 * builds persistent controls, and the Loaded event starts `ScanAsync`, which fills the app
 * checkboxes through `AddChoice`, as does `SelectFile`. `SaveAsync` turns the enabled, ticked
 * choices into a `LearningSetupSelection`, awaits the injected saver and closes with a true
 * `DialogResult` only after the response is validated. The flags `closed`, `scanning` and `saving`
 * are checked after every await so that late results never touch a closed or busy window. The
 * caller then reads `StartRequested`, `SelectedMinutes` and `SavedResponse`.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using StudyGuard.Core;
using StudyGuard.Updates;
namespace StudyGuard
{
    public sealed class LearningSetupWindow : System.Windows.Window
    {
        public bool StartRequested { get; private set; }
        /// <summary>
        /// This is read from the combo box on every access, so it always matches the current
        /// selection rather than a stored value.
        /// </summary>
        public int SelectedMinutes { get { return ClassDurationChoice.Minutes(duration); } }
        public GuardResponse SavedResponse { get; private set; }
        private readonly GuardConfig original;
        private readonly Func<ApplicationScan> scanner;
        private readonly Func<LearningSetupSelection, Task<GuardResponse>> saver;
        private readonly StackPanel body = new StackPanel();
        private readonly StackPanel choices = new StackPanel();
        private readonly TextBlock status = new TextBlock();
        /// <summary>
        /// Each checkbox's Tag holds its InstalledApplication. Only enabled and ticked boxes are
        /// counted or saved, so disabled entries are shown for information only.
        /// </summary>
        private readonly List<CheckBox> appChoices = new List<CheckBox>();
        /// <summary>
        /// Ticked by default; the constructor disables the box when the config already has a rule
        /// for this host, so that rule is kept and no second one is added.
        /// </summary>
        private readonly CheckBox gesp = new CheckBox { Content = "GESP OJ · gespoj.com", IsChecked = true, Margin = new Thickness(0, 7, 0, 7) };
        private readonly CheckBox luogu = new CheckBox { Content = "洛谷 · luogu.com.cn", IsChecked = true, Margin = new Thickness(0, 7, 0, 7) };
        /// <summary>
        /// `closed` stops async continuations from updating the UI after close, `saving` blocks
        /// clicks, closing and re-entry during a save, and `step` is 0 for tool choice and 1 for
        /// review.
        /// </summary>
        private readonly ComboBox duration; private bool closed, scanning, saving; private int step = 0;
        public LearningSetupWindow(GuardSnapshot state, Func<ApplicationScan> scanner, Func<LearningSetupSelection, Task<GuardResponse>> saver)
        {
            // Throws before any UI is built, so a window is never shown for a parent who has not
            // registered or for an uninitialized config.
            if (state == null || !state.ParentRegistered || !state.Initialized || state.Config == null)
                throw new InvalidOperationException("请先完成家长注册与密码设置。");
            if (scanner == null || saver == null) throw new ArgumentNullException("scanner/saver");
            // Snapshot 本已脱离守护进程，仍重新序列化一份，防止后续展示修改污染。
            original = JsonCodec.Deserialize<GuardConfig>(JsonCodec.Serialize(state.Config));
            this.scanner = scanner;
            this.saver = saver;
            // Hosts are compared after `PolicyRules.NormalizeHost` with ordinal matching, and a
            // null Sites list counts as empty.
            if ((original.Sites ?? new List<SiteRule>()).Any(s => string.Equals(PolicyRules.NormalizeHost(s.Host), "gespoj.com", StringComparison.Ordinal)))
            { this.gesp.IsEnabled = false; this.gesp.Content = "GESP OJ · gespoj.com（已有规则）"; }
            if ((original.Sites ?? new List<SiteRule>()).Any(s => string.Equals(PolicyRules.NormalizeHost(s.Host), "luogu.com.cn", StringComparison.Ordinal)))
            { this.luogu.IsEnabled = false; this.luogu.Content = "洛谷 · luogu.com.cn（已有规则）"; }
            // The initial length is -1 when the last session was permanent, otherwise the last
            // minutes if positive, otherwise ClassMinutes; for example, LastStudyMinutes 0 with
            // ClassMinutes 45 gives 45.
            duration = ClassDurationChoice.Create(original.LastStudyPermanent ? ClassDuration.Permanent : (original.LastStudyMinutes > 0 ? original.LastStudyMinutes : original.ClassMinutes), 190);

            Title = "准备学习工具"; Width = 740; Height = 690; MinWidth = 650; MinHeight = 550;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = ColorBrush("#F4F8F7"); Foreground = ColorBrush("#18383B");
            FontFamily = new FontFamily("Microsoft YaHei UI, Microsoft YaHei, Segoe UI"); FontSize = 14;
            body.Margin = new Thickness(32);
            Content = new ScrollViewer{Content=body, Background=ColorBrush("#F4F8F7"), VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
            status.TextWrapping=TextWrapping.Wrap; status.Margin=new Thickness(0,12,0,0); status.Foreground=ColorBrush("#64748B");
            // The scan starts only once the window is loaded, so its status text appears in a
            // visible window.
            Loaded += async (sender,e) => await ScanAsync();
            // Cancelling the close while saving keeps the window open until the saver answers;
            // `SaveAsync` clears `saving` before it sets DialogResult, so that close is allowed.
            Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e) { if (saving) e.Cancel = true; };
            Closed += delegate { closed = true; };
            Draw();
        }
        private static System.Windows.Media.SolidColorBrush ColorBrush(string value)
        { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)); }
        private static TextBlock Text(string value,double size,bool bold)
        { return new TextBlock{Text=value, FontSize=size, FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal, TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,0,0,12)}; }
        /// <summary>
        /// The click handler checks `saving` again because buttons built before a save began stay
        /// in the tree until the next `Draw`.
        /// </summary>
        private Button Button(string label, Action action, bool primary)
        {
            var b=new Button{Content=label, Padding=new Thickness(22,11,22,11), Margin=new Thickness(0,0,10,0),
                Foreground=primary?System.Windows.Media.Brushes.White:ColorBrush("#18383B"),
                Background=primary?ColorBrush("#00796F"):System.Windows.Media.Brushes.White,
                BorderBrush=ColorBrush("#DEE8E6"), IsEnabled=!saving};
            b.Click += delegate { if(!saving)action(); };
            return b;
        }
        /// <summary>
        /// Clears and rebuilds the page on every call. The long-lived controls (`choices`, `gesp`,
        /// `luogu`, `duration`, `status`) are added back each time, so ticks, the chosen length and
        /// messages survive page switches.
        /// </summary>
        private void Draw()
        {
            body.IsEnabled=!saving; body.Children.Clear();
            body.Children.Add(Text(step==0?"先选好孩子的学习工具":"准备就绪，确认后即可使用",24,true));
            body.Children.Add(Text(step==0?"第 1 步 / 共 2 步 · 自动查找腾讯会议和 Dev-C++，勾选需要的工具。":"第 2 步 / 共 2 步 · 确认学习时长与当前限制。",13,false));
            if(step==0){
                body.Children.Add(Text("学习软件",16,true)); body.Children.Add(choices);
                var actions=new StackPanel{Orientation=Orientation.Horizontal, Margin=new Thickness(0,8,0,20)};
                actions.Children.Add(Button("手动选择软件",SelectFile,false));
                body.Children.Add(actions);
                body.Children.Add(Text("学习网站",16,true)); body.Children.Add(gesp); body.Children.Add(luogu);
                body.Children.Add(Text("已有的软件、网站及其他设置会保留；这里仅添加勾选的新工具。",12,false));
            } else {
                // Uses the same enabled-and-ticked filter as `SaveAsync`, so the summary matches
                // what will be saved.
                int selectedApps=appChoices.Count(c=>c.IsEnabled && c.IsChecked==true);
                // Counts only enabled rules that `PolicyRules.IsNotExpired` accepts.
                int existingApps=(original.Apps??new List<AppRule>()).Count(a=>a.Enabled && PolicyRules.IsNotExpired(a.ExpiresUtc));
                body.Children.Add(Text("学习软件：已有 "+existingApps+" 个，本次选择添加 "+selectedApps+" 个",16,true));
                body.Children.Add(Text("学习网站："+string.Join("、",new[]{gesp.IsChecked==true?"GESP OJ":null,luogu.IsChecked==true?"洛谷":null}.Where(s=>s!=null))+"；保留已有规则。",14,false));
                body.Children.Add(Text("每次学习多久",16,true)); body.Children.Add(duration);
                body.Children.Add(Text("开启学习后，孩子只能使用允许的网站和软件。",14,false));
                var categories=new List<string>(); if(original.MonitorVideo) categories.Add("视频"); if(original.MonitorGames) categories.Add("游戏"); if(original.MonitorAI) categories.Add("AI 工具");
                body.Children.Add(Text("分类限制："+(categories.Count==0?"未单独启用":string.Join("、",categories))+"。可在设置中调整。",13,false));
                // "locked" reads as locking, "study" as keeping limits, and any other value,
                // including null, as ending limits.
                body.Children.Add(Text("选择永久时，由家长主动结束。计时到期将"+(original.AfterClassMode=="locked"?"锁定电脑":original.AfterClassMode=="study"?"继续保持学习限制":"结束学习限制")+"。",13,false));
            }
            body.Children.Add(status);
            var row=new StackPanel{Orientation=Orientation.Horizontal, Margin=new Thickness(0,20,0,0)};
            // Status is cleared on each page switch so that a message from one page does not show
            // on the other.
            if(step==0){ row.Children.Add(Button("下一步",delegate{step=1; status.Text=""; Draw();},true)); row.Children.Add(Button("稍后设置",Close,false)); }
            else { row.Children.Add(Button("完成",async delegate{await SaveAsync(false);},true)); row.Children.Add(Button("完成并开始学习",async delegate{await SaveAsync(true);},false)); row.Children.Add(Button("上一步",delegate{step=0; status.Text=""; Draw();},false)); }
            body.Children.Add(row);
        }

        public async Task ScanAsync()
        {
            // The `scanning` flag stops a second scan from overlapping the first and adding
            // duplicate rows.
            if (scanning || closed) return; scanning = true; status.Text = "正在查找已安装的学习软件…";
            try
            {
                // The scanner runs on the thread pool, and the await resumes on the UI thread,
                // where the checkboxes are created.
                ApplicationScan found = await Task.Run(scanner);
                // If the user has moved to step 1 or closed the window, the results are dropped
                // and the page is not redrawn around them.
                if (closed || step != 0) return;
                foreach (InstalledApplication app in LearningSetupPlan.Candidates(found)) AddChoice(app);
                status.Text = appChoices.Count == 0 ? "没有找到腾讯会议或 Dev-C++。可以手动添加，也可以先使用学习网站。" : "请核对软件名称与位置后继续。";
            }
            catch { if (!closed && step==0) status.Text = "暂时无法自动查找，可以手动选择学习软件。"; }
            finally { scanning = false; }
        }
        private void AddChoice(InstalledApplication app)
        {
            string normalized = ApplicationCatalog.ParseExecutable(app.ExePath);
            // Duplicates are matched on executable path without regard to case and on the exact
            // name, so the same path found under another name still gets its own row.
            if (appChoices.Any(c => string.Equals(((InstalledApplication)c.Tag).ExePath, app.ExePath, StringComparison.OrdinalIgnoreCase) && ((InstalledApplication)c.Tag).Name == app.Name)) return;
            // Marks an app as already configured when an existing rule has the same parsed path,
            // ignoring case.
            bool exists = normalized != null && (original.Apps ?? new List<AppRule>()).Any(a => string.Equals(a.Path, normalized, StringComparison.OrdinalIgnoreCase));
            var content = new StackPanel();
            content.Children.Add(Text(app.Name + (exists ? " · 已配置" : ""),14,true));
            content.Children.Add(Text(normalized ?? "未找到主程序，请使用手动选择软件。",11,false));
            // No usable executable gives a box that is unticked and disabled; an existing rule
            // gives one that is ticked but disabled and so not saved; otherwise the box is ticked
            // and enabled.
            var c = new CheckBox
            {
                Content = content,
                Tag = app,
                IsChecked = normalized != null,
                IsEnabled = normalized != null && !exists,
                Margin = new Thickness(0, 5, 0, 5)
            };
            appChoices.Add(c); choices.Children.Add(c);
        }
        private void SelectFile()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Title = "选择学习软件的主程序", Filter = "应用程序 (*.exe)|*.exe", CheckFileExists = true, Multiselect = false };
            // Returns when the dialog is cancelled or this window has been closed in the meantime.
            if (dlg.ShowDialog(this) != true || closed) return;
            string path = ApplicationCatalog.ParseExecutable(dlg.FileName);
            if (path == null) { status.Text = "请选择本机学习软件的主程序，不要选择安装器、卸载器或更新程序。"; return; }
            // The already parsed path becomes ExePath, so `AddChoice` parses it again and finds a
            // usable executable.
            AddChoice(new InstalledApplication { Name = System.IO.Path.GetFileNameWithoutExtension(path), ExePath = path, Origin = "家长手动选择" });
            status.Text = "已添加到本次选择，点击下一步后确认保存。";
        }
        public async Task SaveAsync(bool start)
        {
            // Runs only from step 1. `saving` is set before `Draw`, so the rebuilt page and
            // buttons come up disabled for the whole save.
            if (closed || saving || step!=1) return; saving = true; status.Text = "正在保存学习工具…";
            Draw();
            try
            {
                LearningSetupSelection selected = new LearningSetupSelection
                {
                    Applications = appChoices.Where(c => c.IsEnabled && c.IsChecked == true).Select(c => (InstalledApplication)c.Tag).ToList(),
                    Gesp = gesp.IsChecked == true,
                    Luogu = luogu.IsChecked == true,
                    Minutes = SelectedMinutes
                };
                GuardResponse response = await saver(selected);
                if (closed) return;
                // Success needs Ok, a snapshot with a registered parent, a config and
                // LearningSetupComplete. Anything else shows the response's error and keeps the
                // window open for a retry.
                if (response == null || !response.Ok || response.Snapshot == null || !response.Snapshot.ParentRegistered
                    || response.Snapshot.Config == null || !response.Snapshot.Config.LearningSetupComplete)
                {
                    status.Text = response == null ? "后台未确认保存，请稍后重试。" : response.Error ?? "设置未保存，请重新打开家长页面后重试。";
                    return;
                }
                // `saving` is cleared first because the Closing handler would cancel the close
                // that setting DialogResult starts.
                SavedResponse = response; StartRequested = start; saving = false;
                if (IsVisible) DialogResult = true;
            }
            catch (Exception ex) { if (!closed) status.Text = "设置未保存：" + ex.Message; }
            finally { saving = false; if (!closed) Draw(); }
        }
    }
}
