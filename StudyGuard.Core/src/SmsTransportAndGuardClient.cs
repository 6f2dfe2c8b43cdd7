/*
 * Carries the app's two outbound channels. One is JSON posts to the SMS auth portal, and the other
 * is a single request line to the local guard agent over a named pipe. SmsHttpTransport lets only
 * known actions through. It sends each through the shared Post helper, which hands status, content
 * type and stream to a reader. ReadBody caps and filters what comes back, and ReadReply keeps only
 * listed error codes. GuardClient opens the pipe named by GuardPaths and has PipeServerIdentity
 * confirm the server process before any bytes are written. It then sends one newline-terminated
 * request and waits for one line back, with a time limit on each step.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace StudyGuard
{
    /// <summary>
    /// Without explicit Name values, the JSON member names are the field names as written.
    /// </summary>
    [DataContract]
    public sealed class SmsEnrollment
    {
        [DataMember] public string DeviceId, DeviceSecret, AccountId, Phone;
    }
    [DataContract]
    public sealed class SmsAccountInfo
    {
        [DataMember] public bool Bound, PasswordRequired;
        [DataMember] public string MaskedPhone;
    }
    [DataContract]
    public sealed class SmsAuthRequest
    {
        [DataMember(Name = "deviceId")] public string DeviceId;
        [DataMember(Name = "deviceSecret")] public string DeviceSecret;
        /// <summary>
        /// Optional members use EmitDefaultValue = false, so null fields are left out of the JSON.
        /// deviceId and deviceSecret are always written.
        /// </summary>
        [DataMember(Name = "phone", EmitDefaultValue = false)] public string Phone;
        [DataMember(Name = "requestId", EmitDefaultValue = false)] public string RequestId;
        [DataMember(Name = "challengeId", EmitDefaultValue = false)] public string ChallengeId;
        [DataMember(Name = "code", EmitDefaultValue = false)] public string Code;
        [DataMember(Name = "eventId", EmitDefaultValue = false)] public string EventId;
        [DataMember(Name = "kind", EmitDefaultValue = false)] public string Kind;
        [DataMember(Name = "occurredAt", EmitDefaultValue = false)] public string OccurredAt;
        [DataMember(Name = "target", EmitDefaultValue = false)] public string Target;
    }
    [DataContract]
    public sealed class SmsAuthReply
    {
        /// <summary>
        /// Maps the portal's camelCase reply members onto these fields.
        /// </summary>
        [DataMember(Name = "ok")] public bool Ok;
        [DataMember(Name = "verified")] public bool Verified;
        [DataMember(Name = "status")] public string Status;
        [DataMember(Name = "code")] public string Code;
        [DataMember(Name = "challengeId")] public string ChallengeId;
        [DataMember(Name = "expiresAt")] public string ExpiresAt;
        [DataMember(Name = "accountId")] public string AccountId;
        [DataMember(Name = "deviceId")] public string DeviceId;
        [DataMember(Name = "phoneMasked")] public string PhoneMasked;
    }

    public sealed class SmsHttpTransport : ISmsAuthTransport
    {
        /// <summary>
        /// The portal base address: STUDYGUARD_PORTAL when it is set (such as the stand-in in
        /// stubs/Portal), else the service's own.
        /// </summary>
        internal static readonly string Portal = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STUDYGUARD_PORTAL")) ? "https://guard-portal.example/studyguard-auth/v1/app/" : Environment.GetEnvironmentVariable("STUDYGUARD_PORTAL");

        public SmsAuthReply Call(string action, SmsAuthRequest body)
        {
            // Only these six actions reach the network. Any other action returns UNAVAILABLE
            // without sending anything.
            if (action != "register/request" && action != "register/verify"
                && action != "login/request" && action != "login/verify"
                && action != "registration/status" && action != "alert")
                return new SmsAuthReply { Code = "UNAVAILABLE" };
            // Uses a 9 s limit for both connect and read/write, with no cancellation. SMS_UNKNOWN
            // is returned when Post fails.
            return Post(Portal + action, body, 9000, System.Threading.CancellationToken.None, ReadReply, new SmsAuthReply { Code = "SMS_UNKNOWN" });
        }
        /// <summary>
        /// Posts one JSON body to the portal and reads the reply with read; any failure gives
        /// failure. VisionHttpTransport posts through here too.
        /// </summary>
        internal static TReply Post<TBody, TReply>(string url, TBody body, int timeout, System.Threading.CancellationToken cancellation, Func<int, string, Stream, TReply> read, TReply failure)
        {
            byte[] json = null;
            try
            {
                // ORs TLS 1.2 into the process-wide setting rather than replacing the protocols
                // already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Accept = "application/json";
                request.Timeout = timeout;
                request.ReadWriteTimeout = timeout;
                // Redirects are not followed. A 3xx reply reaches the reader with its 3xx status,
                // and ReadBody discards it.
                request.AllowAutoRedirect = false;
                // Sends the assembly version in its four-part form.
                request.Headers["X-StudyGuard-Version"] = typeof(SmsHttpTransport).Assembly.GetName().Version.ToString(4);
                json = Encoding.UTF8.GetBytes(JsonCodec.Serialize(body));
                request.ContentLength = json.Length;
                // Cancelling aborts the request, which ends a blocked read or write with an error.
                using (cancellation.Register(request.Abort))
                {
                    using (var stream = request.GetRequestStream()) stream.Write(json, 0, json.Length);
                    HttpWebResponse response;
                    try { response = (HttpWebResponse)request.GetResponse(); }
                    catch (WebException error)
                    {
                        // An HTTP error status still carries a body, so it is handed to the
                        // reader. Only failures with no response at all return failure here.
                        response = error.Response as HttpWebResponse;
                        if (response == null) return failure;
                    }
                    using (response)
                    using (var stream = response.GetResponseStream())
                        return read((int)response.StatusCode, response.ContentType, stream);
                }
            }
            catch { return failure; }
            finally { if (json != null) Array.Clear(json, 0, json.Length); }
        }
        internal static SmsAuthReply ReadReply(int status, string contentType, Stream stream)
        {
            try
            {
                string body = ReadBody(status, contentType, stream);
                // A null body or a null parse result both map to UNAVAILABLE, which is distinct
                // from the SMS_UNKNOWN used for exceptions.
                if (body == null) return new SmsAuthReply { Code = "UNAVAILABLE" };
                var parsed = JsonCodec.Deserialize<SmsAuthReply>(body);
                if (parsed == null) return new SmsAuthReply { Code = "UNAVAILABLE" };
                // On an error status or ok=false, a fresh reply carrying only the filtered code is
                // returned. Every other field the portal sent is dropped.
                if (status >= 400 || !parsed.Ok) return new SmsAuthReply { Code = SafeErrorCode(parsed.Code) };
                return parsed;
            }
            catch { return new SmsAuthReply { Code = "SMS_UNKNOWN" }; }
        }
        /// <summary>
        /// The portal reply's JSON text, or null when the reply is unusable; VisionHttpTransport
        /// reads its replies the same way.
        /// </summary>
        internal static string ReadBody(int status, string contentType, Stream stream)
        {
            // Accepts 2xx, 4xx and 5xx only. The media type is compared without parameters, so
            // "application/json; charset=utf-8" passes.
            if (status < 200 || status >= 600 || (status >= 300 && status < 400) || stream == null || contentType == null || !string.Equals(contentType.Split(';')[0].Trim(), "application/json", StringComparison.OrdinalIgnoreCase))
                return null;
            using (var memory = new MemoryStream())
            {
                byte[] chunk = new byte[2048];
                int read;
                while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    // The cap is 16 KiB. For example, eight full 2048-byte chunks total exactly
                    // 16384 bytes and are kept, and one more byte makes the method return null.
                    if (memory.Length + read > 16 * 1024) return null;
                    memory.Write(chunk, 0, read);
                }
                // Decoded as UTF-8 whatever charset the header names.
                return Encoding.UTF8.GetString(memory.ToArray());
            }
        }
        private static string SafeErrorCode(string code)
        {
            // Unlisted codes, including null, collapse to SMS_UNKNOWN, so only these known codes
            // reach callers.
            switch (code)
            {
                case "INVALID_CODE": case "RATE_LIMITED": case "DEVICE_ALREADY_BOUND":
                case "SMS_REJECTED": case "DEVICE_UNAUTHORIZED":
                case "APP_UPDATE_REQUIRED": case "APP_SMS_DISABLED":
                case "APP_SMS_DAILY_LIMIT": case "APP_SMS_TOTAL_LIMIT":
                case "APP_SMS_SERVICE_LIMIT":
                    return code;
                default: return "SMS_UNKNOWN";
            }
        }
    }

    public static class GuardPaths
    {
        public static string DataDirectory(bool service)
        {
            // The service uses the machine-wide application-data folder with a Service subfolder.
            // The portable mode uses the per-user local folder with a Portable subfolder.
            return Path.Combine(Environment.GetFolderPath(service ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData), "ZenveraStudyGuard", service ? "Service" : "Portable");
        }

        public static string PipeName(bool service)
        {
            if (service) return "ZenveraStudyGuard.Service.v1";
            // The portable pipe name ends with the current user's SID, so each user gets a
            // separate pipe.
            using (var identity = WindowsIdentity.GetCurrent())
                return "ZenveraStudyGuard.Portable.v1." + identity.User.Value;
        }
    }
    public sealed class GuardClient
    {
        private readonly bool service;
        public GuardClient(bool service) { this.service = service; }
        public GuardResponse Send(GuardRequest request)
        {
            // A null request returns a failure without touching the pipe.
            if (request == null) return Failure("请求为空。");
            try
            {
                // Identification level lets the server learn the caller's identity without acting
                // as the caller.
                using (var pipe = new NamedPipeClientStream(".", GuardPaths.PipeName(service), PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification))
                {
                    // A connect that takes longer than 1.5 s throws TimeoutException, which the
                    // first catch reports as no connection.
                    pipe.Connect(1500);
                    // Never transmit the password/token to an attacker who
                    // occupies the well-known pipe name before the real agent.
                    var expectedExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StudyGuard.Agent.exe");
                    // The identity check runs before anything is written, so credentials in the
                    // request are only sent after it passes.
                    if (!PipeServerIdentity.IsTrusted(pipe, service, expectedExe)) return Failure("后台身份校验失败，未发送家长凭据。请重新启动或修复守护服务。");
                    // A single newline ends the frame, matching the line-based read of the reply.
                    byte[] payload = Encoding.UTF8.GetBytes(JsonCodec.Serialize(request) + "\n");
                    // Never transmit the password/token/recovery code on a
                    // partial frame: an oversized request would make the agent
                    // drop it while this caller reports an ordinary failure.
                    if (payload.Length > 262144) return Failure("请求过大。");
                    // Bound both the send and the receive. Without a finite
                    // wait, a valid agent that stalls the one-shot pipe would
                    // hang the parent-confirmation task indefinitely.
                    var writeResult = pipe.BeginWrite(payload, 0, payload.Length, null, null);
                    // Waits at most 3 s for the write to complete.
                    if (!writeResult.AsyncWaitHandle.WaitOne(3000)) return Failure("后台写入超时，请检查守护服务。");
                    pipe.EndWrite(writeResult);
                    Task<string> read = Task.Factory.StartNew(() =>
                    {
                        // leaveOpen is true, so the pipe is disposed by the outer using, not by
                        // the reader.
                        using (var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true))
                        {
                            var line = new StringBuilder();
                            while (line.Length < 4 * 1024 * 1024)
                            {
                                int value = reader.Read();
                                // Reading stops at LF or end of stream. CR characters are dropped,
                                // so CRLF and LF endings give the same line.
                                if (value == -1 || value == 10) break;
                                if (value != 13) line.Append((char)value);
                            }
                            // Throwing faults the task. The fault surfaces from Wait as an
                            // AggregateException and lands in the general catch.
                            if (line.Length >= 4 * 1024 * 1024) throw new IOException("后台响应过大。");
                            return line.ToString();
                        }
                    });
                    // Waits at most 6 s for the reply line. On timeout the method returns and the
                    // using block disposes the pipe.
                    if (!read.Wait(6000)) return Failure("守护后台响应超时，当前保护状态未知，请检查后台。");
                    var response = JsonCodec.Deserialize<GuardResponse>(read.Result);
                    // A reply that deserializes to null is reported as an empty response.
                    return response ?? Failure("后台返回了空响应。");
                }
            }
            catch (TimeoutException) { return Failure("无法连接守护后台。请启动或修复后台，当前保护状态未知。"); }
            catch (Exception error) { return Failure("守护后台通信失败：" + error.GetType().Name + "。请检查或修复后台。"); }
        }
        private static GuardResponse Failure(string message) { return new GuardResponse { Ok = false, Error = message }; }
    }

    internal static class PipeServerIdentity
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint processId);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string machine, string database, uint access);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr manager, string name, uint access);
        [StructLayout(LayoutKind.Sequential)]
        private struct ServiceStatus
        {
            /// <summary>
            /// Nine 32-bit fields laid out in the order of the Win32 SERVICE_STATUS_PROCESS
            /// structure that QueryServiceStatusEx fills.
            /// </summary>
            public uint Type, State, Accepted, Win32Exit, ServiceExit, CheckPoint, WaitHint, ProcessId, Flags;
        }
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatusEx(IntPtr service, int infoLevel, out ServiceStatus status, int size, out int needed);
        [DllImport("advapi32.dll")] private static extern bool CloseServiceHandle(IntPtr handle);

        internal static bool IsTrusted(NamedPipeClientStream pipe, bool service, string portableAgentPath)
        {
            try
            {
                uint serverPid;
                // The PID must be non-zero and fit in an int, because it is cast for
                // GetProcessById below.
                if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out serverPid) || serverPid == 0 || serverPid > int.MaxValue) return false;
                if (service)
                {
                    // Opens the service manager with connect rights only.
                    IntPtr scm = OpenSCManager(null, null, 0x00000001 /* CONNECT */);
                    IntPtr scService = IntPtr.Zero;
                    if (scm == IntPtr.Zero) return false;
                    try
                    {
                        scService = OpenService(scm, "StudyGuard", 0x00000004 /* QUERY STATUS */);
                        ServiceStatus status;
                        int needed;
                        // Passes only when the service is starting or running and its process id
                        // equals the pipe server's PID.
                        return scService != IntPtr.Zero && QueryServiceStatusEx(scService, 0 /* SC_STATUS_PROCESS_INFO */, out status, Marshal.SizeOf(typeof(ServiceStatus)), out needed)
                            && (status.State == 0x00000002 /* START_PENDING */ || status.State == 0x00000004 /* RUNNING */)
                            && status.ProcessId == serverPid;
                    }
                    finally
                    {
                        // Both handles are closed on every path, including early false results.
                        if (scService != IntPtr.Zero) CloseServiceHandle(scService);
                        CloseServiceHandle(scm);
                    }
                }
                // In portable mode the server must run in the caller's session from the expected
                // executable. Full paths are compared ignoring case.
                using (var process = System.Diagnostics.Process.GetProcessById((int)serverPid))
                    return process.SessionId == System.Diagnostics.Process.GetCurrentProcess().SessionId
                        && string.Equals(Path.GetFullPath(process.MainModule.FileName), Path.GetFullPath(portableAgentPath), StringComparison.OrdinalIgnoreCase);
            }
            catch { }
            return false;
        }
    }
}
