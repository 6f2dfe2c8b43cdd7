// A plain stand-in for the SMS and screen-check portal that SmsHttpTransport and
// VisionHttpTransport (001) call. It sends no SMS and classifies no image: the code that would go
// by SMS and the alert text are printed on this console, and every image is "unclassified".
// Start: dotnet run --project stubs/Portal -- 5080, then point the agent at it with
// STUDYGUARD_PORTAL=http://127.0.0.1:5080/studyguard-auth/v1/app/
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace StudyGuard.Portal
{
    internal sealed class Call
    {
        public string DeviceId { get; set; }
        public string DeviceSecret { get; set; }
        public string Phone { get; set; }
        public string ChallengeId { get; set; }
        public string Code { get; set; }
        public string EventId { get; set; }
        public string Kind { get; set; }
        public string OccurredAt { get; set; }
        public string Target { get; set; }
        public string Image { get; set; }
    }

    internal sealed class Device
    {
        public string Secret { get; set; }
        public string AccountId { get; set; }
    }

    internal sealed class Challenge
    {
        public string DeviceId { get; set; }
        public string Phone { get; set; }
        public string Code { get; set; }
        public bool Login { get; set; }
        public DateTime ExpiresUtc { get; set; }
    }

    /// <summary>Devices, accounts (id → phone) and open challenges, kept in portal-data.json in the working folder.</summary>
    internal sealed class Store
    {
        public Dictionary<string, Device> Devices { get; set; } = new Dictionary<string, Device>();
        public Dictionary<string, string> Accounts { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, Challenge> Challenges { get; set; } = new Dictionary<string, Challenge>();
    }

    internal static class Program
    {
        private const string DataFile = "portal-data.json";
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true };
        private static readonly string[] Actions = { "register/request", "register/verify", "login/request", "login/verify", "alert", "vision/analyze" };
        private static Store store;

        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            store = File.Exists(DataFile) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(DataFile), Options) : new Store();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/studyguard-auth/v1/app/");
            listener.Start();
            Console.WriteLine("Portal stand-in on http://127.0.0.1:" + port + "/studyguard-auth/v1/app/ (no SMS is sent, no image classified)");
            while (true)
            {
                var context = listener.GetContext();
                int status;
                object reply;
                try
                {
                    string action = context.Request.Url.AbsolutePath.Substring("/studyguard-auth/v1/app/".Length);
                    var call = context.Request.HttpMethod == "POST" && Actions.Contains(action) ? JsonSerializer.Deserialize<Call>(context.Request.InputStream, Options) : null;
                    (status, reply) = call == null ? (404, Error("NOT_FOUND")) : Answer(action, call);
                }
                catch (JsonException) { (status, reply) = (400, Error("BAD_REQUEST")); }
                try
                {
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    byte[] body = JsonSerializer.SerializeToUtf8Bytes(reply);
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (HttpListenerException) { }
            }
        }

        private static (int, object) Answer(string action, Call call)
        {
            Device device;
            store.Devices.TryGetValue(call.DeviceId ?? "", out device);
            if (action == "register/request" && device == null && !string.IsNullOrEmpty(call.DeviceId) && !string.IsNullOrEmpty(call.DeviceSecret))
            {
                device = store.Devices[call.DeviceId] = new Device { Secret = call.DeviceSecret };
                Save();
            }
            if (device == null || device.Secret != call.DeviceSecret) return (401, Error("DEVICE_UNAUTHORIZED"));
            Challenge challenge;
            string account;
            switch (action)
            {
                case "register/request":
                    account = store.Accounts.FirstOrDefault(a => a.Value == call.Phone).Key;
                    if (account != null && store.Devices.Any(d => d.Key != call.DeviceId && d.Value.AccountId == account))
                    {
                        device.AccountId = account;
                        Save();
                        return (200, new { ok = true, status = "login_required", accountId = account });
                    }
                    return SendCode(call.DeviceId, call.Phone, false);
                case "register/verify":
                    if ((challenge = Used(call, false)) == null) return (400, Error("INVALID_CODE"));
                    account = store.Accounts.FirstOrDefault(a => a.Value == challenge.Phone).Key;
                    if (account == null) store.Accounts[account = Guid.NewGuid().ToString("N")] = challenge.Phone;
                    device.AccountId = account;
                    Save();
                    return (200, new { ok = true, verified = true, accountId = account, deviceId = call.DeviceId, phoneMasked = Mask(challenge.Phone) });
            }
            if (device.AccountId == null) return (401, Error("DEVICE_UNAUTHORIZED"));
            string phone = store.Accounts[device.AccountId];
            switch (action)
            {
                case "login/request":
                    return SendCode(call.DeviceId, phone, true);
                case "login/verify":
                    if (Used(call, true) == null) return (400, Error("INVALID_CODE"));
                    return (200, new { ok = true, verified = true, accountId = device.AccountId, deviceId = call.DeviceId, phoneMasked = Mask(phone) });
                case "alert":
                    Console.WriteLine("Alert to " + Mask(phone) + ": " + call.Kind + " " + call.Target + " at " + call.OccurredAt + " (event " + call.EventId + ")");
                    return (200, new { ok = true });
                case "vision/analyze":
                    try { Convert.FromBase64String(call.Image ?? ""); }
                    catch (FormatException) { return (400, Error("UNAVAILABLE")); }
                    return (200, new { ok = true, category = "unclassified", confidence = 0 });
                default:
                    return (404, Error("NOT_FOUND"));
            }
        }

        /// <summary>Opens a challenge with six random digits; the console line stands in for the SMS.</summary>
        private static (int, object) SendCode(string deviceId, string phone, bool login)
        {
            string id = Guid.NewGuid().ToString("N"), code = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
            var challenge = store.Challenges[id] = new Challenge { DeviceId = deviceId, Phone = phone, Code = code, Login = login, ExpiresUtc = DateTime.UtcNow.AddMinutes(5) };
            Save();
            Console.WriteLine("SMS to " + Mask(phone) + ": code " + code);
            return (200, new { ok = true, challengeId = id, expiresAt = challenge.ExpiresUtc.ToString("o") });
        }

        /// <summary>This device's unexpired challenge when the code is right, used up now; else null.</summary>
        private static Challenge Used(Call call, bool login)
        {
            Challenge challenge;
            if (call.ChallengeId == null || !store.Challenges.TryGetValue(call.ChallengeId, out challenge) || challenge.DeviceId != call.DeviceId || challenge.Login != login || challenge.ExpiresUtc <= DateTime.UtcNow || challenge.Code != call.Code) return null;
            store.Challenges.Remove(call.ChallengeId);
            Save();
            return challenge;
        }

        private static void Save()
        {
            foreach (var id in store.Challenges.Where(c => c.Value.ExpiresUtc <= DateTime.UtcNow).Select(c => c.Key).ToList()) store.Challenges.Remove(id);
            File.WriteAllText(DataFile, JsonSerializer.Serialize(store, Options));
        }

        private static object Error(string code)
        {
            return new { ok = false, code };
        }

        private static string Mask(string phone)
        {
            return phone != null && phone.Length == 11 ? phone.Substring(0, 3) + "****" + phone.Substring(7) : "(phone)";
        }
    }
}
