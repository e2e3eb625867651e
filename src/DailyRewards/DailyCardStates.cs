/*
 * Maps one calendar day to Claimed, Locked or Available from the player's claim flag, whether the
 * event is live and the attendance count. The checks run in that order, so a claim always wins.
 */
namespace belvarex.DailyRewards;

/// <summary>
/// The presentation state of one calendar day, derived from the player's own progress.
/// </summary>
/// <remarks>
/// A claimed day stays claimed. With no live event every unclaimed day is <see cref="DailyCardState.Locked"/>;
/// during an event a day is available once the player's attendance has reached it.
/// </remarks>
public static class DailyCardStates
{
    /// <summary>
    /// Resolves one day's state.
    /// </summary>
    /// <param name="dayIndex">One-based day within the event, as the page numbers it.</param>
    /// <param name="attendedDays">How many days the player has attended so far.</param>
    /// <param name="claimed">Whether the player has claimed this day.</param>
    /// <param name="eventActive">Whether an event is live right now.</param>
    public static DailyCardState Resolve(int dayIndex, int attendedDays, bool claimed, bool eventActive)
    {
        if (claimed) return DailyCardState.Claimed;
        if (!eventActive) return DailyCardState.Locked;
        // A day stays locked only while its number exceeds the attended count; every day up to
        // and including attendedDays is available.
        if (dayIndex > attendedDays) return DailyCardState.Locked;
        return DailyCardState.Available;
    }
}
