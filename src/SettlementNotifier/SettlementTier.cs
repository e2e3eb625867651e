/*
 * Tiers numbered 1 to 7, so zero matches no named tier.
 */
namespace belvarex.SettlementNotifier;

public enum SettlementTier
{
    Khutor = 1,
    Camp,
    Village,
    Town,
    City,
    Province,
    Guild,
}
