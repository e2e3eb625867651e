// Gui framework stand-in: text fields, check boxes and buttons.
using Gui.Widgets.Framework;
using OpenTK.Mathematics;

namespace Gui.Widgets.Input
{
    public class TextEditingController : ChangeNotifier
    {
        private string _text;
        public TextEditingController(string text = "") { _text = text ?? ""; }
        public string Text
        {
            get => _text;
            set { value ??= ""; if (value == _text) return; _text = value; NotifyListeners(); }
        }
        public void Clear() => Text = "";
    }

    public class FocusNode : ChangeNotifier
    {
        public bool HasFocus { get; private set; }
        public void RequestFocus() { if (HasFocus) return; HasFocus = true; NotifyListeners(); }
        public void Unfocus() { if (!HasFocus) return; HasFocus = false; NotifyListeners(); }
    }

    /// <summary>Keeps one text field of a window focused at a time.</summary>
    public class FocusManager
    {
        private FocusNode _focused;
        public void RequestFocus(FocusNode node)
        {
            if (_focused != node) _focused?.Unfocus();
            _focused = node;
            node?.RequestFocus();
        }
    }

    public class TextFieldStyle
    {
        public Gui.Rendering.Text.TextStyle TextStyle { get; set; }
        public Vector4 CursorColor { get; set; }
        public Vector4 SelectionColor { get; set; }
        public Gui.Widgets.Painting.BoxStyle BoxStyle { get; set; }
        public float Height { get; set; }
        public Vector4 FillColor { get; set; }
        public Vector4 HoverFillColor { get; set; }
        public Vector4 FocusFillColor { get; set; }
        public Vector4 CornerRadius { get; set; }
        public Vector4 BorderColor { get; set; }
        public Vector4 HoverBorderColor { get; set; }
        public Vector4 FocusBorderColor { get; set; }
    }

    public class TextField : Widget
    {
        public TextEditingController Controller { get; }
        public FocusNode FocusNode { get; }
        public TextFieldStyle Style { get; }
        public Action<string> OnChanged { get; }
        public Action<string> OnSubmitted { get; }
        public TextField(TextEditingController controller, FocusNode focusNode = null, TextFieldStyle style = null, Action<string> onSubmitted = null, Action<string> onChanged = null) : base(null)
        { Controller = controller; FocusNode = focusNode; Style = style; OnChanged = onChanged; OnSubmitted = onSubmitted; }
    }

    public class Checkbox : Widget
    {
        public bool Value { get; }
        public Action<bool> OnChanged { get; }
        public string Label { get; }
        public Checkbox(bool value, Action<bool> onChanged, string label = null) : base(null) { Value = value; OnChanged = onChanged; Label = label; }
    }
}
