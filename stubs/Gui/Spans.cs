// Gui framework stand-in: rich text spans (text, embedded widgets, tap recognizers) and RichText.
using Gui.Rendering.Text;
using Gui.Widgets.Framework;
using OpenTK.Mathematics;

namespace Gui.Widgets.Spans
{
    public enum TextDecoration { None, Underline, Overline, LineThrough }
    public enum PlaceholderAlignment { Baseline, Top, Middle, Bottom }

    public class SpanStyle
    {
        public Vector4? Color { get; set; }
        public FontWeight? Weight { get; set; }
        public string FontFamily { get; set; }
        public float? FontSize { get; set; }
        public TextDecoration Decoration { get; set; }
    }

    public class TapGestureRecognizer
    {
        public Action OnTap { get; set; }
    }

    public abstract class InlineSpan
    {
        /// <summary>The span's plain text, children included.</summary>
        public abstract string PlainText { get; }
    }

    public class TextSpan : InlineSpan
    {
        public string Text { get; }
        public SpanStyle Style { get; }
        public IReadOnlyList<InlineSpan> Children { get; }
        public TapGestureRecognizer Recognizer { get; }

        public TextSpan(string text, SpanStyle style = null, IReadOnlyList<InlineSpan> children = null, TapGestureRecognizer recognizer = null)
        {
            Text = text; Style = style; Children = children ?? []; Recognizer = recognizer;
        }

        public override string PlainText => Text + string.Concat(Children.Select(c => c.PlainText));
    }

    public class WidgetSpan : InlineSpan
    {
        public Widget Child { get; }
        public PlaceholderAlignment Alignment { get; }
        public WidgetSpan(Widget child, PlaceholderAlignment alignment = PlaceholderAlignment.Baseline) { Child = child; Alignment = alignment; }
        public override string PlainText => "";
    }

    public class RichText : Widget
    {
        public InlineSpan Span { get; }
        public TextStyle Style { get; }
        public RichText(InlineSpan span, TextStyle style = null, Key key = null) : base(key) { Span = span; Style = style; }
    }
}
