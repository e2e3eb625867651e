/*
 * Results of a GmPass attempt; Accepted is the zero value.
 */
namespace belvarex.GmPass;

public enum GmPassOutcome
{
    Accepted,
    WrongPassword,
    LockedOut,
    Policy,
    Mismatch,
    Throttled,
    Rejected
}
