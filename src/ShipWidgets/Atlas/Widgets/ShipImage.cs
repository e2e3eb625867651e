/*
 * Shows a ship picture whose texture path is built from a hull tier and a status, and crossfades
 * when that path changes. The state keeps the current path and, only while a fade runs, the
 * previous one. UpdateWidget starts the 300 ms animation when the resolved path differs, and the
 * completion handler clears the previous path so Build goes back to a single image.
 */
using System;
using System.Collections.Generic;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using SkiaSharp;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// Shipyard hero picture. The tier picks the hull folder and the state picks
/// the art (anchored in port, on the water while in transit, broken when
/// damaged). When either changes, the old image crossfades into the new one.
/// </summary>
public class ShipImage : StatefulWidget
{
    public ShipImage(int tier, AtlasShipStatus status, float? width = default, float? height = default)
        : base()
    {
        Tier = tier;
        Status = status;
        Width = width;
        Height = height;
    }

    public int Tier { get; }
    public AtlasShipStatus Status { get; }
    public float? Width { get; }
    public float? Height { get; }

    public override State CreateState() => new ShipImageState();

    private class ShipImageState : State<ShipImage>
    {
        private readonly static TimeSpan FadeDuration = TimeSpan.FromMilliseconds(300);
        private AnimationController _fade = null!;
        private string _current = "";
        private string? _previous;

        public override void InitState()
        {
            base.InitState();
            _fade = new AnimationController(FadeDuration, Element.Owner.GetTickerProvider());
            _fade.OnStatusChanged += status =>
            {
                if (status == AnimationStatus.Completed)
                {
                    // Clearing the previous path inside SetState makes Build drop the Stack and
                    // show only the current image once the fade ends.
                    SetState(() => _previous = null);
                }
            };
            _current = ResolvePath(Widget.Tier, Widget.Status);
        }

        public override void UpdateWidget(ShipImage oldWidget)
        {
            base.UpdateWidget(oldWidget);
            var next = ResolvePath(Widget.Tier, Widget.Status);
            // Paths are compared rather than tier and status, so tiers 0 and 1 (both barge) never
            // fade. A change during a running fade makes the half-shown image the previous one and
            // restarts from 0.
            if (next != _current)
            {
                _previous = _current;
                _current = next;
                _fade.Forward(0d);
            }
        }

        public override void Dispose()
        {
            _fade.Dispose();
            base.Dispose();
        }

        public override Widget Build(BuildContext context)
        {
            if (_previous == null)
            {
                return ImageOf(_current);
            }
            return new AnimatedBuilder(_fade, _ =>
            {
                // At t = 0.25 the old image draws at 0.75 opacity and the new one at 0.25, and
                // AnimatedBuilder rebuilds this on every tick.
                var t = (float)_fade.Value;
                return new Stack(
                [
                    new Opacity(1 - t, ImageOf(_previous!)),
                    new Opacity(t, ImageOf(_current))
                ]);
            });
        }

        private Widget ImageOf(string path) => new Image(
            "belvarex",
            path,
            BoxFit.Contain,
            width: Widget.Width,
            height: Widget.Height);
    }

    /// <summary>
    /// Tier 1 and anything lower map to barge, 2 maps to brig, and 3 and above map to galeon.
    /// </summary>
    internal static string TierFolder(int tier) => tier switch
    {
        <= 1 => "barge",
        2 => "brig",
        _ => "galeon",
    };

    internal static string StateFile(AtlasShipStatus status) => status switch
    {
        AtlasShipStatus.InTransit => "water",
        AtlasShipStatus.Damaged => "broken",
        _ => "anchored",
    };

    /// <summary>
    /// Tier 2 with Damaged gives textures/ship_trading/brig/broken.png, and any status other than
    /// InTransit or Damaged gives anchored.png.
    /// </summary>
    internal static string ResolvePath(int tier, AtlasShipStatus status) =>
        $"textures/ship_trading/{TierFolder(tier)}/{StateFile(status)}.png";
}
