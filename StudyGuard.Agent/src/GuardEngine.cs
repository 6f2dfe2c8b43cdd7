using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace StudyGuard
{
    /// <summary>
    /// What the agent keeps on disk (agent.json in the data directory). The password is kept only
    /// as a salted PBKDF2 hash; usage lives apart in UsageStore.
    /// </summary>
    [DataContract]
    internal sealed class AgentState
    {
        [DataMember] public GuardConfig Config;
        [DataMember] public string PasswordSalt;
        [DataMember] public string PasswordHash;
        [DataMember] public string Mode;
        [DataMember] public string ClassEndsUtc;
        [DataMember] public bool ClassPermanent;
        /// <summary>"scheduleId|yyyy-MM-dd" of each schedule window already handled.</summary>
        [DataMember] public List<string> ScheduleRuns;
        [DataMember] public List<GuardEvent> Events;
        [DataMember] public SmsEnrollment Enrollment;
        [DataMember] public string VisionDay;
        [DataMember] public int VisionUsed;
        [DataMember] public string VisionNextUtc;
    }

    /// <summary>
    /// The agent's rules and state behind the pipe. The host calls Handle and Tick under its own
    /// gate, but Record and the notification calls come from other threads, so every member takes
    /// this engine's own lock; no network call is made while it is held.
    /// </summary>
    public sealed partial class GuardEngine
    {
        private const string SessionExpired = "家长验证已过期，请重新验证。";
        private const int MaximumEvents = 1000;
        private const int HashIterations = 100000;
        private static readonly TimeSpan SessionIdle = TimeSpan.FromMinutes(5);

        private readonly object sync = new object();
        private readonly string path;
        private readonly bool service;
        private readonly UsageStore usage;
        private readonly AgentState state;
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>(StringComparer.Ordinal);
        private bool startupApplied;

        private sealed class Session
        {
            public DateTime LastUtc;
            /// <summary>False for a registration token, which only completeRegistration accepts.</summary>
            public bool Full;
        }

        public GuardEngine(string dataDirectory, bool service) : this(dataDirectory, service, new SmsHttpTransport(), new VisionHttpTransport()) { }

        internal GuardEngine(string dataDirectory, bool service, ISmsAuthTransport smsTransport, IVisionTransport visionTransport)
        {
            Directory.CreateDirectory(dataDirectory);
            this.service = service;
            sms = smsTransport;
            vision = visionTransport;
            path = Path.Combine(Path.GetFullPath(dataDirectory), "agent.json");
            usage = new UsageStore(dataDirectory);
            state = Load() ?? new AgentState();
            // Fills what an older or fresh file lacks; DataContract reading runs no initializers.
            if (state.Config == null) state.Config = new GuardConfig();
            if (state.Mode != "class" && state.Mode != "study" && state.Mode != "locked") state.Mode = "idle";
            if (state.ScheduleRuns == null) state.ScheduleRuns = new List<string>();
            if (state.Events == null) state.Events = new List<GuardEvent>();
        }

        private bool Initialized { get { return !string.IsNullOrEmpty(state.PasswordHash); } }

        private AgentState Load()
        {
            foreach (string file in new[] { path, path + ".bak" })
            {
                if (!File.Exists(file)) continue;
                var loaded = JsonCodec.Deserialize<AgentState>(File.ReadAllText(file, Encoding.UTF8));
                if (loaded != null) return loaded;
            }
            // A damaged file must not silently become a fresh agent without a parent password.
            if (File.Exists(path) || File.Exists(path + ".bak")) throw new IOException("守护数据文件已损坏，请使用家长修复工具。");
            return null;
        }

        private void Save()
        {
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, JsonCodec.Serialize(state), Encoding.UTF8);
                // The previous file stays as .bak, which Load falls back to.
                if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
                else File.Move(temporary, path);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        public GuardSnapshot GetSnapshot()
        {
            lock (sync) return Snapshot(false);
        }

        /// <summary>
        /// A detached copy; the event log is only handed to a signed-in parent.
        /// </summary>
        private GuardSnapshot Snapshot(bool parent)
        {
            return new GuardSnapshot
            {
                Config = JsonCodec.Deserialize<GuardConfig>(JsonCodec.Serialize(state.Config)),
                Mode = state.Mode,
                Initialized = Initialized,
                ParentRegistered = Bound,
                IsService = service,
                UsageRecording = Initialized && Bound,
                Vision = VisionSnapshot(),
                Events = parent ? JsonCodec.Deserialize<List<GuardEvent>>(JsonCodec.Serialize(state.Events)) : new List<GuardEvent>(),
                ClassPermanent = state.Mode == "class" && state.ClassPermanent,
                ClassEndsUtc = state.Mode == "class" ? state.ClassEndsUtc : null
            };
        }

        private static GuardResponse Fail(string message)
        {
            return new GuardResponse { Ok = false, Error = message };
        }

        private GuardResponse Done(bool parent)
        {
            return new GuardResponse { Ok = true, Snapshot = Snapshot(parent) };
        }

        public GuardResponse Handle(GuardRequest request, bool admin)
        {
            if (request == null || string.IsNullOrEmpty(request.Command)) return Fail("请求格式无效。");
            DateTime now = DateTime.UtcNow;
            lock (sync)
            {
                switch (request.Command)
                {
                    case "status":
                        // A token is checked but not renewed, so polling does not keep a parent
                        // signed in.
                        if (string.IsNullOrEmpty(request.Token)) return Done(false);
                        return Valid(request.Token, now, false) ? Done(true) : Fail(SessionExpired);
                    case "initialize": return InitializePassword(request, now);
                    case "login": return Login(request, now);
                    case "logout": return Logout(request);
                    case "checkParent": return Valid(request.Token, now, true) ? Done(true) : Fail(SessionExpired);
                    case "changePassword": return ChangePassword(request, now);
                    case "saveConfig": return SaveConfig(request, now);
                    case "startClass": return StartClassCommand(request, now);
                    case "endClass":
                    case "lock":
                    case "unlock":
                        return ModeCommand(request, now);
                    case "report":
                        if (request.Event == null || string.IsNullOrWhiteSpace(request.Event.Kind)) return Fail("事件内容无效。");
                        Record(request.Event);
                        return new GuardResponse { Ok = true };
                    case "usageReport":
                        if (!(Initialized && Bound)) return Fail("当前未记录使用情况。");
                        bool added = usage.Add(request.Usage, now);
                        return new GuardResponse { Ok = added, Error = added ? null : usage.Error ?? "使用记录无效。" };
                    case "usageQuery":
                        if (!Valid(request.Token, now, false)) return Fail(SessionExpired);
                        return new GuardResponse { Ok = true, Usage = usage.Query(request.Value, request.Minutes, request.Offset, request.Limit, now) };
                    case "smsInfo": return SmsInfo();
                    case "smsRegisterStart": return SmsStart(request, now, true);
                    case "smsLoginStart": return SmsStart(request, now, false);
                    case "smsRegisterFinish": return SmsFinish(request, now, true);
                    case "smsLoginFinish": return SmsFinish(request, now, false);
                    case "smsPoll": return SmsPoll(request);
                    case "completeRegistration": return CompleteRegistration(request, now);
                    case "visionAnalyze": return VisionAnalyze(request, now);
                    default: return Fail("后台无法识别此请求。");
                }
            }
        }

        private bool Valid(string token, DateTime now, bool renew)
        {
            Session session;
            if (string.IsNullOrEmpty(token) || !sessions.TryGetValue(token, out session) || !session.Full) return false;
            if (now - session.LastUtc > SessionIdle)
            {
                sessions.Remove(token);
                return false;
            }
            if (renew) session.LastUtc = now;
            return true;
        }

        private string NewToken(DateTime now, bool full)
        {
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            sessions[token] = new Session { LastUtc = now, Full = full };
            return token;
        }

        private GuardResponse SignedIn(DateTime now)
        {
            var response = Done(true);
            response.Token = NewToken(now, true);
            return response;
        }

        private static byte[] Hash(string password, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, HashIterations, HashAlgorithmName.SHA256, 32);
        }

        private void SetPassword(string password)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            state.PasswordSalt = Convert.ToBase64String(salt);
            state.PasswordHash = Convert.ToBase64String(Hash(password, salt));
        }

        private bool PasswordMatches(string password)
        {
            if (!Initialized || string.IsNullOrEmpty(password) || password.Length > 128) return false;
            return CryptographicOperations.FixedTimeEquals(Hash(password, Convert.FromBase64String(state.PasswordSalt)), Convert.FromBase64String(state.PasswordHash));
        }

        private static string PasswordRule(string password)
        {
            return password == null || password.Length < 8 || password.Length > 128 ? "家长密码需为 8 至 128 个字符。" : null;
        }

        private GuardResponse InitializePassword(GuardRequest request, DateTime now)
        {
            if (Initialized) return Fail("家长密码已设置，请直接登录。");
            string problem = PasswordRule(request.Password);
            if (problem != null) return Fail(problem);
            SetPassword(request.Password);
            Save();
            return SignedIn(now);
        }

        private GuardResponse Login(GuardRequest request, DateTime now)
        {
            if (!Initialized) return Fail("尚未设置家长密码，请先完成家长注册。");
            // The phone is optional; when given it must be the bound one.
            bool phoneMatches = string.IsNullOrEmpty(request.Value) || !Bound || request.Value == state.Enrollment.Phone;
            if (!PasswordMatches(request.Password) || !phoneMatches) return Fail(string.IsNullOrEmpty(request.Value) ? "家长密码不正确。" : "手机号或家长密码不正确。");
            return SignedIn(now);
        }

        private GuardResponse Logout(GuardRequest request)
        {
            if (!string.IsNullOrEmpty(request.Token)) sessions.Remove(request.Token);
            // Without a token on a computer that has no password yet, an unfinished registration
            // is dropped.
            else if (!Initialized) CancelRegistration();
            return new GuardResponse { Ok = true };
        }

        private GuardResponse ChangePassword(GuardRequest request, DateTime now)
        {
            if (!Initialized) return Fail("尚未设置家长密码。");
            if (!PasswordMatches(request.Password)) return Fail("当前家长密码不正确。");
            return ReplacePassword(request.NewPassword, now);
        }

        /// <summary>
        /// Stores a new password that passes the rule; every other parent sign-in ends with the old
        /// one, and a fresh token comes back.
        /// </summary>
        private GuardResponse ReplacePassword(string password, DateTime now)
        {
            string problem = PasswordRule(password);
            if (problem != null) return Fail(problem);
            SetPassword(password);
            Save();
            sessions.Clear();
            return SignedIn(now);
        }

        private GuardResponse SaveConfig(GuardRequest request, DateTime now)
        {
            if (!Valid(request.Token, now, true)) return Fail(SessionExpired);
            // Validation also normalizes the config in place, so what is stored is its result.
            string problem = PolicyRules.ValidateConfig(request.Config);
            if (problem != null) return Fail(problem);
            state.Config = request.Config;
            Save();
            return Done(true);
        }

        private GuardResponse StartClassCommand(GuardRequest request, DateTime now)
        {
            if (!Valid(request.Token, now, true)) return Fail(SessionExpired);
            // A negative minute count is a permanent class as well.
            bool permanent = request.Permanent || request.Minutes < 0;
            if (!permanent && (request.Minutes < 1 || request.Minutes > 720)) return Fail("课堂时长应为 1–720 分钟。");
            StartClass(permanent ? (DateTime?)null : now.AddMinutes(request.Minutes), now,
                permanent ? "家长开始学习：永久，由家长手动结束" : "家长开始学习：" + request.Minutes + " 分钟");
            return Done(true);
        }

        private GuardResponse ModeCommand(GuardRequest request, DateTime now)
        {
            if (!Valid(request.Token, now, true)) return Fail(SessionExpired);
            if (request.Command == "lock") SetMode("locked", now, "家长锁定了电脑");
            else if (request.Command == "unlock" && state.Mode == "locked") SetMode("idle", now, "家长解除了锁定");
            else if (request.Command == "endClass" && PolicyRules.IsLearningMode(state.Mode)) SetMode("idle", now, "家长结束了学习限制");
            return Done(true);
        }

        private void StartClass(DateTime? endsUtc, DateTime now, string detail)
        {
            state.Mode = "class";
            state.ClassPermanent = endsUtc == null;
            state.ClassEndsUtc = endsUtc == null ? null : endsUtc.Value.ToString("o", CultureInfo.InvariantCulture);
            AddEvent(new GuardEvent { Kind = "mode", Target = "课堂", Detail = detail, Outcome = "recorded" }, now);
            Save();
        }

        private void SetMode(string mode, DateTime now, string detail)
        {
            state.Mode = mode;
            state.ClassPermanent = false;
            state.ClassEndsUtc = null;
            AddEvent(new GuardEvent { Kind = "mode", Target = mode == "study" ? "继续限制" : mode == "locked" ? "锁定" : "休息", Detail = detail, Outcome = "recorded" }, now);
            Save();
        }

        /// <summary>
        /// Applies AutoClassOnStartup once per agent process, and only while nothing else holds
        /// the computer, so a saved lock or permanent class stays as it is.
        /// </summary>
        public void ApplyStartupPolicy(DateTime utcNow)
        {
            lock (sync)
            {
                if (startupApplied) return;
                startupApplied = true;
                var config = state.Config;
                if (!Initialized || !config.AutoClassOnStartup || state.Mode != "idle") return;
                StartClass(config.PermanentClassOnStartup ? (DateTime?)null : utcNow.AddMinutes(config.ClassMinutes), utcNow,
                    config.PermanentClassOnStartup ? "电脑启动后自动开始学习：永久" : "电脑启动后自动开始学习：" + config.ClassMinutes + " 分钟");
            }
        }

        public void Tick(DateTime utcNow)
        {
            lock (sync)
            {
                foreach (var expired in sessions.Where(s => utcNow - s.Value.LastUtc > SessionIdle).Select(s => s.Key).ToList())
                    sessions.Remove(expired);
                ExpireSms(utcNow);
                DateTime ends;
                if (state.Mode == "class" && !state.ClassPermanent && DateTime.TryParse(state.ClassEndsUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out ends) && utcNow >= ends.ToUniversalTime())
                {
                    string after = state.Config.AfterClassMode == "study" || state.Config.AfterClassMode == "locked" ? state.Config.AfterClassMode : "idle";
                    SetMode(after, utcNow, after == "study" ? "到时，继续限制，由家长结束" : after == "locked" ? "到时，已锁定电脑" : "到时，回到休息");
                }
                RunSchedules(utcNow);
            }
        }

        /// <summary>
        /// Schedules follow the computer's local time; an End before Start runs past midnight, so
        /// yesterday's window can still be open. Each window is handled once: a parent who ends
        /// the class inside it is not overruled, and a lock or running class is left alone.
        /// </summary>
        private void RunSchedules(DateTime utcNow)
        {
            DateTime local = utcNow.ToLocalTime();
            foreach (var schedule in state.Config.Schedules)
            {
                TimeSpan start, end;
                if (schedule == null || !schedule.Enabled || !TimeSpan.TryParseExact(schedule.Start ?? "", @"hh\:mm", CultureInfo.InvariantCulture, out start) || !TimeSpan.TryParseExact(schedule.End ?? "", @"hh\:mm", CultureInfo.InvariantCulture, out end)) continue;
                var days = (schedule.Days ?? "").Split(',');
                foreach (DateTime day in new[] { local.Date, local.Date.AddDays(-1) })
                {
                    DateTime opens = day + start, closes = day + end;
                    if (end <= start) closes = closes.AddDays(1);
                    if (Array.IndexOf(days, ((int)day.DayOfWeek).ToString(CultureInfo.InvariantCulture)) < 0 || local < opens || local >= closes) continue;
                    string run = schedule.Id + "|" + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    if (state.ScheduleRuns.Contains(run)) continue;
                    state.ScheduleRuns.Add(run);
                    // Runs older than two days can no longer be open and are forgotten.
                    string oldest = local.Date.AddDays(-2).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    state.ScheduleRuns.RemoveAll(r => string.CompareOrdinal(r.Substring(r.IndexOf('|') + 1), oldest) < 0);
                    if (state.Mode == "idle" || state.Mode == "study") StartClass(closes.ToUniversalTime(), utcNow, "按计划开始学习：" + schedule.Name);
                    else Save();
                }
            }
        }

        /// <summary>
        /// Stores an event from the host or a trusted reporter, and queues an alert for it when
        /// event SMS is on and a parent phone is bound.
        /// </summary>
        public void Record(GuardEvent e)
        {
            if (e == null) return;
            lock (sync)
            {
                AddEvent(e, DateTime.UtcNow);
                Save();
                if (state.Config.SmsEnabled && Bound && notifications.Count < MaximumQueued)
                    notifications.Enqueue(new PendingNotification { Id = e.Id, Kind = e.Kind, OccurredAt = e.AtUtc, Target = e.Target });
            }
        }

        private void AddEvent(GuardEvent e, DateTime now)
        {
            e.Id = Guid.NewGuid().ToString("N");
            e.AtUtc = now.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            state.Events.Add(e);
            if (state.Events.Count > MaximumEvents) state.Events.RemoveRange(0, state.Events.Count - MaximumEvents);
        }
    }
}
