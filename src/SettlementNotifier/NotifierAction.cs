/*
 * Actions on a settlement notifier: Break, which is zero, Edit or License.
 */
namespace belvarex.SettlementNotifier;

public enum NotifierAction
{
    Break,
    Edit,
    License,
}
