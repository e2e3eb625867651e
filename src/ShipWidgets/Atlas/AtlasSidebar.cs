/*
 * Draws the tab rail: one chit per page, built from a fixed table whose order is the tab index.
 * The sidebar owns no selection state; it receives the selected index and a callback from the
 * root, marks the matching chit, and reports taps back through the callback. Each chit keeps only
 * its own hover and press flags. It animates between three shared plate styles, widening from icon
 * width to the full rail width when hovered or selected, while its label fades in. Only the Orders
 * chit carries a badge with the open order count, shown when the count is positive.
 */
namespace belvarex.ShipWidgets.Atlas;

using Gui.Core.Framework;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using SkiaSharp;
using Vintagestory.API.Config;
using belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// The left chit column: one icon per page — Fleet, Ships, Routes, Orders, Shipyard, Log. Selecting one
/// invokes <see cref="OnSelect" /> with its index.
/// </summary>
public class AtlasSidebar : StatelessWidget
{
    /// <summary>
    /// Position in this table is the tab index: entry i must line up with the Tab constants below
    /// and with the page switch in AtlasRootState.BuildPage, or a chit would open the wrong page.
    /// </summary>
    static readonly (string IconPath, string LangKey)[] Chits =
    [
        ("textures/icons/anchor.svg", "belvarex:shiptrading-gui-tab-fleet"),
        ("textures/icons/hull.svg", "belvarex:shiptrading-gui-tab-ships"),
        ("textures/icons/compass.svg", "belvarex:shiptrading-gui-tab-routes"),
        ("textures/icons/sailboat.svg", "belvarex:shiptrading-gui-tab-orders"),
        ("textures/icons/hammer.svg", "belvarex:shiptrading-gui-tab-shipyard"),
        ("textures/icons/scroll.svg", "belvarex:shiptrading-gui-tab-log"),
    ];

    /// <summary>The collapsed chit width, the icon column's width.</summary>
    internal const float IconWidth = 48;

    /// <summary>The expanded sidebar width.</summary>
    internal const float ExpandedWidth = 164;

    /// <summary>Index of the Fleet page.</summary>
    public const int TabFleet = 0;

    /// <summary>Index of the Ships page.</summary>
    public const int TabShips = 1;

    /// <summary>Index of the Routes page.</summary>
    public const int TabRoutes = 2;

    /// <summary>Index of the Orders page.</summary>
    public const int TabOrders = 3;

    /// <summary>Index of the Shipyard page.</summary>
    public const int TabShipyard = 4;

    /// <summary>Index of the Log page.</summary>
    public const int TabLog = 5;

    /// <summary>Gets the selected page index.</summary>
    public int SelectedIndex { get; }

    /// <summary>Gets the callback invoked with the new index when the player picks a page.</summary>
    public Action<int> OnSelect { get; }

    /// <summary>Outstanding orders, badged on the Orders chit.</summary>
    public int OrdersCount { get; }

    /// <summary>Creates the sidebar.</summary>
    public AtlasSidebar(int selectedIndex, Action<int> onSelect, int ordersCount = 0)
        : base(null)
    {
        this.SelectedIndex = selectedIndex;
        this.OnSelect = onSelect;
        this.OrdersCount = ordersCount;
    }

    /// <inheritdoc />
    public override Widget Build(BuildContext context)
    {
        var items = new List<Widget>(Chits.Length);
        for (var i = 0; i < Chits.Length; i++)
            items.Add(new AtlasSidebarItem(
                Chits[i].IconPath,
                Lang.Get(Chits[i].LangKey),
                i,
                this.SelectedIndex,
                this.OnSelect,
                i == TabOrders ? this.OrdersCount : 0));

        // End alignment pins each chit to the rail's right edge, so a 48-wide collapsed plate sits
        // against the page and grows leftward toward the 164-wide expanded size.
        var rail = new Column(8, MainAxisAlignment.Start, CrossAxisAlignment.End, MainAxisSize.Max, items);
        var menu = new Padding(EdgeInsets.Symmetric(24, 0), rail);

        // The rail is always ExpandedWidth wide, so a widening plate grows inside fixed space and
        // never shifts the page beside it.
        return new SizedBox(AtlasSidebar.ExpandedWidth, null, menu);
    }
}

/// <summary>One chit: a plate with its icon and label; hover and selection widen and brighten the frame.</summary>
internal class AtlasSidebarItem : StatefulWidget
{
    /// <summary>Creates one sidebar item.</summary>
    public AtlasSidebarItem(
        string iconPath,
        string label,
        int index,
        int selectedIndex,
        Action<int> onSelect,
        int badgeCount = 0)
        : base(null)
    {
        this.IconPath = iconPath;
        this.Label = label;
        this.Index = index;
        this.SelectedIndex = selectedIndex;
        this.OnSelect = onSelect;
        this.BadgeCount = badgeCount;
    }

    /// <summary>Gets the icon's asset path.</summary>
    public string IconPath { get; }

    /// <summary>Gets the label.</summary>
    public string Label { get; }

    /// <summary>Gets the index.</summary>
    public int Index { get; }

    /// <summary>Gets the selected index.</summary>
    public int SelectedIndex { get; }

    /// <summary>Gets the selection callback.</summary>
    public Action<int> OnSelect { get; }

    /// <summary>Outstanding orders, drawn as a badge on the icon when positive.</summary>
    public int BadgeCount { get; }

    /// <inheritdoc />
    public override State CreateState() => new AtlasSidebarItemState();

    private class AtlasSidebarItemState : State<AtlasSidebarItem>
    {
        bool hovered;
        bool pressed;

        public override Widget Build(BuildContext context)
        {
            // Selection comes from the parent on every rebuild; this state never stores it.
            bool selected = Widget.Index == Widget.SelectedIndex;
            // lit drives the icon colour and the label opacity; the plate style below still tells
            // hover and selection apart.
            bool lit = this.hovered || selected;

            // The label fades in late when the chit lights up and fades out early when it dims.
            Interval labelCurve = lit
                ? new Interval(0.65, 1, Curves.EaseOut)
                : new Interval(0, 0.25, Curves.EaseOut);

            // Captured once per build for the tap callback.
            var sound = context.GetSoundPlayer();
            // Over the 220 ms fade, the label starts to show at about 143 ms (0.65 × 220) when
            // lighting up and is gone by 55 ms (0.25 × 220) when dimming, so the text appears only
            // once the plate, animating over the same 220 ms, has mostly widened. The fixed 48
            // column keeps the icon still while the plate changes width.
            var row = new Row(0, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Max, [
                new SizedBox(AtlasSidebar.IconWidth, null, new Center(this.BuildIcon(lit, selected))),
                new Expanded(
                    new AnimatedOpacity(
                        lit ? 1f : 0f,
                        TimeSpan.FromMilliseconds(220),
                        labelCurve,
                        null,
                        new Text(Widget.Label, AtlasUi.Label with
                        {
                            FontSize = 16,
                            Color = selected ? AtlasPalette.GoldBright : AtlasPalette.BurnishedGold,
                            Weight = selected ? FontWeight.Bold : FontWeight.Regular
                        })))
            ]);
            // Selected wins over hover, so a hovered selected chit keeps the selected look; a
            // style change animates width, gradient, border and shadow over 220 ms while the
            // height stays 44.
            var plate = new AnimatedContainer(
                selected ? SelectedStyle
                : this.hovered ? HoverStyle
                : InactiveStyle,
                TimeSpan.FromMilliseconds(220),
                Curves.EaseOutCubic,
                null,
                row);

            // Scaling about CenterRight keeps the pressed plate's right edge against the rail
            // while it shrinks to 97%.
            var body = new GestureDetector(
                new AnimatedScale(
                    this.pressed ? 0.97f : 1f,
                    AtlasUi.Fast,
                    Curves.EaseOut,
                    null,
                    Alignment.CenterRight,
                    plate),
                _ =>
                {
                    sound.Play("click", Gui.Sound.Pitch.Varied(0.95f, 0.05f), 0.2f);
                    // The root plays its own tab sound only when the index changes, so picking a
                    // new tab plays both sounds and tapping the current one plays only the click.
                    Widget.OnSelect(Widget.Index);
                },
                _ => SetState(() => this.hovered = true),
                _ => SetState(() =>
                {
                    // Clearing pressed together with hover keeps a press that leaves the chit from
                    // leaving it shrunk.
                    this.hovered = false;
                    this.pressed = false;
                }),
                _ => SetState(() => this.pressed = true),
                _ => SetState(() => this.pressed = false));
            return new MouseRegion(body, null, null, null, MouseCursor.LinkSelect);
        }

        Widget BuildIcon(bool lit, bool selected)
        {
            // A selected chit gets bright gold, a chit that is only hovered gets burnished gold,
            // and an idle chit gets vellum.
            var color = lit
                ? selected ? AtlasPalette.GoldBright : AtlasPalette.BurnishedGold
                : AtlasPalette.Vellum;
            Widget icon = new Icon("belvarex", Widget.IconPath, 20, color);
            // A zero or negative count returns the bare icon, with no Stack around it.
            if (this.Widget.BadgeCount <= 0) return icon;

            // Outstanding orders badge: a brass disc with the count in ink.
            var disc = new BoxStyle
            {
                Gradient = AtlasUi.BrassFace(false),
                CornerRadius = new(8),
                Width = 16,
                Height = 16
            };
            var ink = AtlasUi.Caption with { FontSize = 11, Color = AtlasPalette.IronGallInk, Weight = FontWeight.SemiBold };
            // A 16 by 16 box with corner radius 8 draws as a full circle.
            Widget badge = new Container(
                disc,
                new Center(AtlasUi.Figures(this.Widget.BadgeCount.ToString(), ink)));
            // The badge is the later child, so it paints over the icon.
            return new Stack([
                icon,
                new Positioned(null, 4, 4, null, null, null, badge)
            ]);
        }

        static readonly Vector4 Corner = new(0, 0, 5, 5);

        /// <summary>
        /// The three styles are static and shared by every chit. Their widths, faces, borders and
        /// shadows differ, and AnimatedContainer interpolates between them. HardEdge clipping hides
        /// the label while the plate is narrower than its row.
        /// </summary>
        static readonly BoxStyle InactiveStyle = new()
        {
            Gradient = AtlasUi.PanelFaceFaded(),
            CornerRadius = Corner,
            BorderThickness = 0,
            BorderColor = AtlasPalette.BurnishedGold.WithAlpha(1),
            BoxShadows = AtlasUi.NoShadow,
            Height = 44,
            Width = AtlasSidebar.IconWidth,
            ClipBehavior = ClipBehavior.HardEdge,
        };

        /// <summary>
        /// The hover style is the same width as the selected style, so hovering a chit widens it
        /// fully without the selected face.
        /// </summary>
        static readonly BoxStyle HoverStyle = new()
        {
            Gradient = AtlasUi.PanelFace(false),
            CornerRadius = Corner,
            BorderThickness = 1,
            BorderColor = AtlasPalette.BurnishedGold.WithAlpha(0.6f),
            BoxShadows = AtlasUi.HoverShadow,
            Height = 44,
            Width = AtlasSidebar.ExpandedWidth,
            ClipBehavior = ClipBehavior.HardEdge,
        };

        static readonly BoxStyle SelectedStyle = new()
        {
            Gradient = AtlasUi.PanelFace(true),
            CornerRadius = Corner,
            BorderThickness = 1,
            BorderColor = AtlasPalette.BurnishedGold.WithAlpha(1),
            BoxShadows = AtlasUi.HoverShadow,
            Height = 44,
            Width = AtlasSidebar.ExpandedWidth,
            ClipBehavior = ClipBehavior.HardEdge,
        };
    }
}
