/*
 * Draws a one-shot burst of eight gold dots moving out from the centre of a square of the given
 * size. A 520 ms controller starts on init, and ease-out-cubic progress p drives every dot's
 * distance, size and opacity, with each frame rebuilt by AnimatedBuilder. The controller is
 * disposed with the state, so the burst never repeats on the same state.
 */
using Gui.Rendering;
using Gui.Widgets.Painting;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using belvarex.ShipWidgets;
using OpenTK.Mathematics;

namespace belvarex.DailyRewards;

/// <summary>
/// The flourish thrown off a milestone commit: eight round gold sparks fly outward from the centre on
/// alternating lengths, shrinking and fading out over 520 ms.
/// </summary>
internal class DailyBurst : StatefulWidget
{
    /// <summary>
    /// Sets both the number of dots and the angular step between them (2π / 8, i.e. 45°).
    /// </summary>
    private const int Sparks = 8;
    private static readonly TimeSpan Step = TimeSpan.FromMilliseconds(520);
    private readonly float _size;

    internal DailyBurst(float size)
        : base(null)
    {
        _size = size;
    }

    public float Size => _size;
    /// <inheritdoc/>
    public override State CreateState() =>
        new DailyBurstState();

    private class DailyBurstState : State<DailyBurst>
    {
        private AnimationController _run;
        private CurvedAnimation _curved;

        public override void InitState()
        {
            base.InitState();
            // The ticker comes from the owning element, so this must run in InitState.
            _run = new AnimationController(Step, Element.Owner.GetTickerProvider());
            _curved = new CurvedAnimation(_run, Curves.EaseOutCubic);
            _run.Forward();
        }

        public override void Dispose()
        {
            _run.Dispose();
            base.Dispose();
        }

        /// <inheritdoc/>
        public override Widget Build(BuildContext context) =>
            new AnimatedBuilder(_run, _ =>
            {
                // One shared progress; p is 0 → 1 through the run.
                float p = (float)_curved.Value;
                float center = Widget.Size / 2f;
                var sparks = new List<Widget>(Sparks);
                for (int i = 0; i < Sparks; i++)
                {
                    // The 0.35 rad offset turns the whole ring, so no dot sits exactly on an axis.
                    float angle = MathF.PI * 2f * i / Sparks + 0.35f;
                    // The distance grows from 0.55 to 1.4 times the half-size, and odd dots travel
                    // 78% as far. With a size of 100 at p = 1, even dots end 70 from the centre
                    // and odd dots 54.6, partly outside the box.
                    float length = center * (0.55f + 0.85f * p) * (i % 2 == 0 ? 1f : 0.78f);
                    // The dot diameter shrinks from 3.5 to 1.75. Half of it is subtracted from the
                    // position so each dot is centred on its point.
                    float dotSize = 3.5f * (1f - p * 0.5f);
                    sparks.Add(new Positioned(
                        center + MathF.Cos(angle) * length - dotSize / 2,
                        center + MathF.Sin(angle) * length - dotSize / 2,
                        child: new Opacity(Math.Clamp(1f - p, 0f, 1f),
                            child: new Container(new BoxStyle
                            {
                                Width = dotSize,
                                Height = dotSize,
                                Color = AtlasPalette.GoldBright,
                                CornerRadius = new Vector4(dotSize / 2),
                            }))));
                }

                // The burst reports only its given size, so dots that travel past it overflow the
                // box.
                return new SizedBox(Widget.Size, Widget.Size,
                    child: new Stack(sparks));
            });
    }
}
