namespace StudyGuard
{
    public static class ClassDuration
    {
        /// <summary>
        /// -1 stands for no time limit. Label tests for it before any arithmetic, so it never
        /// prints as negative minutes.
        /// </summary>
        public const int Permanent = -1;
        public static int[] Presets { get { return new[] { 30, 45, 60, 120, 180, 300, 720, Permanent }; } }
        public static string Label(int minutes)
        {
            if (minutes == Permanent) return "永久";
            if (minutes < 60) return minutes + " 分钟";
            // For example, 90 gives "1 小时 30 分钟" and 120 gives "2 小时".
            return (minutes / 60) + " 小时" + (minutes % 60 == 0 ? "" : " " + (minutes % 60) + " 分钟");
        }
    }
}
