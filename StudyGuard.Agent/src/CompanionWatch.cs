namespace StudyGuard
{
    /// <summary>
    /// Tells a restart of the tray companion apart from its first start: only a launch after the
    /// companion was already seen in the same session counts as a restart.
    /// </summary>
    public sealed class CompanionWatch
    {
        private int session = -1;
        private bool seen;

        public bool Observe(int session, CompanionState state)
        {
            // A new session starts over, so the first launch there is not reported.
            if (session != this.session)
            {
                this.session = session;
                seen = false;
            }
            bool restarted = seen && state == CompanionState.Started;
            // Unavailable forgets the companion, so a later launch is a first start again.
            seen = state != CompanionState.Unavailable;
            return restarted;
        }
    }
}
