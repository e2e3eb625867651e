/*
 * Actions on a settlement notifier: Break, which is zero, or Edit.
 */
namespace belvarex.SettlementNotifier;

public enum NotifierAction
{
    Break,
    Edit,
    License,
}
