// Gui framework stand-in: text fields, check boxes and buttons.
using Gui.Widgets.Framework;
using OpenTK.Mathematics;

namespace Gui.Widgets.Input
{
    public class TextEditingController : ChangeNotifier
    {
        private string _text;
        public TextEditingController(string text = "") { _text = text ?? ""; }
        /// <summary>The focus of a field given no focus node of its own; it lasts as long as the controller.</summary>
        internal FocusNode OwnFocus { get; } = new();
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
        { Controller = controller; FocusNode = focusNode ?? controller?.OwnFocus; Style = style; OnChanged = onChanged; OnSubmitted = onSubmitted; }
    }

    public class Checkbox : Widget
    {
        public bool Value { get; }
        public Action<bool> OnChanged { get; }
        public string Label { get; }
        public float Size { get; }
        public Checkbox(bool value, Action<bool> onChanged, string label = null, float size = 0) : base(null) { Value = value; OnChanged = onChanged; Label = label; Size = size; }
    }
}

namespace Gui.Widgets.Input
{
    public class DropdownItem<T>
    {
        public T Value { get; set; }
        public string Label { get; set; }
    }

    public class DropdownStyle
    {
        public float ButtonHeight { get; set; }
        public Vector4 ButtonColor { get; set; }
        public Vector4 BorderColor { get; set; }
        public float BorderThickness { get; set; }
        public float ButtonCornerRadius { get; set; }
        public Gui.Rendering.EdgeInsets ButtonPadding { get; set; }
        public float MenuMinWidth { get; set; }
        public int VisibleItemCount { get; set; }
        public float ItemSpacing { get; set; }
        public Vector4 MenuColor { get; set; }
        public float MenuCornerRadius { get; set; }
        public Gui.Rendering.EdgeInsets MenuPadding { get; set; }
        public Gui.Rendering.EdgeInsets ItemPadding { get; set; }
        public float ItemCornerRadius { get; set; }
        public Vector4 SelectionColor { get; set; }
        public Vector4 HoverColor { get; set; }
        public Gui.Rendering.Text.TextStyle TextStyle { get; set; }
        public Vector4 ChevronColor { get; set; }
        public float MenuGap { get; set; }
        public Vector4 SelectionAccentColor { get; set; }
    }

    /// <summary>A choice among items: the chosen item's label, then each other item as a button that chooses it.</summary>
    public class Dropdown<T> : StatelessWidget
    {
        public T Value { get; }
        public IReadOnlyList<DropdownItem<T>> Items { get; }
        public Action<T> OnChanged { get; }
        public float? Width { get; }
        public DropdownStyle Style { get; }
        public Dropdown(T value, IEnumerable<DropdownItem<T>> items, Action<T> onChanged, float? width = null, DropdownStyle style = null) : base(null)
        { Value = value; Items = items?.ToList() ?? []; OnChanged = onChanged; Width = width; Style = style; }

        public override Widget Build(BuildContext context)
        {
            var chosen = Items.FirstOrDefault(i => EqualityComparer<T>.Default.Equals(i.Value, Value));
            var options = Items.Where(i => i != chosen).Select(i => new GestureDetector(new Gui.Widgets.Basic.Text(i.Label), onTap: _ => OnChanged?.Invoke(i.Value)));
            return new Gui.Widgets.Layout.Column(children: [new Gui.Widgets.Basic.Text(chosen?.Label ?? ""), .. options]);
        }
    }
}
