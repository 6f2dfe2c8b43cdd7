using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace StudyGuard
{
    public sealed class ClassroomCheck
    {
        public string Level;
        public string Name;
        public string Message;
    }

    public static class ClassroomChecks
    {
        public static List<ClassroomCheck> Inspect(GuardConfig config)
        {
            return Inspect(config, new string[0]);
        }

        /// <summary>
        /// Checks run against the stored configuration. An invalid or missing configuration returns
        /// a single error entry and skips every other check.
        /// </summary>
        public static List<ClassroomCheck> Inspect(GuardConfig config, IEnumerable<string> runningNetworkPaths)
        {
            var items = new List<ClassroomCheck>();
            if (config == null)
            {
                Add(items, "error", "设置", "无法读取家长设置");
                return items;
            }
            // Validate a deep clone rather than the live configuration.
            var rejection = PolicyRules.ValidateConfig(
                JsonCodec.Deserialize<GuardConfig>(JsonCodec.Serialize(config)), false);
            if (rejection != null)
            {
                Add(items, "error", "设置", rejection);
                return items;
            }
            foreach (var app in config.Apps.Where(a =>
                a.Enabled && PolicyRules.IsNotExpired(a.ExpiresUtc)))
            {
                try
                {
                    if (MonitorRules.BlocksApp(app.Path, config))
                        Add(items, "error", app.Name,
                            "该程序被已开启的分类限制阻止，请先核对监控事项。");
                    else
                    {
                        // The file is hashed on each check, and a hash mismatch is reported as an
                        // error instead of updating the stored fingerprint. Unreadable or missing
                        // files fall into the catch below.
                        using (var stream = File.OpenRead(app.Path))
                        using (var sha = SHA256.Create())
                        {
                            var actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                            var match = string.Equals(actual, app.Sha256, StringComparison.OrdinalIgnoreCase);
                            Add(items, match ? "ok" : "error", app.Name,
                                match ? "程序文件存在，指纹与家长批准时一致。" :
                                "程序已变化，请家长重新选择并确认，不自动信任新版。");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Add(items, "error", app.Name,
                        "程序无法读取：" + ex.GetType().Name + "。请重新选择实际程序。");
                }
            }
            foreach (var site in config.Sites.Where(s =>
                s.Enabled && PolicyRules.IsNotExpired(s.ExpiresUtc)))
                    Add(items, PolicyRules.IsSiteAllowed("https://" + site.Host + "/", config)
                            ? "ok" : "error", site.Name,
                        PolicyRules.IsSiteAllowed("https://" + site.Host + "/", config) ?
                            "域名规则允许；未测试网站登录、网络和课件依赖。" :
                            "域名与当前分类限制冲突，请家长核对。");
            // 在用网络组件：信任是按真实可执行文件添加的，而不是按菜单名。
            // 尚未允许的组件要说明出来，让家长添加那个实际程序。
            foreach (var path in (runningNetworkPaths ?? new string[0])
                .Where(NetworkTools.Recognized)
                .Distinct(StringComparer.OrdinalIgnoreCase))
                if (!config.Apps.Any(a => a.Enabled && PolicyRules.IsNotExpired(a.ExpiresUtc) &&
                    string.Equals(a.Path, path, StringComparison.OrdinalIgnoreCase)))
                    Add(items, "error", "网络组件：" + Path.GetFileName(path),
                        "此在用网络组件尚未获允许，开始学习可能影响联网。请在允许的软件中添加并核对该实际 EXE：" + path);
            foreach (var kind in new[] { "meeting", "compiler" })
                if (!config.Apps.Any(a => a.Enabled && PolicyRules.IsNotExpired(a.ExpiresUtc) &&
                                          a.Kind == kind))
                    Add(items, "warning", kind == "meeting" ? "会议应用" : "编程工具",
                        "没有关联此类应用；如果本节课需要使用，请先添加。");
            // An error is raised only when there are neither usable sites nor usable apps; having
            // either one is enough.
            if (!config.Sites.Any(s => s.Enabled &&
                                        PolicyRules.IsNotExpired(s.ExpiresUtc)))
                if (!config.Apps.Any(a => a.Enabled && PolicyRules.IsNotExpired(a.ExpiresUtc)))
                    Add(items, "error", "学习入口", "没有可用的学习网站或应用，请先添加。");
            Add(items, "warning", "真实课堂验证",
                "本检查不启动应用、不开摄像头。麦克风、共享屏幕、编译运行、网站登录需课前实际试用。");
            return items;
        }

        private static void Add(List<ClassroomCheck> items, string level, string name, string message)
        {
            items.Add(new ClassroomCheck { Level = level, Name = name, Message = message });
        }
    }
}
