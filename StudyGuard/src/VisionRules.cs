/*
 * The guard's conditions for a cloud vision capture, read from a status snapshot, so a window
 * captures only when the agent would accept the picture: vision switched on, a registered parent,
 * a learning mode, no analysis running, fewer than 60 today and the 3-minute spacing passed.
 */
using System;
using System.Globalization;

namespace StudyGuard
{
    public static class VisionRules
    {
        public const int DailyLimit = 60;

        public static bool Ready(GuardSnapshot state, DateTime utcNow)
        {
            if (state == null || state.Config == null || !state.Config.CloudVisionEnabled || !state.ParentRegistered || !PolicyRules.IsLearningMode(state.Mode)) return false;
            // No vision status yet means nothing was submitted today.
            VisionStatus vision = state.Vision;
            if (vision == null) return true;
            if (vision.Busy || vision.UsedToday >= DailyLimit) return false;
            if (string.IsNullOrEmpty(vision.NextUtc)) return true;
            DateTime next;
            return DateTime.TryParse(vision.NextUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out next) && next.ToUniversalTime() <= utcNow.ToUniversalTime();
        }
    }
}
