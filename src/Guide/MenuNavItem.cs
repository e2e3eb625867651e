/*
 * Renders one tappable row of the guide menu: an icon, a title that can wrap to two lines, and an
 * optional count badge. The immutable MenuNavItem carries the row's data and callback.
 * MenuNavItemState keeps hover and press flags and rebuilds through SetState whenever pointer
 * events arrive. Active takes precedence over hover for the background, border, label and icon
 * colours. The animated widgets ease between those looks instead of switching abruptly.
 */
using System;
using Gui.Core.Framework;
using Gui.Core.Layout;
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
using belvarex.ShipWidgets;
using belvarex.ShipWidgets.Atlas.Widgets;
using OpenTK.Mathematics;

namespace belvarex.Guide;

/// <summary>
///     One row of the guide menu. Hover and tap target the whole row.
/// </summary>
internal class MenuNavItem(string title, string iconPath, bool active, Action onTap, int badgeCount = 0) :
    StatefulWidget(null)
{
    public string Title { get; } = title;

    public string IconPath { get; } = iconPath;

    public bool Active { get; } = active;

    public Action OnTap { get; } = onTap;

    public int BadgeCount { get; } = badgeCount;

    public override State CreateState() => new MenuNavItemState();
}

internal class MenuNavItemState : State<MenuNavItem>
{
    /// <summary>
    /// Fully transparent colour used where an inactive row should show no fill or border, so the
    /// animated container fades to and from nothing rather than jumping.
    /// </summary>
    private static readonly Vector4 Clear = new(0, 0, 0, 0);

    private bool _hovered;
    private bool _pressed;

    public override Widget Build(BuildContext context)
    {
        var w = Widget;
        var sound = context.GetSoundPlayer();

        // The label sits in Expanded so it takes the width left after the 22-pixel icon slot and
        // the badge, which keeps the badge pinned at the row's right end with 8-pixel gaps between
        // the three.
        var row = new Row(8, MainAxisAlignment.Start, CrossAxisAlignment.Center)
        {
            Children =
            [
                BuildIcon(),
                new Expanded(Label(w)),
                BuildBadge()
            ]
        };

        return new MouseRegion(new GestureDetector
            {
                OnTap = _ =>
                {
                    sound.Play("click", Pitch.Varied(0.95f, 0.05f), 0.2f);
                    w.OnTap();
                },
                OnMouseEnter = _ => SetState(() => _hovered = true),
                OnMouseLeave = _ => SetState(() =>
                {
                    _hovered = false;
                    _pressed = false;
                }),
                OnPointerDown = _ => SetState(() => _pressed = true),
                OnPointerUp = _ => SetState(() => _pressed = false),
                Child = new AnimatedScale(_pressed ? 0.97f : 1f, AtlasUi.Fast, Curves.EaseOut,
                    alignment: Alignment.CenterLeft,
                    child: new AnimatedContainer(new BoxStyle
                        {
                            Color = w.Active
                                ? AtlasPalette.StateSelected
                                : _hovered
                                    ? AtlasPalette.StateHover
                                    : Clear,
                            Border = Border.Only(
                                new BorderSide(3, w.Active
                                    ? AtlasPalette.BurnishedGold
                                    : Clear)),
                            CornerRadius = new Vector4(3),
                            Padding = EdgeInsets.Symmetric(7, 8),
                            ClipBehavior = ClipBehavior.HardEdge
                        }, AtlasUi.Fast, Curves.EaseOut,
                        child: row))
            },
            cursor: MouseCursor.LinkSelect);
    }

    private Widget Label(MenuNavItem w)
    {
        // Colour precedence: active rows are bright gold and semibold, hovered inactive rows
        // brighten to Vellum, and all others stay muted and regular weight.
        var style = AtlasUi.Label with
        {
            FontSize = 14,
            SoftWrap = true,
            MaxLines = 2,
            Color = w.Active
                ? AtlasPalette.GoldBright
                : _hovered
                    ? AtlasPalette.Vellum
                    : AtlasPalette.VellumMuted,
            Weight = w.Active ? FontWeight.SemiBold : FontWeight.Regular
        };

        return new AnimatedText(w.Title, style, AtlasUi.Fast, Curves.EaseOut);
    }

    private Widget BuildIcon()
    {
        var path = Widget.IconPath;

        // A null, empty or whitespace-only path falls back to the scroll icon, so every row keeps
        // a filled 22 by 22 icon slot and titles stay aligned.
        if (string.IsNullOrWhiteSpace(path))
        {
            path = "textures/icons/scroll.svg";
        }

        return new SizedBox(22, 22, new Center(new Icon("belvarex", path, 18,
            Widget.Active
                ? AtlasPalette.GoldBright
                : AtlasPalette.VellumMuted)));
    }

    private Widget BuildBadge()
    {
        // Zero or negative counts produce an empty SizedBox rather than no widget, so the row
        // always has its three children; a count of 3 shows the text 3 on a brass face that
        // lightens while the row is hovered.
        if (Widget.BadgeCount <= 0)
        {
            return new SizedBox();
        }

        return new Container(new BoxStyle
            {
                Gradient = AtlasUi.BrassFace(_hovered),
                CornerRadius = new Vector4(3),
                Padding = EdgeInsets.Symmetric(1, 4)
            },
            new Text(Widget.BadgeCount.ToString(), AtlasUi.Caption with
            {
                FontSize = 10,
                Color = AtlasPalette.IronGallInk,
                Weight = FontWeight.Bold
            }));
    }
}
