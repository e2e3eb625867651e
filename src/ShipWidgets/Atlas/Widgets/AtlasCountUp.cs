/*
 * Shows an integer that eases toward its target over 420 ms with an ease-out-cubic curve. The
 * state remembers the start and target values. On first show it counts up from zero, and whenever
 * a rebuild brings a new Value it restarts from the number currently on screen.
 */
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>An integer that counts to its target on change, showing
/// whole numbers only.</summary>
internal class AtlasCountUp : StatefulWidget
{
    public AtlasCountUp(int value, TextStyle style) : base(null)
    {
        Value = value;
        Style = style;
    }

    public int Value { get; }
    public TextStyle Style { get; }

    public override State CreateState() => new AtlasCountUpState();

    private class AtlasCountUpState : State<AtlasCountUp>
    {
        private CurvedAnimation _curved = null!;
        private int _from;
        private AnimationController _run = null!;
        private int _to;

        public override void InitState()
        {
            base.InitState();
            _run = new AnimationController(System.TimeSpan.FromMilliseconds(420), Element.Owner.GetTickerProvider());
            _curved = new CurvedAnimation(_run, Curves.EaseOutCubic);
            _to = Widget.Value;
            _run.Forward();
        }

        public override void Dispose()
        {
            _run.Dispose();
            base.Dispose();
        }

        public override Widget Build(BuildContext context)
        {
            if (Widget.Value != _to)
            {
                // Starting from the number now shown, not the old target, keeps the display from
                // jumping back when the value changes mid-run.
                _from = Current();
                _to = Widget.Value;
                _run.Reset();
                _run.Forward();
            }
            return new AnimatedBuilder(_run, _ => new Text(Current().ToString(), Widget.Style));
        }

        private int Current()
            => (int)System.Math.Round(_from + (_to - _from) * System.Math.Clamp(_curved.Value, 0.0, 1.0));
    }
}
