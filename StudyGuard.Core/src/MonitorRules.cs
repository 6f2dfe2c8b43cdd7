using System;
using System.Collections.Generic;
using System.Linq;

namespace StudyGuard
{
    /// <summary>
    /// The restriction categories a parent switches on under "设置 → 限制内容": video, games and AI
    /// tools (GuardConfig.MonitorVideo / MonitorGames / MonitorAI). A site or app in a category
    /// that is switched on is refused even when a learning rule allows it. Categories are "video",
    /// "games" and "ai"; null means uncategorised.
    /// </summary>
    public static class MonitorRules
    {
        private const string Video = "video", Games = "games", AI = "ai";

        // A host matches a listed domain itself or any subdomain of it.
        private static readonly Dictionary<string, string[]> SiteCategories = new Dictionary<string, string[]>
        {
            { Video, new[] { "bilibili.com", "b23.tv", "youku.com", "iqiyi.com", "v.qq.com", "mgtv.com", "douyin.com", "kuaishou.com", "ixigua.com",
                "huya.com", "douyu.com", "youtube.com", "youtu.be", "tiktok.com", "netflix.com", "vimeo.com", "twitch.tv" } },
            { Games, new[] { "4399.com", "7k7k.com", "game.qq.com", "wegame.com.cn", "steampowered.com", "steamcommunity.com", "epicgames.com",
                "minecraft.net", "roblox.com", "poki.com", "miniclip.com", "mihoyo.com", "hoyoverse.com", "battle.net", "taptap.cn", "crazygames.com" } },
            { AI, new[] { "openai.com", "chatgpt.com", "claude.ai", "anthropic.com", "gemini.google.com", "copilot.microsoft.com", "perplexity.ai",
                "poe.com", "character.ai", "deepseek.com", "kimi.com", "kimi.moonshot.cn", "doubao.com", "yiyan.baidu.com", "tongyi.aliyun.com",
                "chatglm.cn", "yuanbao.tencent.com", "xinghuo.xfyun.cn" } }
        };

        // Executable file names without ".exe", lower case.
        private static readonly Dictionary<string, string[]> AppCategories = new Dictionary<string, string[]>
        {
            { Video, new[] { "bilibili", "哔哩哔哩", "qyclient", "qiyiclient", "youkudesktop", "qqlive", "tencentvideo", "douyin", "kuaishou",
                "potplayer", "potplayermini", "potplayermini64", "vlc", "kmplayer", "mgtv", "huyaclient", "douyutool" } },
            { Games, new[] { "steam", "steamwebhelper", "epicgameslauncher", "wegame", "battle.net", "minecraft", "minecraftlauncher", "hmcl",
                "robloxplayerbeta", "yuanshen", "genshinimpact", "leagueclient", "league of legends", "4399game", "taptap" } },
            { AI, new[] { "chatgpt", "claude", "copilot", "doubao", "kimi", "deepseek", "yuanbao", "tongyi", "wenxin", "ollama", "lm studio" } }
        };

        // Words looked for in an app's display name.
        private static readonly Dictionary<string, string[]> NameWords = new Dictionary<string, string[]>
        {
            { Video, new[] { "bilibili", "哔哩哔哩", "爱奇艺", "优酷", "腾讯视频", "芒果tv", "抖音", "快手", "西瓜视频", "youtube", "potplayer", "vlc" } },
            { Games, new[] { "steam", "wegame", "epic games", "原神", "我的世界", "minecraft", "roblox", "英雄联盟", "王者荣耀", "4399", "taptap" } },
            { AI, new[] { "chatgpt", "claude", "copilot", "豆包", "kimi", "deepseek", "元宝", "通义", "文心", "ollama" } }
        };

        public static bool BlocksSite(string url, GuardConfig config)
        {
            Uri uri;
            if (config == null || string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)) return false;
            return On(ClassifySite(uri.Host), config);
        }

        public static bool BlocksApp(string path, GuardConfig config)
        {
            return config != null && On(ClassifyApp(path), config);
        }

        public static bool BlocksApp(string path, string name, GuardConfig config)
        {
            return config != null && (On(ClassifyApp(path), config) || On(ClassifyName(name), config));
        }

        public static string ClassifySite(string host)
        {
            host = PolicyRules.NormalizeHost(host);
            if (host == null) return null;
            foreach (var pair in SiteCategories)
                if (pair.Value.Any(d => host == d || host.EndsWith("." + d, StringComparison.Ordinal))) return pair.Key;
            return null;
        }

        /// <summary>
        /// Looks at the executable's file name; the path is split on both separators so a Windows
        /// path gives the same answer everywhere.
        /// </summary>
        public static string ClassifyApp(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            var name = path.Trim().Substring(path.Trim().LastIndexOfAny(new[] { '\\', '/' }) + 1).ToLowerInvariant();
            if (name.EndsWith(".exe", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 4);
            foreach (var pair in AppCategories)
                if (pair.Value.Contains(name)) return pair.Key;
            return null;
        }

        public static string ClassifyApp(AppRule rule)
        {
            return rule == null ? null : ClassifyApp(rule.Path) ?? ClassifyName(rule.Name);
        }

        public static string Label(string category)
        {
            switch (category)
            {
                case Video: return "视频";
                case Games: return "游戏";
                case AI: return "AI 工具";
                default: return "";
            }
        }

        /// <summary>
        /// Category of a recorded event that carries none: blocked_site events name the host (or
        /// URL) in Target, blocked_app events the exe name in Target and the full path in Detail.
        /// </summary>
        public static string EventCategory(GuardEvent e)
        {
            if (e == null || string.IsNullOrWhiteSpace(e.Target)) return null;
            if (e.Kind == "blocked_site")
            {
                Uri uri;
                return ClassifySite(Uri.TryCreate(e.Target, UriKind.Absolute, out uri) ? uri.Host : e.Target);
            }
            if (e.Kind == "blocked_app") return ClassifyApp(e.Target) ?? ClassifyApp(e.Detail);
            return null;
        }

        private static string ClassifyName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            var text = name.ToLowerInvariant();
            foreach (var pair in NameWords)
                if (pair.Value.Any(w => text.Contains(w))) return pair.Key;
            return null;
        }

        private static bool On(string category, GuardConfig config)
        {
            return (category == Video && config.MonitorVideo) || (category == Games && config.MonitorGames) || (category == AI && config.MonitorAI);
        }
    }
}
