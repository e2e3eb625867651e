/*
 * Draws a vertical plate of detents with a lever that slides to the selected order, and a column
 * of clickable order labels beside it; every position is a multiple of DetentPitch, so detent,
 * lever, marker, flash and label rows line up by index. A label tap goes through Throw, which
 * refuses when disabled or already selected, and otherwise restarts the flash controller at the
 * selected detent, plays the throw sound and calls OnChanged. The lever itself moves only when the
 * owner rebuilds with a new Selected, at which point AnimatedPadding eases it over 240 ms.
 */
using System;
using System.Collections.Generic;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Overlay;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// The brass order telegraph: a plate with one detent per order and a lever that glides
/// to the selected detent, with the order labels beside it. Clicking another order's
/// label plays "ui_toggle", fires an engage flash behind the lever and reports the order
/// through OnChanged; clicking the current order or a disabled telegraph plays
/// "ui_error". A disabled telegraph shows its reason in a tooltip.
/// </summary>
public class AtlasTelegraph<T> : StatefulWidget
{
    /// <summary>
    /// Detent pitch in pixels.
    /// </summary>
    private const float DetentPitch = 44f;

    /// <summary>
    /// The engage flash's duration, forwarded from rest on each commit.
    /// </summary>
    private static readonly TimeSpan FlashStep = TimeSpan.FromMilliseconds(220);

    public IReadOnlyList<(T Value, string Label)> Orders { get; }
    public T Selected { get; }
    public Action<T> OnChanged { get; }
    public bool Enabled { get; }

    /// <summary>
    /// Why the detents are dead (the tooltip text); null = no tooltip.
    /// </summary>
    public string? DisabledReason { get; }

    public AtlasTelegraph(IReadOnlyList<(T Value, string Label)> orders, T selected,
        Action<T> onChanged, bool enabled = true, string? disabledReason = null)
    {
        Orders = orders;
        Selected = selected;
        OnChanged = onChanged;
        Enabled = enabled;
        DisabledReason = disabledReason;
    }

    public override State CreateState() => new AtlasTelegraphState();

    private sealed class AtlasTelegraphState : State<AtlasTelegraph<T>>
    {
        private bool _hovered;
        private AnimationController? _flash;
        /// <summary>
        /// Detent index the flash is drawn on, captured in Throw before OnChanged so it is the
        /// order that was selected when the label was clicked.
        /// </summary>
        private int _flashPos;

        public override void InitState()
        {
            base.InitState();
            _flash = new AnimationController(FlashStep, Element.Owner.GetTickerProvider());
        }

        public override void Dispose()
        {
            _flash!.Dispose();
            base.Dispose();
        }

        public override Widget Build(BuildContext context)
        {
            var index = IndexOfSelected();
            var disabled = !Widget.Enabled;

            // Children are added back to front: track, detent slots, flash, lever, then the
            // selected-detent marker, which draws over the lever.
            var detents = new List<Widget>();
            // The track channel recessed into the plate, then one detent slot per order.
            detents.Add(new Positioned(30, 12, bottom: 12, width: 12,
                child: new Container(new BoxStyle { Color = AtlasPalette.NightDeep,
                    Border = Border.All(1f, AtlasPalette.BurnishedGold.WithAlpha(0.3f)),
                    CornerRadius = new Vector4(6) })));
            // Detent i sits at 20 + i * 44 px, so with three orders the slots are at 20, 64 and
            // 108 px, inside a plate 12 + 3 * 44 = 144 px tall.
            for (var i = 0; i < Widget.Orders.Count; i++)
                detents.Add(new Positioned(left: 22, top: 20 + i * DetentPitch, width: 28, height: 2,
                    child: new Container(new BoxStyle
                    {
                        Color = disabled
                            ? AtlasPalette.BurnishedGold.WithAlpha(0.25f)
                            : AtlasPalette.BurnishedGold.WithAlpha(0.45f)
                    })));

            // The engage flash behind the lever, fading out while the flash runs.
            detents.Add(new AnimatedBuilder(_flash!, _ =>
            {
                var t = (float)_flash!.Value;
                // At rest, before a throw or after the run ends, the flash collapses to an empty
                // box so nothing is drawn.
                if (t <= 0f || t >= 1f) // resting as a SizedBox
                    return new SizedBox(0f, 0f);
                // The 6 px flash starts 2 px above the detent line and so straddles it; its alpha
                // falls as (1 - t) * 0.8, e.g. 0.6 at t = 0.25.
                return new Positioned(left: 20, top: 18 + _flashPos * DetentPitch,
                    width: 32, height: 6,
                    child: new Container(new BoxStyle
                    {
                        Color = AtlasPalette.GoldBright.WithAlpha((1 - t) * 0.8f),
                        CornerRadius = new Vector4(3),
                        BoxShadows = [new BoxShadow(AtlasPalette.GoldBright.WithAlpha((1 - t) * 0.6f),
                            Vector2.Zero, 6f)]
                    }));
            }));
            // The lever: slow easing over the track.
            detents.Add(new AnimatedPadding(EdgeInsets.Only(0, 13 + index * DetentPitch, 0, 0), TimeSpan.FromMilliseconds(240), Curves.EaseOutBack,
                child: new SizedBox(72, 26, child: new Stack(
                    // The lever's boss cheek and its handle.
                    new Positioned(left: 31, top: 9, width: 10, height: 17, child: new Container(new BoxStyle
                    {
                        Gradient = new LinearGradient(0f, [
                            new GradientStop(AtlasPalette.GoldDeep, 0f),
                            new GradientStop(AtlasPalette.IronGallInk.WithAlpha(0.8f), 1f)
                        ]),
                        CornerRadius = new Vector4(2)
                    })),
                    new Positioned(left: 22, top: 0, width: 28, height: 12, child: new Container(new BoxStyle
                    {
                        Gradient = disabled ? AtlasUi.PanelFace(false) : AtlasUi.BrassFace(_hovered),
                        Border = Border.All(1f, AtlasPalette.GoldDeep),
                        CornerRadius = new Vector4(3),
                        BoxShadows = AtlasUi.RestShadow
                    }))))));
            // The marker is wider than a plain detent slot (36 px from left 18 against 28 px from
            // 22), so it overhangs the slot by 4 px on both sides at the selected index.
            detents.Add(new Positioned(left: 18, top: 20 + index * DetentPitch, width: 36, height: 2,
                child: new Container(new BoxStyle
                {
                    Color = disabled ? AtlasPalette.BurnishedGold.WithAlpha(0.25f) : AtlasPalette.GoldBright
                })));

            var labels = new List<Widget>(Widget.Orders.Count);
            for (var i = 0; i < Widget.Orders.Count; i++)
            {
                // A disabled telegraph drops the link cursor but keeps the tap handler, so clicks
                // still reach Throw and sound the refusal.
                var order = Widget.Orders[i];
                var current = i == index;
                // Each label row is 44 px tall, so the rows step in the same pitch as the detents.
                labels.Add(new SizedBox(height: DetentPitch, child:
                    new MouseRegion(
                        new GestureDetector(
                            new Align(Alignment.CenterLeft, new Text(order.Label,
                                AtlasUi.Label with
                                {
                                    FontSize = current ? 15 : 14,
                                    Weight = current ? FontWeight.SemiBold : FontWeight.Regular,
                                    Color = disabled ? AtlasPalette.VellumMuted
                                        : current ? AtlasPalette.GoldBright : AtlasPalette.VellumMuted
                                })),
                            onTap: _ => Throw(order.Value)),
                        cursor: disabled ? null : MouseCursor.LinkSelect)));
            }

            // Hover is tracked over the whole plate and label block and only lightens the plate
            // and lever faces while enabled.
            Widget body = new MouseRegion(
                new Row(12, children:
                [
                    // The plate
                    new Container(new BoxStyle { Gradient = AtlasUi.PanelFace(_hovered && !disabled),
                        Border = Border.All(1f, AtlasPalette.BurnishedGold.WithAlpha(disabled ? 0.25f : 0.5f)),
                        CornerRadius = new Vector4(6), BoxShadows = AtlasUi.RestShadow }, new SizedBox(72, 12 + Widget.Orders.Count * DetentPitch, new Stack(detents))),
                    new Column(children: labels)
                ]),
                onEnter: _ => SetState(() => _hovered = true),
                onExit: _ => SetState(() => _hovered = false));
            // An enabled telegraph, or a disabled one with a null DisabledReason, returns the body
            // without a tooltip.
            if (disabled)
            {
                // A disabled telegraph explains why in a tooltip, when there is a reason to give.
                if (Widget.DisabledReason is { } reason)
                    body = new Tooltip(body, new Text(reason, AtlasUi.Caption));
            }
            return body;
        }

        private void Throw(T value)
        {
            // Checks run in this order: disabled first (louder error, 0.25), then an
            // already-selected order (quieter, 0.15); either way the flash, toggle sound and
            // OnChanged are skipped.
            if (!Widget.Enabled)
            {
                AtlasSounds.Play("ui_error", 0.25f); // denied, mechanism holds
                return;
            }
            if (EqualityComparer<T>.Default.Equals(value, Widget.Selected))
            {
                AtlasSounds.Play("ui_error", 0.15f); // already on that order
                return;
            }
            _flashPos = IndexOfSelected(); // the socket the engage flash lands on
            // Forward from 0 restarts the flash even if a previous one is still running, so quick
            // successive throws each show a full fade.
            _flash!.Forward(0); // the behind-the-lever engage burst
            AtlasSounds.Play("ui_toggle", 0.2f); // the lever throw
            // OnChanged runs last, after the flash and sound are started; the lever does not move
            // until the owner passes the new Selected back in.
            Widget.OnChanged(value);
        }

        /// <summary>
        /// Any negative index from AtlasUi.IndexOf is raised to 0, so an unknown selection parks
        /// the lever on the first detent.
        /// </summary>
        private int IndexOfSelected() => Math.Max(0, AtlasUi.IndexOf(Widget.Orders, Widget.Selected));
    }
}
