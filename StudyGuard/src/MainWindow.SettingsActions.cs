/*
 * These are parent-side settings actions for the main window. They can allow a blocked site or
 * program for a while or for good, finish the first-time learning setup, and track unsaved edits
 * in the simple settings panels. Each panel keeps a saved baseline per control, which it reads
 * from the window's snapshot config. It sets a dirty flag whenever a control differs from that
 * baseline and later copies only the dirty fields onto a config that is about to be saved.
 * Refreshing from the snapshot raises a guard flag so that programmatic control changes are not
 * counted as edits. A refresh also skips dirty fields, so the parent's pending choices survive it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace StudyGuard
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// A minutes value of zero leaves the expiry null, which the save message treats as a
        /// long-term allowance. Any other value becomes an expiry of now plus minutes, in UTC and
        /// in round-trip "o" format. For example, 30 minutes granted at 10:00 UTC expires at 10:30
        /// UTC.
        /// </summary>
        private async Task QuickAccess(string id, bool site, int minutes)
        {
            await AsParent(async () =>
            {
                // Edits go onto this config object, and any early return below skips SaveConfig,
                // so a failed check saves nothing.
                var config = CloneConfig();
                var expires = minutes == 0 ? default(string) : DateTime.UtcNow.AddMinutes(minutes).ToString("o");
                if (site)
                {
                    var rule = config.Sites.FirstOrDefault(item => item.Id == id);
                    // The rule is looked up by id, so a rule removed since the list was shown ends
                    // here with a refresh notice.
                    if (rule == null) { Notice("此网站已经移除，请刷新后重试。", true); return; }
                    var problem = AllowanceError(rule.Host, true, config);
                    if (problem != null) { Notice(problem, true); return; }
                    // The rule is enabled as well as given the expiry, so a rule that was switched
                    // off is switched back on.
                    rule.ExpiresUtc = expires;
                    rule.Enabled = true;
                }
                else
                {
                    var rule = config.Apps.FirstOrDefault(item => item.Id == id);
                    if (rule == null) { Notice("此软件已经移除，请刷新后重试。", true); return; }
                    var problem = AllowanceError(rule.Path, false, config);
                    if (problem != null) { Notice(problem, true); return; }
                    rule.ExpiresUtc = expires;
                    rule.Enabled = true;
                }
                // The confirmation text depends on the same minutes check as the expiry.
                await SaveConfig(config, minutes == 0 ? "已设为长期允许。" : "允许时长已更新，到期自动收回。");
            });
        }

        private async Task<GuardResponse> CompleteDeviceLearning(LearningSetupSelection selection)
        {
            // The parent check is repeated before saving, and its snapshot is the base for the new
            // config.
            var current = await SendAsync(new GuardRequest { Command = "checkParent", Token = token });
            // Any failed or incomplete check returns the response itself, and a null response
            // becomes a connection error. A response can be Ok and still stop here when the parent
            // is not registered.
            if (current == null || !current.Ok || current.Snapshot == null || !current.Snapshot.ParentRegistered)
                return current ?? new GuardResponse { Error = "后台暂时无法连接，请稍后重试。" };
            // Apply runs on a pool thread and builds on the config just fetched, not on the
            // window's older snapshot.
            var config = await Task.Run(() => LearningSetupPlan.Apply(current.Snapshot.Config, selection));
            // The panel may have closed while Apply ran, so the save is dropped rather than sent.
            if (closingPanel || updateCancellation.IsCancellationRequested)
                return new GuardResponse { Error = "管理页面已关闭，设置未保存。" };
            return await SendAsync(new GuardRequest { Command = "saveConfig", Token = token, Config = config });
        }


        private async Task FinishDeviceLearningSetup(bool force)
        {
            // In preview mode only a notice is shown, and nothing else runs.
            if (preview) { PreviewNotice(); return; }
            // This guard stops a second setup from opening while one is running or while the panel
            // closes.
            if (learningSetupOpen || closingPanel) return;
            // Without force, setup is skipped once the config marks it complete.
            if (!force && snapshot.Config.LearningSetupComplete) return;
            learningSetupOpen = true;
            try
            {
                await AsParent(OpenLearningSetupWindow);
            }
            finally
            {
                learningSetupOpen = false;
            }
            // A start time may have been chosen during setup. It is read and cleared before the
            // command is sent, so a class is started only once for it.
            if (!startAfterLearningSetup.HasValue) return;
            var minutes = startAfterLearningSetup.Value;
            startAfterLearningSetup = null;
            await ParentAction("startClass", minutes, "学习已开始。");
        }

        /// <summary>
        /// Shows the learning setup window, whose saver is CompleteDeviceLearning. A confirmed
        /// save replaces the snapshot, and a requested start is kept for FinishDeviceLearningSetup.
        /// </summary>
        private Task OpenLearningSetupWindow()
        {
            var window = new LearningSetupWindow(snapshot, ApplicationCatalog.Scan, CompleteDeviceLearning) { Owner = this };
            if (window.ShowDialog() != true) return Task.CompletedTask;
            if (Accept(window.SavedResponse)) stateRevision++;
            if (window.StartRequested) startAfterLearningSetup = window.SelectedMinutes;
            return Task.CompletedTask;
        }

        /// <summary>
        /// This is an async void wrapper for use as a UI event handler; exceptions from
        /// PasswordAsync are not returned to any caller.
        /// </summary>
        private async void ChangePasswordClicked()
        {
            await AsParent(PasswordAsync);
        }

        /// <summary>
        /// The panel holds the restriction and reminder controls, their saved baselines and their
        /// dirty flags, and it saves through the owning window.
        /// </summary>
        private sealed class SimpleSettingsPanel
        {
            public SimpleSettingsDraft draft;
            public CheckBox video;
            public CheckBox games;
            public CheckBox ai;
            public TextBlock restrictionFeedback;
            public bool videoDirty;
            public bool gamesDirty;
            public bool aiDirty;
            public bool refreshRestrictions;
            public bool savedVideo;
            public bool savedGames;
            public bool savedAi;
            public SimpleSettingsEdit restrictionEdit;
            public ComboBox mode;
            public StackPanel voice;
            public TextBlock volumeLabel;
            public Slider volume;
            public TextBlock reminderFeedback;
            public bool modeDirty;
            public bool volumeDirty;
            public bool refreshReminder;
            public int savedMode;
            public int savedVolume;
            public SimpleSettingsEdit reminderEdit;
            public MainWindow window;

            /// <summary>
            /// Each flag compares a checkbox with its baseline. For example, if savedVideo is true
            /// and the box is unchecked, videoDirty becomes true and "尚未保存" is shown; checking the
            /// box again clears the flag. This is skipped while a refresh is setting the boxes.
            /// </summary>
            public void SimpleRestrictionDirty()
            {
                if (refreshRestrictions) return;
                videoDirty = (video.IsChecked == true) != savedVideo;
                gamesDirty = (games.IsChecked == true) != savedGames;
                aiDirty = (ai.IsChecked == true) != savedAi;
                restrictionFeedback.Text = videoDirty || gamesDirty || aiDirty ? "尚未保存" : "";
            }

            public void SimpleRestrictionToggled(object sender, RoutedEventArgs e)
            {
                SimpleRestrictionDirty();
            }

            public bool SimpleRestrictionsDirty()
            {
                return videoDirty || gamesDirty || aiDirty;
            }

            /// <summary>
            /// Only dirty fields are written, so values the parent did not touch keep whatever the
            /// target config already holds.
            /// </summary>
            public void ApplyDirtySimpleRestrictions(GuardConfig config)
            {
                if (videoDirty) config.MonitorVideo = video.IsChecked == true;
                if (gamesDirty) config.MonitorGames = games.IsChecked == true;
                if (aiDirty) config.MonitorAI = ai.IsChecked == true;
            }

            public void ClearSimpleRestrictionDirty()
            {
                videoDirty = gamesDirty = aiDirty = false;
            }

            /// <summary>
            /// The guard flag stops the IsChecked changes below from re-running the dirty check.
            /// Clearing it in finally keeps later user edits tracked.
            /// </summary>
            public void RefreshSimpleRestrictionsFromSnapshot()
            {
                refreshRestrictions = true;
                try
                {
                    if (!videoDirty)
                    {
                        savedVideo = window.snapshot.Config.MonitorVideo;
                        video.IsChecked = savedVideo;
                    }
                    if (!gamesDirty)
                    {
                        savedGames = window.snapshot.Config.MonitorGames;
                        games.IsChecked = savedGames;
                    }
                    if (!aiDirty)
                    {
                        savedAi = window.snapshot.Config.MonitorAI;
                        ai.IsChecked = savedAi;
                    }
                }
                finally
                {
                    refreshRestrictions = false;
                }
            }

            /// <summary>
            /// This is async void, so the caller cannot await the save or see its errors.
            /// </summary>
            public async void SaveSimpleRestrictions()
            {
                await window.SaveSimpleSettings(draft, restrictionEdit, "限制内容已保存。");
            }

            public void UpdateSimpleReminderVisibility()
            {
                // The voice controls appear only for mode index 2.
                voice.Visibility = mode.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
            }

            public void SimpleReminderDirty()
            {
                UpdateSimpleReminderVisibility();
                // The volume label updates before the refresh guard, so it is correct even when a
                // refresh moves the slider.
                volumeLabel.Text = $"提醒音量  {(int)volume.Value}%";
                if (refreshReminder) return;
                modeDirty = mode.SelectedIndex != savedMode;
                volumeDirty = (int)volume.Value != savedVolume;
                reminderFeedback.Text = modeDirty || volumeDirty ? "尚未保存" : "";
            }

            public void SimpleReminderModeChanged(object sender, SelectionChangedEventArgs e)
            {
                SimpleReminderDirty();
            }

            public void SimpleVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                SimpleReminderDirty();
            }

            public bool SimpleRemindersDirty()
            {
                return modeDirty || volumeDirty;
            }

            public void ApplyDirtySimpleReminders(GuardConfig config)
            {
                // The mode index is converted back into config fields by ApplySimpleReminderMode
                // rather than stored directly.
                if (modeDirty) ApplySimpleReminderMode(config, mode.SelectedIndex);
                if (volumeDirty) config.WarningVolume = (int)volume.Value;
            }

            public void ClearSimpleReminderDirty()
            {
                modeDirty = volumeDirty = false;
            }

            public void RefreshSimpleRemindersFromSnapshot()
            {
                refreshReminder = true;
                try
                {
                    if (!modeDirty)
                    {
                        savedMode = SimpleReminderMode(window.snapshot.Config);
                        mode.SelectedIndex = savedMode;
                    }
                    if (!volumeDirty)
                    {
                        // The stored volume is clamped to 10 through 85 before it becomes the
                        // baseline. A stored 100 shows as 85, and it does not count as dirty,
                        // because the slider matches the clamped baseline.
                        savedVolume = Math.Max(10, Math.Min(85, window.snapshot.Config.WarningVolume));
                        volume.Value = savedVolume;
                    }
                }
                finally
                {
                    refreshReminder = false;
                }
            }

            public async void SaveSimpleReminders()
            {
                await window.SaveSimpleSettings(draft, reminderEdit, "提醒方式已保存。");
            }
        }

        private sealed partial class SimpleLearningSettings
        {
            public ComboBox after;
            public TextBlock afterHint;
            public CheckBox auto;
            public StackPanel startup;
            public ComboBox duration;
            public TextBlock feedback;
            public bool afterDirty;
            public bool autoDirty;
            public bool durationDirty;
            public bool refreshLearning;
            public int savedAfter;
            public int savedDuration;
            public bool savedAuto;
            public SimpleSettingsEdit learningEdit;
            public MainWindow window;
            public SimpleSettingsDraft draft;

            public void UpdateSimpleAfterHint()
            {
                afterHint.Text = after.SelectedIndex == 0
                    ? "白名单继续生效，直到家长结束；摄像头在座提醒暂停。"
                    : after.SelectedIndex == 2
                        ? "到时暂停使用电脑，需要家长验证后解锁。"
                        : "到时停止应用与网站拦截，孩子可以自由使用电脑。";
            }

            public void UpdateSimpleAutoVisibility()
            {
                startup.Visibility = auto.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }

            /// <summary>
            /// The hint and the startup visibility update even during a refresh. Only the dirty
            /// tracking is skipped then.
            /// </summary>
            public void SimpleLearningChanged()
            {
                UpdateSimpleAfterHint();
                UpdateSimpleAutoVisibility();
                if (refreshLearning) return;
                afterDirty = after.SelectedIndex != savedAfter;
                autoDirty = (auto.IsChecked == true) != savedAuto;
                durationDirty = ClassDurationChoice.Minutes(duration) != savedDuration;
                feedback.Text = afterDirty || autoDirty || durationDirty ? "尚未保存" : "";
            }

            public void SimpleLearningSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                SimpleLearningChanged();
            }

            public void SimpleLearningToggled(object sender, RoutedEventArgs e)
            {
                SimpleLearningChanged();
            }

            public bool SimpleLearningDirty()
            {
                return afterDirty || autoDirty || durationDirty;
            }

            /// <summary>
            /// Only dirty learning fields are written onto the config.
            /// </summary>
            public void ApplyDirtySimpleLearning(GuardConfig config)
            {
                if (afterDirty)
                    config.AfterClassMode = after.SelectedIndex == 0 ? "study" : after.SelectedIndex == 2 ? "locked" : "idle";
                if (autoDirty) config.AutoClassOnStartup = auto.IsChecked == true;
                if (durationDirty)
                {
                    var minutes = ClassDurationChoice.Minutes(duration);
                    // A value of -1 turns on the permanent class and leaves ClassMinutes
                    // unchanged. Any other value turns the permanent class off and stores the
                    // minutes, so choosing 45 sets the permanent flag to false and ClassMinutes to
                    // 45.
                    config.PermanentClassOnStartup = minutes == ClassDuration.Permanent;
                    if (!config.PermanentClassOnStartup) config.ClassMinutes = minutes;
                }
            }

            public void ClearSimpleDirty()
            {
                afterDirty = autoDirty = durationDirty = false;
            }
        }
    }
}
