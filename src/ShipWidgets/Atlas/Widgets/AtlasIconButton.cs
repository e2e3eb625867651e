/*
 * Draws a round button whose face, rim, shadow and scale come from two flags, hovered and pressed,
 * which the pointer handlers set and each SetState rebuild reads. Face picks one of four gradients
 * built once as statics, so state changes only swap references and the AnimatedContainer eases
 * between them. A disabled button returns the bare coin with no gesture handling. An enabled one
 * wraps it in a scale animation, a gesture detector that clicks and calls OnTap on tap down, and a
 * link cursor.
 */
using System;
using Gui;
using Gui.Rendering;
using Gui.Sound;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Events;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using SkiaSharp;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// A small circular button with a burnished-gold face and an ink icon — the voyage-drawer
/// trigger, and any compact gold action. Proper button semantics: gradient base,
/// press compression, ink shadow.
/// </summary>
public class AtlasIconButton : StatefulWidget
{
    /// <summary>
    /// domain and iconPath are passed together to Icon; onTap may be null, in which case a tap only
    /// plays the click.
    /// </summary>
    public AtlasIconButton(string iconPath, float size = 40f,
        Action<PointerEvent>? onTap = null, string domain = "belvarex", bool enabled = true)
        : base(null)
    {
        IconPath = iconPath;
        Size = size;
        OnTap = onTap;
        Domain = domain;
        Enabled = enabled;
    }

    public string IconPath { get; }
    public float Size { get; }
    public Action<PointerEvent>? OnTap { get; }
    public string Domain { get; }
    public bool Enabled { get; }

    public override State CreateState() => new AtlasIconButtonState();

    private class AtlasIconButtonState : State<AtlasIconButton>
    {
        /// <summary>
        /// Leaving clears both flags, so a press dragged off the button does not stay in the
        /// pressed look.
        /// </summary>
        private bool _hovered, _pressed;

        public override Widget Build(BuildContext ctx)
        {
            var enabled = Widget.Enabled;
            // A corner radius of half the size turns the square box into a circle; the default 40
            // gives a radius of 20.
            var radius = Widget.Size / 2f;

            // A disabled gold button parks on a muted steel coin with a dim rim and an ink-weak
            // glyph — it no longer wears the live button's hover/press faces or gold glow.
            var scale = !enabled ? 1f : _pressed ? 0.95f : _hovered ? 1.05f : 1f;

            // Built without any interaction first, so the disabled path can return it as is; the
            // icon is half the button size, 20 for the default 40.
            Widget result = new AnimatedContainer(
                new BoxStyle
                {
                    Gradient = Face(enabled),
                    Width = Widget.Size,
                    Height = Widget.Size,
                    CornerRadius = new Vector4(radius),
                    BorderThickness = 1.5f,
                    BorderColor = enabled ? RimColor : AtlasPalette.VellumMuted,
                    BoxShadows = !enabled ? AtlasUi.NoShadow : _pressed ? AtlasUi.PressedShadow :
                        _hovered ? AtlasUi.HoverShadow : AtlasUi.RestShadow,
                },
                AtlasUi.Fast, Curves.EaseOut,
                child: new Center(child: new Icon(Widget.Domain, Widget.IconPath,
                    size: Widget.Size * 0.5f,
                    color: enabled ? AtlasPalette.IronGallInk : AtlasPalette.FreshVellum)));

            // Returns before any detector or cursor is attached, so a disabled button takes no
            // taps and its flags never change.
            if (!enabled) return result;

            var sound = ctx.GetSoundPlayer();
            return new MouseRegion(
                new GestureDetector(
                    new AnimatedScale(scale, AtlasUi.Fast, Curves.EaseOut, child: result),
                    onTapDown: p =>
                    {
                        // The click sound plays first, then the optional callback receives the
                        // pointer event.
                        sound.Play("click", Pitch.Varied(0.92f, 0.06f), volume: 0.18f);
                        Widget.OnTap?.Invoke(p);
                    },
                    onMouseEnter: _ => SetState(() => _hovered = true),
                    onMouseLeave: _ => SetState(() => { _hovered = false; _pressed = false; }),
                    onPointerDown: _ => SetState(() => _pressed = true),
                    onPointerUp: _ => SetState(() => _pressed = false)),
                cursor: MouseCursor.LinkSelect);
        }

        /// <summary>
        /// The burnished-gold coin face — a radial gradient lit from the upper left down to a deeper
        /// collar at the base, lightened (positive shift) or darkened (negative shift) as a whole.
        /// </summary>
        private static Gradient Coin(float shift) => new RadialGradient(
            new Vector2(0.3f, 0.3f), 0.5f,
            Shift(StopLight, shift),
            Shift(StopMid, shift),
            Shift(StopDark, shift));

        /// <summary>
        /// Zero returns the stop unchanged; a negative amount darkens by its magnitude, so −0.05
        /// becomes Darken(0.05).
        /// </summary>
        private static GradientStop Shift(GradientStop stop, float amount) =>
            amount > 0f ? stop.Lighten(amount) : amount < 0f ? stop.Darken(-amount) : stop;

        /// <summary>
        /// Stops at 0, 0.6 and 1 go from the lit upper left to the darker edge of the coin.
        /// </summary>
        private static readonly GradientStop StopLight = new(AtlasPalette.FromHex("#E8D5A7"), 0f);
        private static readonly GradientStop StopMid = new(AtlasPalette.BurnishedGold, 0.6f);
        private static readonly GradientStop StopDark = new(AtlasPalette.FromHex("#8A6D3B"), 1f);
        private static readonly Vector4 RimColor = AtlasPalette.FromHex("#3A2A10");

        /// <summary>
        /// Built once and shared by every button, so hover and press rebuilds create no new
        /// gradients.
        /// </summary>
        private static readonly Gradient FaceRest = Coin(0f);
        private static readonly Gradient FaceHover = Coin(0.08f);
        private static readonly Gradient FacePressed = Coin(-0.05f);

        // Disabled: a muted steel-gray coin, clearly lifeless beside live gold — the gold in Atlas always
        // means actionable. Derived from VellumMuted.
        private static readonly Gradient FaceDisabled = new RadialGradient(
            new Vector2(0.3f, 0.3f), 0.5f,
            new GradientStop(AtlasPalette.VellumMuted.Darken(0.25f), 0f),
            new GradientStop(AtlasPalette.VellumMuted.Darken(0.35f), 1f));

        /// <summary>
        /// Disabled is checked first, then pressed before hovered, because a pressed button is
        /// normally hovered too.
        /// </summary>
        private Gradient Face(bool enabled)
        {
            if (!enabled) return FaceDisabled;
            if (_pressed) return FacePressed;
            if (_hovered) return FaceHover;
            return FaceRest;
        }
    }
}
