/*
 * Builds the window frame (navigation, header, page host, update banner and notice strip), holds
 * the window's state fields and dispatches the pages. It also handles the guardian's edits to
 * allowed learning programs and weekly class schedules. Each action runs inside AsParent, takes input from a FormDialog or a confirmation box, applies it to
 * the config returned by CloneConfig, and passes that config to SaveConfig with a status message.
 * Cancelling any dialog returns before CloneConfig is called, so nothing is saved. Existing
 * entries are found again by Id in that config, and new ones get a fresh 32-digit hex Guid Id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Windows.Storage;
using Microsoft.Win32;

namespace StudyGuard;

public sealed partial class MainWindow : Window
{
    // ---------- 窗口框架 ----------
    private const string Ink = "#1E2A3F";
    private const string Muted = "#6A7891";
    private const string Blue = "#3F66D8";
    private const string Line = "#E2E8F2";
    private const string BackgroundColor = "#F4F7FC";
    private const int UsagePageSize = 50;

    private readonly GuardClient client;
    private readonly bool preview;
    private GuardSnapshot snapshot;
    private string token = "";
    private string page = "首页";
    private bool connectionOk;
    private DateTime lastParentUseUtc;
    private int stateRevision;
    private bool parentBusy, requesting, closingPanel, learningSetupOpen, checkingUpdates;
    private int? startAfterLearningSetup;
    private DateTime nextUpdateCheck;
    private readonly CancellationTokenSource updateCancellation = new CancellationTokenSource();
    private ComboBox homeDurationChoice;
    private int selectedMinutes = 45;
    private DateTime? recordDate = DateTime.Today;
    private DatePicker recordDateChoice;
    private ComboBox recordKindChoice;
    private string logFilter = "全部记录";
    private bool showSafetyRecords;
    private readonly HashSet<string> expandedRecords = new HashSet<string>();
    private SimpleSettingsDraft simpleSettingsDraft;
    private int usageOffset, usageKind;
    private bool usageLoading;
    private string usageLoadedKey, usageError;
    private DateTime nextUsageRefresh;
    private UsagePage usageData;

    private readonly StackPanel content = new StackPanel { Margin = new Thickness(36, 0, 36, 36) };
    private readonly ScrollViewer scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly Dictionary<string, Button> navigation = new Dictionary<string, Button>();
    private readonly TextBlock pageTitle = Text("", 24, Ink, FontWeights.Bold, new Thickness(0, 0, 0, 6));
    private readonly TextBlock headerState = Text("", 12, Muted, FontWeights.Normal, new Thickness(0, 0, 0, 4));
    private readonly TextBlock headerStudy = Text("", 12, Muted, FontWeights.Normal, new Thickness(0, 0, 0, 4));
    private readonly TextBlock headerSummary = Text("", 12, "#A16625", FontWeights.SemiBold, new Thickness(0));
    private readonly TextBlock updateNotice = Text("", 12, "#8C591F", FontWeights.SemiBold, new Thickness(0, 9, 14, 0));
    private readonly Border updateBanner = new Border { Background = Brush("#FFF2DF"), CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 10, 16, 10), Margin = new Thickness(36, 0, 36, 14), Visibility = Visibility.Collapsed };
    private readonly TextBlock toastText = Text("", 12, Blue, FontWeights.SemiBold, new Thickness(0));
    private readonly Border toast = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 11, 18, 11), Margin = new Thickness(36, 0, 36, 22), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Visibility = Visibility.Collapsed };
    private readonly DispatcherTimer toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
    private readonly DispatcherTimer pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };

    /// <summary>
    /// Builds the whole window in code. A preview window gets a built-in sample snapshot, starts no
    /// timers and sends nothing; otherwise the snapshot stays empty until UseParentAuthorization
    /// hands over the gate's sign-in, and a poll keeps status, usage and the update check current.
    /// </summary>
    public MainWindow(GuardClient client, bool preview)
    {
        this.client = client;
        this.preview = preview;
        snapshot = NormalizeSnapshot(preview ? PreviewSnapshot() : new GuardSnapshot());
        Title = preview ? "珅泽守护 · 界面预览" : "珅泽守护 · 家长管理";
        Width = 1120; Height = 760; MinWidth = 900; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brush(BackgroundColor);
        FontFamily = new FontFamily("Microsoft YaHei UI");

        Grid root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        StackPanel menu = new StackPanel { Margin = new Thickness(20, 28, 20, 20) };
        menu.Children.Add(Text("珅泽守护", 20, Ink, FontWeights.Bold, new Thickness(6, 0, 0, 4)));
        menu.Children.Add(Text(preview ? "界面预览" : "家长管理", 11, Muted, FontWeights.Normal, new Thickness(6, 0, 0, 24)));
        foreach (string key in new[] { "首页", "允许使用", "使用记录", "设置", "帮助" })
        {
            Button button = ActionButton(key, () => Navigate(key));
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.Margin = new Thickness(0, 0, 0, 8);
            navigation[key] = button;
            menu.Children.Add(button);
        }
        root.Children.Add(new Border { Background = Brushes.White, BorderBrush = Brush(Line), BorderThickness = new Thickness(0, 0, 1, 0), Child = menu });

        Grid main = new Grid();
        main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        main.RowDefinitions.Add(new RowDefinition());
        StackPanel header = new StackPanel { Margin = new Thickness(36, 28, 36, 18) };
        header.Children.Add(pageTitle);
        header.Children.Add(headerState);
        header.Children.Add(headerStudy);
        header.Children.Add(headerSummary);
        main.Children.Add(header);
        WrapPanel banner = new WrapPanel();
        banner.Children.Add(updateNotice);
        banner.Children.Add(ActionButton("查看更新", async () => await UpdatesAsync(), false));
        updateBanner.Child = banner;
        Grid.SetRow(updateBanner, 1);
        main.Children.Add(updateBanner);
        scroller.Content = content;
        Grid.SetRow(scroller, 2);
        main.Children.Add(scroller);
        toast.Child = toastText;
        Grid.SetRow(toast, 2);
        main.Children.Add(toast);
        Grid.SetColumn(main, 1);
        root.Children.Add(main);
        Content = root;

        toastTimer.Tick += delegate { toastTimer.Stop(); toast.Visibility = Visibility.Collapsed; };
        pollTimer.Tick += async delegate
        {
            await RefreshAsync(false);
            await RefreshUsageAsync(false);
            CheckForUpdatesInBackground();
        };
        if (!preview) pollTimer.Start();
        // The first signed-in opening offers the learning setup until the config marks it done.
        Loaded += async delegate { if (!preview) await FinishDeviceLearningSetup(false); };
        // The session is not ended here: the web panel that opens this window as its fallback
        // shares the token, and an unused token expires on its own.
        Closed += delegate
        {
            closingPanel = true;
            updateCancellation.Cancel();
            pollTimer.Stop();
            toastTimer.Stop();
        };
        UpdateHeader();
        DrawPage();
    }

    /// <summary>
    /// Takes over a sign-in made elsewhere (the gate, the web panel or the registration window).
    /// </summary>
    public void UseParentAuthorization(GuardResponse authorization)
    {
        if (authorization == null) return;
        token = authorization.Token ?? "";
        if (authorization.Snapshot != null) snapshot = NormalizeSnapshot(authorization.Snapshot);
        connectionOk = authorization.Ok;
        lastParentUseUtc = DateTime.UtcNow;
        UpdateHeader();
        DrawPage();
    }

    /// <summary>
    /// Shows one page of the preview by its key (首页, 允许使用, 使用记录, 设置, 上课计划, 在座提醒, 监控事项,
    /// 帮助); an unknown key shows the home page.
    /// </summary>
    public void ShowPreviewPage(string name)
    {
        page = name;
        DrawPage();
    }

    private static SolidColorBrush Brush(string color)
    {
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }

    /// <summary>
    /// A new page section, added to the page host that DrawPage has just cleared.
    /// </summary>
    private StackPanel PageStack()
    {
        StackPanel stack = new StackPanel();
        content.Children.Add(stack);
        return stack;
    }

    private void DrawPage()
    {
        content.Children.Clear();
        switch (page)
        {
            case "允许使用": DrawAllowed(); break;
            case "使用记录": DrawSimpleEvents(); break;
            case "设置": DrawSimpleSettings(); break;
            case "上课计划": DrawSchedules(); break;
            case "在座提醒": DrawPresence(); break;
            case "监控事项": DrawVisionOptions(); break;
            case "帮助": DrawHelp(); break;
            default: page = "首页"; DrawSimpleOverview(); break;
        }
        // The pages reached from the settings page keep the settings entry marked.
        string section = page is "上课计划" or "在座提醒" or "监控事项" ? "设置" : page;
        foreach (var entry in navigation) StyleButton(entry.Value, entry.Key == section);
        pageTitle.Text = page == "首页" ? "学习守护" : page;
    }

    private void Navigate(string target)
    {
        page = target;
        scroller.ScrollToTop();
        DrawPage();
        if (page == "使用记录") _ = RefreshUsageAsync(false);
    }

    private void UpdateHeader()
    {
        string mode = snapshot.Maintenance ? "维护中" : snapshot.Mode == "locked" ? "已锁定" : snapshot.Mode == "study" ? "持续限制中" : PolicyRules.IsLearningMode(snapshot.Mode) ? "学习中" : "休息中";
        headerState.Text = preview ? "界面预览 · 不连接后台、不修改设置" : !connectionOk ? "后台未连接" :
            HealthRules.Label(snapshot.Health, DateTime.UtcNow) + " · " + mode + " · " + (string.IsNullOrEmpty(token) ? "家长未验证" : "家长已验证");
        RefreshStudyHeaderSafely();
        RefreshHeaderSummary();
    }

    private void RefreshHeaderSummary()
    {
        headerSummary.Text = simpleSettingsDraft != null && simpleSettingsDraft.HasChanges ? "设置有尚未保存的更改。" : "";
    }

    private void RefreshStudyHeaderSafely()
    {
        try
        {
            headerStudy.Text = "学习安排：到时" + SimpleAfterClass(snapshot.Config.AfterClassMode) +
                (snapshot.Config.AutoClassOnStartup ? " · 开机自动开始学习" : "");
        }
        catch { headerStudy.Text = ""; }
    }

    /// <summary>
    /// The pages read the snapshot's lists without null checks, so missing lists become empty.
    /// </summary>
    private GuardSnapshot NormalizeSnapshot(GuardSnapshot value)
    {
        if (value == null) return snapshot;
        if (value.Config == null) value.Config = new GuardConfig();
        GuardConfig config = value.Config;
        if (config.Sites == null) config.Sites = new List<SiteRule>();
        if (config.Apps == null) config.Apps = new List<AppRule>();
        if (config.Schedules == null) config.Schedules = new List<ScheduleRule>();
        if (config.LessonPages == null) config.LessonPages = new List<LessonPageRule>();
        if (config.CloudVisionAppIds == null) config.CloudVisionAppIds = new List<string>();
        if (value.Events == null) value.Events = new List<GuardEvent>();
        return value;
    }

    private void ClearUsageHistory()
    {
        usageData = null;
        usageError = null;
        usageLoadedKey = null;
        usageOffset = 0;
    }

    private string CurrentUsageKey()
    {
        return (recordDate.HasValue ? recordDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "") + "|" + usageKind + "|" + usageOffset;
    }

    /// <summary>
    /// The "重新检查" action: asks for status at once, redraws and confirms with the message.
    /// </summary>
    private async Task RefreshAsync(string message)
    {
        if (!Accept(await SendAsync(new GuardRequest { Command = "status", Token = token }))) return;
        DrawPage();
        Notice(message, false);
    }

    private static void Busy(Button button, bool busy)
    {
        button.IsEnabled = !busy;
    }

    private static GuardSnapshot PreviewSnapshot()
    {
        string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        GuardConfig config = new GuardConfig();
        config.Apps.Add(new AppRule { Name = "腾讯会议", Path = @"C:\Program Files\Tencent\WeMeet\wemeetapp.exe", Kind = "meeting" });
        config.Apps.Add(new AppRule { Name = "Dev-C++", Path = @"C:\Program Files (x86)\Dev-Cpp\devcpp.exe", Kind = "compiler" });
        config.Sites.Add(new SiteRule { Name = "GESP OJ", Host = "gespoj.com" });
        config.Sites.Add(new SiteRule { Name = "洛谷", Host = "luogu.com.cn" });
        config.Schedules.Add(new ScheduleRule { Name = "晚课", Start = "19:00", End = "20:00" });
        GuardSnapshot sample = new GuardSnapshot
        {
            Config = config, Initialized = true, ParentRegistered = true,
            Health = new GuardHealth { Status = "ready", LastCheckUtc = now, Message = "守护已就绪" }
        };
        sample.Events.Add(new GuardEvent { Id = "preview", AtUtc = now, Kind = "blocked_site", Target = "video.example", Outcome = "blocked", Detail = "学习期间打开了未允许的网站。" });
        return sample;
    }

    // ---------- 页面按钮 ----------
    private Task OnClassAsync() => ParentAction("startClass", selectedMinutes, "学习已开始。");
    private Task OnClassEndAsync() => ParentAction("endClass", 0, "学习已结束。");
    private Task OnUnlockAsync() => ParentAction("unlock", 0, "电脑已解锁。");
    private Task OnParentLockAsync() => ParentAction("lock", 0, "电脑已锁定。");
    private Task OnAddAppAsync() => EditApp(null, false, null);
    private Task OnAddSiteAsync() => EditSite(null, false);
    private void OnEditApp(AppRule app) => _ = EditApp(app, false, null);
    private void OnEditSite(SiteRule site) => _ = EditSite(site, false);
    private Task OnRemoveAppAsync(AppRule app) => RemoveApp(app);
    private Task OnRemoveSiteAsync(SiteRule site) => RemoveSite(site);
    private void OnExtendApp(AppRule app, int minutes) => _ = QuickAccess(app.Id, false, minutes);
    private void OnExtendSite(SiteRule site, int minutes) => _ = QuickAccess(site.Id, true, minutes);
    private Task OnEditWebsiteAsync(SiteRule site) => EditTimedPage("https://" + site.Host + "/");
    private Task OnEditLessonAsync(LessonPageRule rule) => EditTimedPage(rule.Url);

    private async Task OnRemoveLessonAsync(LessonPageRule rule)
    {
        await AsParent(async () =>
        {
            if (MessageBox.Show(this, $"移除临时教学页面“{rule.Url}”？", "移除教学页面",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            var cfg = CloneConfig();
            cfg.LessonPages.RemoveAll(p => p.Url == rule.Url);
            await SaveConfig(cfg, "临时教学页面已移除。");
        });
    }

    // ---------- 设置页面 ----------
    /// <summary>
    /// One option card in a column of the restriction grid; the returned box is the option.
    /// </summary>
    private CheckBox SimpleRestrictionOption(Grid grid, int column, string title, string detail, bool value, string name)
    {
        CheckBox box = new CheckBox { Name = name, Content = title, IsChecked = value, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 7) };
        StackPanel stack = new StackPanel();
        stack.Children.Add(box);
        stack.Children.Add(Text(detail, 11, Muted, FontWeights.Normal, new Thickness(0)));
        Border card = Card(15);
        card.Margin = new Thickness(column == 0 ? 0 : 6, 0, column == 2 ? 0 : 6, 0);
        card.Child = stack;
        Grid.SetColumn(card, column);
        grid.Children.Add(card);
        return box;
    }

    private TextBlock SimpleSettingFeedback()
    {
        TextBlock feedback = Text("", 12, Muted, FontWeights.Normal, new Thickness(4, 0, 0, 0));
        feedback.VerticalAlignment = VerticalAlignment.Center;
        return feedback;
    }

    private UIElement SimpleSaveRow(string label, Func<Task> save, TextBlock feedback)
    {
        StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        row.Children.Add(ActionButton(label, async () => await save(), true));
        row.Children.Add(feedback);
        return row;
    }

    /// <summary>
    /// The reminder choice index: 0 仅记录 (silent), 1 弹窗提醒 (visual, also for unknown values), 2 语音提醒 (tts).
    /// </summary>
    private static int SimpleReminderMode(GuardConfig config)
    {
        return config.WarningMode == "silent" ? 0 : config.WarningMode == "tts" ? 2 : 1;
    }

    private static void ApplySimpleReminderMode(GuardConfig config, int index)
    {
        config.WarningMode = index == 0 ? "silent" : index == 2 ? "tts" : "visual";
    }

    private UIElement SimpleSettingsExpander(string title, string detail, UIElement body, string name)
    {
        Border card = Card(22);
        card.Margin = new Thickness(0, 0, 0, 14);
        if (body is FrameworkElement element) element.Margin = new Thickness(0, 18, 0, 0);
        card.Child = new Expander { Name = name, Header = SectionHeading(title, detail), Content = body };
        return card;
    }

    /// <summary>
    /// An ActionHeading whose detail line is computed again whenever the kept settings page is
    /// shown again.
    /// </summary>
    private UIElement SimpleLiveActionHeading(string title, Func<string> detail, string action, Action callback, SimpleSettingsDraft draft)
    {
        Grid heading = (Grid)ActionHeading(title, detail(), action, callback);
        TextBlock label = (TextBlock)((StackPanel)heading.Children[0]).Children[1];
        draft.RefreshLabels.Add(() => label.Text = detail());
        return heading;
    }

    private void DrawSimpleMaintenanceSettings(StackPanel stack)
    {
        StackPanel body = new StackPanel();
        WrapPanel actions = new WrapPanel();
        actions.Children.Add(ActionButton("检查更新", async () => await CheckUpdatesAsync(), false));
        actions.Children.Add(ActionButton("课前检查", ShowClassroomCheck, false));
        actions.Children.Add(ActionButton("选择学习工具", async () => await FinishDeviceLearningSetup(true), false));
        actions.Children.Add(ActionButton("修复安装", StartSimpleRepair, false));
        actions.Children.Add(ActionButton("卸载", async () => await OpenSimpleUninstall(), false));
        body.Children.Add(actions);
        body.Children.Add(Text("修复和卸载由安装程序完成，需要家长密码和 Windows 授权。", 11, Muted, FontWeights.Normal, new Thickness(0, 12, 0, 0)));
        stack.Children.Add(SimpleSettingsExpander("版本与维护", "检查更新、课前检查、修复与卸载", body, "MaintenanceSettings"));
    }

    // ---------- AI 画面识别 ----------
    private void DrawCloudVisionSettings(StackPanel stack)
    {
        Border card = Card(24);
        card.Child = new VisionSettingsPanel(snapshot, CheckVisionServiceAsync, SaveVisionSettingsAsync);
        stack.Children.Add(card);
    }

    /// <summary>
    /// Asks the service for status; it is ready when the reply carries the vision state.
    /// </summary>
    private async Task<VisionServiceAvailability> CheckVisionServiceAsync(CancellationToken cancellation)
    {
        if (preview) return VisionServiceAvailability.Unknown;
        var response = await SendAsync(new GuardRequest { Command = "status", Token = token });
        if (cancellation.IsCancellationRequested || !Accept(response) || response.Snapshot == null) return VisionServiceAvailability.Unknown;
        return response.Snapshot.Vision == null ? VisionServiceAvailability.NotConfigured : VisionServiceAvailability.Ready;
    }

    /// <summary>
    /// Replaces the shown apps' choices with the ticked ones, keeps the rest and saves the config.
    /// </summary>
    private async Task<GuardResponse> SaveVisionSettingsAsync(VisionSettingsChange change)
    {
        if (preview) return new GuardResponse { Error = "这是界面预览，不保存设置。" };
        var cfg = CloneConfig();
        cfg.CloudVisionAppIds.RemoveAll(id => change.VisibleAppIds.Contains(id));
        cfg.CloudVisionAppIds.AddRange(change.SelectedAppIds);
        cfg.CloudVisionEnabled = change.Enabled;
        cfg.CloudVisionBrowser = change.Browser;
        var response = await SendAsync(new GuardRequest { Command = "saveConfig", Token = token, Config = cfg });
        if (Accept(response)) stateRevision++;
        return response;
    }

    // ---------- 电脑使用记录 ----------
    /// <summary>
    /// Shows the loaded usage page. The filters and paging change the query and load it again;
    /// the poll keeps it current while the tab is open.
    /// </summary>
    private void DrawComputerUsage(StackPanel stack)
    {
        var card = Card(24);
        var usage = new StackPanel();
        usage.Children.Add(SectionHeading("电脑使用记录", "记录打开过的软件和网站，供家长了解学习时间。"));
        var filters = new WrapPanel { Margin = new Thickness(0, 18, 0, 12) };
        recordDateChoice = new DatePicker { SelectedDate = recordDate, Width = 150, Height = 36, Margin = new Thickness(0, 0, 10, 0) };
        recordDateChoice.SelectedDateChanged += (_, __) =>
        {
            if (recordDate != recordDateChoice.SelectedDate) { recordDate = recordDateChoice.SelectedDate; usageOffset = 0; RefreshUsage(); }
        };
        filters.Children.Add(recordDateChoice);
        recordKindChoice = new ComboBox { Width = 130, Height = 36, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        // The index is the query's kind: 0 all, 1 apps, 2 sites.
        foreach (string item in new[] { "全部使用", "软件", "网站" }) recordKindChoice.Items.Add(item);
        recordKindChoice.SelectedIndex = usageKind;
        recordKindChoice.SelectionChanged += (_, __) =>
        {
            if (usageKind != recordKindChoice.SelectedIndex) { usageKind = recordKindChoice.SelectedIndex; usageOffset = 0; RefreshUsage(); }
        };
        filters.Children.Add(recordKindChoice);
        filters.Children.Add(ActionButton("所有日期", () => { recordDate = null; usageOffset = 0; DrawPage(); RefreshUsage(); }, false));
        filters.Children.Add(ActionButton("刷新", RefreshUsage, false));
        usage.Children.Add(filters);

        var records = usageData == null || usageData.Records == null ? new List<UsageRecord>() : usageData.Records;
        if (!string.IsNullOrEmpty(usageError)) usage.Children.Add(Empty("暂时无法读取使用记录", usageError));
        else if (records.Count == 0)
            usage.Children.Add(Empty(preview ? "预览不读取使用记录" : usageLoading || usageData == null ? "正在读取使用记录…" : "这一天没有使用记录",
                "孩子打开允许的软件或网站后，会在这里显示。"));
        else
        {
            foreach (var record in records)
            {
                var row = new StackPanel();
                row.Children.Add(Text(record.Target ?? "", 13, Ink, FontWeights.SemiBold, new Thickness(0, 0, 0, 5)));
                row.Children.Add(Text((record.Kind == "site_opened" ? "网站" : "软件") + "  ·  " + record.Day + "  ·  " +
                    UsageClock(record.FirstAtUtc) + " — " + UsageClock(record.LastAtUtc) + "  ·  " + record.Count + " 次", 11, Muted,
                    FontWeights.Normal, new Thickness(0)));
                usage.Children.Add(new Border { BorderBrush = Brush(Line), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 12, 0, 12), Child = row });
            }
            var pager = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            pager.Children.Add(Text("第 " + (usageOffset + 1) + "–" + (usageOffset + records.Count) + " 条，共 " + usageData.Total + " 条",
                12, Muted, FontWeights.Normal, new Thickness(0, 9, 14, 0)));
            if (usageOffset > 0)
                pager.Children.Add(ActionButton("上一页", () => { usageOffset = Math.Max(0, usageOffset - UsagePageSize); RefreshUsage(); }, false));
            if (usageOffset + records.Count < usageData.Total)
                pager.Children.Add(ActionButton("下一页", () => { usageOffset += UsagePageSize; RefreshUsage(); }, false));
            usage.Children.Add(pager);
        }
        card.Child = usage;
        stack.Children.Add(card);
    }

    private static string UsageClock(string utc)
    {
        return DateTime.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime value)
            ? value.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture) : "--:--";
    }

    // ---------- 添加学习应用 ----------
    private async Task EditApp(AppRule? existing, bool temporary, InstalledApplication? suggested)
    {
        await AsParent(async () =>
        {
            var form = new FormDialog(this, existing == null ? "添加学习应用" : "编辑学习应用",
                "选择已安装的应用主程序。后台会校验并保存文件标识。");
            // The prefill comes from the existing rule first, then from the suggested installed
            // program, and otherwise is empty text.
            var name = form.AddText("应用名称", existing?.Name ?? suggested?.Name ?? "");
            form.BeginAdvanced("程序位置与详细设置");
            var path = form.AddText("程序完整路径", existing?.Path ?? suggested?.ExePath ?? "");
            form.EndAdvanced();
            form.AddButton("浏览这台电脑…", () =>
            {
                var dialog = new OpenFileDialog { Filter = "程序 (*.exe)|*.exe|所有文件|*.*", CheckFileExists = false };
                if (dialog.ShowDialog(this) == true) path.Text = dialog.FileName;
            });
            // The list order sets the mapping used here and when saving: 0 is meeting, 1 is
            // compiler and 2 is everything else. An existing Kind of "custom", or any unknown
            // value, selects index 2.
            var kind = form.AddChoice("应用用途", new[] { "腾讯会议", "Dev-C++ / 编程工具", "其他学习应用" },
                existing == null ? SuggestedAppKind(suggested) : existing.Kind == "meeting" ? 0 : existing.Kind == "compiler" ? 1 : 2);
            form.BeginAdvanced("更多设置（有效期与启用状态）");
            var expiry = AddExpiryChoice(form, existing?.ExpiresUtc, temporary);
            var enabled = form.AddCheck("启用此规则", existing == null || existing.Enabled);
            form.EndAdvanced();
            // Returns the message of the first rule that fails, or null when both pass. Lengths
            // are measured after trimming, so "  C:\a.exe " counts as 8 characters.
            form.Validation = () => name.Text.Trim().Length is < 1 or > 60 ? "应用名称需为 1–60 个字符。" :
                path.Text.Trim().Length is < 4 or > 259 ? "程序路径需为 4–259 个字符。" : null;
            if (form.ShowDialog() != true) return;
            var cfg = CloneConfig();
            // The rule is looked up inside cfg rather than reusing existing, so the field edits
            // below go into the config that SaveConfig receives. First throws if that Id is no
            // longer in cfg.
            var item = existing == null
                ? new AppRule { Id = Guid.NewGuid().ToString("N") }
                : cfg.Apps.First(a => a.Id == existing.Id);
            item.Name = name.Text.Trim(); item.Path = path.Text.Trim();
            item.Kind = kind.SelectedIndex == 0 ? "meeting" : kind.SelectedIndex == 1 ? "compiler" : "custom";
            item.Enabled = enabled.IsChecked == true; item.Sha256 = ""; // 保存时由后台重新校验
            item.ExpiresUtc = SelectedExpiry(expiry, existing?.ExpiresUtc);
            // Both refusals return after the item is filled in but before Add and SaveConfig, so a
            // refused rule is never saved. Disabled rules skip the restriction check.
            if (item.Enabled && MonitorRules.BlocksApp(item.Path, cfg))
            { Notice($"此软件受“{MonitorRules.Label(MonitorRules.ClassifyApp(item.Path))}”限制，请先在“设置 → 限制内容”核对。", true); return; }
            // The duplicate-path check ignores case and runs only for new entries.
            if (existing == null && cfg.Apps.Any(a => string.Equals(a.Path, item.Path, StringComparison.OrdinalIgnoreCase)))
            { Notice("此程序已在白名单中，请编辑已有入口。", true); return; }
            if (existing == null) cfg.Apps.Add(item);
            await SaveConfig(cfg, "允许的软件已保存。");
        });
    }

    // ---------- 删除应用 ----------
    private async Task RemoveApp(AppRule existing)
    {
        await AsParent(async () =>
        {
            if (MessageBox.Show(this, $"从学习入口和白名单移除“{existing.Name}”？\n不会卸载原软件；课堂中此应用将不再被允许。",
                "移除应用", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            var cfg = CloneConfig();
            // RemoveAll removes every rule with that Id and does nothing if none remains.
            cfg.Apps.RemoveAll(a => a.Id == existing.Id);
            await SaveConfig(cfg, "应用已移除。");
        });
    }

    // ---------- 上课计划 ----------
    private async Task EditSchedule(ScheduleRule? existing)
    {
        await AsParent(async () =>
        {
            var form = new FormDialog(this, existing == null ? "新建上课计划" : "编辑上课计划",
                "按电脑本地时间执行；结束时间早于开始时间时跨越午夜。");
            var name = form.AddText("计划名称", existing?.Name ?? "编程课堂");
            var days = form.AddText("上课日：1 周一，…，6 周六，0 周日，用英文逗号分隔", existing?.Days ?? "1,2,3,4,5");
            var start = form.AddText("开始时间（24 小时制 HH:mm）", existing?.Start ?? "19:00");
            var end = form.AddText("结束时间（24 小时制 HH:mm）", existing?.End ?? "20:00");
            var enabled = form.AddCheck("启用此计划", existing == null || existing.Enabled);
            if (form.ShowDialog() != true) return;
            var cfg = CloneConfig();
            var item = existing == null
                ? new ScheduleRule { Id = Guid.NewGuid().ToString("N") }
                : cfg.Schedules.First(s => s.Id == existing.Id);
            item.Name = name.Text.Trim(); item.Days = days.Text.Trim();
            item.Start = start.Text.Trim(); item.End = end.Text.Trim();
            item.Enabled = enabled.IsChecked == true;
            if (existing == null) cfg.Schedules.Add(item);
            await SaveConfig(cfg, "上课计划已保存。");
        });
    }

    /// <summary>
    /// Follows the same steps as RemoveApp, but for schedules: confirm, clone, RemoveAll by Id,
    /// then save.
    /// </summary>
    private async Task DeleteSchedule(ScheduleRule existing)
    {
        await AsParent(async () =>
        {
            if (MessageBox.Show(this, $"删除“{existing.Name}”上课计划？", "删除计划",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            var cfg = CloneConfig();
            cfg.Schedules.RemoveAll(s => s.Id == existing.Id);
            await SaveConfig(cfg, "上课计划已删除。");
        });
    }

    // ---------- 计划编辑面板 ----------
    private async void AddSchedule(object sender, RoutedEventArgs e) => await EditSchedule(null);
}
