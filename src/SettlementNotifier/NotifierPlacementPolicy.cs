/*
 * Turns a snapshot of placement facts into one decision for a notifier block (bind, place unbound,
 * or refuse), without touching the world. Decide checks, in order: the hand variant and backend,
 * backend readiness, any settlement the stack already names, creative mode, and finally the
 * player's owned settlements. Bind then maps the chosen settlement's type to a variant. Privileged
 * players get an unbound placement wherever others would be refused.
 */
using System;
using System.Linq;

namespace belvarex.SettlementNotifier;

/// <summary>
/// What a placement may bind to. The policy inputs — the entity, the player, the world state — stay
/// on the call site; what travels here is plain data, which is what makes every branch testable
/// without a host.
/// </summary>
public static class NotifierPlacementPolicy
{
    /// A player may hold many registered settlements, but the notifier models exactly one — so the
    /// free path takes the first whose notifier is still unbound.
    public static PlacementDecision Decide(PlacementInput i)
    {
        string hand = i.HandVariant;

        // Plain variants or a missing backend always place unbound, so nothing further down can
        // refuse them.
        if (!NotifierTiers.IsAutomatedVariant(hand) || !i.BackendPresent)
        {
            return PlacementDecision.Unbound(hand);
        }

        // Every refusal below goes through Fail, so a privileged player gets the block placed
        // unbound instead of refused.
        PlacementDecision Fail(PlacementRefusal why) => i.IsPrivileged
            ? PlacementDecision.Unbound(hand)
            : PlacementDecision.Refuse(hand, why);

        if (!i.BackendReady)
        {
            return Fail(PlacementRefusal.NotReady);
        }

        // A settlement id on the stack takes priority over the owned list, and such a stack binds
        // only to that settlement.
        if (!string.IsNullOrEmpty(i.StackSettlementId))
        {
            if (i.StackSettlement == null)
            {
                // The stack names a settlement that no longer exists; the block is placed unbound.
                return PlacementDecision.Unbound(hand);
            }

            if (!i.StackOwnedByPlayer)
            {
                return Fail(PlacementRefusal.NotOwner);
            }

            if (i.StackHasPlacement)
            {
                return Fail(PlacementRefusal.AlreadyPlaced);
            }

            return Bind(i.StackSettlement, Fail);
        }

        if (i.IsCreative)
        {
            return PlacementDecision.Unbound(hand);
        }

        // Example: owned settlements A (placed) and B (unplaced) give B. If every owned one is
        // placed, the result is an AlreadyPlaced refusal, and with none owned the block goes down
        // unbound.
        var free = i.Owned.FirstOrDefault(c => !c.HasPlacement);
        if (free == null)
        {
            return i.Owned.Count > 0 ? Fail(PlacementRefusal.AlreadyPlaced) : PlacementDecision.Unbound(hand);
        }

        return Bind(free.Settlement, Fail);
    }

    static PlacementDecision Bind(NotifierSettlement settlement, Func<PlacementRefusal, PlacementDecision> fail)
    {
        // A settlement type without an automated variant cannot be bound.
        string variant = NotifierTiers.VariantForSettlementType(settlement.Type);
        return variant != null
            ? PlacementDecision.Bind(settlement.Id, variant)
            : fail(PlacementRefusal.TypeNotAutomated);
    }

    /// True when placing should spend the hand stack. Survival spends it; creative does not, which
    /// is what keeps one item usable for many creative placements.
    public static bool ConsumesStack(bool creativeAtPlacement) => !creativeAtPlacement;
}
