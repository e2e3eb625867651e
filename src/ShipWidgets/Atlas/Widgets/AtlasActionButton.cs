/*
 * Draws a rounded command button whose look depends on its emphasis, whether it is enabled, and
 * whether the pointer hovers over or presses it. The widget holds the fixed settings, and its
 * state keeps the hover and press flags and rebuilds on every change. An enabled Primary button
 * gets the animated dark plaque with a shifting gold rim inside a repaint boundary. Ghost, Danger
 * and disabled buttons share an outlined face tinted by their tone. Enabled buttons scale on hover
 * and press and run OnTap with a click sound; disabled ones play an error sound and show
 * DisabledReason as a tooltip when one is given.
 */
using System;
using Gui.Core.Framework;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Overlay;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// The one pill every Ship & Trading command uses: Ghost for "do X in this station", Primary for the
/// trade's single invitation to commit ("Trade", "Confirm dispatch"), gold-red for a break.
///
/// <para>A disabled button reads as quiet and unavailable, never as a silent no-op: it stays tappable
/// enough to answer with the reason, and the sound layer closes that beat with an error sound.</para>
///
/// <para><see cref="ActionEmphasis.Primary"/> enabled paints the DESIGN'S <b>dark</b> pill —
/// <c>.qualifier-btn</c> in docs/design/ports-atlas.jsx: a navy watch-dial plaque
/// (<see cref="ArchivedPlaque"/>) under a burnished-gold rim and lettering that brighten on hover
/// and dim on press, with a drop shadow while lit. Display faces, uppercase.</para>
/// </summary>
public class AtlasActionButton : StatefulWidget
{
    public AtlasActionButton(
        string label,
        Action onTap,
        bool enabled = true,
        ActionEmphasis emphasis = ActionEmphasis.Ghost,
        bool compact = false,
        string? disabledReason = null)
        : base(null)
    {
        // The label is stored upper-cased, so every later use already reads in capitals.
        Label = label.ToUpperInvariant();
        OnTap = onTap;
        Enabled = enabled;
        Emphasis = emphasis;
        Compact = compact;
        DisabledReason = disabledReason;
    }

    public string Label { get; }
    public Action OnTap { get; }
    public bool Enabled { get; }
    public ActionEmphasis Emphasis { get; }
    public bool Compact { get; }
    public string? DisabledReason { get; }

    public override State CreateState() => new AtlasActionButtonState();

    /// <summary>
    /// Owns the two interaction flags, and every change to them goes through SetState so that Build
    /// reruns with the matching face, rim, shadow and scale.
    /// </summary>
    private class AtlasActionButtonState : State<AtlasActionButton>
    {
        // The DESIGN'S qualifier pill: a navy watch-dial plaque (the `.qualifier-btn` gradient,
        // #232832 → #14171D) with a gold rim and gold lettering. The plate is
        // <see cref="ArchivedPlaque"/>.
        //
        //   .qualifier-btn { padding: 12px 24px; color: var(--gold-bright);
        //     background: linear-gradient(180deg, #232832 0%, #14171D 100%);
        //     border: 2px solid var(--gold-bright); border-radius: 4px;
        //     font-family: 'EB Cormorant'; font-size: 14px; font-weight: 700; letter-spacing: 1px; }

        /// The DESIGN'S 200ms hover/press step — one restrained eased step for the face, the rim and
        /// the shadow together, never a Spring that slides a qualifier.
        private static readonly TimeSpan ArchivedStep = TimeSpan.FromMilliseconds(200);

        /// A dark drop shadow under the lit plaque, offset down and right and pulled in by its
        /// negative spread.
        private static readonly BoxShadow ArchivedShadow = new(
            new Vector4(0f, 0f, 0f, 0.6f),
            new Vector2(2f, 4f),
            6f,
            -6f);

        /// The DESIGN'S `.qualifier-btn` plaque at rest — `linear-gradient(180deg, #232832 0%,
        /// #14171D 100%)`, one authored gradient per step.
        private static readonly Gradient PlaqueRest = new LinearGradient(60f, new[]
        {
            new GradientStop(ArchivedPlaque.Top, 0f),
            new GradientStop(ArchivedPlaque.Foot, 1f),
        });

        /// Hovered — the plaque a touch lighter.
        private static readonly Gradient PlaqueHover = new LinearGradient(60f, new[]
        {
            new GradientStop(ArchivedPlaque.Top.Lighten(0.04f), 0f),
            new GradientStop(ArchivedPlaque.Foot.Lighten(0.08f), 1f),
        });

        /// Pressed into its station plate.
        private static readonly Gradient PlaquePressed = new LinearGradient(60f, new[]
        {
            new GradientStop(ArchivedPlaque.Top.Darken(0.02f), 0f),
            new GradientStop(ArchivedPlaque.Foot.Darken(0.02f), 1f),
        });

        /// <summary>
        /// True while the pointer is over the button; it is tracked even when the button is
        /// disabled, although a disabled button never lights.
        /// </summary>
        private bool _hovered;
        /// <summary>
        /// True between press start and press end, or until the pointer leaves the button.
        /// </summary>
        private bool _pressed;

        public override Widget Build(BuildContext context)
        {
            var active = Widget.Enabled;
            var primary = Widget.Emphasis == ActionEmphasis.Primary;
            // Lit requires the button to be enabled, so a disabled button that is tracking hover
            // still paints its quiet face.
            var lit = active && (_hovered || _pressed);

            var danger = Widget.Emphasis == ActionEmphasis.Danger;
            // Ghost and Primary share the navy/gold tone; a Danger button (Decommission) paints the
            // signal red instead.
            var tone = danger ? AtlasPalette.SignalRed : AtlasPalette.BurnishedGold;

            // Disabled buttons always take the muted lettering, while enabled non-Primary buttons
            // switch to bright gold when lit and otherwise keep their tone.
            Vector4 labelColor;
            if (primary && active)
            {
                labelColor = AtlasPalette.IronGallInk;
            }
            else if (!active)
            {
                labelColor = AtlasPalette.VellumMuted;
            }
            else
            {
                labelColor = lit ? AtlasPalette.GoldBright : tone;
            }

            Widget content;
            // Pressed wins over hovered. The rim drops each RGB channel by 0.06 when pressed and
            // raises it by 0.1 when hovered, leaving alpha alone, so a channel at 0.50 becomes
            // 0.44 pressed or 0.60 hovered.
            if (primary && active)
            {
                // The rim and lettering share one gold that brightens on hover and dims on press.
                // RepaintBoundary: the transition must not repaint the panel's document.
                var rim = AtlasPalette.BurnishedGold + (_pressed ? new Vector4(-0.06f, -0.06f, -0.06f, 0f)
                    : _hovered ? new Vector4(0.1f, 0.1f, 0.1f, 0f)
                    : Vector4.Zero);
                // The flat face colour takes the same offsets as the rim, and the gradient picks
                // its pressed, hover or rest variant by the same precedence. Face, rim, padding
                // and shadow all ease together over the 200ms step. The lettering reuses the rim
                // colour, so rim and text always match. Compact trims the padding from 12 by 24 to
                // 8 by 12.
                var plaque = new AnimatedContainer(
                    new BoxStyle
                    {
                        Color = ArchivedPlaque.Foot + (
                            _pressed ? new Vector4(-0.06f, -0.06f, -0.06f, 0f)
                            : _hovered ? new Vector4(0.1f, 0.1f, 0.1f, 0f)
                            : Vector4.Zero),
                        Gradient = _pressed ? PlaquePressed : _hovered ? PlaqueHover : PlaqueRest,
                        BorderColor = rim,
                        BorderThickness = 2f,
                        CornerRadius = new Vector4(4f),
                        Padding = Widget.Compact
                            ? EdgeInsets.Symmetric(vertical: 8f, horizontal: 12f)
                            : EdgeInsets.Symmetric(vertical: 12f, horizontal: 24f),
                        BoxShadows = lit ? new[] { ArchivedShadow } : AtlasUi.NoShadow,
                    },
                    ArchivedStep,
                    Curves.EaseInOut,
                    child: new AnimatedText(
                        Widget.Label.ToUpperInvariant(),
                        AtlasUi.Label with
                        {
                            FontFamily = "EB Garamond",
                            FontSize = Widget.Compact ? 13f : 14f,
                            Color = rim,
                        },
                        AtlasUi.Fast));
                content = new RepaintBoundary(plaque);
            }
            else
            {
                // Ghost, Danger and disabled buttons get a transparent face that takes a 12% wash
                // of the tone when lit. The border runs at 60% of the tone and rises to full when
                // lit, or becomes a half-alpha muted line when disabled. Shadows step from rest to
                // hover to pressed, and disabled buttons get none.
                content = new AnimatedContainer(
                    new BoxStyle
                    {
                        Gradient = primary && active ? AtlasUi.BrassFace(lit) : null,
                        Color = primary && active ? Vector4.Zero
                            : lit ? tone.WithAlpha(0.12f)
                            : Vector4.Zero,
                        BorderThickness = 1.5f,
                        BorderColor = active
                            ? tone.WithAlpha(lit ? 1f : 0.6f)
                            : AtlasPalette.VellumMuted.WithAlpha(0.5f),
                        // border-radius: 4px.
                        CornerRadius = new Vector4(4f),
                        Padding = Widget.Compact
                            ? EdgeInsets.Symmetric(vertical: 4f, horizontal: 12f)
                            : EdgeInsets.Symmetric(vertical: 8f, horizontal: 16f),
                        BoxShadows = !active ? AtlasUi.NoShadow
                            : _pressed ? AtlasUi.PressedShadow
                            : lit ? AtlasUi.HoverShadow
                            : AtlasUi.RestShadow,
                    },
                    AtlasUi.Fast,
                    Curves.EaseOut,
                    child: new AnimatedText(
                        Widget.Label,
                        AtlasUi.Label with
                        {
                            FontSize = Widget.Compact ? 13f : 15f,
                            Color = labelColor,
                            // The font only ships 400/700, so every variant takes bold.
                            Weight = FontWeight.Bold,
                        },
                        AtlasUi.Fast));
            }

            // Disabled buttons skip the MouseRegion and the scale animation, so they never grow or
            // shrink, and a tap only plays the error sound and never reaches OnTap.
            if (!active)
            {
                // Holding the mouse over a disabled button shows why it is disabled.
                var disabledWidget = new GestureDetector(
                    child: content,
                    onTap: _ => AtlasSounds.Play("ui_error", 0.25f),
                    onMouseEnter: _ => SetState(() => _hovered = true),
                    onMouseLeave: _ => SetState(() => _hovered = false));
                // Without a reason there is nothing to show, so the bare detector is returned with
                // no tooltip.
                if (Widget.DisabledReason == null)
                {
                    return disabledWidget;
                }

                return new Tooltip(
                    child: disabledWidget,
                    tooltip: new Text(Widget.DisabledReason, AtlasUi.Caption));
            }

            var sound = context.GetSoundPlayer();
            // The scale eases over 130ms with EaseOutBack toward 0.95 while pressed, 1.04 while
            // hovered and 1 at rest, and pressed takes precedence over hovered.
            return new MouseRegion(
                child: new GestureDetector(
                    child: new AnimatedScale(
                        _pressed ? 0.95f : _hovered ? 1.04f : 1f,
                        TimeSpan.FromMilliseconds(130),
                        Curves.EaseOutBack,
                        alignment: Alignment.Center,
                        child: content),
                    onTap: _ =>
                    {
                        // The click sound is played before OnTap is invoked.
                        AtlasSounds.Play("ui_button_click", 0.25f);
                        Widget.OnTap();
                    },
                    onMouseEnter: _ => SetState(() => _hovered = true),
                    onMouseLeave: _ => SetState(() =>
                    {
                        // Leaving the button also clears the press, so dragging off mid-press
                        // drops the pressed look instead of waiting for a press end.
                        _hovered = false;
                        _pressed = false;
                    }),
                    onPointerDown: _ => SetState(() => _pressed = true),
                    onPointerUp: _ => SetState(() => _pressed = false)),
                cursor: MouseCursor.LinkSelect);
        }
    }
}
