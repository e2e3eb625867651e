/*
 * Works out, as one gate value, why a node cannot be bought, and turns that gate into localized
 * text for the dimmed disk and its hover card. The checks run in a fixed priority, so when several
 * apply the player sees the first one.
 */
using System.Linq;
using Vintagestory.API.Config;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// Why a shipyard node can't be bought right now, in player terms, with a priority
/// order matching the gating checks. Shared by the dimmed disk and its hover card.
/// </summary>
internal static class ShipyardNodeReason
{
    /// <summary>
    /// Order matters. A bought node returns None before the read-only check, so even another
    /// player's ship shows no read-only reason on bought nodes. An unlocked node returns None
    /// before the keystone, spec, voyage and cap checks. Prerequisites is the fallback when nothing
    /// else explains the lock.
    /// </summary>
    public static ShipyardNodeGate Gate(
        AtlasShipVm ship,
        AtlasUpgradeNodeVm node,
        System.Collections.Generic.IReadOnlyList<AtlasUpgradeNodeVm> allNodes,
        bool readOnly)
    {
        if (ship.IsNodeBought(node.Id))
        {
            return ShipyardNodeGate.None;
        }

        // Both an explicit read-only view and a ship the player does not own produce the same
        // gate.
        if (readOnly || !ship.IsMine)
        {
            return ShipyardNodeGate.ReadOnly;
        }

        if (ship.IsNodeUnlocked(node.Id))
        {
            return ShipyardNodeGate.None;
        }

        // The keystone check comes before the spec lock, so that is the reason shown when both
        // apply.
        if (KeystoneTaken(ship, node, allNodes))
        {
            return ShipyardNodeGate.KeystoneTaken;
        }

        if (ship.IsNodeSpecLocked(node.Id))
        {
            return ShipyardNodeGate.SpecLocked;
        }

        if (ship.CompletedVoyages < node.RequiredVoyages)
        {
            return ShipyardNodeGate.Voyages;
        }

        if (AtNodeCap(ship))
        {
            return ShipyardNodeGate.NodeCap;
        }

        return ShipyardNodeGate.Prerequisites;
    }

    public static bool KeystoneTaken(AtlasShipVm ship, AtlasUpgradeNodeVm node, System.Collections.Generic.IReadOnlyList<AtlasUpgradeNodeVm> allNodes) =>
        node.Keystone && allNodes.Any(n => n.Keystone && ship.IsNodeBought(n.Id));

    /// <summary>
    /// Voyages passes completed and required counts to the format string, for example 2 of 5.
    /// Prerequisites, and any other value, falls to the generic locked text.
    /// </summary>
    public static string Text(ShipyardNodeGate gate, AtlasShipVm ship, AtlasUpgradeNodeVm node) => gate switch
    {
        ShipyardNodeGate.ReadOnly => Lang.Get("belvarex:shiptrading-gui-sy-readonly"),
        ShipyardNodeGate.KeystoneTaken => Lang.Get("belvarex:shiptrading-gui-sy-keystone-taken"),
        ShipyardNodeGate.SpecLocked => Lang.Get("belvarex:shiptrading-gui-sy-spec-locked"),
        ShipyardNodeGate.Voyages => Lang.Get("belvarex:shiptrading-gui-sy-req-voyages", ship.CompletedVoyages, node.RequiredVoyages),
        ShipyardNodeGate.NodeCap => Lang.Get("belvarex:shiptrading-err-node-cap"),
        _ => Lang.Get("belvarex:shiptrading-gui-sy-locked")
    };

    /// <summary>The disk's disabled message: the gating reason, else an unaffordable note; null when buyable.</summary>
    public static string? Disabled(AtlasShipVm ship, AtlasUpgradeNodeVm node, System.Collections.Generic.IReadOnlyList<AtlasUpgradeNodeVm> allNodes, bool readOnly, bool affordable)
    {
        // Gate outranks affordability, so a locked node never says "can't pay".
        ShipyardNodeGate gate = Gate(ship, node, allNodes, readOnly);
        if (gate != ShipyardNodeGate.None)
        {
            return Text(gate, ship, node);
        }

        // A bought node also returns None from Gate, and this stops it from being reported as
        // unaffordable.
        if (ship.IsNodeBought(node.Id))
        {
            return null;
        }

        return affordable ? null : Lang.Get("belvarex:shiptrading-err-cant-pay");
    }

    private static bool AtNodeCap(AtlasShipVm ship)
    {
        // A missing mod instance, missing data or a cap of 0 means there is no cap. With a cap of
        // 5, a ship holding 5 purchased nodes is at the cap.
        int cap = AtlasGuiModSystem.Instance?.Data?.MaxPurchasedNodes ?? 0;
        return cap > 0 && ship.PurchasedNodes.Count >= cap;
    }
}
