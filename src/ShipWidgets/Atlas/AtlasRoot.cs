/*
 * Hosts the trading window: a sidebar on the left and the selected page on the right, with a
 * promotion banner stacked on top while one is showing. The root state registers itself on the
 * screen so outside code can switch tabs or call Reload after new data arrives. Reload checks the
 * latest view for tier-ups, arms a three-second countdown and rebuilds. A ticker started in
 * InitState counts that banner down each frame and clears it, and a click on the banner clears it
 * at once. Tab changes go through OnSelect, which ignores the current tab and plays a switch
 * sound.
 */
namespace belvarex.ShipWidgets.Atlas;

using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using SkiaSharp;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using belvarex.ShipWidgets.Atlas.Pages;
using belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// The window shell (root): an <see cref="AtlasSidebar" /> down the left and the six tab pages inside
/// <see cref="AtlasEnter" />. The root also owns the tick that times the promotion celebration.
/// </summary>
public class AtlasRoot : StatefulWidget
{
    /// <summary>Creates the root widget for <see cref="AtlasScreen" />.</summary>
    public AtlasRoot(AtlasGuiModSystem system, AtlasScreen screen)
        : base(null)
    {
        this.System = system;
        this.Screen = screen;
    }

    /// <summary>Gets the net + system.</summary>
    public AtlasGuiModSystem System { get; }

    /// <summary>Gets the screen.</summary>
    public AtlasScreen Screen { get; }

    /// <inheritdoc />
    public override State CreateState() => new AtlasRootState();
}

/// <inheritdoc cref="AtlasRoot" />
public class AtlasRootState : State<AtlasRoot>
{
    /// <summary>
    /// Goes through OnSelect, so selecting the tab already shown does nothing and plays no sound.
    /// </summary>
    internal void SelectTab(int index) => OnSelect(index);

    /// <summary>Celebrates any tier-ups in the current view and rebuilds.</summary>
    internal void Reload()
    {
        // Runs before the rebuild so that the banner text and countdown are already set when Build
        // checks celebration.
        CelebratePromotions();
        SetState(() => { });
    }

    /// <summary>
    /// Index of the shown page, matching the AtlasSidebar tab constants; it starts at 0, the Fleet
    /// page.
    /// </summary>
    int selected;
    string? celebration;
    /// <summary>
    /// Seconds left on the banner; only read while celebration is non-null.
    /// </summary>
    double celebrationLeft;
    Gui.Widgets.Animations.Ticker? ticker;

    /// <inheritdoc />
    public override void InitState()
    {
        base.InitState();
        // Registering here lets the screen reach SelectTab and Reload; Dispose undoes it.
        this.Widget.Screen.RootState = this;
        ticker = Element.Owner.GetTickerProvider().CreateTicker(OnTick);
        ticker.Start();
    }

    /// <inheritdoc />
    public override void Dispose()
    {
        ticker?.Dispose();
        // Cleared only if it still points at this state, so a newer root that registered in the
        // meantime stays reachable.
        if (this.Widget.Screen.RootState == this) this.Widget.Screen.RootState = null;
        base.Dispose();
    }

    void OnTick(TimeSpan dt)
    {
        // Returning early keeps idle ticks from causing rebuilds.
        if (celebration is null) return;
        celebrationLeft -= dt.TotalSeconds;
        // With 3.0 seconds and 60 ticks a second, the banner clears after about 180 ticks; only
        // the tick that reaches zero triggers a rebuild.
        if (celebrationLeft <= 0)
            SetState(() => celebration = null);
    }

    /// <summary>If this view lists tier-ups, celebrate the first promoted ship. Never mutates
    /// <see cref="AtlasViewData.TierUpShipIds" />.</summary>
    void CelebratePromotions()
    {
        var view = this.Widget.System.Data;
        var ids = view?.TierUpShipIds;
        if (view is null || ids is null || ids.Count == 0) return;
        // Takes the first ship, in Ships order, whose Id is listed; if none matches, the banner
        // uses an empty name and tier 1.
        var ship = view.Ships.FirstOrDefault(s => ids.Contains(s.Id));
        celebration = Lang.Get("belvarex:shiptrading-gui-sy-tier-up", ship?.Name ?? "", AtlasUi.Roman(ship?.Tier ?? 1));
        // A promotion that arrives while a banner is showing replaces its text and restarts the
        // full three seconds.
        celebrationLeft = 3.0;
        AtlasSounds.Play(AtlasSounds.TierUp, 0.5f);
    }

    /// <summary>The screen-wide tier-up burst: a pill above the dialog that fades after 3s or vanishes on click.</summary>
    Widget Celebration()
    {
        var backdrop = new BoxStyle { Color = AtlasPalette.NightDeep.WithAlpha(0.6f) };
        var pill = new BoxStyle
        {
            Color = AtlasPalette.MidnightLeather,
            BorderThickness = 1,
            BorderColor = AtlasPalette.BurnishedGold.WithAlpha(0.65f),
            CornerRadius = new(6),
        };
        // The tap handler wraps the backdrop and the pill together, so a click on either dismisses
        // the banner.
        return new GestureDetector(
            new Container(backdrop, new Center(new Padding(
                EdgeInsets.Symmetric(28, 16),
                new Container(pill, new Padding(
                    EdgeInsets.Ltrb(24, 14, 24, 14),
                    new Text(celebration ?? "", AtlasUi.Title with { Color = AtlasPalette.GoldBright })))))),
            _ => SetState(() => celebration = null));
    }

    /// <inheritdoc />
    public override Widget Build(BuildContext context)
    {
        Widget page = new Container(
            new BoxStyle { Color = AtlasPalette.NightBase },
            new Padding(PagePadding(selected), new AtlasEnter(BuildPage(selected), selected)));
        Widget shell = new Container(
            new BoxStyle { Color = AtlasPalette.NightDeep },
            new Row(0, MainAxisAlignment.Start, CrossAxisAlignment.Stretch, MainAxisSize.Max, [
                new AtlasSidebar(
                    selected,
                    OnSelect,
                    this.Widget.System.Data?.Orders.Count ?? 0),
                new Expanded(page)]));

        // The banner is the later Stack child, so it paints above the whole window.
        return celebration is not null ? new Stack([shell, Celebration()]) : shell;
    }

    void OnSelect(int index)
    {
        if (index == selected) return;
        AtlasSounds.Play(AtlasSounds.TabSwitch, 0.25f);
        SetState(() => selected = index);
    }

    // The Fleet page frames to the edges; the Shipyard takes an even margin; the other pages use the
    // standard margin.
    static EdgeInsets PagePadding(int index) => index switch
    {
        AtlasSidebar.TabFleet => EdgeInsets.All(0),
        AtlasSidebar.TabShipyard => EdgeInsets.Ltrb(8, 8, 8, 8),
        _ => EdgeInsets.Ltrb(24, 16, 16, 16),
    };

    /// <summary>The page for a chit index; an unknown index lands on the Log.</summary>
    Widget BuildPage(int index)
    {
        // When no view data exists yet, pages get a fresh empty AtlasViewData rather than null.
        var data = this.Widget.System.Data ?? new AtlasViewData();
        var actions = this.Widget.System.Actions;
        // The Log page takes no actions; any index outside 0 to 4, including TabLog, builds it.
        return index switch
        {
            AtlasSidebar.TabFleet => new FleetPage(data, actions),
            AtlasSidebar.TabShips => new ShipsPage(data, actions),
            AtlasSidebar.TabRoutes => new RoutesPage(data, actions),
            AtlasSidebar.TabOrders => new OrdersPage(data, actions),
            AtlasSidebar.TabShipyard => new ShipyardPage(data, actions),
            _ => new LogPage(data),
        };
    }
}
