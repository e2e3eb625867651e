/*
 * Builds the header panel of the daily reward page from the cards and model it is given, picking
 * one of four faces in Face and wrapping it in a frame that a lamp animation drives. Build
 * rebuilds on every tick of Lamp. While a card is open, the panel's shadow, border and light wash
 * follow the lamp's value; otherwise the frame stays at rest. Coin and socket sizes come from
 * PaneWidth, and claiming passes the open card's day index to OnClaim. The coin, reward-line,
 * socket and chip helpers are internal static, so other code can call them at other sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using belvarex.ShipWidgets;
using belvarex.ShipWidgets.Atlas;
using belvarex.ShipWidgets.Atlas.Widgets;
using Gui.Core.Framework;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using Gui.Widgets.Overlay;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace belvarex.DailyRewards;

// The day's panel: name the day and show what earning it pays.
// Four faces, decided from the model and the cards:
//   Open   — today's card: a coin, the reward, and the plate that claims it,
//            with the lamp glowing behind the panel.
//   Taken  — today's card is already claimed: the reward and the wait until
//            the next one, no Claim button.
//   Locked — the next card, dimmed, with the days until it opens.
//   Closed — the event is off or nothing is next: the last card, dimmed.
internal class DailyHero : StatelessWidget
{
    /// <summary>
    /// The claimable card. When it is non-null, the Open face is shown and the panel is lit. Build
    /// then dereferences Lamp with !, so Lamp must not be null whenever Open is set.
    /// </summary>
    public DailyCardPacket? Open { get; }

    /// <summary>
    /// Read only when there is no open card, today's card is not taken and the event is active. It
    /// feeds the Locked face.
    /// </summary>
    public DailyCardPacket? Next { get; }

    /// <summary>
    /// TakenToday searches this list by DayIndex, and ClosedFace reads its last entry with [^1]. It
    /// must therefore hold at least one card whenever the Closed face can be reached.
    /// </summary>
    public IReadOnlyList<DailyCardPacket> Cards { get; }

    /// <summary>
    /// Supplies AttendedDays (for the taken check and the locked countdown), EventActive and
    /// UntilNextBoundary.
    /// </summary>
    public DailyRewardModel Model { get; }

    /// <summary>
    /// May be null. It is only passed on to DailyRewardIcon.Resolve, whose null result falls back
    /// to a dot icon.
    /// </summary>
    public ICoreClientAPI? Capi { get; }

    public float PaneWidth { get; }

    /// <summary>
    /// Its value is read as the lamp level from 0 to 1. Face ignores it, but the shadow and light
    /// wash only use it while Open is set.
    /// </summary>
    public AnimationController? Lamp { get; }

    /// <summary>
    /// Called with the DayIndex of the open card when its Claim plate is pressed.
    /// </summary>
    public Action<int> OnClaim { get; }

    public DailyHero(
        DailyCardPacket? Open, DailyCardPacket? Next, IReadOnlyList<DailyCardPacket> Cards,
        DailyRewardModel Model, ICoreClientAPI? Capi, AnimationController? Lamp,
        float PaneWidth, Action<int> OnClaim) : base(null)
    {
        // The parameters share the property names, so each assignment needs this. to reach the
        // property rather than the parameter.
        this.Open = Open;
        this.Next = Next;
        this.Cards = Cards;
        this.Model = Model;
        this.Capi = Capi;
        this.Lamp = Lamp;
        this.PaneWidth = PaneWidth;
        this.OnClaim = OnClaim;
    }

    /// <summary>
    /// Two sizes. For example, a pane of 500 gives 54 and a pane of 600 gives 64. In DayCoin those
    /// map to numeral sizes 18 and 30.
    /// </summary>
    float Coin => PaneWidth < 560 ? 54 : 64;
    float Socket
    {
        get
        {
            double w = PaneWidth;
            // Three bands. For example, 500 gives 62, 700 gives 80 and 1000 gives 88.
            return w < 560 ? 62 : w < 900 ? 80 : 88;
        }
    }

    /// <summary>
    /// While Open is set, the light wash opacity is 0.35 + 0.65 × lamp, so lamp 0 gives 0.35 and
    /// lamp 1 gives 1.0. The border alpha rises from 0.28 to 0.55. With no open card, the first
    /// stack child is an empty SizedBox, so the stack keeps two children on every face.
    /// AnimatedContainer eases style changes between faces over AtlasUi.Medium.
    /// </summary>
    public override Widget Build(BuildContext context) =>
        new RepaintBoundary(new AnimatedBuilder(Lamp, _ => new AnimatedContainer(
            new BoxStyle
            {
                Height = DailyRewardsPageState.HeroHeight, Gradient = AtlasUi.PanelFace(Open != null),
                Border = Border.All(1, AtlasPalette.BurnishedGold.WithAlpha(Open != null ? 0.55f : 0.28f)),
                CornerRadius = new(6), ClipBehavior = ClipBehavior.AntiAlias,
                BoxShadows = Open != null ? LampShadow(Lamp!.Value) : AtlasUi.RestShadow
            },
            AtlasUi.Medium, Curves.EaseOutCubic, null,
            new Stack(
            [
                new Positioned(0, 0, 0, 0, null, null,
                    Open != null ? LampLight((float)Lamp!.Value) : new SizedBox(null, null, null)),
                new Padding(EdgeInsets.Ltrb(16, 12, 16, 12), Face())
            ]))));

    // The panel's shadow while a claim is open: the rest shadow plus a gold
    // cast that widens once the lamp passes half way.
    static BoxShadow[] LampShadow(double lamp) =>
        lamp >= 0.5 ? LampShadowLit : LampShadowRest;

    // The lamp behind the open card: a gradient wash whose opacity follows
    // the lamp, with faint rays centred over it. A gradient, not a blur.
    static Widget LampLight(float lamp) => new Stack(
    [
        new Positioned(0, 0, 0, 0, null, null,
            new Opacity(0.35f + 0.65f * lamp,
                new Container(new BoxStyle { Gradient = DailySurface.Lamp }))),
        new Positioned(0, 0, 0, 0, null, null,
            new Center(new SizedBox(520, 520, new Stack(Rays))))
    ]);

    /// <summary>
    /// The order is a priority. An open card beats a taken one, and a taken card is still shown
    /// when the event is inactive. Closed is used both for an inactive event and for an active one
    /// with no next card.
    /// </summary>
    Widget Face()
    {
        if (Open is { } live) return OpenFace(live);

        var taken = TakenToday();
        if (taken != null) return TakenFace(taken);

        if (!Model.EventActive) return ClosedFace();

        if (Next == null) return ClosedFace();

        return LockedFace(Next);
    }

    // The card for the last attended day, when it has already been taken —
    // null otherwise. A fresh save (no attended days) never has one.
    DailyCardPacket? TakenToday()
    {
        // AttendedDays is matched against DayIndex. For example, 3 attended days looks up the card
        // with DayIndex 3, and that card counts only if its state is Claimed. If no card matches,
        // the result is null.
        var attended = Model.AttendedDays;
        if (attended <= 0) return null;
        var card = Cards.FirstOrDefault(c => c.DayIndex == attended);
        return card is { State: (int)DailyCardState.Claimed } ? card : null;
    }

    /// <summary>
    /// This is the only face whose plate is enabled (true) and wired to OnClaim.
    /// </summary>
    Widget OpenFace(DailyCardPacket card)
    {
        // The inventory warning waits on the plate as a tooltip rather than
        // an always-on line.
        return new Row(16, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Max,
        [
            DayCoin(card.DayIndex, Coin),
            new Expanded(RewardLine(card, Socket, Capi, false), flex: 1),
            new Tooltip(
                new AtlasBrassPlate(Lang.Get("belvarex:dailyrewards-claim"), () => OnClaim(card.DayIndex), true),
                new Text(Lang.Get("belvarex:dailyrewards-inventory-warning"), AtlasUi.Caption with { SoftWrap = true, MaxLines = 0 })
            )
        ]);
    }

    /// <summary>
    /// The wait is DayIndex minus AttendedDays, floored at 1. For example, day 5 with 3 attended
    /// shows 2, while day 3 with 3 attended would give 0 and shows 1. The plate is built disabled
    /// with a no-op action.
    /// </summary>
    Widget LockedFace(DailyCardPacket card)
    {
        return new Row(16, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Max,
        [
            DayCoin(card.DayIndex, Coin, dim: true),
            new Expanded(new Column(8, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Min,
            [
                RewardLine(card, Socket, Capi, dimmed: true),
                AtlasUi.Figures(Lang.Get("belvarex:dailyrewards-opens-in-days", Math.Max(1, card.DayIndex - Model.AttendedDays)), AtlasUi.Caption with { SoftWrap = true, MaxLines = 0 })
            ]), flex: 1),
            new AtlasBrassPlate(Lang.Get("belvarex:dailyrewards-claim"), () => { }, false,
                // The plate refuses, and says why on hover.
                Lang.Get("belvarex:dailyrewards-refuse-locked"))
        ]);
    }

    /// <summary>
    /// The day coin is replaced by a burst under a Taken seal at 0.86 of the coin size. The
    /// countdown comes from Left rather than from the card.
    /// </summary>
    Widget TakenFace(DailyCardPacket card)
    {
        return new Row(16, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Max,
        [
            new SizedBox(Coin, Coin, new Stack(
            [
                new Center(new DailyBurst(Coin)),
                new Center(new DailySeal(DailySeal.Taken, Coin * 0.86f))
            ])),
            new Expanded(new Column(8, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Min,
            [
                // Today's card is already claimed: the reward is shown with
                // no Claim button, followed by the wait until the next one.
                RewardLine(card, Socket, Capi, false),
                AtlasUi.Figures(Lang.Get("belvarex:dailyrewards-next-in", Left()), AtlasUi.Caption with { SoftWrap = true, MaxLines = 0 })
            ]), flex: 1)
        ]);
    }

    /// <summary>
    /// Shows Cards[^1] regardless of how many days were attended, sealed in muted vellum instead of
    /// a numbered coin.
    /// </summary>
    Widget ClosedFace()
    {
        return new Row(16, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Max,
        [
            new SizedBox(Coin, Coin, new Center(new DailySeal(AtlasPalette.VellumMuted, Coin * 0.86f))),
            new Expanded(new Column(8, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Min,
            [
                // The last card, dimmed, with no Claim button.
                RewardLine(Cards[^1], Socket, Capi, dimmed: true),
                new Text(Lang.Get("belvarex:dailyrewards-closed"), AtlasUi.Caption with { SoftWrap = true, MaxLines = 0 })
            ]), flex: 1)
        ]);
    }

    /// <summary>
    /// Formats Model.UntilNextBoundary through DailyRewardsPageState.FormatLeft.
    /// </summary>
    string Left()
    {
        return DailyRewardsPageState.FormatLeft(Model.UntilNextBoundary);
    }

    // The day's numeral on a brass coin; a dimmed coin keeps the rest shadow.
    internal static Widget DayCoin(int day, float size, bool dim = false)
    {
        // A corner radius of half the size makes the coin round. The numeral size steps on the
        // coin size: 56 and above gives 30, 40 and above gives 18, and anything smaller gives 15.
        // For example, 64 gives 30, 54 gives 18 and 32 gives 15.
        return new SizedBox(size, size,
            new Container(
                new BoxStyle
                {
                    Width = size, Height = size, Gradient = AtlasUi.BrassFace(!dim),
                    Border = Border.All(1, AtlasPalette.GoldDeep), CornerRadius = new(size / 2),
                    BoxShadows = dim ? AtlasUi.RestShadow : DailySurface.GleamHover
                },
                new Center(AtlasUi.Figures(day.ToString(), AtlasUi.Label with
                {
                    FontFamily = "EB Garamond", FontSize = size >= 56 ? DailyType.Display : size >= 40 ? DailyType.Figure : DailyType.Row,
                    Weight = FontWeight.Bold, Color = AtlasPalette.IronGallInk
                }))
            )
        );
    }

    // What earning the day pays — coins first, then the items as faces.
    internal static Widget RewardLine(DailyCardPacket card, float socket, ICoreClientAPI? capi, bool dimmed)
    {
        // Parts are added in a fixed order: the coin chip only when Coins is above 0, at most two
        // item sockets, then a count of the rest. For example, five items give two sockets and
        // "+3".
        var parts = new List<Widget>();
        if (card.Coins > 0) parts.Add(CoinChip(card.Coins, socket, dimmed));
        var shown = card.Items.Take(2).ToList();
        foreach (var item in shown) parts.Add(ItemSocket(item, socket, capi, dimmed));
        if (card.Items.Count > shown.Count)
        {
            parts.Add(new Padding(EdgeInsets.Only(bottom: 2), AtlasUi.Figures("+" + (card.Items.Count - shown.Count),
                AtlasUi.Caption with { Color = dimmed ? AtlasPalette.VellumMuted : AtlasPalette.Vellum })));
        }
        // A day with nothing to pay shows a dash rather than an empty box.
        if (parts.Count == 0) parts.Add(new Text("—",
            AtlasUi.Label with { Color = AtlasPalette.VellumMuted }));
        // A horizontal Wrap lets the parts flow onto another line when the row is too narrow for
        // them.
        var line = new Wrap(FlexDirection.Horizontal, 12, 8, MainAxisAlignment.Start,
            CrossAxisAlignment.Start, MainAxisAlignment.Start, parts);
        // This opacity stacks on top of the muted colours and unlit sockets that each dimmed part
        // already uses.
        return dimmed ? new Opacity(0.55f, line) : line;
    }

    // The coin reward: the spark in its socket and the count beside it.
    internal static Widget CoinChip(int coins, float socket, bool dimmed)
    {
        // The spark fills 68% of the socket. When dimmed, the count turns muted and its stamp
        // alpha drops to 0, so no gold stamp shows.
        return new Row(8, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Min,
        [
            DailySurface.Socket(socket, new Image("belvarex", "textures/splinter-of-spark.png",
                width: socket * 0.68f, height: socket * 0.68f,
                // modulate, not srcIn.
                blendMode: SkiaSharp.SKBlendMode.Modulate), !dimmed),
            AtlasUi.Figures(coins.ToString(), AtlasUi.Stamped(AtlasUi.Label with
            {
                FontFamily = "EB Garamond", FontSize = DailyType.Figure, Weight = FontWeight.Bold,
                Color = dimmed ? AtlasPalette.VellumMuted : AtlasPalette.GoldBright
            }, AtlasPalette.BurnishedGold.WithAlpha(dimmed ? 0f : 0.5f)))
        ]);
    }

    // One item in its socket, with a brass quantity tick in the corner.
    internal static Widget ItemSocket(DailyRewardItem item, float socket, ICoreClientAPI? capi, bool dimmed)
    {
        // A null stack from Resolve shows a dot at half the socket size. A resolved stack is drawn
        // at 82% of the socket. The quantity tick's negative offsets push it 3 units past the
        // socket's edges.
        var stack = DailyRewardIcon.Resolve(item, capi);
        return new SizedBox(socket, socket, new Stack(
        [
            new Positioned(0, 0, 0, 0, null, null, DailySurface.Socket(socket, stack == null
                    ? new Icon("belvarex", "textures/icons/circle-dot.svg", socket * 0.5f, AtlasPalette.VellumMuted)
                    : new ItemStackDisplay(stack, socket * 0.82f, socket * 0.82f),
                !dimmed)),
            new Positioned(null, null, -3, -3, null, null, new Container(new BoxStyle
            {
                Gradient = AtlasUi.BrassFace(false), Border = Border.All(1, AtlasPalette.NightDeep),
                CornerRadius = new(3), Padding = EdgeInsets.Ltrb(4, 0, 4, 1)
            }, AtlasUi.Figures("×" + item.Quantity, AtlasUi.Label with
            {
                FontFamily = "EB Garamond", FontSize = DailyType.Note, Weight = FontWeight.Bold,
                Color = AtlasPalette.IronGallInk
            })))
        ]));
    }

    // An inline spark chip.
    internal static Widget Splinter(float size) =>
        new Image("belvarex", "textures/splinter-of-spark.png", width: size, height: size,
            blendMode: SkiaSharp.SKBlendMode.Modulate);

    // The prize's face on the page: the item itself where the game has one,
    // a marked dot where it does not, then its count.
    internal static List<Widget> ItemChips(DailyCardPacket card, float icon, ICoreClientAPI? capi, bool dimmed)
    {
        // Unlike RewardLine, every item is listed with no cap and no coin entry. The fallback dot
        // is drawn at 80% of the icon size.
        var ink = dimmed ? AtlasPalette.VellumMuted : AtlasPalette.Vellum;
        // The capacity is preset to the item count, since exactly one chip is added per item.
        var chips = new List<Widget>(card.Items.Count);
        foreach (var item in card.Items)
        {
            var stack = DailyRewardIcon.Resolve(item, capi);
            Widget face = stack == null
                ? new Icon("belvarex", "textures/icons/circle-dot.svg", icon * 0.8f, AtlasPalette.VellumMuted)
                : new ItemStackDisplay(stack, icon, icon);
            chips.Add(new Row(4, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Min,
                [face, AtlasUi.Figures("×" + item.Quantity, AtlasUi.Caption with { Color = ink })]));
        }
        return chips;
    }

    // ===== the lit plate ===================================================
    //
    // Two shadows and nothing else: the room's own rest shadow, and the gold
    // cast of the light itself.

    static readonly BoxShadow[] LampShadowRest =
    [
        AtlasUi.RestShadow[0],
        new(AtlasPalette.BurnishedGold.WithAlpha(0.12f), Vector2.Zero, 8, 0)
    ];

    /// <summary>
    /// LampShadow switches to this set once the lamp reaches 0.5. Compared with the rest set, the
    /// gold cast goes from alpha 0.12 to 0.3 and from blur 8 to 18. Both sets take
    /// AtlasUi.RestShadow[0], so that array must not be empty.
    /// </summary>
    static readonly BoxShadow[] LampShadowLit =
    [
        AtlasUi.RestShadow[0],
        new(AtlasPalette.BurnishedGold.WithAlpha(0.3f), Vector2.Zero, 18, 0)
    ];

    // ===== the burst behind the active card ================================

    static readonly Widget[] Rays = Enumerable.Range(0, 12).Select(i => (Widget)new Center(
        Transform.Rotate(new Container(new BoxStyle
        {
            Width = 2, Height = 520, Color = AtlasPalette.BurnishedGold.WithAlpha(0.07f)
        }), i * (float)Math.PI / 6, Alignment.Center))).ToArray();
}
