/*
 * Granted is the default zero value; the other four are refusal reasons.
 */
namespace belvarex.DailyRewards;

// Outcome of a claim attempt (accepted or rejected)
public enum DailyClaimStatus
{
    Granted,
    AlreadyClaimed,
    NotUnlocked,
    EventClosed,
    Unavailable,
}
