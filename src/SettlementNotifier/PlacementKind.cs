/*
 * How a placement is handled: Bind, Unbound, or Refuse; Bind is zero.
 */
namespace belvarex.SettlementNotifier;

public enum PlacementKind
{
    Bind,
    Unbound,
    Refuse,
}
