/*
 * Builds a small text chip that reveals, as a tooltip, a key of the chart's three node shapes.
 * Each row pairs a 32 px sample with a localized name and description. The sample is painted with
 * the purchased face gradient and bright gold border, and its language keys are formed from the
 * entry's key string.
 */
using System.Collections.Generic;
using Gui.Rendering;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using Gui.Widgets.Overlay;
using Gui.Widgets.Painting;
using SkiaSharp;
using Vintagestory.API.Config;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>A three-entry key that decodes the chart's shapes, shown as the tooltip of a small label chip.</summary>
public class ShipyardLegend : StatelessWidget
{
    /// <summary>
    /// This is the side length of each sample, used for both the SizedBox slot and the drawn shape.
    /// </summary>
    private const float SampleDiameter = 32f;

    /// <summary>
    /// The order here is the order of rows in the key. Each Key string yields the lookup
    /// belvarex:shiptrading-gui-sy-legend-{key} and the same key with -desc appended.
    /// </summary>
    private static readonly (MedallionShape Shape, string Key)[] Entries =
    [
        (MedallionShape.Circle, "node"),
        (MedallionShape.Octagon, "keystone"),
        (MedallionShape.Hexagon, "spec"),
    ];

    /// <summary>
    /// The chip is the hover target, and the column of entries is the tooltip content.
    /// </summary>
    public override Widget Build(BuildContext context) => new Tooltip(
        Chip(),
        Key());

    // The chip reads as a label, not a button.
    private static Widget Chip() => new Container(
        new BoxStyle
        {
            Color = AtlasPalette.NightDeep.WithAlpha(0.75f),
            BorderThickness = 1f,
            BorderColor = AtlasPalette.BurnishedGold.WithAlpha(0.4f),
            CornerRadius = new OpenTK.Mathematics.Vector4(3f),
            Padding = EdgeInsets.Symmetric(3f, 8f),
        },
        new Text(
            Lang.Get("belvarex:shiptrading-gui-sy-legend"),
            AtlasUi.Label with { FontSize = 15f, Color = AtlasPalette.VellumMuted }));

    private static Widget Key() => new Column(
        spacing: 8f,
        children: EntriesWidget());

    private static IEnumerable<Widget> EntriesWidget()
    {
        foreach (var (shape, key) in Entries)
        {
            yield return Entry(shape, key);
        }
    }

    /// <summary>The purchased medallion face, scaled to key size, beside its name and description.</summary>
    private static Widget Entry(MedallionShape shape, string key) =>
        new Row(spacing: 12f, crossAxisAlignment: CrossAxisAlignment.Center, children:
        [
            Sample(shape),
            new Column(spacing: 1f, children:
            [
                new Text(
                    Lang.Get($"belvarex:shiptrading-gui-sy-legend-{key}"),
                    AtlasUi.Label with { FontSize = 16f }),
                new Text(
                    Lang.Get($"belvarex:shiptrading-gui-sy-legend-{key}-desc"),
                    AtlasUi.Caption with { FontSize = 15f })
            ])
        ]);

    /// <summary>
    /// Circle is drawn as a plain container whose corner radius is half its side, which rounds the
    /// square into a circle. The other shapes go through ShipyardMedallion, with the doubleRim flag set
    /// only for Hexagon.
    /// </summary>
    private static Widget Sample(MedallionShape shape) => new SizedBox(
        width: SampleDiameter,
        height: SampleDiameter,
        child: shape == MedallionShape.Circle
            ? new Container(new BoxStyle
            {
                Width = SampleDiameter,
                Height = SampleDiameter,
                Gradient = ShipyardNodeWidget.FaceBought,
                CornerRadius = new OpenTK.Mathematics.Vector4(SampleDiameter / 2f),
                BorderThickness = 1.4f,
                BorderColor = AtlasPalette.GoldBright,
            })
            : new ShipyardMedallion(
                shape,
                diameter: SampleDiameter,
                face: ShipyardNodeWidget.FaceBought,
                rimColor: AtlasPalette.GoldBright,
                rimThickness: 1.4f,
                bevelColor: AtlasPalette.NightDeep.WithAlpha(0.35f),
                doubleRim: shape == MedallionShape.Hexagon));
}
