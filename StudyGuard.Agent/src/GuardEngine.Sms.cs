using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace StudyGuard
{
    /// <summary>
    /// The parent's SMS account, event alerts and the cloud screen check. Network calls run on
    /// pool threads outside the lock: the pipe answers within 6 s while one SMS call may take 9 s,
    /// so an SMS step answers with a job id that smsPoll reports on.
    /// </summary>
    public sealed partial class GuardEngine
    {
        private const int MaximumQueued = 20;
        private const int VisionDailyLimit = 60;
        private static readonly TimeSpan VisionSpacing = TimeSpan.FromMinutes(3);

        private readonly ISmsAuthTransport sms;
        private readonly IVisionTransport vision;
        private readonly Queue<PendingNotification> notifications = new Queue<PendingNotification>();
        private readonly Dictionary<string, SmsJob> jobs = new Dictionary<string, SmsJob>(StringComparer.Ordinal);
        private Challenge challenge;
        private bool visionBusy;
        private string visionMessage;

        private sealed class SmsJob
        {
            public GuardResponse Result;
            public DateTime DoneUtc;
        }

        /// <summary>A code sent by register/request or login/request, awaiting its verify step.</summary>
        private sealed class Challenge
        {
            public bool Registration;
            public string Id, Phone;
            public DateTime ExpiresUtc;
        }

        private bool Bound { get { return state.Enrollment != null && !string.IsNullOrEmpty(state.Enrollment.AccountId); } }

        private GuardResponse SmsInfo()
        {
            string phone = Bound ? state.Enrollment.Phone : null;
            var info = new SmsAccountInfo
            {
                Bound = Bound,
                PasswordRequired = !Initialized,
                MaskedPhone = phone != null && phone.Length == 11 ? phone.Substring(0, 3) + "****" + phone.Substring(7) : null
            };
            return new GuardResponse { Ok = true, Value = JsonCodec.Serialize(info) };
        }

        /// <summary>
        /// The device's own id and secret, made once and kept with the enrollment; the account and
        /// phone join them when a code is verified.
        /// </summary>
        private SmsEnrollment Device()
        {
            if (state.Enrollment == null)
            {
                state.Enrollment = new SmsEnrollment { DeviceId = Guid.NewGuid().ToString("N"), DeviceSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)) };
                Save();
            }
            return state.Enrollment;
        }

        private GuardResponse SmsStart(GuardRequest request, DateTime now, bool registration)
        {
            if (jobs.Values.Any(j => j.Result == null)) return Fail("上一条短信请求还在处理，请稍候。");
            if (registration)
            {
                if (Bound) return Fail("此电脑已绑定家长手机，请直接登录。");
                if (request.Value == null || !Regex.IsMatch(request.Value, "\\A1[3-9][0-9]{9}\\z")) return Fail("请输入正确的 11 位家长手机号。");
                // Binding a phone to a computer that has a password needs the parent signed in.
                if (Initialized && !Valid(request.Token, now, true)) return Fail(SessionExpired);
            }
            else if (!Bound) return Fail("这台电脑尚未绑定家长手机，请先注册。");
            string phone = registration ? request.Value : null;
            var device = Device();
            var body = new SmsAuthRequest { DeviceId = device.DeviceId, DeviceSecret = device.DeviceSecret, Phone = phone, RequestId = Guid.NewGuid().ToString("N") };
            challenge = null;
            return StartJob(() =>
            {
                var reply = sms.Call(registration ? "register/request" : "login/request", body);
                lock (sync)
                {
                    if (reply == null || !reply.Ok) return Fail(SmsText(reply == null ? null : reply.Code));
                    if (LoginRequired(reply, phone)) return new GuardResponse { Ok = true, Value = "loginRequired" };
                    if (string.IsNullOrEmpty(reply.ChallengeId)) return Fail(SmsText(null));
                    DateTime expires;
                    if (!DateTime.TryParse(reply.ExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expires)) expires = DateTime.UtcNow.AddMinutes(5);
                    challenge = new Challenge { Registration = registration, Id = reply.ChallengeId, Phone = phone, ExpiresUtc = expires.ToUniversalTime() };
                    return new GuardResponse { Ok = true, Value = "challenge" };
                }
            });
        }

        private GuardResponse SmsFinish(GuardRequest request, DateTime now, bool registration)
        {
            if (jobs.Values.Any(j => j.Result == null)) return Fail("上一条短信请求还在处理，请稍候。");
            if (request.Value == null || !Regex.IsMatch(request.Value, "\\A[0-9]{6}\\z")) return Fail("请输入短信中的六位数字验证码。");
            if (registration && Initialized && !Valid(request.Token, now, true)) return Fail(SessionExpired);
            var pending = challenge;
            if (pending == null || pending.Registration != registration || pending.ExpiresUtc <= now) return Fail("请先获取短信验证码。");
            var device = Device();
            var body = new SmsAuthRequest { DeviceId = device.DeviceId, DeviceSecret = device.DeviceSecret, Phone = pending.Phone, ChallengeId = pending.Id, Code = request.Value };
            return StartJob(() =>
            {
                var reply = sms.Call(registration ? "register/verify" : "login/verify", body);
                lock (sync)
                {
                    if (reply == null || !reply.Ok) return Fail(SmsText(reply == null ? null : reply.Code));
                    if (challenge == pending) challenge = null;
                    if (LoginRequired(reply, pending.Phone)) return new GuardResponse { Ok = true, Value = "loginRequired" };
                    if (!reply.Verified) return Fail(SmsText("INVALID_CODE"));
                    if (registration) Bind(reply, pending.Phone);
                    // Without a password yet, the token only lets completeRegistration set one.
                    if (Initialized) return SignedIn(DateTime.UtcNow);
                    var response = Done(false);
                    response.Token = NewToken(DateTime.UtcNow, false);
                    return response;
                }
            });
        }

        /// <summary>
        /// status "login_required": the number already has an account, this computer is now bound
        /// to it, and the parent signs in with a code sent to that phone.
        /// </summary>
        private bool LoginRequired(SmsAuthReply reply, string phone)
        {
            if (reply.Status != "login_required" || phone == null) return false;
            Bind(reply, phone);
            return true;
        }

        private void Bind(SmsAuthReply reply, string phone)
        {
            state.Enrollment.AccountId = string.IsNullOrEmpty(reply.AccountId) ? state.Enrollment.DeviceId : reply.AccountId;
            state.Enrollment.Phone = phone;
            Save();
        }

        private GuardResponse StartJob(Func<GuardResponse> work)
        {
            string id = Guid.NewGuid().ToString("N");
            var job = new SmsJob();
            jobs[id] = job;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                GuardResponse result;
                try { result = work(); }
                catch { result = Fail(SmsText(null)); }
                lock (sync)
                {
                    job.Result = result;
                    job.DoneUtc = DateTime.UtcNow;
                }
            });
            return new GuardResponse { Ok = true, Value = id };
        }

        private GuardResponse SmsPoll(GuardRequest request)
        {
            SmsJob job;
            if (request.Value == null || !jobs.TryGetValue(request.Value, out job)) return Fail("短信操作已失效，请重新获取验证码。");
            if (job.Result == null) return new GuardResponse { Ok = true, Value = "pending" };
            jobs.Remove(request.Value);
            return job.Result;
        }

        private GuardResponse CompleteRegistration(GuardRequest request, DateTime now)
        {
            Session session;
            if (Initialized) return Fail("家长密码已设置，请直接登录。");
            if (string.IsNullOrEmpty(request.Token) || !sessions.TryGetValue(request.Token, out session) || now - session.LastUtc > SessionIdle || !Bound) return Fail(SessionExpired);
            return ReplacePassword(request.NewPassword, now);
        }

        private void CancelRegistration()
        {
            challenge = null;
            jobs.Clear();
            foreach (var token in sessions.Where(s => !s.Value.Full).Select(s => s.Key).ToList()) sessions.Remove(token);
        }

        private void ExpireSms(DateTime utcNow)
        {
            if (challenge != null && challenge.ExpiresUtc <= utcNow) challenge = null;
            foreach (var id in jobs.Where(j => j.Value.Result != null && utcNow - j.Value.DoneUtc > TimeSpan.FromMinutes(2)).Select(j => j.Key).ToList()) jobs.Remove(id);
        }

        /// <summary>The reply codes of SmsHttpTransport as the texts the parent sees.</summary>
        private static string SmsText(string code)
        {
            switch (code)
            {
                case "INVALID_CODE": return "验证码不正确或已失效，请重新输入。";
                case "RATE_LIMITED": return "操作过于频繁，请稍后再试。";
                case "DEVICE_ALREADY_BOUND": return "此电脑已绑定其他家长账号。";
                case "SMS_REJECTED": return "短信未能发送，请核对手机号后重试。";
                case "DEVICE_UNAUTHORIZED": return "此电脑的设备登记无效，请重新注册家长手机。";
                case "APP_UPDATE_REQUIRED": return "请先更新珅泽守护，再使用短信功能。";
                case "APP_SMS_DISABLED": return "短信服务暂未开通。";
                case "APP_SMS_DAILY_LIMIT": return "今日短信次数已用完，请明天再试。";
                case "APP_SMS_TOTAL_LIMIT": return "短信总次数已用完，请联系服务提供方。";
                case "APP_SMS_SERVICE_LIMIT": return "短信服务额度已满，请稍后再试。";
                case "UNAVAILABLE": return "短信服务暂时不可用，请稍后重试。";
                default: return "短信服务暂时无法连接，请检查网络后重试。";
            }
        }

        /// <summary>Hands the next queued alert to the host's notify loop; null when none is due.</summary>
        public PendingNotification TakeNotification(DateTime utcNow)
        {
            lock (sync) return notifications.Count == 0 ? null : notifications.Dequeue();
        }

        /// <summary>Sends one alert ("alert" action); the lock is not held during the call.</summary>
        public string SendNotification(PendingNotification item)
        {
            SmsAuthRequest body;
            lock (sync)
            {
                if (!Bound || !state.Config.SmsEnabled) return "短信通知已关闭";
                body = new SmsAuthRequest { DeviceId = state.Enrollment.DeviceId, DeviceSecret = state.Enrollment.DeviceSecret, EventId = item.Id, Kind = item.Kind, OccurredAt = item.OccurredAt, Target = item.Target ?? "" };
            }
            var reply = sms.Call("alert", body);
            return reply != null && reply.Ok ? "已短信通知家长" : "短信通知未发送：" + SmsText(reply == null ? null : reply.Code);
        }

        /// <summary>Keeps the send result on the event it belongs to.</summary>
        public void CompleteNotification(string id, string result, DateTime utcNow)
        {
            lock (sync)
            {
                var e = state.Events.FirstOrDefault(x => x.Id == id);
                if (e == null) return;
                e.Outcome = string.IsNullOrEmpty(e.Outcome) ? result : e.Outcome + "；" + result;
                Save();
            }
        }

        private VisionStatus VisionSnapshot()
        {
            string today = DateTime.UtcNow.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return new VisionStatus { Message = visionMessage, NextUtc = state.VisionNextUtc, UsedToday = state.VisionDay == today ? state.VisionUsed : 0, Busy = visionBusy };
        }

        /// <summary>
        /// One cloud check of a learning screen, within what the settings texts promise: switched
        /// on, the chosen scope, learning time only, a bound phone, one per 3 minutes and 60 a
        /// day. Only the time and category are kept; the image is never stored.
        /// </summary>
        private GuardResponse VisionAnalyze(GuardRequest request, DateTime now)
        {
            VisionCapture capture = null;
            try { capture = JsonCodec.Deserialize<VisionCapture>(request.Value); } catch { }
            var config = state.Config;
            if (capture == null || string.IsNullOrEmpty(capture.Image) || string.IsNullOrEmpty(capture.AppId)) return Fail("AI 抽检画面无效。");
            if (!Initialized || !Bound) return Fail("AI 画面识别需要已绑定家长手机。");
            if (!config.CloudVisionEnabled) return Fail("AI 画面识别未开启。");
            if (capture.AppId == "browser" ? !config.CloudVisionBrowser : !config.CloudVisionAppIds.Contains(capture.AppId)) return Fail("此画面不在 AI 抽检范围内。");
            if (!PolicyRules.IsLearningMode(state.Mode)) return Fail("AI 抽检仅在学习时段进行。");
            var status = VisionSnapshot();
            DateTime next;
            if (status.Busy) return Fail("上一次 AI 抽检仍在进行。");
            if (DateTime.TryParse(status.NextUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out next) && now < next.ToUniversalTime()) return Fail("AI 抽检每 3 分钟一次，请稍后。");
            if (status.UsedToday >= VisionDailyLimit) return Fail("本机今日 AI 抽检已达 60 次。");
            state.VisionDay = now.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            state.VisionUsed = status.UsedToday + 1;
            state.VisionNextUtc = now.Add(VisionSpacing).ToString("o", CultureInfo.InvariantCulture);
            visionBusy = true;
            visionMessage = "正在识别本次画面…";
            Save();
            var call = new VisionCall { DeviceId = state.Enrollment.DeviceId, DeviceSecret = state.Enrollment.DeviceSecret, RequestId = Guid.NewGuid().ToString("N"), Image = capture.Image };
            capture.Image = null;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                VisionReply reply = null;
                try
                {
                    using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
                        reply = vision.Call(call, timeout.Token);
                }
                catch { }
                finally { call.Image = null; }
                lock (sync)
                {
                    visionBusy = false;
                    if (reply != null && reply.Ok)
                    {
                        string category = string.IsNullOrWhiteSpace(reply.Category) ? "unknown" : new string(reply.Category.Where(c => !char.IsControl(c)).Take(40).ToArray());
                        AddEvent(new GuardEvent { Kind = "ai_screen", Category = category, Outcome = "recorded" }, DateTime.UtcNow);
                        Save();
                        visionMessage = "最近一次抽检已记录画面类别。";
                    }
                    else visionMessage = "最近一次抽检未完成（" + (reply == null || string.IsNullOrEmpty(reply.Code) ? "UNAVAILABLE" : reply.Code) + "），本地规则继续生效。";
                }
            });
            return new GuardResponse { Ok = true };
        }
    }
}
