using System;
using System.Linq;

namespace StudyGuard
{
    /// <summary>
    /// Page-level rules of the learning browser. A site rule opens a whole domain, except its
    /// community routes (forums, blogs, solutions and the like): such a page opens only while a
    /// parent's timed lesson-page exception (GuardConfig.LessonPages) names it exactly. A lesson
    /// page never widens the site allowlist and never lifts a video, games or AI restriction.
    /// </summary>
    public static class LessonPolicy
    {
        private static readonly string[] CommunitySegments =
        {
            "discuss", "discussion", "discussions", "forum", "forums", "bbs", "blog", "blogs", "solution", "solutions",
            "article", "articles", "comment", "comments", "paste", "chat", "post", "posts"
        };

        /// <summary>
        /// "https://host/path?query" of a full HTTPS page, with the host normalized and the
        /// fragment dropped; null for anything else. Applying it twice gives the same text.
        /// </summary>
        public static string CanonicalPage(string url)
        {
            if (string.IsNullOrEmpty(url) || url.Length > 2048 || url != url.Trim() || url.IndexOf('\\') >= 0 || url.Any(char.IsControl)) return null;
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort ||
                !string.IsNullOrEmpty(uri.UserInfo) || uri.HostNameType != UriHostNameType.Dns) return null;
            var host = PolicyRules.NormalizeHost(uri.DnsSafeHost);
            if (host == null) return null;
            return "https://" + host + uri.AbsolutePath + uri.Query;
        }

        public static bool IsCommunityRoute(string url)
        {
            Uri uri;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            return uri.AbsolutePath.ToLowerInvariant().Split('/').Any(s => CommunitySegments.Contains(s));
        }

        public static bool PageAllowed(string url, GuardConfig config)
        {
            if (!PolicyRules.IsSiteAllowed(url, config)) return false;
            if (!IsCommunityRoute(url)) return true;
            var page = CanonicalPage(url);
            return page != null && config.LessonPages != null &&
                config.LessonPages.Any(p => p != null && p.ExpiresUtc != null && PolicyRules.IsNotExpired(p.ExpiresUtc) && p.Url == page);
        }

        /// <summary>
        /// Audio and video may play on an allowed page whose site rule has AllowMedia.
        /// </summary>
        public static bool MediaAllowed(string pageUrl, GuardConfig config)
        {
            return MediaRoot(pageUrl, config) != null;
        }

        /// <summary>
        /// A media request from a media-allowed page must stay within that rule's domain (the
        /// domain itself or its subdomains).
        /// </summary>
        public static bool MediaRequestAllowed(string pageUrl, string requestUrl, GuardConfig config)
        {
            var root = MediaRoot(pageUrl, config);
            Uri uri;
            if (root == null || string.IsNullOrEmpty(requestUrl) || !Uri.TryCreate(requestUrl, UriKind.Absolute, out uri) ||
                uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo)) return false;
            var host = PolicyRules.NormalizeHost(uri.DnsSafeHost);
            return host != null && (host == root || host.EndsWith("." + root, StringComparison.Ordinal)) && !MonitorRules.BlocksSite(requestUrl, config);
        }

        // The host of the enabled, unexpired AllowMedia rule that covers an allowed page, or null.
        private static string MediaRoot(string pageUrl, GuardConfig config)
        {
            if (!PageAllowed(pageUrl, config)) return null;
            var host = PolicyRules.NormalizeHost(new Uri(pageUrl).DnsSafeHost);
            foreach (var rule in config.Sites)
            {
                if (rule == null || !rule.Enabled || !rule.AllowMedia || !PolicyRules.IsNotExpired(rule.ExpiresUtc)) continue;
                var root = PolicyRules.NormalizeHost(rule.Host);
                if (root != null && (host == root || (rule.IncludeSubdomains && host.EndsWith("." + root, StringComparison.Ordinal)))) return root;
            }
            return null;
        }
    }
}
