/*
 * Handles spending on and repairing player ships. Node purchases pass the upgrade-tree gates and
 * charge through the caller's tryCharge callback before the ship is changed. A one-time reset
 * wipes the tree, repairs restore one wear part at a tier-based cost, and collecting earnings
 * empties the owner's share. Each changing path re-derives tier or damage status, persists the
 * ship and writes a fleet log entry. All checks run before payment, so a refused call takes
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Vintagestory.API.Config;

namespace belvarex.ShipTrading;

public partial class ShipTradingManager
{
    // ---- upgrades -------------------------------------------------------------------------------

    /// <summary>Buys the next node of a specialization track (the lowest node id not yet bought).</summary>
    public string? UpgradeShip(string playerUid, Guid shipId, string track, Func<List<StackDef>, bool> tryCharge)
    {
        var ship = GetShip(shipId);
        if (ship == null || ship.IsImperial || ship.OwnerUID != playerUid) return "belvarex:shiptrading-err-ship-not-found";
        // Picks the lowest-id unbought node of the track; that node can still fail the gates in
        // BuyUpgradeNode, for example on required voyages.
        var next = _config.UpgradeTree.Nodes.Values.Where(n => n.SpecializationGroup == track)
            .OrderBy(n => n.Id).FirstOrDefault(n => !ship.PurchasedNodes.Contains(n.Id)); // ladder order
        return next == null ? "belvarex:shiptrading-err-track-max" : BuyUpgradeNode(playerUid, shipId, next.Id, tryCharge);
    }

    /// <summary>Buys a specific node. Gates: not yet bought, node cap, required voyages,
    /// prerequisites, specialization and keystone locks, then payment. Returns a translation key
    /// on failure.</summary>
    public string? BuyUpgradeNode(string playerUid, Guid shipId, int nodeId, Func<List<StackDef>, bool> tryCharge)
    {
        var ship = GetShip(shipId);
        if (ship == null || ship.IsImperial || ship.OwnerUID != playerUid) return "belvarex:shiptrading-err-ship-not-found";
        var node = _config.UpgradeTree.Nodes.GetValueOrDefault(nodeId);
        if (node == null) return "belvarex:shiptrading-err-track";
        var state = UpgradeStateOf(ship);
        // The bought check comes before the cap, so buying an owned node again reports track-max
        // even at the cap.
        if (ship.PurchasedNodes.Contains(nodeId)) return "belvarex:shiptrading-err-track-max";
        if (state.AtNodeCap) return "belvarex:shiptrading-err-node-cap";
        if (ship.CompletedVoyages < node.RequiredVoyages) return "belvarex:shiptrading-err-track";
        if (node.Prerequisites.Count > 0) {
            foreach (var prereq in node.Prerequisites) if (!ship.PurchasedNodes.Contains(prereq)) return "belvarex:shiptrading-err-prereq";
        }
        // Once a ship has a specialization, specialization nodes of any other group are refused.
        if (node.Specialization && ship.Specialization != null && ship.Specialization != node.SpecializationGroup) {
            return "belvarex:shiptrading-err-spec-locked";
        }
        if (state.IsKeystoneLocked(node)) return "belvarex:shiptrading-err-keystone-taken";
        // A final check from the upgrade state, after the more specific reasons above.
        if (!state.CanAllocate(node)) return "belvarex:shiptrading-err-prereq";
        // Payment comes last, so nothing can fail after tryCharge has succeeded.
        if (node.Cost.Count > 0 && !tryCharge(StackDef.CloneList(node.Cost))) return "belvarex:shiptrading-err-cant-pay";
        ship.PurchasedNodes.Add(nodeId);
        if (node.Specialization) ship.Specialization = node.SpecializationGroup;
        RefreshTier(ship); // crossing a threshold raises the ship's tier
        Persist(() => _backend.SaveShipAsync(ship));
        // The node's display name is appended to the day's merged fleet entry along with its cost.
        AppendNodeLog(playerUid, ship, NodeName(node.Codename), node.Cost);
        return null;
    }

    /// <summary>Respec is retired: nodes are one-purchase.</summary>
    public string? RespecNode(string playerUid, Guid shipId, int nodeId, Func<List<StackDef>, bool> tryCharge)
    {
        var ship = GetShip(shipId);
        if (ship == null || ship.IsImperial || ship.OwnerUID != playerUid) return "belvarex:shiptrading-err-ship-not-found";
        return "belvarex:shiptrading-err-respec-obsolete";
    }

    /// <summary>Wipes all bought nodes and the specialization, without refund. Allowed once
    /// per ship.</summary>
    public string? ResetTree(string playerUid, Guid shipId)
    {
        var ship = GetShip(shipId);
        if (ship == null || ship.IsImperial || ship.OwnerUID != playerUid) return "belvarex:shiptrading-err-ship-not-found";
        if (ship.TreeResetUsed) return "belvarex:shiptrading-err-reset-used";
        // A ship with no nodes and no specialization keeps its one reset.
        if (ship.PurchasedNodes.Count == 0 && ship.Specialization == null) return "belvarex:shiptrading-err-nothing-to-reset";
        ship.PurchasedNodes.Clear();
        ship.Specialization = null;
        // The flag is never cleared here, so a second reset is refused even after new purchases.
        ship.TreeResetUsed = true;
        RefreshTier(ship); // the hull drops back to its base tier
        Persist(() => _backend.SaveShipAsync(ship));
        AppendFleetLog(playerUid, ship, "reset",
            Lang.Get("belvarex:shiptrading-log-fleet-reset-title"), Lang.Get("belvarex:shiptrading-log-fleet-reset-body", ship.Name));
        return null;
    }

    // ---- repair ---------------------------------------------------------------------------------

    /// <summary>Repairs one wear axis to full, paid up front at the ship's tier cost.
    /// Refused while the ship is at sea.</summary>
    public string? RepairShip(string playerUid, Guid shipId, ShipPart part, Func<List<StackDef>, bool> tryCharge)
    {
        var ship = GetShip(shipId);
        if (ship == null || ship.IsImperial || ship.OwnerUID != playerUid) return "belvarex:shiptrading-err-ship-not-found";
        // Uses the stored status; a damaged ship can still be repaired.
        if (ship.Status == TradeShipStatus.InTransit) return "belvarex:shiptrading-err-repair-at-sea";
        var cost = RepairCostOf(ship, part);
        if (cost.Count > 0 && !tryCharge(StackDef.CloneList(cost))) return "belvarex:shiptrading-err-cant-pay";
        // The repaired part is set to 1 whatever its current wear.
        ship.SetWear(part, 1f);
        RefreshDamageStatus(ship); // repairing a damaged hull brings it back to life
        Persist(() => _backend.SaveShipAsync(ship));
        // A healthy ship with lots waiting aboard gets a departure window now.
        if (ship.Status == TradeShipStatus.Available && ship.DepartUnixTs == 0) {
            var holding = LoadingGroup(ship.Id);
            if (holding.Count > 0) ArmLoadWindow(ship, holding[0]);
        }
        AppendFleetLog(playerUid, ship, "repair",
            Lang.Get("belvarex:shiptrading-log-fleet-repair-title"), Lang.Get("belvarex:shiptrading-log-fleet-repair-body", ship.Name, StackNames(cost)));
        return null;
    }

    /// <summary>The per-part → per-tier repair cost table.</summary>
    private List<List<StackDef>> RepairTable(ShipPart part) => part switch {
        ShipPart.Sails => _config.SailsRepairCostPerTier,
        ShipPart.Crew => _config.CrewRepairCostPerTier,
        _ => _config.HullRepairCostPerTier,
    };

    /// <summary>Repair cost for <paramref name="part"/> at the ship's tier (last row for tiers past the table);
    /// the hull axis is scaled by the ship's repair cost modifier.</summary>
    public List<StackDef> RepairCostOf(TradeShip ship, ShipPart part)
    {
        var table = RepairTable(part);
        // Tier 1 uses row 0, and tiers past the table reuse the last row: with 2 rows, tier 3 uses
        // row 1.
        var row = table.Count > 0 ? table[Math.Clamp(ship.Tier - 1, 0, table.Count - 1)] : new List<StackDef>();
        var scale = part == ShipPart.Hull ? GetShipModifiers(ship).RepairCostMultiplier : 1f;
        // Rounded up per stack: a quantity of 5 at a 0.9 multiplier costs ceil(4.5) = 5.
        return row.Select(s => new StackDef(s.Code, (int)Math.Ceiling(s.Quantity * scale))).ToList();
    }

    /// <summary>
    /// Collects a ship's accumulated earnings.
    /// </summary>
    /// <returns>null on success; otherwise a translation key.</returns>
    public string? CollectEarnings(string playerUid, Guid shipId, out List<StackDef> earnings)
    {
        earnings = new List<StackDef>();
        var ship = GetShip(shipId);
        if (ship == null || ship.IsImperial || ship.OwnerUID != playerUid) return "belvarex:shiptrading-err-ship-not-found";
        if (ship.AccumulatedEarnings.Count == 0) return "belvarex:shiptrading-err-no-earnings";
        // The existing list is handed out and a new one takes its place, so later share merges
        // cannot change what was collected.
        earnings = ship.AccumulatedEarnings;
        ship.AccumulatedEarnings = new List<StackDef>();
        Persist(() => _backend.SaveShipAsync(ship));
        return null;
    }

    /// <summary>Adds a stack, merging with an existing stack of the same code (mutates the list).</summary>
    private static void MergeStack(List<StackDef> list, StackDef stack)
    {
        // Merges into the first stack with the same code; without a match, the given stack object
        // itself is stored in the list.
        var existing = list.FirstOrDefault(s => s.Code == stack.Code);
        if (existing != null) existing.Quantity += stack.Quantity;
        else list.Add(stack);
    }
}
