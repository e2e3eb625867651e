/*
 * Folds a list of upgrade nodes into one ShipModifiers, dropping null nodes first. Each stat from
 * ShipStats.All starts at its neutral value, applies every node's reading in order, then writes
 * its total back. The parallel-order and hold-lot counts are summed outside the stat loop, and
 * breakdowns are disabled if any node says so.
 */
using System.Collections.Generic;
using System.Linq;

namespace belvarex.ShipTrading;

/// <summary>
/// The summed gameplay numbers a cargo ship reads: each registered stat folds across the
/// upgrade nodes from its neutral value; parallel orders and hold lots sum, and any node may
/// disable breakdowns.
/// </summary>
public class ShipModifiers
{
    public float FailChanceDelta { get; set; }
    public float BreakdownChanceDelta { get; set; }
    public float MinFailChanceFloor { get; set; }
    public bool DisableBreakdown { get; set; }
    public bool DisableCrewFailReduction { get; set; }
    public int ExtraParallelOrders { get; set; }
    public int HoldLots { get; set; }
    public float DurationMultiplier { get; set; } = 1.0f;
    public float PayoutMultiplier { get; set; } = 1.0f;
    public float RepairCostMultiplier { get; set; } = 1.0f;
    public float ConditionLossMultiplier { get; set; } = 1.0f;
    public float RentIncomeMultiplier { get; set; } = 1.0f;

    /// <summary>
    /// Folds the given nodes into one set of modifiers; any node disabling crew fail reduction
    /// vetoes the crew tree's fail-chance cuts.
    /// </summary>
    public static ShipModifiers From(IEnumerable<UpgradeNodeDef> nodes)
    {
        ShipModifiers result = new ShipModifiers();
        List<UpgradeNodeDef> all = nodes.Where(n => n != null).Select(n => n!).ToList();
        // The veto is decided over all nodes before folding, so a vetoing node also cuts crew fail
        // reductions from nodes listed before it.
        bool vetoCrewFail = all.Any(n => n.DisableCrewFailReduction);
        result.DisableCrewFailReduction = vetoCrewFail;
        foreach (ShipStat stat in ShipStats.All)
        {
            // With no nodes, every stat keeps its neutral value.
            float total = stat.Neutral;
            foreach (UpgradeNodeDef node in all)
            {
                if (Vetoed(stat, node, vetoCrewFail))
                {
                    continue;
                }

                total = stat.Apply(total, stat.Read(node));
            }

            stat.WriteTotal(result, total);
        }

        foreach (UpgradeNodeDef node in all)
        {
            result.ExtraParallelOrders += node.ExtraParallelOrders;
            result.HoldLots += node.HoldLots;
            if (node.DisableBreakdown)
            {
                result.DisableBreakdown = true;
            }

        }

        return result;
    }

    /// <summary>
    /// With the crew veto in force, crew-tree nodes that lower the fail chance are skipped.
    /// </summary>
    private static bool Vetoed(ShipStat stat, UpgradeNodeDef node, bool vetoCrewFail)
    {
        // Only negative fail-chance deltas from crew-group nodes, on the stat with id fail, are
        // skipped. Crew nodes that raise the fail chance still apply, as do nodes from other
        // groups.
        return vetoCrewFail
            && stat.Id == "fail"
            && node.SpecializationGroup == "crew"
            && node.FailChanceDelta < 0.0f;
    }
}
