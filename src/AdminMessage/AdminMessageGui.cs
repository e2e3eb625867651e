/*
 * Shows a centred, non-focusable HUD card with the message held in an AdminMessageModel. The
 * window builds an AdminMessageBanner whose state listens to the model. Each change copies Visible
 * and CloseVisible, and a changed Version replays a 420 ms staged entrance and starts a looping
 * border glow. While hidden, the banner keeps its fixed 760 by 260 footprint as an empty box, so
 * the shrink-wrapped window and its centred position stay put. The close button appears only when
 * CloseVisible is set and calls the model's Hide, and the window takes mouse input only in that
 * case.
 */
using Gui;
using Gui.Core.Framework;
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
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using static Gui.Widgets.Animations.Curves;

namespace belvarex.AdminMessage;

public class AdminMessageGui : GuiBase
{
    private readonly ICoreClientAPI _capi;
    /// <summary>
    /// Same model instance the banner listens to; here it is read only to decide whether the window
    /// takes mouse input.
    /// </summary>
    private readonly AdminMessageModel _model;

    public AdminMessageGui(ICoreClientAPI capi, AdminMessageModel model) : base(capi)
    {
        _capi = capi;
        _model = model;
    }

    public override EnumDialogType DialogType => EnumDialogType.HUD;

    public override bool Focusable => false;

    /// <summary>
    /// The close button is the only clickable part, so mouse events are requested only while the
    /// banner is visible and the close button is shown; otherwise the HUD declines them.
    /// </summary>
    public override bool ShouldReceiveMouseEvents()
    {
        return _model.Visible && _model.CloseVisible;
    }

    /// <summary>
    /// Dragging and resizing are off because OnShrinkWrapLayoutCompleted sets the position itself
    /// after every layout.
    /// </summary>
    protected override WindowConfig CreateWindowConfig()
    {
        return new WindowConfig
        {
            Draggable = false,
            Resizable = false,
            Clip = false,
            OpaqueHitTest = false,
        };
    }

    /// <summary>
    /// Frame size is in physical pixels, so it is divided by the GUI scale to match WindowSize.
    /// Example: a 1920 by 1080 frame at scale 1.5 becomes 1280 by 720, and a 760 by 260 window is
    /// placed at (260, 230).
    /// </summary>
    protected override void OnShrinkWrapLayoutCompleted()
    {
        float scale = RuntimeEnv.GUIScale;
        float screenWidth = _capi.Render.FrameWidth / scale;
        float screenHeight = _capi.Render.FrameHeight / scale;
        WindowPos = new Vector2((screenWidth - WindowSize.X) / 2f, (screenHeight - WindowSize.Y) / 2f);
    }

    protected override Widget Build()
    {
        return new AdminMessageBanner(_model);
    }

    /// <summary>
    /// Holds only the model; all animation and visibility state lives in AdminMessageBannerState,
    /// which reads the model through Widget.
    /// </summary>
    private class AdminMessageBanner : StatefulWidget
    {
        public readonly AdminMessageModel Model;

        public AdminMessageBanner(AdminMessageModel model) : base(null)
        {
            Model = model;
        }

        public override State CreateState()
        {
            return new AdminMessageBannerState();
        }
    }

    private class AdminMessageBannerState : State<AdminMessageBanner>
    {
        /// <summary>
        /// The same fixed size is used when hidden and shown, so the window never changes size and
        /// stays centred across show and hide.
        /// </summary>
        private const float BannerWidth = 760f;
        private const float BannerHeight = 260f;
        private const float MessageFontSize = 29f;

        /// <summary>
        /// These are staggered slices of the one 420 ms enter timeline. The card runs over the
        /// first 75% (about 315 ms) with an overshooting EaseOutBack, the title from 15% to 70%,
        /// and the body from 30% to the end.
        /// </summary>
        private static readonly Curve CardCurve = new Interval(0, 0.75, EaseOutBack);
        private static readonly Curve TitleCurve = new Interval(0.15, 0.7, EaseOut);
        private static readonly Curve BodyCurve = new Interval(0.3, 1, EaseOutCubic);

        /// <summary>
        /// _enter plays the staged entrance once per message Version; _pulse loops the glow back
        /// and forth.
        /// </summary>
        private AnimationController _enter;
        private AnimationController _pulse;

        /// <summary>
        /// Snapshots of the model taken in OnModelChanged. They start false and zero, so until the
        /// model first notifies, Build shows only the empty box.
        /// </summary>
        private bool _visible;
        private bool _closeVisible;
        /// <summary>
        /// Last Version that triggered an entrance, so changes that only toggle visibility or the
        /// close button don't replay it.
        /// </summary>
        private long _version;

        public override void InitState()
        {
            base.InitState();

            ITickerProvider ticker = Element.Owner.GetTickerProvider();
            _enter = new AnimationController(TimeSpan.FromMilliseconds(420), ticker);
            _pulse = new AnimationController(TimeSpan.FromMilliseconds(1400), ticker);
            // Ping-pong loop: completing reverses, and returning to the start plays forward again.
            // One full glow cycle takes 2 × 1400 = 2800 ms and repeats until Stop is called.
            _pulse.OnStatusChanged += status =>
            {
                if (status == AnimationStatus.Completed)
                    _pulse.Reverse();
                else if (status == AnimationStatus.Dismissed)
                    _pulse.Forward();
            };

            // Pairs with RemoveListener in Dispose; without it a disposed state would keep
            // receiving model changes.
            Widget.Model.AddListener(OnModelChanged);
        }

        private void OnModelChanged()
        {
            SetState(() =>
            {
                _visible = Widget.Model.Visible;
                _closeVisible = Widget.Model.CloseVisible;

                // A hidden banner has no glow to show, so the loop is halted; it is restarted only
                // below, when a new Version arrives.
                if (!_visible)
                    _pulse.Stop();

                // A new Version means a new message. Reset before Forward restarts the entrance
                // from zero even if one was mid-play, and the pulse is set going again.
                if (_version != Widget.Model.Version)
                {
                    _version = Widget.Model.Version;
                    _enter.Reset();
                    _enter.Forward();
                    _pulse.Forward();
                }
            });
        }

        public override Widget Build(BuildContext ctx)
        {
            // Hidden: an empty box of the banner's size keeps layout and centring unchanged.
            if (!_visible)
                return new SizedBox(width: BannerWidth, height: BannerHeight);

            ColorScheme colors = Theme.Of(ctx).ColorScheme;

            // The outer builder rebuilds on each pulse tick and the inner one on each enter tick.
            // Both read the controllers directly, so a tick from either one rebuilds the whole
            // card.
            return new AnimatedBuilder(_pulse, _ =>
                new AnimatedBuilder(_enter, _ =>
                {
                    // Each Interval maps the shared enter value into its own slice, holding 0
                    // before the slice and 1 after it. At enter 0.5, card is EaseOutBack(0.5 /
                    // 0.75 ≈ 0.67), title is EaseOut((0.5 − 0.15) / 0.55 ≈ 0.64) and body is
                    // EaseOutCubic((0.5 − 0.3) / 0.7 ≈ 0.29).
                    float card = (float)CardCurve.Transform(_enter.Value);
                    float title = (float)TitleCurve.Transform(_enter.Value);
                    float body = (float)BodyCurve.Transform(_enter.Value);
                    // Eased pulse value in 0..1. It drives the border alpha (0.55 to 1.0), the
                    // tinted outer shadow alpha (0.10 to 0.24), the accent bar's peak and the
                    // title glow width.
                    float glow = (float)EaseInOut.Transform(_pulse.Value);

                    // Opacity is card × 1.4 capped at 1, so the card is fully opaque once card
                    // passes about 0.71, and the cap absorbs EaseOutBack's overshoot. Scale runs
                    // from 0.9 to 1.0 and may briefly exceed 1.0 during that overshoot.
                    // AnimatedScale has zero duration, so it follows the enter value each frame
                    // instead of tweening on its own. The column holds the accent bar, then the
                    // title, the message, and either the close button or a 36-high spacer.
                    return new SizedBox(
                        width: BannerWidth,
                        height: BannerHeight,
                        child: new Center(
                            child: new Opacity(
                                opacity: Math.Min(1, card * 1.4f),
                                child: new AnimatedScale(
                                    scale: 0.9f + card * 0.1f,
                                    duration: TimeSpan.Zero,
                                    alignment: Alignment.Center,
                                    child: new Container(
                                        decoration: new BoxStyle
                                        {
                                            Gradient = new LinearGradient(100, new[]
                                            {
                                                new GradientStop(colors.SurfaceHigh.WithAlpha(0.98f), 0),
                                                new GradientStop(colors.SurfaceLow.WithAlpha(0.98f), 0.55f),
                                                new GradientStop(colors.SurfaceLow.WithAlpha(0.98f), 1),
                                            }),

                                            CornerRadius = new Vector4(14),
                                            BorderThickness = 2,
                                            BorderColor = colors.Primary.WithAlpha(0.55f + glow * 0.45f),
                                            ClipBehavior = ClipBehavior.AntiAlias,
                                            BoxShadows = new[]
                                            {
                                                new BoxShadow(
                                                    new Vector4(0, 0, 0, 0.55f),
                                                    new Vector2(0, 10),
                                                    24,
                                                    0,
                                                    false
                                                ),
                                                new BoxShadow(
                                                    colors.Primary.WithAlpha(0.1f + glow * 0.14f),
                                                    Vector2.Zero,
                                                    18,
                                                    2,
                                                    false
                                                ),
                                                new BoxShadow(
                                                    new Vector4(1, 1, 1, 0.06f),
                                                    new Vector2(0, 1),
                                                    0,
                                                    0,
                                                    true
                                                ),
                                            },
                                        },
                                        child: new Column(
                                            mainAxisAlignment: MainAxisAlignment.Start,
                                            crossAxisAlignment: CrossAxisAlignment.Stretch,
                                            children:
                                            [
                                                AccentBar(colors, glow),
                                                new Padding(
                                                    padding: EdgeInsets.Symmetric(26, 34),
                                                    child: new Column(
                                                        spacing: 16,
                                                        mainAxisSize: MainAxisSize.Min,
                                                        crossAxisAlignment: CrossAxisAlignment.Stretch,
                                                        children:
                                                        [
                                                            Reveal(title, 10, Title(colors, glow)),
                                                            Reveal(body, 14, Message(colors)),
                                                            _closeVisible
                                                                ? new Center(new CloseButton(Widget.Model.Hide))
                                                                : new SizedBox(height: 36)
                                                        ]
                                                    ),
                                                    null
                                                )
                                            ],
                                            mainAxisSize: MainAxisSize.Min
                                        )
                                    )
                                )
                            ),
                            null
                        )
                    );
                })
            );
        }

        /// <summary>
        /// Four-unit strip whose gradient is transparent at both ends and Primary at the midpoint,
        /// where alpha runs from 0.7 to 1.0 with the glow.
        /// </summary>
        private static Widget AccentBar(ColorScheme colors, float glow)
        {
            return new Container(
                decoration: new BoxStyle
                {
                    Height = 4,
                    Gradient = new LinearGradient(0, new[]
                    {
                        new GradientStop(colors.Primary.WithAlpha(0), 0),
                        new GradientStop(colors.Primary.WithAlpha(0.7f + glow * 0.3f), 0.5f),
                        new GradientStop(colors.Primary.WithAlpha(0), 1),
                    }),
                }
            );
        }

        /// <summary>
        /// Localised title in Primary; its glow width swings from 2 to 5 with the pulse.
        /// </summary>
        private static Widget Title(ColorScheme colors, float glow)
        {
            return new Text(
                Lang.Get("belvarex:adminmessage-title"),
                new TextStyle
                {
                    FontSize = 15,
                    Weight = FontWeight.Bold,
                    Align = TextAlignment.Center,
                    Color = colors.Primary,
                    GlowWidth = 2 + glow * 3,
                    GlowColor = colors.Primary.WithAlpha(0.35f),
                }
            );
        }

        /// <summary>
        /// Not static because it reads Widget.Model.Message, so the text shown is whatever the
        /// model holds at each rebuild.
        /// </summary>
        private Widget Message(ColorScheme colors)
        {
            return new Text(
                Widget.Model.Message,
                new TextStyle
                {
                    FontSize = MessageFontSize,
                    Weight = FontWeight.SemiBold,
                    Align = TextAlignment.Center,
                    SoftWrap = true,
                    Color = colors.OnSurface,
                    OutlineWidth = 0.1f,
                    OutlineColor = new Vector4(0, 0, 0, 0.6f),
                }
            );
        }

        /// <summary>
        /// Slides a child up into place while fading it in: top padding is (1 − t) × rise and
        /// opacity is t. Example: the title, with rise 10, sits 10 units low at t = 0 and 5 units
        /// low at t = 0.5. The title and body curves do not overshoot, so the padding stays
        /// non-negative.
        /// </summary>
        private static Widget Reveal(float t, float rise, Widget child)
        {
            return new Padding(
                padding: EdgeInsets.Only(0, (1 - t) * rise, 0, 0),
                child: new Opacity(t, child),
                null
            );
        }

        /// <summary>
        /// Stops listening before disposing the controllers, so model changes stop arriving before
        /// the controllers go away.
        /// </summary>
        public override void Dispose()
        {
            Widget.Model.RemoveListener(OnModelChanged);
            _enter.Dispose();
            _pulse.Dispose();
            base.Dispose();
        }
    }

    /// <summary>
    /// Carries only the tap callback; hover, press and the pop-in animation live in
    /// CloseButtonState.
    /// </summary>
    private class CloseButton : StatefulWidget
    {
        public readonly Action OnTap;

        public CloseButton(Action onTap) : base(null)
        {
            OnTap = onTap;
        }

        public override State CreateState()
        {
            return new CloseButtonState();
        }
    }

    private class CloseButtonState : State<CloseButton>
    {
        private AnimationController _enter;
        private CurvedAnimation _enterCurve;

        private bool _hovered;
        private bool _pressed;

        public override void InitState()
        {
            base.InitState();

            // The 260 ms pop-in starts as soon as the state is created and is shaped by
            // EaseOutBack through _enterCurve.
            _enter = new AnimationController(TimeSpan.FromMilliseconds(260), Element.Owner.GetTickerProvider());
            _enterCurve = new CurvedAnimation(_enter, EaseOutBack);
            _enter.Forward();
        }

        public override Widget Build(BuildContext ctx)
        {
            ColorScheme colors = Theme.Of(ctx).ColorScheme;

            return new AnimatedBuilder(_enter, _ =>
            {
                float appear = (float)_enterCurve.Value;
                // Hover swaps the fill from SurfaceHigh to Primary; the gradient lightens it by
                // 0.07 at its start stop.
                Vector4 fill = _hovered ? colors.Primary : colors.SurfaceHigh;

                // Scale multiplies the interaction factor (pressed 0.94, hovered 1.05, otherwise
                // 1) by the pop-in factor 0.82 + appear × 0.18. Example: pressed with appear 0.5
                // gives 0.94 × 0.91 ≈ 0.855, and hovered when fully in gives 1.05. Interaction
                // changes tween over 140 ms and the box style over 160 ms. Hover also adds a
                // shadow and switches the text to OnPrimary. A tap calls the OnTap callback passed
                // in by the banner.
                return new Opacity(
                    opacity: appear,
                    child: new GestureDetector(
                        child: new AnimatedScale(
                            scale: (_pressed ? 0.94f : _hovered ? 1.05f : 1) * (0.82f + appear * 0.18f),
                            duration: TimeSpan.FromMilliseconds(140),
                            curve: EaseOut,
                            alignment: Alignment.Center,
                            child: new AnimatedContainer(
                                style: new BoxStyle
                                {
                                    Gradient = new LinearGradient(90, new[]
                                    {
                                        new GradientStop(fill.Lighten(0.07f), 0),
                                        new GradientStop(fill, 1),
                                    }),

                                    CornerRadius = new Vector4(8),
                                    BorderThickness = 1,
                                    BorderColor = colors.Primary,
                                    Padding = EdgeInsets.Symmetric(10, 26),
                                    BoxShadows = _hovered
                                        ? new[]
                                        {
                                            new BoxShadow(
                                                colors.Primary.WithAlpha(0.35f),
                                                new Vector2(0, 2),
                                                12,
                                                1,
                                                false
                                            ),
                                        }
                                        : null,
                                },
                                duration: TimeSpan.FromMilliseconds(160),
                                curve: EaseOutCubic,
                                child: new AnimatedText(
                                    Lang.Get("belvarex:adminmessage-close"),
                                    new TextStyle
                                    {
                                        FontSize = 16,
                                        Weight = FontWeight.Bold,
                                        Color = _hovered ? colors.OnPrimary : colors.Primary,
                                    },
                                    TimeSpan.FromMilliseconds(140),
                                    EaseOut
                                )
                            )
                        ),
                        onTap: _ => Widget.OnTap(),
                        onMouseEnter: _ => SetState(() => _hovered = true),
                        onMouseLeave: _ => SetState(() =>
                        {
                            // Leaving also clears the pressed flag, so a press dragged off the
                            // button does not leave it shrunk at 0.94.
                            _hovered = false;
                            _pressed = false;
                        }),
                        onPointerDown: _ => SetState(() => _pressed = true),
                        onPointerUp: _ => SetState(() => _pressed = false)
                    )
                );
            });
        }

        /// <summary>
        /// Disposes the pop-in controller before base teardown.
        /// </summary>
        public override void Dispose()
        {
            _enter.Dispose();
            base.Dispose();
        }
    }
}
