/*
 * Renders a brass-plate button whose state tracks hover and press and rebuilds on each change. The
 * combined "lit" flag and the pressed flag drive the face gradient, shadow, inner hair-line
 * opacity, text glow and an animated scale. The disabled path wraps a flat DeadPlate in
 * AtlasUi.DisabledAction; DeadPlate goes through the same Content and Engraved path with the dead
 * flag set. Plate reads its max width through a LayoutBuilder so PlateChildren can drop the rivets
 * and hair-line on narrow plates. Every face goes through Face, where an AnimatedContainer eases
 * style changes over AtlasUi.Medium.
 */
using System;
using System.Collections.Generic;
using Gui.Core.Framework;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Graphics;
using OpenTK.Mathematics;
using Align = Gui.Widgets.Layout.Alignment;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>The generous primary action token. A brass-face plate with riveted ends,
/// an engraved title, an optional icon and an optional right-aligned trailing note — the trailing note is
/// what lets it stand in for list rows ("AULD ACRE · BULK GRAIN") without growing its own widget.</summary>
public class AtlasBrassPlate : StatefulWidget
{
    public string Label { get; }
    public Action OnTap { get; }
    public bool Enabled { get; }
    public Widget? Icon { get; }
    public string? Trailing { get; }
    public string? DisabledReason { get; }

    public AtlasBrassPlate(string label, Action onTap, bool enabled = true, string? disabledReason = null,
        Widget? icon = null, string? trailing = null) : base(null)
    {
        Label = label;
        OnTap = onTap;
        Enabled = enabled;
        DisabledReason = disabledReason;
        Icon = icon;
        Trailing  = trailing;
    }

    public override State CreateState() => new AtlasBrassPlateState();

    private class AtlasBrassPlateState : State<AtlasBrassPlate>
    {
        /// <summary>
        /// Hover and press are tracked separately; leaving the region clears both, so a press
        /// dragged off the plate does not stay stuck down.
        /// </summary>
        private bool _hovered, _pressed;

        public override Widget Build(BuildContext context)
        {
            // Computed before the Enabled check but used only on the enabled path; the disabled
            // plate always passes lit and down as false.
            bool lit = _hovered || _pressed;
            if (!Widget.Enabled)
                return AtlasUi.DisabledAction(DeadPlate(), Widget.DisabledReason);

            // A tap plays the click sound at volume 0.25, then calls OnTap; the other callbacks
            // only flip hover and press. Scale is 0.97 while pressed, 1.02 while only hovered and
            // 1 at rest, and press wins over hover.
            return new MouseRegion(
                new GestureDetector(
                    new AnimatedScale(_pressed ? 0.97f : (lit ? 1.02f : 1f), AtlasUi.Fast, Curves.EaseOut,
                        null, Alignment.Center, Plate(lit, _pressed)),
                    _ => { AtlasSounds.Play("ui_button_click", 0.25f); Widget.OnTap(); },
                    _ => SetState(() => _hovered = true),
                    _ => SetState(() => { _hovered = false; _pressed = false; }),
                    _ => SetState(() => _pressed = true),
                    _ => SetState(() => _pressed = false)),
                null, null, null, MouseCursor.LinkSelect);
        }

        /// <summary>Plate chrome: brass face that brightens when lit, a gold stroke, and a shadow that
        /// follows rest, hover and press.</summary>
        private Widget Plate(bool lit, bool down)
        {
            // Only the LayoutBuilder exposes the incoming constraints, which PlateChildren needs
            // for its width check.
            return new LayoutBuilder((_, constraints) => Face(new BoxStyle
                {
                    Gradient = AtlasUi.BrassFace(lit || down),
                    Border = Border.All(1f, AtlasPalette.GoldDeep),
                    CornerRadius = new Vector4(3f),
                    ClipBehavior = ClipBehavior.AntiAlias,
                    BoxShadows = down ? AtlasUi.PressedShadow : (lit ? AtlasUi.HoverShadow : AtlasUi.RestShadow),
                },
                PlateChildren(Widget.Label, lit, down, constraints.MaxWidth)));
        }

        /// <summary>Plate contents — rivets and a hair-line drawn INSIDE the plate, not overhanging it; both
        /// are left out when the plate is narrower than 16.</summary>
        private List<Widget> PlateChildren(string label, bool lit, bool down, float? maxWidth)
        {
            var children = new List<Widget>();
            // An unbounded width (null) counts as wide enough, while a max width of 12 leaves only
            // the content.
            if (maxWidth == null || maxWidth.Value >= 16f)
            {
                // The hair-line is inset 3 on every side and brightens from 0.18 to 0.3 alpha when
                // lit.
                children.Add(new Positioned(3f, 3f, 3f, 3f, null, null, new Container(new BoxStyle
                {
                    Border = Border.All(1f, AtlasPalette.FreshVellum.WithAlpha(lit ? 0.3f : 0.18f)),
                    CornerRadius = new Vector4(2f),
                })));
                children.Add(Rivet(left: true));
                children.Add(Rivet(left: false));
            }
            // Content is added last, after the rivets and hair-line.
            children.Add(Content(label, lit, down, dead: false));
            return children;
        }

        /// <summary>CONTENT — engraved label, optional icon, optional trailing note, padded inside the plate.</summary>
        private Widget Content(string label, bool lit, bool down, bool dead)
        {
            // Parts come in the order label, icon, trailing note; a lone label skips the Row
            // entirely.
            var parts = new List<Widget> { Engraved(label, lit, down, dead) };
            if (Widget.Icon is not null)
                parts.Add(Widget.Icon);
            if (Widget.Trailing != null)
                parts.Add(Engraved(Widget.Trailing, lit, down, dead));
            Widget body = parts.Count == 1
                ? parts[0]
                : new Row(4f, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Min, parts);
            return new Padding(EdgeInsets.Symmetric(12f, 32f), body);
        }

        /// <summary>Engraved-on-brass text: ink with a gold glow that follows hover and press; disabled text
        /// is muted and carries no glow.</summary>
        private static Widget Engraved(string text, bool lit, bool down, bool dead)
        {
            // The label and the trailing note are both uppercased here, whatever case the caller
            // gave.
            string inked = text.ToUpperInvariant();
            if (dead)
                return new Text(inked, AtlasUi.Label with
                {
                    FontSize = 19f,
                    Weight = FontWeight.Bold,
                    Color = AtlasPalette.VellumMuted,
                });
            return new Text(inked, AtlasUi.Label with
            {
                FontSize = 19f,
                Weight = FontWeight.Bold,
                Color = AtlasPalette.IronGallInk,
                GlowWidth = 0.05f,
                GlowColor = AtlasPalette.GoldBright.WithAlpha(down ? 0.2f : (lit ? 0.55f : 0.4f)),
            });
        }

        /// <summary>The honest disabled plate: flat, desaturated, stroke only (no face gradient — a faint
        /// brass wash is a value lie on a plate that cannot be pressed).</summary>
        private Widget DeadPlate() => Face(new BoxStyle
            {
                Color = AtlasPalette.Panel,
                Border = Border.All(1f, AtlasPalette.VellumMuted.WithAlpha(0.5f)),
                CornerRadius = new Vector4(3f),
                ClipBehavior = ClipBehavior.AntiAlias,
            },
            new List<Widget> { Content(Widget.Label, lit: false, down: false, dead: true) });

        private static Widget Face(BoxStyle style, List<Widget> children)
        {
            // The RepaintBoundary wraps the animated face so its repaints are kept apart from
            // surrounding widgets.
            return new RepaintBoundary(new AnimatedContainer(style, AtlasUi.Medium, Curves.EaseOutCubic, null,
                    new Gui.Widgets.Layout.Stack(children)));
        }

        /// <summary>A brass rivet, vertically centred 8 in from the left or right end of the plate.</summary>
        private static Widget Rivet(bool left)
        {
            // Top and bottom are both pinned at 0 and the dot is centred, which keeps it
            // vertically centred; only one horizontal side is set, 8 from that end.
            return new Positioned(left ? 8f : null, 0f, left ? null : 8f, 0f, 6f, null,
                new Gui.Widgets.Layout.Center(new Container(new BoxStyle
                {
                    Width = 6f,
                    Height = 6f,
                    Gradient = RivetFace,
                    Border = Border.All(1f, AtlasPalette.IronGallInk.WithAlpha(0.55f)),
                    CornerRadius = new Vector4(3f),
                })));
        }

        /// <summary>
        /// Rivets shade from bright to deep gold at 90°, matching the direction of the plate's gold
        /// stroke colour.
        /// </summary>
        private static readonly LinearGradient RivetFace = new LinearGradient(90f, new[]
        {
            new GradientStop(AtlasPalette.GoldBright, 0f), new GradientStop(AtlasPalette.GoldDeep, 1f),
        });
    }
}
