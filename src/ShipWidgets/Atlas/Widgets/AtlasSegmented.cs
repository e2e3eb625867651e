/*
 * Draws a fixed-width row of selectable segments over a tray, with one highlight block whose left
 * padding is the segment width times the selected index, so AnimatedPadding slides it whenever a
 * rebuild brings a new selection. Each segment is a small stateful label that tracks its own
 * hover, plays a click sound on tap and calls back with the segment's value. The control itself
 * keeps no selection state and only moves once the owner rebuilds it with the new Selected.
 */
using System;
using System.Collections.Generic;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Sound;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// A segmented control: a row of labels on a recessed tray; the selected segment fills
/// with a gold highlight. The highlight glides between segments over 220 ms on Curves.EaseOutBack,
/// and clicking a segment plays "click" and reports its value through OnChanged.
/// </summary>
public class AtlasSegmented<T> : StatelessWidget
{
    public IReadOnlyList<(T Value, string Label)> Segments { get; }
    public T Selected { get; }
    public Action<T> OnChanged { get; }
    public float SegmentWidth { get; }
    public float Height { get; }

    public AtlasSegmented(IReadOnlyList<(T Value, string Label)> segments, T selected,
        Action<T> onChanged, float segmentWidth = 92f, float height = 28f)
    {
        Segments = segments;
        Selected = selected;
        OnChanged = onChanged;
        SegmentWidth = segmentWidth;
        Height = height;
    }

    public override Widget Build(BuildContext context)
    {
        // Any negative index is raised to 0, so the highlight then sits under the first segment.
        var index = Math.Max(0, IndexOfSelected());
        // Total width is one fixed slot per segment: three segments at the default 92 px give 276
        // px.
        var width = SegmentWidth * Segments.Count;

        var labels = new List<Widget>(Segments.Count);
        for (var i = 0; i < Segments.Count; i++)
        {
            // Deconstructing inside the loop gives each tap closure its own copy of value rather
            // than the loop variable.
            var (value, label) = Segments[i];
            labels.Add(new SegmentLabel(label, i == index, SegmentWidth, Height,
                () => { OnChanged(value); }));
        }

        // Stack order matters: the tray is drawn first, the highlight over it, and the label row
        // last so text sits on top of the highlight and the labels take the clicks.
        return new SizedBox(width, Height, child: new Stack(
            // The recessed tray
            new Container(new BoxStyle
            {
                Color = AtlasPalette.NightDeep.WithAlpha(0.6f),
                BorderColor = AtlasPalette.BurnishedGold.WithAlpha(0.35f),
                BorderThickness = 1,
                CornerRadius = new Vector4(4),
                Width = width, Height = Height
            }),
            // The moving selection highlight
            new AnimatedPadding(
                EdgeInsets.Only(SegmentWidth * index, 0f, 0f, 0f),
                TimeSpan.FromMilliseconds(220), Curves.EaseOutBack,
                child: new Container(new BoxStyle
                {
                    Gradient = AtlasUi.BrassFace(false),
                    CornerRadius = new Vector4(3),
                    Width = SegmentWidth, Height = Height,
                    BoxShadows = [new BoxShadow(
                        AtlasPalette.BurnishedGold.WithAlpha(0.3f),
                        Vector2.Zero, 6f)]
                })),
            new Row(children: labels)));
    }

    private int IndexOfSelected() => Math.Max(0, AtlasUi.IndexOf(Segments, Selected));

    private sealed class SegmentLabel : StatefulWidget
    {
        public string Label { get; }
        public bool Selected { get; }
        public float Width { get; }
        public float Height { get; }
        public Action OnTap { get; }

        public SegmentLabel(string label, bool selected, float width, float height, Action onTap)
        {
            Label = label;
            Selected = selected;
            Width = width;
            Height = height;
            OnTap = onTap;
        }

        public override State CreateState() => new SegmentLabelState();

        private sealed class SegmentLabelState : State<SegmentLabel>
        {
            /// <summary>
            /// Hover is kept per label, so only the label under the pointer rebuilds when the mouse
            /// enters or leaves.
            /// </summary>
            private bool _hovered;

            public override Widget Build(BuildContext context)
            {
                var sound = context.GetSoundPlayer();
                var style = AtlasUi.Label;
                // Selected text uses the dark ink colour to read on the gold highlight; unselected
                // text brightens from muted vellum to vellum while hovered.
                style.Color = Widget.Selected ? AtlasPalette.IronGallInk
                    : _hovered ? AtlasPalette.Vellum : AtlasPalette.VellumMuted;
                style.Weight = Widget.Selected ? FontWeight.SemiBold : FontWeight.Regular;

                return new MouseRegion(new GestureDetector(
                        new SizedBox(Widget.Width, Widget.Height,
                            // AnimatedText over a step jump: the selected segment eases into
                            // strength and the deselected one relaxes
                            child: new Center(child:
                                new AnimatedText(Widget.Label, style, AtlasUi.Fast, Curves.EaseOut))),
                        onTap: _ =>
                        {
                            // The click sound and the callback run on every tap, including a tap
                            // on the segment already selected; nothing here compares against the
                            // current value.
                            sound.Play("click", Pitch.Varied(0.95f, 0.05f), 0.15f);
                            Widget.OnTap();
                        },
                        onMouseEnter: _ => SetState(() => _hovered = true),
                        onMouseLeave: _ => SetState(() => _hovered = false)),
                    cursor: MouseCursor.LinkSelect);
            }
        }
    }
}
