/*
 * Builds the client calendar page from the shared DailyRewardModel. It shows a masthead with
 * attendance, the live countdown and the last refusal, then a hero for the open day and a
 * scrolling tally of every day. The page asks the server for state when it opens, and repaints
 * whenever the model notifies it and once a second while an event runs. Claims from the hero and
 * the rows go through DailyRewardModSystem.Claim, and their outcome reaches the page only as a new
 * model state. The animation and scroll controllers are created in InitState and must all be
 * released in Dispose.
 */
using System.Collections.Generic;
using System.Linq;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Gestures;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using belvarex.ShipWidgets;
using belvarex.ShipWidgets.Atlas;
using belvarex.ShipWidgets.Atlas.Pages;
using belvarex.ShipWidgets.Atlas.Widgets;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace belvarex.DailyRewards;

/// <summary>
/// The event calendar page: a masthead with attendance, the hero for the open day and the tally of days.
/// </summary>
public class DailyRewardsPage : StatefulWidget
{
    public DailyRewardsPage(ICoreClientAPI capi, DailyRewardModSystem system) : base(null)
    {
        Capi = capi;
        System = system;
    }

    public ICoreClientAPI Capi { get; }
    public DailyRewardModSystem System { get; }

    public override State CreateState() => new DailyRewardsPageState();
}

public class DailyRewardsPageState : State<DailyRewardsPage>
{
    /// <summary>
    /// Build subtracts these fixed heights from the available height, along with 32 for the two
    /// 16-pixel gaps in the page column.
    /// </summary>
    private const float MastheadHeight = 78f;
    internal const float HeroHeight = 152f;
    /// <summary>
    /// Bounds on each tally row's height; rows never shrink below MinRowHeight, so a small window
    /// relies on the board scroll instead.
    /// </summary>
    private const float MinRowHeight = 44f;
    private const float MaxRowHeight = 96f;

    /// <summary>Drives the staggered entrance of the tally rows when the page opens.</summary>
    private AnimationController _reveal;

    /// <summary>The ship lamp's gentle respiration; loops while a gift is open.</summary>
    private AnimationController _lamp;

    /// <summary>
    /// Scrolls the row tally when the rows outgrow the board.
    /// </summary>
    private ScrollController _boardScroll;

    /// <summary>
    /// Repaints the countdown once a second, so a player watching the page sees it count down without having
    /// to reopen it.
    /// </summary>
    private Ticker _countdown;
    private System.TimeSpan _sinceRepaint;

    private DailyRewardModel Model => Widget.System.Model;

    public override void InitState()
    {
        base.InitState();

        _reveal = new AnimationController(System.TimeSpan.FromMilliseconds(620),
            Element.Owner.GetTickerProvider());
        // Started once here, so the rows stagger in only when the page opens and not on later
        // rebuilds.
        _reveal.Forward();

        _boardScroll = new ScrollController();

        _lamp = new AnimationController(System.TimeSpan.FromMilliseconds(2400), Element.Owner.GetTickerProvider());
        // Reversing at the end and restarting at the start makes the lamp swing back and forth
        // until Build calls Stop.
        _lamp.OnStatusChanged += status =>
        {
            if (status == AnimationStatus.Completed) _lamp.Reverse();
            else if (status == AnimationStatus.Dismissed) _lamp.Forward();
        };

        // The model lives on the mod system and outlives the page, so this listener must be
        // removed in Dispose.
        Model.AddListener(OnModelChanged);

        _countdown = Element.Owner.GetTickerProvider().CreateTicker(OnTick);
        _countdown.Start();

        // Requested on every open, so the page shows current attendance. While the model holds no
        // cards, Build shows the loading state.
        Widget.System.RequestState();
    }

    public override void Dispose()
    {
        _countdown.Dispose();
        // Without this, the model would keep calling SetState on a disposed state after the page
        // closes.
        Model.RemoveListener(OnModelChanged);
        _lamp.Dispose();
        _reveal.Dispose();
        _boardScroll.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Throttled to once a second: the countdown reads in minutes, so repainting at frame rate would burn the
    /// element tree for a clock nobody can see change faster than that.
    /// </summary>
    private void OnTick(System.TimeSpan delta)
    {
        // Nothing on the page changes with time when no event runs, so the ticker does nothing
        // then.
        if (!Model.EventActive) return;

        _sinceRepaint += delta;
        if (_sinceRepaint < System.TimeSpan.FromSeconds(1)) return;
        // Resetting to zero drops the overshoot, so each repaint lands slightly after a full
        // second has passed.
        _sinceRepaint = System.TimeSpan.Zero;

        // An empty SetState is enough to rebuild, and the rebuild reads the new UntilNextBoundary.
        SetState(() => { });
    }

    private void OnModelChanged() => SetState(() => { });

    /// <summary>
    /// The page is laid out for a 711x574 view when the constraints are unbounded; the board's rows share
    /// whatever height the space leaves them, within a bounded range, so a short window shrinks the rows
    /// instead of pushing the footer off the board.
    /// </summary>
    public override Widget Build(BuildContext context)
    {
        var cards = Model.Cards;
        if (cards.Count == 0)
        {
            return AtlasUi.EmptyState(
                Lang.Get("belvarex:dailyrewards-loading"),
                Lang.Get("belvarex:dailyrewards-loading-hint"));
        }

        var open = cards.FirstOrDefault(c => c.State == (int)DailyCardState.Available);
        // Build runs often, so the lamp starts only when an available day exists and it is idle,
        // and stops once none remains; IsAnimating keeps a running loop from restarting.
        if (open != null && !_lamp.IsAnimating) _lamp.Forward();
        else if (open == null && _lamp.IsAnimating) _lamp.Stop();

        return new LayoutBuilder((ctx, constraints) =>
        {
            const float defaultHeight = 574;
            float maxHeight = constraints.MaxHeight;
            // Non-finite or zero constraints fall back to the 711x574 design size.
            float height = float.IsFinite(maxHeight) && maxHeight > 0 ? maxHeight : defaultHeight;

            float maxWidth = constraints.MaxWidth;
            const float defaultWidth = 711;
            float width = float.IsFinite(maxWidth) && maxWidth > 0 ? maxWidth : defaultWidth;

            // Example: at 574 high with 7 days, (574 - 78 - 152 - 32) / 7 is about 44.6, just
            // above the minimum. With 3 days the result would be 104, clamped to 96.
            float rowHeight = System.Math.Clamp(
                (height - MastheadHeight - HeroHeight - 32) / cards.Count, MinRowHeight, MaxRowHeight);

            // The hero receives the first available day to claim, and separately the first
            // unclaimed day, which may still be locked.
            return new Column(16, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Max, new Widget[]
            {
                BuildMasthead(),
                new DailyHero(open, cards.FirstOrDefault(c => c.State != (int)DailyCardState.Claimed), cards, Model,
                    Widget.Capi, _lamp, width, Widget.System.Claim),
                new Expanded(BuildTally(cards, rowHeight)),
            });
        });
    }

    private Widget BuildMasthead()
    {
        int total = Model.Cards.Count;
        int attended = Model.AttendedDays;

        // One badge for the event's life; the countdown to the next day shows only while the event runs.
        AtlasBadge status = Model.EventActive
            ? new AtlasBadge(Lang.Get("belvarex:dailyrewards-running"), BadgeTone.Good)
            : new AtlasBadge(Lang.Get("belvarex:dailyrewards-closed"), BadgeTone.Info);

        var header = new Row(12, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Max, new Widget[]
        {
            new Expanded(new Text(Lang.Get("belvarex:dailyrewards-title"), AtlasUi.Headline)),
            status,
        });

        // The gauge fraction falls back to 0 when there are no days, avoiding a division by zero.
        var figures = new List<Widget>
        {
            new AtlasCountUp(attended, AtlasUi.Stamped(AtlasUi.Display, AtlasPalette.BurnishedGold) with
            {
                Color = AtlasPalette.GoldBright,
            }),
            AtlasUi.Figures($"/{total}", AtlasUi.Display with
            {
                FontSize = DailyType.Figure, Color = AtlasPalette.VellumMuted,
            }),
            new Expanded(new Padding(EdgeInsets.Only(left: 8), new AtlasGauge(
                total > 0 ? (float)attended / total : 0))),
        };
        // The countdown joins the row only while an event runs, matching the running badge.
        if (Model.EventActive)
        {
            figures.Add(AtlasUi.Figures(
                Lang.Get("belvarex:dailyrewards-next-in", FormatLeft(Model.UntilNextBoundary)),
                AtlasUi.Caption));
        }

        var meter = new Column(8, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min, new Widget[]
        {
            header,
            new Row(8, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Max, figures),
        });

        // The refusal badge sits under the meter for as long as the model holds LastRefusal.
        if (Model.LastRefusal is { } refusal)
        {
            return new Column(8, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min, new Widget[]
            {
                meter,
                new Row(0, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Min,
                    new Widget[] { new AtlasBadge(Lang.Get(RefusalStamp(refusal)), BadgeTone.Danger) }),
            });
        }

        return meter;
    }

    /// <summary>
    /// The full calendar as rows, one staggered in at a time. The server still withholds items and coins
    /// from locked days; this only decides what changes face.
    /// </summary>
    private Widget BuildTally(System.Collections.Generic.IReadOnlyList<DailyCardPacket> cards, float rowHeight)
    {
        var rows = new System.Collections.Generic.List<Widget>(cards.Count);
        for (int i = 0; i < cards.Count; i++)
        {
            var card = cards[i];
            // card is declared inside the loop, so each row's claim callback captures its own day
            // index, and i sets its place in the staggered reveal.
            rows.Add(AtlasUi.StaggeredReveal(_reveal, i,
                new DailyTallyRow(card, Widget.Capi, Model.EventActive, rowHeight, () => Widget.System.Claim(card.DayIndex))));
        }

        // The inner column sizes to its rows, while the Expanded scroll area takes the rest of the
        // board height; _boardScroll scrolls the rows once they outgrow it.
        return new Column(0, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min, new Widget[]
        {
            new Expanded(AtlasUi.Scroll(_boardScroll,
                new Padding(EdgeInsets.Only(left: 0, top: 4, right: 8, bottom: 16),
                    new Column(0, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Min, rows)))),
        });
    }

    /// <summary>min:sec under an hour, then hours:min, for the countdown to the next day.</summary>
    internal static string FormatLeft(System.TimeSpan left)
        => left.TotalHours < 1 ? $"{left.Minutes}:{left.Seconds:00}" : $"{(int)left.TotalHours}:{left.Minutes:00}";

    /// <summary>The lang key explaining a refusal.</summary>
    internal static string RefusalKey(DailyClaimStatus status) => status switch
    {
        DailyClaimStatus.AlreadyClaimed => "belvarex:dailyrewards-refuse-claimed",
        DailyClaimStatus.NotUnlocked => "belvarex:dailyrewards-refuse-locked",
        DailyClaimStatus.EventClosed => "belvarex:dailyrewards-refuse-closed",
        _ => "belvarex:dailyrewards-refuse-unavailable",
    };

    /// <summary>The lang key of the masthead badge for the saved refusal.</summary>
    internal static string RefusalStamp(DailyClaimStatus status) => status switch
    {
        DailyClaimStatus.AlreadyClaimed => "belvarex:dailyrewards-claimed",
        DailyClaimStatus.NotUnlocked => "belvarex:dailyrewards-locked",
        DailyClaimStatus.EventClosed => "belvarex:dailyrewards-closed",
        _ => "belvarex:dailyrewards-unavailable",
    };
}

/// <summary>
/// Shared surfaces for the calendar: the lamp glow, the socket floor and the disk seats.
/// </summary>
internal static class DailySurface
{
    /// <summary>
    /// The ship lamp's glow behind the focused disk: a warm bloom fading out from the centre.
    /// </summary>
    internal static readonly Gradient Lamp = new RadialGradient(
        new Vector2(0.5f, 0.5f), 0.62f,
        new[]
        {
            new GradientStop(AtlasPalette.BurnishedGold.WithAlpha(0.28f), 0f),
            new GradientStop(AtlasPalette.BurnishedGold.WithAlpha(0.08f), 0.45f),
            new GradientStop(AtlasPalette.BurnishedGold.WithAlpha(0f), 1f),
        });

    /// <summary>
    /// Each disk's floor: PanelRaised at the centre fading into NightBase at the rim.
    /// </summary>
    internal static readonly Gradient SocketFloor = new RadialGradient(
        new Vector2(0.5f, 0.38f), 0.72f,
        new[]
        {
            new GradientStop(AtlasPalette.PanelRaised, 0f),
            new GradientStop(AtlasPalette.NightBase, 1f),
        });

    /// <summary>
    /// Each disk's seat at rest: the resting shadow plus a faint inner highlight.
    /// </summary>
    internal static readonly BoxShadow[] Gleam =
    {
        AtlasUi.RestShadow[0],
        new(AtlasPalette.Vellum.WithAlpha(0.12f), new Vector2(0, 1), 2, 0, Inset: true),
    };

    /// <summary>
    /// Matches Gleam but with the hover shadow; Socket uses it for a lit seat.
    /// </summary>
    internal static readonly BoxShadow[] GleamHover =
    {
        AtlasUi.HoverShadow[0],
        new(AtlasPalette.Vellum.WithAlpha(0.12f), new Vector2(0, 1), 2, 0, Inset: true),
    };

    /// <summary>
    /// A dial's seat: the socket floor, a rim that brightens when lit, then the child centred inside.
    /// </summary>
    internal static Widget Socket(float size, Widget child, bool lit) => new Container(new BoxStyle
    {
        Width = size,
        Height = size,
        Gradient = SocketFloor,
        Border = Border.All(1, lit ? AtlasPalette.BurnishedGold.WithAlpha(0.75f) : AtlasPalette.BurnishedGold.WithAlpha(0.28f)),
        CornerRadius = new Vector4(size * 0.22f),
        BoxShadows = lit ? GleamHover : Gleam,
    }, new Center(child: child));
}
