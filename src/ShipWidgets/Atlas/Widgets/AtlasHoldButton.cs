/*
 * Turns a press-and-hold into a one-time commit. Pointer down runs a fill controller forward over
 * HoldDuration from wherever it stands. Each value change rebuilds the wrapped button with the
 * eased progress, plays tick clicks at fixed steps and, on reaching 1, fires the commit callbacks
 * once. Pointer up or the pointer leaving calls Cancel, which drops the fill to 0. The _holding,
 * _committed and _lastTickIdx fields are shared by the pointer handlers and the controller
 * listener, so pointer down sets them before starting the controller.
 */
using System;
using Gui;
using Gui.Rendering;
using Gui.Sound;
using Gui.Widgets.Animations;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// <para>
/// The Atlas hold-to-commit device for irreversible actions. It wraps ONE builder and drives a 0→1
/// fill over <see cref="HoldDuration"/>, passing the progress to the builder each frame. Soft clicks
/// tick across the hold, and a commit sound plays once the fill reaches full.
/// </para>
/// <para>
/// A press while a fill is still in place continues the hold from that value rather than snapping to
/// 0. Releasing (or the pointer leaving) before full cancels the hold and resets the fill.
/// </para>
/// <para>
/// The wrapped button gains a gutter of <see cref="Gutter"/> so the press-down scale and the button's
/// own chrome have room without clipping or nudging its neighbours.
/// </para>
/// </summary>
internal class AtlasHoldButton : StatefulWidget
{
    /// <summary>
    /// Gutter falls back to SwellGutter, 12, when none is given; onCommitted is optional.
    /// </summary>
    public AtlasHoldButton(Action onCommit, Func<float, Widget> builder, Action? onCommitted = null,
        float? gutter = null) : base(null)
    {
        OnCommit = onCommit;
        Builder = builder;
        OnCommitted = onCommitted;
        Gutter = gutter ?? SwellGutter;
    }

    /// <summary>
    /// Length of the fill controller's full 0 to 1 run.
    /// </summary>
    internal static readonly TimeSpan HoldDuration = TimeSpan.FromMilliseconds(950);

    /// <summary>Extra room around the built button, so the press-down scale and the button's own
    /// chrome (shadow, rim) land in the hit region.</summary>
    public float Gutter { get; }

    /// <summary>Fires once, the instant the fill reaches full — the destructive action runs there.</summary>
    public Action OnCommit { get; }

    /// <summary>Builds the button from the hold progress (0..1) — should keep the same widget-type
    /// structure regardless of <c>progress</c>, so the button inside keeps its state.</summary>
    public Func<float, Widget> Builder { get; }

    /// <summary>
    /// Invoked right after OnCommit in the same listener call, when set.
    /// </summary>
    public Action? OnCommitted { get; }

    public override State CreateState() => new AtlasHoldButtonState();

    private class AtlasHoldButtonState : State<AtlasHoldButton>
    {
        private AnimationController _fill = null!;
        private CurvedAnimation _fillCurved = null!;
        /// <summary>
        /// _holding marks a live press for ticks and Cancel; _committed keeps the commit from
        /// firing twice if the controller reports 1 more than once.
        /// </summary>
        private bool _holding, _committed;

        public override void InitState()
        {
            base.InitState();
            _fill = new AnimationController(HoldDuration, Element.Owner.GetTickerProvider());
            _fillCurved = new CurvedAnimation(_fill, Curves.EaseInOut);
            // The listener does all per-frame work (commit, ticks and rebuild); Dispose
            // unsubscribes it before disposing the controller.
            _fill.OnValueChanged += OnFill;
        }

        public override void Dispose()
        {
            _fill.OnValueChanged -= OnFill;
            _fill.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// v is the raw linear controller value, so commit and ticks follow elapsed fill while the
        /// drawn progress uses the eased curve.
        /// </summary>
        private void OnFill(double v)
        {
            if (v >= 1 && !_committed)
            {
                _committed = true;
                // With _holding cleared and the fill above 0, a later release or leave still
                // passes Cancel's guard and resets the fill to 0.
                _holding = false;
                // The commit sound, then the action.
                AtlasSounds.Play("ui_hold_commit", 0.35f);
                Widget.OnCommit();
                Widget.OnCommitted?.Invoke();
                // Returning skips the tick check and the rebuild for this frame.
                return;
            }

            // A soft click each time the fill crosses another TickStep while held.
            var tickIdx = (int)Math.Floor(v / TickStep);
            if (_holding && tickIdx != _lastTickIdx)
            {
                _lastTickIdx = tickIdx;
                AtlasSounds.Play("ui_button_click", TickVolume);
            }

            // An empty SetState only schedules a rebuild, so Build reads the new curved value.
            SetState(() => { });
        }

        /// <summary>
        /// A release (or the pointer leaving) before commit cancels the hold and resets the fill.
        /// </summary>
        private void Cancel()
        {
            // Returns early when idle, so a leave with no press does not rebuild.
            if (!_holding && _fill.Value <= 0) return;  // nothing held, nothing to undo
            _holding = false;
            _lastTickIdx = -1;
            // Reset drops the fill straight to 0 rather than animating it back down.
            _fill.Reset();
            SetState(() => { });
        }

        public override Widget Build(BuildContext ctx)
        {
            // Clamping keeps the progress handed to Builder within 0..1.
            var p = (float)Math.Clamp(_fillCurved.Value, 0.0, 1.0);
            var built = Widget.Builder(p);

            // A gentle swell while held, eased up to MaxScale over the hold, inside the gutter.
            var inner = new AnimatedScale(
                1f + (MaxScale - 1f) * p,
                TimeSpan.FromMilliseconds(80), Curves.EaseOut, child: built);

            // The gutter padding sits inside the detector, so it widens the hit area as well as
            // leaving room for the swell.
            return new GestureDetector(
                new Padding(EdgeInsets.All(Widget.Gutter), inner),
                onTapDown: _ => { },
                onMouseLeave: _ => Cancel(),
                onPointerDown: _ =>
                {
                    // Clearing _committed re-arms the commit for a new hold; seeding _lastTickIdx
                    // from the current fill avoids an immediate click for a step already passed.
                    _committed = false;
                    _holding = true;
                    _lastTickIdx = (int)Math.Floor(_fill.Value / TickStep);
                    // Continue the hold from the current fill instead of snapping the value to 0.
                    _fill.Forward(from: _fill.Value);
                    // The press click goes through the context's sound player with varied pitch,
                    // separately from the AtlasSounds ticks and commit.
                    ctx.GetSoundPlayer().Play("click", Pitch.Varied(0.95f, 0.05f), TickVolume);
                    SetState(() => { });
                },
                onPointerUp: _ => Cancel());
        }

        /// <summary>
        /// −1 means no tick step recorded yet; Cancel restores it.
        /// </summary>
        private int _lastTickIdx = -1;
    }

    /// <summary>A small scale eased in behind the hold — enough presence to read as a held press.</summary>
    private const float MaxScale = 1.06f;

    /// <summary>The default gutter around the built button.</summary>
    private const float SwellGutter = 12f;

    /// <summary>
    /// Raw fill fraction between tick clicks.
    /// </summary>
    private const double TickStep = 0.14;
    private const float TickPitchMin = 0.85f, TickPitchMax = 1.15f;
    private const float TickVolume = 0.1f;
    private const float CommitPitch = 1.18f;
    private const float CommitVolume = 0.22f;
}
