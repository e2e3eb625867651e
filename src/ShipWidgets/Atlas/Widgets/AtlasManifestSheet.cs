/*
 * Renders one registry card as a stateful widget. The widget holds fixed display data, and its
 * nested state owns a hover flag and two animation controllers. On mount the state plays a
 * one-shot stamp animation once and loops a gauge swell forever, and Build reads both through
 * AnimatedBuilders. Hover enter and exit flip the flag through SetState, which swaps the card's
 * shadow and the AnimatedRotation target between level and the resting tilt. Dispose releases both
 * controllers, which the state itself created.
 */
using System;
using System.Collections.Generic;
using Gui.Core.Framework;
using Gui.Core.Layout;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Events;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using Gui.Rendering;
using OpenTK.Mathematics;
using Vintagestory.API.Config;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// One manifest sheet: a card of paper with a turned-back corner, carrying the tier roundel, the
/// name and details, a condition stamp, a live draft gauge with the condition figure, and the actions.
/// </summary>
public class AtlasManifestSheet : StatefulWidget
{
    /// <summary>Resting tilt; the hover straightens it.</summary>
    private const float RestTilt = -0.012f;

    public AtlasManifestSheet(string name, string meta, string status, Vector4 statusTone,
        float hull, int tier, IReadOnlyList<Widget> actions)
    {
        Name = name;
        Meta = meta;
        Status = status;
        StatusTone = statusTone;
        // Clamping here bounds both derived displays: a hull of 1.3 becomes 1 and shows as 100%,
        // and a negative hull becomes 0 and shows as 0%.
        Hull = Math.Clamp(hull, 0f, 1f);
        Tier = tier;
        // The list is kept as given and later becomes the children of the bottom row,
        // right-aligned with 8 px gaps.
        Actions = actions;
    }

    public string Name { get; }

    public string Meta { get; }

    public string Status { get; }

    public Vector4 StatusTone { get; }

    /// <summary>
    /// Always 0..1, so the gauge's water height 2 + Hull·32 stays within 2..34 px before the ±1.5
    /// px swell. For example, a hull of 0.5 gives 18 px, and the peak 35.5 px plus the 2 px bottom
    /// inset still fits the 40 px barrel.
    /// </summary>
    public float Hull { get; }

    /// <summary>
    /// Passed to AtlasUi.Roman for the roundel numeral; this class enforces no range on it.
    /// </summary>
    public int Tier { get; }

    public IReadOnlyList<Widget> Actions { get; }

    public override State CreateState() => new AtlasManifestSheetState();

    /// <summary>The stamp's 260 ms settle.</summary>
    private static readonly TimeSpan StampStep = TimeSpan.FromMilliseconds(260);

    /// <summary>One full breath of the gauge's swell.</summary>
    private static readonly TimeSpan SwellStep = TimeSpan.FromMilliseconds(3000);

    private sealed class AtlasManifestSheetState : State<AtlasManifestSheet>
    {
        private bool _hovered;
        /// <summary>
        /// These fields are declared null! and assigned in InitState, so nothing may touch them
        /// before InitState has run.
        /// </summary>
        private AnimationController _stamp = null!;
        /// <summary>
        /// Wraps _stamp so that Value follows EaseOutBack, which overshoots past 1 before settling
        /// at 1.
        /// </summary>
        private CurvedAnimation _stampCurved = null!;
        private AnimationController _swell = null!;

        public override void InitState()
        {
            base.InitState();
            _stamp = new AnimationController(StampStep, Element.Owner.GetTickerProvider());
            // Build never reads _stamp's raw value, only this curved one.
            _stampCurved = new CurvedAnimation(_stamp, Curves.EaseOutBack);
            // Nothing restarts this controller, so after 260 ms the stamp stays at rest for the
            // life of the state.
            _stamp.Forward(); // the stamp presses once, on mount
            _swell = new AnimationController(SwellStep, Element.Owner.GetTickerProvider());
            _swell.OnStatusChanged += status =>
            {
                // Restarting from 0 makes Value cycle 0→1 every 3 s. Because sin(2π·Value) is 0 at
                // both ends, the jump back to 0 causes no visible step in the waterline.
                if (status == AnimationStatus.Completed) _swell.Forward(0); // the gauge's idle, on endless repeat
            };
            // At 0.15 the swell term is 1.5·sin(0.3π) ≈ 1.21 px, so the column starts that far
            // above its resting height.
            _swell.Forward(0.15); // started part way in, so the waterline moves at once
        }

        public override void Dispose()
        {
            // The swell restarts itself on every completion, so disposing it here is the only
            // point where its loop ends.
            _stamp.Dispose();
            _swell.Dispose();
            base.Dispose();
        }

        public override Widget Build(BuildContext context)
        {
            // The widget's values are read on every build, so the current configuration is always
            // what gets drawn.
            var s = Widget;
            var ink = AtlasPalette.IronGallInk;
            // The shadow is the only part of the card style that depends on hover. The anti-alias
            // clip keeps the corner pieces inside the card's outline.
            var card = new BoxStyle
            {
                Gradient = AtlasUi.PaperFace,
                Border = Border.All(1, ink.WithAlpha(0.35f)),
                CornerRadius = new Vector4(2),
                BoxShadows = _hovered ? AtlasUi.HoverShadow : AtlasUi.RestShadow,
                ClipBehavior = ClipBehavior.AntiAlias
            };

            // The first row has the roundel, an Expanded text column that takes the leftover
            // width, and the stamp. The second row is bottom-aligned, with the gauge and the
            // condition figure. The figure uses Math.Round, which rounds halves to even: 0.876
            // shows 88%, while 0.125 gives 12.5 and shows 12%.
            var body = new Padding(EdgeInsets.Only(20, 18, 20, 16),
                new Column(12, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min, new Widget[]
                {
                    new Row(12, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Max, new Widget[]
                    {
                        InkRoundel(s.Tier),
                        new Expanded(new Column(2, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Min, new Widget[]
                        {
                            new Text(s.Name, AtlasUi.Title with { Color = ink, SoftWrap = true, MaxLines = 2 }),
                            new Text(s.Meta, AtlasUi.Caption with { Color = ink.WithAlpha(0.75f) })
                        }), 1),
                        StampIn(RegistryStamp(s.Status, s.StatusTone))
                    }),
                    new Row(12, MainAxisAlignment.Start, CrossAxisAlignment.End, MainAxisSize.Max, new Widget[]
                    {
                        DraftGaugeLive(s.Hull),
                        new Column(1, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Min, new Widget[]
                        {
                            new Text(Lang.Get("belvarex:atlas-condition"), AtlasUi.Caption with { Color = ink.WithAlpha(0.75f) }),
                            new Text($"{(int)Math.Round(s.Hull * 100f)}%", AtlasUi.Label with
                            {
                                FontFamily = "EB Garamond",
                                FontSize = 22,
                                Weight = FontWeight.SemiBold,
                                Color = ink
                            })
                        })
                    }),
                    new Row(8, MainAxisAlignment.End, CrossAxisAlignment.Center, MainAxisSize.Max, s.Actions)
                }));

            // The body is drawn first. Then a NightBase square rotated 0.7854 rad is centred on
            // the top-right corner, and the card's clip cuts it to a triangular notch. The
            // smaller, darker square drawn last sits in that notch as the folded flap.
            var sheet = new Stack(new Widget[]
            {
                body,
                new Positioned(right: -10, top: -10, width: 20, height: 20,
                    child: Transform.Rotate(new Container(new BoxStyle { Color = AtlasPalette.NightBase }), 0.7854f)),
                // the turned-back corner
                new Positioned(right: 1, top: 1, width: 12, height: 12,
                    child: Transform.Rotate(new Container(new BoxStyle
                    {
                        Color = AtlasMaterialsPalette.PaperDeep.Darken(0.12f),
                        Border = Border.All(1, ink.WithAlpha(0.3f))
                    }), 0.7854f))
            });

            // The card starts 6 px down, while the 9 px rivet sits at top 0, so the rivet overlaps
            // the card's top edge by 3 px.
            var tilted = new Padding(EdgeInsets.Only(0, 6, 0, 0), new Container(card, sheet));

            // Rotation pivots on TopCenter, where the rivet sits, so the rivet stays fixed while
            // the card below it levels. The target is 0 rad while hovered and RestTilt otherwise,
            // eased over AtlasUi.Enter. Each SetState rebuilds the card, which retargets this
            // rotation and swaps the shadow.
            return new MouseRegion(new AnimatedRotation(_hovered ? 0f : RestTilt, AtlasUi.Enter, Curves.EaseOut, null,
                Alignment.TopCenter,
                new Stack(new Widget[]
                {
                    tilted,
                    new Positioned(left: 0, top: 0, right: 0, height: 9, // the silver rivet
                        child: new Center(new Container(new BoxStyle
                        {
                            Width = 9,
                            Height = 9,
                            Gradient = new LinearGradient(135f,
                                new GradientStop(AtlasMaterialsPalette.NailLight, 0f),
                                new GradientStop(AtlasPalette.NightDeep, 1f)),
                            Border = Border.All(1, AtlasPalette.NightDeep),
                            CornerRadius = new Vector4(4.5f)
                        })))
                })), _ => SetState(() => _hovered = true), _ => SetState(() => _hovered = false));
        }

        /// <summary>The tier numeral inside a double ring of ink.</summary>
        private static Widget InkRoundel(int tier) => new Container(
            new BoxStyle
            {
                Width = 34,
                Height = 34,
                Border = Border.All(2, AtlasPalette.IronGallInk.WithAlpha(0.75f)),
                CornerRadius = new Vector4(17)
            },
            new Center(child: new Container(new BoxStyle
            {
                Width = 26,
                Height = 26,
                Border = Border.All(1, AtlasPalette.IronGallInk.WithAlpha(0.4f)),
                CornerRadius = new Vector4(13)
            }, child: new Center(child: new Text(AtlasUi.Roman(tier), AtlasUi.Label with
            {
                FontFamily = "EB Garamond",
                FontSize = 19,
                Weight = FontWeight.SemiBold,
                Color = AtlasPalette.IronGallInk
            })))));

        private static Widget RegistryStamp(string status, Vector4 tone)
        {
            // The stamp has a 2 px outer ring at 0.8 alpha and a 1 px inner ring at 0.55 alpha, 3
            // px apart. The whole stamp sits at 85% opacity and is turned −0.09 rad about its
            // centre.
            return Transform.Rotate(new Opacity(0.85f,
                new Container(new BoxStyle { Border = Border.All(2, tone.WithAlpha(0.8f)), CornerRadius = new Vector4(2) },
                    new Padding(EdgeInsets.All(3),
                        new Container(new BoxStyle { Border = Border.All(1, tone.WithAlpha(0.55f)), CornerRadius = new Vector4(1) },
                            new Padding(EdgeInsets.Symmetric(4, 12),
                                new Text(status, AtlasUi.Label with { FontSize = 19, Weight = FontWeight.SemiBold, Color = tone.WithAlpha(0.9f)})))))),
                -0.09f,
                Alignment.Center);
        }

        /// <summary>The stamp fades in while shrinking from 145% to rest, on
        /// <see cref="Curves.EaseOutBack"/>.</summary>
        private Widget StampIn(Widget stamp) => new AnimatedBuilder(_stamp, _ =>
        {
            // Because EaseOutBack overshoots, t can briefly exceed 1. The opacity clamps t, but
            // the scale 1.45 − 0.45t goes from 1.45 at t = 0 down to 1.0 at t = 1, and dips below
            // 1 during the overshoot: at t = 1.1 it is 0.955.
            var t = (float)_stampCurved.Value;
            return new Opacity(Math.Clamp(t, 0f, 1f),
                Transform.Scale(stamp, 1.45f - 0.45f * t));
        });

        /// <summary>The draft gauge: a bordered barrel whose water column rises with the condition
        /// and swells gently, with a graduated scale of ticks.</summary>
        private Widget DraftGaugeLive(float condition) => new RepaintBoundary(
            new SizedBox(104, 40, new Container(new BoxStyle
            {
                Border = Border.All(1.5f, AtlasPalette.IronGallInk.WithAlpha(0.7f)),
                CornerRadius = new Vector4(3, 3, 18, 18),
                ClipBehavior = ClipBehavior.AntiAlias, // the live water column holds the barrel's shape
                Color = AtlasMaterialsPalette.PaperDeep.WithAlpha(0.5f)
            }, new Stack(new Widget[]
            {
                // the water swells continuously, 1.5 px either way
                new AnimatedBuilder(_swell, _ => new Positioned(left: 2, right: 2, bottom: 2, height: 2 + condition * 32 + 1.5f * (float)Math.Sin(_swell.Value * Math.PI * 2), child: new Container(new BoxStyle
                {
                    Color = AtlasMaterialsPalette.Water.WithAlpha(0.85f),
                    Border = Border.Only(top: new BorderSide(1.5f, AtlasMaterialsPalette.Waterline))
                }))),
                new Positioned(top: 6, right: 4, bottom: 6, width: 7, child: new Column(0, MainAxisAlignment.SpaceEvenly, CrossAxisAlignment.Start, MainAxisSize.Max,
                    children: new[] { Tick(), Tick(), Tick() }))
            }))));

        /// <summary>One tick of the graduated scale.</summary>
        private static Widget Tick() => new Container(new BoxStyle
        {
            Width = 7,
            Height = 1.5f,
            Color = AtlasPalette.IronGallInk.WithAlpha(0.55f)
        });
    }
}
