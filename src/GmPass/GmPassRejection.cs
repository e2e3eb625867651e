/*
 * GmPass rejection reasons; None, the zero value, means not rejected.
 */
namespace belvarex.GmPass;

public enum GmPassRejection
{
    None,
    WrongPassword,
    Mismatch,
    Policy,
    Throttled,
    LockedOut,
    StaleNonce,
    Undecryptable
}
