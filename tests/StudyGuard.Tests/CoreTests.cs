using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace StudyGuard.Tests
{
    public class PolicyRulesTests
    {
        static GuardConfig Sites(params SiteRule[] sites) { var c = new GuardConfig(); c.Sites.AddRange(sites); return c; }

        [Fact]
        public void SiteMatchesItsHostAndOnlyRealSubdomains()
        {
            var config = Sites(new SiteRule { Name = "OJ", Host = "example.com", IncludeSubdomains = true });
            Assert.True(PolicyRules.IsSiteAllowed("https://example.com/p/1", config));
            Assert.True(PolicyRules.IsSiteAllowed("https://a.example.com/", config));
            Assert.False(PolicyRules.IsSiteAllowed("https://badexample.com/", config));
            Assert.False(PolicyRules.IsSiteAllowed("http://example.com/", config));
            Assert.False(PolicyRules.IsSiteAllowed("https://example.com:8443/", config));
            Assert.False(PolicyRules.IsSiteAllowed("https://user@example.com/", config));
            Assert.False(PolicyRules.IsSiteAllowed(" https://example.com/", config));
        }

        [Fact]
        public void DisabledExpiredAndBroadRulesAllowNothing()
        {
            var config = Sites(new SiteRule { Name = "a", Host = "a.example", Enabled = false },
                new SiteRule { Name = "b", Host = "b.example", ExpiresUtc = DateTime.UtcNow.AddMinutes(-1).ToString("o") },
                new SiteRule { Name = "c", Host = "c.example", ExpiresUtc = "" },
                new SiteRule { Name = "d", Host = "github.io", IncludeSubdomains = true });
            Assert.False(PolicyRules.IsSiteAllowed("https://a.example/", config));
            Assert.False(PolicyRules.IsSiteAllowed("https://b.example/", config));
            Assert.False(PolicyRules.IsSiteAllowed("https://c.example/", config));
            Assert.False(PolicyRules.IsSiteAllowed("https://someone.github.io/", config));
        }

        [Fact]
        public void SwitchedOnCategoryOverridesAnAllowRule()
        {
            var config = Sites(new SiteRule { Name = "B站", Host = "bilibili.com", IncludeSubdomains = true });
            Assert.True(PolicyRules.IsSiteAllowed("https://www.bilibili.com/video/1", config));
            config.MonitorVideo = true;
            Assert.False(PolicyRules.IsSiteAllowed("https://www.bilibili.com/video/1", config));
        }

        [Fact]
        public void ValidConfigComesOutNormalized()
        {
            var config = Sites(new SiteRule { Name = "OJ", Host = "Example.COM." });
            config.LessonPages.Add(new LessonPageRule { Url = "https://WWW.Example.com/discuss/1?x=1#top", ExpiresUtc = DateTime.UtcNow.AddMinutes(5).ToString("o") });
            Assert.Null(PolicyRules.ValidateConfig(config));
            Assert.Equal("example.com", config.Sites[0].Host);
            Assert.Equal("https://www.example.com/discuss/1?x=1", config.LessonPages[0].Url);
        }

        [Theory]
        [InlineData("lists", "设置不完整，请重新加载后保存。")]
        [InlineData("broad", "网站需填写具体域名")]
        [InlineData("phone", "家长手机号应为 11 位")]
        [InlineData("lesson", "教学页面例外需为有效 HTTPS 页面")]
        [InlineData("vision", "AI 画面识别只能选择学习应用")]
        [InlineData("after", "课后模式无效")]
        [InlineData("app", "应用需选择本机磁盘中完整的 .exe 文件路径")]
        [InlineData("schedule", "课表开始和结束时间应为 HH:mm")]
        public void InvalidConfigIsRefusedWithItsReason(string fault, string message)
        {
            var config = Sites(new SiteRule { Name = "OJ", Host = "example.com" });
            switch (fault)
            {
                case "lists": config.LessonPages = null; break;
                case "broad": config.Sites[0].Host = "com.cn"; break;
                case "phone": config.ParentPhone = "12345"; break;
                case "lesson": config.LessonPages.Add(new LessonPageRule { Url = "http://example.com/a", ExpiresUtc = DateTime.UtcNow.AddMinutes(5).ToString("o") }); break;
                case "vision": config.CloudVisionAppIds.Add("missing"); break;
                case "after": config.AfterClassMode = "none"; break;
                case "app": config.Apps.Add(new AppRule { Name = "工具", Path = "tool.exe", Sha256 = new string('a', 64) }); break;
                case "schedule": config.Schedules.Add(new ScheduleRule { Name = "课", Start = "19:00", End = "19:00" }); break;
            }
            Assert.StartsWith(message, PolicyRules.ValidateConfig(config));
        }
    }

    public class UsageStoreTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "sg-usage-" + Guid.NewGuid().ToString("N"));
        public UsageStoreTests() { Directory.CreateDirectory(folder); }
        public void Dispose() { Directory.Delete(folder, true); }
        static UsageRecord Site(string url) { return new UsageRecord { Kind = "site_opened", Identifier = url, Source = "builtin" }; }

        [Fact]
        public void SiteVisitsAreRecordedMergedAndSurviveReload()
        {
            var now = DateTime.UtcNow;
            var store = new UsageStore(folder);
            Assert.True(store.Add(Site("https://www.example.com/a"), now));
            Assert.True(store.Add(new UsageRecord { Kind = "site_opened", Identifier = "example.com", Source = "edge" }, now));
            var page = new UsageStore(folder).Query("", 0, 0, 0, now);
            var record = Assert.Single(page.Records);
            Assert.Equal(1, page.Total);
            Assert.Equal("example.com", record.Target);
            Assert.Equal(2, record.Count);
            Assert.Equal("mixed", record.Source);
            Assert.Equal(50, page.Limit);
        }

        [Fact]
        public void QueryPagesNewestFirstAndFiltersByDayAndKind()
        {
            var now = DateTime.UtcNow;
            var store = new UsageStore(folder);
            for (int i = 0; i < 3; i++) Assert.True(store.Add(Site("https://s" + i + ".example.com/"), now.AddSeconds(i - 10)));
            var page = store.Query(null, 2, 2, 2, now);
            Assert.Equal(3, page.Total);
            Assert.Equal("s0.example.com", Assert.Single(page.Records).Target);
            Assert.Equal("s2.example.com", store.Query(null, 0, 0, 1, now).Records[0].Target);
            Assert.Equal(0, store.Query(null, 1, 0, 10, now).Total);
            Assert.Equal(0, store.Query("2000-01-01", 0, 0, 10, now).Total);
            Assert.Equal("日期格式应为 yyyy-MM-dd。", store.Query("01/02/2024", 0, 0, 10, now).Error);
        }

        [Fact]
        public void DaysPastRetentionAreDropped()
        {
            var old = DateTime.UtcNow.AddDays(-UsageStore.RetentionDays - 1);
            var store = new UsageStore(folder);
            Assert.True(store.Add(Site("https://old.example.com/"), old));
            Assert.Equal(1, store.Query(null, 0, 0, 10, old).Total);
            Assert.Equal(0, store.Query(null, 0, 0, 10, DateTime.UtcNow).Total);
            Assert.Equal(0, new UsageStore(folder).Query(null, 0, 0, 10, old).Total);
        }

        [Fact]
        public void BadInputIsRefused()
        {
            var now = DateTime.UtcNow;
            var store = new UsageStore(folder);
            Assert.False(store.Add(null, now));
            Assert.False(store.Add(new UsageRecord { Kind = "other", Identifier = "example.com" }, now));
            Assert.False(store.Add(Site("ftp://example.com/"), now));
            Assert.False(store.Add(new UsageRecord { Kind = "site_opened", Identifier = "example.com", FirstAtUtc = now.AddHours(-25).ToString("o") }, now));
            Assert.False(store.Add(new UsageRecord { Kind = "site_opened", Identifier = "example.com", FirstAtUtc = now.ToString("o"), LastAtUtc = now.AddMinutes(-1).ToString("o") }, now));
            Assert.Equal(0, store.Query(null, 0, 0, 10, now).Total);
        }

        [Fact]
        public void DamagedFileIsReportedNotRead()
        {
            File.WriteAllText(Path.Combine(folder, "usage.json"), "[{\"Id\":\"x\",\"Kind\":\"site_opened\"}]");
            var store = new UsageStore(folder);
            var page = store.Query(null, 0, 0, 10, DateTime.UtcNow);
            Assert.NotNull(page.Error);
            Assert.Equal(page.Error, store.Error);
            Assert.False(store.Add(Site("https://example.com/"), DateTime.UtcNow));
        }
    }

    public class ClassroomChecksTests
    {
        static GuardConfig Ready()
        {
            var c = new GuardConfig();
            c.Sites.Add(new SiteRule { Name = "OJ", Host = "example.com" });
            return c;
        }

        [Fact]
        public void ReadyConfigHasNoErrorsAndWarnsAboutMissingTools()
        {
            var checks = ClassroomChecks.Inspect(Ready());
            Assert.DoesNotContain(checks, c => c.Level == "error");
            Assert.Contains(checks, c => c.Level == "ok" && c.Name == "OJ");
            Assert.Contains(checks, c => c.Level == "warning" && c.Name == "会议应用");
            Assert.Contains(checks, c => c.Level == "warning" && c.Name == "编程工具");
        }

        [Fact]
        public void InvalidConfigGivesOneErrorAndNothingElse()
        {
            var config = Ready();
            config.ClassMinutes = 0;
            var check = Assert.Single(ClassroomChecks.Inspect(config));
            Assert.Equal("error", check.Level);
            Assert.Equal("课堂时长应为 1–720 分钟。", check.Message);
            Assert.Equal("无法读取家长设置", Assert.Single(ClassroomChecks.Inspect(null)).Message);
        }

        [Fact]
        public void BlockedSitesAppsUnallowedNetworkToolsAndNoEntriesAreErrors()
        {
            var config = Ready();
            config.Sites[0].Host = "youtube.com";
            config.Apps.Add(new AppRule { Name = "Steam", Path = @"C:\Steam\steam.exe", Sha256 = new string('a', 64) });
            config.MonitorVideo = config.MonitorGames = true;
            var checks = ClassroomChecks.Inspect(config, new[] { @"C:\Program Files\Clash\clash.exe", @"C:\Windows\notepad.exe" });
            Assert.Contains(checks, c => c.Level == "error" && c.Name == "OJ" && c.Message.StartsWith("域名与当前分类限制冲突"));
            Assert.Contains(checks, c => c.Level == "error" && c.Name == "Steam" && c.Message.StartsWith("该程序被已开启的分类限制阻止"));
            Assert.Single(checks, c => c.Name.StartsWith("网络组件："));
            Assert.Contains(ClassroomChecks.Inspect(new GuardConfig()), c => c.Level == "error" && c.Name == "学习入口");
        }
    }

    public class SmsReplyTests
    {
        static SmsAuthReply Read(int status, string type, string body)
        {
            return SmsHttpTransport.ReadReply(status, type, new MemoryStream(Encoding.UTF8.GetBytes(body)));
        }

        [Fact]
        public void SuccessfulReplyIsParsed()
        {
            var reply = Read(200, "application/json; charset=utf-8", "{\"ok\":true,\"status\":\"pending\",\"challengeId\":\"c1\",\"phoneMasked\":\"138****0000\"}");
            Assert.True(reply.Ok);
            Assert.Equal("pending", reply.Status);
            Assert.Equal("c1", reply.ChallengeId);
            Assert.Equal("138****0000", reply.PhoneMasked);
        }

        [Fact]
        public void FailedReplyKeepsOnlyAKnownCode()
        {
            var reply = Read(429, "application/json", "{\"ok\":false,\"code\":\"RATE_LIMITED\",\"challengeId\":\"c1\"}");
            Assert.Equal("RATE_LIMITED", reply.Code);
            Assert.Null(reply.ChallengeId);
            Assert.Equal("SMS_UNKNOWN", Read(200, "application/json", "{\"ok\":false,\"code\":\"SECRET_DETAIL\"}").Code);
            Assert.Equal("SMS_UNKNOWN", Read(500, "application/json", "{\"ok\":true}").Code);
        }

        [Fact]
        public void UnusableRepliesAreUnavailable()
        {
            Assert.Equal("UNAVAILABLE", Read(302, "application/json", "{\"ok\":true}").Code);
            Assert.Equal("UNAVAILABLE", Read(200, "text/html", "{\"ok\":true}").Code);
            Assert.Equal("UNAVAILABLE", Read(200, "application/json", "not json").Code);
            Assert.Equal("UNAVAILABLE", Read(200, "application/json", "{\"ok\":true,\"status\":\"" + new string('x', 16 * 1024) + "\"}").Code);
            Assert.Equal("UNAVAILABLE", SmsHttpTransport.ReadReply(200, "application/json", null).Code);
        }
    }

    public class JsonCodecTests
    {
        [Fact]
        public void RequestAndResponseTravelAsOneLineWithMemberNames()
        {
            var text = JsonCodec.Serialize(new GuardRequest { Command = "login", Password = "a\nb", Minutes = 5 });
            Assert.DoesNotContain('\n', text);
            Assert.Contains("\"Command\":\"login\"", text);
            var back = JsonCodec.Deserialize<GuardRequest>(text);
            Assert.Equal("a\nb", back.Password);
            Assert.Equal(5, back.Minutes);

            var response = new GuardResponse { Ok = true, Snapshot = new GuardSnapshot { Mode = "class" } };
            response.Snapshot.Config.Sites.Add(new SiteRule { Name = "OJ", Host = "example.com" });
            var copy = JsonCodec.Deserialize<GuardResponse>(JsonCodec.Serialize(response));
            Assert.True(copy.Ok);
            Assert.Equal("class", copy.Snapshot.Mode);
            Assert.Equal(response.Snapshot.Config.Sites[0].Id, copy.Snapshot.Config.Sites[0].Id);
            Assert.True(copy.Snapshot.Config.Sites[0].Enabled);
        }

        [Fact]
        public void UnreadableTextGivesNull()
        {
            Assert.Null(JsonCodec.Deserialize<GuardRequest>("{not json"));
            Assert.Null(JsonCodec.Deserialize<GuardRequest>(""));
            Assert.Null(JsonCodec.Deserialize<GuardRequest>("null"));
        }
    }

    public class MonitorRulesTests
    {
        [Fact]
        public void CategoriesBlockOnlyWhileSwitchedOn()
        {
            var config = new GuardConfig();
            Assert.False(MonitorRules.BlocksSite("https://www.youtube.com/watch", config));
            Assert.False(MonitorRules.BlocksApp(@"C:\Games\Steam\steam.exe", config));
            config.MonitorVideo = config.MonitorGames = config.MonitorAI = true;
            Assert.True(MonitorRules.BlocksSite("https://www.youtube.com/watch", config));
            Assert.True(MonitorRules.BlocksSite("https://chatgpt.com/", config));
            Assert.True(MonitorRules.BlocksApp(@"C:\Games\Steam\steam.exe", config));
            Assert.False(MonitorRules.BlocksSite("https://notyoutube.com/", config));
            Assert.False(MonitorRules.BlocksSite("not a url", config));
            Assert.False(MonitorRules.BlocksApp(@"C:\Windows\notepad.exe", config));
            Assert.True(MonitorRules.BlocksApp(@"D:\x\launcher.exe", "我的世界启动器", config));
            Assert.False(MonitorRules.BlocksSite("https://www.youtube.com/", null));
        }

        [Fact]
        public void LabelsMatchTheParentFilters()
        {
            Assert.Equal("视频", MonitorRules.Label(MonitorRules.ClassifySite("www.bilibili.com")));
            Assert.Equal("游戏", MonitorRules.Label(MonitorRules.ClassifyApp(@"C:\a\WeGame.exe")));
            Assert.Equal("AI 工具", MonitorRules.Label(MonitorRules.ClassifyApp(new AppRule { Name = "豆包", Path = @"C:\a\app.exe" })));
            Assert.Equal("", MonitorRules.Label(null));
            Assert.Null(MonitorRules.ClassifySite("example.com"));
        }

        [Fact]
        public void EventsWithoutCategoryAreClassifiedFromTheirTarget()
        {
            Assert.Equal("video", MonitorRules.EventCategory(new GuardEvent { Kind = "blocked_site", Target = "v.qq.com" }));
            Assert.Equal("games", MonitorRules.EventCategory(new GuardEvent { Kind = "blocked_app", Target = "x", Detail = @"C:\Steam\steam.exe" }));
            Assert.Null(MonitorRules.EventCategory(new GuardEvent { Kind = "system", Target = "守护界面" }));
            Assert.Null(MonitorRules.EventCategory(null));
        }
    }

    public class LessonPolicyTests
    {
        static GuardConfig Config()
        {
            var c = new GuardConfig();
            c.Sites.Add(new SiteRule { Name = "OJ", Host = "example.com", IncludeSubdomains = true, AllowMedia = true });
            c.Sites.Add(new SiteRule { Name = "Docs", Host = "docs.example.org" });
            return c;
        }

        [Fact]
        public void CanonicalPageIsAStableHttpsForm()
        {
            var page = LessonPolicy.CanonicalPage("https://WWW.Example.com/a/b?x=1#frag");
            Assert.Equal("https://www.example.com/a/b?x=1", page);
            Assert.Equal(page, LessonPolicy.CanonicalPage(page));
            Assert.Equal("https://example.com/", LessonPolicy.CanonicalPage("https://example.com"));
            foreach (var bad in new[] { null, "", "http://example.com/", "https://example.com:444/", "https://u@example.com/", "https://10.0.0.1/", " https://example.com/" })
                Assert.Null(LessonPolicy.CanonicalPage(bad));
        }

        [Fact]
        public void CommunityRoutesNeedALiveLessonPage()
        {
            var config = Config();
            Assert.True(LessonPolicy.PageAllowed("https://example.com/problem/P1", config));
            Assert.True(LessonPolicy.IsCommunityRoute("https://example.com/discuss/42"));
            Assert.False(LessonPolicy.PageAllowed("https://example.com/discuss/42", config));
            config.LessonPages.Add(new LessonPageRule { Url = "https://example.com/discuss/42", ExpiresUtc = DateTime.UtcNow.AddMinutes(-1).ToString("o") });
            Assert.False(LessonPolicy.PageAllowed("https://example.com/discuss/42", config));
            config.LessonPages.Add(new LessonPageRule { Url = "https://example.com/discuss/42", ExpiresUtc = DateTime.UtcNow.AddMinutes(5).ToString("o") });
            Assert.True(LessonPolicy.PageAllowed("https://example.com/discuss/42#reply", config));
            Assert.False(LessonPolicy.PageAllowed("https://example.com/discuss/43", config));
            config.LessonPages.Add(new LessonPageRule { Url = "https://other.example/discuss/1", ExpiresUtc = DateTime.UtcNow.AddMinutes(5).ToString("o") });
            Assert.False(LessonPolicy.PageAllowed("https://other.example/discuss/1", config));
        }

        [Fact]
        public void MediaStaysWithinTheMediaAllowedDomain()
        {
            var config = Config();
            Assert.True(LessonPolicy.MediaAllowed("https://www.example.com/course", config));
            Assert.False(LessonPolicy.MediaAllowed("https://docs.example.org/", config));
            Assert.True(LessonPolicy.MediaRequestAllowed("https://example.com/course", "https://media.example.com/v.mp4", config));
            Assert.False(LessonPolicy.MediaRequestAllowed("https://example.com/course", "https://cdn.other.net/v.mp4", config));
            Assert.False(LessonPolicy.MediaRequestAllowed("https://docs.example.org/", "https://docs.example.org/v.mp4", config));
            Assert.False(LessonPolicy.MediaAllowed("about:blank", config));
        }
    }

    public class HealthAndLocationTests
    {
        [Fact]
        public void HealthIsFreshOnlyWhileRecent()
        {
            var now = DateTime.UtcNow;
            Assert.False(HealthRules.IsFresh(null, now));
            Assert.False(HealthRules.IsFresh(new GuardHealth(), now));
            var health = new GuardHealth { Status = "active", LastCheckUtc = now.AddSeconds(-1).ToString("o") };
            Assert.True(HealthRules.IsFresh(health, now));
            Assert.Equal("守护运行中", HealthRules.Label(health, now));
            Assert.False(HealthRules.IsFresh(health, now.AddMinutes(1)));
            Assert.Equal("后台状态待确认", HealthRules.Label(health, now.AddMinutes(1)));
        }

        [Fact]
        public void InstallFolderComparisonAndWorkRoot()
        {
            var root = Path.Combine(Path.GetTempPath(), "StudyGuardRoot");
            Assert.True(InstallationLocation.SameDirectory(root + Path.DirectorySeparatorChar, root.ToUpperInvariant()));
            Assert.False(InstallationLocation.SameDirectory(root, root + "2"));
            Assert.False(InstallationLocation.SameDirectory(root, null));
            var work = InstallationLocation.WorkRootFor(root, Path.GetTempPath());
            Assert.False(work.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            Assert.False(InstallationLocation.SameDirectory(work, root));
            Assert.Equal(Path.Combine(Path.GetTempPath(), "ZenveraStudyGuard", "Updates"), work);
            // /dev/shm is a volume of its own here, like an install on D:\ beside %ProgramData% on C:\.
            Assert.Equal("/dev/shm/StudyGuardRoot.Updates", InstallationLocation.WorkRootFor("/dev/shm/StudyGuardRoot", Path.GetTempPath()));
        }
    }
}
