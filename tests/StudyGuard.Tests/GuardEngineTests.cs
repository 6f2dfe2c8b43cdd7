using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using StudyGuard;
using Xunit;

namespace StudyGuard.Tests
{
    /// <summary>Answers as the SMS portal would; the code 123456 is the right one.</summary>
    internal sealed class FakeSms : ISmsAuthTransport
    {
        public readonly List<KeyValuePair<string, SmsAuthRequest>> Calls = new List<KeyValuePair<string, SmsAuthRequest>>();
        public string FailWith;

        public SmsAuthReply Call(string action, SmsAuthRequest request)
        {
            lock (Calls) Calls.Add(new KeyValuePair<string, SmsAuthRequest>(action, request));
            if (FailWith != null) return new SmsAuthReply { Code = FailWith };
            if (action.EndsWith("/request")) return new SmsAuthReply { Ok = true, ChallengeId = "challenge-" + action, ExpiresAt = DateTime.UtcNow.AddMinutes(5).ToString("o") };
            if (action.EndsWith("/verify"))
                return request.Code == "123456" ? new SmsAuthReply { Ok = true, Verified = true, AccountId = "account-1" } : new SmsAuthReply { Code = "INVALID_CODE" };
            return new SmsAuthReply { Ok = true };
        }
    }

    internal sealed class FakeVision : IVisionTransport
    {
        public int Calls;
        public VisionReply Call(VisionCall call, CancellationToken cancellation)
        {
            Interlocked.Increment(ref Calls);
            return new VisionReply { Ok = true, Category = "study", Confidence = 0.9 };
        }
    }

    /// <summary>Drives GuardEngine the way GuardHost does, in a temporary data directory.</summary>
    public abstract class EngineFixture : IDisposable
    {
        internal const string Expired = "家长验证已过期，请重新验证。";
        internal const string Phone = "13812345678";
        internal readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "sg-engine-" + Guid.NewGuid().ToString("N"));
        internal readonly FakeSms Sms = new FakeSms();
        internal readonly FakeVision Vision = new FakeVision();
        internal GuardEngine Engine;

        protected EngineFixture() { Engine = Open(); }

        internal GuardEngine Open() { return new GuardEngine(DataDirectory, false, Sms, Vision); }

        public void Dispose() { try { Directory.Delete(DataDirectory, true); } catch { } }

        internal GuardResponse Send(string command, string token = null, string password = null, string value = null, int minutes = 0, GuardConfig config = null, string newPassword = null)
        {
            return Engine.Handle(new GuardRequest { Command = command, Token = token, Password = password, Value = value, Minutes = minutes, Config = config, NewPassword = newPassword }, false);
        }

        /// <summary>Follows an SMS job id through smsPoll to its outcome.</summary>
        internal GuardResponse Poll(GuardResponse started)
        {
            Assert.True(started.Ok, started.Error);
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < deadline)
            {
                var reply = Send("smsPoll", value: started.Value);
                if (!reply.Ok || reply.Value != "pending") return reply;
                Thread.Sleep(10);
            }
            throw new TimeoutException("SMS job did not finish");
        }

        /// <summary>Parent SMS registration on a fresh computer, then the first password.</summary>
        internal string Register()
        {
            Assert.Equal("challenge", Poll(Send("smsRegisterStart", value: Phone)).Value);
            var verified = Poll(Send("smsRegisterFinish", value: "123456"));
            var done = Send("completeRegistration", verified.Token, newPassword: "parent-pass-1");
            Assert.True(done.Ok, done.Error);
            return done.Token;
        }

        internal GuardConfig Config(string token)
        {
            return Send("checkParent", token).Snapshot.Config;
        }

        internal GuardResponse Save(string token, Action<GuardConfig> change)
        {
            var config = Config(token);
            change(config);
            return Send("saveConfig", token, config: config);
        }
    }

    public sealed class GuardEngineTests : EngineFixture
    {
        [Fact]
        public void FirstPasswordSignsInAndIsStoredOnlyAsAHash()
        {
            var before = Send("status");
            Assert.True(before.Ok);
            Assert.False(before.Snapshot.Initialized);
            Assert.NotNull(before.Snapshot.Config);
            Assert.False(Send("login", password: "parent-pass-1").Ok);

            Assert.Equal("家长密码需为 8 至 128 个字符。", Send("initialize", password: "short").Error);
            var first = Send("initialize", password: "parent-pass-1");
            Assert.True(first.Ok);
            Assert.True(first.Snapshot.Initialized);
            Assert.False(string.IsNullOrEmpty(first.Token));
            Assert.False(Send("initialize", password: "another-pass").Ok);

            var login = Send("login", password: "parent-pass-1");
            Assert.True(login.Ok);
            Assert.NotEqual(first.Token, login.Token);
            Assert.True(Send("checkParent", login.Token).Ok);
            Assert.DoesNotContain("parent-pass-1", File.ReadAllText(Path.Combine(DataDirectory, "agent.json")));

            // Sign-in survives a restart of the agent; the tokens do not.
            Engine = Open();
            Assert.True(Send("login", password: "parent-pass-1").Ok);
            Assert.Equal(Expired, Send("checkParent", login.Token).Error);
        }

        [Fact]
        public void WrongPasswordAndUnknownRequestsAreRefusedWithoutEndingTheSession()
        {
            Send("initialize", password: "parent-pass-1");
            var wrong = Send("login", password: "parent-pass-2");
            Assert.False(wrong.Ok);
            Assert.Equal("家长密码不正确。", wrong.Error);
            Assert.Null(wrong.Token);

            var unknown = Engine.Handle(new GuardRequest { Command = "update_config" }, false);
            var empty = Engine.Handle(null, false);
            foreach (var reply in new[] { unknown, empty })
            {
                Assert.False(reply.Ok);
                Assert.False(string.IsNullOrEmpty(reply.Error));
                Assert.DoesNotContain("会话", reply.Error);
                Assert.DoesNotContain("验证已过期", reply.Error);
            }
        }

        [Fact]
        public void ParentTokenExpiresAfterFiveIdleMinutes()
        {
            string token = Send("initialize", password: "parent-pass-1").Token;
            Engine.Tick(DateTime.UtcNow.AddMinutes(4));
            Assert.True(Send("status", token).Snapshot.Events != null);
            Assert.True(Send("checkParent", token).Ok);

            Engine.Tick(DateTime.UtcNow.AddMinutes(6));
            var status = Send("status", token);
            Assert.False(status.Ok);
            Assert.Equal(Expired, status.Error);
            Assert.Equal(Expired, Send("startClass", token, minutes: 30).Error);
            Assert.True(Send("status").Ok);
        }

        [Fact]
        public void ChangePasswordEndsOtherSessionsAndReturnsAFreshToken()
        {
            string first = Send("initialize", password: "parent-pass-1").Token;
            string second = Send("login", password: "parent-pass-1").Token;
            Assert.Equal("当前家长密码不正确。", Send("changePassword", password: "wrong-pass-1", newPassword: "parent-pass-2").Error);

            var changed = Send("changePassword", password: "parent-pass-1", newPassword: "parent-pass-2");
            Assert.True(changed.Ok);
            Assert.True(Send("checkParent", changed.Token).Ok);
            Assert.Equal(Expired, Send("checkParent", first).Error);
            Assert.Equal(Expired, Send("checkParent", second).Error);
            Assert.False(Send("login", password: "parent-pass-1").Ok);
            Assert.True(Send("login", password: "parent-pass-2").Ok);
        }

        [Fact]
        public void SaveConfigRefusesInvalidSettingsAndStoresTheNormalizedOnes()
        {
            string token = Send("initialize", password: "parent-pass-1").Token;
            var refused = Save(token, c => c.ClassMinutes = 0);
            Assert.False(refused.Ok);
            Assert.Equal("课堂时长应为 1–720 分钟。", refused.Error);
            Assert.Equal(45, Config(token).ClassMinutes);

            var saved = Save(token, c =>
            {
                c.ClassMinutes = 40;
                c.Sites.Add(new SiteRule { Name = "课程", Host = "Learn.Example.COM." });
            });
            Assert.True(saved.Ok, saved.Error);
            Assert.Equal("learn.example.com", saved.Snapshot.Config.Sites.Single().Host);

            Engine = Open();
            var stored = Send("status").Snapshot.Config;
            Assert.Equal(40, stored.ClassMinutes);
            Assert.Equal("learn.example.com", stored.Sites.Single().Host);
            Assert.Equal(Expired, Send("saveConfig", token, config: stored).Error);
        }

        [Fact]
        public void TimedClassEndsIntoTheAfterClassModeAndPermanentClassSurvivesRestart()
        {
            string token = Send("initialize", password: "parent-pass-1").Token;
            Save(token, c => c.AfterClassMode = "locked");
            Assert.Equal("课堂时长应为 1–720 分钟。", Send("startClass", token, minutes: 721).Error);

            var started = Send("startClass", token, minutes: 30);
            Assert.Equal("class", started.Snapshot.Mode);
            DateTime ends = DateTime.Parse(started.Snapshot.ClassEndsUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
            Engine.Tick(ends.AddSeconds(-5));
            Assert.Equal("class", Engine.GetSnapshot().Mode);
            Engine.Tick(ends.AddSeconds(1));
            Assert.Equal("locked", Engine.GetSnapshot().Mode);
            Assert.Null(Engine.GetSnapshot().ClassEndsUtc);

            token = Send("login", password: "parent-pass-1").Token;
            // -1 without Permanent is how one window sends a permanent class.
            var permanent = Send("startClass", token, minutes: -1);
            Assert.True(permanent.Snapshot.ClassPermanent);
            Engine = Open();
            Engine.Tick(DateTime.UtcNow.AddDays(3));
            Assert.Equal("class", Engine.GetSnapshot().Mode);
            Assert.True(Engine.GetSnapshot().ClassPermanent);
        }

        [Fact]
        public void StartupPolicyStartsAClassOnceWhenIdle()
        {
            string token = Send("initialize", password: "parent-pass-1").Token;
            Save(token, c => { c.AutoClassOnStartup = true; c.ClassMinutes = 20; });
            Engine = Open();
            Engine.ApplyStartupPolicy(DateTime.UtcNow);
            Assert.Equal("class", Engine.GetSnapshot().Mode);
            token = Send("login", password: "parent-pass-1").Token;
            Send("endClass", token);
            Engine.ApplyStartupPolicy(DateTime.UtcNow);
            Assert.Equal("idle", Engine.GetSnapshot().Mode);
        }

        [Fact]
        public void ScheduleStartsAndEndsAClassAcrossMidnightOncePerWindow()
        {
            string token = Send("initialize", password: "parent-pass-1").Token;
            // A Monday 23:30 to 00:30 window, in the computer's local time.
            var monday = new DateTime(2030, 1, 7, 23, 30, 0, DateTimeKind.Local);
            var saved = Save(token, c => c.Schedules.Add(new ScheduleRule { Name = "晚自习", Days = "1", Start = "23:30", End = "00:30" }));
            Assert.True(saved.Ok, saved.Error);

            Engine.Tick(monday.AddMinutes(-1).ToUniversalTime());
            Assert.Equal("idle", Engine.GetSnapshot().Mode);
            Engine.Tick(monday.AddMinutes(1).ToUniversalTime());
            var running = Engine.GetSnapshot();
            Assert.Equal("class", running.Mode);
            Assert.Equal(monday.AddHours(1).ToUniversalTime(), DateTime.Parse(running.ClassEndsUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime());
            Engine.Tick(monday.AddMinutes(61).ToUniversalTime());
            Assert.Equal("idle", Engine.GetSnapshot().Mode);

            // The next Monday's window, ended by the parent after midnight, does not start again.
            var next = monday.AddDays(7);
            Engine.Tick(next.AddMinutes(40).ToUniversalTime());
            Assert.Equal("class", Engine.GetSnapshot().Mode);
            Assert.True(Send("endClass", Send("login", password: "parent-pass-1").Token).Ok);
            Engine.Tick(next.AddMinutes(45).ToUniversalTime());
            Assert.Equal("idle", Engine.GetSnapshot().Mode);
            // Tuesday is not a listed day.
            Engine.Tick(next.AddDays(1).AddMinutes(5).ToUniversalTime());
            Assert.Equal("idle", Engine.GetSnapshot().Mode);
        }

        [Fact]
        public void LockAndUnlock()
        {
            string token = Send("initialize", password: "parent-pass-1").Token;
            Assert.Equal("locked", Send("lock", token).Snapshot.Mode);
            Assert.Equal("locked", Send("endClass", token).Snapshot.Mode);
            Assert.Equal("idle", Send("unlock", token).Snapshot.Mode);
            Assert.Equal(Expired, Send("lock").Error);
            Assert.Equal(new[] { "mode", "mode" }, Send("status", token).Snapshot.Events.Select(e => e.Kind));
        }

        [Fact]
        public void UsageReportIsKeptWhileRecordingAndQueriedByTheParent()
        {
            var record = new UsageRecord { Kind = "site_opened", Identifier = "https://www.learn.example.com/lesson", Source = "builtin" };
            Send("initialize", password: "parent-pass-1");
            Assert.False(Engine.GetSnapshot().UsageRecording);
            Assert.False(Engine.Handle(new GuardRequest { Command = "usageReport", Usage = record }, false).Ok);

            Directory.Delete(DataDirectory, true);
            Engine = Open();
            string token = Register();
            Assert.True(Engine.GetSnapshot().UsageRecording);
            Assert.True(Engine.Handle(new GuardRequest { Command = "usageReport", Usage = record }, false).Ok);
            Assert.False(Engine.Handle(new GuardRequest { Command = "usageReport", Usage = new UsageRecord { Kind = "other" } }, false).Ok);

            Assert.Equal(Expired, Send("usageQuery").Error);
            var page = Engine.Handle(new GuardRequest { Command = "usageQuery", Token = token, Value = "", Minutes = 2, Limit = 50 }, false);
            Assert.True(page.Ok);
            Assert.Equal(1, page.Usage.Total);
            Assert.Equal("learn.example.com", page.Usage.Records.Single().Target);
        }

        [Fact]
        public void EventsAreRecordedAndListedOnlyToTheParent()
        {
            string token = Send("initialize", password: "parent-pass-1").Token;
            Engine.Record(new GuardEvent { Kind = "blocked_app", Target = "game.exe", Detail = @"C:\Games\game.exe", Outcome = "已关闭" });
            var reported = Engine.Handle(new GuardRequest { Command = "report", Event = new GuardEvent { Kind = "blocked_site", Target = "video.example.com", Outcome = "已拦截" } }, false);
            Assert.True(reported.Ok);
            Assert.False(Engine.Handle(new GuardRequest { Command = "report", Event = new GuardEvent() }, false).Ok);

            Assert.Empty(Send("status").Snapshot.Events);
            Assert.Empty(Engine.GetSnapshot().Events);
            Engine = Open();
            var events = Send("status", Send("login", password: "parent-pass-1").Token).Snapshot.Events;
            Assert.Equal(new[] { "blocked_app", "blocked_site" }, events.Select(e => e.Kind));
            Assert.All(events, e =>
            {
                Assert.False(string.IsNullOrEmpty(e.Id));
                Assert.True(DateTime.TryParse(e.AtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _));
            });
            Assert.Equal(@"C:\Games\game.exe", events[0].Detail);
        }
    }
}
