/*
 * Renders a settings row made of a small brass box, which shows an ink check mark when set,
 * followed by a wrapping label. The state keeps only a hover flag, and the checked value always
 * comes from the widget. A click therefore only calls the owner's callback, and the box changes
 * once the owner rebuilds it with the new value. Disabled rows are drawn muted and get no pointer
 * handling.
 */
using System;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using TextStyle = Gui.Rendering.Text.TextStyle;
using WidgetContainer = Gui.Widgets.Basic.Container;

namespace belvarex.ShipWidgets.Atlas.Widgets
{
    /// An Atlas settings toggle: a square brass check box with its label beside it
    /// (whole row hit-testable).
    public class AtlasCheckbox : StatefulWidget
    {
        public AtlasCheckbox(bool value, string label, bool enabled, Action onToggle)
        {
            Value = value;
            Label = label;
            Enabled = enabled;
            OnToggle = onToggle;
        }

        public bool Value { get; }

        public string Label { get; }

        public bool Enabled { get; }

        public Action OnToggle { get; }

        public override State CreateState()
        {
            return new AtlasCheckboxState();
        }

        private class AtlasCheckboxState : State<AtlasCheckbox>
        {
            private bool _hovered;

            public override Widget Build(BuildContext context)
            {
                bool enabled = Widget.Enabled;
                // Hover counts only while the row is enabled, so a hover flag left set from before
                // the row was disabled never brightens it.
                bool hovered = enabled && _hovered;
                var labelColor = enabled ? AtlasPalette.BurnishedGold : AtlasPalette.VellumMuted;
                // Checked boxes get the brass face, with a hover variant, and the check icon;
                // unchecked boxes show the faded face over NightDeep and no icon.
                // AnimatedContainer eases between these styles over AtlasUi.Fast.
                var box = new Gui.Widgets.Animations.AnimatedContainer(
                    new BoxStyle
                    {
                        Width = 16,
                        Height = 16,
                        BorderColor = labelColor.WithAlpha(hovered ? 1f : 0.7f),
                        BorderThickness = 1.5f,
                        CornerRadius = new Vector4(2f),
                        // The cached brass plate; the ink check mark sits flat on it.
                        Gradient = Widget.Value ? AtlasUi.BrassFace(hovered) : AtlasUi.BrassFaceFaded(),
                        Color = Widget.Value ? default : AtlasPalette.NightDeep
                    },
                    AtlasUi.Fast, Curves.EaseOut, null,
                    Widget.Value
                        ? new Center(new Icon("gui", "textures/icons/check-circle.svg", 11, AtlasPalette.IronGallInk))
                        : null);
                // When enabled, the label is bright while the row is hovered or checked and muted
                // otherwise. It wraps over as many lines as needed inside the row width left by
                // the box.
                var label = new Expanded(
                    new AnimatedText(Widget.Label, AtlasUi.Label with
                    {
                        Color = !enabled
                            ? AtlasPalette.VellumMuted
                            : hovered || Widget.Value
                                ? AtlasPalette.Vellum
                                : AtlasPalette.VellumMuted,
                        SoftWrap = true,
                        MaxLines = 0, // unlimited
                        Overflow = TextOverflow.Visible
                    }, AtlasUi.Fast, Curves.EaseOut));
                var row = new Row(8f, MainAxisAlignment.Start, CrossAxisAlignment.Center,
                    MainAxisSize.Max, [box, label]);
                // A disabled row is returned without the mouse region and gesture detector, so it
                // neither toggles, plays a sound nor tracks hover.
                if (!enabled)
                    return row;
                context.GetSoundPlayer();
                // The whole padded row is the hit area, so clicking the label toggles just as
                // clicking the box does.
                return new MouseRegion(
                    new GestureDetector(
                        new Padding(EdgeInsets.Symmetric(4f, 0f), row),
                        _ =>
                        {
                            AtlasSounds.Play("ui_toggle", 0.22f);
                            // OnToggle is called without a null check, so an enabled checkbox must
                            // be given a callback.
                            Widget.OnToggle();
                        },
                        _ => SetState(() => _hovered = true),
                        _ => SetState(() => _hovered = false)),
                    cursor: MouseCursor.LinkSelect);
            }
        }
    }
}
