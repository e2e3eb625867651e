// Gui framework stand-in: the layout, basic, painting and input widgets; each keeps its arguments.
using Gui.Core.Framework;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Events;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;

namespace Gui.Core.Framework
{
    public enum ClipBehavior { HardEdge, AntiAlias, Visible }
}

namespace Gui.Core.Layout
{
    public enum MainAxisSize { Min, Max }
}

namespace Gui.Rendering
{
    public readonly struct EdgeInsets
    {
        public float Left { get; }
        public float Top { get; }
        public float Right { get; }
        public float Bottom { get; }
        private EdgeInsets(float l, float t, float r, float b) { Left = l; Top = t; Right = r; Bottom = b; }
        public static EdgeInsets All(float v) => new(v, v, v, v);
        public static EdgeInsets Symmetric(float vertical = 0, float horizontal = 0) => new(horizontal, vertical, horizontal, vertical);
        public static EdgeInsets Only(float left = 0, float top = 0, float right = 0, float bottom = 0) => new(left, top, right, bottom);
        public static EdgeInsets Ltrb(float left, float top, float right, float bottom) => new(left, top, right, bottom);
        public static readonly EdgeInsets Zero = new(0, 0, 0, 0);
    }
}

namespace Gui.Widgets.Layout
{
    public enum MainAxisAlignment { Start, End, Center, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum CrossAxisAlignment { Start, End, Center, Stretch }
    public enum FlexDirection { Horizontal, Vertical, Row, Column }
    public enum BoxFit { Fill, Contain, Cover, None }

    public readonly struct Alignment
    {
        public float X { get; }
        public float Y { get; }
        public Alignment(float x, float y) { X = x; Y = y; }
        public static readonly Alignment TopLeft = new(-1, -1), TopCenter = new(0, -1), TopRight = new(1, -1);
        public static readonly Alignment CenterLeft = new(-1, 0), Center = new(0, 0), CenterRight = new(1, 0);
        public static readonly Alignment BottomLeft = new(-1, 1), BottomCenter = new(0, 1), BottomRight = new(1, 1);
    }

    public readonly struct LayoutConstraints
    {
        public float MinWidth { get; }
        public float MaxWidth { get; }
        public float MinHeight { get; }
        public float MaxHeight { get; }
        public LayoutConstraints(float minWidth, float maxWidth, float minHeight, float maxHeight)
        { MinWidth = minWidth; MaxWidth = maxWidth; MinHeight = minHeight; MaxHeight = maxHeight; }
        public static LayoutConstraints Loose(Vector2 size) => new(0, size.X, 0, size.Y);
        public static LayoutConstraints Loose(float maxWidth, float maxHeight) => new(0, maxWidth, 0, maxHeight);
        public static LayoutConstraints Tight(Vector2 size) => new(size.X, size.X, size.Y, size.Y);
        public Vector2 Biggest => new(MaxWidth, MaxHeight);
        public Vector2 Constrain(Vector2 size) => new(Math.Clamp(size.X, MinWidth, MaxWidth), Math.Clamp(size.Y, MinHeight, MaxHeight));
    }

    /// <summary>Flex layouts: the stand-in keeps the settings and the children.</summary>
    public abstract class Flex : Widget
    {
        public float Spacing { get; }
        public MainAxisAlignment MainAxisAlignment { get; }
        public CrossAxisAlignment CrossAxisAlignment { get; }
        public MainAxisSize MainAxisSize { get; }
        public IReadOnlyList<Widget> Children { get; init; }
        protected Flex(float spacing, MainAxisAlignment mainAxisAlignment, CrossAxisAlignment crossAxisAlignment, MainAxisSize mainAxisSize, IEnumerable<Widget> children, Key key) : base(key)
        {
            Spacing = spacing;
            MainAxisAlignment = mainAxisAlignment;
            CrossAxisAlignment = crossAxisAlignment;
            MainAxisSize = mainAxisSize;
            Children = children?.ToList() ?? [];
        }
        protected internal override IEnumerable<Widget> HostChildren() => Children;
    }

    public class Row : Flex
    {
        public Row(float spacing = 0, MainAxisAlignment mainAxisAlignment = MainAxisAlignment.Start, CrossAxisAlignment crossAxisAlignment = CrossAxisAlignment.Start, MainAxisSize mainAxisSize = MainAxisSize.Max, IEnumerable<Widget> children = null, Key key = null)
            : base(spacing, mainAxisAlignment, crossAxisAlignment, mainAxisSize, children, key) { }
    }

    public class Column : Flex
    {
        public Column(float spacing = 0, MainAxisAlignment mainAxisAlignment = MainAxisAlignment.Start, CrossAxisAlignment crossAxisAlignment = CrossAxisAlignment.Start, MainAxisSize mainAxisSize = MainAxisSize.Max, IEnumerable<Widget> children = null, Key key = null)
            : base(spacing, mainAxisAlignment, crossAxisAlignment, mainAxisSize, children, key) { }
    }

    public class Wrap : Widget
    {
        public FlexDirection Direction { get; }
        public float Spacing { get; }
        public float RunSpacing { get; }
        public MainAxisAlignment Alignment { get; }
        public CrossAxisAlignment CrossAxisAlignment { get; }
        public MainAxisAlignment RunAlignment { get; }
        public IReadOnlyList<Widget> Children { get; }
        public Wrap(FlexDirection direction = FlexDirection.Horizontal, float spacing = 0, float runSpacing = 0, MainAxisAlignment alignment = MainAxisAlignment.Start, CrossAxisAlignment crossAxisAlignment = CrossAxisAlignment.Start, MainAxisAlignment runAlignment = MainAxisAlignment.Start, IEnumerable<Widget> children = null, Key key = null) : base(key)
        {
            Direction = direction; Spacing = spacing; RunSpacing = runSpacing; Alignment = alignment;
            CrossAxisAlignment = crossAxisAlignment; RunAlignment = runAlignment; Children = children?.ToList() ?? [];
        }
        protected internal override IEnumerable<Widget> HostChildren() => Children;
    }

    public class Stack : Widget
    {
        public IReadOnlyList<Widget> Children { get; }
        public Alignment? Alignment { get; }
        public Stack(params IEnumerable<Widget> children) : base(null) { Children = children?.ToList() ?? []; }
        public Stack(IEnumerable<Widget> children, Alignment? alignment) : this(children) { Alignment = alignment; }
        protected internal override IEnumerable<Widget> HostChildren() => Children;
    }

    public class Positioned : WrapperWidget
    {
        public float? Left { get; }
        public float? Top { get; }
        public float? Right { get; }
        public float? Bottom { get; }
        public float? Width { get; }
        public float? Height { get; }
        public Positioned(float? left, float? top, float? right, float? bottom, Widget child) : this(left, top, right, bottom, null, null, child) { }
        public Positioned(float? left = null, float? top = null, float? right = null, float? bottom = null, float? width = null, float? height = null, Widget child = null) : base(child)
        {
            Left = left; Top = top; Right = right; Bottom = bottom; Width = width; Height = height;
        }
    }

    public class SizedBox : WrapperWidget
    {
        public float? Width { get; }
        public float? Height { get; }
        public SizedBox(float? width = null, float? height = null, Widget child = null) : base(child) { Width = width; Height = height; }
    }

    public class Expanded : WrapperWidget
    {
        public int Flex { get; }
        public Expanded(Widget child, int flex = 1) : base(child) { Flex = flex; }
    }

    public class Flexible : WrapperWidget
    {
        public int Flex { get; }
        public Flexible(Widget child, int flex = 1) : base(child) { Flex = flex; }
    }

    public class Padding : WrapperWidget
    {
        public EdgeInsets Insets { get; }
        public Padding(EdgeInsets padding, Widget child, Key key = null) : base(child, key) { Insets = padding; }
    }

    public class Center : WrapperWidget
    {
        public Center(Widget child, Key key = null) : base(child, key) { }
    }

    public class Align : WrapperWidget
    {
        public Alignment Alignment { get; }
        public Align(Alignment alignment, Widget child) : base(child) { Alignment = alignment; }
    }

    public class AspectRatio : WrapperWidget
    {
        public float Ratio { get; }
        public AspectRatio(Widget child, float ratio) : base(child) { Ratio = ratio; }
    }

    public class ConstrainedBox : WrapperWidget
    {
        public LayoutConstraints Constraints { get; }
        public ConstrainedBox(LayoutConstraints constraints, Widget child) : base(child) { Constraints = constraints; }
    }

    /// <summary>Builds its child from the constraints; with no layout, the window's design size is given.</summary>
    public class LayoutBuilder : Widget, IBuilderWidget
    {
        public Func<BuildContext, LayoutConstraints, Widget> Builder { get; }
        public LayoutBuilder(Func<BuildContext, LayoutConstraints, Widget> builder) : base(null) { Builder = builder; }
        Widget IBuilderWidget.BuildChild(BuildContext context)
        {
            var size = context.Element?.Owner?.LayoutSize ?? new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            return Builder(context, new LayoutConstraints(0, size.X, 0, size.Y));
        }
    }
}

namespace Gui.Widgets.Painting
{
    public class GradientStop
    {
        public Vector4 Color { get; }
        public float Position { get; }
        public GradientStop(Vector4 color, float position) { Color = color; Position = position; }
        public GradientStop Lighten(float amount) => new(Color.Lighten(amount), Position);
        public GradientStop Darken(float amount) => new(Color.Darken(amount), Position);
    }

    public class LinearGradient : Gradient
    {
        public float Angle { get; }
        public LinearGradient(float angle, params GradientStop[] stops) : base(stops) { Angle = angle; }
    }

    public class RadialGradient : Gradient
    {
        public Vector2 Center { get; }
        public float Radius { get; }
        public RadialGradient(Vector2 center, float radius, params GradientStop[] stops) : base(stops) { Center = center; Radius = radius; }
    }

    public record BoxShadow(Vector4 Color, Vector2 Offset, float Blur, float Spread = 0, bool Inset = false);

    public class BorderSide
    {
        public float Width { get; }
        public Vector4 Color { get; }
        public BorderSide(float width, Vector4 color) { Width = width; Color = color; }
    }

    public class Border
    {
        public BorderSide Left { get; }
        public BorderSide Top { get; }
        public BorderSide Right { get; }
        public BorderSide Bottom { get; }
        private Border(BorderSide l, BorderSide t, BorderSide r, BorderSide b) { Left = l; Top = t; Right = r; Bottom = b; }
        public static Border All(float width, Vector4 color) { var s = new BorderSide(width, color); return new Border(s, s, s, s); }
        public static Border Only(BorderSide left = null, BorderSide top = null, BorderSide right = null, BorderSide bottom = null) => new(left, top, right, bottom);
    }

    /// <summary>The look of a box; only kept, never painted.</summary>
    public class BoxStyle
    {
        public Vector4 Color { get; set; }
        public Gradient Gradient { get; set; }
        public Vector4 CornerRadius { get; set; }
        public float BorderThickness { get; set; }
        public Vector4 BorderColor { get; set; }
        public Border Border { get; set; }
        public ClipBehavior ClipBehavior { get; set; }
        public BoxShadow[] BoxShadows { get; set; }
        public EdgeInsets Padding { get; set; }
        public EdgeInsets Margin { get; set; }
        public float? Width { get; set; }
        public float? Height { get; set; }
    }

    public class Opacity : WrapperWidget
    {
        public float Value { get; }
        public Opacity(float opacity, Widget child) : base(child) { Value = opacity; }
    }

    public class RepaintBoundary : WrapperWidget
    {
        public RepaintBoundary(Widget child) : base(child) { }
    }

    public class Transform : WrapperWidget
    {
        public SkiaSharp.SKMatrix Matrix { get; }
        public Alignment? Alignment { get; }
        public Transform(Widget child, SkiaSharp.SKMatrix matrix, Alignment? alignment = null) : base(child) { Matrix = matrix; Alignment = alignment; }
        public static Transform Rotate(Widget child, float angle, Alignment? alignment = null) => new(child, SkiaSharp.SKMatrix.CreateRotation(angle), alignment);
        public static Transform Scale(Widget child, float scale, Alignment? alignment = null) => new(child, SkiaSharp.SKMatrix.CreateScale(scale, scale), alignment);
        public static Transform Translate(Widget child, Vector2 offset) => new(child, SkiaSharp.SKMatrix.CreateTranslation(offset.X, offset.Y));
    }

    public static class Colors
    {
        public static readonly Vector4 Transparent = new(0, 0, 0, 0);
        public static readonly Vector4 White = new(1, 1, 1, 1);
        public static readonly Vector4 Black = new(0, 0, 0, 1);
    }
}

namespace Gui.Widgets.Basic
{
    public class Text : Widget
    {
        public string Value { get; }
        public TextStyle Style { get; }
        public Text(string text, TextStyle style = null, Key key = null) : base(key) { Value = text; Style = style; }
    }

    public class Container : WrapperWidget
    {
        public BoxStyle Style { get; }
        public Container(BoxStyle decoration = null, Widget child = null) : base(child) { Style = decoration; }
    }
}

namespace Gui.Widgets.Animations
{
    /// <summary>What the implicitly animated widgets share: how long and along which curve they ease to their value, what runs at the end, and their child.</summary>
    public abstract class ImplicitlyAnimatedWidget(TimeSpan duration, Curve curve, Action onEnd, Widget child) : WrapperWidget(child)
    {
        public TimeSpan Duration { get; } = duration;
        public Curve Curve { get; } = curve;
        public Action OnEnd { get; } = onEnd;
    }

    public class AnimatedContainer(BoxStyle style, TimeSpan duration, Curve curve = null, Action onEnd = null, Widget child = null) : ImplicitlyAnimatedWidget(duration, curve, onEnd, child)
    {
        public BoxStyle Style { get; } = style;
    }

    public class AnimatedScale(float scale, TimeSpan duration, Curve curve = null, Action onEnd = null, Alignment? alignment = null, Widget child = null) : ImplicitlyAnimatedWidget(duration, curve, onEnd, child)
    {
        public float Scale { get; } = scale;
        public Alignment? Alignment { get; } = alignment;
    }

    public class AnimatedRotation(float turns, TimeSpan duration, Curve curve = null, Action onEnd = null, Alignment? alignment = null, Widget child = null) : ImplicitlyAnimatedWidget(duration, curve, onEnd, child)
    {
        public float Turns { get; } = turns;
        public Alignment? Alignment { get; } = alignment;
    }

    public class AnimatedPadding(EdgeInsets padding, TimeSpan duration, Curve curve = null, Action onEnd = null, Widget child = null) : ImplicitlyAnimatedWidget(duration, curve, onEnd, child)
    {
        public EdgeInsets Padding { get; } = padding;
    }

    public class AnimatedSize(TimeSpan duration, Curve curve = null, Widget child = null) : ImplicitlyAnimatedWidget(duration, curve, null, child) { }

    public class AnimatedOpacity(float opacity, TimeSpan duration, Curve curve = null, Action onEnd = null, Widget child = null) : ImplicitlyAnimatedWidget(duration, curve, onEnd, child)
    {
        public float Opacity { get; } = opacity;
    }

    public class AnimatedText : Widget
    {
        public string Text { get; }
        public TextStyle Style { get; }
        public TimeSpan Duration { get; }
        public Curve Curve { get; }
        public AnimatedText(string text, TextStyle style, TimeSpan duration, Curve curve = null) : base(null)
        { Text = text; Style = style; Duration = duration; Curve = curve; }
    }
}

namespace Gui.Widgets.Events
{
    public class PointerEvent
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Delta { get; set; }
        public bool Handled { get; set; }
    }
}

namespace Gui.Widgets.Input
{
    public enum MouseCursor { Default, LinkSelect, Text, Move }

    /// <summary>Keeps the callbacks; the host's click calls OnTap.</summary>
    public class GestureDetector : Widget
    {
        public Widget Child { get; set; }
        public Action<PointerEvent> OnTap { get; set; }
        public Action<PointerEvent> OnMouseEnter { get; set; }
        public Action<PointerEvent> OnMouseLeave { get; set; }
        public Action<PointerEvent> OnPointerDown { get; set; }
        public Action<PointerEvent> OnPointerUp { get; set; }
        public Action<PointerEvent> OnTapDown { get; set; }
        public Action<PointerEvent> OnTapUp { get; set; }
        public Action<PointerEvent> OnTapCancel { get; set; }
        public Action<PointerEvent> OnPanUpdate { get; set; }
        public Action<PointerEvent> OnScroll { get; set; }

        public GestureDetector() : base(null) { }
        public GestureDetector(Widget child, Action<PointerEvent> onTap = null, Action<PointerEvent> onMouseEnter = null, Action<PointerEvent> onMouseLeave = null,
            Action<PointerEvent> onPointerDown = null, Action<PointerEvent> onPointerUp = null, Action<PointerEvent> onTapDown = null, Action<PointerEvent> onTapUp = null,
            Action<PointerEvent> onTapCancel = null, Action<PointerEvent> onPanUpdate = null, Action<PointerEvent> onScroll = null) : base(null)
        {
            Child = child; OnTap = onTap; OnMouseEnter = onMouseEnter; OnMouseLeave = onMouseLeave; OnPointerDown = onPointerDown;
            OnPointerUp = onPointerUp; OnTapDown = onTapDown; OnTapUp = onTapUp; OnTapCancel = onTapCancel; OnPanUpdate = onPanUpdate; OnScroll = onScroll;
        }

        protected internal override IEnumerable<Widget> HostChildren() => [Child];

        internal bool Clickable => OnTap != null || OnTapUp != null || OnTapDown != null;

        /// <summary>A click: the pointer goes down over the child, stays while <paramref name="held"/> runs, and comes up unless the control went away meanwhile.</summary>
        internal void Click(Func<bool> held = null)
        {
            var e = new PointerEvent();
            OnMouseEnter?.Invoke(e);
            OnPointerDown?.Invoke(e);
            OnTapDown?.Invoke(e);
            if (held != null && !held()) return;
            OnPointerUp?.Invoke(e);
            OnTapUp?.Invoke(e);
            OnTap?.Invoke(e);
        }
    }

    public class MouseRegion : WrapperWidget
    {
        public Action<PointerEvent> OnEnter { get; }
        public Action<PointerEvent> OnExit { get; }
        public Action<PointerEvent> OnHover { get; }
        public MouseCursor? Cursor { get; }
        public MouseRegion(Widget child, Action<PointerEvent> onEnter = null, Action<PointerEvent> onExit = null, Action<PointerEvent> onHover = null, MouseCursor? cursor = null) : base(child)
        { OnEnter = onEnter; OnExit = onExit; OnHover = onHover; Cursor = cursor; }
    }

    public class IgnorePointer : WrapperWidget
    {
        public bool Ignoring { get; }
        public IgnorePointer(bool ignoring, Widget child) : base(child) { Ignoring = ignoring; }
    }
}
