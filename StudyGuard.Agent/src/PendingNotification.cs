namespace StudyGuard
{
    /// <summary>
    /// One event alert waiting in the engine's queue. Id is the event's own Id, so the outcome of
    /// the send can be written back onto that event.
    /// </summary>
    public sealed class PendingNotification
    {
        public string Id;
        public string Kind;
        public string OccurredAt;
        public string Target;
    }
}
