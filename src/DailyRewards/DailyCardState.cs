/*
 * Locked is the zero value, so an uninitialised card reads as locked.
 */
namespace belvarex.DailyRewards;

// Display state of one day card
public enum DailyCardState
{
    Locked,
    Available,
    Claimed,
}
