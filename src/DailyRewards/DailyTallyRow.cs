/*
 * Builds one day's row of the daily reward calendar from a DailyCardPacket: a day token column,
 * the day's item chips and a coin column, inside an animated box whose fill, border and opacity
 * follow the card's state. The row's only state of its own is a hover flag. The card, client API,
 * event flag, row height and claim callback come through the constructor and are read again on
 * every build. An available day is wrapped in a gesture detector that plays a click and then calls
 * the claim callback. A locked day is wrapped in a disabled action with a translated refusal hint,
 * and a claimed day is returned with no input handling.
 */
using System;
using System.Collections.Generic;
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
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Alignment = Gui.Widgets.Layout.Alignment;

namespace belvarex.DailyRewards;

/// <summary>
/// One day of the tally: the day's lozenge (its figure, with the taken seal laid over it once the day is
/// claimed), the day's item chips and its coins. Only the day that is open for claiming is a click target;
/// a locked day explains on hover why it cannot be claimed.
/// </summary>
internal class DailyTallyRow : StatefulWidget
{
    /// <summary>
    /// Side of the day lozenge and the open-day coin. It also fixes where the seal sits and how
    /// long the strands are.
    /// </summary>
    private const float TokenSize = 30f;
    /// <summary>
    /// Fixed width of the coin column. It is kept even when a day has no coins, so the item column
    /// ends at the same place on every row.
    /// </summary>
    private const float CoinColumn = 74f;

    /// <summary>
    /// The row never writes to Card. It shows a different state only when it is built with a card
    /// whose State reads differently.
    /// </summary>
    public DailyTallyRow(DailyCardPacket card, ICoreClientAPI capi, bool eventActive, float rowHeight, Action onClaim)
        : base(null)
    {
        Card = card;
        Capi = capi;
        EventActive = eventActive;
        RowHeight = rowHeight;
        OnClaim = onClaim;
    }

    public DailyCardPacket Card { get; }

    public ICoreClientAPI Capi { get; }

    public bool EventActive { get; }

    public float RowHeight { get; }

    /// <summary>
    /// 62% of the row height, clamped to 28..44: a row of 56 gives 34.72, a row of 40 gives 24.8
    /// and is raised to 28, and a row of 80 gives 49.6 and is capped at 44.
    /// </summary>
    public float IconSize => Math.Clamp(RowHeight * 0.62f, 28f, 44f);

    public Action OnClaim { get; }

    /// <inheritdoc/>
    public override State CreateState() => new DailyTallyRowState();

    private class DailyTallyRowState : State<DailyTallyRow>
    {
        /// <summary>
        /// Set only by the hover handlers on open and locked rows. A claimed row has no handlers,
        /// so this flag never changes for it.
        /// </summary>
        private bool _hovered;

        /// <summary>
        /// Read through Widget, so each build uses the card the current widget carries.
        /// </summary>
        private DailyCardState State => (DailyCardState)Widget.Card.State;

        /// <inheritdoc/>
        public override Widget Build(BuildContext context)
        {
            DailyCardState state = State;
            var sound = context.GetSoundPlayer();
            bool open = state == DailyCardState.Available;
            bool held = state == DailyCardState.Claimed;

            // The hover fill is suppressed for a claimed day, and the gold border shows only for
            // the open one. The contents are drawn at full opacity when open, 0.78 when claimed
            // and 0.55 when locked. Because AnimatedContainer eases between styles, hover changes
            // fade in over AtlasUi.Medium rather than snapping.
            var contents = new SizedBox(
                height: Widget.RowHeight,
                child: new AnimatedContainer(
                    new BoxStyle
                    {
                        Color = _hovered && !held
                            ? AtlasPalette.StateHover
                            : Vector4.Zero,
                        // Only the open gate wears a gold hairline, brighter under the pointer.
                        Border = Border.All(1f, open
                            ? AtlasPalette.BurnishedGold.WithAlpha(_hovered ? 0.55f : 0.3f)
                            : Vector4.Zero),
                        CornerRadius = new Vector4(3f),
                    },
                    AtlasUi.Medium,
                    Curves.EaseOutCubic,
                    child: new Padding(
                        EdgeInsets.Ltrb(16f, 0f, 0f, 0f),
                        child: new Opacity(open ? 1f : held ? 0.78f : 0.55f,
                            child: new Row(
                                spacing: 12f,
                                mainAxisAlignment: MainAxisAlignment.Start,
                                crossAxisAlignment: CrossAxisAlignment.Center,
                                mainAxisSize: MainAxisSize.Max,
                                children: new[]
                                {
                                    DayToken(state, open),
                                    new Expanded(Items(open)),
                                    Coins(open),
                                })))));

            // Only the available day accepts a tap. A tap plays a slightly varied click and hands
            // control to the page through OnClaim.
            if (open)
            {
                // A tray option, not a system link: the hand, not the underline cursor
                // (the trade market's lot rows ask the same).
                return new MouseRegion(
                    new GestureDetector(contents,
                        onTapUp: _ =>
                        {
                            sound.Play("click", Pitch.Varied(0.95f, 0.05f), 0.2f);
                            // The sound is started before the callback, so it plays even if the
                            // claim rebuilds or replaces this row.
                            Widget.OnClaim();
                        },
                        onMouseEnter: _ => SetState(() => _hovered = true),
                        onMouseLeave: _ => SetState(() => _hovered = false)),
                    cursor: MouseCursor.LinkSelect);
            }

            // A locked day still tracks hover so it gets the hover fill, but the tap is withheld
            // and a reason is shown instead.
            if (state == DailyCardState.Locked)
            {
                // While the event runs, a locked day is one not yet reached (NotUnlocked). Outside the
                // event, every locked day gets the EventClosed refusal. The key comes from
                // DailyRewardsPageState.RefusalKey and is translated with Lang.Get.
                DailyClaimStatus refusal = Widget.EventActive
                    ? DailyClaimStatus.NotUnlocked
                    : DailyClaimStatus.EventClosed;
                return new MouseRegion(
                    AtlasUi.DisabledAction(contents, Lang.Get(DailyRewardsPageState.RefusalKey(refusal))),
                    onEnter: _ => SetState(() => _hovered = true),
                    onExit: _ => SetState(() => _hovered = false));
            }

            // The held gate is never hover-marked at all, so its resting face reads as a placed seal,
            // not a target whose affordance went missing.
            return contents;
        }

        /// <summary>
        /// The lozenge's column: the day's coin while the day is open; otherwise the day's figure, with the
        /// taken seal laid over its lower-right corner once the day is claimed. Strands run above and below.
        /// </summary>
        private Widget DayToken(DailyCardState state, bool open)
        {
            Widget face;
            if (open)
            {
                // An open day shows the coin for its DayIndex in place of the numbered lozenge.
                face = DailyHero.DayCoin(Widget.Card.DayIndex, TokenSize);
            }
            else
            {
                // The seal is offset by 30 - 18.6 = 11.4 on both axes, so its lower-right corner
                // lines up with the lozenge's.
                float sealSize = 18.6f;
                var layers = new List<Widget> { Lozenge(state) };
                if (state == DailyCardState.Claimed)
                {
                    layers.Add(new Positioned(
                        TokenSize - sealSize,
                        TokenSize - sealSize,
                        child: new DailySeal(DailySeal.Taken, sealSize)));
                }

                face = new Stack(layers);
            }

            // The column is strand, face, strand. Each strand is (RowHeight - 30) / 2 tall but
            // never under 6: a row of 56 gives 13 each, so the three pieces fill the row, while a
            // row of 36 still gives 6.
            return new SizedBox(
                width: 34f,
                height: Widget.RowHeight,
                child: new Column(
                    mainAxisAlignment: MainAxisAlignment.Center,
                    crossAxisAlignment: CrossAxisAlignment.Center,
                    mainAxisSize: MainAxisSize.Min,
                    children: new[] { Strand(), face, Strand() }));
        }

        private Widget Lozenge(DailyCardState state)
        {
            // The border is a little stronger for a claimed day (0.30) than for a locked one
            // (0.18).
            BoxStyle plate = new()
            {
                Width = TokenSize,
                Height = TokenSize,
                // Opaque charcoal, so the figure reads against the ground rather than through it.
                Color = AtlasPalette.NightDeep,
                Border = Border.All(1f, AtlasPalette.BurnishedGold.WithAlpha(
                    state == DailyCardState.Claimed ? 0.30f : 0.18f)),
                CornerRadius = new Vector4(3f),
            };

            // DayIndex is printed exactly as stored, with no offset added.
            int number = Widget.Card.DayIndex;
            TextStyle figure = AtlasUi.Label;
            figure.FontFamily = "EB Garamond";
            figure.FontSize = DailyType.Row;
            figure.Weight = FontWeight.Medium;
            figure.Color = AtlasPalette.VellumMuted;

            return new Container(plate,
                child: new Center(
                    child: AtlasUi.Figures(number.ToString(), figure)));
        }

        /// <summary>One strand above or below the lozenge.</summary>
        private Widget Strand() =>
            new Container(
                new BoxStyle
                {
                    Width = 1.5f,
                    Height = MathF.Max(6f, (Widget.RowHeight - TokenSize) / 2f),
                    Color = AtlasPalette.BurnishedGold.WithAlpha(0.22f),
                });

        private Widget Items(bool open)
        {
            // A day that is not open asks for settled chips.
            List<Widget> chips = DailyHero.ItemChips(Widget.Card, Widget.IconSize,
                Widget.Capi, dimmed: !open);
            // With no chips, an empty box still fills the Expanded slot, so the coin column stays
            // right-aligned. Otherwise chips wrap onto extra runs when they exceed the width.
            return chips.Count == 0
                ? new SizedBox()
                : new Wrap(
                    FlexDirection.Row,
                    spacing: 12f,
                    runSpacing: 2f,
                    alignment: MainAxisAlignment.Start,
                    crossAxisAlignment: CrossAxisAlignment.Start,
                    children: chips);
        }

        /// <summary>
        /// The day's coins: a splinter beside the figure, bright and stamped in burnished gold while the day
        /// is open, muted otherwise.
        /// </summary>
        private Widget Coins(bool open)
        {
            // Zero or negative coins give an empty box of the same size, so the coins are hidden
            // but the layout does not shift.
            if (Widget.Card.Coins <= 0)
            {
                return new SizedBox(CoinColumn, Widget.RowHeight);
            }

            TextStyle figure = AtlasUi.Label;
            figure.FontFamily = "EB Garamond";
            figure.FontSize = DailyType.Row;
            figure.Weight = FontWeight.Bold;
            // Bright gold marks the claimable amount; every other day uses the muted vellum tone.
            figure.Color = open ? AtlasPalette.GoldBright : AtlasPalette.VellumMuted;

            // The splinter and amount are pushed to the column's right edge. The stamp colour's
            // alpha is 0 unless the day is open, so only the open amount looks stamped.
            return new SizedBox(
                width: CoinColumn,
                height: Widget.RowHeight,
                child: new Row(
                    spacing: 4f,
                    mainAxisAlignment: MainAxisAlignment.End,
                    crossAxisAlignment: CrossAxisAlignment.Center,
                    mainAxisSize: MainAxisSize.Max,
                    children: new Widget[]
                    {
                        DailyHero.Splinter(15f),
                        AtlasUi.Figures(
                            Widget.Card.Coins.ToString(),
                            AtlasUi.Stamped(
                                figure,
                                AtlasPalette.BurnishedGold.WithAlpha(open ? 0.45f : 0f))),
                    }));
        }
    }
}
