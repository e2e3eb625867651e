// Gui framework stand-in: render objects and painting contexts; created and updated, never laid out or painted.
using Gui.Rendering;
using Gui.Widgets.Layout;
using OpenTK.Mathematics;
using SkiaSharp;

namespace Gui.Widgets.Framework
{
    public abstract class RenderObject
    {
        public float X { get; set; }
        public float Y { get; set; }
        public Vector2 Size { get; protected set; }
        public LayoutConstraints Constraints { get; private set; }
        public List<RenderObject> Children { get; } = [];
        public RenderObject Parent { get; set; }
        public virtual bool IsHitTestTarget => true;

        public void Layout(LayoutConstraints constraints) { Constraints = constraints; PerformLayout(); }
        protected virtual void PerformLayout() { }
        public virtual void Paint(PaintingContext context) => PaintInternal(context);
        protected virtual void PaintInternal(PaintingContext context) { }
        public void MarkNeedsPaint() { }
        public void MarkNeedsLayout() { }
        public virtual void Dispose() { }
        public virtual Vector2 GlobalToChild(RenderObject child, Vector2 position) => position - new Vector2(child.X, child.Y);
        public virtual Vector2 LocalToGlobal(Vector2 localPoint) => localPoint;
        public virtual Vector2 GlobalToLocal(Vector2 globalPoint) => globalPoint;

        protected bool SetProperty<T>(ref T field, T value, bool needsLayout = false, bool needsPaint = false)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            return true;
        }
    }

    public abstract class RenderBox : RenderObject { }

    /// <summary>A widget backed by a render object: the element creates it on mount and updates it on rebuild.</summary>
    public abstract class RenderObjectWidget : Widget
    {
        protected RenderObjectWidget(Key key = null) : base(key) { }
        public abstract RenderObject CreateRenderObject();
        public virtual void UpdateRenderObject(RenderObject renderObject) { }
    }

    public abstract class SingleChildWidget : RenderObjectWidget
    {
        public Widget Child { get; }
        protected SingleChildWidget(Widget child, Key key = null) : base(key) { Child = child; }
        protected internal override IEnumerable<Widget> HostChildren() => [Child];
    }
}

namespace Gui.Rendering
{
    public class PaintingContext
    {
        public SKCanvas Canvas { get; }
        public SKPaint SharedPaint { get; }
        public PaintingContext(SKCanvas canvas, SKPaint sharedPaint) { Canvas = canvas; SharedPaint = sharedPaint; }
    }

    public static class CanvasExtensions
    {
        public readonly struct CanvasScope(SKCanvas canvas, int count) : IDisposable
        {
            public void Dispose() => canvas?.RestoreToCount(count);
        }
        public static CanvasScope SaveScope(this SKCanvas canvas) => new(canvas, canvas.Save());
    }
}
