/*
 * Notifier binding state to a settlement; Unbound is the zero value.
 */
namespace belvarex.SettlementNotifier;

public enum NotifierBinding
{
    Unbound,
    Bound,
    Dangling,
    Unknown,
}
