/*
 * Handles the main window's commands for allowing and removing learning websites, timed lesson
 * pages and learning applications. Each editor runs inside AsParent and shows a FormDialog. Once
 * the user confirms, it edits a copy from CloneConfig and passes that copy to SaveConfig, so the
 * live configuration changes only through that save. Validation closures check input against
 * snapshot.Config before the dialog can close. The MonitorRules category checks run afterwards on
 * the copy and stop with a Notice, without saving. Removals ask for confirmation and delete rules
 * by their Id.
 */
using Microsoft.Win32;
using StudyGuard.UX;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using SDrawing = System.Drawing;
using SForms = System.Windows.Forms;
using WF = System.Windows.Forms;
using IOPath = System.IO.Path;
using StudyGuard;

namespace StudyGuard
{
    public sealed partial class MainWindow : Window
    {
        private async void AddSite_Click(object sender, RoutedEventArgs e) { await EditSite(null, false); }
        private async void AddTemporarySite_Click(object sender, RoutedEventArgs e) { await EditSite(null, true); }
        /// <summary>
        /// A null existing means a new rule. The temporary flag is only passed on to
        /// AddExpiryChoice.
        /// </summary>
        private async Task EditSite(SiteRule existing, bool temporary)
        {
            await AsParent(async () =>
            {
                var form = new FormDialog(this, existing == null ? "添加学习网站" : "编辑学习网站", "只填写可信的学习域名，不包含路径、端口或通配符。");
                var name = form.AddText("网站名称", existing == null ? "" : existing.Name);
                var host = form.AddText("域名，例如 gespoj.com", existing == null ? "" : existing.Host);
                form.BeginAdvanced("更多设置（音视频、子域名与有效期）");
                var subdomains = form.AddCheck("允许该域名下的子域名", existing != null && existing.IncludeSubdomains);
                var media = form.AddCheck("允许此教学域名的音视频（范围为域名内资源，不限单个视频）", existing != null && existing.AllowMedia);
                var expiry = AddExpiryChoice(form, existing == null ? null : existing.ExpiresUtc, temporary);
                var enabled = form.AddCheck("启用此规则", existing == null || existing.Enabled);
                form.EndAdvanced();
                // Validation rejects any host that NormalizeHost cannot normalize. Only an enabled
                // rule is also checked by AllowanceError, where true marks a site. That check
                // reads snapshot.Config, not the copy made after the dialog closes.
                form.Validation = () => PolicyRules.NormalizeHost(host.Text) == null ? "请填写有效的域名，例如 gespoj.com。"
                    : (enabled.IsChecked == true ? AllowanceError(host.Text.Trim(), true, snapshot.Config) : null);
                if (form.ShowDialog() != true) return;
                var cfg = CloneConfig();
                // An edited rule is looked up by Id in the cloned list, so every change below
                // lands on the copy. First requires that Id to still be present there.
                var rule = existing == null ? new SiteRule { Id = Guid.NewGuid().ToString("N") } : cfg.Sites.First(s => s.Id == existing.Id);
                // A blank name falls back to the trimmed host.
                rule.Name = string.IsNullOrWhiteSpace(name.Text) ? host.Text.Trim() : name.Text.Trim();
                rule.Host = host.Text.Trim();
                rule.IncludeSubdomains = subdomains.IsChecked == true;
                rule.Enabled = enabled.IsChecked == true;
                rule.ExpiresUtc = SelectedExpiry(expiry, existing == null ? null : existing.ExpiresUtc);
                rule.AllowMedia = media.IsChecked == true;
                if (rule.Enabled && MonitorRules.BlocksSite("https://" + rule.Host, cfg))
                { Notice("此网站受“" + MonitorRules.Label(MonitorRules.ClassifySite(rule.Host)) + "”限制。请先到“设置 → 限制内容”核对，再添加。", true); return; }
                // An edited rule already sits in cfg.Sites, so only new rules are appended.
                if (existing == null) cfg.Sites.Add(rule);
                await SaveConfig(cfg, "允许的网站已保存。");
            });
        }

        private async Task EditTimedPage(string initial)
        {
            await AsParent(async () =>
            {
                var form = new FormDialog(this, "限时教学页面", "页面域名必须已经在白名单；参数不同的页面不自动放行。不解除视频、游戏或 AI 分类限制。");
                var url = form.AddText("完整 HTTPS 页面地址（不含 # 片段）", initial);
                var minutes = form.AddText("允许分钟数（1–120）", "15");
                if (form.ShowDialog() != true) return;
                // CanonicalPage returns null for an address it will not accept. The minutes must
                // parse as an integer from 1 to 120 inclusive, so "0", "121" or "abc" all get the
                // same notice.
                string canonical = LessonPolicy.CanonicalPage(url.Text.Trim()); int parsed;
                if (canonical == null || !int.TryParse(minutes.Text, out parsed) || parsed < 1 || parsed > 120)
                { Notice("请输入完整 HTTPS 页面地址与 1–120 分钟时长。", true); return; }
                var cfg = CloneConfig();
                // The canonical page must already pass IsSiteAllowed against the copy, so a timed
                // page never widens the site allowlist.
                if (!PolicyRules.IsSiteAllowed(canonical, cfg))
                { Notice("该网站尚未允许，或受到限制。请核对“允许使用”和“设置 → 限制内容”。", true); return; }
                // Drops expired entries and any earlier entry for the same canonical URL. Allowing
                // a page again therefore restarts its timer rather than adding a duplicate.
                cfg.LessonPages.RemoveAll(p => !PolicyRules.IsNotExpired(p.ExpiresUtc) || p.Url == canonical);
                // The expiry is stored as a round-trip "o" UTC string. For example, 15 minutes
                // granted at 10:00Z stores 10:15Z.
                cfg.LessonPages.Add(new LessonPageRule { Url = canonical, ExpiresUtc = DateTime.UtcNow.AddMinutes(parsed).ToString("o") });
                await SaveConfig(cfg, "仅此教学页面已限时放行，到期自动收回。");
            });
        }

        private async Task RemoveSite(SiteRule existing)
        {
            await AsParent(async () =>
            {
                // Cancelling or closing the message box leaves the configuration unchanged.
                if (MessageBox.Show(this, "从白名单移除“" + existing.Name + "”？上课时将不能访问。", "移除网站", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                var cfg = CloneConfig(); cfg.Sites.RemoveAll(s => s.Id == existing.Id); await SaveConfig(cfg, "网站已移除。");
            });
        }

        private async void AddApp_Click(object sender, RoutedEventArgs e) { await EditApp(null, false, null); }
        private async void AddInstalledApp_Click(object sender, RoutedEventArgs e) { await AddInstalledApp(); }
        private async Task AddInstalledApp()
        {
            // The picked application is captured inside the AsParent callback. EditApp runs only
            // after that call returns, so the editor starts its own AsParent call instead of
            // nesting inside this one.
            InstalledApplication selected = null;
            await AsParent(async () =>
            {
                var dialog = new InstalledAppsWindow(null) { Owner = this };
                if (dialog.ShowDialog() == true) selected = dialog.SelectedApplication;
                // Gives the async lambda something to await. The picker dialog itself is
                // synchronous.
                await Task.FromResult(0);
            });
            if (selected != null) await EditApp(null, false, selected);
        }
        private async void AddTemporaryApp_Click(object sender, RoutedEventArgs e) { await EditApp(null, true, null); }
    }
}
