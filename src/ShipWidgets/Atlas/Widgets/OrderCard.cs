/*
 * Builds the on-screen card for one shipping order: a header with the route, status badges and a
 * ship and policy caption, then a body whose widgets depend on the order's status. The outer
 * widget only carries the order, the shared view data and the action sink, plus static pricing
 * helpers that turn deposited cargo, port prices, bonus, policy and tax into a copper quote. The
 * nested state rebuilds the card once a second while a departure countdown or a voyage is running,
 * and remembers whether the cargo picker is open. Every button hands the order's id to the actions
 * object, and nothing here changes the order records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Core.Layout;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using OpenTK.Mathematics;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Client;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// One order on the Orders card, its body chosen by status: a loading order shows its
/// cargo, fill gauge, captions and a cargo picker; a ready order shows its cargo and its
/// departure; an order in transit shows its progress and payout; an arrival lists its
/// manifest to collect; and a loss calls the cargo out in red.
///
/// The records it edits belong to the widget's owner: the card only hands each
/// request over to its actions.
/// </summary>
public class OrderCard : StatefulWidget
{
    /// <summary>
    /// The widget key is built from the order's Guid, so each card is identified by its order
    /// rather than by its position among the other cards.
    /// </summary>
    public OrderCard(AtlasOrderVm order, AtlasViewData data, IAtlasActions actions)
        : base(new ValueKey<Guid>(order.Id))
    {
        Order = order;
        Data = data;
        Actions = actions;
    }

    public AtlasOrderVm Order { get; }
    public AtlasViewData Data { get; }
    /// <summary>
    /// Although declared non-nullable, every use checks it for null. When it is absent, every
    /// button is built disabled and the callbacks do nothing.
    /// </summary>
    public IAtlasActions Actions { get; }

    /// <summary>True while the order names no ship.</summary>
    public static bool Priceable(AtlasOrderVm order) => order.ShipName.Length == 0;

    /// <summary>The policy's multiplier, read from the documents' table; 1 for any
    /// policy the documents never priced.</summary>
    public static float PolicyMult(AtlasOrderVm order, AtlasViewData data)
        => data.Policies.FirstOrDefault(p => p.Policy == order.Policy)?.PayoutMult ?? 1f;

    /// <summary>The copper a landed consignment is worth at the route's port prices: each
    /// line pays its quantity at the port price, plus the contract bonus percent on the part
    /// still held for its target; the whole is truncated once by the policy multiplier,
    /// then by 1 - tax.</summary>
    public static int QuotedCopper(AtlasOrderVm order, AtlasRouteVm route, AtlasViewData data)
    {
        // the tax, rounded to seven places
        double tax = Math.Round(data.ImperialTax, 7);
        // The running total is a long, so each line's quantity times price is widened before it is
        // summed. Worked example: 10 deposited against a target of 8, at price 5 with a 20% bonus,
        // gives 50 + floor(8*5*20/100) = 58.
        long gross = 0;
        foreach (var row in DepositRows(order))
        {
            // Only the first price matching both the route's port and the resource counts. Goods
            // the port does not price add nothing, bonus included.
            int? price = data.MarketPrices
                .FirstOrDefault(m => m.PortId == route.PortId && m.ResourceCode == row.Code)?.Price;
            if (price is null) continue;
            gross += (long)row.Qty * price.Value;
            // Only the part up to the target earns the bonus. Extra cargo comes through with
            // target 0, so it never does, and neither does a line with nothing deposited.
            int bonusable = Math.Min(row.Qty, row.Target);
            if (bonusable > 0)
                gross += (long)Math.Floor(bonusable * price.Value * data.ContractBonusPercent / 100.0);
        }
        // Continuing the example, a policy multiplier of 1.5 gives floor(87) = 87. The policy is
        // applied and truncated before tax, and the tax then applies to that whole-number result.
        double net = (long)Math.Floor(gross * PolicyMult(order, data));
        // With a tax of 0.1, 87 * 0.9 = 78.3 truncates to 78 copper.
        return (int)Math.Floor(net * (1.0 - tax));
    }

    /// <summary>The order's cargo as itemized lines: deposited quantity against target,
    /// the extra cargo with no target.</summary>
    private static IEnumerable<(string Code, int Qty, int Target)> DepositRows(AtlasOrderVm order)
    {
        // For target cargo, the deposited count is the quantity and the cargo's own Quantity is
        // the target.
        foreach (var c in order.Cargo) yield return (c.Code, c.Deposited, c.Quantity);
        // Extra cargo reports its full quantity and a zero target, which keeps it out of the bonus
        // in QuotedCopper.
        foreach (var c in order.ExtraCargo) yield return (c.Code, c.Quantity, 0);
    }

    public override State CreateState() => new OrderCardState();

    private class OrderCardState : State<OrderCard>
    {
        /// <summary>
        /// Set only in InitState. Dispose relies on that having run.
        /// </summary>
        private Ticker _ticker = null!;
        /// <summary>
        /// Seconds gathered across ticks since the last forced rebuild.
        /// </summary>
        private double _tickAccum;
        /// <summary>
        /// Toggled by the pick-cargo link, and read only while the order is loading. Closing it
        /// drops the picker rows on the next build.
        /// </summary>
        private bool _pickerOpen;

        public override void InitState()
        {
            base.InitState();
            // ticks so the gauge and the countdowns refresh while the order is under way
            _ticker = Element.Owner.GetTickerProvider().CreateTicker(OnTick);
            _ticker.Start();
        }

        public override void Dispose()
        {
            // The ticker is released before the base state, so no tick can call SetState after
            // disposal begins.
            _ticker.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Ticks only count while the order is in transit, or while a departure time is set and the
        /// status is ordered before InTransit. The second case relies on the enum's declaration
        /// order. At about 60 ticks a second, roughly 60 ticks pass between rebuilds. The
        /// accumulator is reset to zero rather than reduced by one second, so any leftover fraction
        /// is dropped. The empty SetState only forces a rebuild, and every countdown recomputes
        /// from the clock during Build.
        /// </summary>
        private void OnTick(TimeSpan dt)
        {
            var order = Widget.Order;
            if (order.Status != AtlasOrderStatus.InTransit
                && !(order.DepartUnixTs > 0 && order.Status < AtlasOrderStatus.InTransit))
                return;
            _tickAccum += dt.TotalSeconds;
            if (_tickAccum < 1.0) return;
            _tickAccum = 0;
            SetState(() => {});
        }

        public override Widget Build(BuildContext context)
        {
            var order = Widget.Order;
            // The card's accent colour follows the status, and the AnimatedSize smooths the height
            // change when the body's rows change.
            return new AtlasCard(child: new Column(
                spacing: 8,
                mainAxisAlignment: MainAxisAlignment.Start,
                crossAxisAlignment: CrossAxisAlignment.Stretch,
                mainAxisSize: MainAxisSize.Max,
                children:
                [
                    BuildHeader(order),
                    // the enter animation is keyed by the status, so it replays
                    // whenever the order changes state
                    new AnimatedSize(AtlasUi.Medium, Curves.EaseOutCubic, child: new AtlasEnter(
                        child: new Column(
                            children: BuildBody(order).ToList(),
                            spacing: 8,
                            mainAxisAlignment: MainAxisAlignment.Start,
                            crossAxisAlignment: CrossAxisAlignment.Stretch,
                            mainAxisSize: MainAxisSize.Max),
                        token: order.Status,
                        rise: 14)),
                ]),
            accent: AtlasUi.OrderStatusColor(order.Status));
        }

        /// <summary>
        /// Every status not named here, Failed included, falls through to the lost-cargo body.
        /// </summary>
        private IEnumerable<Widget> BuildBody(AtlasOrderVm order) => order.Status switch
        {
            AtlasOrderStatus.Loading => BuildLoading(order),
            AtlasOrderStatus.ReadyToSend => BuildReadyToSend(order),
            AtlasOrderStatus.InTransit => BuildInTransit(order),
            AtlasOrderStatus.Arrived => BuildArrived(order),
            _ => BuildFailed(order),
        };

        private static Widget BuildHeader(AtlasOrderVm order)
        {
            // An arrival splits on WasBumped into a warning or a good badge. The lost key is
            // shared with the body that BuildFailed shows.
            var (statusKey, tone) = order.Status switch
            {
                AtlasOrderStatus.Arrived => order.WasBumped
                    ? ("belvarex:shiptrading-gui-order-status-bumped", BadgeTone.Warning)
                    : ("belvarex:shiptrading-gui-order-status-arrived", BadgeTone.Good),
                AtlasOrderStatus.Failed => ("belvarex:shiptrading-gui-order-cargo-lost", BadgeTone.Danger),
                AtlasOrderStatus.InTransit => ("belvarex:shiptrading-gui-ship-status-intransit", BadgeTone.Info),
                AtlasOrderStatus.ReadyToSend => ("belvarex:shiptrading-gui-order-status-ready", BadgeTone.Warning),
                _ => ("belvarex:shiptrading-gui-order-status-loading", BadgeTone.Info),
            };
            // the route is the title with the status badge beside it; the caption under
            // it names the ship and the policy, leaving out any blank part
            var badges = new List<Widget>
            {
                new AtlasBadge(Lang.Get(statusKey), tone),
            };
            // an insured order carries a second badge
            if (order.Insured)
            {
                badges.Add(new AtlasBadge(
                    Lang.Get("belvarex:shiptrading-gui-order-insured"),
                    BadgeTone.Good));
            }
            // Blank parts are filtered before joining, so there is never a stray " · ". A card
            // with no ship name shows only the policy label, and if both parts are blank the
            // caption is empty.
            var tail = string.Join(" · ", new[]
            {
                order.ShipName,
                Lang.Get(AtlasUi.PolicyLabelKey(order.Policy)),
            }.Where(s => !string.IsNullOrWhiteSpace(s)));
            // The title sits in an Expanded with flex 1, so it takes the remaining width and the
            // badges keep their natural size on the right.
            return new Column(
                spacing: 4,
                mainAxisAlignment: MainAxisAlignment.Start,
                crossAxisAlignment: CrossAxisAlignment.Stretch,
                mainAxisSize: MainAxisSize.Max,
                children:
                [
                    new Row(
                        spacing: 8,
                        mainAxisAlignment: MainAxisAlignment.Start,
                        crossAxisAlignment: CrossAxisAlignment.Center,
                        mainAxisSize: MainAxisSize.Max,
                        children: new Widget[]
                        {
                            new Expanded(new Text(order.RouteName, AtlasUi.Title), flex: 1),
                        }.Concat(badges).ToArray()),
                    new Text(tail, AtlasUi.Caption),
                ]);
        }

        /// <summary>A loading order: its cargo rows charted against their targets, the
        /// extra cargo, the bonus, fill gauge and captions, then its actions and, when
        /// open, the cargo picker.</summary>
        private IEnumerable<Widget> BuildLoading(AtlasOrderVm order)
        {
            // Target cargo is charted against its target: lines still being loaded show what is
            // deposited of it.
            foreach (var cargo in order.Cargo)
                yield return new AtlasItemRow(cargo, showDeposited: true);
            // extra cargo is listed without a chart
            foreach (var w in ExtraCargo(order)) yield return w;
            // the contract bonus, named while it is above zero
            var bonus = BonusCaption(order);
            if (bonus is not null) yield return bonus;
            // The gauge shows loaded units over lot size, clamped by FillFraction.
            yield return new AtlasGauge(FillFraction(order), false, height: 8);
            yield return MinimumCaption(order);
            var window = WindowCaption(order);
            if (window is not null) yield return window;
            // a departure already set rides its own caption
            var leaves = DepartureCaption(order);
            if (leaves is not null) yield return leaves;
            // The buttons stay right-aligned in a row that is only as wide as its children.
            yield return new Align(Alignment.CenterRight, new Row(
                spacing: 8,
                mainAxisAlignment: MainAxisAlignment.Start,
                crossAxisAlignment: CrossAxisAlignment.Center,
                mainAxisSize: MainAxisSize.Min,
                children:
                [
                    CancelButton(order),
                    new AtlasInkLine(Lang.Get("belvarex:shiptrading-gui-order-pick-cargo"),
                        () => SetState(() => _pickerOpen = !_pickerOpen),
                        enabled: Widget.Actions is not null),
                    new AtlasBrassPlate(Lang.Get("belvarex:shiptrading-gui-order-deposit"),
                        () => Widget.Actions?.DepositCargo(order.Id, null, 0),
                        enabled: Widget.Actions is not null),
                ]));
            // The picker rows follow the buttons, so opening it grows the card downwards.
            if (_pickerOpen)
            {
                foreach (var w in CargoPicker(order)) yield return w;
            }
        }

        /// <summary>The goods in this player's own inventory that the route's port prices,
        /// sorted by that price, each loadable up to the room the lot has left.</summary>
        private IEnumerable<Widget> CargoPicker(AtlasOrderVm order)
        {
            // The route, the client API and the player must all be present; missing any of them
            // yields no rows at all, not even the nothing-to-load note.
            var route = Widget.Data.Routes.FirstOrDefault(r => r.Id == order.RouteId);
            var capi = AtlasGuiModSystem.Instance?.Capi;
            var player = capi?.World.Player;
            if (route is null || capi is null)
                yield break;
            if (player is null)
                yield break;
            // The room is clamped at zero, so an overfilled lot reads as full rather than as
            // negative room.
            int room = Math.Max(0, order.LotUnits - order.LoadedUnits);
            if (room <= 0)
            {
                // the lot is full: say so instead of offering loads that cannot land
                var full = Lang.Get("belvarex:shiptrading-gui-order-lot-full");
                var faded = AtlasUi.Caption; faded.Color = AtlasPalette.VellumMuted;
                yield return new Text(full, faded);
                yield break;
            }
            // Counts the rows actually offered, so that the empty note appears only when every
            // priced good was skipped.
            int listed = 0;
            // The bonus is rounded once to a whole percent, for display only.
            int bonus = (int)Math.Round(Widget.Data.ContractBonusPercent);
            var prices = Widget.Data.MarketPrices
                .Where(m => m.PortId == route.PortId)
                .OrderByDescending(m => m.Price);
            foreach (var m in prices)
            {
                // Codes that resolve to neither an item nor a block are skipped silently.
                var collectible = CollectibleOf(capi, m.ResourceCode);
                if (collectible is null) continue;
                int owned = AtlasShipVm.CountOwned(player, collectible);
                if (owned <= 0) continue;
                // Counted here, after both skips, so listed matches the rows actually yielded.
                listed++;
                string code = m.ResourceCode;
                // never more than the lot has room for
                int load = Math.Min(owned, room);
                // the bonus is named for goods the order's own cargo lists
                bool inOrderCargo = order.Cargo.Any(c => c.Code == code);
                // Each row shows an icon, a name, the port price (with "+N%" for the order's own
                // cargo), the owned count and a load button. The button captures the code and the
                // load computed for this build.
                yield return new Row(
                    spacing: 8,
                    mainAxisAlignment: MainAxisAlignment.Start,
                    crossAxisAlignment: CrossAxisAlignment.Center,
                    mainAxisSize: MainAxisSize.Max,
                    children:
                    [
                        new ItemStackDisplay(
                            new ItemStack(collectible), width: 20, height: 20,
                            renderCount: 48),
                        new Expanded(new Text($"{new ItemStack(collectible).GetName() ?? code}", AtlasUi.Body with { FontSize = 18 }), flex: 1),
                        new Text(
                            bonus > 0 && inOrderCargo
                                ? $"{RouteFacts.Money(Widget.Data, m.Price)} +{bonus}%"
                                : RouteFacts.Money(Widget.Data, m.Price),
                            AtlasUi.Caption with { Color = AtlasPalette.VellumMuted }),
                        new Text("×" + owned, AtlasUi.Caption),
                        new AtlasActionButton(Lang.Get("belvarex:shiptrading-gui-order-load"),
                            () => Widget.Actions?.DepositCargo(order.Id, code, load),
                            enabled: Widget.Actions is not null, emphasis: ActionEmphasis.Ghost),
                    ]);
            }
            // This also covers a port that prices none of the goods the player owns.
            if (listed == 0)
            {
                var empty = Lang.Get("belvarex:shiptrading-gui-order-nothing-to-load");
                var faded = AtlasUi.Caption; faded.Color = AtlasPalette.VellumMuted;
                yield return new Text(empty, faded);
            }
        }

        private static CollectibleObject? CollectibleOf(ICoreClientAPI capi, string code)
        {
            // a code without a domain resolves against the base game's, item first, then block
            var asset = AssetLocation.Create(code, "game");
            // The item lookup runs first; the block lookup is tried only when it returns null.
            return capi.World.GetItem(asset) ?? (CollectibleObject?)capi.World.GetBlock(asset);
        }

        /// <summary>A ready order: its cargo, the load window count, the departure
        /// countdown or a waiting note, and the cancel action.</summary>
        private IEnumerable<Widget> BuildReadyToSend(AtlasOrderVm order)
        {
            foreach (var cargo in order.Cargo)
                yield return new AtlasItemRow(cargo, showDeposited: true);
            // extra cargo is listed without a chart
            foreach (var w in ExtraCargo(order)) yield return w;
            var window = WindowCaption(order);
            if (window is not null) yield return window;
            // with no departure set yet, a note says the order is waiting for one
            yield return DepartureCaption(order) ?? new Text(Lang.Get("belvarex:shiptrading-gui-order-awaiting-departure"), AtlasUi.Caption);
            // A ready order can still be cancelled, but it offers no deposit or picker.
            yield return new Align(Alignment.CenterRight, CancelButton(order));
        }

        /// <summary>Cargo beyond the lot, under its own faded header, listed without
        /// charts; nothing when there is none.</summary>
        private static IEnumerable<Widget> ExtraCargo(AtlasOrderVm order)
        {
            // An order with no extra cargo adds no widgets, not even the header.
            if (order.ExtraCargo.Count == 0) yield break;
            var header = Lang.Get("belvarex:shiptrading-gui-order-extra-cargo");
            var faded = AtlasUi.Caption; faded.Color = AtlasPalette.VellumMuted;
            yield return new Text(header, faded);
            foreach (var cargo in order.ExtraCargo)
                yield return new AtlasItemRow(cargo, showDeposited: false);
        }

        /// <summary>The contract-bonus percent in faded type; null when it is not above
        /// zero.</summary>
        private Widget? BonusCaption(AtlasOrderVm order)
        {
            float perc = Widget.Data.ContractBonusPercent;
            if (perc <= 0f) return null;

            // Math.Round defaults to rounding half to even, so 12.5 shows as 12 and 13.5 as 14.
            var text = Lang.Get("belvarex:shiptrading-gui-order-contract-bonus", (int)Math.Round(perc));
            var style = AtlasUi.Caption; style.Color = AtlasPalette.VellumMuted;
            return new Text(text, style);
        }

        /// <summary>
        /// A lot of 0 or less reads as empty, which avoids a division by zero. For example, 30 of
        /// 40 gives 0.75, and 50 of 40 is clamped to 1.
        /// </summary>
        private static float FillFraction(AtlasOrderVm order)
            => order.LotUnits <= 0 ? 0f : Math.Min(1f, order.LoadedUnits / (float)order.LotUnits);

        /// <summary>The minimum load in units, the lot times the minimum load fraction
        /// rounded up, beside the lot's size.</summary>
        private Widget MinimumCaption(AtlasOrderVm order)
        {
            // Rounded up, so a lot of 30 with a fraction of 0.25 needs 8 units (7.5 rounded up).
            int min = (int)Math.Ceiling((double)order.LotUnits * Widget.Data.MinLoadFraction);
            var text = Lang.Get("belvarex:shiptrading-gui-order-min-load", min, order.LotUnits);
            var style = AtlasUi.Caption; style.Color = AtlasPalette.VellumMuted;
            return AtlasUi.Figures(text, style);
        }

        /// <summary>The load windows used against the maximum; null when either is not
        /// above zero.</summary>
        private Widget? WindowCaption(AtlasOrderVm order)
        {
            int max = Widget.Data.MaxLoadWindows;
            // Either count at zero or below hides the caption entirely.
            if (order.LoadWindows <= 0 || max <= 0) return null;
            var wc = $"{Lang.Get("belvarex:shiptrading-gui-order-window-count", order.LoadWindows, max)}";
            return AtlasUi.Figures(wc, AtlasUi.Caption with {Color = AtlasPalette.Vellum});
        }

        /// <summary>The countdown to departure in label type; null when none is set.</summary>
        private Widget? DepartureCaption(AtlasOrderVm order)
        {
            if (order.DepartUnixTs <= 0) return null;
            // The countdown is clamped at zero, so a departure already passed reads 00:00:00 until
            // the status changes. It recomputes on each tick-driven rebuild; 3725 seconds left
            // reads 01:02:05.
            long left = Math.Max(0L, order.DepartUnixTs - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            var clock = TimeSpan.FromSeconds(left).ToString(@"hh\:mm\:ss");
            var text = Lang.Get("belvarex:shiptrading-gui-order-departs-in", clock);
            return AtlasUi.Figures(text, AtlasUi.Label with {Color = AtlasPalette.Vellum});
        }

        /// <summary>
        /// Used by both the loading and ready bodies. It is styled as a caution and sends only the
        /// order id.
        /// </summary>
        private Widget CancelButton(AtlasOrderVm order) =>
            new AtlasInkLine(Lang.Get("belvarex:shiptrading-gui-order-cancel"), () => Widget.Actions?.CancelOrder(order.Id),
                enabled: Widget.Actions is not null, danger: true);

        /// <summary>The closing action of an ended order: a brass plate when primary, an
        /// ink line otherwise; either plays the coin sound and collects the order.</summary>
        private Widget CollectAction(AtlasOrderVm order, string key, bool primary)
        {
            // The coin sound plays first, then the collect request goes out with the order id.
            void Collect()
            {
                AtlasSounds.Play("ui_collect_coins", 0.3f);
                Widget.Actions?.CollectOrder(order.Id);
            }
            // Arrivals use the primary brass plate, while a lost order's close action is a plain
            // ink line.
            return primary
                ? new AtlasBrassPlate(Lang.Get(key), Collect, enabled: Widget.Actions is not null)
                : new AtlasInkLine(Lang.Get(key), Collect, enabled: Widget.Actions is not null);
        }

        /// <summary>An order under way: its progress gauge, then one line with the
        /// destination, the time left, the local arrival time and the payout.</summary>
        private IEnumerable<Widget> BuildInTransit(AtlasOrderVm order)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Remaining time is clamped at zero once the voyage has ended, so the gauge then reads
            // full.
            long remaining = Math.Max(0, order.EndUnixTs - now);
            // The total is at least 1, so an order whose start equals its end cannot divide by
            // zero. For example, start 1000, end 4600 and now 2800 give remaining 1800 over 3600,
            // a gauge of 0.5.
            long total = Math.Max(1, order.EndUnixTs - order.StartUnixTs);
            yield return new AtlasGauge(1f - (float)remaining / total, false, height: 8);
            var route = Widget.Data.Routes.FirstOrDefault(r => r.Id == order.RouteId);
            // The arrival time is converted from the end timestamp to the viewer's local clock,
            // shown as hours and minutes.
            var eta = DateTimeOffset.FromUnixTimeSeconds(order.EndUnixTs).LocalDateTime
                .ToString("HH:mm");
            // the destination falls back to the route's name when the route is unknown
            var line = Lang.Get("belvarex:shiptrading-gui-order-intransit-line",
                route?.Destination ?? order.RouteName, RemainingText(remaining), eta,
                PayoutText(order, route));
            var style = AtlasUi.Label with { Color = AtlasPalette.Vellum, SoftWrap = true };
            yield return AtlasUi.Figures(line, style);
            // The payout note appears only for an order whose ship name is empty, the same test
            // PayoutText uses before quoting.
            if (OrderCard.Priceable(order))
            {
                var note = Lang.Get("belvarex:shiptrading-gui-order-payout-note");
                var small = AtlasUi.Caption; small.Color = AtlasPalette.VellumMuted;
                yield return new Text(note, small);
            }
        }

        /// <summary>The time left in hours and minutes, or in minutes alone under an hour.</summary>
        private static string RemainingText(long seconds)
        {
            // Seconds are dropped. For example, 3725 seconds gives 1 h 2 m, while 3599 gives 0
            // hours, so it reads 59 m alone.
            var h = (int)(seconds / 3600);
            var m = (int)(seconds % 3600 / 60);
            return h > 0
                ? Lang.Get("belvarex:shiptrading-gui-duration-hm", h, m)
                : Lang.Get("belvarex:shiptrading-gui-duration-m", m);
        }

        private string PayoutText(AtlasOrderVm order, AtlasRouteVm? route)
        {
            // An unknown route gives an empty payout part rather than a guess.
            if (route is null) return "";
            // An order that names a ship shows the at-port wording instead of a figure.
            if (!OrderCard.Priceable(order))
            {
                return Lang.Get("belvarex:shiptrading-gui-order-payout-at-port"); 
            }
            if (!route.Outputs.Any(o => o.Code == "market:coin"))
            {
                // no money output to quote: list the route's outputs, scaled by the
                // policy multiplier and never below one
                float mult = OrderCard.PolicyMult(order, Widget.Data);
                // For example, a quantity of 3 with a multiplier of 0.1 rounds to 0 and is raised
                // to 1. A quantity of 4 with a multiplier of 1.5 shows ×6.
                return string.Join(", ", route.Outputs.Select(o =>
                    $"{o.Name} ×{Math.Max(1, (int)Math.Round(o.Quantity * mult))}"));
            }
            // Routes that output coin get the copper quote, which RouteFacts.Money formats for
            // display.
            return RouteFacts.Money(Widget.Data, OrderCard.QuotedCopper(order, route, Widget.Data));
        }

        /// <summary>An arrived order: a note first when it was bumped, then the arriving
        /// manifest and the collect action.</summary>
        private IEnumerable<Widget> BuildArrived(AtlasOrderVm order)
        {
            // The bumped note comes first and wraps, so a long explanation stays inside the card.
            if (order.WasBumped)
            {
                var note = Lang.Get("belvarex:shiptrading-gui-order-bumped-note");
                var small = AtlasUi.Caption; small.Color = AtlasPalette.Vellum; small.SoftWrap = true;
                yield return new Text(note, small);
            }
            // Arriving lines are drawn as complete outputs, without charts, because there are no
            // targets left to fill.
            foreach (var cargo in order.Arriving)
                yield return new AtlasItemRow(cargo, isOutput: true);
            yield return new Align(Alignment.CenterRight, CollectAction(order, "belvarex:shiptrading-gui-order-collect", primary: true));
        }

        /// <summary>A lost consignment: the cargo that never made port, called out in red.</summary>
        private IEnumerable<Widget> BuildFailed(AtlasOrderVm order)
        {
            // Only the shared lost caption is shown. The lost cargo is not itemized.
            var lost = Lang.Get("belvarex:shiptrading-gui-order-cargo-lost");
            yield return new Text(lost, AtlasUi.Body with { Color = AtlasPalette.SignalRed });
            // Closing a lost order goes through the same collect request as an arrival, with a
            // different label.
            yield return new Align(Alignment.CenterRight, CollectAction(order, "belvarex:shiptrading-gui-order-close", primary: false));
        }
    }
}
