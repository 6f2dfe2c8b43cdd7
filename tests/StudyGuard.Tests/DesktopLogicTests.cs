using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace StudyGuard.Tests
{
    /// <summary>
    /// The plain logic beneath the desktop windows: the learning setup, the guard checks the
    /// windows make, usage records of the learning browser and the cloud vision gates.
    /// </summary>
    public class DesktopLogicTests
    {
        private static GuardHealth FreshHealth()
        {
            return new GuardHealth { Status = "active", LastCheckUtc = DateTime.UtcNow.ToString("o") };
        }

        private static GuardSnapshot ReadySnapshot(string mode)
        {
            return new GuardSnapshot { Initialized = true, ParentRegistered = true, Mode = mode, Health = FreshHealth(), Config = new GuardConfig() };
        }

        [Fact]
        public void CandidatesKeepMeetingAndCompilerAppsOnce()
        {
            var scan = new ApplicationScan();
            scan.Applications.Add(new InstalledApplication { Name = "腾讯会议", ExePath = @"C:\Program Files\Tencent\WeMeet\wemeetapp.exe", Origin = "开始菜单应用" });
            scan.Applications.Add(new InstalledApplication { Name = "腾讯会议", ExePath = @"C:\Program Files\Tencent\WeMeet\wemeetapp.exe", Origin = "已安装程序登记" });
            scan.Applications.Add(new InstalledApplication { Name = "Dev-C++", ExePath = @"C:\Dev-Cpp\devcpp.exe" });
            scan.Applications.Add(new InstalledApplication { Name = "Notepad++", ExePath = @"C:\npp\notepad++.exe" });
            scan.Applications.Add(null);

            var found = LearningSetupPlan.Candidates(scan);

            Assert.Equal(new[] { "compiler", "meeting" }, found.Select(LearningSetupPlan.Kind).OrderBy(k => k));
            Assert.Empty(LearningSetupPlan.Candidates(null));
        }

        [Fact]
        public void ApplyAddsMissingStudySitesAndRecordsTheLength()
        {
            var latest = new GuardConfig();
            latest.Sites.Add(new SiteRule { Name = "GESP", Host = "GESPOJ.com" });

            var config = LearningSetupPlan.Apply(latest, new LearningSetupSelection { Minutes = 60 });

            Assert.Equal(new[] { "gespoj.com", "luogu.com.cn", "www.luogu.com.cn" }, config.Sites.Select(s => s.Host));
            Assert.Equal("GESP", config.Sites[0].Name);
            Assert.True(config.Sites.All(s => s.Enabled && !string.IsNullOrEmpty(s.Id)));
            Assert.Equal(3, config.Sites.Select(s => s.Id).Distinct().Count());
            Assert.Equal(60, config.LastStudyMinutes);
            Assert.False(config.LastStudyPermanent);
            Assert.True(config.LearningSetupComplete);
            // The config handed in is left as it was.
            Assert.Single(latest.Sites);
            Assert.False(latest.LearningSetupComplete);
        }

        [Fact]
        public void ApplyKeepsTheLastMinutesForAPermanentLength()
        {
            var latest = new GuardConfig { LastStudyMinutes = 90 };

            var config = LearningSetupPlan.Apply(latest, new LearningSetupSelection { Minutes = -1, Gesp = false, Luogu = false });

            Assert.True(config.LastStudyPermanent);
            Assert.Equal(90, config.LastStudyMinutes);
            Assert.Empty(config.Sites);
        }

        [Fact]
        public void ApplyRefusesBadLengthsAndAppsWithoutAProgram()
        {
            Assert.Throws<ArgumentException>(() => LearningSetupPlan.Apply(new GuardConfig(), new LearningSetupSelection { Minutes = 0 }));
            Assert.Throws<ArgumentException>(() => LearningSetupPlan.Apply(new GuardConfig(), new LearningSetupSelection { Minutes = 721 }));
            Assert.Throws<ArgumentException>(() => LearningSetupPlan.Apply(null, new LearningSetupSelection()));
            var selection = new LearningSetupSelection();
            selection.Applications.Add(new InstalledApplication { Name = "坏条目", ExePath = "setup.msi" });
            Assert.Throws<ArgumentException>(() => LearningSetupPlan.Apply(new GuardConfig(), selection));
        }

        [Fact]
        public void DesktopSafetyNeedsAReadyGuardAndCameraOnlyInClass()
        {
            var ready = ReadySnapshot("class");
            ready.Config.CameraEnabled = true;
            Assert.True(DesktopSafety.IsReady(ready, DateTime.UtcNow));
            Assert.True(DesktopSafety.CanUseCamera(ready, DateTime.UtcNow));

            var study = ReadySnapshot("study");
            study.Config.CameraEnabled = true;
            Assert.False(DesktopSafety.CanUseCamera(study, DateTime.UtcNow));
            Assert.False(DesktopSafety.CanUseCamera(ReadySnapshot("class"), DateTime.UtcNow));

            var degraded = ReadySnapshot("class");
            degraded.Health.Status = "degraded";
            var maintenance = ReadySnapshot("class");
            maintenance.Maintenance = true;
            var unregistered = ReadySnapshot("class");
            unregistered.ParentRegistered = false;
            var silent = ReadySnapshot("class");
            silent.Health = null;
            // The student window and the learning browser go dark once the agent's check is old.
            var stale = ReadySnapshot("class");
            stale.Health.LastCheckUtc = DateTime.UtcNow.AddMinutes(-1).ToString("o");
            foreach (var state in new[] { degraded, maintenance, unregistered, silent, stale, null })
                Assert.False(DesktopSafety.IsReady(state, DateTime.UtcNow));
        }

        [Theory]
        [InlineData(120, 85)]
        [InlineData(-5, 0)]
        [InlineData(40, 40)]
        public void SpeechVolumeStaysWithinZeroTo85(int configured, int expected)
        {
            Assert.Equal(expected, DesktopSafety.SpeechVolume(configured));
        }

        [Fact]
        public void VisitsBecomeUsageRecordsThatAreFlushedOnce()
        {
            var tracker = new UsageSiteTracker();
            DateTime now = DateTime.UtcNow;

            Assert.NotNull(tracker.Completed("https://www.luogu.com.cn/problem/P1001", true, "builtin", now));
            // Another page of the same site, a failed load and the blank page add nothing.
            Assert.Null(tracker.Completed("https://luogu.com.cn/record/list", true, "builtin", now));
            Assert.Null(tracker.Completed("https://gespoj.com/", false, "builtin", now));
            Assert.Null(tracker.Completed("about:blank", true, "builtin", now));
            Assert.NotNull(tracker.Completed("https://gespoj.com/", true, "builtin", now));

            string folder = Path.Combine(Path.GetTempPath(), "sg-usage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var store = new UsageStore(folder);
                var sent = new List<UsageRecord>();
                tracker.Flush(record => { sent.Add(record); return store.Add(record, DateTime.UtcNow); }, now);
                tracker.Flush(record => { sent.Add(record); return true; }, now);

                Assert.Equal(2, sent.Count);
                var page = store.Query("", 2, 0, 50, DateTime.UtcNow);
                Assert.Null(page.Error);
                Assert.Equal(new[] { "gespoj.com", "luogu.com.cn" }, page.Records.Select(r => r.Identifier).OrderBy(h => h));
                Assert.True(page.Records.All(r => r.Source == "builtin" && r.Count == 1));
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void RefusedRecordsWaitAndResetDropsThem()
        {
            var tracker = new UsageSiteTracker();
            DateTime now = DateTime.UtcNow;
            tracker.Completed("https://gespoj.com/", true, "builtin", now);
            tracker.Completed("https://luogu.com.cn/", true, "builtin", now);
            var sent = new List<string>();

            tracker.Flush(record => false, now);
            Assert.Throws<IOException>(() => tracker.Flush(record => { throw new IOException(); }, now));
            tracker.Flush(record => { sent.Add(record.Identifier); return true; }, now);
            Assert.Equal(new[] { "gespoj.com", "luogu.com.cn" }, sent);

            // A record the guard would refuse as older than a day is dropped unsent.
            tracker.Completed("https://gespoj.com/", true, "builtin", now.AddHours(-25));
            tracker.Flush(record => { sent.Add(record.Identifier); return true; }, now);
            Assert.Equal(2, sent.Count);

            // After a reset the same site counts as a new visit, and what waited is gone.
            tracker.Completed("https://luogu.com.cn/", true, "builtin", now);
            tracker.Reset();
            tracker.Flush(record => { sent.Add(record.Identifier); return true; }, now);
            Assert.Equal(2, sent.Count);
            Assert.NotNull(tracker.Completed("https://luogu.com.cn/", true, "builtin", now));
        }

        [Fact]
        public void TheWatcherRecordsClosesAndChecksTheForegroundByTheRules()
        {
            DateTime now = DateTime.UtcNow;
            var state = ReadySnapshot("study");
            state.UsageRecording = true;
            state.Config.Sites.Add(new SiteRule { Name = "GESP", Host = "gespoj.com" });
            string chrome = @"C:\Program Files\Google\Chrome\Application\chrome.exe", edge = @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe";
            Assert.Equal(new[] { "chrome", "edge", "other", null }, new[] { chrome, edge, @"C:\Firefox\FIREFOX.EXE", @"C:\Dev-Cpp\devcpp.exe" }.Select(DesktopSafety.Browser));
            var allowed = new ExternalBrowserSample { Browser = "chrome", Url = "https://gespoj.com/problem/1" };
            var refused = new ExternalBrowserSample { Browser = "edge", Url = "https://www.bilibili.com/" };

            // Recorded, with the browser as the source; with the switch off a refused page is only recorded.
            Assert.True(DesktopSafety.Look(state, chrome, allowed, now).RecordSite);
            Assert.Equal("chrome", new UsageSiteTracker().Completed(allowed.Url, true, allowed.Browser, now).Source);
            var look = DesktopSafety.Look(state, edge, refused, now);
            Assert.True(look.RecordSite && !look.Close);
            // The switch on in a learning mode closes the refused page instead, but not an allowed one or in idle.
            state.Config.ExternalBrowserControl = true;
            look = DesktopSafety.Look(state, edge, refused, now);
            Assert.True(look.Close && !look.RecordSite);
            Assert.False(DesktopSafety.Look(state, chrome, allowed, now).Close);
            state.Mode = "idle";
            Assert.False(DesktopSafety.Look(state, edge, refused, now).Close);
            state.UsageRecording = false;
            Assert.False(DesktopSafety.Look(state, chrome, allowed, now).RecordSite);

            // The AI check goes only to the chosen app's window, and only while a check is due.
            var chosen = new AppRule { Name = "Dev-C++", Path = @"C:\Dev-Cpp\devcpp.exe" };
            var other = new AppRule { Name = "Notepad++", Path = @"C:\npp\notepad++.exe" };
            state.Config.Apps.AddRange(new[] { chosen, other });
            state.Config.CloudVisionEnabled = true;
            state.Config.CloudVisionAppIds.Add(chosen.Id);
            Assert.Null(DesktopSafety.Look(state, chosen.Path, null, now).VisionAppId);
            state.Mode = "class";
            Assert.Equal(chosen.Id, DesktopSafety.Look(state, @"c:\dev-cpp\DEVCPP.exe", null, now).VisionAppId);
            Assert.Null(DesktopSafety.Look(state, other.Path, null, now).VisionAppId);
        }

        [Fact]
        public void VisionIsReadyOnlyWhenTheGuardWouldTakeACapture()
        {
            DateTime now = DateTime.UtcNow;
            Func<Action<GuardSnapshot>, bool> ready = change =>
            {
                var state = ReadySnapshot("class");
                state.Config.CloudVisionEnabled = true;
                state.Vision = new VisionStatus { UsedToday = 59, NextUtc = now.AddSeconds(-1).ToString("o") };
                change(state);
                return VisionRules.Ready(state, now);
            };

            Assert.True(ready(s => { }));
            Assert.True(ready(s => s.Mode = "study"));
            Assert.True(ready(s => s.Vision = null));
            Assert.False(ready(s => s.Config.CloudVisionEnabled = false));
            Assert.False(ready(s => s.ParentRegistered = false));
            Assert.False(ready(s => s.Mode = "idle"));
            Assert.False(ready(s => s.Vision.Busy = true));
            Assert.False(ready(s => s.Vision.UsedToday = 60));
            Assert.False(ready(s => s.Vision.NextUtc = now.AddMinutes(2).ToString("o")));
            Assert.False(VisionRules.Ready(null, now));
        }

        [Theory]
        [InlineData("https://www.luogu.com.cn/auth/login", true)]
        [InlineData("https://pay.example.com/checkout", true)]
        [InlineData("https://gespoj.com/%E7%99%BB%E5%BD%95", true)]
        [InlineData("javascript:alert(1)", true)]
        [InlineData("https://www.luogu.com.cn/problem/P1001", false)]
        public void SensitivePagesAreNeverCaptured(string url, bool sensitive)
        {
            Assert.Equal(sensitive, CloudVisionCapture.Sensitive(url));
        }

        [Theory]
        [InlineData(@"C:\Program Files\Tencent\WeMeet\wemeetapp.exe", true)]
        [InlineData(@"C:\Program Files\Google\Chrome\Application\chrome.exe", true)]
        [InlineData(null, true)]
        [InlineData(@"C:\Dev-Cpp\devcpp.exe", false)]
        public void MeetingChatAndBrowserProgramsAreExcluded(string path, bool excluded)
        {
            Assert.Equal(excluded, CloudVisionCapture.ExcludedProcess(path));
        }
    }
}
