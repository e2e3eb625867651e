/*
 * Draws the HUD's scroll button with a badge that sums claimable daily rewards and unread mail.
 * When the state starts, it subscribes to both models. Each model change rebuilds the widget and
 * starts or stops a 900 ms pulse animation. Dispose removes both listeners before it releases the
 * controller. The pulse ping-pongs by reversing at completion and going forward again at
 * dismissal. Only the badge subtree listens to it, while the rest of the button rebuilds on hover,
 * press and model changes.
 */
using System;
using System.Collections.Generic;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Sound;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Events;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using belvarex.DailyRewards;
using belvarex.Mail;
using belvarex.ShipWidgets;
using belvarex.ShipWidgets.Atlas.Widgets;
using OpenTK.Mathematics;

namespace belvarex.Guide;

internal class ServerMenuButton(Action onOpen) : StatefulWidget(null)
{
    public Action OnOpen { get; } = onOpen;

    public override State CreateState() => new ServerMenuButtonState();
}

internal class ServerMenuButtonState : State<ServerMenuButton>
{
    private const float Size = 34;

    private bool _hovered;
    private bool _pressed;
    private AnimationController _pulse = null!;

    private DailyRewardModel? Model => DailyRewardModSystem.Instance?.Model;

    /// <summary>
    ///     Unread mail adds to the same badge count.
    /// </summary>
    private MailModel? MailModel => MailModSystem.Instance?.Model;

    /// <summary>
    /// Sum of both sources, with a missing model counting as zero: 2 available rewards and 1 unread
    /// letter give a badge of 3.
    /// </summary>
    private int Badge => (Model?.Available ?? 0) + (MailModel?.Unread ?? 0);

    public override void InitState()
    {
        base.InitState();
        // The controller must exist before the listeners below are added, because a model change
        // calls OnModelChanged, which reads _pulse.
        _pulse = new AnimationController(TimeSpan.FromMilliseconds(900), Element.Owner.GetTickerProvider());
        _pulse.OnStatusChanged += status =>
        {
            // Once the badge reaches zero the handler stops flipping direction, so the current
            // sweep finishes and the pulse stops by itself.
            if (Badge <= 0)
            {
                return;
            }

            if (status == AnimationStatus.Completed)
            {
                _pulse.Reverse();
            }
            else if (status == AnimationStatus.Dismissed)
            {
                _pulse.Forward();
            }
        };

        if (Model != null)
        {
            Model.AddListener(OnModelChanged);
        }

        if (MailModel != null)
        {
            MailModel.AddListener(OnModelChanged);
        }

        // Starts pulsing immediately if there is already something to show; otherwise
        // OnModelChanged starts it later.
        if (Badge > 0)
        {
            _pulse.Forward();
        }
    }

    public override void Dispose()
    {
        Model?.RemoveListener(OnModelChanged);
        MailModel?.RemoveListener(OnModelChanged);
        _pulse.Dispose();
        base.Dispose();
    }

    private void OnModelChanged()
    {
        SetState(() =>
        {
            // The IsAnimating check avoids restarting a sweep that is already running; Reset at
            // zero returns the glow to its resting value.
            if (Badge > 0 && !_pulse.IsAnimating)
            {
                _pulse.Forward();
            }
            else if (Badge <= 0 && _pulse.IsAnimating)
            {
                _pulse.Reset();
            }
        });
    }

    public override Widget Build(BuildContext context)
    {
        var sound = context.GetSoundPlayer();
        // Hover and press share one lit look for face, border and icon colour; only the shadow and
        // the scale tell them apart.
        var lit = _hovered || _pressed;

        Widget icon = new Container(new BoxStyle
            {
                Width = Size,
                Height = Size,
                Gradient = AtlasUi.PanelFace(lit),
                BorderThickness = 1,
                BorderColor = AtlasPalette.BurnishedGold.WithAlpha(lit ? 0.9f : 0.45f),
                CornerRadius = new Vector4(6),
                BoxShadows = _pressed
                    ? AtlasUi.PressedShadow
                    : lit
                        ? AtlasUi.HoverShadow
                        : AtlasUi.RestShadow
            },
            new Center(new Icon("belvarex", "textures/icons/scroll.svg", 20,
                lit ? AtlasPalette.GoldBright : AtlasPalette.BurnishedGold)));

        var children = new List<Widget> { icon };

        // The badge is added only while the count is positive, so otherwise the Stack holds just
        // the icon.
        if (Badge > 0)
        {
            children.Add(BuildBadge());
        }

        return new MouseRegion(new GestureDetector
            {
                OnTap = _ =>
                {
                    sound.Play("click", Pitch.Varied(0.95f, 0.05f), 0.2f);
                    Widget.OnOpen();
                },
                OnMouseEnter = _ => SetState(() => _hovered = true),
                OnMouseLeave = _ => SetState(() =>
                {
                    _hovered = false;
                    _pressed = false;
                }),
                OnPointerDown = _ => SetState(() => _pressed = true),
                OnPointerUp = _ => SetState(() => _pressed = false),
                Child = new AnimatedScale(_pressed ? 0.96f : _hovered ? 1.05f : 1f, AtlasUi.Fast, Curves.EaseOut,
                    alignment: Alignment.Center,
                    child: new Padding(EdgeInsets.All(4), new Stack(children)))
            },
            cursor: MouseCursor.LinkSelect);
    }

    /// <summary>
    /// Only this builder listens to _pulse, so each animation tick rebuilds the badge alone,
    /// reading both the current glow and the current Badge count.
    /// </summary>
    private Widget BuildBadge() => new AnimatedBuilder(_pulse, _ =>
    {
        // Pulses while the badge has a count
        float glow = (float)_pulse.Value;

        // Glow 0 gives a shadow alpha of 0.25 with radius 3, and glow 1 gives 0.70 with radius 10.
        return new Positioned(right: -2, top: -2, child: new Container(new BoxStyle
            {
                Gradient = AtlasUi.BrassFace(true),
                CornerRadius = new Vector4(8),
                Width = 16,
                Height = 16,
                BoxShadows =
                [
                    new BoxShadow(AtlasPalette.BurnishedGold.WithAlpha(0.25f + 0.45f * glow), Vector2.Zero,
                        3 + 7 * glow)
                ]
            },
            new Center(new Text(Badge.ToString(), AtlasUi.Caption with
            {
                FontSize = 10,
                Color = AtlasPalette.IronGallInk,
                Weight = FontWeight.Bold
            }))));
    });
}
