using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace StudyGuard
{
    /// <summary>
    /// The data that crosses the pipe or is saved. Field names carry no explicit Name, so the JSON
    /// keys are the member names exactly as written. Initializers hold for objects made in code
    /// only; the agent fills what a deserialized object lacks.
    /// </summary>
    [DataContract]
    public sealed class GuardRequest
    {
        [DataMember] public string Command;
        [DataMember] public string Token;
        [DataMember] public string Password;
        [DataMember] public string NewPassword;
        [DataMember] public string Value;
        [DataMember] public int Minutes;
        [DataMember] public bool Permanent;
        [DataMember] public int Offset;
        [DataMember] public int Limit;
        [DataMember] public GuardConfig Config;
        [DataMember] public GuardEvent Event;
        [DataMember] public UsageRecord Usage;
    }

    [DataContract]
    public sealed class GuardResponse
    {
        [DataMember] public bool Ok;
        [DataMember] public string Error;
        [DataMember] public string Token;
        [DataMember] public string Value;
        [DataMember] public GuardSnapshot Snapshot;
        [DataMember] public UsagePage Usage;
    }

    /// <summary>
    /// Mode is "idle", "class", "study" or "locked"; ClassEndsUtc is a round-trip UTC string, null
    /// while no timed class runs.
    /// </summary>
    [DataContract]
    public sealed class GuardSnapshot
    {
        [DataMember] public GuardConfig Config = new GuardConfig();
        [DataMember] public string Mode = "idle";
        [DataMember] public bool Initialized;
        [DataMember] public bool ParentRegistered;
        [DataMember] public bool Maintenance;
        [DataMember] public bool IsService;
        [DataMember] public GuardHealth Health;
        [DataMember] public bool UsageRecording;
        [DataMember] public VisionStatus Vision;
        [DataMember] public List<GuardEvent> Events = new List<GuardEvent>();
        [DataMember] public bool ClassPermanent;
        [DataMember] public string ClassEndsUtc;
    }

    [DataContract]
    public sealed class GuardConfig
    {
        [DataMember] public List<SiteRule> Sites = new List<SiteRule>();
        [DataMember] public List<AppRule> Apps = new List<AppRule>();
        [DataMember] public List<ScheduleRule> Schedules = new List<ScheduleRule>();
        [DataMember] public List<LessonPageRule> LessonPages = new List<LessonPageRule>();
        [DataMember] public List<string> CloudVisionAppIds = new List<string>();
        [DataMember] public bool CloudVisionEnabled;
        [DataMember] public bool CloudVisionBrowser;
        /// <summary>"study", "idle" or "locked": the mode a class ends into.</summary>
        [DataMember] public string AfterClassMode = "idle";
        [DataMember] public int ClassMinutes = 45;
        /// <summary>0 means "use ClassMinutes".</summary>
        [DataMember] public int LastStudyMinutes;
        [DataMember] public bool LastStudyPermanent;
        [DataMember] public bool LearningSetupComplete;
        [DataMember] public int WarningVolume = 50;
        /// <summary>"silent", "visual" or "tts".</summary>
        [DataMember] public string WarningMode = "visual";
        [DataMember] public bool WarningEnabled = true;
        [DataMember] public bool QuietAlerts;
        [DataMember] public int AbsenceSeconds = 300;
        [DataMember] public bool CameraEnabled;
        [DataMember] public bool MonitorVideo;
        [DataMember] public bool MonitorGames;
        [DataMember] public bool MonitorAI;
        [DataMember] public bool AutoClassOnStartup;
        [DataMember] public bool PermanentClassOnStartup;
        [DataMember] public bool ExternalBrowserControl;
        [DataMember] public bool SmsEnabled;
        [DataMember] public string ParentPhone = "";
        [DataMember] public string NotificationEndpoint = "";
    }

    /// <summary>
    /// ExpiresUtc: null is permanent; "" or a malformed value counts as expired.
    /// </summary>
    [DataContract]
    public sealed class AppRule
    {
        [DataMember] public string Id = Guid.NewGuid().ToString("N");
        [DataMember] public string Name;
        /// <summary>Full local path of the .exe.</summary>
        [DataMember] public string Path;
        /// <summary>"meeting", "compiler" or "custom".</summary>
        [DataMember] public string Kind = "custom";
        [DataMember] public bool Enabled = true;
        [DataMember] public string ExpiresUtc;
        [DataMember] public string Sha256;
    }

    [DataContract]
    public sealed class SiteRule
    {
        [DataMember] public string Id = Guid.NewGuid().ToString("N");
        [DataMember] public string Name;
        [DataMember] public string Host;
        [DataMember] public bool Enabled = true;
        [DataMember] public string ExpiresUtc;
        [DataMember] public bool IncludeSubdomains;
        [DataMember] public bool AllowMedia;
    }

    /// <summary>
    /// Days is "1,3,5" style with 0 for Sunday; Start and End are local "HH:mm", and an End before
    /// Start crosses midnight.
    /// </summary>
    [DataContract]
    public sealed class ScheduleRule
    {
        [DataMember] public string Id = Guid.NewGuid().ToString("N");
        [DataMember] public string Name;
        [DataMember] public string Days = "1,2,3,4,5";
        [DataMember] public string Start;
        [DataMember] public string End;
        [DataMember] public bool Enabled = true;
    }

    /// <summary>One teaching page allowed until ExpiresUtc, beside the site rules.</summary>
    [DataContract]
    public sealed class LessonPageRule
    {
        [DataMember] public string Id = Guid.NewGuid().ToString("N");
        [DataMember] public string Url;
        [DataMember] public string ExpiresUtc;
    }

    /// <summary>Id and AtUtc are set by the agent when it records the event.</summary>
    [DataContract]
    public sealed class GuardEvent
    {
        [DataMember] public string Id;
        [DataMember] public string AtUtc;
        [DataMember] public string Kind;
        [DataMember] public string Target;
        [DataMember] public string Detail;
        [DataMember] public string Outcome;
        [DataMember] public string Category;
    }

    /// <summary>
    /// Status is "test", "maintenance", "degraded", "limited", "active" or "ready".
    /// </summary>
    [DataContract]
    public sealed class GuardHealth
    {
        [DataMember] public string Status;
        [DataMember] public string LastCheckUtc;
        [DataMember] public int FailedBlocks;
        [DataMember] public string Message;
    }

    /// <summary>
    /// One UTF-8 JSON line over DataContractJsonSerializer; a null or unreadable text gives
    /// default(T).
    /// </summary>
    public static class JsonCodec
    {
        public static string Serialize<T>(T value)
        {
            var serializer = new DataContractJsonSerializer(value == null ? typeof(T) : value.GetType());
            using (var memory = new MemoryStream())
            {
                serializer.WriteObject(memory, value);
                return Encoding.UTF8.GetString(memory.ToArray());
            }
        }

        public static T Deserialize<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default(T);
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                using (var memory = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    return (T)serializer.ReadObject(memory);
            }
            catch (SerializationException) { return default(T); }
        }
    }
}
