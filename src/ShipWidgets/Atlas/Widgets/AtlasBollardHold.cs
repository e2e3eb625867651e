/*
 * Builds the hold-to-confirm control from a single progress value. When enabled, it hands OnCommit
 * and a builder to AtlasHoldButton, and each progress value rebuilds a row with a drawn bollard
 * and a legend. When disabled, it falls back to an inert AtlasActionButton carrying
 * DisabledReason. The bollard keeps a fixed iron base and adds up to three coils, each scaled and
 * faded by its share of progress, plus a trailing line end at full progress. The legend fills a
 * rule to RuleWidth times progress. AtlasMaterialsPalette supplies the shared colours, the rope
 * gradient and a round nail widget.
 */
using System;
using System.Collections.Generic;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using Vintagestory.API.Config;
using Align = Gui.Widgets.Layout.Alignment;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>Hold-to-confirm bollard for the one IRREVERSIBLE act: <c>[HOLD] LET GO LINES</c>.
/// Rope coils wind onto the bollard as the hold progresses; once the hold completes the action fires.</summary>
public class AtlasBollardHold : StatelessWidget
{
    /// <summary>
    /// Progress is split into this many equal shares, one per coil.
    /// </summary>
    private const int Coils = 3;
    private const float RuleWidth = 150f;

    public string Label { get; }                       // "LET GO LINES" — caller supplies the verb
    public Action OnCommit { get; }
    public bool Enabled { get; }
    public string? DisabledReason { get; }

    public AtlasBollardHold(string label, Action onCommit, bool enabled = true, string? disabledReason = null)
        : base(null)
    {
        // The label is uppercased once here, so it must not be null; Legend and the disabled
        // button both use this uppercased copy.
        Label = label.ToUpperInvariant();
        OnCommit = onCommit;
        Enabled = enabled;
        DisabledReason = disabledReason;
    }

    public override Widget Build(BuildContext context)
    {
        // The disabled path gets an empty tap handler and never builds the hold button, so
        // OnCommit cannot be reached.
        if (!Enabled)
            return new AtlasActionButton(Label, () => { }, false, ActionEmphasis.Primary, false, DisabledReason);

        // Both captions are looked up once per Build, outside the progress closure, so every
        // progress rebuild reuses them.
        string hint = Lang.Get("belvarex:shiptrading-gui-hold-hint");
        string madeFast = Lang.Get("belvarex:shiptrading-gui-hold-made-fast");
        return new AtlasHoldButton(OnCommit, progress => new Row(
            12f, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Min,
            new[] { Bollard(progress), Legend(progress, hint, madeFast) }));
    }

    /// <summary>A bollard seen from above: a ground shadow, barrel and cap, with three coils that wind on
    /// in turn with hold progress. Once made fast a line end trails off the horn.</summary>
    private static Widget Bollard(float progress)
    {
        var layers = new List<Widget>();
        for (int c = 0; c < Coils; c++)
        {
            // With progress 0.5 and three coils, coil 0 gets clamp(1.5)=1, coil 1 gets 0.5 and
            // coil 2 gets -0.5→0, so the first is full, the second is half-wound and the third is
            // not drawn.
            float share = Math.Clamp(progress * Coils - c, 0f, 1f);   // each coil takes its share of the hold, in order
            if (share <= 0f) continue;
            // Coils step 8 apart, tilt alternately by ±0.09, fade in with share, and scale from 0.75
            // at share 0 to 1.0 at share 1.
            layers.Add(new Positioned(4f, null, 4f, 9f + c * 8f, null, 7f,
                new Opacity(share, Transform.Scale(
                    Transform.Rotate(new Container(new BoxStyle
                    {
                        Gradient = AtlasMaterialsPalette.RopeFace,
                        Border = Border.All(1f, AtlasMaterialsPalette.RopeDark),
                        CornerRadius = new Vector4(3.5f),
                    }), c % 2 == 0 ? 0.09f : -0.09f),
                    0.75f + 0.25f * share))));                         // tightening under load
        }
        // The line end appears only at progress of 1 or more, the same threshold Legend uses; its
        // negative offset lets it stick out past the 46-wide box.
        if (progress >= 1f)
            layers.Add(new Positioned(null, null, -8f, 4f, 12f, 4f,
                Transform.Rotate(new Container(new BoxStyle
                {
                    Gradient = AtlasMaterialsPalette.RopeFace,
                    CornerRadius = new Vector4(2f),
                }), 0.55f, Alignment.TopLeft)));

        // The coil layers are listed after the shadow, barrel and cap.
        return new SizedBox(46f, 46f, new Stack(
        [
            new Positioned(0f, null, 0f, 0f, null, 6f, new Container(new BoxStyle   // ground shadow
            {
                Color = AtlasMaterialsPalette.IronDeep,
                Border = Border.All(1f, AtlasPalette.NightDeep),
                CornerRadius = new Vector4(2f),
            })),
            new Positioned(8f, 8f, 8f, 4f, null, null, new Container(new BoxStyle   // the barrel — cylinders shade TOP→BOTTOM
            {
                Gradient = IronBody,
                Border = Border.All(1f, AtlasPalette.NightDeep),
                CornerRadius = new Vector4(4f, 4f, 2f, 2f),
            })),
            new Positioned(4f, 2f, 4f, null, null, 10f, new Container(new BoxStyle  // the belaying cap
            {
                Gradient = IronCapFace,
                Border = Border.All(1f, AtlasPalette.NightDeep),
                CornerRadius = new Vector4(5f),
            })),
            .. layers,
        ]));
    }

    /// <summary>
    /// This is an instance method because it reads Label; Bollard needs no instance state.
    /// </summary>
    private Widget Legend(float progress, string hint, string madeFastText)
    {
        // Progress at or above 1 swaps the hint for the made-fast caption and gilds the rule fill.
        bool made = progress >= 1f;
        return new Column(3f, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Min, new[]
        {
            (Widget)new Text(Label, AtlasUi.Label with { FontSize = 19f, Weight = FontWeight.SemiBold, Color = AtlasPalette.Vellum }),
            new Text(made ? madeFastText : hint, AtlasUi.Caption),
            new SizedBox(RuleWidth, 3f, new Container(new BoxStyle
            {
                Color = AtlasPalette.NightDeep,
                CornerRadius = new Vector4(1.5f),
            }, new Row(0f, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Max, new[]
            {
                new SizedBox(RuleWidth * progress, null, new Container(new BoxStyle
                {
                    Gradient = AtlasUi.BrassFace(made),   // iconography gilds when fired
                    CornerRadius = new Vector4(1.5f),
                })),
            }))),
        });
    }

    /// <summary>
    /// Both gradients run at 90° from lighter to darker; the cap starts one step brighter than the
    /// barrel, so it reads as the top face.
    /// </summary>
    private static readonly LinearGradient IronBody = new LinearGradient(90f, new[]
    {
        new GradientStop(AtlasMaterialsPalette.Iron, 0f), new GradientStop(AtlasMaterialsPalette.IronDeep, 1f),
    });
    private static readonly LinearGradient IronCapFace = new LinearGradient(90f, new[]
    {
        new GradientStop(AtlasMaterialsPalette.IronCap, 0f), new GradientStop(AtlasMaterialsPalette.Iron, 1f),
    });
}

/// <summary>
/// These are the material colours shared by the bollard widgets, kept apart from AtlasPalette.
/// </summary>
static class AtlasMaterialsPalette
{
    /// <summary>
    /// The nail is a square of the given size with corner radius size/2, so it renders as a
    /// diagonally shaded disc.
    /// </summary>
    internal static Widget Nail(float size) => new Container(new BoxStyle
    {
        Width = size,
        Height = size,
        Gradient = new LinearGradient(135f, new[] { new GradientStop(NailLight, 0f), new GradientStop(NailDark, 1f) }),
        CornerRadius = new Vector4(size / 2f),
    });

    internal static readonly Vector4 Rope = AtlasPalette.FromHex("#B99A6B");
    internal static readonly Vector4 RopeDark = AtlasPalette.FromHex("#6B5636");
    internal static readonly Vector4 Paper = AtlasPalette.FromHex("#E3D6B4");
    internal static readonly Vector4 PaperDeep = AtlasPalette.FromHex("#C9B78D");
    internal static readonly Vector4 Iron = AtlasPalette.FromHex("#343B49");
    internal static readonly Vector4 IronCap = AtlasPalette.FromHex("#454C5A");
    internal static readonly Vector4 IronDeep = AtlasPalette.FromHex("#171B24");
    internal static readonly Vector4 Water = AtlasPalette.FromHex("#4E6E86");
    internal static readonly Vector4 Waterline = AtlasPalette.FromHex("#8FB2C8");
    internal static readonly Vector4 NailLight = AtlasPalette.FromHex("#6A7180");
    internal static readonly Vector4 NailDark = AtlasPalette.FromHex("#2A2F3A");
    internal static readonly Vector4 DangerPaper = AtlasPalette.FromHex("#D8B4A6");
    internal static readonly Vector4 DangerInk = AtlasPalette.FromHex("#5E2417");
    /// <summary>
    /// The shared rope gradient runs from a slightly lightened Rope to RopeDark; both the coils and
    /// the made-fast line end use it.
    /// </summary>
    internal static readonly Gradient RopeFace = new LinearGradient(90f, new[]
    {
        new GradientStop(Rope.Lighten(0.1f), 0f), new GradientStop(RopeDark, 1f),
    });
}
