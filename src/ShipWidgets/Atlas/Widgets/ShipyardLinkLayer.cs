/*
 * Paints the upgrade tree with SkiaSharp: one layer for all the links, plus medallion and ring
 * widgets for each node. Each widget is an immutable set of values. CreateRenderObject builds a
 * RenderBox from them, and UpdateRenderObject copies them onto the existing box. The render boxes
 * reuse one SKPath each and draw with the context's shared paint, so they put back fill style and
 * zero stroke width when done. ShipyardMedallion.BuildPath and CornerRadius are static so
 * ShipyardRing can trace exactly the same outline as the medallion it surrounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Core.Framework;
using Gui.Rendering;
using Gui.Widgets.Framework;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using SkiaSharp;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// One layer per screen that paints every link of the tree: a dark trough
/// under an engraved vein, gold on traversed links, and dashed gates drawn in
/// their branch color.
/// </summary>
public class ShipyardLinkLayer(IReadOnlyList<ShipyardLinkData> links) : RenderObjectWidget
{
    // Dark trough + engraved vein.
    internal const float TroughThickness = 8f;
    internal const float VeinThickness = 3f;

    // Traversed links: a gold channel with a cream core and a soft glow.
    internal const float ActiveVeinThickness = 4f;
    internal const float ActiveCoreThickness = 1.4f;
    internal const float GlowThickness = 11f;
    internal const float GlowBlur = 5f;
    internal const float DormantVeinAlpha = 0.34f;

    /// <summary>
    /// Gate dashes repeat every 16 px: 9 drawn, 7 blank. GateAlpha is the opacity given to an
    /// inactive gate's branch color.
    /// </summary>
    internal const float GateThickness = 2.4f;
    internal const float GateDashOn = 9f;
    internal const float GateDashOff = 7f;
    internal const float GateAlpha = 0.95f;

    /// <summary>
    /// Kept as the caller's list reference, which UpdateRenderObject hands straight to the render
    /// box.
    /// </summary>
    public IReadOnlyList<ShipyardLinkData> Links { get; } = links;

    public override RenderObject CreateRenderObject()
    {
        var ro = new RenderLinkLayer();
        ro.Update(Links);
        return ro;
    }

    /// <summary>
    /// The cast holds because the framework passes back the box that CreateRenderObject made.
    /// </summary>
    public override void UpdateRenderObject(RenderObject ro) => ((RenderLinkLayer)ro).Update(Links);

    // ---- render ---------------------------------------------------------------

    private sealed class RenderLinkLayer : RenderBox
    {
        private static readonly SKColor TroughDark = new(0x06, 0x08, 0x0D);
        private static readonly SKColor TroughEdge = new(0x2E, 0x33, 0x42);
        private static readonly SKColor ActiveVein = new(0xE8, 0xC3, 0x6A);
        private static readonly SKColor ActiveCore = new(0xFF, 0xEC, 0xBC);
        private static readonly SKColor ActiveGlow = new(0xC5, 0xA0, 0x59);

        /// <summary>
        /// Built once for every layer. The nested field hides the outer GlowBlur constant, so the 5
        /// px sigma must be written with its class name.
        /// </summary>
        private static readonly SKMaskFilter GlowBlur = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, ShipyardLinkLayer.GlowBlur);
        /// <summary>
        /// A static dash effect shared by all layers, with phase 0 so every gate's dashes start at
        /// its From point.
        /// </summary>
        private static readonly SKPathEffect GateDash =
            SKPathEffect.CreateDash([GateDashOn, GateDashOff], 0f);

        /// <summary>
        /// Reused by Stroke for every curved link instead of allocating a path per link, which is
        /// why Stroke resets it first.
        /// </summary>
        private readonly SKPath _path = new();
        /// <summary>
        /// Empty until the first Update, so nothing is stroked before links arrive.
        /// </summary>
        private IReadOnlyList<ShipyardLinkData> _links = [];

        public void Update(IReadOnlyList<ShipyardLinkData> links)
        {
            _links = links;
            // Only a repaint is requested, because the layer's size never depends on the links.
            MarkNeedsPaint();
        }

        /// <summary>
        /// A fixed size that ignores the incoming constraints.
        /// </summary>
        protected override void PerformLayout() =>
            Size = new Vector2(ShipyardLayout.StageW, ShipyardLayout.StageH);

        private void PaintGates(SKCanvas canvas, SKPaint paint)
        {
            // The dash effect and gate width are set lazily on the first gate found. If there are
            // no gates, the shared paint is never touched.
            var dashed = false;
            foreach (var link in _links)
            {
                if (!link.Gate) continue;

                if (!dashed)
                {
                    // This effect must be cleared afterwards, or every later stroke with this
                    // paint would be dashed.
                    paint.PathEffect = GateDash;
                    paint.StrokeWidth = GateThickness;
                    dashed = true;
                }

                // Traversed gates use the same gold as active veins. Others take their branch
                // color at alpha 0.95.
                paint.Color = link.Active
                    ? ActiveVein
                    : link.Branch.WithAlpha(GateAlpha).ToSkColor();
                Stroke(canvas, paint, link);
            }

            // Only the path effect is restored. The stroke width stays at GateThickness for
            // whatever strokes next.
            if (dashed) paint.PathEffect = null;
        }

        /// <summary>
        /// With null, every non-gate link is stroked. With true, only traversed links; with false,
        /// only dormant ones. This lets a pass such as a glow or a gold channel target one group
        /// with one paint setup.
        /// </summary>
        private void StrokeAll(SKCanvas canvas, SKPaint paint, bool? activeOnly)
        {
            foreach (var link in _links)
            {
                // Gates are always skipped here because PaintGates draws them with their own dash
                // and color.
                if (link.Gate) continue;
                // A link passes when the filter is null or its Active flag matches the filter.
                if (activeOnly.HasValue && link.Active != activeOnly.Value) continue;
                Stroke(canvas, paint, link);
            }
        }

        /// <summary>
        /// Draws one link with whatever color, width and effects the caller has already set on the
        /// paint.
        /// </summary>
        private void Stroke(SKCanvas canvas, SKPaint paint, ShipyardLinkData link)
        {
            // No control point: a straight line.
            if (link.Control is not { } control)
            {
                canvas.DrawLine(link.From.X, link.From.Y, link.To.X, link.To.Y, paint);
                return;
            }

            // The shared path still holds the previous link, so it must be cleared before the new
            // curve is added.
            _path.Reset();
            _path.MoveTo(link.From.X, link.From.Y);
            // A quadratic Bézier leaves From heading toward the control point and bends into To.
            // It does not pass through the control point.
            _path.QuadTo(control.X, control.Y, link.To.X, link.To.Y);
            canvas.DrawPath(_path, paint);
        }
    }
}

/// <summary>
/// A medallion in one of three shapes (circle, hexagon, octagon). It draws,
/// back to front and entirely inside its diameter: the face gradient, a
/// bevel, the rim stroke, and an optional second concentric rim inset inside
/// the main one. The bevel is the face path stroked at
/// <see cref="BevelFactor"/> of the diameter inside
/// <see cref="SKCanvas.ClipPath"/> of itself, so only the inner half of the
/// stroke shows along the face edge.
/// </summary>
public class ShipyardMedallion(MedallionShape shape, float diameter, Gradient face,
    Vector4 rimColor, float rimThickness, Vector4 bevelColor, bool doubleRim) : RenderObjectWidget
{
    /// <summary>The bevel stroke width as a fraction of the diameter.</summary>
    internal const float BevelFactor = 0.09f;

    /// <summary>How much smaller the second concentric rim's diameter is, in px.</summary>
    internal const float SecondRimInset = 7f;
    /// <summary>
    /// Stroke width of the inset rim, which reuses the main rim color.
    /// </summary>
    internal const float SecondRimThickness = 1.2f;

    public MedallionShape Shape { get; } = shape;
    public float Diameter { get; } = diameter;
    public Gradient Face { get; } = face;
    public Vector4 RimColor { get; } = rimColor;
    public float RimThickness { get; } = rimThickness;
    public Vector4 BevelColor { get; } = bevelColor;
    public bool DoubleRim { get; } = doubleRim;

    /// <summary>
    /// The values go in through the property setters, so the first layout and paint are requested
    /// as they would be for an update.
    /// </summary>
    public override RenderObject CreateRenderObject() =>
        new RenderMedallion
        {
            Shape = Shape,
            Diameter = Diameter,
            Face = Face,
            RimColor = RimColor,
            RimThickness = RimThickness,
            BevelColor = BevelColor,
            DoubleRim = DoubleRim
        };

    /// <summary>
    /// Every value is pushed through SetProperty. Only Diameter asks for a new layout, because size
    /// derives from it alone.
    /// </summary>
    public override void UpdateRenderObject(RenderObject renderObject)
    {
        var ro = (RenderMedallion)renderObject;
        ro.Shape = Shape;
        ro.Diameter = Diameter;
        ro.Face = Face;
        ro.RimColor = RimColor;
        ro.RimThickness = RimThickness;
        ro.BevelColor = BevelColor;
        ro.DoubleRim = DoubleRim;
    }

    /// <summary>Side count for the shape (octagon 8, hexagon 6, circle 0).</summary>
    internal static int Sides(MedallionShape shape) => shape switch
    {
        MedallionShape.Octagon => 8,
        MedallionShape.Hexagon => 6,
        _ => 0
    };

    /// <summary>
    /// Circumradius such that the flat-to-flat width equals the
    /// diameter: w = 2·R·cos(π/n) ⇒ R = (d/2)/cos(π/n). The circle returns
    /// d/2.
    /// </summary>
    public static float CornerRadius(MedallionShape shape, float diameter)
    {
        // Zero sides means a circle, whose radius is simply half the diameter.
        int n = Sides(shape);
        // For a 74 px hexagon, R = 37 / cos(30°) ≈ 42.72. For a 74 px octagon, R = 37 / cos(22.5°)
        // ≈ 40.05. The corners therefore reach past the half-width of 37.
        return n == 0 ? diameter / 2f : diameter / 2f / MathF.Cos(MathF.PI / n);
    }

    /// <summary>
    /// N vertices on the circumscribed polygon, starting half a step past the
    /// top so the top edge lies flat.
    /// </summary>
    internal static void BuildPath(SKPath path, MedallionShape shape, Vector2 center, float diameter)
    {
        // Cleared first because callers pass a path they reuse across paints.
        path.Reset();
        int n = Sides(shape);
        if (n == 0)
        {
            path.AddCircle(center.X, center.Y, diameter / 2f);
            return;
        }

        float radius = CornerRadius(shape, diameter);
        // Each vertex is one step further clockwise, since the y axis points down on the canvas.
        float step = 2f * MathF.PI / n;
        // A hexagon starts at −60° and an octagon at −67.5°. The vertices are then mirrored about
        // the vertical axis, and the topmost pair forms a horizontal edge.
        float angle = -MathF.PI / 2f + step / 2f; // first vertex half a step past the top
        for (int i = 0; i < n; i++)
        {
            var x = center.X + radius * MathF.Cos(angle);
            var y = center.Y + radius * MathF.Sin(angle);
            if (i == 0) path.MoveTo(x, y);
            else path.LineTo(x, y);
            angle += step;
        }

        // Closing the path joins the last vertex to the first, so the stroke has no open corner
        // there.
        path.Close();
    }

    private sealed class RenderMedallion : RenderBox
    {
        /// <summary>
        /// Rebuilt on every paint. The double rim overwrites it with the smaller outline during the
        /// same paint.
        /// </summary>
        private readonly SKPath _path = new();
        private Vector4 _bevelColor;
        private bool _doubleRim;
        private Gradient? _face;
        /// <summary>
        /// Starts at 1 rather than 0, so a box laid out before a value arrives is never zero-sized.
        /// </summary>
        private float _diameter = 1f;
        private Vector4 _rimColor;
        private float _rimThickness;
        private MedallionShape _shape;

        public MedallionShape Shape
        {
            get => _shape;
            set => SetProperty(ref _shape, value, needsPaint: true);
        }

        public float Diameter
        {
            get => _diameter;
            // A new diameter changes the box size, so it needs a layout rather than only a
            // repaint.
            set => SetProperty(ref _diameter, value, needsLayout: true);
        }

        public Gradient? Face
        {
            get => _face;
            set => SetProperty(ref _face, value, needsPaint: true);
        }

        public Vector4 RimColor
        {
            get => _rimColor;
            set => SetProperty(ref _rimColor, value, needsPaint: true);
        }

        public float RimThickness
        {
            get => _rimThickness;
            set => SetProperty(ref _rimThickness, value, needsPaint: true);
        }

        public Vector4 BevelColor
        {
            get => _bevelColor;
            set => SetProperty(ref _bevelColor, value, needsPaint: true);
        }

        public bool DoubleRim
        {
            get => _doubleRim;
            set => SetProperty(ref _doubleRim, value, needsPaint: true);
        }

        public override bool IsHitTestTarget => false;

        /// <summary>
        /// Constraints may shrink the box below the diameter. The path is still built at _diameter,
        /// centered in whatever size results.
        /// </summary>
        protected override void PerformLayout() =>
            Size = Constraints.Constrain(new Vector2(_diameter, _diameter));

        protected override void PaintInternal(PaintingContext context)
        {
            var canvas = context.Canvas;
            if (canvas is null)
                return;

            var center = Size / 2f;
            var paint = context.SharedPaint;
            paint.IsAntialias = true;
            // The shared paint may still carry filters from an earlier painter, and they would
            // blur or tint the face.
            paint.MaskFilter = null;
            paint.ImageFilter = null;

            BuildPath(_path, _shape, center, _diameter);

            // The face, filled once.
            using (var faceShader = _face?.CreateShader(Size))
            {
                // With a null face the shader is null and the shape is filled plain white.
                paint.Style = SKPaintStyle.Fill;
                paint.Shader = faceShader;
                // Opaque white keeps the shader's own colors and alpha unchanged, because the
                // paint's alpha modulates the shader.
                paint.Color = SKColors.White;
                canvas.DrawPath(_path, paint);
            }

            // The shader was disposed when the using block ended, so the paint must not keep a
            // reference to it.
            paint.Shader = null;

            // The SAME path stroked but clipped to itself, so only the inner
            // half of the stroke is visible as a bevel ribbon — nothing bleeds.
            paint.Style = SKPaintStyle.Stroke;
            paint.Color = _bevelColor.ToSkColor();
            // For example, a 74 px medallion gets a 6.66 px stroke. The clip below leaves about
            // 3.33 px of it visible inside the edge.
            paint.StrokeWidth = _diameter * BevelFactor;
            // The scope restores the clip, so the rim strokes drawn next are not clipped.
            using (canvas.SaveScope())
            {
                canvas.ClipPath(_path, SKClipOperation.Intersect, antialias: true);
                canvas.DrawPath(_path, paint);
            }

            paint.Color = _rimColor.ToSkColor();
            paint.StrokeWidth = _rimThickness;
            // Not clipped, so half the rim width falls outside the face edge.
            canvas.DrawPath(_path, paint);

            // The check keeps the inset diameter above 7 px. For example, d = 54 gives a second
            // outline of diameter 47, 3.5 px inside the main one on each side.
            if (_doubleRim && _diameter > 2f * SecondRimInset)
            {
                // Second rim, inset inside the main rim.
                BuildPath(_path, _shape, center, _diameter - SecondRimInset);
                paint.StrokeWidth = SecondRimThickness;
                canvas.DrawPath(_path, paint);
            }

            // Puts the shared paint back to fill with no stroke width for the next user. The mask
            // filter was already cleared at the start.
            paint.Style = SKPaintStyle.Fill;
            paint.StrokeWidth = 0f;
        }
    }
}

/// <summary>
/// A concentric ring hugging a medallion shape: a stroked outline on the SAME
/// path as the shape, with an optional soft blur so the outline glows in its
/// own color and fades with no hard edge.
/// </summary>
public class ShipyardRing(MedallionShape shape, float diameter, Vector4 color,
        float thickness, float blur = 0f) : RenderObjectWidget
{
    public MedallionShape Shape { get; } = shape;
    public float Diameter { get; } = diameter;
    public Vector4 Color { get; } = color;
    public float Thickness { get; } = thickness;
    public float Blur { get; } = blur;

    /// <summary>
    /// Values go through the setters, just as they do for the medallion.
    /// </summary>
    public override RenderObject CreateRenderObject() =>
        new RenderRing { Shape = Shape, Diameter = Diameter, Color = Color, Thickness = Thickness, Blur = Blur };

    public override void UpdateRenderObject(RenderObject renderObject)
    {
        var ro = (RenderRing)renderObject;
        ro.Shape = Shape;
        ro.Diameter = Diameter;
        ro.Color = Color;
        ro.Thickness = Thickness;
        ro.Blur = Blur;
    }

    private sealed class RenderRing : RenderBox
    {
        private readonly SKPath _path = new();
        private float _blur;
        private Vector4 _color;
        private float _diameter = 1f;
        private float _thickness = 1f;
        private MedallionShape _shape;

        public MedallionShape Shape { get => _shape; set => SetProperty(ref _shape, value, needsPaint: true); }
        public float Diameter { get => _diameter; set => SetProperty(ref _diameter, value, needsLayout: true); }
        public Vector4 Color { get => _color; set => SetProperty(ref _color, value, needsPaint: true); }
        public float Thickness { get => _thickness; set => SetProperty(ref _thickness, value, needsPaint: true); }
        public float Blur { get => _blur; set => SetProperty(ref _blur, value, needsPaint: true); }

        public override bool IsHitTestTarget => false;

        protected override void PerformLayout() =>
            Size = Constraints.Constrain(new Vector2(_diameter, _diameter));

        protected override void PaintInternal(PaintingContext context)
        {
            var canvas = context.Canvas;
            // A fully transparent color draws nothing, so the work is skipped.
            if (canvas is null || _color.W <= 0f)
                return;

            // The medallion's own outline builder is used, so a ring of the same diameter lies
            // exactly on the medallion edge.
            ShipyardMedallion.BuildPath(_path, _shape, Size / 2f, _diameter);
            var paint = context.SharedPaint;
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = _thickness;
            paint.Color = _color.ToSkColor();
            paint.Shader = null;
            paint.IsAntialias = true;
            // Blurs of 0.1 or less count as none. Larger values get a cached blur filter.
            paint.MaskFilter = _blur > 0.1f ? Mask(_blur) : null;
            canvas.DrawPath(_path, paint);
            // Cleared at once so the blur does not carry over to the next painter using the shared
            // paint.
            paint.MaskFilter = null;
            paint.Style = SKPaintStyle.Fill;
            paint.StrokeWidth = 0f;
        }

        private static SKMaskFilter Mask(float sigma)
        {
            // The sigma is rounded to a whole number so nearby values share one filter. For
            // example, 5.4 and 4.6 both use the filter for 5.
            var key = (int)MathF.Round(sigma);
            if (!BlurCache.TryGetValue(key, out var filter))
            {
                filter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, key);
                BlurCache[key] = filter;
            }

            return filter;
        }

        /// <summary>
        /// Static and never emptied. It holds one filter for each distinct rounded sigma.
        /// </summary>
        private static readonly Dictionary<int, SKMaskFilter> BlurCache = [];
    }
}
