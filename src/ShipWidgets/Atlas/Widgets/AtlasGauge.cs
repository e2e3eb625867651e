/*
 * Draws a horizontal bar whose filled share is a 0–1 value. When the brass track sprite is
 * available it uses that sprite, and otherwise it draws a plain rounded box. On every build the
 * state reads the widget's value, danger flag and height, and measures the width the parent
 * offers. It then either stacks a sized fill over the nine-sliced track or paints the fill as a
 * gradient across a single box. Fill gradients are shared through a static cache keyed by colour
 * and whole percentage, so repeated frames reuse the same objects.
 */
using System;
using System.Collections.Generic;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using SkiaSharp;
using WidgetContainer = Gui.Widgets.Basic.Container;

namespace belvarex.ShipWidgets.Atlas.Widgets
{
    /// A determinate track-and-fill bar (cargo hold, repair, transit),
    /// on a shared brass sprite.
    public class AtlasGauge : StatefulWidget
    {
        public AtlasGauge(float value, bool danger = false, float height = 8f)
        {
            // The value is clamped once here, so every width and gradient stop below can assume
            // 0–1; for example, 1.3 draws as a full bar and -0.2 as an empty one.
            Value = Math.Clamp(value, 0f, 1f);
            Danger = danger;
            Height = height;
        }

        public float Value { get; }

        /// Red when alarming (a full cargo hold).
        public bool Danger { get; }

        public float Height { get; }

        public override State CreateState()
        {
            return new AtlasGaugeState();
        }

        private class AtlasGaugeState : State<AtlasGauge>
        {
            public override Widget Build(BuildContext context)
            {
                var accent = Widget.Danger ? AtlasPalette.SignalRed : AtlasPalette.BurnishedGold;
                return new LayoutBuilder((_, constraints) =>
                {
                    // An unbounded parent width falls back to 96, so the fill width never becomes
                    // infinite.
                    float width = float.IsFinite(constraints.MaxWidth) ? constraints.MaxWidth : 96f;
                    float height = Widget.Height + 6f; // glow bleed above and below the track
                    var track = AtlasMaterials.GaugeTrackPlate(width, height);
                    // Without the sprite the whole bar is one box. The gradient's hard cut at the
                    // value position shows the accent up to that point and the NightDeep base
                    // colour after it.
                    if (track == null)
                        return new WidgetContainer(new BoxStyle
                        {
                            Height = Widget.Height,
                            Color = AtlasPalette.NightDeep,
                            Gradient = Fill(accent, Widget.Value),
                            BorderThickness = 1f,
                            BorderColor = accent.WithAlpha(0.4f),
                            CornerRadius = new Vector4(Widget.Height / 2f),
                            BoxShadows = [new BoxShadow(accent.WithAlpha(0.35f), Vector2.Zero, 6f)]
                        });
                    // The inset is a fixed fraction of the padded height, applied top and bottom,
                    // so the fill sits inside the track rather than covering it.
                    float inset = height * AtlasMaterials.GaugeChannelInset;
                    return new Stack([
                        new SizedBox(width, height, new NineSliceBox(track, EdgeInsets.All(0f), 1f, default, null, width, height)),
                        new SizedBox(width, height, new Align(Alignment.CenterLeft, new Padding(
                            EdgeInsets.Only(0f, inset, 0f, inset),
                            new WidgetContainer(new BoxStyle
                            {
                                Width = width * Widget.Value,
                                Height = height - inset * 2f,
                                Gradient = Fill(accent, 1f)
                            })
                        )))
                    ]);
                });
            }

            // Cached by colour + percentage: widgets rebuild every frame, and a
            // fresh Gradient per frame bypasses the identity caches downstream.
            private static readonly Dictionary<string, Gradient> FillCache = [];

            private static Gradient Fill(Vector4 accent, float value)
            {
                // Rounds to whole percent, so 0.456 and 0.461 both become 46 and share one
                // gradient; only the X, Y and Z components of the accent enter the key.
                int percent = (int)Math.Round(Math.Clamp(value, 0f, 1f) * 100);
                string cacheKey = $"{accent.X:0.000},{accent.Y:0.000},{accent.Z:0.000},{percent}";
                if (FillCache.TryGetValue(cacheKey, out var cached))
                    return cached;
                // The 0.001 floor keeps the three stops in rising order even at zero fill (0,
                // 0.001, 0.002), and Math.Min keeps the last stop within 1 when the bar is full.
                float travel = Math.Clamp(percent / 100f, 0.001f, 1f);
                var gradient = new LinearGradient(0f, [
                    new GradientStop(accent.Lighten(0.12f), 0f),
                    new GradientStop(accent, travel),
                    new GradientStop(accent.WithAlpha(0f), Math.Min(travel + 0.001f, 1f))
                ]);
                // Past 512 entries, new gradients are still returned but no longer stored, which
                // bounds the cache's size.
                if (FillCache.Count < 512) FillCache[cacheKey] = gradient;
                return gradient;
            }
        }
    }
}
