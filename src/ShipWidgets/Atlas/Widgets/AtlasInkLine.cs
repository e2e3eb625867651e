/*
 * Builds a clickable menu line whose look is recomputed on every build from two inputs: whether it
 * is enabled and whether it is hovered. The widget holds the fixed settings. Its private state
 * keeps the hover flag and a spark animation controller, which is created in InitState and
 * released in Dispose. Entering the line sets hover and restarts the spark. Leaving it clears
 * hover, and a tap plays a click sound and then calls OnTap.
 */
using System;
using System.Collections.Generic;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;

namespace belvarex.ShipWidgets.Atlas.Widgets;

public class AtlasInkLine : StatefulWidget
{
    /// <summary>
    /// Time the spark takes to sweep from the left end of the underline to the right end.
    /// </summary>
    private static readonly TimeSpan SparkStep = TimeSpan.FromMilliseconds(380);
    public AtlasInkLine(string label, Action onTap, bool enabled = true, bool danger = false, string? disabledReason = null) { Label = label; OnTap = onTap; Enabled = enabled; Danger = danger; DisabledReason = disabledReason; }
    public string Label { get; }
    public Action OnTap { get; }
    public bool Enabled { get; }
    public bool Danger { get; }
    public string? DisabledReason { get; }
    public override State CreateState() => new AtlasInkLineState();
    private class AtlasInkLineState : State<AtlasInkLine>
    {
        private bool _hovered;
        private AnimationController _spark = null!;
        public override void InitState()
        {
            base.InitState();
            // The controller needs the owner's ticker provider, so it is made here rather than at
            // the field, and the null! default covers the gap until then.
            _spark = new AnimationController(SparkStep, Element.Owner.GetTickerProvider());
        }
        public override void Dispose()
        {
            _spark.Dispose();
            base.Dispose();
        }
        public override Widget Build(BuildContext context)
        {
            // Hover counts only while enabled, so a leftover hover flag never highlights a
            // disabled line.
            var focus = _hovered && Widget.Enabled;
            var accent = Widget.Danger ? AtlasPalette.SignalRed : AtlasPalette.BurnishedGold;
            // A disabled line stays muted first, then a hovered line turns bright gold, and
            // otherwise it uses plain vellum.
            var labelColor = !Widget.Enabled ? AtlasPalette.VellumMuted : focus ? AtlasPalette.GoldBright : AtlasPalette.Vellum;
            var inner = new Row(8f, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Min, new Widget[]
            {
                new AnimatedScale(focus ? 1.25f : 1f, AtlasUi.Fast, Curves.EaseOutBack, null, Alignment.Center, new Container(new BoxStyle { Width = 7, Height = 7, Color = Widget.Enabled ? accent.WithAlpha(focus ? 1f : 0.8f) : Vector4.Zero, Border = Border.All(1.5f, Widget.Enabled ? accent : AtlasPalette.VellumMuted.WithAlpha(0.5f)), CornerRadius = new Vector4(3.5f) })),
                new Stack(new Widget[]
                {
                    new Padding(EdgeInsets.Only(0f, 0f, 0f, 5f), new Text(Widget.Label.ToUpperInvariant(), AtlasUi.Label with { FontSize = 19f, Color = labelColor })),
                    new Positioned(0f, null, 0f, 0f, null, null, new AnimatedContainer(new BoxStyle { Height = focus ? 2f : 1f, Color = Widget.Enabled ? accent.WithAlpha(focus ? 0.95f : 0.3f) : AtlasPalette.VellumMuted.WithAlpha(0.25f), CornerRadius = new Vector4(1f) }, AtlasUi.Fast, Curves.EaseOut)),
                    new AnimatedBuilder(_spark, _ =>
                    {
                        var t = (float)_spark.Value;
                        // The value is 0 before the first hover and 1 after a sweep ends, so the
                        // spark exists only mid-sweep.
                        if (t <= 0f || t >= 1f) return new SizedBox(0f, 0f);
                        // Fades the spark in and out, from 0 to 1 at t=0.5 and back to 0; for
                        // example, t=0.25 gives about 0.71.
                        var intensity = (float)Math.Sin(Math.PI * t);
                        // Maps t to an x alignment from -1 to +1, so t=0.5 centres the spark, and
                        // a height of 2 at the bottom lays it over the underline.
                        return new Positioned(0f, null, 0f, 0f, null, 2f, new Align(new Alignment(2f * t - 1f, 0f), new Container(new BoxStyle { Width = 8f, Height = 2f, Color = accent.WithAlpha(intensity * 0.9f), CornerRadius = new Vector4(1f), BoxShadows = [new BoxShadow(accent.WithAlpha(intensity * 0.6f), Vector2.Zero, 4f)] })));
                    }),
                }),
            });
            Widget line = new Padding(EdgeInsets.Only(0f, 6f, 0f, 6f), inner);
            // Returning here skips the mouse region and gesture detector, so a disabled line gets
            // no click, sound, hover or spark.
            if (!Widget.Enabled) return AtlasUi.DisabledAction(line, Widget.DisabledReason);
            // Forward(0d) restarts the sweep from the left on each entry, even if a sweep is still
            // running.
            return new MouseRegion(new GestureDetector(line, _ => { AtlasSounds.Play("ui_button_click", 0.2f); Widget.OnTap(); }, _ => SetState(() => { _hovered = true; _spark.Forward(0d); }), _ => SetState(() => _hovered = false)), cursor: MouseCursor.LinkSelect);
        }
    }
}
