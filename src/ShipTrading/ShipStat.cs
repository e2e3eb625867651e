/*
 * Describes one upgrade stat: how values combine, plus a getter and setter for each of four record
 * kinds. Callers can then move or fold a value without naming its property.
 */
using System;
using belvarex.ShipWidgets.Atlas;

namespace belvarex.ShipTrading;

public sealed record ShipStat(
    string Id,
    StatFold Fold,
    Func<UpgradeNodeDef, float> Read,
    Action<UpgradeNodeDef, float> WriteNode,
    Func<NodeDefDto, float> ReadDto,
    Action<NodeDefDto, float> WriteDto,
    Func<AtlasUpgradeNodeVm, float> ReadVm,
    Action<AtlasUpgradeNodeVm, float> WriteVm,
    Func<ShipModifiers, float> ReadTotal,
    Action<ShipModifiers, float> WriteTotal,
    bool LowerIsBetter)
{
    /// <summary>0 for additives, 1 for multipliers — the value that changes the fold nothing</summary>
    public float Neutral => Fold == StatFold.Multiplicative ? 1f : 0f;

    public string LangKey => "belvarex:shiptrading-stat-" + Id;

    /// <summary>
    /// Folds one value into a running total. A fold outside the three cases returns the total
    /// unchanged. For example, Multiplicative 1.2 with 0.9 gives 1.08, and Max 0.05 with 0.02 keeps
    /// 0.05.
    /// </summary>
    public float Apply(float total, float value) => Fold switch
    {
        StatFold.Additive       => total + value,
        StatFold.Multiplicative => total * value,
        StatFold.Max            => Math.Max(total, value),
        _                       => total,
    };
}
