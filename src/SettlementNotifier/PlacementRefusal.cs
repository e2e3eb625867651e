/*
 * Why a placement is refused; None, the zero value, means not refused.
 */
namespace belvarex.SettlementNotifier;

public enum PlacementRefusal
{
    None,
    NoSettlement,
    NotOwner,
    AlreadyPlaced,
    TypeNotAutomated,
    NotReady,
    TooClose,
}
