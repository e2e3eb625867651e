/*
 * GmPass modes, with Off as the default zero value.
 */
namespace belvarex.GmPass;

public enum GmPassMode
{
    Off,
    Enroll,
    Unlock,
    LockedOut,
    Rotate
}
