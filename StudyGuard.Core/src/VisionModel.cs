using System.Runtime.Serialization;

namespace StudyGuard
{
    // Narrowly-scoped serialization shapes.
    [DataContract]
    public sealed class VisionStatus
    {
        [DataMember] public string Message;
        [DataMember] public string NextUtc;
        [DataMember] public int UsedToday;
        [DataMember] public bool Busy;
    }

    [DataContract]
    public sealed class VisionCapture
    {
        [DataMember] public string AppId;
        [DataMember] public string Image;
    }

    [DataContract]
    public sealed class VisionCall
    {
        /// <summary>
        /// The explicit Name values fix the wire field names in camelCase independent of the C#
        /// member names; renaming a member does not change the payload.
        /// </summary>
        [DataMember(Name = "deviceId")] public string DeviceId;
        [DataMember(Name = "deviceSecret")] public string DeviceSecret;
        [DataMember(Name = "requestId")] public string RequestId;
        [DataMember(Name = "image")] public string Image;
    }

    [DataContract]
    public sealed class VisionReply
    {
        /// <summary>
        /// The reply members are also bound by explicit lowercase names; a field missing from the
        /// reply leaves its default value, such as false, null or 0.
        /// </summary>
        [DataMember(Name = "ok")] public bool Ok;
        [DataMember(Name = "code")] public string Code;
        [DataMember(Name = "category")] public string Category;
        [DataMember(Name = "confidence")] public double Confidence;
    }
}
