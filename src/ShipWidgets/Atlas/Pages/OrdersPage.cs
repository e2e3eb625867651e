/*
 * Builds the cargo order board. Orders are split into open and in-transit groups, each sorted by
 * end time and laid out as a responsive grid of cards under a header with the active/cap count, a
 * gauge and badges. The state owns two controllers on the element owner's ticker: a one-shot
 * reveal for the staggered first appearance and a looping pulse for the waiting-section dot. Both
 * are created in InitState and disposed with the state. A set of seen order IDs, kept across
 * builds, lets cards added later play their own entry animation instead of the stagger.
 */
using Gui.Core.Framework;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Gestures;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using Gui.Widgets.Scroll;
using belvarex.ShipWidgets.Atlas.Widgets;
using OpenTK.Mathematics;
using Vintagestory.API.Config;

namespace belvarex.ShipWidgets.Atlas.Pages;

/// <summary>HQ → "Cargo orders": the open-market board, split into
/// waiting orders and orders in transit.</summary>
public class OrdersPage : StatefulWidget
{
    public OrdersPage(AtlasViewData data, IAtlasActions actions) : base(null)
    {
        Data = data;
        Actions = actions;
    }

    public AtlasViewData Data { get; }
    public IAtlasActions Actions { get; }

    public override State CreateState() => new OrdersPageState();

    private class OrdersPageState : State<OrdersPage>
    {
        /// <summary>
        /// Used both to work out how many columns fit and as the fixed card width when the
        /// available width is unbounded.
        /// </summary>
        private const float CardWidth = 440f;
        /// <summary>
        /// Caps how wide a card may stretch when few columns share a wide space.
        /// </summary>
        private const float MaxCardWidth = 520f;
        private const float BerthGaugeWidth = 96f;
        /// <summary>
        /// Stays false until the first non-empty build has recorded its order IDs, so those first
        /// cards are not treated as arrivals.
        /// </summary>
        private bool _primed;
        private AnimationController _pulse = null!;
        private AnimationController _reveal = null!;

        public override void InitState()
        {
            base.InitState();
            // The reveal runs only once, for 520 ms, starting when the state is created. Stagger
            // slots are read against this single run.
            _reveal = new AnimationController(System.TimeSpan.FromMilliseconds(520), Element.Owner.GetTickerProvider());
            _reveal.Forward();
            _pulse = new AnimationController(System.TimeSpan.FromMilliseconds(1100), Element.Owner.GetTickerProvider());
            // Reversing on Completed and going forward on Dismissed makes the pulse ping-pong
            // forever, with 1100 ms each way, until the controller is disposed.
            _pulse.OnStatusChanged += status =>
            {
                if (status is AnimationStatus.Completed) _pulse.Reverse();
                else if (status is AnimationStatus.Dismissed) _pulse.Forward();
            };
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
            var data = Widget.Data;
            // This returns before the seen set and _primed are updated. The first orders to appear
            // after an empty board therefore count as the initial build and get the stagger, not
            // AtlasEnter.
            if (data.Orders.Count == 0)
            {
                return AtlasUi.EmptyState(Lang.Get("belvarex:shiptrading-gui-orders-empty"),
                    Lang.Get("belvarex:shiptrading-gui-orders-empty-hint"));
            }

            // Every status other than InTransit counts as open. Both lists put the soonest
            // EndUnixTs first.
            var open = data.Orders.Where(o => o.Status != AtlasOrderStatus.InTransit).OrderBy(o => o.EndUnixTs).ToList();
            var transit = data.Orders.Where(o => o.Status == AtlasOrderStatus.InTransit).OrderBy(o => o.EndUnixTs).ToList();

            // Cards that appear after the first build enter with their own
            // animation; the first build only runs the staggered reveal.
            var arrivals = _primed
                ? data.Orders.Where(o => !_seenOrderIds.Contains(o.Id)).Select(o => o.Id).ToHashSet()
                : new HashSet<System.Guid>();
            // IDs are only ever added, never removed. An order that leaves and later comes back
            // with the same ID will not play the arrival animation again.
            foreach (var order in data.Orders) _seenOrderIds.Add(order.Id);
            _primed = true;

            // Section headers appear only when both groups are present. A single group is shown
            // bare.
            bool splitSections = open.Count > 0 && transit.Count > 0;
            // One counter runs across both grids, so the stagger continues from the open cards
            // into the transit cards. For example, 3 open orders take slots 0 to 2 and the first
            // transit card takes slot 3.
            int slot = 0;
            var stack = new List<Widget>();
            if (open.Count > 0)
            {
                if (splitSections)
                    stack.Add(AtlasUi.SectionHeader(Lang.Get("belvarex:shiptrading-gui-orders-section-waiting"), BuildPulseDot()));
                stack.Add(Grid(open, arrivals, ref slot));
            }
            if (transit.Count > 0)
            {
                if (splitSections)
                    stack.Add(new Padding(EdgeInsets.Only(top: 8f),
                        AtlasUi.SectionHeader(Lang.Get("belvarex:shiptrading-gui-ship-status-intransit"))));
                stack.Add(Grid(transit, arrivals, ref slot));
            }

            // The header stays fixed at the top, and only the card sections scroll beneath it.
            return new Column(16f, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Max,
            [
                BuildHeader(open.Count),
                new Expanded(new SingleChildScrollView(
                    new Padding(EdgeInsets.Symmetric(8f, 8f), new Column(12f, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min, stack))), 1),
            ]);
        }

        private Widget Grid(List<AtlasOrderVm> orders, HashSet<System.Guid> arrivals, ref int slot)
        {
            // A lambda cannot capture a ref parameter, so the starting slot is copied into a
            // local. The counter is then advanced at once so the next grid starts after this one.
            int first = slot;
            slot += orders.Count;
            return new LayoutBuilder((_, constraints) =>
            {
                float w = constraints.MaxWidth;
                // Columns are floor(w / 440), clamped to 1 to 3, and the 12-pixel gaps are removed
                // before dividing the width. At w = 1000 that gives 2 columns of (1000 − 12) / 2 =
                // 494. At w = 1400 it gives 3 columns of about 458.7. At w = 300 it gives 1 column
                // of 300. An unbounded width gives 1 column of 440.
                int columns = float.IsPositiveInfinity(w) ? 1 : System.Math.Clamp((int)(w / CardWidth), 1, 3);
                float cardWidth = float.IsPositiveInfinity(w)
                    ? CardWidth
                    : System.Math.Min(MaxCardWidth, (w - 12f * (columns - 1)) / columns);
                // The 12-pixel spacing here must match the 12f gap subtracted in the width
                // calculation, or the last card in a full row would wrap.
                return new Wrap(FlexDirection.Row, 12f, 12f, MainAxisAlignment.Start, CrossAxisAlignment.Start,
                    MainAxisAlignment.Start,
                    orders.Select((order, i) =>
                        new SizedBox(cardWidth, null, Card(order, arrivals, first + i))).ToList());
            });
        }

        private Widget Card(AtlasOrderVm order, HashSet<System.Guid> arrivals, int slot)
        {
            var card = new OrderCard(order, Widget.Data, Widget.Actions);
            // Orders first seen in this build slide in with AtlasEnter. The rest are tied to the
            // shared reveal run at their slot position.
            return arrivals.Contains(order.Id)
                ? new AtlasEnter(card)
                : AtlasUi.StaggeredReveal(_reveal, slot, card);
        }

        private Widget BuildHeader(int waitingCount)
        {
            int active = Widget.Data.ActiveOrderCount;
            int cap = Widget.Data.MaxActiveOrders;
            // A cap of zero or below always counts as full, and the gauge is then fixed at 1
            // instead of dividing by the cap. For example, 3 active orders out of a cap of 4 fill
            // the gauge to 0.75.
            bool full = active >= cap;
            var tone = full ? AtlasPalette.GoldBright : AtlasPalette.BurnishedGold;

            var badges = new List<Widget>();
            if (full)
                badges.Add(new AtlasBadge(Lang.Get("belvarex:shiptrading-gui-route-order-limit", cap), BadgeTone.Warning));
            // The waiting count is the open list's size, so it includes every order not in
            // transit.
            if (waitingCount > 0)
                badges.Add(new AtlasBadge(Lang.Get("belvarex:shiptrading-gui-orders-waiting-n", waitingCount), BadgeTone.Info));

            return new Row(16f, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Max,
            [
                new Column(4f, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Min,
                [
                    new Row(4f, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Min,
                    [
                        new AtlasCountUp(active, AtlasUi.Stamped(AtlasUi.Display, tone) with { Color = tone }),
                        new Text($"/{cap}", AtlasUi.Display with
                        {
                            FontSize = 26f,
                            Color = AtlasPalette.VellumMuted,
                        }),
                    ]),
                    new SizedBox(BerthGaugeWidth, null, new AtlasGauge(cap > 0 ? active / (float)cap : 1f, full, height: 5f)),
                ]),
                new Expanded(AtlasUi.SectionHeader(Lang.Get("belvarex:shiptrading-gui-tab-orders"))),
                .. badges,
            ]);
        }

        /// <summary>
        /// Holds every order ID seen in a non-empty build. It is never cleared for the life of the
        /// state.
        /// </summary>
        private readonly HashSet<System.Guid> _seenOrderIds = new();

        /// <summary>RepaintBoundary over the dot keeps the pulse from
        /// repainting the page around it.</summary>
        private Widget BuildPulseDot() => new RepaintBoundary(new AnimatedBuilder(_pulse, _ =>
        {
            // As t goes from 0 to 1, the dot's alpha rises from 0.55 to 1. The glow alpha rises
            // from 0.15 to 0.45, and its blur grows from 3 to 10, rounded to whole pixels.
            float t = (float)_pulse.Value;
            return new Container(new BoxStyle
            {
                Width = 8,
                Height = 8,
                Color = AtlasPalette.GoldBright.WithAlpha(0.55f + 0.45f * t),
                CornerRadius = new Vector4(4f),
                BoxShadows =
                [
                    new BoxShadow(AtlasPalette.GoldBright.WithAlpha(0.15f + 0.3f * t), Vector2.Zero,
                        System.MathF.Round(3f + 7f * t)),
                ],
            });
        }));
    }
}
