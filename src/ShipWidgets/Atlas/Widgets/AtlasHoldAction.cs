/*
 * Builds a press-and-hold commit control. When enabled, it hands OnCommit to AtlasHoldButton along
 * with a builder that paints the pill for the current hold progress. As progress grows, a gold
 * sweep advances, the rim and glow strengthen, and past a threshold the lettering switches to dark
 * ink. When disabled, it returns a disabled AtlasActionButton with a no-op tap, so the reason
 * tooltip and the error sound come from that widget.
 */
using System;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// The wax-seal gesture every STRUCTURAL and irreversible change asks for instead of a dialog —
/// Sell last ship, Demobilize specialist, rent counter-offer, Purchase milestone, Sign the charter.
/// Hold it and a warm wash of the action's own colour sweeps across it (the resolve gathering
/// toward release); only a hold that COMPLETES acts, because dialogs get OK-clicked without
/// reading. Release early or drag away and it cancels.
///
/// When disabled it falls back to a disabled <see cref="AtlasActionButton"/> that explains why.
/// </summary>
public class AtlasHoldAction : StatelessWidget
{
    public AtlasHoldAction(
        string label,
        Action onCommit,
        bool enabled = true,
        ActionEmphasis emphasis = ActionEmphasis.Primary,
        string? disabledReason = null)
        : base(null)
    {
        // The label is upper-cased once here and passed as-is to both the hold pill and the
        // disabled fallback.
        Label = label.ToUpperInvariant();
        OnCommit = onCommit;
        Enabled = enabled;
        Emphasis = emphasis;
        DisabledReason = disabledReason;
    }

    public string Label { get; }
    public Action OnCommit { get; }
    public bool Enabled { get; }
    public ActionEmphasis Emphasis { get; }
    public string? DisabledReason { get; }

    public override Widget Build(BuildContext context)
    {
        // Only Danger takes the red accent; Ghost and Primary both paint in gold.
        var accent = Emphasis == ActionEmphasis.Danger ? AtlasPalette.SignalRed : AtlasPalette.BurnishedGold;
        if (!Enabled)
        {
            return new AtlasActionButton(Label, () => { }, enabled: false, Emphasis,
                compact: false, disabledReason: DisabledReason);
        }

        return new AtlasHoldButton(
            OnCommit,
            progress =>
            {
                // Example at progress 0.5: the border alpha is 0.6 + 0.2 = 0.8 and the glow has
                // alpha 0.125 and size 4. At progress 1 these reach full alpha and 0.25 with size
                // 8. Anti-alias clipping keeps the sweep inside the rounded corners.
                var style = new BoxStyle
                {
                    Color = accent.WithAlpha(0.1f),
                    Gradient = HoldSweep(accent, progress),
                    BorderThickness = 1.5f,
                    BorderColor = accent.WithAlpha(0.6f + (0.4f * progress)),
                    CornerRadius = new Vector4(4f),
                    ClipBehavior = Gui.Core.Framework.ClipBehavior.AntiAlias,
                    BoxShadows = new[]
                    {
                        new BoxShadow(accent.WithAlpha(0.25f * progress), Vector2.Zero, 8f * progress),
                    },
                };
                // The lettering flips from the accent to dark ink once progress passes 0.55.
                var labelStyle = AtlasUi.Label with
                {
                    FontSize = 19f,
                    Weight = FontWeight.Bold,
                    Color = progress > 0.55f ? AtlasPalette.IronGallInk : accent,
                };
                return new Container(
                    style,
                    child: new Padding(
                        EdgeInsets.Symmetric(vertical: 8f, horizontal: 16f),
                        new Text(Label, labelStyle)));
            });
    }

    /// <summary>
    /// The resolve gathering across the pill as the hold lengthens: a bright-to-deep gold fill whose
    /// leading edge advances with the progress, followed by a transparent remainder.
    /// </summary>
    private static Gradient HoldSweep(Vector4 accent, float progress)
    {
        // A zero-width first band collapses, so the fill's edge never sits at 0; the transparent stop
        // follows a hair behind it.
        var p = Math.Clamp(progress, 0.001f, 1f);
        // The stops sit at 0, p and p + 0.001 capped at 1, so bright gold runs into deep gold up
        // to p and then cuts to the transparent accent. Example: progress 0.4 gives stops 0, 0.4
        // and 0.401, and progress 0 is clamped to 0.001. At progress 1 the last two stops both sit
        // at 1, so the fill covers the whole pill.
        return new LinearGradient(0f, new[]
        {
            new GradientStop(AtlasPalette.GoldBright, 0f),
            new GradientStop(AtlasPalette.GoldDeep, p),
            new GradientStop(accent.WithAlpha(0f), Math.Min(p + 0.001f, 1f)),
        });
    }
}
