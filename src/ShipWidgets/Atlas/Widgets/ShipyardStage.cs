/*
 * Frames a child view on a stage that first fits it to the available space, then lets the player
 * pan it by dragging and zoom it with the wheel or buttons. The state keeps a zoom multiplier and
 * a pixel pan. Every build derives the effective scale from the laid-out size and recentres the
 * content until the player adjusts the view. A viewport render object applies that scale and pan
 * as a canvas transform when painting and inverts it when converting pointer positions. It reports
 * itself back to the state, so wheel zoom can pivot on the content point under the cursor, and the
 * backdrop glow is rebuilt with its centre nudged by how far the pan strays from centred.
 */
using System;

using Gui.Core.Framework;

using Gui.Rendering;

using Gui.Widgets.Basic;

using Gui.Widgets.Events;

using Gui.Widgets.Framework;

using Gui.Widgets.Input;

using Gui.Widgets.Layout;

using Gui.Widgets.Painting;

using OpenTK.Mathematics;

using SkiaSharp;

namespace belvarex.ShipWidgets.Atlas.Widgets
{
    /// <summary>
    /// The scene a ship widget is framed by: a dark radial backdrop inside a gold-rimmed frame, a legend, and the
    /// instrument controls for zooming, recentring and maximising. The child can be panned by dragging and zoomed
    /// with the scroll wheel.
    /// </summary>
    public class ShipyardStage : StatefulWidget
    {
        /// <summary>
        /// Frame border width and corner radius, shared by the backdrop box style below.
        /// </summary>
        internal const float FrameThickness = 1.5f;
        internal const float FrameRadius = 5f;

        /// <summary>
        /// Zoom is a multiplier on top of the fit scale, so 1 means the content exactly fits the
        /// stage and 2.5 is the deepest zoom.
        /// </summary>
        private const float MinZoom = 1;
        private const float MaxZoom = 2.5f;
        /// <summary>
        /// One wheel notch multiplies or divides zoom by this; the plus button uses the larger
        /// step, and the minus button's 0.8 is its inverse.
        /// </summary>
        private const float ZoomStep = 1.1f;
        private const float ButtonZoomStep = 1.25f;
        /// <summary>
        /// Also used as the blur of the inset rim shadow, so the shadow's depth matches the
        /// controls' margin.
        /// </summary>
        private const float ControlsInset = 12;
        private const float ControlsButtonSize = 30;
        /// <summary>How far the radial glow's centre moves for a pan, as a fraction of the stage size — parallax, turned down.</summary>
        private const float ParallaxFactor = 0.2f;

        /// <summary>The backdrop's glow, centred on the stage.</summary>
        internal static readonly Gradient NightBackdrop = Backdrop(new Vector2(0.5f, 0.5f));

        /// <summary>
        /// The glow as it falls toward its rim, from a dark blue at the given centre to near black at the edge.
        /// </summary>
        private static Gradient Backdrop(Vector2 center) => new RadialGradient(
            center: center,
            radius: 0.78f,
            stops: new[]
            {
                new GradientStop(AtlasPalette.FromHex("#1E2433"), 0f),
                new GradientStop(AtlasPalette.FromHex("#191E2C"), 0.25f),
                new GradientStop(AtlasPalette.FromHex("#141824"), 0.45f),
                new GradientStop(AtlasPalette.FromHex("#0F121C"), 0.62f),
                new GradientStop(AtlasPalette.FromHex("#0A0C13"), 0.8f),
                new GradientStop(AtlasPalette.FromHex("#07080F"), 0.9f),
                new GradientStop(AtlasPalette.FromHex("#05060A"), 1f),
            });

        /// <summary>The inset of pure black the rim casts over the frame.</summary>
        internal static readonly Vector4 RimShadow = AtlasPalette.FromHex("#000000").WithAlpha(0.75f);

        public ShipyardStage(Widget child, Vector2? fitSize = null) : base(null)
        {
            Child = child;
            // Falls back to 1436 by 1180 when no size is given; the viewport's content size and
            // the centring maths use this size.
            FitSize = fitSize ?? new Vector2(ShipyardLayout.StageW, ShipyardLayout.StageH);
        }

        public Widget Child { get; }

        /// <summary>
        /// The logical size of the view that was designed for.
        /// </summary>
        public Vector2 FitSize { get; }

        public override State CreateState() => new ShipyardStageState();

        internal class ShipyardStageState : State<ShipyardStage>
        {
            /// <summary>
            /// Multiplier over the fit scale, always kept within MinZoom and MaxZoom by ZoomAbout.
            /// </summary>
            private float _zoom = 1;
            /// <summary>
            /// Top-left offset of the scaled content in stage pixels; null until a build or zoom
            /// first computes the centred pan.
            /// </summary>
            private Vector2? _pan;
            /// <summary>
            /// While false, every build recentres the content, so a resize keeps it centred;
            /// dragging or zooming sets it, and the reset button clears it.
            /// </summary>
            private bool _userAdjusted;
            /// <summary>
            /// Drag state: the pointer position and pan at tap-down, from which each pan update
            /// derives the new pan as an absolute offset.
            /// </summary>
            private bool _dragging;
            private Vector2 _dragStart;
            private Vector2 _panStart;
            /// <summary>
            /// The live viewport render object, reassigned on every create and update so wheel zoom
            /// can map the cursor into content space.
            /// </summary>
            private RenderObject? _viewportRo;

            public override Widget Build(BuildContext context)
            {
                // The stage needs its laid-out size before it can work out the fit scale and the
                // centred pan.
                return new LayoutBuilder((_, constraints) =>
                    BuildStage(constraints.Biggest));
            }

            private Widget BuildStage(Vector2 size)
            {
                // For example, a 750 by 658 stage fits 1436 by 1180 content at min(718/1436,
                // 590/1180) = 0.5, and zoom 2 makes that 1.0.
                float scale = EffectiveScale(size);
                Vector2 pan;

                // After user input the stored pan is kept; if it is still null, the centred pan is
                // stored so later drags start from a real value.
                if (_userAdjusted)
                {
                    pan = _pan.GetValueOrDefault();
                    if (!_pan.HasValue)
                    {
                        pan = CenteredPan(size, scale);
                        _pan = pan;
                    }
                }
                else
                {
                    pan = CenteredPan(size, scale);
                    _pan = pan;
                }

                BoxStyle backdrop = new BoxStyle
                {
                    Width = size.X,
                    Height = size.Y,
                    ClipBehavior = ClipBehavior.AntiAlias,
                    Gradient = ParallaxBackdrop(size, scale, pan),
                    CornerRadius = new Vector4(FrameRadius),
                    BorderThickness = FrameThickness,
                    BorderColor = AtlasPalette.BurnishedGold.WithAlpha(0.55f),
                    BoxShadows = new[]
                    {
                        new BoxShadow(RimShadow, Vector2.Zero, ControlsInset, 0, true),
                    },
                };

                // The viewport fills the stack; the legend sits at the top-left inset and the
                // controls at the bottom-right inset above it.
                Widget content = new Stack(
                    new Widget[]
                    {
                        new ShipyardViewport(
                            child: Widget.Child!,
                            contentSize: Widget.FitSize,
                            scale: scale,
                            offset: pan,
                            onRenderObject: ro => _viewportRo = ro),
                        new Positioned(ControlsInset, null, null, ControlsInset, null, null, new ShipyardLegend()),
                        new Positioned(
                            null,
                            null,
                            ControlsInset,
                            ControlsInset,
                            null,
                            null,
                            BuildControls(size)),
                    });

                // The detector wraps the whole stage, so a drag anywhere on it pans, including
                // over the legend or the controls.
                return new GestureDetector(
                    child: new Container(
                        decoration: backdrop,
                        child: content),
                    onTapDown: e =>
                    {
                        _dragging = true;
                        _dragStart = new Vector2(e.X, e.Y);
                        // Captures the pan of this build; the drag works from this start value
                        // rather than accumulating deltas.
                        _panStart = pan;
                    },
                    onTapCancel: _ =>
                    {
                        _dragging = false;
                        SetState(() => { });
                    },
                    onPanUpdate: e =>
                    {
                        // Ignores pan updates that did not begin with a tap-down on the stage.
                        if (!_dragging) return;

                        // A pointer move of (40, -10) since tap-down puts the content 40 pixels
                        // right and 10 up from where it started.
                        Vector2 delta = new Vector2(e.X, e.Y) - _dragStart;
                        SetState(() =>
                        {
                            _userAdjusted = true;
                            _pan = _panStart + delta;
                        });
                    },
                    onScroll: e =>
                    {
                        // The laid-out size is captured from this build, so a zoom uses the stage
                        // size that was current when the handler was made.
                        SetState(() => ZoomTowardCursor(e, size));
                    });
            }

            private Widget BuildControls(Vector2 size)
            {
                return new Row(
                    spacing: 6,
                    children: new Widget[]
                    {
                        new AtlasIconButton(
                            iconPath: "textures/icons/circle-dot.svg",
                            size: ControlsButtonSize,
                            onTap: _ => SetState(() =>
                            {
                                // Resets zoom and drops the user flag; the next build then
                                // recentres at the plain fit scale.
                                _zoom = 1;
                                _userAdjusted = false;
                                _pan = CenteredPan(size, EffectiveScale(size));
                            }),
                            domain: "belvarex",
                            enabled: true),
                        new AtlasIconButton(
                            iconPath: "textures/icons/minus.svg",
                            size: ControlsButtonSize,
                            onTap: _ => SetState(() => ZoomToCenter(size, 0.8f)),
                            domain: "belvarex",
                            enabled: _zoom > 1.001f),
                        new AtlasIconButton(
                            iconPath: "textures/icons/plus.svg",
                            size: ControlsButtonSize,
                            onTap: _ => SetState(() => ZoomToCenter(size, ButtonZoomStep)),
                            domain: "belvarex",
                            enabled: _zoom < (MaxZoom - 0.001f)),
                        new AtlasIconButton(
                            iconPath: (AtlasGuiModSystem.Instance?.IsMaximized ?? false)
                                ? "textures/icons/minimize.svg"
                                : "textures/icons/maximize.svg",
                            size: ControlsButtonSize,
                            onTap: _ => AtlasGuiModSystem.Instance?.ToggleMaximized(),
                            domain: "belvarex",
                            enabled: true),
                    });
            }

            /// <summary>
            /// The 32 and 68 pixels are margins kept free around the content; 68 leaves room below
            /// for the controls row.
            /// </summary>
            private float FitScale(Vector2 size)
            {
                float fit = MathF.Min(
                    (size.X - 32) / base.Widget.FitSize.X,
                    (size.Y - 68) / base.Widget.FitSize.Y);

                // A stage smaller than the margins gives a zero or negative fit, and a zero
                // FitSize gives a non-finite one; both fall back to scale 1.
                return float.IsFinite(fit) && fit > 0 ? fit : 1;
            }

            private float EffectiveScale(Vector2 size) => FitScale(size) * _zoom;

            private Gradient ParallaxBackdrop(Vector2 size, float scale, Vector2 pan)
            {
                if (size.X <= 0 || size.Y <= 0)
                    return NightBackdrop;

                // A pan 200 pixels right of centre on a 1000 pixel wide stage gives 0.2 × 0.2 =
                // 0.04, moving the glow's centre to 0.54.
                Vector2 travel = (pan - CenteredPan(size, scale)) / size * ParallaxFactor;
                // The clamp keeps the glow's centre within the middle 70 percent of the stage
                // however far the content is panned.
                return Backdrop(new Vector2(
                    Math.Clamp(0.5f + travel.X, 0.15f, 0.85f),
                    Math.Clamp(0.5f + travel.Y, 0.15f, 0.85f)));
            }

            /// <summary>
            /// Centres the scaled content, with 36 pixels taken off the height; a 1468 by 1248
            /// stage at scale 1 gives (16, 16).
            /// </summary>
            private Vector2 CenteredPan(Vector2 size, float scale) =>
                new Vector2(
                    (size.X - (base.Widget.FitSize.X * scale)) / 2f,
                    (size.Y - 36 - (base.Widget.FitSize.Y * scale)) / 2f);

            private void ZoomTowardCursor(PointerEvent e, Vector2 size)
            {
                // Maps the pointer through the viewport's inverse transform into unscaled content
                // coordinates; before any viewport exists it pivots on the content centre.
                Vector2 pivot = _viewportRo?.GlobalToLocal(new Vector2(e.X, e.Y))
                    ?? base.Widget.FitSize / 2f;
                // A positive wheel delta zooms in; any other value, including zero, zooms out.
                ZoomAbout(pivot, e.Delta > 0 ? ZoomStep : 1 / ZoomStep, size);
            }

            private void ZoomToCenter(Vector2 size, float factor)
            {
                float scale = EffectiveScale(size);
                Vector2 pan = _pan ?? CenteredPan(size, scale);
                // The content point under the stage centre, found by inverting pan + point × scale
                // = centre.
                Vector2 pivot = scale > 0
                    ? (size / 2f - pan) / scale
                    : Vector2.Zero;

                ZoomAbout(pivot, factor, size);
            }

            /// <summary>
            /// Zooms while keeping the content point pivot at the same stage position.
            /// </summary>
            private void ZoomAbout(Vector2 pivot, float factor, Vector2 size)
            {
                float next = Math.Clamp(_zoom * factor, MinZoom, MaxZoom);
                // At a zoom limit the clamp leaves zoom unchanged, so pan and the user flag are
                // left untouched.
                if (MathF.Abs(next - _zoom) < 0.001f)
                    return;

                float oldScale = EffectiveScale(size);
                Vector2 pan = _pan ?? CenteredPan(size, oldScale);
                _userAdjusted = true;
                _zoom = next;
                // The pivot sits at pan + pivot × scale, so shifting pan by pivot × (old − new)
                // keeps it still; pivot (100, 50) going from scale 0.8 to 0.88 moves pan by (−8,
                // −4).
                _pan = pan + pivot * (oldScale - EffectiveScale(size));
            }
        }
    }

    /// <summary>
    /// A one-child widget that presents its child at <see cref="Scale"/> times its own size, shifted by <see
    /// cref="Offset"/>. Layout, paint and hit coordinates share that one coordinate system, so the point conversions are
    /// overridden consistently here and input lands where the zoomed child is drawn.
    /// </summary>
    internal sealed class ShipyardViewport : SingleChildWidget
    {
        /// <summary>
        /// Called with the render object on both create and update, so the state always holds the
        /// one currently in the tree.
        /// </summary>
        private readonly Action<RenderObject> _onRenderObject;

        public ShipyardViewport(Widget child, Vector2 contentSize, float scale, Vector2 offset, Action<RenderObject> onRenderObject) : base(child, null)
        {
            ContentSize = contentSize;
            Scale = scale;
            Offset = offset;
            _onRenderObject = onRenderObject;
        }

        public Vector2 ContentSize { get; }
        public float Scale { get; }
        public Vector2 Offset { get; }

        public override RenderObject CreateRenderObject()
        {
            RenderShipyardViewport ro = new() { ContentSize = ContentSize, Scale = Scale, Offset = Offset };
            _onRenderObject(ro);
            return ro;
        }

        public override void UpdateRenderObject(RenderObject renderObject)
        {
            base.UpdateRenderObject(renderObject);
            RenderShipyardViewport ro = (RenderShipyardViewport)renderObject;
            ro.ContentSize = ContentSize;
            ro.Scale = Scale;
            ro.Offset = Offset;
            _onRenderObject(ro);
        }

        /// <summary>
        /// Lays out its child at the fixed content size, then applies scale and offset only when
        /// painting and converting coordinates, so zooming and panning never force a relayout.
        /// </summary>
        private sealed class RenderShipyardViewport : RenderObject
        {
            private float _scale = 1;
            private Vector2 _offset = Vector2.Zero;
            private Vector2 _contentSize = Vector2.One;

            public Vector2 ContentSize
            {
                get => _contentSize;
                // Only the content size changes the child's layout; scale and offset just repaint.
                set => SetProperty(ref _contentSize, value, needsLayout: true);
            }

            public float Scale
            {
                get => _scale;
                set => SetProperty(ref _scale, value, needsPaint: true);
            }

            public Vector2 Offset
            {
                get => _offset;
                set => SetProperty(ref _offset, value, needsPaint: true);
            }

            /// <summary>
            /// The viewport itself takes no hits, so events go to the zoomed child or to the
            /// surrounding gesture detector.
            /// </summary>
            public override bool IsHitTestTarget => false;

            protected override void PerformLayout()
            {
                // Takes all the space offered and gives the child exactly the content size,
                // whatever the stage size is.
                Size = Constraints.Biggest;
                foreach (var child in Children)
                {
                    child.X = 0;
                    child.Y = 0;
                    child.Layout(LayoutConstraints.Tight(_contentSize));
                }
            }

            public override void Paint(PaintingContext context)
            {
                // Without a canvas, painting goes ahead untransformed.
                if (context.Canvas is null)
                {
                    base.Paint(context);
                    return;
                }

                using CanvasExtensions.CanvasScope _ = context.Canvas.SaveScope();
                // The matrix scales first and then translates, mapping a content point p to p ×
                // scale + offset in viewport space.
                SkiaSharp.SKMatrix matrix = ContentMatrix();
                context.Canvas.Concat(ref matrix);
                base.Paint(context);
            }

            /// <summary>
            /// Hit positions for children go through the same inverse as painting, so taps land on
            /// the content drawn under them.
            /// </summary>
            public override Vector2 GlobalToChild(RenderObject child, Vector2 position) =>
                ToContent(position) - new Vector2(child.X, child.Y);

            public override Vector2 LocalToGlobal(Vector2 localPoint)
            {
                // Applies the paint transform and then this object's own position before handing
                // the point to the parent.
                Vector2 parentSpace = localPoint * _scale + _offset + new Vector2(X, Y);
                return Parent?.LocalToGlobal(parentSpace) is { } point ? point : parentSpace;
            }

            public override Vector2 GlobalToLocal(Vector2 globalPoint)
            {
                // Runs the forward chain in reverse: the parent's conversion first, then removing
                // this object's position, then undoing scale and offset.
                Vector2 parentSpace = Parent?.GlobalToLocal(globalPoint) is { } point ? point : globalPoint;
                return ToContent(parentSpace - new Vector2(X, Y));
            }

            private SKMatrix ContentMatrix() =>
                SKMatrix.CreateScale(_scale, _scale).PostConcat(SKMatrix.CreateTranslation(_offset.X, _offset.Y));

            private Vector2 ToContent(Vector2 position)
            {
                // A zero, negative or NaN scale maps every point to negative infinity, which lies
                // outside any child, instead of dividing by it.
                if (!(_scale > 0))
                    return new Vector2(float.NegativeInfinity, float.NegativeInfinity);

                return (position - _offset) / _scale;
            }
        }
    }
}
