/*
 * Builds the fleet page as layered paint: a dark backdrop, then a scene of the first ship marked
 * as the player's together with the open orders, then either that ship's card and action plates or
 * a centered first-steps panel when the player has no ship. The state owns one reveal animation.
 * It is started in InitState and disposed with the state, and the overlays share it with stagger
 * indexes 0 and 1 so they appear in turn. The action plates sum the ship's pending earnings and
 * call back through the actions interface. The coin icon resolves the currency code to a game item
 * through the client world, or through the test override when that is set.
 */
using System.Collections.Generic;
using System.Linq;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using belvarex.ShipWidgets.Atlas.Widgets;

namespace belvarex.ShipWidgets.Atlas.Pages;

/// <summary>Flagship portrait and action deck: ship details mid-stage.</summary>
public class FleetPage : StatefulWidget
{
    /// <summary>
    /// Actions may be null: the page still builds, the collect plate is then given false as its
    /// third argument, and the collect call is skipped by the null-conditional.
    /// </summary>
    public FleetPage(AtlasViewData data, IAtlasActions actions) { Data = data; Actions = actions; }
    public AtlasViewData Data { get; }
    public IAtlasActions? Actions { get; }

    public override State CreateState() => new FleetPageState();

    /// <summary>
    /// Test override for the coin stack resolution; when set it replaces
    /// <see cref="CoinStack"/>.
    /// </summary>
    internal static System.Func<string, ItemStack?>? CoinStackOverride;

    private sealed class FleetPageState : State<FleetPage>
    {
        private AnimationController? _reveal;

        public override void InitState()
        {
            base.InitState();
            // A 520 ms controller ticked by the owner's ticker provider; Forward plays it once
            // from the start.
            _reveal = new AnimationController(System.TimeSpan.FromMilliseconds(520), Element.Owner.GetTickerProvider());
            _reveal.Forward();
        }

        public override void Dispose()
        {
            // The controller is only created in InitState, so this assumes InitState ran; it is
            // released before the base disposal.
            _reveal!.Dispose();
            base.Dispose();
        }

        public override Widget Build(BuildContext context)
        {
            // Only the first ship marked IsMine becomes the flagship; a null result selects the
            // empty-lot layout below.
            AtlasShipVm? flagship = Widget.Data.Ships.FirstOrDefault(s => s.IsMine);
            IReadOnlyList<AtlasOrderVm> orders = Widget.Data.Orders;
            return new LayoutBuilder((_, constraints) =>
            {
                // Unbounded constraints report infinity, so the fixed fallbacks of 1220 by 780
                // keep every SizedBox finite.
                float width = constraints.MaxWidth; if (!System.Single.IsFinite(width)) width = 1220f;
                float height = constraints.MaxHeight; if (!System.Single.IsFinite(height)) height = 780f;

                Widget scene = new FleetScene(flagship, orders);
                // The card takes 40% of the width, capped at 520: width 1000 gives 400, and width
                // 1600 gives 520.
                float cardWidth = System.Math.Min(width * 0.4f, 520);
                float margin = 16f;
                // Stack children paint in list order, so the backdrop and scene sit under the
                // overlays added next.
                var layers = new List<Widget>
                {
                    new SizedBox(width, height, new Container(new BoxStyle { Color = AtlasPalette.NightDeep })),
                    new SizedBox(width, height, scene),
                };

                if (flagship != null)
                {
                    layers.Add(new Positioned(left: margin, bottom: margin,
                        child: AtlasUi.StaggeredReveal(_reveal!, 0, new SizedBox(
                            width: cardWidth, child: ShipCard.Papers(flagship, Widget.Actions, cardWidth)))));
                    layers.Add(new Positioned(right: margin, bottom: margin,
                        child: AtlasUi.StaggeredReveal(_reveal!, 1, ActionDock(flagship, Widget.Data, Widget.Actions))));
                }
                else
                {
                    // The empty panel is at most 480 wide and keeps a 16 margin each side; at
                    // width 400 it is 368 wide with its left edge at (400 - 368) / 2 = 16.
                    float emptyWidth = System.Math.Min(width - margin * 2, 480);
                    layers.Add(new Positioned(left: (width - emptyWidth) / 2, bottom: margin,
                        child: AtlasUi.StaggeredReveal(_reveal!, 0, BuildEmptyPanel(emptyWidth))));
                }

                return new SizedBox(width, height, new Stack(layers));
            });
        }

        /// <summary>The flagship's actions as brass plates: collecting pending
        /// earnings, when there are any, and going to the shipyard.</summary>
        private static Widget ActionDock(AtlasShipVm ship, AtlasViewData data, IAtlasActions? actions)
        {
            var actionChildren = new List<Widget>();
            int pending = 0;
            // Pending sums every earning's quantity, so earnings of 3 and 5 give 8 in the plate
            // footer; at zero only the shipyard plate is built.
            foreach (var earning in ship.Earnings) pending += earning.Quantity;
            if (pending > 0)
                actionChildren.Add(new AtlasBrassPlate(Lang.Get("belvarex:shiptrading-gui-fleet-collect-rent", ""), () =>
                {
                    AtlasSounds.Play("ui_collect_coins", 0.3f);
                    actions?.CollectEarnings(ship.Id);
                }, actions != null, icon: CoinIcon(data), trailing: RouteFacts.Money(data, pending)));
            // The shipyard plate is always built and always passes true; its press does nothing
            // when the mod system instance is null.
            actionChildren.Add(new AtlasBrassPlate(Lang.Get("belvarex:shiptrading-gui-ship-goto-shipyard"),
                () => AtlasGuiModSystem.Instance?.NavigateToShipyard(ship.Id), true));
            return new Gui.Widgets.Layout.Row(12, children: actionChildren);
        }

        /// <summary>The company's posted currency as a vanilla-rendered item
        /// display, shrunk to the line's height. Null when the
        /// currency code does not resolve to an item or block, so the row falls
        /// back to text alone.</summary>
        private static Widget? CoinIcon(AtlasViewData data)
        {
            string code = data.CurrencyCopper;
            // An empty currency code returns null before any lookup or override call.
            if (code.Length == 0) return null;
            ItemStack? stack = CoinStackOverride != null
                ? CoinStackOverride(code)
                : CoinStack(code);
            return stack == null ? null : new ItemStackDisplay(stack, 22, 22, 48);
        }

        private static ItemStack? CoinStack(string code)
        {
            IClientWorldAccessor? world = AtlasGuiModSystem.Instance?.Capi?.World;
            if (world == null) return null;
            // Game is passed as the default domain, so a code without a domain prefix resolves
            // there.
            var location = AssetLocation.Create(code, "game");
            // The item lookup is tried first and the block lookup only when it returns null; the
            // cast gives both branches one type.
            var item = (CollectibleObject?)world.GetItem(location) ?? world.GetBlock(location);
            return item == null ? null : new ItemStack(item);
        }

        /// <summary>The empty lot as a parchment panel: the title and the
        /// first steps as numbered rows. Sized to its own height; the caller
        /// pins it bottom-center over the empty stage.</summary>
        private static Widget BuildEmptyPanel(float width)
        {
            // The content column is 32 narrower than the panel, so a 480 panel holds a 448 column.
            var content = new SizedBox(width: width - 32, child: new Column(12, crossAxisAlignment: CrossAxisAlignment.Stretch, children: new Widget[]
            {
                new Text(Lang.Get("belvarex:shiptrading-gui-fleet-empty"),
                    AtlasUi.Subtitle.With(c => { c.SoftWrap = true; c.MaxLines = 0; c.Align = TextAlignment.Center; c.Color = AtlasPalette.Vellum; })),
                Step("1", Lang.Get("belvarex:shiptrading-gui-fleet-grant-hint")),
                Step("2", Lang.Get("belvarex:shiptrading-gui-fleet-step-register"),
                    Lang.Get("belvarex:shiptrading-gui-fleet-empty-hint")),
            }));
            return AtlasMaterials.Panel(content, width: width);
        }

        /// <summary>
        /// A step row is the number medallion, a 12 gap, then a column that takes the remaining
        /// width; a null hint still adds an empty SizedBox as the column's second child.
        /// </summary>
        private static Widget Step(string number, string text, string? hint = null)
        {
            return new Row(mainAxisSize: MainAxisSize.Max, children: new Widget[]
            {
                ShipCard.Medallion(number),
                new SizedBox(width: 12),
                new Expanded(new Column(children: new Widget[]
                {
                    new Text(text, AtlasUi.Body.With(c => { c.Color = AtlasPalette.VellumMuted; c.SoftWrap = true; c.MaxLines = 0; })),
                    hint == null ? new SizedBox() :
                        new Padding(EdgeInsets.Only(top: 4),
                            new Text(hint, AtlasUi.Caption.With(c => { c.SoftWrap = true; c.MaxLines = 0; }))),
                }), flex: 1),
            });
        }

    }
}
