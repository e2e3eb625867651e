/*
 * How the GmPass store was obtained on load, or Unavailable.
 */
namespace belvarex.GmPass;

public enum GmPassStoreStatus
{
    Loaded,
    Created,
    RecoveredFromBackup,
    Unavailable
}
