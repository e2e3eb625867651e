/*
 * Plays a one-shot stamp animation for a seal disc. When the state is created, a 260 ms controller
 * runs forward once. An ease-out-back curve over it drives both the disc's opacity and its scale,
 * and AnimatedBuilder rebuilds the disc on every tick. The controller lives exactly as long as the
 * state, so the stamp plays again only when a new state is created.
 */
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Sound;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using belvarex.ShipWidgets.Atlas.Widgets;
using OpenTK.Mathematics;

namespace belvarex.DailyRewards;

/// <summary>
/// A seal laid on a day: the disc, in the given tone, punches in from oversize and fades in over
/// 260 ms, overshooting past its rest before it settles.
/// </summary>
internal class DailySeal : StatefulWidget
{
    private static readonly TimeSpan StampStep = TimeSpan.FromMilliseconds(260);

    private readonly Vector4 _tone;
    private readonly float _size;

    internal DailySeal(Vector4 tone, float size)
        : base(null)
    {
        _tone = tone;
        _size = size;
    }

    public Vector4 Tone => _tone;

    public float Size => _size;

    /// <summary>A day already taken in -- the collected state's token regime.</summary>
    internal static readonly Vector4 Taken = new(0.62f, 1f, 0.68f, 1f);
    /// <inheritdoc/>
    public override State CreateState() =>
        new DailySealState();

    private class DailySealState : State<DailySeal>
    {
        private AnimationController _stamp;
        private CurvedAnimation _curved;

        public override void InitState()
        {
            base.InitState();
            // The ticker comes from the owning element, so the controller can only be made once
            // the state is attached, not in the widget's constructor.
            _stamp = new AnimationController(StampStep, Element.Owner.GetTickerProvider());
            _curved = new CurvedAnimation(_stamp, Curves.EaseOutBack);
            // Runs once, from 0 to 1, with no repeat or reverse.
            _stamp.Forward();
        }

        public override void Dispose()
        {
            // The controller is disposed before base.Dispose, so it stops ticking before the state
            // is torn down.
            _stamp.Dispose();
            base.Dispose();
        }

        /// <inheritdoc/>
        public override Widget Build(BuildContext context) =>
            new AnimatedBuilder(_stamp, _ =>
            {
                // The scale is 1.45 - 0.45v: at v = 0 it is 1.45, at v = 1 it is 1.0, and when the
                // back curve overshoots to about 1.1 it dips to about 0.955 before settling.
                // Opacity is clamped because the curve can leave 0..1.
                float v = (float)_curved.Value;
                // The disc begins oversized (1.45), overshoots down through the bite
                // on the back-eased curve and settles at 1.0.
                return new Opacity(Math.Clamp(v, 0f, 1f),
                    child: new SizedBox(Widget.Size, Widget.Size,
                        child: Transform.Scale(
                            AtlasMaterials.Seal(Widget.Tone, Widget.Size), 1.45f - 0.45f * v)));
            });
    }
}
