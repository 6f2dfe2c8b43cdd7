/*
 * Methods of the main window that open the presence and update windows, change the parent
 * password, poll for new versions and save guard settings. Requests are built as GuardRequest
 * objects carrying the current token, sent through SendAsync, and followed up only when Accept
 * passes the response. The methods share the token, the update schedule fields and stateRevision.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using StudyGuard.Updates;

namespace StudyGuard {
    public sealed partial class MainWindow : Window {
        private async Task OpenPresenceAsync() {
            if (preview) { PreviewNotice(); return; }
            // The presence window opens only when the saved snapshot has the camera enabled;
            // otherwise an error notice is shown instead.
            if (!snapshot.Config.CameraEnabled) { Notice("请先开启并保存在座检测设置。", true); return; }
            PresenceWindow presence = new PresenceWindow(client); presence.Owner = this; presence.Show();
            // Completes at once; the window stays open without being awaited.
            await Task.FromResult(0);
        }

        private async void ChangePassword_Click(object sender, RoutedEventArgs e) {
            await AsParent(delegate { return PasswordAsync(); });
        }

        private async Task PasswordAsync() {
            PasswordDialog dialog = new PasswordDialog(this, "修改家长密码", true, true);
            if (dialog.ShowDialog() != true) return;
            GuardRequest request = new GuardRequest { Command = "changePassword", Token = token, Password = dialog.CurrentPassword, NewPassword = dialog.Password };
            GuardResponse response = await SendAsync(request);
            if (Accept(response)) {
                // A successful change returns a new token, and an empty or missing one closes the
                // window.
                token = response.Token ?? "";
                if (String.IsNullOrEmpty(token)) { Close(); return; }
                lastParentUseUtc = DateTime.UtcNow; UpdateHeader(); Notice("家长密码已修改。下次管理请使用新密码验证。", false);
            }
        }

        private async Task UpdatesAsync() {
            await AsParent(ShowUpdateWindowAsync);
        }

        private async Task ShowUpdateWindowAsync() {
            UpdateWindow window = new UpdateWindow(client); window.Owner = this; window.Show();
            await Task.FromResult(0);
        }

        private async Task CheckUpdatesAsync() {
            if (preview) { Notice("预览不连接更新服务。配置正式发布源后，可在程序中检查新版本。", false); return; }
            await AsParent(ShowUpdateWindowAsync);
        }

        private async void CheckForUpdatesInBackground() {
            // Checks run only when idle, connected, not in preview or maintenance, and once the
            // scheduled time has passed.
            if (preview || closingPanel || checkingUpdates || !connectionOk || !snapshot.IsService || snapshot.Mode != "idle" || snapshot.Maintenance || DateTime.UtcNow < nextUpdateCheck) return;
            checkingUpdates = true;
            // The next check is set before the request, so a success waits 6 hours while a failure
            // below retries after 30 minutes (a 10:00 failure allows 10:30).
            nextUpdateCheck = DateTime.UtcNow.AddHours(6);
            try {
                try {
                    UpdateAvailability available = await UpdateAvailability.CheckAsync(updateCancellation.Token);
                    // After cancellation the banner is left untouched.
                    if (updateCancellation.IsCancellationRequested) return;
                    if (available != null) {
                        updateNotice.Text = "发现新版本 " + available.Release.Version + "。请家长在下课后确认更新。";
                        updateBanner.Visibility = Visibility.Visible;
                    }
                } catch {
                    nextUpdateCheck = DateTime.UtcNow.AddMinutes(30);
                }
            } finally {
                // Clears the flag on every path, including the early return.
                checkingUpdates = false;
            }
        }

        private async Task SaveConfig(GuardConfig config, string message) {
            int cloudApps = config.CloudVisionAppIds.Count;
            // Keeps only ids of existing non-meeting apps: ids [a, b] with a as a meeting app
            // leaves [b].
            config.CloudVisionAppIds.RemoveAll(delegate (string id) { return !config.Apps.Any(delegate (AppRule a) { return a.Id == id && a.Kind != "meeting"; }); });
            // Cloud vision is turned off only when pruning emptied a previously non-empty list and
            // browser vision is off.
            if (cloudApps > 0 && config.CloudVisionAppIds.Count == 0 && !config.CloudVisionBrowser) config.CloudVisionEnabled = false;
            GuardResponse response = await SendAsync(new GuardRequest { Command = "saveConfig", Token = token, Config = config });
            if (Accept(response)) { stateRevision++; AfterConfigSaved(message); }
        }
    }
}
