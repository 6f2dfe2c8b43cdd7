/*
 * Names three companion states, Running, Started and Unavailable, as a plain enum.
 */
namespace StudyGuard
{
    public enum CompanionState { Running, Started, Unavailable }
}
