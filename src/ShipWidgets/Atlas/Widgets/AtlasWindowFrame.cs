/*
 * Builds the framed chrome for an Atlas tool window: a header made of a brass rail, a leather
 * strip holding a nameplate and a row of coin buttons, and a seam, with the wrapped content below
 * it. The frame's state keeps a minimized flag and the window host found when the state is
 * created. Toggling the flag rebuilds the frame without the content and asks the host to collapse
 * to the header height. When a screen is supplied, its maximize event triggers a rebuild so the
 * maximize coin shows the right glyph. Each coin keeps its own hover and press flags, which choose
 * its face, rim, shadow and scale, and it plays a click sound before running its tap callback.
 */
using System;
using System.Collections.Generic;
using Gui.Core.Layout;
using Gui.Core.Windowing;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Events;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// The chrome around every Atlas window: brass rail → leather strip → content.
/// The nameplate sits at the strip's left, the coins at its right; the minimize
/// coin collapses the body (via `IWindowHost.SetHostCollapsed`); the close coin
/// reports up through the close callback.
/// </summary>
internal class AtlasWindowFrame : StatefulWidget
{
    /// <summary>
    /// The full header height is the rail, the leather strip and the seam together; the compact
    /// variant is used when the frame is built with compact set.
    /// </summary>
    internal const float HeaderHeight = 46f;
    internal const float CompactHeaderHeight = 40f;
    internal const float CoinSize = 26f;
    internal const float CompactCoinSize = 24f;
    private const float RailHeight = 2f;
    // Icons for the chrome coins.
    internal const string MaximizeIcon = "textures/icons/maximize.svg";
    /// <summary>
    /// ShrinkIcon replaces MaximizeIcon while the screen is maximized, and RestoreIcon replaces
    /// MinimizeIcon while the frame is minimized.
    /// </summary>
    internal const string ShrinkIcon = "textures/icons/minimize.svg";
    internal const string MinimizeIcon = "textures/icons/minus.svg";
    internal const string RestoreIcon = "textures/icons/plus.svg";
    internal const string CloseIcon = "textures/icons/close.svg";

    /// <summary>
    /// With no screen, the frame shows no maximize coin and never subscribes to maximize events;
    /// onClose is run only by the close coin.
    /// </summary>
    public AtlasWindowFrame(string title, Action onClose, Widget child, AtlasScreen? screen = null, bool compact = false)
    {
        Title = title;
        OnClose = onClose;
        Child = child;
        Screen = screen;
        Compact = compact;
    }

    internal string Title { get; }
    internal Action OnClose { get; }
    internal Widget Child { get; }
    internal AtlasScreen? Screen { get; }
    internal bool Compact { get; }
    /// <summary>
    /// Besides sizing the header, this value is handed to the host as the height to keep visible
    /// when the window collapses.
    /// </summary>
    internal float TotalHeaderHeight => Compact ? CompactHeaderHeight : HeaderHeight;

    public override State CreateState() => new AtlasWindowFrameState();

    private class AtlasWindowFrameState : State<AtlasWindowFrame>
    {
        /// <summary>
        /// Looked up once in InitState and reused for every collapse call and for the reset in
        /// Dispose; when it is null, minimizing only drops the content from this frame's own
        /// layout.
        /// </summary>
        private IWindowHost? _host;
        private bool _minimized;

        public override void InitState()
        {
            // The host comes from the element's owner, so it is only available once the element
            // exists, which is why it is read here rather than in the constructor.
            _host = Element.Owner?.GetWindowHost();
            // Maximize events come from the screen; rebuild so the coin flips to
            // its restore glyph.
            if (Widget.Screen is not null)
                Widget.Screen.MaximizedChanged += OnMaximizedChanged;
        }

        public override void Dispose()
        {
            // Un-collapsing on disposal keeps the host from holding a collapsed region for a frame
            // that no longer exists, and unsubscribing stops the screen's event from calling
            // SetState on this disposed state.
            _host?.SetHostCollapsed(this, false, 0f); // un-squeeze our region
            if (Widget.Screen is not null)
                Widget.Screen.MaximizedChanged -= OnMaximizedChanged;
            base.Dispose();
        }

        /// <summary>
        /// The empty update only forces a rebuild; Build reads screen.IsMaximized again and picks
        /// the matching icon.
        /// </summary>
        private void OnMaximizedChanged() => SetState(() => { });

        /// <summary>
        /// The flag is flipped inside SetState before the host call, so the host receives the new
        /// value: the first call passes true with the header height, and the next call passes
        /// false.
        /// </summary>
        private void ToggleMinimized()
        {
            AtlasSounds.Play("ui_toggle", 0.3f);
            SetState(() => _minimized = !_minimized);
            _host?.SetHostCollapsed(this, _minimized, Widget.TotalHeaderHeight);
        }

        public override Widget Build(BuildContext context)
        {
            // On an AtlasScreen the maximize coin joins the controls.
            var coins = new List<Widget>();
            // The type pattern doubles as the null check, so the maximize coin is added only when
            // a screen was given; it is placed first and sits leftmost in the coin row.
            if (Widget.Screen is AtlasScreen screen)
                coins.Add(new AtlasChromeCoin(
                    screen.IsMaximized ? AtlasWindowFrame.ShrinkIcon : AtlasWindowFrame.MaximizeIcon,
                    _ => screen.ToggleMaximized(), coinSize: Widget.Compact ? CompactCoinSize : CoinSize));
            // The minimize coin's glyph mirrors the flag, showing a plus while collapsed and a
            // minus otherwise.
            coins.Add(new AtlasChromeCoin(
                _minimized ? AtlasWindowFrame.RestoreIcon : AtlasWindowFrame.MinimizeIcon,
                _ => ToggleMinimized(), coinSize: Widget.Compact ? CompactCoinSize : CoinSize));
            // The close coin is marked as danger so its active face turns blood-coloured; it only
            // calls OnClose and leaves closing to the callback's owner.
            coins.Add(new AtlasChromeCoin(AtlasWindowFrame.CloseIcon, _ => Widget.OnClose?.Invoke(), danger: true, coinSize: Widget.Compact ? CompactCoinSize : CoinSize));

            // Giving the nameplate an Expanded slot with flex 1 absorbs the spare width in the
            // row, which pushes the coins added after it against the right edge.
            var plate = new List<Widget>
            {
                new Expanded(new Align(Alignment.CenterLeft,
                    AtlasWindowChrome.Nameplate(Widget.Title, Widget.Compact)), 1),
            };
            plate.AddRange(coins);

            // The strip height is the total height minus the full rail and half a rail; at the
            // normal size that is 46 − 2 − 1 = 43, and the 1-unit seam brings the header back to
            // 46, which matches the height given to the host.
            var header = new Column(0,
                mainAxisSize: MainAxisSize.Min,
                crossAxisAlignment: CrossAxisAlignment.Stretch,
                children: new Widget[]
                {
                    new Container(new BoxStyle { Height = RailHeight, Gradient = AtlasWindowChrome.Rail }),
                    new Container(new BoxStyle
                    {
                        Height = Widget.TotalHeaderHeight - RailHeight - RailHeight / 2f,
                        Color = AtlasPalette.MidnightLeather,
                        Gradient = AtlasWindowChrome.Leather,
                        Padding = EdgeInsets.Only(left: 12, right: 8),
                    }, new Center(new Row(8,
                        crossAxisAlignment: CrossAxisAlignment.Center,
                        mainAxisSize: MainAxisSize.Max,
                        children: plate))),
                    AtlasWindowChrome.Seam(),
                });

            var stack = new List<Widget> { header };
            // While minimized the child is left out of the tree completely, so only the header
            // remains, matching the collapsed height reported to the host.
            if (!_minimized) stack.Add(new Expanded(Widget.Child));
            return new Column(0, crossAxisAlignment: CrossAxisAlignment.Stretch, mainAxisSize: MainAxisSize.Max, children: stack);
        }
    }
}

/// <summary>
/// Shared chrome pieces for window frames: the leather-strip gradients, the seam,
/// the rivets, and the brass nameplate.
/// </summary>
internal static class AtlasWindowChrome
{
    /// Shading for the leather chrome strip.
    internal static readonly Gradient Leather = new LinearGradient(90, new[]
    {
        new GradientStop(AtlasPalette.FromHex("#363D52"), 0f),
        new GradientStop(AtlasPalette.FromHex("#28303F"), 0.28f),
        new GradientStop(AtlasPalette.MidnightLeather, 0.72f),
        new GradientStop(AtlasPalette.FromHex("#12151C"), 1f),
    });

    /// The brass ruling atop the leather.
    internal static readonly Gradient Rail = new LinearGradient(0, new[]
    {
        new GradientStop(AtlasPalette.GoldDeep, 0f),
        new GradientStop(AtlasPalette.GoldBright, 0.45f),
        new GradientStop(AtlasPalette.GoldDeep, 1f),
    });

    /// The seam between the leather strip and the content: a hairline gold rule on
    /// a drop shadow.
    internal static Widget Seam() => new Container(new BoxStyle
    {
        Height = 1,
        Color = AtlasPalette.BurnishedGold.WithAlpha(0.55f),
        BoxShadows = new[] { new BoxShadow(AtlasPalette.NightDeep.WithAlpha(0.55f), new Vector2(0, 2), 4f, 0f, false) },
    });

    /// <summary>
    /// One face gradient shared by both rivets on every nameplate.
    /// </summary>
    private static readonly Gradient RivetFace = new LinearGradient(90, new[]
    {
        new GradientStop(AtlasPalette.GoldBright, 0f),
        new GradientStop(AtlasPalette.GoldDeep, 1f),
    });

    /// Serif plate title in ink with a faint gold glow, single line, ellipsized.
    private static TextStyle PlateTitle(bool compact) => new()
    {
        FontFamily = "EB Garamond",
        FontSize = compact ? 15f : 16.5f,
        Weight = FontWeight.Medium,
        Color = AtlasPalette.IronGallInk,
        Boldness = 0.02f,
        GlowWidth = 0.05f,
        GlowColor = AtlasPalette.GoldBright.WithAlpha(0.4f),
        SoftWrap = false,
        MaxLines = 1,
        Overflow = TextOverflow.Ellipsis,
    };

    /// The window's brass name tag on the leather strip, left of the coins:
    /// a compass icon and the upper-cased title, with a rivet at each end.
    internal static Widget Nameplate(string title, bool compact) => new Container(
        new BoxStyle
        {
            Gradient = AtlasUi.BrassFace(false),
            Border = Border.All(1, AtlasPalette.GoldDeep),
            CornerRadius = new Vector4(3),
            BoxShadows = AtlasUi.RestShadow,
        },
        new Stack(new Widget[]
        {
            // Inner hairline frame.
            new Positioned(2, 2, 2, 2, new Container(new BoxStyle
            {
                Border = Border.All(1, AtlasPalette.FreshVellum.WithAlpha(0.18f)),
                CornerRadius = new Vector4(2),
            })),
            Rivet(left: true),
            Rivet(left: false),
            new Padding(EdgeInsets.Ltrb((compact ? 13f : 15f) + 1f, compact ? 4f : 5f, (compact ? 13f : 15f) + 2f, compact ? 4f : 5f), new Row(7,
                crossAxisAlignment: CrossAxisAlignment.Center,
                mainAxisSize: MainAxisSize.Min,
                children: new Widget[]
                {
                    new Icon("belvarex", "textures/icons/compass.svg",
                        size: compact ? 12f : 13f, color: AtlasPalette.IronGallInk.WithAlpha(0.85f)),
                    new Text(title.ToUpperInvariant(), style: PlateTitle(compact)),
                })),
        }));

    /// A tiny brass rivet, vertically centred at one end of the plaque.
    private static Widget Rivet(bool left) => new Positioned(
        left: left ? 6 : null, right: left ? null : 6,
        top: 0, bottom: 0, width: 5,
        child: new Center(new Container(new BoxStyle
        {
            Width = 5, Height = 5,
            Gradient = RivetFace,
            Border = Border.All(1, AtlasPalette.IronGallInk.WithAlpha(0.5f)),
            CornerRadius = new Vector4(2.5f),
        })));

}

/// <summary>
/// An Atlas chrome coin — a round brass button with an icon, sitting on the
/// leather strip. Used for window maximize / minimize / close at the right end of
/// the strip. Hover lifts, pressed snaps; the close coin turns blood-coloured when
/// active so it reads as "exit" at a glance.
/// </summary>
internal class AtlasChromeCoin : StatefulWidget
{
    /// <summary>
    /// coinSize sets both the diameter and the icon size, and domain together with iconPath selects
    /// the icon asset; the frame passes the compact size when it is compact.
    /// </summary>
    public AtlasChromeCoin(string iconPath, Action<PointerEvent> onTap, bool danger = false, float coinSize = AtlasWindowFrame.CoinSize, string domain = "belvarex")
    {
        IconPath = iconPath;
        OnTap = onTap;
        Danger = danger;
        CoinSize = coinSize;
        Domain = domain;
    }

    internal string IconPath { get; }
    internal Action<PointerEvent> OnTap { get; }
    internal bool Danger { get; }
    internal float CoinSize { get; }
    internal string Domain { get; }

    public override State CreateState() => new AtlasChromeCoinState();

    private class AtlasChromeCoinState : State<AtlasChromeCoin>
    {
        /// <summary>
        /// Pointer exit clears both flags, so dragging out while the button is held never leaves
        /// the coin stuck in its pressed look.
        /// </summary>
        private bool _hovered;
        private bool _pressed;

        // Burnished brass coin — a radial face (light off-centre) so it reads as a
        // struck coin, not a flat disc; hover brightens it.
        private static Gradient Coin(GradientStop light, GradientStop mid, GradientStop dark, float shift) =>
            new RadialGradient(center: new Vector2(0.3f, 0.3f), radius: 0.5f,
                stops: new[] { Shift(light, shift), Shift(mid, shift), Shift(dark, shift) });

        /// <summary>
        /// A positive amount lightens the stop, a negative amount darkens it by the magnitude, and
        /// zero returns it unchanged; FaceLit passes 0.08, so each of its three stops is lightened
        /// by 0.08.
        /// </summary>
        private static GradientStop Shift(GradientStop stop, float amount) =>
            amount > 0 ? stop.Lighten(amount) : amount < 0 ? stop.Darken(-amount) : stop;

        /// <summary>
        /// The rest face uses a shift of 0, so its stops are exactly as listed; every non-active
        /// coin uses this face.
        /// </summary>
        private static readonly Gradient FaceRest = Coin(
            new GradientStop(AtlasPalette.FromHex("#E8D5A7"), 0f),
            new GradientStop(AtlasPalette.BurnishedGold, 0.6f),
            new GradientStop(AtlasPalette.FromHex("#8A6D3B"), 1f), 0f);
        /// <summary>
        /// Same stops as the rest face, only brighter; used by non-danger coins while hovered or
        /// pressed.
        /// </summary>
        private static readonly Gradient FaceLit = Coin(
            new GradientStop(AtlasPalette.FromHex("#E8D5A7"), 0f),
            new GradientStop(AtlasPalette.BurnishedGold, 0.6f),
            new GradientStop(AtlasPalette.FromHex("#8A6D3B"), 1f), 0.08f);
        /// <summary>
        /// Used only when a danger coin is active; a danger coin at rest shows the ordinary brass
        /// face.
        /// </summary>
        private static readonly Gradient FaceBlood = Coin(
            new GradientStop(AtlasPalette.FromHex("#E79C93"), 0f),
            new GradientStop(AtlasPalette.FromHex("#C45656"), 0.6f),
            new GradientStop(AtlasPalette.FromHex("#7C3333"), 1f), 0f);
        /// <summary>
        /// The dark brown rim is the default, and the dark red rim appears only with the blood
        /// face.
        /// </summary>
        private static readonly Vector4 RimColor = AtlasPalette.FromHex("#3A2A10");
        private static readonly Vector4 BloodRim = AtlasPalette.FromHex("#3A1414");

        public override Widget Build(BuildContext context)
        {
            // Face choice: not active gives FaceRest; active and danger gives FaceBlood; active
            // otherwise gives FaceLit. A hovered close coin therefore turns red, while a hovered
            // minimize coin only brightens.
            bool active = _hovered || _pressed;
            // A corner radius of half the size makes the box a circle; at 26 the radius is 13 and
            // the icon is 13 across.
            float sz = Widget.CoinSize;
            var coin = new Container(new BoxStyle
            {
                Width = sz,
                Height = sz,
                Gradient = !active ? FaceRest : Widget.Danger ? FaceBlood : FaceLit,
                CornerRadius = new Vector4(sz / 2f),
                BorderThickness = 1.5f,
                BorderColor = active && Widget.Danger ? BloodRim : RimColor,
                BoxShadows = _pressed ? AtlasUi.PressedShadow : _hovered ? AtlasUi.HoverShadow : AtlasUi.RestShadow,
            }, new Center(new Icon(Widget.Domain, Widget.IconPath, size: sz * 0.5f,
                color: AtlasPalette.IronGallInk)));

            // Pressed takes precedence over hovered, so the scale is 0.94 while held, 1.06 while
            // hovered and 1 otherwise, and it animates over AtlasUi.Fast; the tap handler plays
            // the click before calling the coin's callback.
            return new MouseRegion(
                new GestureDetector(
                    new AnimatedScale(
                        _pressed ? 0.94f : (_hovered ? 1.06f : 1f),
                        AtlasUi.Fast, Curves.EaseOut,
                        alignment: Alignment.Center,
                        child: coin),
                    onTap: p => { AtlasSounds.Play("ui_button_click", 0.22f); Widget.OnTap(p); },
                    onMouseEnter: _ => SetState(() => _hovered = true),
                    onMouseLeave: _ => SetState(() => { _hovered = false; _pressed = false; }),
                    onPointerDown: _ => SetState(() => _pressed = true),
                    onPointerUp: _ => SetState(() => _pressed = false)),
                cursor: MouseCursor.LinkSelect);
        }
    }
}
