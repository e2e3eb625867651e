/*
 * Result of INotifierBackend.RegisterPlacementAsync; Registered is the zero value.
 */
namespace belvarex.SettlementNotifier;

public enum NotifierPlacementResult
{
    Registered,
    AlreadyPlaced,
    UnknownSettlement,
    Failed,
}
