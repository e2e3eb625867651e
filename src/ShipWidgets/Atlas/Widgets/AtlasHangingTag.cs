/*
 * Builds an action tag that hangs from a nail on a short rope. A one-shot settle animation,
 * started in InitState, turns the whole tag from a tilted drop angle to rest. A separate implicit
 * rotation tilts it further while hovered. The hover flag is the only mutable state, and it counts
 * only while the tag is enabled. Enabled tags wrap the drawing in a mouse region and gesture
 * detector that play a click and run the tap action. Disabled tags hand the same drawing to
 * AtlasUi.DisabledAction together with the disabled reason.
 */
using System;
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

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// The tag for an action ("APPLY", "RUN 7") — a paper tag hanging on a rope from a nail. It drops in
/// and swings to rest with an overshoot, and hover makes it tilt a little, like a tag in a breeze.
/// The tap target is the whole tag, and a disabled tag shows its reason on hover.
/// </summary>
public class AtlasHangingTag : StatefulWidget
{
    /// <summary>
    /// Passes a null key to the base widget; danger changes colours only, and disabledReason is
    /// read only when enabled is false.
    /// </summary>
    public AtlasHangingTag(string label, Action onTap, bool enabled = true, bool danger = false,
        string? disabledReason = null) : base(null)
    {
        Label = label;
        OnTap = onTap;
        Enabled = enabled;
        Danger = danger;
        DisabledReason = disabledReason;
    }

    public string Label { get; }
    public Action OnTap { get; }
    public bool Enabled { get; }
    public bool Danger { get; }

    /// <summary>
    /// Handed to AtlasUi.DisabledAction only when the tag is disabled; it may be null.
    /// </summary>
    public string? DisabledReason { get; }

    public override State CreateState() => new AtlasHangingTagState();

    private class AtlasHangingTagState : State<AtlasHangingTag>
    {
        /// <summary>
        /// Written only by the enter and leave handlers, which exist only in the enabled branch.
        /// </summary>
        private bool _hovered;

        // The settle: the tag drops in tilted and swings to rest with an overshoot.
        private AnimationController _settle = null!;
        private CurvedAnimation _settleCurved = null!;

        /// <summary>
        /// Length of the one-shot drop-in swing; the EaseOutBack curve laid over it supplies the
        /// overshoot past rest.
        /// </summary>
        private static readonly TimeSpan SettleStep = TimeSpan.FromMilliseconds(320);

        public override void InitState()
        {
            base.InitState();
            // The controller needs the element's ticker provider, so it is created here rather
            // than in a field initializer; Forward runs it once from 0 to 1 and nothing here
            // reverses it, so the drop plays once per state.
            _settle = new AnimationController(SettleStep, Element.Owner.GetTickerProvider());
            _settleCurved = new CurvedAnimation(_settle, Curves.EaseOutBack);
            _settle.Forward();
        }

        public override void Dispose()
        {
            // Disposes the settle controller before the base state tears down.
            _settle.Dispose();
            base.Dispose();
        }

        public override Widget Build(BuildContext context)
        {
            // A hover flag left over from before the tag was disabled is ignored, so a disabled
            // tag never gets the hover shadow or tilt.
            var hovered = _hovered && Widget.Enabled;

            // Danger is checked first, so a disabled danger tag keeps the danger paper, and only a
            // plain disabled tag gets paper darkened by 0.18.
            var paper = Widget.Danger ? AtlasMaterialsPalette.DangerPaper :
                Widget.Enabled ? AtlasMaterialsPalette.Paper :
                AtlasMaterialsPalette.Paper.Darken(0.18f);
            var ink = Widget.Danger ? AtlasMaterialsPalette.DangerInk : AtlasPalette.IronGallInk;
            var rope = AtlasMaterialsPalette.RopeDark;

            // Danger and disabled tags get a paper gradient that deepens a touch toward the bottom;
            // calm tags keep the shared paper face.
            Gradient face =
                Widget.Danger || !Widget.Enabled
                    ? new LinearGradient(100, new GradientStop(paper, 0f), new GradientStop(paper.Darken(0.06f), 1f))
                    : AtlasUi.PaperFace;

            // Hover gives the tag: a slow sway to one side, held (not a buzz) — what a tag does in a breeze.
            const float swing = 0.070f;
            // Target angle for AnimatedRotation, which eases to it over 260 ms with EaseOutBack,
            // so both entering and leaving animate with a slight overshoot.
            var tilt = hovered ? swing : 0f;

            // The tag starts tilted by dropAngle and swings to rest at 0 as the settle completes.
            const float dropAngle = -0.16f;

            // The body stacks the label, a small round dark dot and the rope stub over its top
            // edge; rotating around TopCenter keeps that edge at the rope while the bottom swings.
            var body = new AnimatedRotation(tilt, TimeSpan.FromMilliseconds(260), Curves.EaseOutBack,
                    alignment: Alignment.TopCenter,
                    child: new Container(
                        new BoxStyle
                        {
                            Gradient = face,
                            Border = Border.All(1f, ink.WithAlpha(0.5f)),   // ink edge, not a gold frame
                            CornerRadius = new Vector4(3),
                            BoxShadows = hovered ? AtlasUi.HoverShadow : AtlasUi.RestShadow,
                        },
                        new Stack(
                        [
                            new Padding(EdgeInsets.Only(12, 10, 12, 6),
                                new Text(Widget.Label.ToUpperInvariant(), AtlasUi.Label with
                                {
                                    FontSize = 16, // the label is the whole tag
                                    Weight = FontWeight.Bold,
                                    Color = Widget.Enabled ? ink : ink.WithAlpha(0.5f),
                                })),
                            new Positioned(0, 3, 0, null, null, 5,
                                new Center(new Container(new BoxStyle
                                {
                                    Width = 5, Height = 5, Color = AtlasPalette.NightDeep, CornerRadius = new Vector4(2.5f),
                                }))),
                            // The rope loop dips into the tag's top — it hangs *from* the rope.
                            new Positioned(0, 0, 0, null, null, 5.5f,
                                new Center(new Container(new BoxStyle
                                {
                                    Width = 1.5f, Height = 5.5f, Color = rope,
                                }))),
                        ])));

            // AnimatedBuilder rebuilds the column on every settle tick, and the angle is dropAngle
            // × (1 − curved value): −0.16 at the start and 0 at the end. Because EaseOutBack
            // passes 1 partway through, the factor briefly goes negative and the tag swings
            // slightly past rest. Only the body turns, with the hover tilt composed inside it,
            // while the nail and rope stay upright.
            var tag = new AnimatedBuilder(_settle, _ => new Column(mainAxisSize: MainAxisSize.Min,
                crossAxisAlignment: CrossAxisAlignment.Center,
                children:
                [
                    // The nail the tag hangs from, then the rope down to the tag.
                    AtlasMaterialsPalette.Nail(7),
                    new Container(new BoxStyle { Width = 1.5f, Height = 9, Color = rope }),
                    // The tag swings from its top edge toward rest as the settle runs.
                    Transform.Rotate(body, dropAngle * (1f - (float)_settleCurved.Value),
                        alignment: Alignment.TopCenter),
                ]));

            // The action fires on tap down rather than on release, after a click at volume 0.2.
            return Widget.Enabled
                ? new MouseRegion(new GestureDetector(tag,
                        onTapDown: _ => { AtlasSounds.Play("ui_button_click", 0.2f); Widget.OnTap(); },
                        onMouseEnter: _ => SetState(() => _hovered = true),
                        onMouseLeave: _ => SetState(() => _hovered = false)),
                    cursor: MouseCursor.LinkSelect)
                : AtlasUi.DisabledAction(tag, Widget.DisabledReason);
        }
    }
}
