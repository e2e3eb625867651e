// Gui framework stand-in: tickers, animation controllers, curves and the animated widgets.
using Gui.Widgets.Framework;
using Vintagestory.API.Client;

namespace Gui.Widgets.Animations
{
    public interface ITickerProvider
    {
        Ticker CreateTicker(Action<TimeSpan> onTick);
    }

    /// <summary>Calls its callback with the game time passed, while started.</summary>
    public class Ticker : IDisposable
    {
        private readonly Action<TimeSpan> _onTick;
        private readonly TickerProvider _provider;
        public bool IsActive { get; private set; }
        public TimeSpan Elapsed { get; private set; }

        internal Ticker(Action<TimeSpan> onTick, TickerProvider provider) { _onTick = onTick; _provider = provider; }

        public void Start()
        {
            if (IsActive) return;
            IsActive = true;
            Elapsed = TimeSpan.Zero;
            _provider?.Activate(this);
        }

        public void Stop() => IsActive = false;
        public void Dispose() => IsActive = false;

        internal void Tick(TimeSpan dt)
        {
            if (!IsActive) return;
            Elapsed += dt;
            _onTick(dt);
        }
    }

    /// <summary>Drives a window's tickers from the client's game tick while any of them runs.</summary>
    internal sealed class TickerProvider : ITickerProvider, IDisposable
    {
        private const int IntervalMs = 20;
        private readonly ICoreClientAPI _capi;
        private readonly List<Ticker> _active = [];
        private long _listener = -1;

        public TickerProvider(ICoreClientAPI capi) { _capi = capi; }

        public Ticker CreateTicker(Action<TimeSpan> onTick) => new(onTick, this);

        internal void Activate(Ticker ticker)
        {
            if (!_active.Contains(ticker)) _active.Add(ticker);
            if (_listener < 0 && _capi?.Event != null)
                _listener = _capi.Event.RegisterGameTickListener(OnGameTick, IntervalMs);
        }

        private void OnGameTick(float dt)
        {
            var step = TimeSpan.FromSeconds(dt);
            foreach (var t in _active.ToList()) t.Tick(step);
            _active.RemoveAll(t => !t.IsActive);
            if (_active.Count == 0) StopListening();
        }

        /// <summary>Runs the active tickers in game-tick steps until none is left or <paramref name="max"/> has passed.</summary>
        internal void RunWhileActive(TimeSpan max)
        {
            for (var t = TimeSpan.Zero; _active.Count > 0 && t < max; t += TimeSpan.FromMilliseconds(IntervalMs)) OnGameTick(IntervalMs / 1000f);
        }

        private void StopListening()
        {
            if (_listener < 0) return;
            _capi.Event.UnregisterGameTickListener(_listener);
            _listener = -1;
        }

        public void Dispose()
        {
            foreach (var t in _active) t.Stop();
            _active.Clear();
            StopListening();
        }
    }

    public enum AnimationStatus { Dismissed, Forward, Reverse, Completed }

    public abstract class Animation : ChangeNotifier
    {
        public abstract double Value { get; }
    }

    /// <summary>
    /// Runs a value from 0 to 1 (or back) over its duration as game time passes; without a ticker
    /// provider it settles at once.
    /// </summary>
    public class AnimationController : Animation
    {
        private readonly Ticker _ticker;
        private double _value;
        private double _target;
        private AnimationStatus _status = AnimationStatus.Dismissed;

        public TimeSpan Duration { get; set; }
        public event Action<AnimationStatus> OnStatusChanged;
        public event Action<double> OnValueChanged;

        public AnimationController(TimeSpan duration, ITickerProvider vsync)
        {
            Duration = duration;
            _ticker = vsync?.CreateTicker(OnTick);
        }

        public override double Value => _value;
        public AnimationStatus Status => _status;
        public bool IsAnimating => _ticker?.IsActive == true;

        public void Forward(double? from = null) => Run(from, 1, AnimationStatus.Forward);
        public void Reverse(double? from = null) => Run(from, 0, AnimationStatus.Reverse);

        public void Reset()
        {
            _ticker?.Stop();
            SetValue(0);
            SetStatus(AnimationStatus.Dismissed);
        }

        public void Stop() => _ticker?.Stop();

        private void Run(double? from, double target, AnimationStatus status)
        {
            if (from.HasValue) SetValue(Math.Clamp(from.Value, 0, 1));
            _target = target;
            SetStatus(status);
            if (_ticker == null || Duration <= TimeSpan.Zero || _value == target)
            {
                _ticker?.Stop();
                Settle();
                return;
            }
            _ticker.Start();
        }

        private void OnTick(TimeSpan dt)
        {
            double step = dt.TotalMilliseconds / Duration.TotalMilliseconds;
            double next = _target > _value ? Math.Min(_target, _value + step) : Math.Max(_target, _value - step);
            SetValue(next);
            if (next == _target)
            {
                _ticker.Stop();
                Settle();
            }
        }

        private void Settle()
        {
            SetValue(_target);
            SetStatus(_target >= 1 ? AnimationStatus.Completed : AnimationStatus.Dismissed);
        }

        private void SetValue(double v)
        {
            if (v == _value) return;
            _value = v;
            NotifyListeners();
            OnValueChanged?.Invoke(v);
        }

        private void SetStatus(AnimationStatus s)
        {
            if (s == _status) return;
            _status = s;
            OnStatusChanged?.Invoke(s);
        }

        public override void Dispose()
        {
            _ticker?.Dispose();
            base.Dispose();
        }
    }

    public class CurvedAnimation : Animation
    {
        public Animation Parent { get; }
        public Curve Curve { get; }
        public CurvedAnimation(Animation parent, Curve curve)
        {
            Parent = parent;
            Curve = curve;
            parent.AddListener(NotifyListeners);
        }
        public override double Value => Curve.Transform(Parent.Value);
    }

    public abstract class Curve
    {
        public abstract double Transform(double t);
    }

    internal sealed class FuncCurve(Func<double, double> f) : Curve
    {
        public override double Transform(double t) => t <= 0 ? 0 : t >= 1 ? 1 : f(t);
    }

    public sealed class Interval : Curve
    {
        public double Begin { get; }
        public double End { get; }
        public Curve Curve { get; }
        public Interval(double begin, double end, Curve curve = null) { Begin = begin; End = end; Curve = curve ?? Curves.Linear; }
        public override double Transform(double t)
        {
            double u = Math.Clamp((t - Begin) / (End - Begin), 0, 1);
            return Curve.Transform(u);
        }
    }

    public static class Curves
    {
        public static readonly Curve Linear = new FuncCurve(t => t);
        public static readonly Curve EaseOut = new FuncCurve(t => 1 - (1 - t) * (1 - t));
        public static readonly Curve EaseInOut = new FuncCurve(t => t < 0.5 ? 2 * t * t : 1 - Math.Pow(-2 * t + 2, 2) / 2);
        public static readonly Curve EaseOutCubic = new FuncCurve(t => 1 - Math.Pow(1 - t, 3));
        public static readonly Curve EaseOutBack = new FuncCurve(t => 1 + 2.70158 * Math.Pow(t - 1, 3) + 1.70158 * Math.Pow(t - 1, 2));
        public static readonly Curve BounceOut = new FuncCurve(Bounce);

        private static double Bounce(double t)
        {
            const double n = 7.5625, d = 2.75;
            if (t < 1 / d) return n * t * t;
            if (t < 2 / d) { t -= 1.5 / d; return n * t * t + 0.75; }
            if (t < 2.5 / d) { t -= 2.25 / d; return n * t * t + 0.9375; }
            t -= 2.625 / d;
            return n * t * t + 0.984375;
        }
    }

    /// <summary>Rebuilds its child from the builder each time the animation changes.</summary>
    public class AnimatedBuilder(IListenable animation, Func<BuildContext, Widget> builder, Key key = null) : ListenableBuilder(animation, builder, key) { }
}
