/*
 * Builds the guard's two main pages in code rather than markup. Small static factories make
 * wrapped text, pill badges, headings, list rows and rounded buttons. DrawSimpleOverview and
 * DrawAllowed assemble whole pages from those factories. Each drawing call fills a fresh PageStack
 * panel from the shared snapshot and the preview and connectionOk flags, so every state change
 * needs a redraw to show. Buttons route clicks to async handlers for refreshing, sessions,
 * locking, navigation and rule edits. The home page's duration selector is the one control that
 * updates in place, writing selectedMinutes and rewriting the end note without a redraw.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using StudyGuard.Protection;
using StudyGuard.Updates;
using System.IO;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace StudyGuard;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Every label in the window comes from here, and wrapping is always on, so long detail strings
    /// break inside their card instead of clipping at its edge.
    /// </summary>
    private static TextBlock Text(string value, double size, string color, FontWeight weight, Thickness margin)
    {
        return new TextBlock { Text = value, FontSize = size, Foreground = Brush(color), FontWeight = weight,
            Margin = margin, TextWrapping = TextWrapping.Wrap };
    }

    /// <summary>
    /// Left alignment keeps the pill only as wide as its text, instead of stretching across the
    /// parent stack.
    /// </summary>
    private static UIElement Badge(string label, string color, string background)
    {
        Border border = new()
        {
            CornerRadius = new CornerRadius(13), Background = Brush(background),
            Padding = new Thickness(11, 5, 11, 5), HorizontalAlignment = HorizontalAlignment.Left
        };
        border.Child = Text("●  " + label, 10, color, FontWeights.SemiBold, new Thickness(0));
        return border;
    }

    /// <summary>
    /// The title gets a bottom margin of 7 so the smaller detail line sits under it; the detail has
    /// no margin, so callers control the space below.
    /// </summary>
    private static UIElement SectionHeading(string title, string detail)
    {
        return new StackPanel
        {
            Children =
            {
                Text(title, 16, Ink, FontWeights.Bold, new Thickness(0, 0, 0, 7)),
                Text(detail, 10, Muted, FontWeights.Normal, new Thickness(0))
            }
        };
    }

    /// <summary>
    /// The first column is star-sized and the second is Auto, so the button keeps its natural width
    /// and a long heading wraps instead of pushing the button out.
    /// </summary>
    private static UIElement ActionHeading(string title, string detail, string action, Action callback)
    {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(SectionHeading(title, detail));
        Button button = ActionButton(action, callback);
        button.Margin = new Thickness(15, 0, 0, 0);
        button.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(button, 1);
        grid.Children.Add(button);
        return grid;
    }

    /// <summary>
    /// The value sits in the Auto column against the right edge, and the label fills the rest; the
    /// top margin of 15 spaces stacked rows apart.
    /// </summary>
    private static UIElement StateRow(string label, string value, string color)
    {
        Grid grid = new() { Margin = new Thickness(0, 15, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Text(label, 11, Muted, FontWeights.Normal, new Thickness(0)));
        TextBlock tag = Text(value, 11, color, FontWeights.SemiBold, new Thickness(10, 0, 0, 0));
        Grid.SetColumn(tag, 1);
        grid.Children.Add(tag);
        return grid;
    }

    private static UIElement Info(string title, string detail)
    {
        Border box = Card(18);
        box.Background = Brush("#EBF1FF");
        box.BorderBrush = Brush("#DCE5FD");
        StackPanel stack = new();
        stack.Children.Add(Text(title, 13, Blue, FontWeights.SemiBold, new Thickness(0, 0, 0, 7)));
        stack.Children.Add(Text(detail, 11, "#637696", FontWeights.Normal, new Thickness(0)));
        box.Child = stack;
        return box;
    }

    /// <summary>
    /// A centred placeholder shown in place of a list that has no entries; both lines use the muted
    /// colour.
    /// </summary>
    private static UIElement Empty(string title, string detail)
    {
        StackPanel stack = new() { Margin = new Thickness(18, 40, 18, 35) };
        TextBlock head = Text(title, 15, Muted, FontWeights.SemiBold, new Thickness(0, 0, 0, 10));
        head.TextAlignment = TextAlignment.Center;
        stack.Children.Add(head);
        TextBlock body = Text(detail, 11, Muted, FontWeights.Normal, new Thickness(0));
        body.TextAlignment = TextAlignment.Center;
        stack.Children.Add(body);
        return stack;
    }

    /// <summary>
    /// Rows are stacked with only a bottom border, which draws a divider under each row. A disabled
    /// rule keeps its buttons but gets a suffix and the muted colour on its name.
    /// </summary>
    private static UIElement RuleRow(string name, string detail, bool enabled,
        Action edit, Action remove)
    {
        Border border = new()
        {
            Padding = new Thickness(0, 17, 0, 17), BorderBrush = Brush(Line),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel text = new();
        text.Children.Add(Text(name + (enabled ? "" : "  ·  已停用"), 13, enabled ? Ink : Muted,
            FontWeights.SemiBold, new Thickness(0, 0, 0, 6)));
        text.Children.Add(Text(detail, 11, Muted, FontWeights.Normal, new Thickness(0, 0, 15, 0)));
        grid.Children.Add(text);
        StackPanel actions = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(ActionButton("编辑", edit));
        Button removeButton = ActionButton("移除", remove);
        // This must come after ActionButton, because StyleButton inside it sets Foreground and
        // would overwrite an earlier value.
        removeButton.Foreground = Brush("#A8775C");
        actions.Children.Add(removeButton);
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);
        border.Child = grid;
        return border;
    }

    /// <summary>
    /// The right margin of 10 spaces buttons placed side by side in horizontal panels. Callers that
    /// set Margin afterwards replace it entirely. The callback gets no arguments, so each caller
    /// captures whatever entry it needs.
    /// </summary>
    private static Button ActionButton(string label, Action callback, bool primary = false)
    {
        Button button = new() { Content = label, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 10, 0) };
        StyleButton(button, primary);
        button.Click += (_, _) => callback();
        return button;
    }

    /// <summary>
    /// Primary buttons are filled, and all others are white with a light border. Replacing Template
    /// drops the default button chrome, so the brushes set here are the ones that are drawn.
    /// </summary>
    private static void StyleButton(Button button, bool primary)
    {
        button.Background = Brush(primary ? Blue : "#FFFFFF");
        button.Foreground = Brush(primary ? "#FFFFFF" : "#52627B");
        button.BorderBrush = Brush(primary ? Blue : "#DDE5F1");
        button.BorderThickness = new Thickness(1);
        button.Padding = new Thickness(17, 10, 17, 10);
        button.FontSize = 12;
        button.FontWeight = FontWeights.SemiBold;
        button.Cursor = System.Windows.Input.Cursors.Hand;
        button.Template = RoundedTemplate();
    }

    /// <summary>
    /// A new template is built per button. TemplateBinding makes each button's own Background,
    /// BorderBrush and BorderThickness drive the rounded border, and its Padding becomes the
    /// content margin. The disabled trigger is added after the hover trigger, so it wins if both
    /// match and a disabled button stays at 0.45 opacity.
    /// </summary>
    private static ControlTemplate RoundedTemplate(double radius = 9)
    {
        ControlTemplate template = new(typeof(Button));
        FrameworkElementFactory border = new(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
        FrameworkElementFactory content = new(typeof(ContentPresenter));
        content.SetValue(MarginProperty, new TemplateBindingExtension(Button.PaddingProperty));
        content.SetValue(HorizontalAlignmentProperty, new TemplateBindingExtension(Button.HorizontalContentAlignmentProperty));
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;
        Trigger hover = new() { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(OpacityProperty, 0.85));
        template.Triggers.Add(hover);
        Trigger disabled = new() { Property = IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(OpacityProperty, 0.45));
        template.Triggers.Add(disabled);
        return template;
    }

    /// <summary>
    /// A null value becomes an empty box rather than failing, so callers can pass optional fields
    /// directly.
    /// </summary>
    private static TextBox Input(string? value)
    {
        return new TextBox
        {
            Text = value ?? "", Padding = new Thickness(11, 9, 11, 9), BorderBrush = Brush("#D9E2F0"),
            BorderThickness = new Thickness(1), Background = Brushes.White, FontSize = 13, MinHeight = 38
        };
    }

    /// <summary>
    /// Redraws the home page from the current snapshot. In preview every state is treated as
    /// reachable. Otherwise a lost connection sets unavailable, which forces learning and locked to
    /// false, so the page never shows an active session or lock it cannot confirm.
    /// </summary>
    private void DrawSimpleOverview()
    {
        StackPanel panel = PageStack();
        bool unavailable = !preview && !connectionOk;
        bool learning = !unavailable && PolicyRules.IsLearningMode(snapshot.Mode);
        bool locked = !unavailable && snapshot.Mode == "locked";
        // The health warning covers more than unavailable. Suppose the connection is up but the
        // health report is stale. The warning card appears, yet the main card still shows the
        // normal resting or learning state.
        bool healthUnavailable = !preview && (!connectionOk ||
            !HealthRules.IsFresh(snapshot.Health, DateTime.UtcNow) ||
            snapshot.Health.Status is "degraded" or "limited");
        if (healthUnavailable)
        {
            Border warning = Card(17);
            warning.Background = Brush("#FFF2DF");
            warning.Margin = new Thickness(0, 0, 0, 16);
            StackPanel text = new();
            text.Children.Add(Text("守护状态需要检查", 15, "#8C591F", FontWeights.SemiBold, new Thickness(0, 0, 0, 7)));
            // Messages are checked in order: a lost connection first, then a missing health
            // report, then the report's own message.
            text.Children.Add(Text(!connectionOk ? "后台暂时没有连接，当前保护状态无法确认。" :
                snapshot.Health is null ? "尚未收到后台检查结果。" : snapshot.Health.Message, 12, Muted,
                FontWeights.Normal, new Thickness(0, 0, 0, 10)));
            text.Children.Add(ActionButton("重新检查", async () => await RefreshAsync("状态已更新。")));
            warning.Child = text;
            panel.Children.Add(warning);
        }

        Border main = Card(30);
        main.Background = Brush("#E8F3EF");
        main.BorderBrush = Brush("#D6E9E2");
        StackPanel stack = new();
        // Badge priority is unavailable, then maintenance, then locked, then learning, then
        // resting. For example, maintenance together with a lock shows the maintenance badge.
        stack.Children.Add(Badge(unavailable ? "状态待确认" :
            snapshot.Maintenance ? "维护中" : locked ? "已锁定" : learning ? "学习中" : "休息中",
            Blue, "#FFFFFF"));
        stack.Children.Add(Text(unavailable ? "先恢复后台连接" :
            snapshot.Maintenance ? "维护结束后继续学习" : locked ? "电脑已由家长锁定" : learning ? "专注当下，安心学习" :
            "准备好，开始今天的学习", 29, Ink, FontWeights.Bold, new Thickness(0, 18, 0, 10)));
        var endNote = Text(learning ? SimpleEndText() :
            locked ? "由家长解锁后恢复使用。" : "仅允许已选中的学习软件和网站。", 13, Muted,
            FontWeights.Normal, new Thickness(0, 0, 0, 20));
        endNote.Name = "LearningEndDescription";
        stack.Children.Add(endNote);
        // Cleared on every redraw, so the field only ever points at a selector on the page now
        // shown. It is set again only in the resting state below.
        homeDurationChoice = null;
        if (!learning && !locked && !unavailable && !snapshot.Maintenance)
        {
            WrapPanel duration = new() { Margin = new Thickness(0, 0, 0, 10) };
            duration.Children.Add(Text("学习时长", 13, Ink, FontWeights.SemiBold,
                new Thickness(0, 10, 16, 0)));
            homeDurationChoice = ClassDurationChoice.Create(selectedMinutes, 170);
            homeDurationChoice.Name = "LearningDuration";
            duration.Children.Add(homeDurationChoice);
            stack.Children.Add(duration);
            // In the resting state the generic note is replaced at once by the chosen duration's
            // summary, so it matches the preselected item.
            endNote.Text = SelectedEndText();
            // Updates selectedMinutes and the note in place, without a redraw. Selections that are
            // not duration items are ignored.
            homeDurationChoice.SelectionChanged += (_, _) =>
            {
                if (homeDurationChoice.SelectedItem is ClassDurationChoice item)
                {
                    selectedMinutes = item.Value;
                    endNote.Text = SelectedEndText();
                }
            };
        }

        WrapPanel actions = new() { Margin = new Thickness(0, 8, 0, 0) };
        actions.Name = "LearningActions";
        // Unavailable or maintenance states get no action buttons at all, so no session can be
        // started, ended or locked from them.
        if (!unavailable && !snapshot.Maintenance)
        {
            // The handler is chosen from the locked and learning values captured by this draw.
            // Locked runs OnUnlockAsync, resting runs OnClassAsync, and learning runs
            // OnClassEndAsync. The page must be redrawn after a mode change so the label and
            // handler agree.
            var primary = ActionButton(locked ? "解锁电脑" : learning ? "结束学习" : "开始学习",
                async () => await (locked ? OnUnlockAsync() : !learning ? OnClassAsync() : OnClassEndAsync()), true);
            primary.Name = "PrimaryLearningAction";
            primary.FontSize = 17;
            primary.MinWidth = 210;
            primary.Padding = new Thickness(24, 14, 24, 14);
            actions.Children.Add(primary);
            // The lock button appears only while unlocked; once locked, the primary button itself
            // becomes the unlock action.
            if (!locked)
            {
                var lockButton = ActionButton("锁定电脑", async () => await OnParentLockAsync(), false);
                lockButton.Margin = new Thickness(4, 0, 0, 0);
                lockButton.Padding = new Thickness(21, 16, 21, 16);
                actions.Children.Add(lockButton);
            }
        }
        stack.Children.Add(actions);
        // The save-your-work notice uses the same condition as the duration selector, so it
        // appears only when the next press starts a session.
        if (!learning && !locked && !unavailable && !snapshot.Maintenance)
        {
            stack.Children.Add(Text("开始后会关闭未允许的应用，请先保存正在编辑的内容。", 11, Muted,
                FontWeights.Normal, new Thickness(0, 16, 0, 0)));
        }
        main.Child = stack;
        panel.Children.Add(main);

        Grid overview = new() { Margin = new Thickness(0, 18, 0, 0) };
        overview.ColumnDefinitions.Add(new ColumnDefinition());
        overview.ColumnDefinitions.Add(new ColumnDefinition());
        // Counts only entries that are enabled, not expired, and not blocked anyway by the monitor
        // rules; sites are tested as https URLs of their host. For example, three enabled sites,
        // one of them expired, plus two enabled apps gives 4. Lesson pages are never counted.
        int allowed = snapshot.Config.Sites.Count(a => a.Enabled && PolicyRules.IsNotExpired(a.ExpiresUtc) && !MonitorRules.BlocksSite("https://" + a.Host, snapshot.Config)) +
            snapshot.Config.Apps.Count(a => a.Enabled && PolicyRules.IsNotExpired(a.ExpiresUtc) && !MonitorRules.BlocksApp(a.Path, snapshot.Config));
        Border allowedCard = Card(21);
        allowedCard.Margin = new Thickness(0, 0, 9, 0);
        StackPanel allowedStack = new();
        allowedStack.Children.Add(Text("允许使用", 13, Muted, FontWeights.Normal, new Thickness(0, 0, 0, 9)));
        allowedStack.Children.Add(Text(allowed + " 个学习工具", 23, Ink, FontWeights.Bold, new Thickness(0, 0, 0, 14)));
        allowedStack.Children.Add(ActionButton("管理软件与网站", () => Navigate("允许使用")));
        allowedCard.Child = allowedStack;
        overview.Children.Add(allowedCard);

        Border recordCard = Card(21);
        recordCard.Margin = new Thickness(9, 0, 0, 0);
        Grid.SetColumn(recordCard, 1);
        StackPanel recordStack = new();
        // Only site and app block events from today's list count; other event kinds are ignored.
        int blocked = TodayEvents().Count(e => e.Kind is "blocked_site" or "blocked_app");
        recordStack.Children.Add(Text("今天的记录", 13, Muted, FontWeights.Normal, new Thickness(0, 0, 0, 9)));
        recordStack.Children.Add(Text(blocked + " 次访问拦截", 23, Ink, FontWeights.Bold, new Thickness(0, 0, 0, 14)));
        recordStack.Children.Add(ActionButton("查看使用记录", () =>
        {
            // The record date is set to today before navigating, so the log page opens on the same
            // day as this count.
            recordDate = DateTime.Today;
            Navigate("使用记录");
        }));
        recordCard.Child = recordStack;
        overview.Children.Add(recordCard);
        panel.Children.Add(overview);
    }

    /// <summary>
    /// A value of -1 selects the permanent text. Any other value is turned into a label, followed
    /// by what happens when the time runs out.
    /// </summary>
    private string SelectedEndText()
    {
        if (selectedMinutes == ClassDuration.Permanent) return "永久：由家长手动结束，重启后仍保持限制。";
        return "本次学习 " + ClassDuration.Label(selectedMinutes) +
            " · 到时" + SimpleAfterClass(snapshot.Config.AfterClassMode);
    }

    /// <summary>
    /// Any mode other than locked or study, including null, falls through to the text about
    /// returning to rest.
    /// </summary>
    private static string SimpleAfterClass(string mode) =>
        mode == "locked" ? "锁定电脑" : mode == "study" ? "继续限制，由家长结束（在座提醒暂停）" : "回到休息，结束本次限制";

    /// <summary>
    /// Checks run in this order: study mode, then permanent session, then a parsed end time.
    /// RoundtripKind keeps a trailing Z as UTC. For example, an end of 10:05:30 UTC at 10:00:00 UTC
    /// leaves 5.5 minutes, which rounds up to 6. A past end gives a negative value, which Math.Max
    /// clamps to 0. A missing or unparsable end falls back to the recheck message.
    /// </summary>
    private string SimpleEndText()
    {
        if (snapshot.Mode == "study")
            return "持续限制中 · 由家长结束，或按已设置的计划切换；在座提醒暂停。";
        if (snapshot.ClassPermanent)
            return "永久学习 · 由家长手动结束，重启后仍保持限制。";
        if (DateTime.TryParse(snapshot.ClassEndsUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var end))
            return "剩余 " + Math.Max(0, (int)Math.Ceiling((end.ToUniversalTime() -
                DateTime.UtcNow).TotalMinutes)) + " 分钟 · " +
                end.ToLocalTime().ToString("HH:mm") + " 结束 · 到时" +
                SimpleAfterClass(snapshot.Config.AfterClassMode);
        return "结束时间待确认，请重新检查后台状态。";
    }

    /// <summary>
    /// Unlike the home count, this page lists every app and site, including disabled, expired and
    /// monitor-blocked ones. It marks each row's active state and its exception flag separately.
    /// Each row's callbacks capture their own entry.
    /// </summary>
    private void DrawAllowed()
    {
        StackPanel panel = PageStack();
        panel.Children.Add(Text("学习期间，仅允许使用已启用的软件和网站。", 12, Muted,
            FontWeights.Normal, new Thickness(0, 0, 0, 18)));
        Border apps = Card(24);
        apps.Name = "AllowedAppsSection";
        StackPanel appStack = new();
        Grid appHeader = (Grid)AllowedSectionHeader("允许的软件", snapshot.Config.Apps.Count,
            "＋ 添加软件", async () => await OnAddAppAsync());
        Button installed = ActionButton("从已安装软件选择", async () => await AddInstalledApp());
        installed.Margin = new Thickness(10, 0, 0, 0);
        appHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(installed, 2);
        appHeader.Children.Add(installed);
        appStack.Children.Add(appHeader);
        foreach (var entry in snapshot.Config.Apps)
        {
            bool exception = MonitorRules.BlocksApp(entry.Path, snapshot.Config);
            // Apps pass null for the edit callback, while sites supply one. The last argument is
            // the app path or site host.
            appStack.Children.Add(AllowedRow("软件", entry.Name,
                (entry.Kind == "meeting" ? "会议工具" : entry.Kind == "compiler" ? "编程工具" : "学习应用") + ExpiryLabel(entry.ExpiresUtc),
                entry.Enabled && PolicyRules.IsNotExpired(entry.ExpiresUtc), exception,
                () => OnEditApp(entry), () => _ = OnRemoveAppAsync(entry),
                minutes => OnExtendApp(entry, minutes), null, entry.Path));
        }
        // The placeholder appears only when the list is truly empty, not when every entry is
        // disabled.
        if (snapshot.Config.Apps.Count == 0)
            appStack.Children.Add(Empty("还没有允许的软件", "添加腾讯会议、Dev-C++ 等孩子需要的软件。"));
        apps.Child = appStack;
        panel.Children.Add(apps);

        Border sites = Card(24);
        sites.Name = "AllowedSitesSection";
        sites.Margin = new Thickness(0, 18, 0, 0);
        StackPanel siteStack = new();
        siteStack.Children.Add(AllowedSectionHeader("允许的网站", snapshot.Config.Sites.Count,
            "＋ 添加网站", async () => await OnAddSiteAsync()));
        foreach (var site in snapshot.Config.Sites)
        {
            bool exception = MonitorRules.BlocksSite("https://" + site.Host, snapshot.Config);
            siteStack.Children.Add(AllowedRow("网站", site.Name, site.Host + ExpiryLabel(site.ExpiresUtc),
                site.Enabled && PolicyRules.IsNotExpired(site.ExpiresUtc), exception,
                () => OnEditSite(site), () => _ = OnRemoveSiteAsync(site),
                minutes => OnExtendSite(site, minutes), () => _ = OnEditWebsiteAsync(site), site.Host));
        }
        if (snapshot.Config.Sites.Count == 0)
            siteStack.Children.Add(Empty("还没有允许的网站", "添加做题网站，例如 gespoj.com 或 luogu.com.cn。"));
        sites.Child = siteStack;
        panel.Children.Add(sites);

        // Lesson pages appear only when at least one exists, inside a collapsible Expander. A row
        // counts as enabled purely by not being expired, and the header count includes expired
        // pages.
        if (snapshot.Config.LessonPages.Count > 0)
        {
            StackPanel lessonStack = new();
            foreach (var rule in snapshot.Config.LessonPages)
                lessonStack.Children.Add(RuleRow("临时教学页面", rule.Url + ExpiryLabel(rule.ExpiresUtc),
                    PolicyRules.IsNotExpired(rule.ExpiresUtc), () => _ = OnEditLessonAsync(rule), () => _ = OnRemoveLessonAsync(rule)));
            panel.Children.Add(new Expander
            {
                Header = "临时教学页面（" + snapshot.Config.LessonPages.Count + "）",
                Content = lessonStack, Margin = new Thickness(0, 18, 0, 0)
            });
        }
    }

    /// <summary>
    /// The count is the list's full length, including disabled and expired entries. The add
    /// button's margin is zeroed so it lines up with the card's right edge, instead of keeping
    /// ActionButton's right margin of 10.
    /// </summary>
    private UIElement AllowedSectionHeader(string title, int count, string button, Action add)
    {
        Grid grid = new() { Margin = new Thickness(0, 0, 0, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Text(title + "  ·  " + count + " 个", 19, Ink,
            FontWeights.SemiBold, new Thickness(0, 8, 10, 0)));
        Button addButton = ActionButton(button, add, true);
        addButton.Margin = new Thickness(0);
        Grid.SetColumn(addButton, 1);
        grid.Children.Add(addButton);
        return grid;
    }
}
