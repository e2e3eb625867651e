/*
 * Builds a card for one trade route from a route view model and the shared view data. The header
 * shows the name, destination, tier badge, transit minutes, reliability and hourly payout, and the
 * manifest below it lists the cargo lines. Locked routes get a red accent, no select callback and
 * a lock notice at the top of the manifest. When a route's outputs include coin, those outputs are
 * replaced by one price row per destination market, computed through RouteFacts. Two static
 * helpers answer ship questions for other callers: whether a route can be insured and what rent
 * text to show.
 */
using System;
using System.Linq;
using Gui.Core.Layout;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using Vintagestory.API.Config;

namespace belvarex.ShipWidgets.Atlas.Widgets
{
    /// A trade contract as a card: name / destination header, the tier pip and
    /// transit time, the reliability and per-hour line, then the commodity manifest —
    /// inputs, outputs, and per-port selling prices. Tier-gated routes render
    /// locked; locked cards are not selectable.
    public class RouteCard : StatelessWidget
    {
        /// <summary>
        /// The card is keyed by route id, so it keeps its identity when the route list is reordered
        /// or filtered.
        /// </summary>
        public RouteCard(AtlasRouteVm route, AtlasViewData data, bool selected, Action onSelect)
            : base(new ValueKey<string>(route.Id))
        {
            Route = route;
            Data = data;
            Selected = selected;
            OnSelect = onSelect;
        }

        public AtlasRouteVm Route { get; }

        public AtlasViewData Data { get; }

        public bool Selected { get; }

        public Action OnSelect { get; }

        public static bool Insurable(AtlasRouteVm route, AtlasShipVm ship)
        {
            // Tier 0 routes are never insurable. The property pattern also yields false for a null
            // ship, a non-imperial ship or an empty rent list.
            return route.Tier > 0 && ship is { IsImperial: true, Rent.Count: > 0 };
        }

        public static string RentText(AtlasShipVm ship)
        {
            // Returns an empty string for null, non-imperial or owned ships and for empty rent;
            // otherwise the entries are joined, for example "Rope ×2, Tar ×1".
            if (ship is not { IsImperial: true } || ship.IsMine || ship.Rent.Count <= 0)
                return "";
            return string.Join(", ", ship.Rent.Select(r => $"{r.Name} ×{r.Quantity}"));
        }

        public override Widget Build(BuildContext context)
        {
            var route = Route;
            return new AtlasCard(
                new Column(8f, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Max, [
                    BuildHeader(route),
                    BuildManifest(route)
                ]),
                route.Unlocked ? OnSelect : null,
                route.Unlocked ? AtlasPalette.BurnishedGold : AtlasPalette.SignalRed,
                Selected,
                !route.Unlocked);
        }

        private Widget BuildHeader(AtlasRouteVm route)
        {
            // The hourly figure comes from RouteFacts using both the route and the view data, and
            // RouteFacts.Money formats it for the per-hour line.
            int pay = RouteFacts.PayoutPerHour(route, Data);
            var title = new Text(route.Name, AtlasUi.Stamped(AtlasUi.Title, AtlasPalette.BurnishedGold));
            var pip = new Row(8f, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Max, [
                new Expanded(new Text(route.Destination, AtlasUi.Caption)),
                new AtlasBadge(route.Tier == 0
                    ? Lang.Get("belvarex:shiptrading-gui-tier-imperial")
                    : Lang.Get("belvarex:shiptrading-gui-tier-n", AtlasUi.Roman(route.Tier)),
                    route.Tier == 0 ? BadgeTone.Good : BadgeTone.Info),
                AtlasUi.Figures(Lang.Get("belvarex:shiptrading-gui-route-intransit", route.DurationMinutes), AtlasUi.Caption)
            ]);
            var econ = new Row(12f, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Max, [
                new Text(Lang.Get("belvarex:shiptrading-gui-route-reliable", RouteFacts.Reliability(route)),
                    AtlasUi.Caption with { Color = AtlasPalette.VellumMuted }),
                new Expanded(new Text(Lang.Get("belvarex:shiptrading-gui-route-perhour", RouteFacts.Money(Data, pay)),
                    AtlasUi.Caption with { Color = AtlasPalette.VellumMuted }))
            ]);
            return new Column(4f, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Max, [title, pip, econ]);
        }

        private Widget BuildManifest(AtlasRouteVm route)
        {
            var rows = new System.Collections.Generic.List<Widget>();

            if (!route.Unlocked)
                rows.Add(new Row(4f, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Max, [
                    new Icon("gui", "textures/icons/lock.svg", 16, AtlasPalette.SignalRed),
                    new Expanded(new Text(Lang.Get("belvarex:shiptrading-gui-route-need-tradedoc"),
                        AtlasUi.Label with { Color = AtlasPalette.SignalRed }))
                ]));

            // Inputs are always listed, whether or not the route is locked, and they appear after
            // the lock notice when it is present.
            rows.AddRange(route.Inputs.Select(i => new AtlasItemRow(i)));

            // Coin is recognised only by the exact item code market:coin.
            bool hasCoinOutput = route.Outputs.Any(o => o.Code == "market:coin");

            // Outputs go to the port(s). When one of them is coin, that resolves as
            // payout (see below) so a flat row here would just duplicate it. Custom
            // trade nodes and any other non-coin output stay as plain rows.
            if (route.Outputs.Count > 0 && !hasCoinOutput)
                rows.AddRange(route.Outputs.Select(o => new AtlasItemRow(o, true)));

            // A pure coin output is the "sell your cargo at market" convention — the
            // exact payout varies per port, so rather than promising a single coin
            // figure the card lists the ports this trade goes to and each one's
            // current standing price.
            if (hasCoinOutput)
                rows.AddRange(RouteFacts.MarketEntries(route, Data)
                    .Select(e => RouteFacts.MarketPriceRow(e, Data.ImperialTax, Data)));

            // Rows are stacked with a spacing of 4. An unlocked route with no inputs, no non-coin
            // outputs and no market entries yields an empty column.
            return new Column(4f, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Max, rows);
        }
    }
}
