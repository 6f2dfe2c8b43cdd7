/*
 * Decides whether an HTTPS address or an application configuration passes the guard's rules.
 * NormalizeHost turns a typed host into one lowercase ASCII DNS name, or null. IsSiteAllowed and
 * ValidateConfig both rely on it, and both skip or reject the public suffixes listed in
 * BroadHosts. IsNotExpired and TryExpiration share one strict UTC expiry format. ValidateConfig
 * checks every collection in a fixed order and returns the first error message, or null when all
 * checks pass. It also rewrites hosts, URLs, paths and hashes into canonical form as it goes, so a
 * config that fails part-way may already be partly changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace StudyGuard
{
    public static class PolicyRules
    {
        /// <summary>
        /// Matches only the exact lowercase strings "class" and "study"; null or any other casing
        /// gives false.
        /// </summary>
        public static bool IsLearningMode(string mode)
        {
            return mode == "class" || mode == "study";
        }
        /// <summary>
        /// Public suffixes and shared hosting platforms. Matching is case-insensitive. A rule whose
        /// normalized host is one of these never grants access, and ValidateConfig rejects such a
        /// site outright.
        /// </summary>
        private static readonly HashSet<string> BroadHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "com.cn","net.cn","org.cn","gov.cn","edu.cn","ac.cn","co.uk","org.uk","ac.uk","com.au","net.au","co.jp","co.kr","co.in","com.hk","com.tw","com.br",
            "github.io","pages.dev","vercel.app","netlify.app","workers.dev","appspot.com","azurewebsites.net","cloudfront.net"
        };

        public static string NormalizeHost(string host)
        {
            // Returns null for any host that cannot be a plain DNS name. Callers treat null as
            // "reject", never as "allow".
            if (string.IsNullOrWhiteSpace(host)) return null;
            host = host.Trim();
            // Drops a single trailing root dot, so "example.org." and "example.org" compare equal.
            if (host.EndsWith(".", StringComparison.Ordinal)) host = host.Substring(0, host.Length - 1);
            // Checked before IDN mapping so that URL fragments, ports, credentials and wildcards
            // never reach the mapper.
            if (host.Length > 253 || host.IndexOfAny(new[] { '/', '\\', ':', '@', '*', '?', '#', '%', ' ', '\t', '\r', '\n' }) >= 0) return null;
            // Converts internationalized labels to their xn-- ASCII form and lowercases the
            // result. All later comparisons are ordinal on this form.
            try { host = new IdnMapping().GetAscii(host).ToLowerInvariant(); }
            catch (ArgumentException) { return null; }   // unmappable IDN label
            // Repeated because ASCII encoding can lengthen a name that passed the first length
            // check.
            if (host.Length > 253) return null;
            IPAddress ip;
            // IP literals are refused, so rules and URLs can only name hosts.
            if (IPAddress.TryParse(host, out ip)) return null;
            var labels = host.Split('.');
            // Requires at least two labels of 1–63 letters, digits or inner hyphens. For example,
            // "localhost", "a..b", "-x.org" and "my_site.org" all return null.
            if (labels.Length < 2 || labels.Any(l => l.Length < 1 || l.Length > 63 || !Regex.IsMatch(l, @"^[a-z0-9](?:[a-z0-9-]*[a-z0-9])?$"))) return null;
            // An all-digit last label such as "a.123" is refused, which also keeps numeric forms
            // out.
            if (labels.Last().All(char.IsDigit)) return null;
            return host;
        }

        public static bool IsSiteAllowed(string url, GuardConfig config)
        {
            // Rejects surrounding whitespace, backslashes and control characters before parsing,
            // so Uri's own cleanup cannot change which host is checked.
            if (string.IsNullOrEmpty(url) || config == null || config.Sites == null || url.Length > 8192 || url != url.Trim() || url.IndexOf('\\') >= 0 || url.Any(char.IsControl)) return false;
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443 ||
                !string.IsNullOrEmpty(uri.UserInfo) || uri.HostNameType != UriHostNameType.Dns) return false;
            var host = NormalizeHost(uri.DnsSafeHost);
            if (host == null) return false;
            // Structural block supersedes any allow rule (e.g. a blocked
            // github.io project page under a platform allow rule).
            if (MonitorRules.BlocksSite(url, config)) return false;
            foreach (var rule in config.Sites)
            {
                // Disabled rules, expired rules and rules with a malformed expiry are skipped
                // rather than failing the whole check.
                if (rule == null || !rule.Enabled || !IsNotExpired(rule.ExpiresUtc)) continue;
                var root = NormalizeHost(rule.Host);
                // Rule hosts are normalized here as well, so a rule saved without ValidateConfig
                // still compares in the same form as the URL host.
                if (root == null || BroadHosts.Contains(root)) continue;
                // The subdomain match needs the leading dot. With root "example.org",
                // "docs.example.org" matches but "badexample.org" does not. Without
                // IncludeSubdomains only the exact host matches.
                if (string.Equals(host, root, StringComparison.Ordinal) || (rule.IncludeSubdomains && host.EndsWith("." + root, StringComparison.Ordinal)))
                    return true;
            }
            return false;
        }

        public static bool IsNotExpired(string value) { return IsNotExpired(value, DateTime.UtcNow); }
        public static bool IsNotExpired(string value, DateTime utcNow)
        {
            // A null expiry means the entry never expires. An empty string is not null and fails
            // the parse, so it counts as expired.
            if (value == null) return true;
            DateTime expires;
            if (!TryExpiration(value, out expires)) return false;   // malformed expiry is treated as expired
            // A Local time is converted to UTC. Utc and Unspecified values are both read as UTC
            // without shifting.
            var now = utcNow.Kind == DateTimeKind.Local ? utcNow.ToUniversalTime() : DateTime.SpecifyKind(utcNow, DateTimeKind.Utc);
            // Strictly later: at the exact expiry instant the entry is already expired.
            return expires > now;
        }

        // Exactly the shape every product surface writes with CultureInfo.
        // DateTime.Parse/DateTimeOffset.Parse would accept calendar shapes
        // the rest of form validation rejects (only year 1-9999 bounded),
        // and the two parsers disagree near the ends of the range, which
        // made rule/lesson expiry semantics host-clock sensitive.
        private static bool TryExpiration(string value, out DateTime expires)
        {
            expires = DateTime.MinValue;
            // Only values ending in "Z" or "+00:00" reach the parser, so any non-zero offset such
            // as "+08:00" is refused up front.
            if (string.IsNullOrEmpty(value) || value.Length > 40 || (!value.EndsWith("Z", StringComparison.Ordinal) && !value.EndsWith("+00:00", StringComparison.Ordinal))) return false;
            DateTimeOffset parsed;
            string[] formats = { "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", "yyyy-MM-dd'T'HH:mm:sszzz", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz" };
            // Accepts, for example, "2030-01-02T03:04:05Z" or "2030-01-02T03:04:05.25+00:00". A
            // year outside 2000–2100 is refused even when the text parses.
            if (!DateTimeOffset.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed) || parsed.Year < 2000 || parsed.Year > 2100) return false;
            {
                expires = parsed.UtcDateTime;   // value's own instant
                return true;
            }
        }


        public static string ValidateConfig(GuardConfig config)
        {
            // The public entry point always inspects files on disk. The internal overload can skip
            // the existence and hash re-checks.
            return ValidateConfig(config, true);
        }
        internal static string ValidateConfig(GuardConfig config, bool inspectFiles)
        {
            if (config == null || config.Sites == null || config.Apps == null || config.Schedules == null || config.LessonPages == null) return "设置不完整，请重新加载后保存。";
            // At most 50 app ids, with no duplicates under ordinal comparison.
            if (config.CloudVisionAppIds == null || config.CloudVisionAppIds.Count > 50 || config.CloudVisionAppIds.Distinct(StringComparer.Ordinal).Count() != config.CloudVisionAppIds.Count) return "AI 画面识别的应用范围无效。";
            // Each selected id must name an app in config.Apps whose Kind is not "meeting". This
            // runs before the apps themselves are validated.
            if (config.CloudVisionAppIds.Any(id => !config.Apps.Any(a => a != null && a.Id == id && a.Kind != "meeting"))) return "AI 画面识别只能选择学习应用，不能选择会议；移除应用前请先取消对应抽检范围。";
            // When the feature is enabled, it must cover the browser or at least one app.
            if (config.CloudVisionEnabled && !config.CloudVisionBrowser && config.CloudVisionAppIds.Count == 0) return "请至少选择一种 AI 画面识别范围。";
            if (config.AfterClassMode != "study" && config.AfterClassMode != "idle" && config.AfterClassMode != "locked") return "课后模式无效，请选择继续作业、休息或锁定。";
            if (config.LessonPages.Count > 50) return "最多保留 50 个教学页面例外。";
            var lessonIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var page in config.LessonPages)
            {
                DateTime expiresUtc;
                // Lesson pages always need an expiry: null fails TryExpiration here, unlike sites
                // and apps. The stored URL is replaced by its canonical form.
                if (page == null || !ValidId(page.Id, lessonIds) || LessonPolicy.CanonicalPage(page.Url) == null || !TryExpiration(page.ExpiresUtc, out expiresUtc)) return "教学页面例外需为有效 HTTPS 页面，并设置到期时间。";
                page.Url = LessonPolicy.CanonicalPage(page.Url);
            }
            if (config.Sites.Count > 100 || config.Apps.Count > 50 || config.Schedules.Count > 40) return "最多可添加 100 个网站、50 个应用和 40 个课表。";
            if (config.ClassMinutes < 1 || config.ClassMinutes > 720) return "课堂时长应为 1–720 分钟。";
            // Zero is accepted here, although the message text starts at 1.
            if (config.LastStudyMinutes < 0 || config.LastStudyMinutes > 720) return "上次学习时长应为 1–720 分钟。";
            if (config.WarningVolume < 0 || config.WarningVolume > 85) return "语音音量应为 0–85，以避免突然过响。";
            if (config.AbsenceSeconds < 30 || config.AbsenceSeconds > 3600) return "离座提醒时间应为 30–3600 秒。";
            // Null is refused. An empty string means no phone. Otherwise the value must be 11
            // digits starting with 1 and then 3–9.
            if (config.ParentPhone == null || (config.ParentPhone.Length > 0 && !Regex.IsMatch(config.ParentPhone, @"^1[3-9][0-9]{9}$"))) return "家长手机号应为 11 位中国大陆手机号，或留空。";
            if (config.NotificationEndpoint == null || config.NotificationEndpoint.Length > 2048) return "通知接口地址过长或无效。";
            if (config.NotificationEndpoint.Length > 0)
            {
                Uri endpoint;
                // Only a bare HTTPS address is kept. User info, query and fragment are refused,
                // and the host must pass NormalizeHost, so IP literals fail.
                if (!Uri.TryCreate(config.NotificationEndpoint, UriKind.Absolute, out endpoint) || endpoint.Scheme != "https" || !string.IsNullOrEmpty(endpoint.UserInfo) || !string.IsNullOrEmpty(endpoint.Fragment) || !string.IsNullOrEmpty(endpoint.Query) || NormalizeHost(endpoint.Host) == null) return "通知接口应为不含密码、查询参数的 HTTPS 域名地址；目前接口仍未接通。";
            }
            // Ids must be unique within each collection. The set is cleared between sites, apps
            // and schedules, so the same id may appear in two collections.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var site in config.Sites)
            {
                if (site == null || !ValidId(site.Id, ids) || !ValidName(site.Name)) return "网站名称或标识无效、重复。";
                DateTime utc;
                // Unlike lesson pages, a null expiry is allowed and means permanent.
                if (site.ExpiresUtc != null && !TryExpiration(site.ExpiresUtc, out utc)) return "网站放行到期时间需为 2000–2100 年内的 UTC ISO8601 时间，或留为永久放行。";
                var host = NormalizeHost(site.Host);
                if (host == null || BroadHosts.Contains(host)) return "网站需填写具体域名，例如 guard-portal.example，不能填写网址、通配符或公共后缀。";
                // The normalized host is written back into the config.
                site.Host = host;
            }
            ids.Clear();
            foreach (var app in config.Apps)
            {
                if (app == null || !ValidId(app.Id, ids) || !ValidName(app.Name) || (app.Kind != "meeting" && app.Kind != "compiler" && app.Kind != "custom")) return "应用名称、类型或标识无效。";
                DateTime utc;
                if (app.ExpiresUtc != null && !TryExpiration(app.ExpiresUtc, out utc)) return "应用放行到期时间需为 2000–2100 年内的 UTC ISO8601 时间，或留为永久放行。";
                // Enabled and unexpired. Only such apps must exist on disk and match their stored
                // hash when files are inspected.
                var enabledInForce = app.Enabled && IsNotExpired(app.ExpiresUtc);
                // The path must start with a drive letter and backslash. UNC paths, wildcards,
                // quotes, % and line breaks are refused, as is any colon after the drive, such as
                // a stream suffix.
                if (string.IsNullOrWhiteSpace(app.Path) || app.Path.Length > 1024 || app.Path.IndexOfAny(new[] { '*', '?', '"', '%', '\r', '\n' }) >= 0 || app.Path.StartsWith("\\\\", StringComparison.Ordinal) || !Regex.IsMatch(app.Path, @"^[A-Za-z]:\\") || app.Path.Substring(2).Contains(":")) return "应用需选择本机磁盘中完整的 .exe 文件路径，不能使用目录、网络路径或命令参数。";
                try
                {
                    // Collapses relative segments. For example, "C:\Tools\..\App\a.exe" becomes
                    // "C:\App\a.exe", and that form is stored.
                    app.Path = System.IO.Path.GetFullPath(app.Path);
                    if (!string.Equals(System.IO.Path.GetExtension(app.Path), ".exe", StringComparison.OrdinalIgnoreCase)) return "允许的应用必须是 .exe 文件。";
                    if (inspectFiles)
                    {
                        if (enabledInForce && !System.IO.File.Exists(app.Path)) return "应用文件不存在：" + app.Name;
                    }
                    // A missing hash is computed from the current file, even when the app is
                    // disabled or inspectFiles is false. In that case the file must exist.
                    if (string.IsNullOrEmpty(app.Sha256))
                    {
                        if (!System.IO.File.Exists(app.Path)) return "应用缺少文件指纹，请重新选择应用。";
                        // Stored as 64 lowercase hex characters with no separators.
                        using (var stream = System.IO.File.OpenRead(app.Path)) using (var hash = SHA256.Create()) app.Sha256 = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    }
                    if (!Regex.IsMatch(app.Sha256, @"^[a-fA-F0-9]{64}$")) return "应用文件指纹无效，请重新选择应用。";
                    // A hash supplied in upper case is stored lower-cased, so the comparison below
                    // is an exact string match.
                    app.Sha256 = app.Sha256.ToLowerInvariant();
                    if (inspectFiles && enabledInForce)
                    {
                        string actualHash;
                        using (var stream = System.IO.File.OpenRead(app.Path)) using (var hash = SHA256.Create()) actualHash = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                        // The file is hashed again and compared, so a file replaced after it was
                        // chosen is reported.
                        if (actualHash != app.Sha256) return "应用文件已变化，请重新选择并确认：" + app.Name;
                    }
                }
                catch (Exception error) { return "无法读取应用文件：" + app.Name + "（" + error.GetType().Name + "）"; }
            }
            ids.Clear();
            foreach (var schedule in config.Schedules)
            {
                if (schedule == null || !ValidId(schedule.Id, ids) || !ValidName(schedule.Name)) return "课表名称或标识无效、重复。";
                TimeSpan start, end;
                // Start and end must differ. The shown code does not require start to come before
                // end.
                if (!TryTime(schedule.Start, out start) || !TryTime(schedule.End, out end) || start == end) return "课表开始和结束时间应为 HH:mm，且不能相同。";
                // Days must be distinct digits 0–6 separated by commas. For example, "1,3,5"
                // passes, while "1,1", "7", "1, 3" and an empty value fail.
                if (!string.IsNullOrEmpty(schedule.Days) && Regex.IsMatch(schedule.Days, @"^[0-6](,[0-6]){0,6}$") && schedule.Days.Split(',').Distinct().Count() == schedule.Days.Split(',').Length) continue;
                return "课表日期需为不重复的 0–6 数字，以逗号分隔（0 为星期日）。";
            }
            return null;
        }
        /// <summary>
        /// Because of short-circuiting, the id is only added to the set after its format passes. A
        /// repeated id makes Add return false.
        /// </summary>
        private static bool ValidId(string id, HashSet<string> ids) { return !string.IsNullOrEmpty(id) && id.Length <= 80 && Regex.IsMatch(id, @"^[a-zA-Z0-9_-]+$") && ids.Add(id); }
        private static bool ValidName(string name) { return !string.IsNullOrWhiteSpace(name) && name.Length <= 80 && !name.Any(char.IsControl); }
        internal static bool TryTime(string text, out TimeSpan value)
        {
            value = TimeSpan.Zero;
            // The pattern forces exactly "HH:mm". The final check means a value such as "24:00"
            // cannot pass, so the result is always under one day. For example, "08:30" gives 8
            // hours 30 minutes.
            return text != null && Regex.IsMatch(text, @"^[0-2][0-9]:[0-5][0-9]$") && TimeSpan.TryParseExact(text, @"hh\:mm", CultureInfo.InvariantCulture, out value) && value < TimeSpan.FromDays(1);
        }
    }
}
