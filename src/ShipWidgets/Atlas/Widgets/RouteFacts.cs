/*
 * Derives the figures the route view shows for one route. These are reliability, taxed hourly
 * payout, per-policy and per-ship failure odds, insurance premiums and eligible ships. Every
 * method reads an AtlasRouteVm together with the shared AtlasViewData and holds no state of its
 * own. Market prices are looked up by matching both the route's port and each input's resource
 * code. Failure chances are clamped to 5–95% before they are shown as percentages.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using Gui.Widgets.Basic;
using Gui.Rendering.Text;
using belvarex.ShipTrading;

namespace belvarex.ShipWidgets.Atlas.Widgets;

// Read-only analysis of a single route against the merchant's current ship, crew,
// port, and imperial economy.
internal static class RouteFacts
{
    /// <summary>
    /// Because the fail chance is clamped first, the result stays within 5..95; a BaseFailChance of
    /// 0.2 gives 80.
    /// </summary>
    internal static int Reliability(AtlasRouteVm route)
        => (int)Math.Round((1f - Math.Clamp(route.BaseFailChance, 0.05f, 0.95f)) * 100f);

    internal static int PayoutPerHour(AtlasRouteVm route, AtlasViewData data)
    {
        // The tax is rounded to seven decimals, the same way MarketPriceRow rounds it, so both
        // show matching after-tax figures.
        double tax = Math.Round(data.ImperialTax, 7);
        // The price is floored per unit after tax and then multiplied by the quantity. Inputs with
        // no price at this port add nothing. For example, price 10 at tax 0.15 gives floor(8.5) =
        // 8, and 5 units give 40.
        int total = route.Inputs
            .Select(i => (i.Quantity,
                          price: data.MarketPrices.FirstOrDefault(m => m.PortId == route.PortId && m.ResourceCode == i.Code)?.Price))
            .Where(t => t.price.HasValue)
            .Sum(t => t.Quantity * (int)Math.Floor(t.price!.Value * (1.0 - tax)));
        float hours = route.DurationMinutes / 60f;
        // A zero or negative duration returns the plain total rather than dividing by it. With 40
        // over 30 minutes, hours is 0.5 and the result is 80.
        return hours > 0 ? (int)Math.Round(total / hours) : total;
    }

    /// <summary>
    /// Yields one price per input that has a market entry at the route's port, in input order, so a
    /// repeated input code yields its entry twice.
    /// </summary>
    internal static IEnumerable<AtlasMarketPriceVm> MarketEntries(AtlasRouteVm route, AtlasViewData data)
        => route.Inputs
            .Select(i => data.MarketPrices.FirstOrDefault(m => m.PortId == route.PortId && m.ResourceCode == i.Code))
            .Where(m => m is not null)
            .Cast<AtlasMarketPriceVm>();

    internal static Widget MarketPriceRow(AtlasMarketPriceVm entry, float imperialTax, AtlasViewData data)
    {
        int afterTax = (int)Math.Floor(entry.Price * (1.0 - Math.Round(imperialTax, 7)));
        // Any trend other than "up" or "down" is shown as flat.
        var (trendKey, trendColor) = entry.Trend switch
        {
            "up" => ("belvarex:shiptrading-gui-price-trend-up", AtlasPalette.SignalGreen),
            "down" => ("belvarex:shiptrading-gui-price-trend-down", AtlasPalette.SignalRed),
            _ => ("belvarex:shiptrading-gui-price-trend-flat", AtlasPalette.VellumMuted),
        };
        return new Row(
            spacing: 8f,
            mainAxisAlignment: MainAxisAlignment.Start,
            crossAxisAlignment: CrossAxisAlignment.Center,
            mainAxisSize: Gui.Core.Layout.MainAxisSize.Max,
            children:
            [
                AtlasUi.Figures(Money(data, entry.Price), AtlasUi.Stamped(AtlasUi.Subtitle, AtlasPalette.BurnishedGold) with
                {
                    Color = AtlasPalette.BurnishedGold,
                    Weight = FontWeight.Bold,
                }),
                new Text(Lang.Get(trendKey), AtlasUi.Label with { Color = trendColor }),
                new Expanded(AtlasUi.Figures(Lang.Get("belvarex:shiptrading-gui-price-after-tax", Money(data, afterTax)), AtlasUi.Caption), flex: 1),
            ]);
    }

    internal static string Money(AtlasViewData data, int amount)
    {
        string name = CurrencyName(data);
        // When no currency name resolves, only the bare number is printed.
        return name.Length == 0 ? amount.ToString() : $"{amount}× {name}";
    }

    // The currency follows the configured registry, so it carries that pack's own name
    // rather than a fixed one.
    internal static string CurrencyName(AtlasViewData data)
    {
        string code = data.CurrencyCopper;
        // An empty code gives an empty name, which makes Money drop the suffix. An unregistered
        // code falls back to the raw code itself.
        return code.Length == 0 ? "" : RegistryName(code) ?? code;
    }

    private static string? RegistryName(string code)
    {
        // Returns null while no client world is available, which sends CurrencyName back to the
        // raw code.
        var world = AtlasGuiModSystem.Instance?.Capi?.World;
        if (world is null) return null;
        var location = AssetLocation.Create(code, "game");
        // The code is tried as an item first and as a block only when no item matches.
        var collectible = (CollectibleObject?)world.GetItem(location) ?? world.GetBlock(location);
        return collectible is null ? null : new ItemStack(collectible).GetName();
    }

    internal static string PolicyOdds(AtlasRouteVm route, AtlasViewData data, VoyagePolicy policy)
    {
        // A policy missing from the list acts as multiplier 1 for both failure and breakdown.
        var p = data.Policies.FirstOrDefault(x => x.Policy == policy);
        float fail = Math.Clamp(route.BaseFailChance * (p?.FailChanceMult ?? 1f), 0.05f, 0.95f);
        int success = (int)Math.Round((1f - fail) * 100f);
        // The breakdown chance is not clamped, unlike the failure chance.
        int breakdown = (int)Math.Round(data.BreakdownBaseChance * (p?.BreakdownChanceMult ?? 1f) * 100f);
        return Lang.Get("belvarex:shiptrading-gui-policy-odds", success, breakdown);
    }

    internal static string HullOdds(AtlasRouteVm route, AtlasViewData data, AtlasShipVm ship, VoyagePolicy policy)
    {
        var p = data.Policies.FirstOrDefault(x => x.Policy == policy);
        // The policy-scaled chance is used twice: clamped alone it gives the bare hull figure, and
        // with upgrades and crew added it gives the ship figure.
        float policyFail = route.BaseFailChance * (p?.FailChanceMult ?? 1f);
        var mods = ShipStatPreview.Fold(ship.PurchasedNodes
            .Select(id => data.UpgradeNodes.FirstOrDefault(n => n.Id == id))
            .Where(n => n is not null)
            .Select(n => n!));
        // A crew value of 1 adds nothing, and lower values add in proportion to WearFailScale.
        float crewSpread = (1f - ship.Crew) * data.WearFailScale;
        float unclamped = policyFail + mods.FailChanceDelta + crewSpread;
        float pFail = Math.Clamp(unclamped, 0.05f, 0.95f);
        float hull = Math.Clamp(policyFail, 0.05f, 0.95f);
        if (mods.MinFailChanceFloor > 0f)
        {
            // The floor is applied after the clamp, so a floor above 0.95 still wins.
            pFail = Math.Max(pFail, mods.MinFailChanceFloor);
        }
        return Lang.Get("belvarex:shiptrading-gui-route-hull-odds",
            ((int)Math.Round(pFail * 100f)).ToString(),
            ((int)Math.Round(hull * 100f)).ToString());
    }

    internal static string PremiumNames(AtlasViewData data, AtlasShipVm ship)
    {
        if (ship is null) return "";
        float pct = data.InsuranceCostPercent;
        // Each rented item's quantity is scaled by InsuranceCostPercent and rounded up, so
        // quantity 3 at 0.5 shows ×2.
        return string.Join(", ", ship.Rent.Select(r =>
            $"{r.Name} ×{(int)Math.Ceiling(r.Quantity * pct)}"));
    }

    // The vessels a contract can be fitted to, in the order the picker leads with: yours
    // first, imperial second, the rest third.
    internal static List<AtlasShipVm> EligibleShips(AtlasRouteVm route, AtlasViewData data)
        => data.Ships
            .Where(s => s.CanTakeLot && s.Tier >= route.Tier)
            .OrderBy(s => s.IsMine ? 0 : s.IsImperial ? 1 : 2)
            .ToList();
}
