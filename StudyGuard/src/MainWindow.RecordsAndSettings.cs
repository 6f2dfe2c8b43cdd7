/*
 * Builds parts of the parent window in code: allowed-item rows with a menu of allowance actions,
 * the two-tab record page with date and kind filters, and the simple settings page, whose sections
 * each track their own changes and save separately. Every draw method builds new WPF elements from
 * the current snapshot field. Accept replaces snapshot from each reply before DrawPage redraws
 * the page. Filter choices, expanded records and the settings draft are kept in fields so
 * they survive the full-page redraws that DrawPage causes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using StudyGuard.Core;

namespace StudyGuard {
public sealed partial class MainWindow : Window {
    /// <summary>
    /// Builds one three-column row for an allowed item: a fixed 58-unit kind label, the title and
    /// detail stretched across the middle, and an auto-width menu button on the right. The
    /// callbacks run only from menu clicks, so the caller decides what edit, remove, temporary and
    /// lesson do, and a null lesson leaves that entry out. conflict is tested before enabled, so an
    /// item that is both disabled and conflicting shows only the conflict line.
    /// </summary>
    private UIElement AllowedRow(string kind, string title, string detail, bool enabled, bool conflict,
        Action edit, Action remove, Action<int> temporary, Action lesson, string location) {
        var row = new Grid { Margin = new Thickness(0, 13, 0, 13) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(Text(kind, 12, Blue, FontWeights.SemiBold, new Thickness(0, 4, 0, 0)));
        var info = new StackPanel();
        info.Children.Add(Text(title, 15, Ink, FontWeights.SemiBold, new Thickness(0, 0, 0, 5)));
        info.Children.Add(Text(detail, 11, Muted, FontWeights.Normal, new Thickness(0, 0, 10, 0)));
        if (conflict) info.Children.Add(Text("受“限制内容”拦截，请在设置中核对。", 11, "#A16625", FontWeights.Normal, new Thickness(0, 5, 0, 0)));
        else if (!enabled) info.Children.Add(Text("已停用或到期", 11, Muted, FontWeights.Normal, new Thickness(0, 5, 0, 0)));
        Grid.SetColumn(info, 1);
        row.Children.Add(info);

        // The button's own action is empty; the Click handler attached below opens the context
        // menu, so a left click shows the same menu as a right click.
        var more = ActionButton("更多 ▾", () => { }, false);
        more.Margin = new Thickness(12, 0, 0, 0);
        more.VerticalAlignment = VerticalAlignment.Center;
        var menu = new ContextMenu();
        menu.Items.Add(MenuAction("编辑", edit));
        var access = new MenuItem { Header = "允许时长" };
        // Zero means an open-ended allowance and gets its own label, while the other values are
        // labelled by ClassDuration.Label. Each lambda captures that iteration's minutes, so
        // clicking the 30 entry calls temporary(30).
        foreach (var minutes in new[] { 15, 30, 60, 120, 0 })
            access.Items.Add(MenuAction(minutes == 0 ? "长期允许" : ClassDuration.Label(minutes), () => temporary(minutes)));
        menu.Items.Add(access);
        if (lesson != null) menu.Items.Add(MenuAction("临时允许教学页面…", lesson));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuAction("移除", remove));
        more.ContextMenu = menu;
        // The location string appears only as this button's tooltip.
        more.ToolTip = location;
        // PlacementTarget and Placement are set on every click, so the menu always opens directly
        // below this row's button.
        more.Click += (_, __) => { menu.PlacementTarget = more; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; menu.IsOpen = true; };
        Grid.SetColumn(more, 2);
        row.Children.Add(more);

        // Only a top border is drawn, so rows stacked one after another are separated by single
        // lines.
        return new Border { BorderBrush = Brush(Line), BorderThickness = new Thickness(0, 1, 0, 0), Child = row };
    }

    /// <summary>
    /// Wraps a callback in a menu item; the click arguments are discarded, so the action receives
    /// nothing about the event.
    /// </summary>
    private static MenuItem MenuAction(string text, Action action) {
        var item = new MenuItem { Header = text };
        item.Click += (_, __) => action();
        return item;
    }

    /// <summary>
    /// Picks a kind index for an installed application by matching substrings in its name and
    /// executable path together. A match on the first pair of substrings gives 0, a match on the
    /// second pair gives 1, and null or no match gives 2. For example, an app whose name and path
    /// contain none of these substrings returns 2.
    /// </summary>
    private static int SuggestedAppKind(InstalledApplication app) {
        if (app == null) return 2;
        // Lower-casing once lets the ASCII substrings match whatever case the name or path uses;
        // the Chinese substring is not affected by case.
        string value = (app.Name + " " + app.ExePath).ToLowerInvariant();
        if (value.Contains("腾讯会议") || value.Contains("wemeet")) return 0;
        if (value.Contains("dev-c++") || value.Contains("devcpp")) return 1;
        return 2;
    }

    private static string AllowanceError(string value, bool site, GuardConfig config) {
        bool conflict = site
            ? MonitorRules.BlocksSite("https://" + value, config)
            : MonitorRules.BlocksApp(value, config);
        return conflict ? "此项目仍受分类限制，请先在“设置 → 限制内容”核对。" : null;
    }

    /// <summary>
    /// Draws both tab buttons and then only the selected record view. Each tab flips
    /// showSafetyRecords and redraws the whole page, and the last ActionButton argument marks which
    /// tab is current.
    /// </summary>
    private void DrawSimpleEvents() {
        var stack = PageStack();
        var tabs = new WrapPanel { Margin = new Thickness(0, 0, 0, 18) };
        var usageTab = ActionButton("电脑使用记录", () => { showSafetyRecords = false; DrawPage(); }, !showSafetyRecords);
        usageTab.Name = "ComputerUsageTab";
        tabs.Children.Add(usageTab);
        var safetyTab = ActionButton("拦截与提醒", () => { showSafetyRecords = true; DrawPage(); }, showSafetyRecords);
        safetyTab.Name = "SafetyRecordsTab";
        tabs.Children.Add(safetyTab);
        stack.Children.Add(tabs);
        if (!showSafetyRecords) {
            DrawComputerUsage(stack);
            return;
        }
        DrawSafetyRecords(stack);
    }

    /// <summary>
    /// Builds the filtered list of blocks and reminders. The date picker and the kind box write
    /// into recordDate and logFilter, and they redraw the page only when the value actually
    /// changed.
    /// </summary>
    private void DrawSafetyRecords(StackPanel stack) {
        var card = Card(24);
        var safety = new StackPanel();
        safety.Children.Add(SectionHeading("拦截与提醒", "这里单独记录访问拦截、提醒和系统事件。正常打开软件或网站不会记作违规。"));
        var filters = new WrapPanel { Margin = new Thickness(0, 18, 0, 12) };
        // The picker is kept in a field so InteractingWithPage can tell whether its drop-down is
        // open or it has keyboard focus.
        recordDateChoice = new DatePicker {
            SelectedDate = recordDate, Width = 150, Height = 36, Margin = new Thickness(0, 0, 10, 0)
        };
        recordDateChoice.SelectedDateChanged += (_, __) =>
        {
            // A new date also resets usageOffset to 0, so the offset starts from zero again for
            // the new day.
            if (recordDate != recordDateChoice.SelectedDate) { recordDate = recordDateChoice.SelectedDate; usageOffset = 0; DrawPage(); }
        };
        filters.Children.Add(recordDateChoice);
        recordKindChoice = new ComboBox {
            Width = 130, Height = 36, VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        foreach (string item in new[] { "全部记录", "访问拦截", "视频", "游戏", "AI 工具",
            "AI 画面抽检", "在座提醒", "系统与课程" }) recordKindChoice.Items.Add(item);
        // SelectedItem is assigned before the SelectionChanged handler is attached, which restores
        // the previous filter without causing a redraw.
        recordKindChoice.SelectedItem = logFilter;
        recordKindChoice.SelectionChanged += (_, __) =>
        {
            if (logFilter != (string)recordKindChoice.SelectedItem) { logFilter = (string)recordKindChoice.SelectedItem; DrawPage(); }
        };
        filters.Children.Add(recordKindChoice);
        // Setting recordDate to null removes the date filter completely, and the rebuilt picker
        // then shows no date.
        filters.Children.Add(ActionButton("所有日期", () => { recordDate = null; usageOffset = 0; DrawPage(); }, false));
        safety.Children.Add(filters);

        // Newest first; the sort compares the AtUtc strings themselves, not parsed times.
        IEnumerable<GuardEvent> events = snapshot.Events.OrderByDescending(e => e.AtUtc);
        if (recordDate != null) events = events.Where(e => EventOnDate(e, recordDate.Value));
        // Fixed filters map to fixed event kinds. Any other named filter, such as video, games or
        // AI tools, is compared with the label of the event's category, and
        // MonitorRules.EventCategory supplies the category when Category is null. Events whose
        // AtUtc cannot be parsed are dropped by the date filter but kept when all dates are shown.
        if (logFilter == "访问拦截") events = events.Where(e => e.Kind == "blocked_site" || e.Kind == "blocked_app");
        else if (logFilter == "在座提醒") events = events.Where(e => e.Kind.StartsWith("presence_", StringComparison.Ordinal) || e.Kind == "camera_unavailable");
        else if (logFilter == "AI 画面抽检") events = events.Where(e => e.Kind == "ai_screen");
        else if (logFilter == "系统与课程") events = events.Where(e => e.Kind == "system" || e.Kind == "mode");
        else if (logFilter != "全部记录") events = events.Where(e => MonitorRules.Label(e.Category ?? MonitorRules.EventCategory(e)) == logFilter);
        // At most 200 matching events are drawn. shown counts them so that the empty message
        // appears only when nothing matched.
        int shown = 0;
        foreach (var item in events.Take(200)) {
            shown++;
            // A timestamp that cannot be parsed still produces a row, labelled as an unknown time,
            // instead of being skipped.
            string time = DateTime.TryParse(item.AtUtc, out DateTime utc)
                ? utc.ToLocalTime().ToString("MM-dd HH:mm")
                : "时间未知";
            var detail = Text(item.Detail ?? "", 12, Muted, FontWeights.Normal, new Thickness(18, 7, 12, 14));
            var header = new StackPanel();
            header.Children.Add(Text(
                time + "  ·  " + EventName(item.Kind) + "  ·  " + OutcomeName(item.Outcome), 12, Ink,
                FontWeights.SemiBold, new Thickness(0, 0, 0, 5)));
            header.Children.Add(Text(item.Target ?? "", 12, Muted, FontWeights.Normal, new Thickness(0)));
            string key = RecordKey(item);
            var record = new Expander {
                Header = header, Content = detail,
                IsExpanded = expandedRecords.Contains(key),
                Margin = new Thickness(0, 8, 0, 8),
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // The expander updates expandedRecords itself, so rows the parent opened stay open
            // after the next DrawPage.
            record.Expanded += (_, __) => expandedRecords.Add(key);
            record.Collapsed += (_, __) => expandedRecords.Remove(key);
            safety.Children.Add(record);
        }
        if (shown == 0) safety.Children.Add(Empty("这一天没有相关记录", "有访问拦截或提醒时，会在这里显示。"));

        card.Child = safety;
        stack.Children.Add(card);
    }

    /// <summary>
    /// Compares the local calendar date of the stored UTC time with the chosen date. An event
    /// stored at 23:30 UTC falls on the next local day in a zone one or more hours ahead of UTC. A
    /// timestamp that cannot be parsed never matches.
    /// </summary>
    private static bool EventOnDate(GuardEvent item, DateTime date) {
        return DateTime.TryParse(item.AtUtc, out DateTime value) && value.ToLocalTime().Date == date.Date;
    }

    /// <summary>
    /// The key keeps the expanded state across redraws. Events without an Id fall back to time,
    /// kind, target and detail joined with "|", so two identical events without Ids share one
    /// expanded state.
    /// </summary>
    private static string RecordKey(GuardEvent item) {
        return item.Id ?? string.Join("|", item.AtUtc, item.Kind, item.Target, item.Detail);
    }

    /// <summary>
    /// Reports whether the parent is in the middle of using a drop-down or the date field on the
    /// current page. Only the home duration box and the two record filters are checked. Each is
    /// tested for null because it exists only after its page has been drawn.
    /// </summary>
    private bool InteractingWithPage() {
        return (page == "首页" && homeDurationChoice != null && homeDurationChoice.IsDropDownOpen)
            || (page == "使用记录"
                && ((recordDateChoice != null && (recordDateChoice.IsDropDownOpen || recordDateChoice.IsKeyboardFocusWithin))
                    || (recordKindChoice != null && recordKindChoice.IsDropDownOpen)));
    }

    /// <summary>
    /// This page holds only the cloud vision settings, drawn into a new page stack.
    /// </summary>
    private void DrawVisionOptions() {
        var stack = PageStack();
        DrawCloudVisionSettings(stack);
    }

    /// <summary>
    /// Builds the simple settings page or reuses the previous one. When the cached draft has
    /// unsaved changes or saves still running, each edit's Refresh and each label refresher run,
    /// and the old root is attached again. Redraws therefore do not throw away the parent's
    /// choices. Otherwise a new draft is created, and every section adds a SimpleSettingsEdit whose
    /// delegates close over that section's controls and flags.
    /// </summary>
    private void DrawSimpleSettings() {
        if (simpleSettingsDraft != null && (simpleSettingsDraft.HasChanges || simpleSettingsDraft.ActiveSaves > 0)) {
            foreach (var edit in simpleSettingsDraft.Edits) edit.Refresh();
            foreach (var refreshLabels in simpleSettingsDraft.RefreshLabels) refreshLabels();
            content.Children.Add(simpleSettingsDraft.Root);
            return;
        }
        var stack = PageStack();
        var draft = new SimpleSettingsDraft { Root = stack };
        // The draft is stored before the sections are built, so the helper sections called at the
        // end add their edits to this same draft.
        simpleSettingsDraft = draft;

        var account = Card(20);
        account.Margin = new Thickness(0, 0, 0, 14);
        account.Child = ActionHeading(
            "家长账号",
            snapshot.ParentRegistered
                ? "已完成短信注册 · 支持密码或短信登录"
                : "完成短信注册并设置密码后使用",
            "修改密码",
            ChangePasswordClicked);
        stack.Children.Add(account);

        var restriction = Card(22);
        restriction.Margin = new Thickness(0, 0, 0, 14);
        var restrictions = new StackPanel();
        restrictions.Children.Add(SectionHeading("限制内容", "学习期间生效；关闭某一项后，仍只允许使用学习白名单。"));
        var restrictionOptions = new Grid { Margin = new Thickness(0, 18, 0, 14) };
        // Three equal columns, one for each restriction option, filled by the column indexes 0 to
        // 2.
        for (int i = 0; i < 3; i++) restrictionOptions.ColumnDefinitions.Add(new ColumnDefinition());
        var videoBox = SimpleRestrictionOption(restrictionOptions, 0, "视频", "视频平台、播放资源",
            snapshot.Config.MonitorVideo, "RestrictVideo");
        var gamesBox = SimpleRestrictionOption(restrictionOptions, 1, "游戏", "游戏程序、游戏平台",
            snapshot.Config.MonitorGames, "RestrictGames");
        var aiBox = SimpleRestrictionOption(restrictionOptions, 2, "AI 工具", "已识别的 AI 网站与应用",
            snapshot.Config.MonitorAI, "RestrictAiTools");
        restrictions.Children.Add(restrictionOptions);
        var restrictionFeedback = SimpleSettingFeedback();
        // Each dirty flag becomes true on any check or uncheck, even when the box is toggled back
        // to its saved state. HasChanges reads these flags, and that is what makes
        // DrawSimpleSettings keep this page. The saved copies hold the baseline that Refresh
        // restores.
        bool videoDirty = false, gamesDirty = false, aiDirty = false, refreshRestrictions = false;
        bool savedVideo = snapshot.Config.MonitorVideo;
        bool savedGames = snapshot.Config.MonitorGames;
        bool savedAi = snapshot.Config.MonitorAI;
        Action restrictionsChanged = () => { refreshRestrictions = false; RefreshHeaderSummary(); };
        videoBox.Checked += (_, __) => { videoDirty = true; restrictionsChanged(); };
        videoBox.Unchecked += (_, __) => { videoDirty = true; restrictionsChanged(); };
        gamesBox.Checked += (_, __) => { gamesDirty = true; restrictionsChanged(); };
        gamesBox.Unchecked += (_, __) => { gamesDirty = true; restrictionsChanged(); };
        aiBox.Checked += (_, __) => { aiDirty = true; restrictionsChanged(); };
        aiBox.Unchecked += (_, __) => { aiDirty = true; restrictionsChanged(); };
        // Apply copies the boxes into the config it receives, and Saved makes the current boxes
        // the new baseline. Refresh restores the baseline only while no box has been touched, so a
        // pending edit is never overwritten.
        var restrictionEdit = new SimpleSettingsEdit {
            Body = restrictions,
            Feedback = restrictionFeedback,
            HasChanges = () => videoDirty || gamesDirty || aiDirty,
            Apply = config => {
                config.MonitorVideo = videoBox.IsChecked == true;
                config.MonitorGames = gamesBox.IsChecked == true;
                config.MonitorAI = aiBox.IsChecked == true;
            },
            Saved = () => { savedVideo = videoBox.IsChecked == true; savedGames = gamesBox.IsChecked == true; savedAi = aiBox.IsChecked == true; videoDirty = gamesDirty = aiDirty = false; },
            Refresh = () => {
                if (videoDirty || gamesDirty || aiDirty) return;
                videoBox.IsChecked = savedVideo;
                gamesBox.IsChecked = savedGames;
                aiBox.IsChecked = savedAi;
            }
        };
        draft.Edits.Add(restrictionEdit);
        // The edit is passed to SaveSimpleSettings. Exceptions are caught here so they do not
        // escape the button handler.
        restrictions.Children.Add(SimpleSaveRow("保存限制", async () => {
            try {
                await SaveSimpleSettings(draft, restrictionEdit, "限制内容已保存。");
                refreshRestrictions = true;
            } catch { }
        }, restrictionFeedback));
        restriction.Child = restrictions;
        stack.Children.Add(restriction);

        var response = Card(22);
        response.Margin = new Thickness(0, 0, 0, 14);
        var responses = new StackPanel();
        responses.Children.Add(SectionHeading("访问被拦截时", "选择一种提醒方式，访问记录始终保留。"));
        var mode = new ComboBox {
            Name = "ReminderMode", Width = 240, Height = 36, HorizontalAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 16, 0, 12)
        };
        // Item order is a contract: indexes 0, 1 and 2 map to silent, visual and tts in Apply and
        // in the save below, and SimpleReminderMode must return an index in the same order.
        mode.Items.Add("仅记录"); mode.Items.Add("弹窗提醒"); mode.Items.Add("语音提醒");
        mode.SelectedIndex = SimpleReminderMode(snapshot.Config);
        responses.Children.Add(mode);
        var voice = new StackPanel { Name = "VoiceOptions", Margin = new Thickness(0, 0, 0, 12) };
        var volumeLabel = Text("提醒音量  " + snapshot.Config.WarningVolume + "%", 12, Ink, FontWeights.Normal, new Thickness(0, 0, 0, 8));
        // The slider runs from 10 to 85 in steps of 5, and the stored volume is clamped into that
        // range before display. For example, a stored 5 shows as 10.
        var volume = new Slider {
            Name = "ReminderVolume", Minimum = 10, Maximum = 85,
            Value = Math.Max(10, Math.Min(85, snapshot.Config.WarningVolume)), TickFrequency = 5,
            IsSnapToTickEnabled = true, Width = 280, HorizontalAlignment = HorizontalAlignment.Left
        };
        voice.Children.Add(volumeLabel); voice.Children.Add(volume);
        voice.Children.Add(Text("语音同时显示访问提醒；音量只控制本应用。", 11, Muted, FontWeights.Normal, new Thickness(0, 8, 0, 0)));
        responses.Children.Add(voice);
        var reminderFeedback = SimpleSettingFeedback();
        bool modeDirty = false, volumeDirty = false, refreshReminder = false;
        int savedMode = mode.SelectedIndex;
        int savedVolume = (int)volume.Value;
        // The voice options are visible only when index 2, the spoken reminder, is selected.
        // updateVoice also runs once after the handlers are wired, to set the starting visibility.
        Action updateVoice = () => { voice.Visibility = mode.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed; };
        Action reminderChanged = () => { refreshReminder = false; RefreshHeaderSummary(); };
        mode.SelectionChanged += (_, __) => { updateVoice(); modeDirty = true; reminderChanged(); };
        volume.ValueChanged += (_, __) => { volumeLabel.Text = "提醒音量  " + (int)volume.Value + "%"; volumeDirty = true; reminderChanged(); };
        updateVoice();
        var reminderEdit = new SimpleSettingsEdit {
            Body = responses,
            Feedback = reminderFeedback,
            HasChanges = () => modeDirty || volumeDirty,
            Apply = config => {
                config.WarningMode = mode.SelectedIndex == 0 ? "silent" : mode.SelectedIndex == 1 ? "visual" : "tts";
                config.WarningVolume = (int)volume.Value;
            },
            Saved = () => { savedMode = mode.SelectedIndex; savedVolume = (int)volume.Value; modeDirty = volumeDirty = false; },
            Refresh = () => {
                if (modeDirty || volumeDirty) return;
                mode.SelectedIndex = savedMode;
                volume.Value = savedVolume;
            }
        };
        draft.Edits.Add(reminderEdit);
        responses.Children.Add(SimpleSaveRow("保存提醒", async () => {
            try {
                await SaveSimpleSettings(draft, reminderEdit, "提醒方式已保存。");
                refreshReminder = true;
            } catch { }
        }, reminderFeedback));
        response.Child = responses;
        stack.Children.Add(response);

        DrawSimpleLearningSettings(stack, draft);
        DrawSimpleMoreSettings(stack, draft);
        DrawSimpleMaintenanceSettings(stack);
    }

    /// <summary>
    /// Builds the learning-schedule section inside an expander and adds its edit to the shared
    /// draft. It uses the same dirty-flag, Apply, Saved and Refresh pattern as the sections in
    /// DrawSimpleSettings.
    /// </summary>
    private void DrawSimpleLearningSettings(StackPanel stack, SimpleSettingsDraft draft) {
        var body = new StackPanel();
        body.Children.Add(Text("计时结束后", 13, Ink, FontWeights.SemiBold, new Thickness(0, 0, 0, 8)));
        var after = new ComboBox {
            Name = "AfterLearning",
            Width = 340, Height = 36, HorizontalAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 10)
        };
        after.Items.Add("继续限制（在座提醒暂停）"); after.Items.Add("结束限制，进入休息");
        after.Items.Add("锁定电脑，等待家长解锁");
        // Stored values map to indexes as follows: study to 0, locked to 2, and anything else,
        // including idle or null, to 1. Apply maps back the same way, so an unknown stored
        // value is saved as idle.
        after.SelectedIndex = snapshot.Config.AfterClassMode == "study" ? 0
            : snapshot.Config.AfterClassMode == "locked" ? 2 : 1;
        body.Children.Add(after);
        var afterHint = Text("", 11, Muted, FontWeights.Normal, new Thickness(0, 0, 0, 18));
        // The hint text follows the selected index and is reset on every selection change and once
        // at build time.
        Action updateAfterHint = () => {
            afterHint.Text = after.SelectedIndex == 2
                ? "只有家长确认密码后才会解除。"
                : after.SelectedIndex == 0
                ? "继续按学习白名单限制，暂停校外在座和休息提醒。"
                : "仍记录违规访问。";
        };
        updateAfterHint();
        body.Children.Add(afterHint);
        var auto = new CheckBox {
            Name = "AutoStartLearning",
            Content = "电脑启动后自动开始学习",
            IsChecked = snapshot.Config.AutoClassOnStartup,
            FontSize = 13, Margin = new Thickness(0, 0, 0, 10)
        };
        body.Children.Add(auto);
        var startup = new StackPanel { Name = "AutoStartOptions" };
        startup.Children.Add(Text("后台服务重新启动时也会生效，请先核对允许使用的软件。", 11, Muted, FontWeights.Normal, new Thickness(0, 0, 0, 10)));
        // When startup study is set to permanent, -1 is passed to ClassDurationChoice.Create;
        // otherwise the stored ClassMinutes is passed. 240 is passed as the second argument.
        var duration = ClassDurationChoice.Create(snapshot.Config.PermanentClassOnStartup ? ClassDuration.Permanent : snapshot.Config.ClassMinutes, 240);
        duration.Name = "StartupClassDuration";
        duration.Margin = new Thickness(0, 0, 0, 12);
        startup.Children.Add(duration);
        body.Children.Add(startup);
        var feedback = SimpleSettingFeedback();
        bool afterDirty = false, autoDirty = false, durationDirty = false, refreshLearning = false;
        int savedAfter = after.SelectedIndex;
        int savedDuration = ClassDurationChoice.Minutes(duration);
        bool savedAuto = auto.IsChecked == true;
        Action updateStartup = () => { startup.Visibility = auto.IsChecked == true ? Visibility.Visible : Visibility.Collapsed; };
        // Changes in this section also refresh the study header, which the other sections do not
        // do.
        Action learningChanged = () => { refreshLearning = false; RefreshHeaderSummary(); RefreshStudyHeaderSafely(); };
        after.SelectionChanged += (_, __) => { updateAfterHint(); afterDirty = true; learningChanged(); };
        auto.Checked += (_, __) => { updateStartup(); autoDirty = true; learningChanged(); };
        auto.Unchecked += (_, __) => { updateStartup(); autoDirty = true; learningChanged(); };
        duration.SelectionChanged += (_, __) => { durationDirty = true; learningChanged(); };
        updateStartup();
        var learningEdit = new SimpleSettingsEdit {
            Body = body,
            Feedback = feedback,
            HasChanges = () => afterDirty || autoDirty || durationDirty,
            Apply = config => {
                config.AfterClassMode = after.SelectedIndex == 0
                    ? "study"
                    : after.SelectedIndex == 2 ? "locked" : "idle";
                config.AutoClassOnStartup = auto.IsChecked == true;
                // The permanent choice of the duration box, with auto-start on, sets
                // PermanentClassOnStartup and keeps the stored ClassMinutes. Any other choice
                // stores its minutes from ClassDurationChoice.Minutes.
                config.PermanentClassOnStartup = auto.IsChecked == true && ClassDurationChoice.Minutes(duration) == ClassDuration.Permanent;
                if (ClassDurationChoice.Minutes(duration) != ClassDuration.Permanent) config.ClassMinutes = ClassDurationChoice.Minutes(duration);
            },
            Saved = () => {
                savedAfter = after.SelectedIndex; savedDuration = ClassDurationChoice.Minutes(duration);
                savedAuto = auto.IsChecked == true;
                afterDirty = autoDirty = durationDirty = false;
            },
            Refresh = () => {
                // updateStartup is called explicitly, because assigning IsChecked a value it
                // already has raises no Checked or Unchecked event to update the visibility.
                if (afterDirty || autoDirty || durationDirty) return;
                after.SelectedIndex = savedAfter;
                ClassDurationChoice.SetMinutes(duration, savedDuration);
                auto.IsChecked = savedAuto;
                updateStartup();
            }
        };
        draft.Edits.Add(learningEdit);
        body.Children.Add(SimpleSaveRow("保存学习安排", async () => {
            try {
                // The finally block refreshes the study header whether the save completes or
                // throws.
                await SaveSimpleSettings(draft, learningEdit, "学习安排已保存；自动启动设置在下次后台启动时生效。");
                refreshLearning = true;
            } finally { RefreshStudyHeaderSafely(); }
        }, feedback));
        // The weekly plan has its own page; this button only navigates to it.
        var schedule = ActionButton("设置每周学习计划", () => Navigate("上课计划"), false);
        schedule.Margin = new Thickness(0, 18, 0, 0);
        body.Children.Add(schedule);
        stack.Children.Add(SimpleSettingsExpander("学习安排", "到时怎么做、自动开始、每周计划",
            body, "LearningScheduleSettings"));
    }

    /// <summary>
    /// Builds the expander for presence reminders, AI screen recognition and the environment check.
    /// Both headings receive their subtitles as functions that read snapshot.Config, not as fixed
    /// strings, and the draft is passed along with them.
    /// </summary>
    private void DrawSimpleMoreSettings(StackPanel stack, SimpleSettingsDraft draft) {
        var body = new StackPanel();
        body.Children.Add(SimpleLiveActionHeading("在座提醒",
            () => snapshot.Config.CameraEnabled
                ? "已开启 · 计时/永久学习时检测；继续限制阶段暂停"
                : "默认关闭，需要家长开启摄像头",
            "设置", () => Navigate("在座提醒"), draft));
        body.Children.Add(new Border { Height = 1, Background = Brush(Line), Margin = new Thickness(0, 18, 0, 18) });
        body.Children.Add(SimpleLiveActionHeading("AI 画面识别",
            () => snapshot.Config.CloudVisionEnabled
                ? "已选择开启；是否可用取决于云端授权和额度"
                : "默认关闭；开启前需云端授权和额度",
            "设置", () => Navigate("监控事项"), draft));
        body.Children.Add(Text("画面识别与 AI 工具限制分开设置。开启后每 3 分钟抽检一次选定画面，仅供家长核对。",
            11, Muted, FontWeights.Normal, new Thickness(0, 10, 0, 18)));
        // The status request replaces snapshot and redraws the page before the modal dialog
        // opens, so the page behind the dialog already shows the new state. If the request fails,
        // the dialog is skipped and an error is shown.
        var checking = ActionButton("检查学习环境", async () => {
            try {
                if (!Accept(await SendAsync(new GuardRequest { Command = "status", Token = token }))) return;
                DrawPage();
                var dialog = new DiagnosticsWindow(snapshot) { Owner = this };
                dialog.ShowDialog();
            } catch (Exception error) { Notice("学习环境检查没有完成：" + error.Message, true); }
        }, false);
        body.Children.Add(checking);
        body.Children.Add(Text("短信通知：账号注册、登录验证码和开启后的事件提醒可用；"
            + "违规访问请在“使用记录”中查看。", 11, Muted, FontWeights.Normal, new Thickness(0, 18, 0, 0)));
        stack.Children.Add(SimpleSettingsExpander("更多功能", "在座提醒、AI 画面识别、学习环境检查",
            body, "MoreLearningSettings"));
    }
}
}
