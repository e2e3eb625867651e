/*
 * Builds the harbour backdrop that stands behind a ship, and the thin strips that sit around her
 * hull. Frame is the entry point: it fixes one Stack at the given width and height. At the bottom
 * it puts either the painted harbour scene, with Washes baked into it, or a two-gradient fallback.
 * It adds a lamp flipbook only over the painted scene, then the caller's layers. Height takes 35%
 * of the width, held between 190 and 320: 400 wide gives 140, raised to 190, and 1000 wide gives
 * 350, cut to 320.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using SkiaSharp;
using Vintagestory.API.Config;

namespace belvarex.ShipWidgets.Atlas.Widgets;

//Where a beached ship sits, night water behind her, the lamps showing at every quay, and the shadow she casts on the water.
internal static class HarbourBand
{
    //How far the ship rises over the horizon.
    internal const float WaterZone = 64f;

    //How far the water runs beneath her.
    internal const float FootZone = 26f;

    /// <summary>
    /// The frame timing handed to the lamp flipbook in Frame.
    /// </summary>
    private static readonly TimeSpan FlickerBeat = TimeSpan.FromMilliseconds(700);

    //The lamps carry the band's colour; the paint beneath stands only where the asset is missing.
    private static readonly Gradient WaterFallback = new LinearGradient(90, new GradientStop(AtlasPalette.NightBase, 0), new GradientStop(AtlasPalette.NightDeep, 1f));

    /// <summary>
    /// Same colour and stops as the horizon pass in Washes: night at 60% at the top, gone by a
    /// third of the height.
    /// </summary>
    private static readonly Gradient HorizonWash = new LinearGradient(90, new GradientStop(AtlasPalette.NightDeep.WithAlpha(0.6f), 0), new GradientStop(AtlasPalette.NightDeep.WithAlpha(0), 0.34f));
    /// <summary>
    /// Same colour and stops as the depth pass in Washes: clear down to 55% of the height, then
    /// deepening to 85% at the bottom.
    /// </summary>
    private static readonly Gradient DepthWash = new LinearGradient(90, new GradientStop(AtlasPalette.NightDeep.WithAlpha(0), 0.55f), new GradientStop(AtlasPalette.NightDeep.WithAlpha(0.85f), 1f));

    /// <summary>
    /// Same as the moon pass in Washes: centred 30% across the top edge, reaching 0.9 of the size,
    /// a 7% gold that fades out. It is laid over the fallback water.
    /// </summary>
    private static readonly Gradient MoonGlow
        = new RadialGradient(new Vector2(0.3f, 0), 0.9f, new GradientStop(AtlasPalette.GoldBright.WithAlpha(0.07f), 0), new GradientStop(AtlasPalette.GoldBright.WithAlpha(0), 1f));

    /// <summary>
    /// Clear at both ends and 40% night at the middle, so the shadow is darkest under the hull's
    /// centre.
    /// </summary>
    private static readonly Gradient ContactShadow = new LinearGradient(0,
        new GradientStop(AtlasPalette.NightDeep.WithAlpha(0), 0),
        new GradientStop(AtlasPalette.NightDeep.WithAlpha(0.4f), 0.5f),
        new GradientStop(AtlasPalette.NightDeep.WithAlpha(0), 1f));

    /// <summary>
    /// Its stops run opposite to SurfaceFar's, so both waterline segments are brightest at the end
    /// that meets the gap.
    /// </summary>
    private static readonly Gradient SurfaceNear = new LinearGradient(0,
        new GradientStop(AtlasPalette.BurnishedGold.WithAlpha(0), 0),
        new GradientStop(AtlasPalette.GoldBright.WithAlpha(0.55f), 1f));

    private static readonly Gradient SurfaceFar = new LinearGradient(0,
        new GradientStop(AtlasPalette.GoldBright.WithAlpha(0.55f), 0),
        new GradientStop(AtlasPalette.BurnishedGold.WithAlpha(0), 1f));

    /// <summary>
    /// Starts at 35% night so the waterline above still shows through, is fully dark by 18% of the
    /// height, then lightens to the base night.
    /// </summary>
    private static readonly Gradient WaterSurface = new LinearGradient(90,
        new GradientStop(AtlasPalette.NightDeep.WithAlpha(0.35f), 0),
        new GradientStop(AtlasPalette.NightDeep, 0.18f),
        new GradientStop(AtlasPalette.NightBase, 1f));

    /// <summary>
    /// Runs from clear to solid base night, so the bottom edge blends into whatever base colour
    /// lies below.
    /// </summary>
    private static readonly Gradient FootFade = new LinearGradient(90,
        new GradientStop(AtlasPalette.NightBase.WithAlpha(0), 0),
        new GradientStop(AtlasPalette.NightBase, 1f));

    //The base colour between hull and the water's reflection proper, so the top of the zone rests on the pen laid behind her.
    internal static readonly Gradient ReflectionVeil = new LinearGradient(90,
        new GradientStop(AtlasPalette.NightBase.WithAlpha(0), 0),
        new GradientStop(AtlasPalette.NightBase.WithAlpha(0.55f), 0.45f),
        new GradientStop(AtlasPalette.NightBase, 0.85f));

    //A sweep of water between the hull and the quay.
    internal static readonly Gradient SeaGlow = new LinearGradient(0,
        new GradientStop(AtlasPalette.GoldBright.WithAlpha(0), 0),
        new GradientStop(AtlasPalette.GoldBright.WithAlpha(0.1f), 0.5f),
        new GradientStop(AtlasPalette.GoldBright.WithAlpha(0), 1f));

    //How tall the zone stands, whatever the pen contributes of the rest.
    internal static float Height(float width) => System.Math.Clamp(width * AtlasMaterials.HarbourAspect, 190f, 320f);

    //Night water behind, the lanterns' showing, the washes that settle the read; layers pass straight through.
    //The scene paints at its own aspect, the lamps keep theirs, so the two meet rather than stretch one another.
    internal static Widget Frame(AtlasShipStatus? status, float width, float height, IReadOnlyList<Widget> layers)
    {
        // Order matters: backdrop first, then lamps, and the caller's layers always last.
        var stack = new List<Widget>();

        //The pen carries the whole backdrop, lamps at every quay; the gradient behind stands only where the asset is missing.
        if (AtlasMaterials.PaintedScene(AtlasMaterials.HarbourScene(status), width, height,
            "harbour", Washes) is { } painted)
        {
            stack.Add(painted);

            // The pattern fails on a null list as well as on a single frame, so lamps animate only
            // when there are two or more frames.
            if (AtlasMaterials.HarbourFlicker(status) is { Count: > 1 } flicker)
            {
                //Contained in the art's ratio: every lantern paints where the pen drew it, and the lamps keep their own aspect.
                stack.Add(new Flipbook(flicker, FlickerBeat, width, height, BoxFit.Contain));
            }
        }
        else
        {
            // No lamps in this branch; the water gradient fills the whole band and the moon glow
            // goes over it.
            stack.Add(Fill(width, height, new BoxStyle { Gradient = WaterFallback }));
            stack.Add(Fill(width, height, new BoxStyle { Gradient = MoonGlow }));
        }

        stack.AddRange(layers);

        // The SizedBox fixes the band at width by height, whatever the layers would ask for.
        return new SizedBox(width, height, new Stack(stack));
    }

    //The strongest sign in the pen, drawn;
    //the horizon standing between the water and her deck, and each end's line fading away into the night to either side of it.
    internal static Widget Waterline(float width, float gap, float gapCentre = 0.5f)
    {
        // The length of the left segment, which stops where the gap begins and is held within the
        // width. With width 300, gap 100 and centre 0.5 it is 150 − 50 = 100. With gap 400 it
        // would be −50, which is clamped to 0.
        var drawn = System.Math.Max(0, System.Math.Clamp(width * gapCentre - gap * 0.5f, 0, width));
        // Whatever is left after the left segment and the gap: 300 − 100 − 100 = 100, and never
        // below zero. With gap 400 it is 0, so only a spacer remains.
        var trailing = System.Math.Max(0, width - drawn - gap);

        // The middle spacer is the width minus both segments, which equals the gap when it fits.
        // All three pieces together always add up to the full width.
        return new SizedBox(width, 1.5f, new Row(0, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Max, children: [
            new SizedBox(drawn, child: new Container(new BoxStyle { Height = 1.5f, Gradient = SurfaceNear })),
            new SizedBox(System.Math.Max(0, width - drawn - trailing)),
            new SizedBox(trailing, child: new Container(new BoxStyle { Height = 1.5f, Gradient = SurfaceFar }))]));
    }

    //The same depth of water over the whole band, night rising to the waterline.
    internal static Widget WaterStrip(float width, float height)
        => new Container(new BoxStyle
        {
            Width = width,
            Height = height,
            Gradient = WaterSurface
        });

    //The water over the quay running out of the frame beneath.
    internal static Widget Foot(float width)
        => new Container(new BoxStyle { Width = width, Height = FootZone, Gradient = FootFade });

    //The hull standing on the water: its reflection and the shadow she casts together,
    //between her belly and the quay.
    internal static Widget Contact(float hull)
        => new Column(0, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Min, children: [
            Ripple(hull * 0.62f, 0.1f),

            new SizedBox(height: 2),

            new Container(new BoxStyle
            {
                Width = hull * 0.5f,
                Height = 7,
                Gradient = ContactShadow
            }),

            new SizedBox(height: 3),

            Ripple(hull * 0.34f, 0.07f)]);

    //The berth caption, in a small muted hand.
    internal static Widget Stamp()
    {
        // Looked up on each call, so the caption follows the client's language.
        var berth = Lang.Get("belvarex:shiptrading-gui-fleet-berth");
        var style = AtlasUi.Caption;

        // Size 14 and muted vellum are set here for this caption, over the Caption style's own
        // values.
        style.FontSize = 14;
        style.Color = AtlasPalette.VellumMuted;

        return new Text(berth, style);
    }

    /// <summary>
    /// A one-pixel gold line; Contact uses two of them, 62% of the hull wide at 10% and 34% wide at
    /// 7%.
    /// </summary>
    private static Widget Ripple(float width, float alpha)
        => new Container(new BoxStyle
        {
            Width = width,
            Height = 1,
            Color = AtlasPalette.GoldBright.WithAlpha(alpha)
        });

    private static Widget Fill(float width, float height, BoxStyle style)
        => new SizedBox(width, height, new Container(style));

    //The horizon, depth and moon washes, baked into the painted scene.
    private static void Washes(SKCanvas canvas, int width, int height)
    {
        // Top-to-bottom gradient; with Clamp, everything below 34% of the height keeps the clear
        // end colour.
        using var horizon = new SKPaint { Shader = SKShader.CreateLinearGradient(
            new SKPoint(0, 0),
            new SKPoint(0, height),
            [Shade(AtlasPalette.NightDeep, 0.6f), Shade(AtlasPalette.NightDeep, 0)],
            [0f, 0.34f],
            SKShaderTileMode.Clamp) };
        // Each pass fills the whole canvas and draws over what came before, so the horizon, depth
        // and moon passes build up in that order.
        canvas.DrawRect(new SKRect(0, 0, width, height), horizon);

        // With Clamp, everything above 55% of the height keeps the clear start colour, so only the
        // lower part darkens.
        using var depth = new SKPaint { Shader = SKShader.CreateLinearGradient(
            new SKPoint(0, 0),
            new SKPoint(0, height),
            [Shade(AtlasPalette.NightDeep, 0), Shade(AtlasPalette.NightDeep, 0.85f)],
            [0.55f, 1f],
            SKShaderTileMode.Clamp) };
        canvas.DrawRect(new SKRect(0, 0, width, height), depth);

        // For a 400-pixel-wide bitmap, the centre is at (120, 0) and the radius is 360.
        using var moon = new SKPaint { Shader = SKShader.CreateRadialGradient(
            new SKPoint(width * 0.3f, 0),
            width * 0.9f,
            [Shade(AtlasPalette.GoldBright, 0.07f), Shade(AtlasPalette.GoldBright, 0)],
            [0, 1f],
            SKShaderTileMode.Clamp) };
        canvas.DrawRect(new SKRect(0, 0, width, height), moon);
    }

    /// <summary>
    /// Turns 0–1 channels into bytes, clamped and truncated: 0.6 becomes 153, and 0.85 becomes
    /// 216.75, then 216. The colour's own W channel is ignored and the alpha argument is used in
    /// its place.
    /// </summary>
    private static SKColor Shade(Vector4 colour, float alpha)
        => new(
            (byte) System.Math.Clamp(colour.X * 255, 0, 255),
            (byte) System.Math.Clamp(colour.Y * 255, 0, 255),
            (byte) System.Math.Clamp(colour.Z * 255, 0, 255),
            (byte) System.Math.Clamp(alpha * 255, 0, 255));
}
