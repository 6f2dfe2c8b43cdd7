/*
 * Merges a parent's chosen learning apps, study sites and study duration into a copy of the
 * current guard configuration. Candidates narrows a scan to apps that Kind recognises as meeting
 * or compiler tools, deduplicated and capped at 50. Apply adds any missing app and site rules,
 * records the duration, marks setup complete and validates the result. It throws rather than
 * return a partly applied config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StudyGuard
{
    public sealed class LearningSetupSelection
    {
        public List<InstalledApplication> Applications = new List<InstalledApplication>();
        public bool Gesp = true;
        public bool Luogu = true;
        /// <summary>
        /// Apply accepts only 1 to 720 or -1 and rejects any other value.
        /// </summary>
        public int Minutes = 45; // -1 = 长期有效，不限时长。
    }

    public static class LearningSetupPlan
    {
        public static string Kind(InstalledApplication app)
        {
            // Joins the lowercased name and exe file name, so a match in either counts. For
            // example, a null name with path C:\x\devcpp.exe gives " devcpp.exe", which is a
            // compiler.
            string text = ((app.Name ?? "") + " " + Path.GetFileName(app.ExePath ?? "")).ToLowerInvariant();
            if (text.Contains("腾讯会议") || text.Contains("wemeet") || text.Contains("tencent meeting")) return "meeting";
            if (text.Contains("dev-c++") || text.Contains("dev c++") || text.Contains("devcpp")) return "compiler";
            return "custom";
        }

        public static List<InstalledApplication> Candidates(ApplicationScan scan)
        {
            if (scan == null || scan.Applications == null) return new List<InstalledApplication>();
            // Null entries and custom apps are dropped before deduplication. Take(50) then caps
            // the list.
            return ApplicationCatalog.Deduplicate(scan.Applications.Where(a => a != null && Kind(a) != "custom")).Take(50).ToList();
        }

        public static GuardConfig Apply(GuardConfig latest, LearningSetupSelection selection)
        {
            if (latest == null || selection == null) throw new ArgumentException("请重新读取学习设置。");
            if (selection.Minutes != ClassDuration.Permanent && (selection.Minutes < 1 || selection.Minutes > 720))
                throw new ArgumentException("请选择有效的学习时长。");
            // A JSON round trip makes a deep copy, so latest stays untouched even if a later step
            // throws.
            GuardConfig config = JsonCodec.Deserialize<GuardConfig>(JsonCodec.Serialize(latest));
            config.Apps = config.Apps ?? new List<AppRule>();
            config.Sites = config.Sites ?? new List<SiteRule>();
            foreach (InstalledApplication app in selection.Applications ?? new List<InstalledApplication>())
            {
                // A single app whose path ParseExecutable rejects aborts the whole Apply; it is
                // not skipped.
                string path = app == null ? null : ApplicationCatalog.ParseExecutable(app.ExePath);
                if (path == null) throw new ArgumentException("学习软件需选择本机的主程序 .exe 文件。");
                // Paths are compared case-insensitively, so repeats are added once and an existing
                // rule keeps its name and kind.
                if (!config.Apps.Any(a => string.Equals(a.Path, path, StringComparison.OrdinalIgnoreCase)))
                {
                    string name = string.IsNullOrWhiteSpace(app.Name) ? Path.GetFileNameWithoutExtension(path) : app.Name.Trim();
                    // Long names are cut to their first 80 characters.
                    if (name.Length > 80) name = name.Substring(0, 80);
                    config.Apps.Add(new AppRule { Name = name, Path = path, Kind = Kind(app) });
                }
            }
            if (selection.Gesp) AddSite(config, "GESP OJ", "gespoj.com");
            // Both the bare and the www host are added, because AddSite matches whole hosts, not
            // subdomains.
            if (selection.Luogu) { AddSite(config, "洛谷", "luogu.com.cn"); AddSite(config, "洛谷（www）", "www.luogu.com.cn"); }
            config.LastStudyPermanent = selection.Minutes == ClassDuration.Permanent;
            // When the study time is permanent, LastStudyMinutes keeps its previous value.
            if (!config.LastStudyPermanent) config.LastStudyMinutes = selection.Minutes;
            config.LearningSetupComplete = true;
            string error = PolicyRules.ValidateConfig(config);
            if (error != null) throw new InvalidOperationException(error);
            return config;
        }

        private static void AddSite(GuardConfig config, string name, string host)
        {
            // Existing hosts are normalized before a case-insensitive comparison, and the constant
            // host is compared as given.
            if (!config.Sites.Any(s => string.Equals(PolicyRules.NormalizeHost(s.Host), host, StringComparison.OrdinalIgnoreCase)))
                config.Sites.Add(new SiteRule { Name = name, Host = host });
        }
    }
}
