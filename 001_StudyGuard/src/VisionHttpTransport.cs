using System;
using System.IO;
using System.Net;
using System.Text;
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
            byte[] json = null;
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create("https://guard-portal.example/studyguard-auth/v1/app/vision/analyze");
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Accept = "application/json";
                // An image takes longer to upload and classify than an SMS step.
                request.Timeout = 30000;
                request.ReadWriteTimeout = 30000;
                request.AllowAutoRedirect = false;
                request.Headers["X-StudyGuard-Version"] = typeof(VisionHttpTransport).Assembly.GetName().Version.ToString(4);
                // Cancelling aborts the request, which ends a blocked read or write with an error.
                using (cancellation.Register(request.Abort))
                {
                    json = Encoding.UTF8.GetBytes(JsonCodec.Serialize(call));
                    request.ContentLength = json.Length;
                    using (var stream = request.GetRequestStream()) stream.Write(json, 0, json.Length);
                    HttpWebResponse response;
                    try { response = (HttpWebResponse)request.GetResponse(); }
                    catch (WebException error)
                    {
                        response = error.Response as HttpWebResponse;
                        if (response == null) return new VisionReply { Code = "UNAVAILABLE" };
                    }
                    using (response)
                    using (var stream = response.GetResponseStream())
                        return ReadReply((int)response.StatusCode, response.ContentType, stream);
                }
            }
            catch { return new VisionReply { Code = "UNAVAILABLE" }; }
            finally { if (json != null) Array.Clear(json, 0, json.Length); }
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
