/*
 * Supplies image material for the atlas screens: decoded asset bitmaps, memoized resized copies,
 * harbour scene and flicker choices, and small panel, seal and flipbook widgets built on them.
 * Bitmap decodes an asset once through either the client asset loader registered by Init or a
 * loader set by OverrideLoader, and keeps it by path. Scaled takes a decoded bitmap, optionally
 * crops a source band, resizes with cover or fill, applies an optional finish paint, flip and
 * fade, and stores the result in a small insertion-ordered cache. OverrideLoader empties both
 * caches so nothing decoded by the previous loader is reused. The widget helpers return a plain
 * fallback or null when the art cannot be loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Core.Framework;
using Gui.Rendering;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using OpenTK.Mathematics;
using SkiaSharp;
using Vintagestory.API.Client;
using Gui.Widgets.Painting;

namespace belvarex.ShipWidgets.Atlas.Widgets
{
    /// <summary>
    /// Shared bitmap cache and material primitives for the atlas screens.
    /// </summary>
    public static class AtlasMaterials
    {
        /// <summary>Sea-wax hallmark seal, the atlas cards' sealing and stamping motif.</summary>
        public const string SealWax = "textures/gui/seal_wax.png";
        /// <summary>Damage gauge channel plate.</summary>
        public const string GaugeTrack = "textures/gui/gauge_track.png";

        /// <summary>Abandoned-harbour ambient painting (generated).</summary>
        public const string HarbourNight = "textures/gui/harbour_night.png";
        /// <summary>Damaged-harbour ambience: fireballs, smoke, wrecked hulls (generated).</summary>
        public const string HarbourNightDamaged = "textures/gui/harbour_night_damaged.png";
        /// <summary>Bare-waters ambience for screens without a ship (generated).</summary>
        public const string HarbourEmpty = "textures/gui/harbour_empty.png";
        /// <summary>Aspect ratio of the harbour plates.</summary>
        public const float HarbourAspect = 0.35f;

        /// <summary>Inset of the gauge channel as a fraction of the plate.</summary>
        public const float GaugeChannelInset = 0.07692308f;

        /// <summary>Flicker frames layered over the harbour-night plate.</summary>
        public static readonly string[] HarbourNightFlicker =
        {
            $"textures/gui/harbour_night_flicker_0.png", $"textures/gui/harbour_night_flicker_1.png",
            $"textures/gui/harbour_night_flicker_2.png", $"textures/gui/harbour_night_flicker_3.png",
        };

        /// <summary>Flicker frames layered over the empty-harbour plate.</summary>
        public static readonly string[] HarbourEmptyFlicker =
        {
            $"textures/gui/harbour_empty_flicker_0.png", $"textures/gui/harbour_empty_flicker_1.png",
            $"textures/gui/harbour_empty_flicker_2.png", $"textures/gui/harbour_empty_flicker_3.png",
        };

        /// <summary>The gauge plate's painted band, in source pixels.</summary>
        public static readonly SKRectI GaugeTrackBand = new(0, 6, 1024, 58);

        /// <summary>
        /// Decoded source bitmaps keyed by asset path alone; only successful loads are stored, so a
        /// missing asset is retried on every call, and this store has no size limit.
        /// </summary>
        private static readonly Dictionary<string, SKBitmap> Cache = new();

        /// <summary>
        /// Memoized scaled and finished bitmaps, evicted oldest-first once 24
        /// entries are held.
        /// </summary>
        private static readonly Dictionary<string, SKBitmap> ScaledCache = new();
        /// <summary>
        /// Keys of ScaledCache in insertion order, used only for eviction; a cache hit doesn't move
        /// its key, so the entry that goes first is the oldest one inserted, not the least recently
        /// used.
        /// </summary>
        private static readonly List<string> ScaledOrder = new();

        /// <summary>How a source bitmap fits its target box when both axes are given.</summary>
        public enum BitmapFit
        {
            /// <summary>Center-crop to the box: nothing stretches.</summary>
            Cover,

            /// <summary>Stretch both axes to the box.</summary>
            Fill
        }

        /// <summary>
        /// Decode, cover-scale (or fill), optionally mirror, alpha and finish,
        /// all in one memoized pixel pass.
        /// </summary>
        /// <param name="finish">
        /// Optional paint pass drawn over the scaled bitmap. The
        /// <paramref name="variant"/> keys the store so differently finished
        /// copies of the same asset stay apart.
        /// </param>
        /// <param name="band">
        /// Optional crop (source pixels) applied before scaling, so only the
        /// band is scaled into the <paramref name="width"/>/<paramref name="height"/> box.
        /// </param>
        public static SKBitmap Scaled(string path, int width, int height, bool mirrored = false,
            float alpha = 1f, string variant = "", Action<SKCanvas, int, int>? finish = null,
            BitmapFit fit = BitmapFit.Cover, SKRectI? band = null)
        {
            // A zero or negative box returns null before any decoding or caching takes place.
            if (width <= 0 || height <= 0) return null;

            // Every input that changes the output pixels is part of the key, along with the loader
            // generation. Alpha is truncated to a byte, so 0.5 and 0.501 both give 127 and share
            // one entry. A finish callback is identified only by its method name.
            var key = $"g{_loaderGeneration}|{path}|{width}x{height}|{fit}|{(mirrored ? 1 : 0)}|{(int)(alpha * 255f)}|{variant}|{band}|{finish?.Method.Name ?? "-"}";
            if (ScaledCache.TryGetValue(key, out var cached)) return cached;

            // The source comes from the path cache, so the crop and resize below never alter the
            // stored original.
            var bitmap = Bitmap(path);
            if (bitmap == null) return null;

            // Crop to the band first, measured in source pixels, so only the
            // band itself is scaled into the box.
            if (band is { Width: > 0, Height: > 0 } b
                && b.Left >= 0 && b.Top >= 0 && b.Right <= bitmap.Width && b.Bottom <= bitmap.Height)
            {
                // A band that is empty or reaches outside the source is ignored, and the whole
                // bitmap is scaled instead.
                var crop = new SKBitmap(new SKImageInfo(b.Width, b.Height, bitmap.ColorType, SKAlphaType.Premul));
                using (var cc = new SKCanvas(crop))
                    cc.DrawBitmap(bitmap, new SKRect(b.Left, b.Top, b.Right, b.Bottom), new SKRect(0, 0, b.Width, b.Height));
                // Only the local reference is replaced; the cached original stays in Cache and the
                // crop is used only for this pass.
                bitmap = crop;
            }

            SKBitmap scaled;
            if (fit == BitmapFit.Fill)
            {
                // Fill stretches each axis on its own, so a 1000x500 source in a 200x200 box is
                // squashed to half its width.
                scaled = bitmap.Resize(new SKImageInfo(width, height, bitmap.ColorType, SKAlphaType.Premul), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Nearest));
            }
            else
            {
                // Cover: scale until the box is filled on its tighter axis,
                // then center-crop the overflow away.
                float scale = Math.Max(width / (float) bitmap.Width, height / (float) bitmap.Height);
                // The Math.Max on each axis ensures that float rounding never leaves the resized
                // image smaller than the box. For example, with a 1000x500 source and a 200x200
                // box the scale is max(0.2, 0.4) = 0.4, which gives 400x200.
                int fullW = Math.Max(width, (int) Math.Ceiling(bitmap.Width * scale));
                int fullH = Math.Max(height, (int) Math.Ceiling(bitmap.Height * scale));
                var resized = bitmap.Resize(new SKImageInfo(fullW, fullH, bitmap.ColorType, SKAlphaType.Premul), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Nearest));
                if (resized == null) return null;
                scaled = new SKBitmap(width, height, bitmap.ColorType, SKAlphaType.Premul);
                using (var canvas = new SKCanvas(scaled))
                {
                    // Shifts by half the overflow on each axis so the crop is centred; in the
                    // 400x200 example the shift is (-100, 0), which keeps columns 100 to 299.
                    canvas.Translate(-(fullW - width) / 2f, -(fullH - height) / 2f);
                    canvas.DrawBitmap(resized, 0, 0);
                }
                // The oversized intermediate is only needed until it has been drawn, so it is
                // released here.
                resized.Dispose();
            }
            if (scaled == null) return null;

            // The finish draws at box size onto the already cropped pixels, before any flip or
            // fade, so whatever it paints is flipped and faded along with the image.
            if (finish != null)
            {
                using var fc = new SKCanvas(scaled);
                finish(fc, width, height);
            }

            // The flip and the fade need a second bitmap because both are applied while drawing; a
            // plain, opaque request skips this copy.
            if (mirrored || alpha < 1f)
            {
                var composited = new SKBitmap(width, height, bitmap.ColorType, SKAlphaType.Premul);
                using var canvas = new SKCanvas(composited);
                // Scaling y by -1 about (0, height / 2) turns the rows upside down within the same
                // box.
                if (mirrored) canvas.Scale(1, -1, 0, height / 2f);
                // A white paint carrying only alpha multiplies each pixel's alpha by that value,
                // so 0.5 draws the image at half opacity.
                using var paint = new SKPaint { Color = new SKColor(255, 255, 255, (byte) Math.Clamp(alpha * 255, 0f, 255f)) };
                canvas.DrawBitmap(scaled, 0, 0, paint);
                scaled.Dispose();
                scaled = composited;
            }

            // At 24 entries the oldest key leaves both the order list and the dictionary before
            // the new one is added, so the store never holds more than 24 entries.
            if (ScaledOrder.Count >= 24)
            {
                var evicted = ScaledOrder[0];
                ScaledOrder.RemoveAt(0);
                ScaledCache.Remove(evicted);
            }
            ScaledCache[key] = scaled;
            ScaledOrder.Add(key);
            return scaled;
        }
        private static ICoreClientAPI _capi;

        /// <summary>
        /// Remember the client API the default asset loader decodes through.
        /// </summary>
        public static void Init(ICoreClientAPI capi)
        {
            // Until this runs, and with no override loader set, Bitmap returns null for every
            // path, so every image helper falls back or returns null.
            _capi = capi;
        }

        /// <summary>
        /// Swap in a custom bitmap loader; null restores the client's asset
        /// loader. Bumping the generation and clearing the caches keeps
        /// bitmaps decoded by the other loader from being reused.
        /// </summary>
        private static int _loaderGeneration;
        private static Func<string, SKBitmap>? _loaderOverride;
        public static void OverrideLoader(Func<string, SKBitmap>? loader)
        {
            _loaderOverride = loader;
            _loaderGeneration++;
            // Clearing ScaledOrder together with ScaledCache keeps the eviction list matched to
            // the dictionary; a stale key left in the list would still count toward the 24-entry
            // limit.
            Cache.Clear();
            ScaledCache.Clear();
            ScaledOrder.Clear();
        }

        /// <summary>
        /// Returns the decoded source bitmap for a path, or null when no loader is available or the
        /// load fails. Successful results are cached, so later calls return the same instance.
        /// </summary>
        public static SKBitmap Bitmap(string path)
        {
            if (Cache.TryGetValue(path, out var cached)) return cached;
            // The override loader wins when set; otherwise the asset is read
            // from the belvarex domain through the client.
            var loaded = _loaderOverride != null
                ? _loaderOverride(path)
                : _capi == null
                    ? null
                    : new Gui.Rendering.SkiaAssetLoader(_capi).LoadBitmap("belvarex", path);
            if (loaded != null) Cache[path] = loaded;
            return loaded;
        }

        /// <summary>Padded painted plinth shell for any screen column.</summary>
        public static Widget Panel(Widget child, EdgeInsets? padding = null,
            float? width = null, float? height = null)
        {
            // One thin rule on all four sides, in burnished gold at partial alpha.
            var rule = new BorderSide(1, AtlasPalette.BurnishedGold.WithAlpha(0.35f));
            return new Container(
                new BoxStyle
                {
                    Width = width,
                    Height = height,
                    Gradient = AtlasUi.PanelFace(false),
                    Border = Border.Only(rule, rule, rule, rule),
                    CornerRadius = new Vector4(AtlasUi.PanelRadius),
                    BoxShadows = AtlasUi.RestShadow
                },
                new Padding(padding ?? EdgeInsets.All(16), child));
        }

        /// <summary>The child, held to the given width when one is set.</summary>
        public static Widget Plank(Widget child, float? width = null) =>
            width is { } w ? new SizedBox(w, child: child) : child;

        /// <summary>Harbour plate for a ship status: empty waters without a ship, the damaged plate for a damaged one.</summary>
        public static string HarbourScene(AtlasShipStatus? status) =>
            status is null
                ? HarbourEmpty
                : status == AtlasShipStatus.Damaged
                    ? HarbourNightDamaged
                    : HarbourNight;

        /// <summary>Flicker frames for the harbour scene: none for a damaged ship, otherwise only frames whose art loads.</summary>
        public static IReadOnlyList<string> HarbourFlicker(AtlasShipStatus? status) =>
            status == AtlasShipStatus.Damaged
                ? Array.Empty<string>()
                : (status is null ? HarbourEmptyFlicker : HarbourNightFlicker)
                    .Where(frame => Bitmap(frame) != null)
                    .ToList();

        /// <summary>
        /// An asset as a cover-cropped scene face, sized exactly to the slot.
        /// </summary>
        public static Widget? PaintedScene(
            string path, float width, float height, string variant = "",
            Action<SKCanvas, int, int>? finish = null)
        {
            // Decodes the source first so a missing asset or an empty slot returns null before any
            // scaling is attempted.
            var native = Bitmap(path);
            if (native == null || width <= 0 || height <= 0) return null;

            // Cover: enough scale that EITHER axis fills the slot outright, so
            // whichever side is the shorter one ends exactly flush.
            float scale = Math.Max(width / native.Width, height / native.Height);
            // The slot size is truncated to whole pixels, so a slot 120.7 wide is rastered 120
            // wide and then drawn at the full float size.
            var raster = Scaled(path, (int) width, (int) height, false, 1f, variant, finish);
            if (raster == null || scale <= 0) return null;

            // A zero inset makes the nine-slice box draw the raster as one stretched piece,
            // filling exactly the sized slot.
            return new SizedBox(width, height,
                new NineSliceBox(raster, EdgeInsets.All(0),
                    width: width, height: height));
        }

        /// <summary>
        /// The gauge plate as scaled pixels cut from its painted band,
        /// memoized like every other scaled bitmap.
        /// </summary>
        public static SKBitmap GaugeTrackPlate(float width, float height) =>
            Scaled(GaugeTrack, (int) width, (int) height, false, 1f,
                "gauge-track", null, BitmapFit.Cover, GaugeTrackBand);

        /// <summary>
        /// Hallmark seal tinted with the tone; a round tone-colored chip
        /// stands in when the art is unavailable.
        /// </summary>
        public static Widget Seal(Vector4 tone, float size)
        {
            // The art is tinted with the tone. Without the art, a circle of the same size is drawn
            // instead, with a radius of half the size, a 25% tone fill and a full-tone outline.
            var art = Bitmap(SealWax);
            return art == null
                ? (Widget)new Container(new BoxStyle
                  {
                      Width = size, Height = size,
                      Color = tone.WithAlpha(0.25f),
                      Border = Border.All(1, tone),
                      CornerRadius = new Vector4(size / 2)
                  })
                : new NineSliceBox(art, EdgeInsets.All(0), width: size, height: size, tint: tone);
        }
    }

    /// <summary>
    /// A looping image flipbook: owns its controller, advances one frame per
    /// frame time while mounted and stops with its state.
    /// </summary>
    public class Flipbook : StatefulWidget
    {
        /// <summary>
        /// Frames are asset names drawn from the belvarex domain, and each one is shown for frameTime
        /// before the next.
        /// </summary>
        public Flipbook(
            IReadOnlyList<string> frames, TimeSpan frameTime,
            float? width = null, float? height = null,
            BoxFit fit = BoxFit.Cover) : base(null)
        {
            Frames = frames;
            FrameTime = frameTime;
            Width = width;
            Height = height;
            Fit = fit;
        }

        public IReadOnlyList<string> Frames { get; }
        public TimeSpan FrameTime { get; }
        public float? Width { get; }
        public float? Height { get; }
        public BoxFit Fit { get; }

        public override State CreateState() => new FlipbookState();

        private class FlipbookState : State<Flipbook>
        {
            private AnimationController _step;
            private int _index;

            public override void InitState()
            {
                base.InitState();
                // With fewer than two frames no controller is created, so the first frame is drawn
                // and never changes.
                if (Widget.Frames.Count < 2) return;
                _step = new AnimationController(Widget.FrameTime, Element.Owner.GetTickerProvider());
                // Each completed run advances the index and restarts from zero. With four frames
                // the index goes 0, 1, 2, 3, 0 and so on until the state is disposed.
                _step.OnStatusChanged += s =>
                {
                    if (s != AnimationStatus.Completed) return;
                    SetState(() => _index = (_index + 1) % Widget.Frames.Count);
                    _step.Forward(from: 0);
                };
                _step.Forward(from: 0);
            }

            public override void Dispose()
            {
                // The null check covers the case of fewer than two frames, where no controller was
                // ever created.
                _step?.Dispose();
                base.Dispose();
            }

            public override Widget Build(BuildContext context)
            {
                // The Modulate blend multiplies the frame with whatever is already painted beneath
                // it, rather than painting over it.
                return new Image(
                    domain: "belvarex",
                    name: Widget.Frames[_index],
                    fit: Widget.Fit,
                    width: Widget.Width,
                    height: Widget.Height,
                    blendMode: SkiaSharp.SKBlendMode.Modulate);
            }
        }
    }
}
