using System;
using System.Globalization;

namespace StudyGuard
{
    /// <summary>
    /// Reads the agent's health report. The agent refreshes it every loop (about 0.7 seconds plus
    /// the time enforcement takes), so an older report means the agent is stuck or gone.
    /// </summary>
    public static class HealthRules
    {
        private static readonly TimeSpan FreshFor = TimeSpan.FromSeconds(10);

        /// <summary>
        /// False for a missing report and for one without a readable LastCheckUtc, such as the
        /// agent's initial report before its first check.
        /// </summary>
        public static bool IsFresh(GuardHealth health, DateTime utcNow)
        {
            DateTime checkedUtc;
            if (health == null || string.IsNullOrEmpty(health.LastCheckUtc) ||
                !DateTime.TryParse(health.LastCheckUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out checkedUtc)) return false;
            var age = utcNow - checkedUtc.ToUniversalTime();
            return age >= -FreshFor && age <= FreshFor;
        }

        /// <summary>Short status text shown before the mode.</summary>
        public static string Label(GuardHealth health, DateTime utcNow)
        {
            if (!IsFresh(health, utcNow)) return "后台状态待确认";
            switch (health.Status)
            {
                case "test": return "测试后台";
                case "maintenance": return "后台维护中";
                case "degraded": return "守护异常";
                case "limited": return "守护范围受限";
                case "active": return "守护运行中";
                case "ready": return "守护已就绪";
                default: return "后台状态待确认";
            }
        }
    }
}
