/*
 * Draws one upgrade node of the shipyard tree as a stack of layers, and adds a hover pointer and a
 * buy button when the node can be bought. The state keeps three animation controllers, each of
 * which calls SetState on every tick so Build repaints. The breathing controller lives as long as
 * the state. The glint controller is created for each purchase and dropped when it completes, and
 * the wave controller exists only while an eligible disk is under the cursor. UpdateWidget and the
 * hover callbacks keep these controllers in step with the Interactive flag, and Build reads their
 * curved values to size and fade the layers.
 */
using System;
using System.Collections.Generic;
using Gui.Core.Painting;
using Gui.Rendering;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Events;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Overlay;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using SkiaSharp;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// A shipyard node disk: a sculpted medallion (<see cref="ShipyardMedallion"/>, or a plain
/// disc for the circle), a signal-red ring for a missing prerequisite, a gold glow on a bought
/// disk, a breathing gold halo on a buyable disk with radar waves while it is under the cursor,
/// and a one-shot glint sweep when a purchase lands. The hover scale and aura are keyed off
/// <see cref="Interactive" />, so the same button reads as clear vs dimmed.
/// </summary>
internal class ShipyardNodeWidgetState : State<ShipyardNodeWidget>
{
    /// <summary>
    /// Set and cleared only by the MouseRegion enter and exit callbacks in Build, and read by Build
    /// and UpdateWidget.
    /// </summary>
    private bool _hovered;
    /// <summary>
    /// Created in InitState and never replaced, so Build and Dispose can dereference it with the
    /// null-forgiving operator.
    /// </summary>
    private AnimationController? _breath;
    private CurvedAnimation? _curved;
    /// <summary>
    /// Non-null only between TriggerGlint and the completion of its sweep; Build treats a null
    /// _glintCurved as "no glint running".
    /// </summary>
    private AnimationController? _glint;
    private CurvedAnimation? _glintCurved;
    /// <summary>
    /// Null whenever no hover wave is running, which StartWave relies on so that it never stacks a
    /// second controller.
    /// </summary>
    private AnimationController? _wave;

    /// <summary>Eligible for the buy button: an available, affordable, unbought disk the player may buy.</summary>
    private bool Interactive
    {
        get
        {
            ShipyardNodeWidget? w = Widget;
            // Every one of these flags must agree before the disk gets the halo, the buy button,
            // the link cursor and the stronger hover scale. A disk that is available but not
            // affordable still reads as dimmed.
            return w is not null && w.Available && w.Affordable && !w.SpecLocked && !w.Bought && !w.ReadOnly;
        }
    }

    public override void InitState()
    {
        base.InitState();
        _breath = new AnimationController(ShipyardNodeWidget.BreathDuration, Element.Owner.GetTickerProvider());
        _curved = new CurvedAnimation(_breath, Curves.EaseInOut);
        // Turns the one-way controller into a ping-pong between 0 and 1, but only while the disk
        // is eligible. Once it is not, the next end status is ignored and the animation comes to
        // rest there.
        _breath.OnStatusChanged += status =>
        {
            if (!Interactive)
            {
                return;
            }

            if (status == AnimationStatus.Completed)
            {
                _breath.Reverse();
            }
            else if (status == AnimationStatus.Dismissed)
            {
                _breath.Forward();
            }
        };
        // An empty SetState is enough, because Build reads _curved.Value directly on each rebuild.
        _breath.OnValueChanged += _ => SetState(() => { });
        if (Interactive)
        {
            _breath.Forward();
        }
    }

    public override void Dispose()
    {
        _breath!.Dispose();
        _glint?.Dispose();
        _wave?.Dispose();
        base.Dispose();
    }

    public override void UpdateWidget(ShipyardNodeWidget oldWidget)
    {
        base.UpdateWidget(oldWidget);
        // Eligibility can change with any new widget configuration, such as a purchase landing or
        // the currency running out, so breathing is re-checked before the hover wave.
        SyncBreath();
        if (!Interactive)
        {
            StopWave(); // just became bought / locked / unbuyable - drop the wave if it was up
        }
        else if (_hovered)
        {
            StartWave(); // became buyable mid-hover - the pointer hasn't moved, restart the wave
        }
    }

    /// <summary>
    /// Keep the breathing ring transport in step with eligibility: stop it once the disk can't be
    /// bought, start it again once it can.
    /// </summary>
    private void SyncBreath()
    {
        // The IsAnimating checks keep an already-running breath from restarting at its start and
        // keep a stopped one from being stopped again.
        if (!Interactive && _breath!.IsAnimating)
        {
            _breath.Stop();
        }
        else if (Interactive && !_breath!.IsAnimating)
        {
            _breath.Forward();
        }
    }

    /// <summary>
    /// Fire a one-shot glint sweep over the card - a purchase just landed. Stored so the
    /// transport ticks it, and dropped again once the sweep completes.
    /// </summary>
    private void TriggerGlint()
    {
        // A second purchase before the first sweep ends throws away the old controller, so only
        // one sweep ever plays, and it starts again from 0.
        _glint?.Dispose();
        _glint = new AnimationController(ShipyardNodeWidget.GlintDuration, Element.Owner.GetTickerProvider());
        _glintCurved = new CurvedAnimation(_glint, Curves.EaseOut);
        _glint.OnValueChanged += _ => SetState(() => { });
        // Clearing both fields on completion is what removes the glint layer from the next Build.
        _glint.OnStatusChanged += status =>
        {
            if (status == AnimationStatus.Completed)
            {
                _glint?.Dispose();
                _glint = null;
                _glintCurved = null;
            }
        };
        _glint.Forward();
    }

    /// <summary>Start the hover halo repeating - two rings out of phase, so one is always mid-bloom.</summary>
    private void StartWave()
    {
        // Hover enter and UpdateWidget can both call this while the wave is already up, so an
        // existing controller is kept as it is.
        if (_wave is not null)
        {
            return;
        }

        _wave = new AnimationController(ShipyardNodeWidget.WaveDuration, Element.Owner.GetTickerProvider());
        _wave.OnStatusChanged += status =>
        {
            if (status == AnimationStatus.Completed)
            {
                // Restarting from 0 on every completion makes the wave loop until StopWave
                // disposes it.
                _wave?.Forward(0);
            }
        };
        _wave.OnValueChanged += _ => SetState(() => { });
        _wave.Forward();
    }

    private void StopWave()
    {
        _wave?.Dispose();
        _wave = null;
    }

    /// <summary>A haloing sprite of the disk's own shape - vector for the sculpted shapes, PNG for the circle.</summary>
    private static Widget Halo(MedallionShape shape, float size, Vector4 color, float diameter) => shape == MedallionShape.Circle
        ? new Image(
            "belvarex",
            "textures/ship_trading/tree/halo_ring.png",
            BoxFit.Contain,
            null,
            size,
            size,
            color,
            SKBlendMode.Modulate)
        : new ShipyardRing(shape, size, color, ShipyardNodeWidget.HaloThickness, diameter * ShipyardNodeWidget.HaloBlurFactor);

    public override Widget Build(BuildContext ctx)
    {
        // Breath runs from 0 to 1 through an ease-in-out curve; the glint reads 0 when no sweep is
        // active.
        float breath = (float)_curved!.Value;
        float glint = _glintCurved is null ? 0f : (float)_glintCurved.Value;
        float diameter = ShipyardNodeWidget.GetDiameter(Widget.Node);
        MedallionShape shape = ShipyardNodeWidget.GetShape(Widget.Node);
        // Worked example: for a hovered buyable disk of diameter 60, the scale is 1.09, so the
        // disk grows to about 65.4. A hovered disk that cannot be bought grows only to 61.8.
        float hoverScale = _hovered ? (Interactive ? ShipyardNodeWidget.HoverScaleInteractive : ShipyardNodeWidget.HoverScaleLocked) : 1f;
        List<Widget> rings = new List<Widget>();
        bool done = Widget.Bought;
        // A bought disk gets a thicker rim and a lighter inner shadow (alpha 0.35 instead of 0.8).
        float rimStroke = done ? ShipyardNodeWidget.RimThicknessBought : ShipyardNodeWidget.RimThickness;
        rings.Add(
            new Center(
                shape != MedallionShape.Circle
                    ? new ShipyardMedallion(
                        shape,
                        diameter,
                        ShipyardNodeWidget.ResolveFace(Widget),
                        ShipyardNodeWidget.ResolveRimColor(Widget),
                        rimStroke,
                        AtlasPalette.NightDeep.WithAlpha(done ? 0.35f : 0.8f),
                        Widget.Specialization)
                    : new Container(new BoxStyle
                    {
                        Width = diameter,
                        Height = diameter,
                        Gradient = ShipyardNodeWidget.ResolveFace(Widget),
                        CornerRadius = new Vector4(diameter * 0.5f),
                        BorderThickness = rimStroke,
                        BorderColor = ShipyardNodeWidget.ResolveRimColor(Widget),
                        BoxShadows = new[] { new BoxShadow(AtlasPalette.NightDeep.WithAlpha(done ? 0.35f : 0.8f), Vector2.Zero, diameter * ShipyardNodeWidget.PlateRecessFactor, 0f, true) }
                    })));
        if (Widget.MissingPrereq)
        {
            // The red ring is 24% wider than the disk, so it sits outside the rim instead of
            // covering it.
            float ringDiameter = diameter * ShipyardNodeWidget.MissingRingFactor;
            rings.Add(
                new Center(
                    shape != MedallionShape.Circle
                        ? new ShipyardRing(shape, ringDiameter, AtlasPalette.SignalRed.WithAlpha(0.9f), ShipyardNodeWidget.MissingRingThickness, 0f)
                        : new Container(new BoxStyle
                        {
                            Width = ringDiameter,
                            Height = ringDiameter,
                            CornerRadius = new Vector4(ringDiameter * 0.5f),
                            BorderThickness = ShipyardNodeWidget.MissingRingThickness,
                            BorderColor = AtlasPalette.SignalRed.WithAlpha(0.9f),
                            BoxShadows = new[] { new BoxShadow(AtlasPalette.SignalRed.WithAlpha(0.45f), Vector2.Zero, diameter * 0.2f) }
                        })));
        }

        // The resonance ring: a hairline echo of the disk's shape.
        rings.Add(new Center(new ShipyardRing(shape, diameter * ShipyardNodeWidget.InnerRimDiameterFactor, ShipyardNodeWidget.ResolveInnerRimColor(Widget), ShipyardNodeWidget.InnerRimThickness, 0f)));
        float iconSize = diameter * ShipyardNodeWidget.IconDiameterFactor;
        rings.Add(
            new Center(
                new Image(
                    "belvarex",
                    "textures/ship_trading/tree/" + ShipyardNodeWidget.ResolveIconPath(Widget),
                    BoxFit.Contain,
                    null,
                    iconSize,
                    iconSize,
                    ShipyardNodeWidget.ResolveIconTint(Widget),
                    SKBlendMode.Modulate)));
        if (Widget.Bought)
        {
            // Inserted at the front of the list, ahead of the medallion that was added first, so
            // the gold glow sits under the face instead of over it.
            rings.Insert(0, new Center(new Container(new BoxStyle { Width = diameter * ShipyardNodeWidget.GlowDiameterFactor, Height = diameter * ShipyardNodeWidget.GlowDiameterFactor, CornerRadius = new Vector4(diameter * 0.45f), BoxShadows = new[] { new BoxShadow(AtlasPalette.BurnishedGold.WithAlpha(ShipyardNodeWidget.BoughtGlowAlpha), Vector2.Zero, diameter * ShipyardNodeWidget.BoughtGlowBlurFactor) } })));
        }

        if (_hovered)
        {
            Vector4 hover = Interactive ? AtlasPalette.BurnishedGold.WithAlpha(ShipyardNodeWidget.GlowAlphaInteractive) : AtlasPalette.VellumMuted.WithAlpha(ShipyardNodeWidget.GlowAlphaLocked);
            // Inserted after the bought glow, also at index 0, so the hover glow ends up first of
            // all.
            rings.Insert(0, new Center(new Container(new BoxStyle { Width = diameter * ShipyardNodeWidget.GlowDiameterFactor, Height = diameter * ShipyardNodeWidget.GlowDiameterFactor, CornerRadius = new Vector4(diameter * 0.45f), BoxShadows = new[] { new BoxShadow(hover, Vector2.Zero, diameter * ShipyardNodeWidget.GlowBlurFactor) } })));
        }

        if (Interactive)
        {
            float haloSize = diameter * ShipyardNodeWidget.HaloOversize;
            // With breath going from 0 to 1, the halo fades from alpha 0.35 up to 0.9 and grows up
            // to 4%. At breath 0.5, for example, alpha is 0.625 and scale is 1.02.
            float haloAlpha = ShipyardNodeWidget.HaloAlphaMin + 0.55f * breath;
            float haloScale = 1f + ShipyardNodeWidget.HaloBreathMagnitude * breath;
            rings.Add(new Center(
                Transform.Scale(
                    Halo(shape, haloSize, AtlasPalette.GoldBright.WithAlpha(haloAlpha), diameter),
                    haloScale,
                    Alignment.Center)));
        }

        // Hover radar waves: two copies of the halo staggered half a period apart, each
        // blooming out past the disk while fading.
        if (Interactive && _wave is not null)
        {
            float t = (float)_wave.Value;
            for (int i = 0; i < ShipyardNodeWidget.WaveCount; i++)
            {
                // The second ring is offset by half a period. Example at t = 0.7: ring 0 has p =
                // 0.7, fades to (0.3)² = 0.09 and spans 1.315 × diameter; ring 1 has p = 0.2,
                // alpha 0.64 and spans 1.09 × diameter.
                float p = (t + i / 2f) % 1f;
                // The squared fall-off drops quickly, so a ring is mostly gone before it reaches
                // its full 1.45 × diameter.
                float fade = (1f - p) * (1f - p);
                float size = diameter * (1f + 0.45f * p);
                rings.Add(new Center(Halo(shape, size, AtlasPalette.GoldBright.WithAlpha(fade), diameter)));
            }
        }

        if (_glintCurved is not null)
        {
            float stripW = diameter * ShipyardNodeWidget.GlintSizeFactor;
            // The strip travels from -0.7 to +0.7 of the diameter as the glint goes from 0 to 1,
            // while its alpha falls from 1 to 0. For diameter 100 it moves from x = -70 through 0
            // to 70.
            float sweepX = -diameter * 0.7f + (diameter * 1.4f) * glint;
            rings.Add(
                new Center(
                    Transform.Translate(
                        new Image(
                            "belvarex",
                            "textures/ship_trading/tree/purchase_glint.png",
                            BoxFit.Contain,
                            null,
                            stripW,
                            stripW,
                            AtlasPalette.GoldBright.WithAlpha(1f - glint),
                            SKBlendMode.Modulate),
                        new Vector2(sweepX, 0))));
        }

        // AnimatedScale eases between hover scales when _hovered changes, so the disk itself does
        // not depend on the breath ticks.
        AnimatedScale disk = new(hoverScale, ShipyardNodeWidget.HoverScaleDuration, Curves.EaseOut, null, null, new SizedBox(diameter, diameter, new Stack(rings, null)));
        // The first argument asks the parent for a purchase and the builder returns the same disk.
        // TriggerGlint is passed as the third argument, which is how a purchase starts the sweep.
        AtlasHoldButton button = new(
            () => Widget.OnBuyRequested?.Invoke(),
            _ => disk,
            TriggerGlint,
            0f);
        MouseCursor? hoverCursor = Interactive ? MouseCursor.LinkSelect : null;
        // Only an eligible disk is wrapped in the button. Other disks still report hover so the
        // info card can appear, but they have no buy action and no link cursor.
        Widget tree = new MouseRegion(
            Interactive ? button : disk,
            _ =>
            {
                SetState(() => _hovered = true);
                if (Interactive)
                {
                    StartWave();
                }

                Widget.OnHoverEnter?.Invoke(Widget.Node.Id);
            },
            _ =>
            {
                // The wave is stopped before the state changes, so the rebuild that follows
                // already has no wave rings.
                StopWave();
                SetState(() => _hovered = false);
                Widget.OnHoverExit?.Invoke();
            },
            null,
            hoverCursor);
        // The repaint boundary keeps the many animation-driven rebuilds local to this disk. The
        // disabled wrapper is used only when the disk is not eligible and a reason string was
        // supplied.
        return new RepaintBoundary((Interactive || Widget.DisabledReason is null)
            ? tree
            : AtlasUi.DisabledAction(tree, Widget.DisabledReason));
    }
}
