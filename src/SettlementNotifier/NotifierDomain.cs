/*
 * Defines the value types behind notifier decisions: the acting player's flags, a block's binding
 * state, and a placement's inputs and result. NotifierBindings.Of turns a stored settlement id
 * plus the backend state into a NotifierBinding. NotifierPermissions.Can then combines that
 * binding with the action and the actor's flags to decide whether the act is allowed.
 * PlacementDecision's factory methods fill in Refusal as None for Bind and Unbound, so only Refuse
 * carries a reason.
 */
using System.Collections.Generic;

namespace belvarex.SettlementNotifier;

/// Who is acting on a notifier. Admins may do anything; creative players may license;
/// the settlement owner acts on bound blocks; the placer acts on unbound or dangling blocks.
public readonly record struct NotifierActor(bool IsAdmin, bool IsCreative, bool IsSettlementOwner, bool IsPlacer);

public static class NotifierPermissions
{
    public static bool Can(NotifierAction action, NotifierBinding binding, NotifierActor actor)
    {
        if (actor.IsAdmin) return true;
        // Creative players pass only for License. For any other action they fall through to the
        // binding rules like anyone else.
        if (action is NotifierAction.License && actor.IsCreative) return true;
        // Unknown reaches the default arm, so while the backend is not ready only admins, and
        // creative players licensing, can act.
        return binding switch
        {
            NotifierBinding.Bound => actor.IsSettlementOwner,
            NotifierBinding.Unbound or NotifierBinding.Dangling => actor.IsPlacer,
            _ => false,
        };
    }

    /// <summary>
    /// Any bound block allows claim interaction for everyone. Unbound blocks need the admin or
    /// placer flag.
    /// </summary>
    public static bool MayClaimInteract(bool isBound, bool isAdmin, bool isPlacer)
        => isAdmin || isPlacer || isBound;
}

/// A settlement the placer owns, and whether it already has a placed notifier.
public sealed record PlacementCandidate(NotifierSettlement Settlement, bool HasPlacement);

/// The inputs for a placement decision: the held stack, the backend state, the placer's
/// settlements and flags.
public sealed record PlacementInput(
    string HandVariant,
    bool BackendPresent,
    bool BackendReady,
    string? StackSettlementId,
    NotifierSettlement? StackSettlement,
    bool StackOwnedByPlayer,
    bool StackHasPlacement,
    IReadOnlyList<PlacementCandidate> Owned,
    bool IsPrivileged,
    bool IsCreative);

public enum PlacementKind { Bind, Unbound, Refuse }

/// The result of a placement decision: bind to a settlement, place unbound, or refuse.
public sealed record PlacementDecision(PlacementKind Kind, string? SettlementId, string Variant, PlacementRefusal Refusal)
{
    /// <summary>
    /// The settlement id may be null here, and nothing in this factory prevents a Bind without an
    /// id.
    /// </summary>
    public static PlacementDecision Bind(string? settlementId, string variant)
        => new(PlacementKind.Bind, settlementId, variant, PlacementRefusal.None);

    public static PlacementDecision Unbound(string variant)
        => new(PlacementKind.Unbound, null, variant, PlacementRefusal.None);

    public static PlacementDecision Refuse(string variant, PlacementRefusal why)
        => new(PlacementKind.Refuse, null, variant, why);
}

/// Whether a notifier is tied to a settlement.
public enum NotifierBinding { Unbound, Bound, Dangling, Unknown }

public static class NotifierBindings
{
    /// Empty ids or a missing backend read as Unbound; non-empty ids read as Unknown while
    /// the backend is not ready, then as Bound or Dangling.
    public static NotifierBinding Of(string? settlementId, bool backendPresent, bool backendReady, bool settlementKnown)
    {
        // The empty-id test comes first, so a block with no id reads as Unbound even while the
        // backend is not ready. Only a non-empty id with a ready backend can become Bound or
        // Dangling.
        if (string.IsNullOrEmpty(settlementId) || !backendPresent) return NotifierBinding.Unbound;
        if (!backendReady) return NotifierBinding.Unknown;
        return settlementKnown ? NotifierBinding.Bound : NotifierBinding.Dangling;
    }
}
