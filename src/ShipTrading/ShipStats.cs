/*
 * Lists the eight stats and offers two copies driven by that list: node definition to DTO, then
 * DTO to view model. Each copy walks All in order, reads through one stat's getter and writes
 * through the matching setter. It returns the target it was given, so the copy can be used inline
 * or chained.
 */
using System.Collections.Generic;
using belvarex.ShipWidgets.Atlas;

namespace belvarex.ShipTrading;

/// <summary>
/// Every modifier an upgrade node can carry. Name it once and every mirror in the system answers
/// to it: ShipModifiers, the node definition, its DTO and the Atlas view model are the four places
/// each stat is repeated.
/// </summary>
public static class ShipStats
{
    /// <summary>
    /// The order here is the order every loop visits the stats. Fail and breakdown add, the five
    /// multipliers multiply, and failfloor keeps the largest value, so its Neutral is 0.
    /// LowerIsBetter is false only for payout and rentincome. Each Id also feeds LangKey, so ids
    /// should stay unique.
    /// </summary>
    public static readonly IReadOnlyList<ShipStat> All =
    [
        new("fail", StatFold.Additive,
            n => n.FailChanceDelta, (n, v) => n.FailChanceDelta = v,
            d => d.FailChanceDelta, (d, v) => d.FailChanceDelta = v,
            w => w.FailChanceDelta, (w, v) => w.FailChanceDelta = v,
            m => m.FailChanceDelta, (m, v) => m.FailChanceDelta = v,
            LowerIsBetter: true),

        new("breakdown", StatFold.Additive,
            n => n.BreakdownChanceDelta, (n, v) => n.BreakdownChanceDelta = v,
            d => d.BreakdownChanceDelta, (d, v) => d.BreakdownChanceDelta = v,
            w => w.BreakdownChanceDelta, (w, v) => w.BreakdownChanceDelta = v,
            m => m.BreakdownChanceDelta, (m, v) => m.BreakdownChanceDelta = v,
            LowerIsBetter: true),

        new("duration", StatFold.Multiplicative,
            n => n.DurationMultiplier, (n, v) => n.DurationMultiplier = v,
            d => d.DurationMultiplier, (d, v) => d.DurationMultiplier = v,
            w => w.DurationMultiplier, (w, v) => w.DurationMultiplier = v,
            m => m.DurationMultiplier, (m, v) => m.DurationMultiplier = v,
            LowerIsBetter: true),

        new("payout", StatFold.Multiplicative,
            n => n.PayoutMultiplier, (n, v) => n.PayoutMultiplier = v,
            d => d.PayoutMultiplier, (d, v) => d.PayoutMultiplier = v,
            w => w.PayoutMultiplier, (w, v) => w.PayoutMultiplier = v,
            m => m.PayoutMultiplier, (m, v) => m.PayoutMultiplier = v,
            LowerIsBetter: false),

        new("repair", StatFold.Multiplicative,
            n => n.RepairCostMultiplier, (n, v) => n.RepairCostMultiplier = v,
            d => d.RepairCostMultiplier, (d, v) => d.RepairCostMultiplier = v,
            w => w.RepairCostMultiplier, (w, v) => w.RepairCostMultiplier = v,
            m => m.RepairCostMultiplier, (m, v) => m.RepairCostMultiplier = v,
            LowerIsBetter: true),

        new("condition", StatFold.Multiplicative,
            n => n.ConditionLossMultiplier, (n, v) => n.ConditionLossMultiplier = v,
            d => d.ConditionLossMultiplier, (d, v) => d.ConditionLossMultiplier = v,
            w => w.ConditionLossMultiplier, (w, v) => w.ConditionLossMultiplier = v,
            m => m.ConditionLossMultiplier, (m, v) => m.ConditionLossMultiplier = v,
            LowerIsBetter: true),

        new("rentincome", StatFold.Multiplicative,
            n => n.RentIncomeMultiplier, (n, v) => n.RentIncomeMultiplier = v,
            d => d.RentIncomeMultiplier, (d, v) => d.RentIncomeMultiplier = v,
            w => w.RentIncomeMultiplier, (w, v) => w.RentIncomeMultiplier = v,
            m => m.RentIncomeMultiplier, (m, v) => m.RentIncomeMultiplier = v,
            LowerIsBetter: false),

        new("failfloor", StatFold.Max,
            n => n.MinFailChanceFloor, (n, v) => n.MinFailChanceFloor = v,
            d => d.MinFailChanceFloor, (d, v) => d.MinFailChanceFloor = v,
            w => w.MinFailChanceFloor, (w, v) => w.MinFailChanceFloor = v,
            m => m.MinFailChanceFloor, (m, v) => m.MinFailChanceFloor = v,
            LowerIsBetter: true),
    ];

    /// <summary>
    /// Writes every stat from the definition onto the given DTO in place and returns that same DTO.
    /// Fields not covered by All are left as they were.
    /// </summary>
    public static NodeDefDto CopyStats(UpgradeNodeDef from, NodeDefDto to)
    {
        foreach (var s in All) s.WriteDto(to, s.Read(from));
        return to;
    }

    /// <summary>
    /// The same walk one step further, from DTO to view model. No overload here copies a definition
    /// straight to a view model, so that takes both calls in turn.
    /// </summary>
    public static AtlasUpgradeNodeVm CopyStats(NodeDefDto from, AtlasUpgradeNodeVm to)
    {
        // Values are copied as they are, with no fold or Neutral applied: a DTO stat of 1.5
        // becomes 1.5 on the view model.
        foreach (var s in All) s.WriteVm(to, s.ReadDto(from));
        return to;
    }
}
