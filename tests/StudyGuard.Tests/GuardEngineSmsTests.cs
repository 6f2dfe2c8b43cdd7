using System;
using System.IO;
using System.Linq;
using System.Threading;
using StudyGuard;
using Xunit;

namespace StudyGuard.Tests
{
    public sealed class GuardEngineSmsTests : EngineFixture
    {
        private SmsAccountInfo Info()
        {
            return JsonCodec.Deserialize<SmsAccountInfo>(Send("smsInfo").Value);
        }

        [Fact]
        public void RegistrationRunsFromCodeRequestToCompleteRegistration()
        {
            var before = Info();
            Assert.False(before.Bound);
            Assert.True(before.PasswordRequired);
            Assert.Equal("请输入正确的 11 位家长手机号。", Send("smsRegisterStart", value: "12812345678").Error);
            Assert.Equal("请先获取短信验证码。", Send("smsRegisterFinish", value: "123456").Error);

            var started = Send("smsRegisterStart", value: Phone);
            Assert.Equal("challenge", Poll(started).Value);
            var request = Sms.Calls.Single(c => c.Key == "register/request").Value;
            Assert.Equal(Phone, request.Phone);
            Assert.False(string.IsNullOrEmpty(request.DeviceId) || string.IsNullOrEmpty(request.DeviceSecret));

            var verified = Poll(Send("smsRegisterFinish", value: "123456"));
            Assert.True(verified.Ok, verified.Error);
            Assert.False(verified.Snapshot.Initialized);
            Assert.True(verified.Snapshot.ParentRegistered);
            var verify = Sms.Calls.Single(c => c.Key == "register/verify").Value;
            Assert.Equal("challenge-register/request", verify.ChallengeId);
            Assert.Equal(request.DeviceId, verify.DeviceId);
            // The registration token opens nothing but completeRegistration.
            Assert.Equal("家长验证已过期，请重新验证。", Send("checkParent", verified.Token).Error);
            Assert.Equal("家长密码需为 8 至 128 个字符。", Send("completeRegistration", verified.Token, newPassword: "short").Error);

            var done = Send("completeRegistration", verified.Token, newPassword: "parent-pass-1");
            Assert.True(done.Ok, done.Error);
            Assert.True(done.Snapshot.Initialized && done.Snapshot.ParentRegistered);
            Assert.True(Send("checkParent", done.Token).Ok);
            Assert.False(Send("completeRegistration", verified.Token, newPassword: "parent-pass-2").Ok);

            Engine = Open();
            var after = Info();
            Assert.True(after.Bound);
            Assert.False(after.PasswordRequired);
            Assert.Equal("138****5678", after.MaskedPhone);
            Assert.True(Send("login", password: "parent-pass-1", value: Phone).Ok);
            Assert.Equal("手机号或家长密码不正确。", Send("login", password: "parent-pass-1", value: "13900000000").Error);
            Assert.Equal("此电脑已绑定家长手机，请直接登录。", Send("smsRegisterStart", value: Phone).Error);
        }

        [Fact]
        public void PhoneIsBoundToAComputerWithAPasswordOnlyWithTheParentSignedIn()
        {
            Send("initialize", password: "parent-pass-1");
            Assert.Equal(Expired, Send("smsRegisterStart", value: Phone).Error);
            string token = Send("login", password: "parent-pass-1").Token;
            Assert.Equal("challenge", Poll(Send("smsRegisterStart", token, value: Phone)).Value);
            var bound = Poll(Send("smsRegisterFinish", token, value: "123456"));
            Assert.True(bound.Ok, bound.Error);
            Assert.True(bound.Snapshot.Initialized && bound.Snapshot.ParentRegistered);
            Assert.True(Send("checkParent", bound.Token).Ok);
        }

        [Fact]
        public void SmsSignInGivesAFullParentSession()
        {
            Register();
            Engine = Open();
            Assert.Equal("请先获取短信验证码。", Send("smsLoginFinish", value: "123456").Error);
            Assert.Equal("challenge", Poll(Send("smsLoginStart")).Value);
            Assert.Null(Sms.Calls.Last(c => c.Key == "login/request").Value.Phone);

            var signedIn = Poll(Send("smsLoginFinish", value: "123456"));
            Assert.True(signedIn.Ok, signedIn.Error);
            Assert.True(signedIn.Snapshot.Initialized && signedIn.Snapshot.ParentRegistered);
            Assert.True(Send("checkParent", signedIn.Token).Ok);
        }

        [Fact]
        public void WrongCodeAndPortalRefusalsBecomeTheTextsTheGateShows()
        {
            Assert.Equal("challenge", Poll(Send("smsRegisterStart", value: Phone)).Value);
            Assert.Equal("请输入短信中的六位数字验证码。", Send("smsRegisterFinish", value: "12345").Error);
            var wrong = Poll(Send("smsRegisterFinish", value: "654321"));
            Assert.False(wrong.Ok);
            Assert.Equal("验证码不正确或已失效，请重新输入。", wrong.Error);
            Assert.Null(wrong.Token);
            Assert.False(Info().Bound);
            // The challenge stays for a second try.
            var verified = Poll(Send("smsRegisterFinish", value: "123456"));
            Assert.True(verified.Ok);

            // Closing the gate on a fresh computer drops the unfinished registration.
            Send("logout");
            Assert.False(Send("completeRegistration", verified.Token, newPassword: "parent-pass-1").Ok);
            Sms.FailWith = "APP_SMS_DAILY_LIMIT";
            var limited = Poll(Send("smsLoginStart"));
            Assert.False(limited.Ok);
            Assert.Equal("今日短信次数已用完，请明天再试。", limited.Error);
            Assert.Equal("短信操作已失效，请重新获取验证码。", Send("smsPoll", value: "no-such-job").Error);
        }

        [Fact]
        public void AlertIsQueuedSentAndItsOutcomeKeptOnTheEvent()
        {
            string token = Register();
            Engine.Record(new GuardEvent { Kind = "blocked_app", Target = "game.exe", Outcome = "已关闭" });
            Assert.Null(Engine.TakeNotification(DateTime.UtcNow));

            Assert.True(Save(token, c => c.SmsEnabled = true).Ok);
            Engine.Record(new GuardEvent { Kind = "blocked_app", Target = "game.exe", Outcome = "已关闭" });
            var item = Engine.TakeNotification(DateTime.UtcNow);
            Assert.NotNull(item);
            Assert.Null(Engine.TakeNotification(DateTime.UtcNow));

            Assert.Equal("已短信通知家长", Engine.SendNotification(item));
            var alert = Sms.Calls.Last();
            Assert.Equal("alert", alert.Key);
            Assert.Equal(item.Id, alert.Value.EventId);
            Assert.Equal("blocked_app", alert.Value.Kind);
            Assert.Equal("game.exe", alert.Value.Target);
            Assert.False(string.IsNullOrEmpty(alert.Value.OccurredAt));

            Engine.CompleteNotification(item.Id, "已短信通知家长", DateTime.UtcNow);
            var events = Send("status", token).Snapshot.Events;
            Assert.Equal("已关闭", events[0].Outcome);
            Assert.Equal("已关闭；已短信通知家长", events.Single(e => e.Id == item.Id).Outcome);

            Sms.FailWith = "RATE_LIMITED";
            Assert.Equal("短信通知未发送：操作过于频繁，请稍后再试。", Engine.SendNotification(item));
        }

        [Fact]
        public void AiCheckKeepsItsLimitsAndRecordsOnlyTimeAndCategory()
        {
            string capture = JsonCodec.Serialize(new VisionCapture { AppId = "browser", Image = Convert.ToBase64String(new byte[] { 1, 2, 3 }) });
            Func<string, GuardResponse> analyze = value => Engine.Handle(new GuardRequest { Command = "visionAnalyze", Value = value }, false);
            Assert.Equal("AI 画面识别需要已绑定家长手机。", analyze(capture).Error);

            string token = Register();
            Assert.Equal("AI 画面识别未开启。", analyze(capture).Error);
            Assert.True(Save(token, c => { c.CloudVisionEnabled = true; c.CloudVisionBrowser = true; }).Ok);
            Assert.Equal("AI 抽检仅在学习时段进行。", analyze(capture).Error);
            Send("startClass", token, minutes: 30);
            Assert.Equal("此画面不在 AI 抽检范围内。", analyze(JsonCodec.Serialize(new VisionCapture { AppId = "other", Image = "AQID" })).Error);

            Assert.True(analyze(capture).Ok);
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (Engine.GetSnapshot().Vision.Busy && DateTime.UtcNow < deadline) Thread.Sleep(10);
            var vision = Engine.GetSnapshot().Vision;
            Assert.Equal(1, vision.UsedToday);
            Assert.True(DateTime.Parse(vision.NextUtc).ToUniversalTime() > DateTime.UtcNow.AddMinutes(2));
            Assert.Equal("AI 抽检每 3 分钟一次，请稍后。", analyze(capture).Error);
            Assert.Equal(1, Vision.Calls);

            var screen = Send("status", token).Snapshot.Events.Single(e => e.Kind == "ai_screen");
            Assert.Equal("study", screen.Category);
            Assert.Null(screen.Target);
            Assert.Null(screen.Detail);
            Assert.DoesNotContain("AQID", File.ReadAllText(Path.Combine(DataDirectory, "agent.json")));
        }
    }
}
