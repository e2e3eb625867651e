/*
 * Fades and lifts a single child into place: a controller running for AtlasUi.Enter drives an
 * EaseOutCubic curve, and each animation tick rebuilds an Opacity inside a vertical Translate from
 * that curved value. The state creates the controller in InitState, disposes it in Dispose, and
 * restarts it from Build whenever the widget arrives with a Token that differs from the last one
 * seen.
 */
using System;
using Gui.Widgets.Animations;
using Gui.Widgets.Framework;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// The card-rise in-animation: content rises 14 px to home while its opacity goes 0 →
/// 1 over <see cref="AtlasUi.Enter"/> on Curves.EaseOutCubic. Built on the
/// ticker/controller/AnimatedBuilder pattern, moved with the <c>Translate</c> extension.
/// </summary>
public class AtlasEnter : StatefulWidget
{
    public Widget Child { get; }
    public object? Token { get; }
    /// <summary>
    /// Starting downward offset in pixels; at curved value t the child sits (1 - t) * Rise below
    /// home, so with 14 it starts 14 px low and at t = 0.5 sits 7 px low.
    /// </summary>
    public float Rise { get; }
    public bool PlayOnMount { get; }

    public AtlasEnter(Widget child, object? token = null, float rise = 14f, bool playOnMount = true)
    {
        Child = child;
        Token = token;
        Rise = rise;
        PlayOnMount = playOnMount;
    }

    public override State CreateState() => new AtlasEnterState();

    private sealed class AtlasEnterState : State<AtlasEnter>
    {
        private AnimationController? _enter;
        private CurvedAnimation? _curved;
        private object? _lastToken;
        /// <summary>
        /// False until the first Build completes, so that build never restarts the animation
        /// InitState already started.
        /// </summary>
        private bool _primed;

        public override void InitState()
        {
            base.InitState();
            _enter = new AnimationController(AtlasUi.Enter, Element.Owner.GetTickerProvider());
            _curved = new CurvedAnimation(_enter, Curves.EaseOutCubic);
            _lastToken = Widget.Token;
            _enter.Forward(Widget.PlayOnMount ? 0.0 : 1.0);
        }

        public override void Dispose()
        {
            _enter!.Dispose();
            base.Dispose();
        }

        public override Widget Build(BuildContext context)
        {
            // A new token replays the enter
            if (_primed && !Equals(Widget.Token, _lastToken))
            {
                _lastToken = Widget.Token;
                _enter!.Reset();
                _enter.Forward();
            }
            _primed = true;

            return new AnimatedBuilder(_enter!, _ =>
            {
                var t = (float)_curved!.Value;
                return Gui.Widgets.Painting.Transform.Translate(
                    new Opacity(Math.Clamp(t, 0f, 1f), Widget.Child),
                    new Vector2(0f, (1f - t) * Widget.Rise));
            });
        }
    }
}
