/*
 * Builds the right-hand route pane from one route view model and shared view data as a scrolling
 * column of header, contract terms, cargo and payment, risk, and booking controls. The private
 * state holds the player's chosen policy, ship and insurance flag. Every control that changes one
 * of these calls SetState, so Build runs again and each section is recomputed from the new values.
 * Booking passes the route id, ship id, policy and insurance flag to the actions object when the
 * hold button fires. Each ship row is a nested stateful widget with its own pressed highlight, and
 * it reports a selection back through a callback.
 */
using Gui.Core.Framework;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Sound;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Overlay;
using Gui.Widgets.Painting;
using Gui.Widgets.Scroll;
using belvarex.ShipTrading;
using OpenTK.Mathematics;
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Config;

namespace belvarex.ShipWidgets.Atlas.Widgets
{
    /// <summary>
    /// Right pane: the selected route's dossier. Keyed by route id so switching routes remounts
    /// and resets the chosen policy/ship/insurance.
    /// </summary>
    public class RouteDossier : StatefulWidget
    {
        public RouteDossier(AtlasRouteVm route, AtlasViewData data, IAtlasActions actions) : base(key: new ValueKey<string>(route.Id))
        {
            Route = route;
            Data = data;
            Actions = actions;
        }

        public AtlasRouteVm Route { get; }
        public AtlasViewData Data { get; }
        /// <summary>
        /// May be null. In that case the insurance checkbox and the book button are built disabled,
        /// and the booking callback does nothing.
        /// </summary>
        public IAtlasActions? Actions { get; }

        public override State CreateState() => new RouteDossierState();

        private class RouteDossierState : State<RouteDossier>
        {
            /// <summary>
            /// Null means the imperial barge on tier 0 routes. On higher tiers Build overwrites it
            /// with an eligible ship, so it is only null there when no ship qualifies.
            /// </summary>
            private Guid? _selectedShipId;
            /// <summary>
            /// Starts at Balanced. That is also the one policy whose description line is shown
            /// without numbers.
            /// </summary>
            private VoyagePolicy _policy = VoyagePolicy.Balanced;
            /// <summary>
            /// Build forces this back to false whenever the current route and ship combination is
            /// not insurable.
            /// </summary>
            private bool _insured;

            public override Widget Build(BuildContext context)
            {
                var route = Widget.Route;
                return new Container(
                    decoration: new BoxStyle
                    {
                        Color = AtlasPalette.NightDeep,
                        BorderColor = AtlasPalette.BurnishedGold.WithAlpha(0.55f),
                        BorderThickness = 1,
                        CornerRadius = new Vector4(6),
                        BoxShadows = AtlasUi.RestShadow,
                        ClipBehavior = ClipBehavior.AntiAlias,
                    },
                    child: new SingleChildScrollView(
                        new Padding(EdgeInsets.All(12), new Column(12, crossAxisAlignment: CrossAxisAlignment.Stretch, children: Sections(route)))));
            }

            /// <summary>
            /// The list order is the top-to-bottom display order of the dossier.
            /// </summary>
            private List<Widget> Sections(AtlasRouteVm route) => new()
            {
                BuildHeader(route), BuildContract(route), BuildManifest(route), BuildRisk(route), BuildBooking(route),
            };

            /// <summary>
            /// Tier 0 is labelled as imperial with its own badge tone. Any other tier shows its
            /// number as a Roman numeral on a neutral badge.
            /// </summary>
            private Widget BuildHeader(AtlasRouteVm route)
                => new Column(4, crossAxisAlignment: CrossAxisAlignment.Stretch, children: new[]
                {
                    (Widget)new Text(route.Name, AtlasUi.Stamped(AtlasUi.Title, AtlasPalette.BurnishedGold)),
                    new Row(8, children: new Widget[]
                    {
                        new Expanded(new Text(route.Destination, AtlasUi.Caption), 1),
                        new AtlasBadge(route.Tier == 0 ? Lang.Get("belvarex:shiptrading-gui-tier-imperial") : Lang.Get("belvarex:shiptrading-gui-tier-n", AtlasUi.Roman(route.Tier)),
                            route.Tier == 0 ? BadgeTone.Good : BadgeTone.Info),
                        AtlasUi.Figures(Lang.Get("belvarex:shiptrading-gui-route-intransit", route.DurationMinutes), AtlasUi.Caption),
                    }),
                });

            private Widget BuildContract(AtlasRouteVm route)
            {
                var children = new List<Widget> { SectionLabel("belvarex:shiptrading-gui-route-contract") };
                // The bonus line appears only for a positive percentage, rounded to a whole
                // number, so 12.6 shows as 13.
                if (Widget.Data.ContractBonusPercent > 0)
                    children.Add(Paragraph(Lang.Get("belvarex:shiptrading-gui-route-contract-bonus", (int)Math.Round(Widget.Data.ContractBonusPercent))));
                children.Add(Paragraph(Lang.Get("belvarex:shiptrading-gui-route-departure-rule")));
                // The load fraction is turned into a percentage, so 0.75 becomes 75, and is shown
                // together with the maximum number of load windows.
                children.Add(Paragraph(Lang.Get("belvarex:shiptrading-gui-route-bump-rule", (int)Math.Round(Widget.Data.MinLoadFraction * 100), Widget.Data.MaxLoadWindows)));
                return new Column(8, crossAxisAlignment: CrossAxisAlignment.Stretch, children: children);
            }

            private Widget BuildManifest(AtlasRouteVm route)
            {
                var children = new List<Widget>();
                if (route.Inputs.Count > 0)
                {
                    children.Add(SectionLabel("belvarex:shiptrading-gui-route-cargo"));
                    children.AddRange(route.Inputs.Select(i => new AtlasItemRow(i, showDeposited: false)));
                }
                // If any output is the market coin, the payment rows are replaced by market price
                // rows. Exactly one of the two payment blocks below can appear.
                var opaquePayment = route.Outputs.Any(o => o.Code == "market:coin");
                if (route.Outputs.Count > 0 && !opaquePayment)
                {
                    children.Add(SectionLabel("belvarex:shiptrading-gui-route-payment"));
                    // Payment rows show the needed amount, while the cargo rows above hide both
                    // need and stock.
                    children.AddRange(route.Outputs.Select(o => new AtlasItemRow(o, showDeposited: false)));
                }
                if (opaquePayment)
                {
                    children.Add(SectionLabel("belvarex:shiptrading-gui-price-label"));
                    // Each market entry becomes a price row that takes the imperial tax into
                    // account.
                    children.AddRange(RouteFacts.MarketEntries(route, Widget.Data)
                        .Select(e => RouteFacts.MarketPriceRow(e, Widget.Data.ImperialTax, Widget.Data)));
                }
                return new Column(4, crossAxisAlignment: CrossAxisAlignment.Stretch, children: children);
            }

            private Widget BuildRisk(AtlasRouteVm route)
            {
                // The hourly payout is computed once and formatted through Money for the
                // right-hand column.
                var perHour = RouteFacts.PayoutPerHour(route, Widget.Data);
                return new Column(8, crossAxisAlignment: CrossAxisAlignment.Stretch, children: new[]
                {
                    SectionLabel("belvarex:shiptrading-gui-route-risk"),
                    new Row(12, children: new Widget[]
                    {
                        new Text(Lang.Get("belvarex:shiptrading-gui-route-reliable", RouteFacts.Reliability(route)), AtlasUi.Body with { Color = AtlasPalette.VellumMuted }),
                        new Expanded(new Text(Lang.Get("belvarex:shiptrading-gui-route-perhour", RouteFacts.Money(Widget.Data, perHour)), AtlasUi.Body with { Color = AtlasPalette.VellumMuted })),
                    }),
                    Paragraph(RouteFacts.PolicyOdds(route, Widget.Data, _policy)),
                });
            }

            private Widget BuildBooking(AtlasRouteVm route)
            {
                var children = new List<Widget>
                {
                    SectionLabel("belvarex:shiptrading-gui-route-settings"),
                    new AtlasTelegraph<VoyagePolicy>(
                        new[] { (VoyagePolicy.Cautious, Lang.Get("belvarex:shiptrading-gui-order-slow")), (VoyagePolicy.Balanced, Lang.Get("belvarex:shiptrading-gui-order-half")), (VoyagePolicy.Risky, Lang.Get("belvarex:shiptrading-gui-order-full")) },
                        _policy,
                        policy => SetState(() => _policy = policy)),
                    PolicyLine(route),
                };

                // Collects the ship id that booking and insurance will use. It stays null for the
                // barge, and on higher tiers when no ship is eligible.
                Guid? selectedShipId = null;
                if (route.Tier == 0)
                {
                    children.Add(BargeRow(!_selectedShipId.HasValue));
                    // On tier 0 any owned ship that can take a lot is offered next to the barge;
                    // no tier filter is applied here.
                    var ships = Widget.Data.Ships.Where(s => s.IsMine && s.CanTakeLot).ToList();
                    children.AddRange(ships.Select(ship => new ShipPickRow(ship,
                        selected: _selectedShipId == ship.Id,
                        odds: RouteFacts.HullOdds(route, Widget.Data, ship, _policy),
                        onSelect: () => SetState(() => _selectedShipId = ship.Id))));
                    selectedShipId = _selectedShipId;
                    // The rule paragraph switches between the barge rule and the own-hull rule
                    // depending on whether a ship is picked.
                    children.Add(Paragraph(Lang.Get(_selectedShipId is null ? "belvarex:shiptrading-gui-route-barge-rule" : "belvarex:shiptrading-gui-route-own-hull-rule")));
                }
                else
                {
                    var eligible = RouteFacts.EligibleShips(route, Widget.Data);
                    if (eligible.Count == 0)
                    {
                        children.Add(new Text(Lang.Get("belvarex:shiptrading-gui-route-need-ship", AtlasUi.Roman(route.Tier)),
                            AtlasUi.Label with { Color = AtlasPalette.SignalRed }));
                    }
                    else
                    {
                        // FindIndex returns -1 for a null or no-longer-eligible id, and the clamp
                        // turns that into 0. With three eligible ships, -1 picks the first ship
                        // and 2 keeps the third. The field is written during Build so the rows
                        // below see the same choice.
                        var index = eligible.FindIndex(s => s.Id == _selectedShipId);
                        _selectedShipId = eligible[Math.Clamp(index, 0, eligible.Count - 1)].Id;
                        selectedShipId = _selectedShipId;
                        children.AddRange(eligible.Select(ship => new ShipPickRow(ship,
                            selected: _selectedShipId == ship.Id,
                            odds: RouteFacts.HullOdds(route, Widget.Data, ship, _policy),
                            onSelect: () => SetState(() => _selectedShipId = ship.Id))));
                    }
                }

                string? disabledReason = null;
                // The order limit is checked first, so its message wins over the missing-ship
                // message.
                if (Widget.Data.ActiveOrderCount >= Widget.Data.MaxActiveOrders)
                    disabledReason = Lang.Get("belvarex:shiptrading-gui-route-order-limit", Widget.Data.MaxActiveOrders);
                else if (route.Tier > 0 && selectedShipId is null)
                    disabledReason = Lang.Get("belvarex:shiptrading-gui-route-need-ship", AtlasUi.Roman(route.Tier));

                // This is null when the barge is chosen, and Insurable is then asked about the
                // route with a null ship.
                var selectedShip = Widget.Data.Ships.FirstOrDefault(s => s.Id == selectedShipId);
                var insurable = RouteCard.Insurable(route, selectedShip);
                // Clearing the flag keeps a hidden checkbox from carrying a true value into the
                // booking.
                if (!insurable && _insured) _insured = false;
                if (insurable)
                {
                    // The insurance cost is stored as a fraction, so 0.05 is shown as 5. The
                    // checkbox is enabled only when an actions object exists.
                    children.Add(new AtlasCheckbox(_insured, Lang.Get("belvarex:shiptrading-gui-order-insurance", (int)Math.Round(Widget.Data.InsuranceCostPercent * 100)),
                        Widget.Actions != null,
                        () => SetState(() => _insured = !_insured)));
                    children.Add(Paragraph(Lang.Get("belvarex:shiptrading-gui-order-insurance-line",
                        RouteFacts.PremiumNames(Widget.Data, selectedShip), (int)Math.Round(Widget.Data.InsuranceCostPercent * 100))));
                }

                // The ship id and insurance flag are copied now, so the button books what this
                // build showed. The policy, however, is read from the field at the moment the
                // callback runs.
                var shipId = selectedShipId;
                var insured = _insured;
                children.Add(new Padding(EdgeInsets.Only(0, 8, 0, 0), new AtlasBollardHold(
                    Lang.Get("belvarex:shiptrading-gui-route-book"),
                    () => Widget.Actions?.BookVoyage(route.Id, shipId, _policy, insured),
                    enabled: disabledReason is null && Widget.Actions != null,
                    disabledReason: disabledReason)));
                return new Column(8, crossAxisAlignment: CrossAxisAlignment.Stretch, children: children);
            }

            private Widget PolicyLine(AtlasRouteVm route)
            {
                // Balanced and any value not listed fall back to the balanced description.
                var descriptionKey = _policy switch
                {
                    VoyagePolicy.Cautious => "belvarex:shiptrading-gui-policy-line-cautious",
                    VoyagePolicy.Risky => "belvarex:shiptrading-gui-policy-line-risky",
                    _ => "belvarex:shiptrading-gui-policy-line-balanced",
                };
                var entry = Widget.Data.Policies.FirstOrDefault(p => p.Policy == _policy);
                // For Cautious or Risky with a matching entry, each multiplier is shown as
                // its distance from 1 in percent: a duration of 1.25 gives 25 and a breakdown
                // chance of 0.6 gives 40. Taking Abs makes both increases and decreases print as
                // positive numbers.
                var description = _policy == VoyagePolicy.Balanced || entry is null
                    ? Lang.Get(descriptionKey)
                    : Lang.Get(descriptionKey,
                        (int)Math.Round(Math.Abs(1f - entry.DurationMult) * 100),
                        (int)Math.Round(Math.Abs(1f - entry.BreakdownChanceMult) * 100));

                // Hovering the short description reveals the full policy odds text.
                return new Tooltip(
                    child:
                        new Text(description, AtlasUi.Label with { Color = AtlasPalette.VellumMuted, SoftWrap = true }),
                    tooltip: new Text(RouteFacts.PolicyOdds(route, Widget.Data, _policy), AtlasUi.Body with { SoftWrap = true }));
            }

            /// <summary>
            /// Tapping clears the ship id, which selects the barge. Unlike ship rows, this plays no
            /// sound and has no pressed colour.
            /// </summary>
            private Widget BargeRow(bool selected)
            {
                return new MouseRegion(
                    child: new GestureDetector(
                        onTap: _ => SetState(() => _selectedShipId = null),
                        child: new AnimatedContainer(
                            new BoxStyle
                            {
                                Color = selected ? AtlasPalette.StateSelected : Vector4.Zero,
                                BorderColor = AtlasPalette.BurnishedGold.WithAlpha(0.8f),
                                BorderThickness = selected ? 1 : 0,
                                CornerRadius = new Vector4(3),
                                Padding = EdgeInsets.Symmetric(4, 8),
                            },
                            AtlasUi.Fast,
                            Curves.EaseOut,
                            child: new Text(Lang.Get("belvarex:shiptrading-gui-route-imperial-barge"),
                                AtlasUi.Label with { Color = selected ? AtlasPalette.BurnishedGold : AtlasPalette.VellumMuted }))),
                    cursor: MouseCursor.LinkSelect);
            }

            private static Widget Paragraph(string text)
                => new Text(text, AtlasUi.Body with { Color = AtlasPalette.VellumMuted, SoftWrap = true, MaxLines = 0 });

            /// <summary>
            /// The key is localized first and then upper-cased with invariant casing rules.
            /// </summary>
            private static Widget SectionLabel(string langKey)
                => new Text(Lang.Get(langKey).ToUpperInvariant(), AtlasUi.Label with { FontSize = 15, Color = AtlasPalette.BurnishedGold });
        }

        /// <summary>
        /// The selected flag and the odds text come from the parent on every build. The row itself
        /// keeps only its pressed highlight.
        /// </summary>
        private class ShipPickRow : StatefulWidget
        {
            public ShipPickRow(AtlasShipVm ship, bool selected, string odds, Action onSelect)
            {
                Ship = ship;
                Selected = selected;
                Odds = odds;
                OnSelect = onSelect;
            }

            public AtlasShipVm Ship { get; }
            public bool Selected { get; }
            public string Odds { get; }
            public Action OnSelect { get; }

            public override State CreateState() => new ShipPickRowState();

            private class ShipPickRowState : State<ShipPickRow>
            {
                /// <summary>
                /// Set true on tap down and false on tap up, so the hover colour shows only while
                /// the row is pressed.
                /// </summary>
                private bool _pressed;
                public override Widget Build(BuildContext context)
                {
                    var ship = Widget.Ship;
                    var rent = RouteCard.RentText(ship);
                    var sound = context.GetSoundPlayer();
                    return new MouseRegion(
                        child: new GestureDetector(
                            onTap: _ => { sound.Play("click", Pitch.Varied(0.95f), 0.15f); Widget.OnSelect(); },
                            onTapDown: _ => SetState(() => _pressed = true),
                            onTapUp: _ => SetState(() => _pressed = false),
                            child: new AnimatedContainer(
                            new BoxStyle
                            {
                                Color = Widget.Selected ? AtlasPalette.StateSelected : _pressed ? AtlasPalette.StateHover : Vector4.Zero,
                                BorderColor = AtlasPalette.BurnishedGold.WithAlpha(0.8f),
                                BorderThickness = Widget.Selected ? 1 : 0,
                                CornerRadius = new Vector4(3),
                                Padding = EdgeInsets.Symmetric(4, 8),
                            },
                            AtlasUi.Fast,
                            Curves.EaseOut,
                            child: new Row(8, crossAxisAlignment: CrossAxisAlignment.Center, children: new Widget[]
                            {
                                new ShipImage(ship.Tier, ship.Status, width: 44, height: 31),
                                new Expanded(
                                    new Column(1, crossAxisAlignment: CrossAxisAlignment.Start, mainAxisSize: MainAxisSize.Min, children: new Widget[]
                                    {
                                        new AnimatedText(ship.Name, AtlasUi.Label with { Color = Widget.Selected ? AtlasPalette.BurnishedGold : (_pressed ? AtlasPalette.Vellum : AtlasPalette.VellumMuted) }, AtlasUi.Fast, Curves.EaseOut),
                                        AtlasUi.Figures(Widget.Odds, AtlasUi.Caption with { FontSize = 14, Color = AtlasPalette.VellumMuted }),
                                    }), 1),
                                rent.Length > 0 ? AtlasUi.Figures(rent, AtlasUi.Caption) : new SizedBox(),
                            }))), cursor: MouseCursor.LinkSelect);
                }
            }
        }
    }
}
