/*
 * Handles the guardian's edits to allowed learning programs and weekly class schedules. Each
 * action runs inside AsParent, takes input from a FormDialog or a confirmation box, applies it to
 * the config returned by CloneConfig, and passes that config to SaveConfig with a status message.
 * Cancelling any dialog returns before CloneConfig is called, so nothing is saved. Existing
 * entries are found again by Id in that config, and new ones get a fresh 32-digit hex Guid Id.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Windows.Storage;
using Microsoft.Win32;

namespace StudyGuard;

public sealed partial class MainWindow : Window
{
    // ---------- 添加学习应用 ----------
    private async Task AddApp(AppRule? existing, bool temporary, InstalledApplication? suggested)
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
                var d = new OpenFileDialog { Filter = "程序 (*.exe)|*.exe|所有文件|*.*", CheckFileExists = false };
                if (d.ShowDialog(this) == true) path.Text = d.FileName;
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

    /// <summary>
    /// A null application, or any Kind other than meeting and compiler, gives 2, the "other"
    /// choice.
    /// </summary>
    private static int SuggestedAppKind(InstalledApplication? application) => application?.Kind switch
    {
        "meeting" => 0,
        "compiler" => 1,
        _ => 2
    };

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
