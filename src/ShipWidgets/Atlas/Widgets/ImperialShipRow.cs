/*
 * Builds one fleet card from an AtlasShipVm: a bordered panel with a column of portrait, name,
 * tier caption and freight list. The name and the freight each sit inside a Tooltip: the first
 * widget is what the card shows, the second is the full text. The freight tooltip joins every item
 * onto one line and adds the insurance rule beneath it. CardWidth splits a width into two cards
 * with a Gutter between them.
 */
using System.Linq;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using Gui.Widgets.Overlay;
using OpenTK.Mathematics;
using SkiaSharp;
using Vintagestory.API.Config;

namespace belvarex.ShipWidgets.Atlas.Widgets;

//A fleet card: portrait, name, tier and freight,
//with tooltips for the full name and the whole freight list.
public class ImperialShipRow(AtlasShipVm ship) : StatelessWidget
{
    /// <summary>
    /// For a width of 500, CardWidth gives (500 − 16) / 2 − 1 = 241. Two cards plus the gutter come
    /// to 498, leaving 2 pixels spare.
    /// </summary>
    public const float Gutter = 16f;
    /// <summary>
    /// Both the scaled bitmap and the ShipImage fallback use these sizes, so the card's top is the
    /// same either way.
    /// </summary>
    internal const int PortraitWidth = 140;
    internal const int PortraitHeight = 90;

    public AtlasShipVm Ship { get; } = ship;

    //Two to a row across whatever width holds them.
    internal static float CardWidth(float width) => (width - Gutter) / 2f - 1f;

    //A bordered panel holding the card's column.
    public override Widget Build(BuildContext context)
    {
        var ship = Ship;
        // Shown on one line on the card, and in full in the tooltip.
        var identity = ship.Name;

        // A 1-pixel gold border at 24%, with 12 pixels of padding on every side.
        var card = new BoxStyle
        {
            Color = AtlasPalette.Panel,
            BorderThickness = 1,
            BorderColor = AtlasPalette.BurnishedGold.WithAlpha(0.24f),
            Padding = EdgeInsets.All(12)
        };

        // Stretch makes each line span the card's inner width; the 8-pixel spacing falls between
        // all entries.
        return new Container(card, new Column(8, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min, children: [
            //A portrait in the liner's frame, held at one baked size.
            new Center(Portrait(ship)),

            //The liner's name fits one line over the tier's caption: tipped when it cuts short.
            new Tooltip(
                new Text(identity, AtlasUi.Body with { SoftWrap = true, MaxLines = 1 }),
                new Text(identity, AtlasUi.Body)),

            new Text(Lang.Get("belvarex:shiptrading-gui-tier-n", AtlasUi.Roman(ship.Tier)), AtlasUi.Caption),

            new SizedBox(height: 4),

            //Its freight, one line per item beneath its tier.
            new Tooltip(
                new Column(2, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min, children: ship.Rent.Select(FreightLine).ToList()),
                new Column(2, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min, children:
                [
                    new Text(string.Join(", ", ship.Rent.Select(r => $"{r.Name} ×{r.Quantity}")), AtlasUi.Body),

                    //The insurance rule beneath the freight list.
                    new Text(Lang.Get("belvarex:shiptrading-gui-insurance-rule"),
                        AtlasUi.Caption with { Color = AtlasPalette.VellumMuted, SoftWrap = true })
                ]))
        ]));
    }

    //The liner's portrait baked at a fixed size; the drawn ship image stands in when no bitmap resolves.
    private static Widget Portrait(AtlasShipVm ship)
    {
        // Either way the path comes from tier and status, so the portrait changes when the ship's
        // status does.
        var image = AtlasMaterials.Scaled(
            ShipImage.ResolvePath(ship.Tier, ship.Status), PortraitWidth, PortraitHeight, false);

        // When Scaled returns null, the ship is drawn at the same 140 by 90. Otherwise the
        // NineSliceBox has zero insets and size overrides, so the bitmap fills that box.
        return image is null
            ? new ShipImage(ship.Tier, ship.Status, PortraitWidth, PortraitHeight)
            : new SizedBox(PortraitWidth, PortraitHeight, new NineSliceBox(image,
                EdgeInsets.All(0), width: PortraitWidth, height: PortraitHeight));
    }

    //A freight line: the quantity in gold, then the item's name.
    private static Widget FreightLine(AtlasItemAmount rent) => new Row(8, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Max, children: [
        new Text("×" + rent.Quantity, AtlasUi.Label with
        {
            FontSize = 19,
            FontFamily = "EB Garamond",
            Color = AtlasPalette.GoldBright,
            SoftWrap = true
        }),

        new Expanded(new Text(rent.Name, AtlasUi.Caption with { Color = AtlasPalette.VellumMuted, SoftWrap = true }))
    ]);
}
