/*
 * Provides two animated atlas widgets. AtlasCard wraps content in a framed face whose border,
 * fill, shadow and scale tween with hover, press, selection and dimming. It plays a click sound
 * and calls OnTap only when a tap handler is given and the card isn't dimmed. AtlasBadge shows an
 * upper-case label in a tone colour and plays a 220 ms stamp-in once, when it is first mounted,
 * rising and fading into place. The badge draws the wax-seal art when it loads, or a bordered chip
 * otherwise.
 */
using Gui.Core.Framework;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using static Gui.Widgets.Painting.Colors;

namespace belvarex.ShipWidgets.Atlas.Widgets
{
    /// <summary>
    /// The one clickable panel of the ship-atlas surfaces: selection, hover and
    /// press states as tweened block-shadow depth and accent intensity, with a
    /// pitch-varied click cue on every activation.
    /// </summary>
    public class AtlasCard : StatefulWidget
    {
        public AtlasCard(
            Widget child,
            System.Action onTap = null,
            Vector4? accent = null,
            bool selected = false,
            bool dimmed = false,
            EdgeInsets? padding = null,
            // Flat manifest box style for the back grid; the default path is untouched.
            bool manifest = false,
            float paintPadding = 0) : base(null)
        {
            Child = child;
            OnTap = onTap;
            Accent = accent;
            Selected = selected;
            Dimmed = dimmed;
            // With no padding given, the content gets 12 on each axis.
            Padding = padding ?? EdgeInsets.Symmetric(12, 12);
            Manifest = manifest;
            // Outer margin around the interactive card; zero keeps it at the
            // block edge.
            PaintPadding = paintPadding;
        }

        public Widget Child { get; }
        public System.Action OnTap { get; }
        public Vector4? Accent { get; }
        public bool Selected { get; }
        public bool Dimmed { get; }
        public EdgeInsets Padding { get; }
        public bool Manifest { get; }
        public float PaintPadding { get; }

        public override State CreateState() => new AtlasCardState();

        private class AtlasCardState : State<AtlasCard>
        {
            /// <summary>
            /// Hover and press are local and are set only by the mouse handlers, while selection
            /// and dimming come from the widget and change only when the parent rebuilds the card.
            /// </summary>
            private bool _hovered;
            private bool _pressed;

            /// <summary>
            /// A card without a tap handler, or a dimmed card, gets no mouse handling, cursor,
            /// scale or sound; it is only the static face.
            /// </summary>
            private bool Interactive => Widget.OnTap != null && !Widget.Dimmed;

            public override Widget Build(BuildContext context)
            {
                var accent = Widget.Accent ?? AtlasPalette.BurnishedGold;
                // A dimmed card is never lit, even when it is selected or under the cursor.
                var lit = (_hovered || Widget.Selected) && !Widget.Dimmed;

                Widget content = new Padding(Widget.Padding, Widget.Child);
                // Only the content fades; the frame around it keeps its own dimmed colours.
                if (Widget.Dimmed) content = new Opacity(0.55f, content);

                // Side rules for the default style: 85% accent when lit, 35% at rest.
                var rule = new BorderSide(1, accent.WithAlpha(lit ? 0.85f : 0.35f));
                // The default style draws a heavier top edge, 4 when lit and 3 at rest, over thin
                // side and bottom rules. The manifest style draws only a faint bottom seam. Both
                // tween between states over AtlasUi.Medium.
                Widget face = new AnimatedContainer(
                    new BoxStyle
                    {
                        Gradient = Widget.Manifest ? null : AtlasUi.PanelFace(lit),
                        // Manifest box: no rest fill, only a faint lift while
                        // lit; the bottom seam carries the outline.
                        Color = Widget.Manifest && lit
                            ? AtlasPalette.Vellum.WithAlpha(0.045f)
                            : Vector4.Zero,
                        Border = Widget.Manifest
                            ? Border.Only(default, default, default,
                                new BorderSide(1, accent.WithAlpha(0.22f)))
                            : Border.Only(
                                new BorderSide(lit ? 4 : 3, accent.WithAlpha(Widget.Dimmed ? 0.35f : lit ? 1f : 0.7f)),
                                rule, rule, rule),
                        CornerRadius = new Vector4(Widget.Manifest ? 2f : 6f),
                        BoxShadows = Widget.Manifest
                            ? (lit && !_pressed
                                ? new[] { new BoxShadow(AtlasPalette.NightDeep.WithAlpha(0.45f), new Vector2(0, 2), 4, 0) }
                                : AtlasUi.NoShadow)
                            : _pressed ? AtlasUi.PressedShadow : lit ? AtlasUi.HoverShadow : AtlasUi.RestShadow,
                        // Manifest: children may bleed past the box. Default path keeps Hard.
                        ClipBehavior = Widget.Manifest ? ClipBehavior.Visible : ClipBehavior.HardEdge
                    },
                    AtlasUi.Medium, Curves.EaseOutCubic,
                    child: content);
                // A non-interactive card returns here, so no sound player is requested and no
                // hover or press state can ever be set.
                if (!Interactive) return face;

                var sound = context.GetSoundPlayer();
                // The manifest style always uses a margin of 24 and ignores PaintPadding.
                var paintPadding = EdgeInsets.All(Widget.Manifest ? 24f : Widget.PaintPadding);
                return new RepaintBoundary(
                    new Padding(paintPadding,
                        new MouseRegion(
                        new GestureDetector(
                            new AnimatedScale(
                                _pressed ? 0.985f : _hovered ? 1.012f : 1f,
                                AtlasUi.Fast, Curves.EaseOut,
                                child: face),
                            onTap: _ => { sound.Play("click", Gui.Sound.Pitch.Varied(0.95f, 0.05f), 0.2f); Widget.OnTap(); },
                            onMouseEnter: _ => SetState(() => _hovered = true),
                            onMouseLeave: _ => SetState(() => { _hovered = false; _pressed = false; }),
                            onPointerDown: _ => SetState(() => _pressed = true),
                            onPointerUp: _ => SetState(() => _pressed = false)),
                        cursor: MouseCursor.LinkSelect)));
            }
        }
    }

    /// <summary>
    /// A status badge that stamps in on mount: the seal art with the label,
    /// rising a few pixels as it fades in with a back-out settle. A
    /// tone-tinted chip stands in when the art is unavailable.
    /// </summary>
    public class AtlasBadge : StatefulWidget
    {
        /// <summary>
        /// iconPath is optional; without it the badge shows only the seal or chip and the label.
        /// </summary>
        public AtlasBadge(string label, BadgeTone tone = BadgeTone.Info, string iconPath = null)
            : base(null)
        {
            Label = label;
            Tone = tone;
            IconPath = iconPath;
        }

        public string Label { get; }
        public BadgeTone Tone { get; }
        public string IconPath { get; }

        /// <summary>
        /// Maps each tone to a palette colour; any tone not listed, including Info, uses the muted
        /// vellum colour.
        /// </summary>
        internal static Vector4 ToneColor(BadgeTone tone) => tone switch
        {
            BadgeTone.Good => AtlasPalette.BurnishedGold,
            BadgeTone.Warning => AtlasPalette.GoldBright,
            BadgeTone.Danger => AtlasPalette.SignalRed,
            _ => AtlasPalette.VellumMuted
        };

        public override State CreateState() => new AtlasBadgeState();

        private class AtlasBadgeState : State<AtlasBadge>
        {
            private AnimationController _stamp;
            private CurvedAnimation _stampCurved;

            public override void InitState()
            {
                base.InitState();
                // The controller is created and started once, when the state is first built, so
                // the stamp plays only on mount and not on later rebuilds.
                _stamp = new AnimationController(System.TimeSpan.FromMilliseconds(220), Element.Owner.GetTickerProvider());
                // EaseOutBack overshoots past 1 before it settles, which produces the settle at
                // the end of the stamp.
                _stampCurved = new CurvedAnimation(_stamp, Curves.EaseOutBack);
                _stamp.Forward();
            }

            public override void Dispose()
            {
                // No null check is needed because InitState always creates the controller.
                _stamp.Dispose();
                base.Dispose();
            }

            public override Widget Build(BuildContext context)
            {
                // The label is shown upper-cased in the tone colour. Tones declared at or after
                // Warning in the enum are bold, and the rest are medium weight.
                var color = AtlasBadge.ToneColor(Widget.Tone);
                var content = new System.Collections.Generic.List<Widget>();
                if (Widget.IconPath != null)
                    content.Add(new Icon("belvarex", Widget.IconPath, 12, color));
                content.Add(new Text(
                    Widget.Label.ToUpperInvariant(),
                    AtlasUi.Label with
                    {
                        FontSize = 16,
                        Color = color,
                        Weight = Widget.Tone >= BadgeTone.Warning ? FontWeight.Bold : FontWeight.Medium
                    }));

                Widget seal;
                // This checks the same cached bitmap that Seal draws, so the two paths never
                // disagree about whether the art is available.
                if (AtlasMaterials.Bitmap(AtlasMaterials.SealWax) != null)
                {
                    // The tone-tinted seal leads the icon and label in a plain
                    // row, with no container around it.
                    var parts = new System.Collections.Generic.List<Widget> { AtlasMaterials.Seal(color, 16) };
                    parts.AddRange(content);
                    seal = new Row(4, MainAxisAlignment.Start, CrossAxisAlignment.Center,
                        children: parts);
                }
                else
                {
                    var style = new BoxStyle
                    {
                        // Only danger is filled; the other tones stay an outline.
                        Color = Widget.Tone == BadgeTone.Danger ? color.WithAlpha(0.12f) : Vector4.Zero,
                        BorderThickness = 1,
                        BorderColor = color.WithAlpha(0.8f),
                        CornerRadius = new Vector4(2),
                        Padding = EdgeInsets.Symmetric(3, 8),
                        BoxShadows = new[]
                        {
                            new BoxShadow(AtlasPalette.NightDeep.WithAlpha(0.5f), new Vector2(0, 1), 2)
                        }
                    };
                    seal = new Container(style, new Row(4, MainAxisAlignment.Start, CrossAxisAlignment.Center,
                        children: content));
                }

                // As t goes from 0 to 1, the top padding shrinks from 8 to 0, so the badge rises 8
                // pixels into place. While the curve overshoots above 1 the padding goes slightly
                // negative, and the opacity is clamped to stay within 0 to 1.
                return new AnimatedBuilder(_stamp, _ =>
                {
                    var t = (float)_stampCurved.Value;
                    return new Padding(
                        EdgeInsets.Only(0, (1f - t) * 8f, 0, 0),
                        new Opacity(System.Math.Clamp(t, 0f, 1f), seal));
                });
            }
        }
    }
}
