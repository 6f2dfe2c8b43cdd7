using System;
using System.IO;
using System.Threading;

namespace StudyGuard
{
    /// <summary>
    /// The cloud screen check on the same portal as SmsHttpTransport, with the device credentials
    /// and the same reply rules. Every failure path returns a reply carrying only Code, never an
    /// exception.
    /// </summary>
    public sealed class VisionHttpTransport : IVisionTransport
    {
        public VisionReply Call(VisionCall call, CancellationToken cancellation)
        {
            // An image takes longer to upload and classify than an SMS step.
            return SmsHttpTransport.Post(SmsHttpTransport.Portal + "vision/analyze", call, 30000, cancellation, ReadReply, new VisionReply { Code = "UNAVAILABLE" });
        }

        /// <summary>
        /// As SmsHttpTransport.ReadReply: only a 2xx application/json body of at most 16 KiB with
        /// ok=true is taken whole; a failed reply keeps only a known code.
        /// </summary>
        internal static VisionReply ReadReply(int status, string contentType, Stream stream)
        {
            try
            {
                string body = SmsHttpTransport.ReadBody(status, contentType, stream);
                var parsed = body == null ? null : JsonCodec.Deserialize<VisionReply>(body);
                if (parsed == null) return new VisionReply { Code = "UNAVAILABLE" };
                if (status >= 400 || !parsed.Ok) return new VisionReply { Code = SafeErrorCode(parsed.Code) };
                return parsed;
            }
            catch { return new VisionReply { Code = "UNAVAILABLE" }; }
        }

        private static string SafeErrorCode(string code)
        {
            switch (code)
            {
                case "RATE_LIMITED": case "DEVICE_UNAUTHORIZED": case "APP_UPDATE_REQUIRED":
                    return code;
                default: return "UNAVAILABLE";
            }
        }
    }
}
