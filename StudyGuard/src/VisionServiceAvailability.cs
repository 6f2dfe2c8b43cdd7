/*
 * Lists the three availability states a vision service can report.
 */
namespace StudyGuard
{
    public enum VisionServiceAvailability
    {
        /// <summary>
        /// Being first, Unknown is zero, the default for unset values.
        /// </summary>
        Unknown,
        NotConfigured,
        Ready
    }
}
