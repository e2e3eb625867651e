/*
 * Draws one clickable port pin as a stateful widget: a fixed-width column with the label row above
 * a circle row. Around that column sit a hover/press scale, a gesture detector and a link-cursor
 * mouse region. The state keeps hover and press flags, which drive the scale, label opacity,
 * circle border and glow. Only open pins use the Pulse controller; for them only the circle is
 * rebuilt on each tick, with the controller's value eased before it feeds the glow. A tap plays a
 * click sound, then calls OnClick with PortId.
 */
using Gui;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Rendering.Text;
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

/// <summary>One anchor on the regional map: a circle with the port's name above it. The circle's
/// size, fill and border come from <see cref="Kind"/>; the label comes from <see cref="PortName"/>.
/// <see cref="RouteCount"/>, when positive, is appended to the label.
/// <para>
/// Taps and hover go through a <see cref="MouseRegion"/> with <see cref="MouseCursor.LinkSelect"/>,
/// with a press/hover scale of the whole pin and a click sound on tap.
/// </para></summary>
public class MapPin(string portId, string portName, MapPinKind kind, bool selected,
                    Action<string> onClick, int routeCount = 0, AnimationController pulse = null)
    : StatefulWidget
{
    /// <summary>Width parents column and center a pin in.</summary>
    internal const float BoxWidth = 110;
    private const float LabelFontSize = 20f;
    private const float LabelLineHeight = LabelFontSize + 2f;
    private const float CircleRowHeight = 34f;
    /// <summary>Clearance the surrounding column leaves around a pin's circle.</summary>
    internal const float CircleCellHeight = 78f;
    /// <summary>
    /// Label row plus circle row, 22 + 34 = 56, the same heights the two SizedBoxes in Build use.
    /// </summary>
    internal const float BoxHeight = LabelLineHeight + CircleRowHeight;

    private const float CircleDiameter = 20f;

    public string PortId { get; } = portId;
    public string PortName { get; } = portName;
    public MapPinKind Kind { get; } = kind;
    public bool Selected { get; } = selected;
    public Action<string> OnClick { get; } = onClick;
    public int RouteCount { get; } = routeCount;

    /// <summary>Drives the burnished-gold breathing glow of an open (<see cref="MapPinKind.Open"/>)
    /// pin. Only open pins breathe; every other kind goes still.</summary>
    public AnimationController Pulse { get; } = pulse;

    public override State CreateState() => new MapPinState();

    private class MapPinState : State<MapPin>
    {
        private bool _hovered, _pressed;

        // Reused across builds once created.
        private CurvedAnimation _pulseCurved;

        /// <summary>
        /// Non-open kinds get null here even when a controller was passed, so they build a still
        /// circle with pulse 0.
        /// </summary>
        private AnimationController Pulse => Widget.Kind == MapPinKind.Open ? Widget.Pulse : null;

        public override Widget Build(BuildContext context)
        {
            var pulse = Pulse;
            if (pulse != null)    // memoised — allocated on the first build, not in InitState
                _pulseCurved ??= new CurvedAnimation(pulse, Curves.EaseInOut);
            // Only the circle sits inside the AnimatedBuilder, so each animation tick rebuilds the
            // circle and not the label or gesture layers.
            var circle = pulse != null
                ? new AnimatedBuilder(pulse, _ => BuildCircle((float)(_pulseCurved?.Value ?? 0)))
                : BuildCircle(0);
            // The player is looked up at build time and captured by the tap callback below.
            var sound = context.GetSoundPlayer();

            // Press outranks hover: a pressed pin shrinks to 0.95 even while hovered, a hovered
            // one grows to 1.15, otherwise 1, animated over 150 ms. Leaving the pin also clears
            // _pressed, so dragging off while pressed does not leave it shrunk.
            return new RepaintBoundary(new MouseRegion(new GestureDetector(
                new AnimatedScale(
                    _pressed ? 0.95f : _hovered ? 1.15f : 1f,
                    TimeSpan.FromMilliseconds(150), Curves.EaseOutBack,
                    child: new Column(spacing: 0,
                        mainAxisAlignment: MainAxisAlignment.Start,
                        crossAxisAlignment: CrossAxisAlignment.Center,
                        mainAxisSize: MainAxisSize.Min,
                        children: new Widget[]
                        {
                            new SizedBox(BoxWidth, LabelLineHeight, BuildLabel()),
                            new SizedBox(BoxWidth, CircleRowHeight, new Stack(BuildCircleCell(circle))),
                        })),
                onTap: _ =>
                {
                    // The sound plays before OnClick, so it is heard even if the callback rebuilds
                    // or replaces the map.
                    sound.Play("click", Pitch.Varied(0.95f, 0.05f), 0.2f);
                    // The handler receives PortId, not the displayed name.
                    Widget.OnClick(Widget.PortId);
                },
                onMouseEnter: _ => SetState(() => _hovered = true),
                onMouseLeave: _ => SetState(() => { _hovered = false; _pressed = false; }),
                onTapDown: _ => SetState(() => _pressed = true),
                onTapUp: _ => SetState(() => _pressed = false)),
                cursor: MouseCursor.LinkSelect));
        }

        /// <summary>
        /// The selection ring, when selected, is centred behind the circle.
        /// </summary>
        private List<Widget> BuildCircleCell(Widget circle)
        {
            var cell = new List<Widget>();
            // The ring is added first so the Stack paints it under the circle; 32 × 32 with corner
            // radius 16 makes it round and 6 px wider than the 20 px circle on each side.
            if (Widget.Selected)
            {
                cell.Add(new Center(new Container(new BoxStyle
                {
                    Width = 32f,
                    Height = 32f,
                    CornerRadius = new Vector4(16f),
                    Color = AtlasPalette.StateSelected,
                    BorderThickness = 2,
                    BorderColor = AtlasPalette.BurnishedGold,
                })));
            }
            cell.Add(new Center(circle));
            return cell;
        }

        private Widget BuildLabel()
        {
            // A port with routes reads "name · count".
            var label = Widget.RouteCount > 0 ? $"{Widget.PortName} · {Widget.RouteCount}" : Widget.PortName;
            // Full opacity when hovered or selected, otherwise 0.75, faded with AtlasUi.Fast
            // timing.
            var opacity = _hovered || Widget.Selected ? 1f : 0.75f;
            return new AnimatedOpacity(opacity, AtlasUi.Fast, Curves.EaseOut,
                null, new Gui.Widgets.Basic.Text(label, AtlasUi.Label with
                {
                    Weight = FontWeight.SemiBold,
                    FontSize = LabelFontSize,
                    Color = Widget.Selected ? AtlasPalette.GoldBright : AtlasPalette.Vellum,
                    OutlineWidth = 0.167f,
                    OutlineColor = AtlasPalette.NightDeep.WithAlpha(0.8f),
                }));
        }

        /// <summary>
        /// Every kind is a 20 px circle with radius 10. For open pins the glow alpha is 0.3 + 0.3 ×
        /// pulse, plus 0.2 when hovered, so a hovered pin at pulse 1 reaches 0.8, and the blur
        /// grows from 5 to 11. Only locked pins get a centred lock icon as their child; other kinds
        /// have none.
        /// </summary>
        private Widget BuildCircle(float pulse) => new Container(Widget.Kind switch
        {
            MapPinKind.Open => new BoxStyle
            {
                Width = CircleDiameter,
                Height = CircleDiameter,
                CornerRadius = new Vector4(CircleDiameter / 2),
                Gradient = AtlasUi.BrassFace(_hovered),
                BorderThickness = 1.5f,
                BorderColor = _hovered ? AtlasPalette.Vellum : AtlasPalette.BurnishedGold,
                BoxShadows = new[]
                {
                    new BoxShadow(AtlasPalette.BurnishedGold.WithAlpha(
                                      0.3f
                                      + 0.3f * pulse
                                      + (_hovered ? 0.2f : 0f)),
                                  Vector2.Zero,
                                  5f + 6f * pulse),
                },
            },
            MapPinKind.Locked => new BoxStyle
            {
                Width = CircleDiameter,
                Height = CircleDiameter,
                CornerRadius = new Vector4(CircleDiameter / 2),
                Color = AtlasPalette.PanelRaised,
                BorderThickness = 1.5f,
                BorderColor = _hovered ? AtlasPalette.Vellum.WithAlpha(0.8f)
                                       : AtlasPalette.VellumMuted.WithAlpha(0.7f),
            },
            _ => new BoxStyle    // Empty
            {
                Width = CircleDiameter,
                Height = CircleDiameter,
                CornerRadius = new Vector4(CircleDiameter / 2),
                Color = AtlasPalette.VellumMuted.WithAlpha(0.22f),
                BorderThickness = 1.5f,
                BorderColor = AtlasPalette.VellumMuted,
            },
        },
        child: Widget.Kind == MapPinKind.Locked
            ? new Center(new Icon("gui", "textures/icons/lock.svg",
                size: 11, color: AtlasPalette.VellumMuted))
            : null);
    }
}
