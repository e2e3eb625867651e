/*
 * Builds the routes page: a chart pane on the left with port pins, a header and the selected
 * route's dossier, and a scrollable list of route cards and special-fleet ships on the right. The
 * only mutable state is the port filter and the selected route id. Pin clicks and card clicks
 * change them through SetState, and Build then recomputes everything from them. InitState creates
 * two animation controllers. One plays once to stagger the card reveals, and the other loops
 * endlessly and is shared by every map pin. Dispose must release both.
 */
using System.Collections.Generic;
using System.Linq;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using Gui.Widgets.Scroll;
using belvarex.ShipWidgets.Atlas.Widgets;
using OpenTK.Mathematics;
using SkiaSharp;
using Vintagestory.API.Config;

namespace belvarex.ShipWidgets.Atlas.Pages;

/// <summary>
/// The widget only carries the data and action sink; everything that changes on interaction lives
/// in RoutesPageState.
/// </summary>
public class RoutesPage : StatefulWidget
{
    public RoutesPage(AtlasViewData data, IAtlasActions actions)
    {
        Data = data;
        Actions = actions;
    }

    public AtlasViewData Data { get; }

    public IAtlasActions Actions { get; }

    // Relative port pin positions on the chart image.
    private static readonly Dictionary<string, Vector2> PortPositions = new()
    {
        ["stcuthbert"] = new Vector2(0.161f, 0.243f),
        ["threewinds"] = new Vector2(0.445f, 0.164f),
        ["empire"] = new Vector2(0.749f, 0.376f),
        ["southreach"] = new Vector2(0.332f, 0.946f)
    };

    public override State CreateState() => new RoutesPageState();

    private class RoutesPageState : State<RoutesPage>
    {
        /// <summary>
        /// Null means no port filter: the list then shows every route at a charted port, plus a
        /// separate section for routes at unmapped ports. It changes only through OnPinClick.
        /// </summary>
        private string? _filterPortId;
        /// <summary>
        /// May name a route that is no longer visible or unlocked, so Build re-resolves it on every
        /// pass and writes the result back.
        /// </summary>
        private string? _selectedRouteId;
        /// <summary>
        /// Assigned in InitState, which runs before any Build, so the null-forgiving initialiser is
        /// never observed.
        /// </summary>
        private AnimationController _reveal = null!;
        private AnimationController _pulse = null!;

        public override void InitState()
        {
            base.InitState();
            // Run forward once; each card reads a staggered slice of this single 520 ms run by its
            // reveal index.
            _reveal = new AnimationController(System.TimeSpan.FromMilliseconds(520), Element.Owner.GetTickerProvider());
            _reveal.Forward();
            _pulse = new AnimationController(System.TimeSpan.FromMilliseconds(1100), Element.Owner.GetTickerProvider());
            // Ping-pong loop: reaching the end reverses and returning to the start goes forward
            // again, so one full pulse cycle takes 2.2 s.
            _pulse.OnStatusChanged += status =>
            {
                if (status == AnimationStatus.Completed)
                {
                    _pulse.Reverse();
                }
                else if (status == AnimationStatus.Dismissed)
                {
                    _pulse.Forward();
                }
            };
            // The handler is attached before this first Forward, so the first completion already
            // turns the animation around.
            _pulse.Forward();
        }

        public override void Dispose()
        {
            _pulse.Dispose();
            _reveal.Dispose();
            base.Dispose();
        }

        public override Widget Build(BuildContext context)
        {
            var routes = Widget.Data.Routes;
            // With no routes at all, neither chart nor list is built, only the empty-state
            // message.
            if (routes.Count == 0)
            {
                return AtlasUi.EmptyState(Lang.Get("belvarex:shiptrading-gui-routes-empty"), Lang.Get("belvarex:shiptrading-gui-routes-empty-hint"));
            }

            var visible = VisibleRoutes(routes);
            // Unmapped-port routes are only listed when unfiltered, because a filter can only be
            // set from a pin and every pin is a mapped port.
            var other = _filterPortId == null
                ? routes.Where(r => !PortPositions.ContainsKey(r.PortId)).ToList()
                : new List<AtlasRouteVm>();
            // Keeps the previous selection if it is still visible and unlocked, otherwise takes
            // the first unlocked visible route; locked routes are never selected. Because
            // VisibleRoutes sorts unlocked routes first and then by tier, the fallback is the
            // lowest-tier unlocked route. Routes from the other section are matched as well.
            var selected = visible.Concat(other).FirstOrDefault(r => r.Id == _selectedRouteId && r.Unlocked)
                ?? visible.FirstOrDefault(r => r.Unlocked);
            // Written back so the card highlight in Cards matches the dossier shown in the chart
            // pane.
            _selectedRouteId = selected?.Id;

            return new Row(
                spacing: 24f,
                mainAxisAlignment: MainAxisAlignment.Start,
                crossAxisAlignment: CrossAxisAlignment.Stretch,
                mainAxisSize: Gui.Core.Layout.MainAxisSize.Max,
                children: new Widget[]
                {
                    new Expanded(BuildChartPane(selected), flex: 6),
                    new Expanded(BuildOffersPane(visible, other), flex: 5)
                });
        }

        /// <summary>
        /// Unfiltered keeps only routes whose port has a pin; filtered keeps only that port.
        /// Descending on a bool puts true first, so for [B locked t1, A unlocked t3, C unlocked t2]
        /// the result is C, A, B.
        /// </summary>
        private List<AtlasRouteVm> VisibleRoutes(List<AtlasRouteVm> routes)
        {
            IEnumerable<AtlasRouteVm> filtered = _filterPortId == null
                ? routes.Where(r => PortPositions.ContainsKey(r.PortId))
                : routes.Where(r => r.PortId == _filterPortId);
            return filtered.OrderByDescending(r => r.Unlocked).ThenBy(r => r.Tier).ToList();
        }

        private Widget BuildChartPane(AtlasRouteVm? selected)
        {
            return new Column(
                mainAxisAlignment: MainAxisAlignment.Start,
                crossAxisAlignment: CrossAxisAlignment.Stretch,
                mainAxisSize: Gui.Core.Layout.MainAxisSize.Max,
                children: new Widget[]
                {
                    BuildHeader(),
                    BuildChart(),
                    new Text(Lang.Get("belvarex:shiptrading-gui-routes-pick-hint"), AtlasUi.Caption with { SoftWrap = true, MaxLines = 0 }),
                    selected == null
                        ? new Expanded(AtlasUi.EmptyState(Lang.Get("belvarex:shiptrading-gui-routes-pick-route"), Lang.Get("belvarex:shiptrading-gui-routes-pick-hint")), flex: 1)
                        : new Expanded(new RouteDossier(selected, Widget.Data, Widget.Actions), flex: 1)
                },
                spacing: 16f);
        }

        /// <summary>
        /// The 1600:900 aspect ratio matches the fractional pin positions to the stretched map
        /// image at any size.
        /// </summary>
        private Widget BuildChart()
        {
            return new Container(
                decoration: new BoxStyle
                {
                    Color = AtlasPalette.NightDeep,
                    BorderColor = AtlasPalette.BurnishedGold.WithAlpha(0.55f),
                    BorderThickness = 1f,
                    CornerRadius = new Vector4(6),
                    Padding = EdgeInsets.All(4),
                    BoxShadows = AtlasUi.RestShadow,
                    ClipBehavior = Gui.Core.Framework.ClipBehavior.AntiAlias
                },
                child: new AspectRatio(
                    new LayoutBuilder((_, constraints) => BuildMap(constraints)),
                    ratio: 1600f / 900f));
        }

        /// <summary>
        /// Each pin is a 110×56 box offset by 55 and 39 so that its anchor point sits at the
        /// fractional position, then clamped inside the chart. At 400×225, southreach's top is
        /// 0.946×225−39 ≈ 173.9, clamped to 225−56 = 169. Max(0, …) keeps the clamp range valid
        /// when the chart is smaller than a pin.
        /// </summary>
        private Widget BuildMap(LayoutConstraints constraints)
        {
            var size = constraints.Biggest;
            var children = new List<Widget>
            {
                new Image("belvarex", "textures/ship_trading/map.png", BoxFit.Fill)
            };
            foreach (var (portId, pos) in PortPositions)
            {
                var routes = Widget.Data.Routes.Where(r => r.PortId == portId).ToList();
                // Judged over all routes at the port, regardless of filter. No routes gives Empty,
                // any unlocked route gives Open, otherwise Locked.
                var kind = routes.Count == 0
                    ? MapPinKind.Empty
                    : routes.Any(r => r.Unlocked) ? MapPinKind.Open : MapPinKind.Locked;
                var left = MathHelper.Clamp(pos.X * size.X - 55f, 0f, System.Math.Max(0f, size.X - 110f));
                var top = MathHelper.Clamp(pos.Y * size.Y - 39f, 0f, System.Math.Max(0f, size.Y - 56f));
                children.Add(new Positioned(
                    left: left,
                    top: top,
                    width: 110f,
                    height: 56f,
                    child: new MapPin(portId, Lang.Get("belvarex:shiptrading-gui-port-" + portId), kind, _filterPortId == portId, OnPinClick, routes.Count(r => r.Unlocked), _pulse)));
            }

            // The image is the first child so the pins paint over it.
            return new Stack(children);
        }

        private Widget BuildOffersPane(List<AtlasRouteVm> visible, List<AtlasRouteVm> other)
        {
            // Reached when a filtered port has no routes, for example a pin of kind Empty.
            if (visible.Count == 0 && other.Count == 0)
            {
                return AtlasUi.EmptyState(Lang.Get("belvarex:shiptrading-gui-routes-empty-port"), Lang.Get("belvarex:shiptrading-gui-routes-empty-hint"));
            }

            // Passed by ref through both card lists so stagger indices run on. With 3 visible and
            // 2 other cards, the special-fleet ships start at index 5.
            var reveal = 0;
            var items = new List<Widget>();
            items.AddRange(Cards(visible, ref reveal));
            if (other.Count > 0)
            {
                items.Add(new Padding(EdgeInsets.Only(top: 8), AtlasUi.SectionHeader(Lang.Get("belvarex:shiptrading-gui-routes-other"))));
                items.AddRange(Cards(other, ref reveal));
            }

            var imperial = Widget.Data.Ships.Where(s => s.IsImperial).ToList();
            if (imperial.Count > 0)
            {
                items.Add(BuildImperial(imperial, reveal));
            }

            // Keyed by the filter id, or the empty string when unfiltered, so the key differs for
            // each filter.
            return new AtlasEnter(
                new SingleChildScrollView(
                    new Padding(
                        EdgeInsets.Symmetric(vertical: 8, horizontal: 8),
                        new Column(
                            mainAxisAlignment: MainAxisAlignment.Start,
                            crossAxisAlignment: CrossAxisAlignment.Stretch,
                            mainAxisSize: Gui.Core.Layout.MainAxisSize.Max,
                            children: items,
                            spacing: 12f))),
                token: _filterPortId ?? "",
                rise: 14f);
        }

        /// <summary>
        /// Each card's click sets the selection through SetState, which triggers a rebuild and
        /// re-resolution in Build.
        /// </summary>
        private List<Widget> Cards(List<AtlasRouteVm> routes, ref int reveal)
        {
            var cards = new List<Widget>(routes.Count);
            foreach (var route in routes)
            {
                // The post-increment gives this card the current index and advances the shared
                // counter for the next one.
                cards.Add(AtlasUi.StaggeredReveal(_reveal, reveal++, new RouteCard(route, Widget.Data, route.Id == _selectedRouteId, () => SetState(() => _selectedRouteId = route.Id))));
            }

            return cards;
        }

        /// <summary>
        /// Ship indices continue from the given start as reveal plus position; this is the last
        /// section, so the counter is not passed back.
        /// </summary>
        private Widget BuildImperial(List<AtlasShipVm> imperial, int reveal)
        {
            return new Padding(
                EdgeInsets.Only(top: 8),
                new Column(
                    mainAxisAlignment: MainAxisAlignment.Start,
                    crossAxisAlignment: CrossAxisAlignment.Stretch,
                    mainAxisSize: Gui.Core.Layout.MainAxisSize.Min,
                    children: new Widget[]
                    {
                        AtlasUi.SectionHeader(
                            Lang.Get("belvarex:shiptrading-gui-fleet-imperial"),
                            trailing: AtlasUi.Figures(Lang.Get("belvarex:shiptrading-gui-fleet-imperial-count", imperial.Count), AtlasUi.Caption)),
                        new Text(Lang.Get("belvarex:shiptrading-gui-fleet-imperial-hint"), AtlasUi.Caption with { SoftWrap = true, MaxLines = 0 }),
                        new LayoutBuilder((_, constraints) => new Wrap(
                            spacing: 16f,
                            runSpacing: 16f,
                            alignment: MainAxisAlignment.Start,
                            children: imperial.Select((s, i) => AtlasUi.StaggeredReveal(_reveal, reveal + i, new SizedBox(width: ImperialShipRow.CardWidth(constraints.MaxWidth), child: new ImperialShipRow(s)))).ToList()))
                    },
                    spacing: 8f));
        }

        /// <summary>
        /// The title is the routes tab label when unfiltered or the port name when filtered. The
        /// order badge turns to danger once active orders reach the maximum, and a second danger
        /// badge appears without a trade document.
        /// </summary>
        private Widget BuildHeader()
        {
            var title = _filterPortId == null
                ? Lang.Get("belvarex:shiptrading-gui-tab-routes")
                : Lang.Get("belvarex:shiptrading-gui-port-" + _filterPortId);
            var pips = new List<Widget>
            {
                new AtlasBadge(Lang.Get("belvarex:shiptrading-gui-orders-title", Widget.Data.ActiveOrderCount, Widget.Data.MaxActiveOrders), Widget.Data.ActiveOrderCount >= Widget.Data.MaxActiveOrders ? BadgeTone.Danger : BadgeTone.Good)
            };
            if (!Widget.Data.HasTradeDoc)
            {
                pips.Add(new AtlasBadge(Lang.Get("belvarex:shiptrading-gui-route-need-tradedoc"), BadgeTone.Danger));
            }

            return new Column(
                mainAxisAlignment: MainAxisAlignment.Start,
                crossAxisAlignment: CrossAxisAlignment.Stretch,
                mainAxisSize: Gui.Core.Layout.MainAxisSize.Min,
                children: new Widget[]
                {
                    new AtlasEnter(new Text(title.ToUpperInvariant(), AtlasUi.Stamped(AtlasUi.Headline, AtlasPalette.BurnishedGold)), token: _filterPortId ?? "", rise: 8f),
                    new Wrap(spacing: 8f, runSpacing: 4f, children: pips)
                },
                spacing: 8f);
        }

        private void OnPinClick(string portId)
        {
            // Toggle: clicking the pin that is already the filter clears it, and clicking any
            // other pin switches the filter to that port.
            SetState(() => _filterPortId = _filterPortId == portId ? null : portId);
        }
    }
}
