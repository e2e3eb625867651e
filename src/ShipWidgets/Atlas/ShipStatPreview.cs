/*
 * Computes the before-and-after stat rows for one candidate upgrade on a ship. Diff resolves the
 * ship's purchased ids to view-model nodes and folds them twice: once as they stand and once with
 * the candidate appended. It then compares every table stat, plus hold lots, parallel orders and
 * the two flags, between the two folds. Both folds go through ToNodeDef, which copies each node
 * into the engine's node shape using the shared stat table. FormatValue turns a row's numbers into
 * display text according to the format chosen for each stat.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using belvarex.ShipTrading;

namespace belvarex.ShipWidgets.Atlas;

/// <summary>
/// Before / after of one hypothetical pick, computed the way the server will compute it: buying unions
/// nodes and codenames and resolves the pact once, so the candidate is folded into the SAME union as
/// the held nodes — folding the pick alone would get pact overlaps* (and gated +3 hold lots) wrong.
///
/// Kept free of GUI types on purpose: this is the one piece of the browser a test can pin (±points,
/// codenames, pacts), so every number and every exclusion lives here and the widget only paints rows.
///
/// * A codename held by a live pact partner contributes nothing; the most potent survivor wins.
/// </summary>
public static class ShipStatPreview
{
    /// <summary>Floating-point noise floor: a pick that changes nothing reads as +0.0%.</summary>
    public const float Epsilon = 0.0005f;

    /// <summary>
    /// Every row this pick would MOVE — an exclusive pick and its sibling arm share stats, so that is
    /// what "alters the same stats" means. Flags that flip resolve as rows too.
    /// </summary>
    public static List<StatPreviewRow> Diff(
        AtlasShipVm ship, AtlasUpgradeNodeVm candidate, IReadOnlyList<AtlasUpgradeNodeVm> allNodes)
    {
        // Purchased ids with no matching node in allNodes are dropped rather than throwing, and a
        // repeated id puts the same node in the list twice before it is handed to Fold.
        var owned = ship.PurchasedNodes
            .Select(id => allNodes.FirstOrDefault(n => n.Id == id))
            .Where(n => n != null)
            .Select(n => n!)
            .ToList();

        var before = Fold(owned);
        // An already-bought candidate reuses the before fold, so every comparison below falls
        // under Epsilon and the method returns an empty list.
        var after = ship.IsNodeBought(candidate.Id) ? before : Fold(owned.Append(candidate));

        var rows = new List<StatPreviewRow>();
        foreach (var stat in ShipStats.All)
        {
            var b = stat.ReadTotal(before);
            var a = stat.ReadTotal(after);
            // Example: a total moving from 1.1000 to 1.1003 differs by 0.0003 and draws no row,
            // while 1.10 to 1.15 differs by 0.05 and does.
            if (Math.Abs(a - b) < Epsilon)
            {
                continue;
            }

            rows.Add(new StatPreviewRow(stat.LangKey, b, a, stat.LowerIsBetter, FormatOf(stat)));
        }

        // The non-table values always follow the table rows in this fixed order, and the flags are
        // compared as 1 or 0 so that a flip is a difference of exactly 1.
        Add(rows, "belvarex:shiptrading-stat-holdlots", before.HoldLots, after.HoldLots, lowerIsBetter: false, StatValueFormat.Count);
        Add(rows, "belvarex:shiptrading-stat-parallel", before.ExtraParallelOrders, after.ExtraParallelOrders, lowerIsBetter: false, StatValueFormat.Count);
        Add(rows, "belvarex:shiptrading-stat-nobreakdown", Flag(before.DisableBreakdown), Flag(after.DisableBreakdown), lowerIsBetter: false, StatValueFormat.Flag);
        Add(rows, "belvarex:shiptrading-stat-nocrewfail", Flag(before.DisableCrewFailReduction), Flag(after.DisableCrewFailReduction), lowerIsBetter: true, StatValueFormat.Flag);

        return rows;
    }

    /// <summary>The codename/pact/parallel/dependency resolution the server runs, over the view model's
    /// node shape — which is why the client's preview can never disagree with the granted ship.</summary>
    public static ShipModifiers Fold(IEnumerable<AtlasUpgradeNodeVm> nodes) =>
        ShipModifiers.From(nodes.Select(ToNodeDef));

    /// <summary>
    /// Points always carries a sign and uses a Unicode minus, so 0.05 reads "+5%", −0.05 reads
    /// "−5%" and 0 reads "+0%". Percent 0.125 reads "12.5%", Multiplier 1.1 reads "×1.10" and Count
    /// rounds to a whole number. Every other format, Flag included, shows a tick above 0.5 and a
    /// dash otherwise.
    /// </summary>
    public static string FormatValue(StatValueFormat format, float value) => format switch
    {
        // Crew-fail, tolerance, draw, wear-SPEED and hold-time are ADDITIVE points: a held Improved +40%
        // crew-fail must not read as "×0.14" (≡ a 1.4× worsening), and neither must a -5% wear-speed pick
        // read as "×0.95" — a WEAR reduction is BELVAREX.md's headline trade-off, so it has to read in
        // points like the crew-fail does. (The payout-side wear curve is separate and still ×0.65; only
        // the client's own dock-wear speed is points.)
        StatValueFormat.Points => (value >= 0 ? "+" : "−") + (Math.Abs(value) * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%",
        StatValueFormat.Percent => (value * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%",
        StatValueFormat.Multiplier => "×" + value.ToString("0.00", CultureInfo.InvariantCulture),
        StatValueFormat.Count => value.ToString("0", CultureInfo.InvariantCulture),
        _ => value > 0.5f ? "✔" : "—",
    };

    /// <summary>A candidate that leaves a stat where it was draws no row for it at all.</summary>
    private static void Add(
        List<StatPreviewRow> rows, string langKey, float before, float after, bool lowerIsBetter, StatValueFormat format)
    {
        if (Math.Abs(after - before) < Epsilon)
        {
            return;
        }

        rows.Add(new StatPreviewRow(langKey, before, after, lowerIsBetter, format));
    }

    private static float Flag(bool value) => value ? 1f : 0f;

    /// <summary>
    /// Multiplicative stats show as multipliers and Max stats as percentages, and every other fold
    /// falls back to signed points.
    /// </summary>
    private static StatValueFormat FormatOf(ShipStat stat) => stat.Fold switch
    {
        StatFold.Multiplicative => StatValueFormat.Multiplier,
        StatFold.Max => StatValueFormat.Percent,
        _ => StatValueFormat.Points,
    };

    /// <summary>View model → engine node, through the SAME stat table the fold and the ledger writer
    /// read, so a stat added there is in the preview with nothing added here.</summary>
    private static UpgradeNodeDef ToNodeDef(AtlasUpgradeNodeVm vm)
    {
        // Fields outside the stat table are copied directly, and the loop then moves each table
        // stat's value from the view model onto the definition.
        var def = new UpgradeNodeDef
        {
            Id = vm.Id,
            Codename = vm.Codename,
            SpecializationGroup = vm.SpecializationGroup,
            DisableBreakdown = vm.DisableBreakdown,
            DisableCrewFailReduction = vm.DisableCrewFailReduction,
            ExtraParallelOrders = vm.ExtraParallelOrders,
            HoldLots = vm.HoldLots,
        };
        foreach (var stat in ShipStats.All)
        {
            stat.WriteNode(def, stat.ReadVm(vm));
        }

        return def;
    }
}
