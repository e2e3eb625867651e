/*
 * Plain view models that carry the trading screens' data: ships, orders, log entries, upgrade
 * nodes, and the AtlasViewData bundle that groups them with global tuning values. Most types only
 * hold properties. The logic sits in AtlasShipVm, which answers per-node questions from its
 * NodeAvailabilities map and checks costs against the player's inventory. A cost check runs
 * CanBuy, then CanAfford, then CountOwned, which counts either one collectible or a tag group over
 * the slots that ItemGroups.Slots returns. StatPreviewRow pairs a before and an after value for
 * one stat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using belvarex.ShipTrading;

namespace belvarex.ShipWidgets.Atlas;

/// <summary>
/// Per-ship view data. Hull, Sails, Crew and Condition default to 1.0, and the lists and the map
/// start empty rather than null, so a freshly built instance can be read without null checks.
/// </summary>
public class AtlasShipVm
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string OwnerName { get; set; } = "";
    public bool IsMine { get; set; }
    public bool IsImperial { get; set; }
    public int Tier { get; set; }
    public AtlasShipStatus Status { get; set; }
    public bool CanTakeLot { get; set; }
    public List<AtlasItemAmount> Rent { get; set; } = new();
    public int CompletedVoyages { get; set; }
    public string? Specialization { get; set; }
    public bool TreeResetUsed { get; set; }
    public float Hull { get; set; } = 1.0f;
    public float Sails { get; set; } = 1.0f;
    public float Crew { get; set; } = 1.0f;
    public List<int> PurchasedNodes { get; set; } = new();
    public int TierPoints { get; set; }
    public int PointsForNextTier { get; set; }

    // Combined condition for the map badge and list sorting.
    public float Condition { get; set; } = 1.0f;

    // Repair quotes, one entry per repairable part.
    public List<AtlasRepairCostVm> RepairCosts { get; set; } = new();

    public List<AtlasItemAmount> Earnings { get; set; } = new();

    // Node availability per upgrade node id.
    public Dictionary<int, NodeAvailabilityVm> NodeAvailabilities { get; set; } = new();

    /// <summary>
    /// A node id missing from NodeAvailabilities reads as false here and in the two checks below.
    /// An empty map therefore reports every node as not bought, not spec-locked and not unlocked.
    /// </summary>
    public bool IsNodeBought(int nodeId) =>
        NodeAvailabilities.TryGetValue(nodeId, out var a) && a.IsBought;

    public bool IsNodeSpecLocked(int nodeId) =>
        NodeAvailabilities.TryGetValue(nodeId, out var a) && a.IsSpecLocked;

    public bool IsNodeUnlocked(int nodeId) =>
        NodeAvailabilities.TryGetValue(nodeId, out var a) && a.IsUnlocked;

    /// Unlocked and affordable.
    public bool CanBuy(AtlasUpgradeNodeVm node, IPlayer? player) =>
        IsNodeUnlocked(node.Id) && CanAfford(node, player);

    /// <summary>
    /// The node overload only forwards the node's Cost list to the list overload.
    /// </summary>
    public bool CanAfford(AtlasUpgradeNodeVm node, IPlayer? player) => CanAfford(node.Cost, player);

    /// Whether the player's backpack covers a cost or a repair quote: every entry held in full. An
    /// empty list costs nothing and is always covered.
    public bool CanAfford(List<AtlasItemAmount> cost, IPlayer? player)
    {
        // A null player fails before the empty-cost shortcut, so even a free cost is not
        // affordable without a player.
        if (player == null) return false;
        if (cost.Count == 0) return true;
        foreach (var entry in cost)
        {
            // Zero or negative quantities are skipped rather than checked. Each entry is compared
            // on its own against the full count, so two entries for the same item are not added
            // together. Example: a cost of 5 copper and 0 rope passes with 5 copper held, and
            // fails with 4.
            if (entry.Quantity <= 0) continue;
            if (CountOwned(player, entry) < entry.Quantity)
                return false;
        }
        return true;
    }

    /// The repair quote for one repairable part, or null when none is listed.
    public List<AtlasItemAmount>? RepairCostOf(ShipPart part) =>
        RepairCosts.FirstOrDefault(c => c.Part == part)?.Cost;

    /// Counts a collectible across the player's item slots.
    public static int CountOwned(IPlayer player, CollectibleObject collectible)
    {
        int total = 0;
        // Sums the stack sizes of every matching stack across all slots that ItemGroups.Slots
        // yields for the player.
        foreach (var slot in ItemGroups.Slots(player))
        {
            var stack = slot.Itemstack;
            // Both the id and the item class must match, because an item and a block can carry the
            // same numeric id.
            if (stack.Collectible?.Id == collectible.Id && stack.Class == collectible.ItemClass)
                total += stack.StackSize;
        }
        return total;
    }

    /// Counts whatever an amount asks for — one collectible, or a tag group.
    public static int CountOwned(IPlayer player, AtlasItemAmount need)
    {
        // A code that ItemGroups.IsGroup does not recognise is counted as the single collectible
        // in need.Stack. A missing stack or collectible counts as zero, which makes any positive
        // quantity unaffordable.
        if (!ItemGroups.IsGroup(need.Code))
        {
            var unit = need.Stack?.Collectible;
            return unit == null ? 0 : CountOwned(player, unit);
        }

        // Group counting needs the world from the player's entity, so a player without an entity
        // counts zero of any group.
        var world = player.Entity?.World;
        return world == null ? 0 : ItemGroups.Count(world, need.Code, ItemGroups.Slots(player));
    }
}

/// <summary>
/// Flags for one upgrade node as stored in AtlasShipVm.NodeAvailabilities. The three flags are
/// independent booleans, and nothing here derives one from another.
/// </summary>
public class NodeAvailabilityVm
{
    public int NodeId { get; set; }
    public bool IsBought { get; set; }
    public bool IsSpecLocked { get; set; }
    public bool IsUnlocked { get; set; }
}

/// The repair cost for one part in trade goods.
public class AtlasRepairCostVm
{
    /// <summary>
    /// RepairCostOf returns the first entry whose Part matches, so later quotes for a repeated part
    /// are never used.
    /// </summary>
    public ShipPart Part { get; set; }
    public List<AtlasItemAmount> Cost { get; set; } = new();
}

/// <summary>
/// One voyage order as the screens show it. Nothing here checks the fields against each other, such
/// as LoadedUnits against LotUnits or the three timestamps against one another.
/// </summary>
public class AtlasOrderVm
{
    public Guid Id { get; set; }
    public string RouteName { get; set; } = "";
    public string ShipName { get; set; } = "";
    public int Tier { get; set; }
    public VoyagePolicy Policy { get; set; }
    public AtlasOrderStatus Status { get; set; }
    public List<AtlasItemAmount> Cargo { get; set; } = new();
    public List<AtlasItemAmount> Arriving { get; set; } = new();
    public long StartUnixTs { get; set; }
    public long EndUnixTs { get; set; }
    public long DepartUnixTs { get; set; }
    public bool Insured { get; set; }
    public string RouteId { get; set; } = "";
    public int LotUnits { get; set; }
    public int LoadedUnits { get; set; }
    public int LoadWindows { get; set; }
    public List<AtlasItemAmount> ExtraCargo { get; set; } = new();
    public bool WasBumped { get; set; }
}

public class AtlasLogEntryVm
{
    public long UnixTs { get; set; }
    public string RouteName { get; set; } = "";
    public string ShipName { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public ShipLogCategory Category { get; set; }
    public bool IsLoss { get; set; }
    public bool IsWreck { get; set; }
    public float LossRatio { get; set; }
    public bool Insured { get; set; }
}

/// <summary>Grid coordinates in the upgrade tree.</summary>
public class NodePositionVm
{
    public int X { get; set; }
    public int Y { get; set; }
}

/// <summary>
/// Describes a single upgrade node in the ship upgrade tree for client-side display and purchase.
/// </summary>
public class AtlasUpgradeNodeVm
{
    /// <summary>
    /// The key that AtlasShipVm's node checks look up in NodeAvailabilities.
    /// </summary>
    public int Id { get; set; }
    public string Codename { get; set; } = "";
    public int TierPoints { get; set; } = 1;
    public List<AtlasItemAmount> Cost { get; set; } = new();
    public int RequiredVoyages { get; set; }
    public List<int> Prerequisites { get; set; } = new();
    /// <summary>
    /// Unlike the lists, Position has no initializer, so it is null until it is set.
    /// </summary>
    public NodePositionVm Position { get; set; }
    public List<int> Connections { get; set; } = new();
    public bool Keystone { get; set; }
    public bool Specialization { get; set; }

    // Effect deltas
    public float DurationMultiplier { get; set; } = 1.0f;
    /// <summary>
    /// Multiplier fields start at 1.0, and additive fields start at 0 or false. A node that sets
    /// only some effects leaves the others at those identity values.
    /// </summary>
    public float PayoutMultiplier { get; set; } = 1.0f;
    public float RepairCostMultiplier { get; set; } = 1.0f;
    public float ConditionLossMultiplier { get; set; } = 1.0f;
    public float FailChanceDelta { get; set; }
    public float BreakdownChanceDelta { get; set; }
    public float RentIncomeMultiplier { get; set; } = 1.0f;
    public float MinFailChanceFloor { get; set; }
    public bool DisableBreakdown { get; set; }
    public bool DisableCrewFailReduction { get; set; }
    public int ExtraParallelOrders { get; set; }

    /// Hold slots added to the ship's base hold.
    public int HoldLots { get; set; }
    public string IconPath { get; set; } = "";

    /// The group a specialization node belongs to.
    public string SpecializationGroup { get; set; } = "";
}

/// One stat's value before and after a change, for preview display.
public readonly record struct StatPreviewRow(
    string LangKey,
    float Before,
    float After,
    bool LowerIsBetter,
    StatValueFormat Format)
{
    /// Whether Before → After moved this stat the way its name says it should.
    public bool IsImprovement => LowerIsBetter ? After < Before : After > Before;
}

/// <summary>
/// The whole payload for the trading screens. Its lists default to empty. MaxActiveOrders,
/// ImperialTax and BreakdownBaseChance carry non-zero defaults that stand until the payload sets
/// them.
/// </summary>
public class AtlasViewData
{
    public List<AtlasRouteVm> Routes { get; set; } = new();
    public List<AtlasShipVm> Ships { get; set; } = new();
    public List<AtlasOrderVm> Orders { get; set; } = new();
    public List<AtlasLogEntryVm> Log { get; set; } = new();
    public List<AtlasMarketPriceVm> MarketPrices { get; set; } = new();
    public int ActiveOrderCount { get; set; }
    public bool HasTradeDoc { get; set; }
    public int MaxActiveOrders { get; set; } = 1;
    public float ImperialTax { get; set; } = 0.15f;
    public string CurrencyCopper { get; set; } = "";
    public float InsuranceCostPercent { get; set; }
    public int MaxPurchasedNodes { get; set; }
    public float MinLoadFraction { get; set; }
    public int MaxLoadWindows { get; set; }
    public float ContractBonusPercent { get; set; }
    public List<AtlasUpgradeNodeVm> UpgradeNodes { get; set; } = new();
    public float OwnerSharePercent { get; set; }
    public int PointsForTier2 { get; set; }
    public int PointsForTier3 { get; set; }
    public List<Guid> TierUpShipIds { get; set; } = new();
    public List<AtlasPolicyVm> Policies { get; set; } = new();
    public float BreakdownBaseChance { get; set; } = 0.1f;
    public float WearFailScale { get; set; }
    public float WearBreakdownScale { get; set; }
}
