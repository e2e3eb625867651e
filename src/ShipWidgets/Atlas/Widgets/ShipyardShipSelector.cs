/*
 * Builds the shipyard header for one ship from values fixed at construction. It shows a tier badge
 * whose tooltip explains progress, the ship name with an optional specialization, a standing
 * summary, and controls. Build assembles the identity row and the control list, then a
 * LayoutBuilder chooses a layout by available width: width-capped counters at 900 or more, one
 * caption line from 760 to 900, and a stacked column with a wrapping caption below 760. Selection
 * changes go out only through the index callback; the tree reset goes through the optional actions
 * object.
 */
using System;
using System.Collections.Generic;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using Gui.Widgets.Overlay;
using OpenTK.Mathematics;
using Vintagestory.API.Config;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// Selected-ship identity, rendered as an instrument panel: the patent badge leads, the ship name and
/// specialization follow, and the ship's standing figures (points, nodes crossed, voyages) are
/// set down as counters in a definition strip. The standings share a single density so the three are
/// read together rather than as prose. Node figures show taken over the permitted total.
/// </summary>
public class ShipyardShipSelector : StatelessWidget
{
    /// <summary>
    /// Edge length handed to TierBadge for the patent medal.
    /// </summary>
    private const float MedalSize = 28f;

    /// <summary>
    /// Below this width the identity and the actions stack vertically instead of sharing one row.
    /// </summary>
    private const float StackWidth = 760f;

    /// <summary>
    /// At or above this width the standing is shown as separate counters instead of a single
    /// caption line.
    /// </summary>
    private const float WideWidth = 900f;

    /// <summary>
    /// Taken off the counters' width cap whenever the control list has any entry, so the counters
    /// cannot grow into the buttons.
    /// </summary>
    private const float ControlsReserve = 400f;

    /// <summary>
    /// Always taken off the counters' width cap, together with a fixed 12 units.
    /// </summary>
    private const float IdentityReserve = 36f;

    /// <summary>
    /// The widget keeps no state of its own, so a chosen index only shows once the caller rebuilds
    /// it with new values.
    /// </summary>
    public ShipyardShipSelector(
        IReadOnlyList<AtlasShipVm> ships,
        int selectedIndex,
        Action<int> onSelectIndex,
        AtlasShipVm currentShip,
        IAtlasActions? actions,
        int maxPurchasedNodes)
    {
        Ships = ships;
        SelectedIndex = selectedIndex;
        OnSelectIndex = onSelectIndex;
        CurrentShip = currentShip;
        Actions = actions;
        MaxPurchasedNodes = maxPurchasedNodes;
    }

    public IReadOnlyList<AtlasShipVm> Ships { get; }

    public int SelectedIndex { get; }

    public Action<int> OnSelectIndex { get; }

    public AtlasShipVm CurrentShip { get; }

    public IAtlasActions? Actions { get; }

    public int MaxPurchasedNodes { get; }

    public override Widget Build(BuildContext context)
    {
        var ship = CurrentShip;
        // The stepper buttons appear only when there are at least two ships to cycle through.
        bool hasMultiple = Ships.Count > 1;

        // Identity: patent badge, then the name in display serif and the specialization.
        var identityCells = new List<Widget> { BuildTier(ship) };
        identityCells.Add(new Expanded(
            new Text(ship.Name, AtlasUi.Stamped(AtlasUi.Headline, AtlasPalette.BurnishedGold) with
            {
                FontSize = 22f,
                Color = AtlasPalette.BurnishedGold,
            }),
            flex: 1));

        if (!string.IsNullOrEmpty(ship.Specialization))
        {
            identityCells.Add(new Flexible(
                new Text(Lang.Get($"belvarex:shiptrading-gui-sy-spec-{ship.Specialization}"), AtlasUi.Caption),
                flex: 1));
        }

        var identity = new Row(8f, mainAxisSize: MainAxisSize.Max, children: identityCells);

        // Actions: selection steppers and the one-time reset.
        var controls = new List<Widget>();
        if (hasMultiple)
        {
            // Adding Count before the modulo keeps the index non-negative. For example, index 0 of
            // 3 ships gives (0 - 1 + 3) % 3 = 2, which wraps to the last ship.
            controls.Add(new AtlasActionButton(
                "◀",
                () => OnSelectIndex.Invoke((SelectedIndex - 1 + Ships.Count) % Ships.Count),
                emphasis: ActionEmphasis.Ghost));
            // Wraps forward, so index 2 of 3 ships gives (2 + 1) % 3 = 0.
            controls.Add(new AtlasActionButton(
                "▶",
                () => OnSelectIndex.Invoke((SelectedIndex + 1) % Ships.Count),
                emphasis: ActionEmphasis.Ghost));
        }

        // BuildResetButton also checks ownership. For a ship that is not the player's it returns a
        // zero-sized box, which still counts as a control for the width reserve and the controls
        // row below.
        if (!ship.TreeResetUsed && ship.PurchasedNodes.Count > 0)
        {
            controls.Add(BuildResetButton(ship));
        }

        return new LayoutBuilder((_, constraints) =>
        {
            // Example of the wide cap: at 1000 units with controls the counters get at most 1000 -
            // 12 - 36 - 400 = 552, and 952 without controls. That branch needs at least 900, so
            // the cap there is never lower than 452.
            bool stacked = constraints.MaxWidth < StackWidth;

            // The counters keep their natural width whenever the panel is wide enough to hold the
            // identity beside them (with room to spare for the controls); only in the narrow stacked
            // layout does the stats line soft-wrap rather than clipping against the panel.
            Widget standing = constraints.MaxWidth >= WideWidth
                ? new ConstrainedBox(
                    LayoutConstraints.Loose(
                        Math.Max(200f, constraints.MaxWidth - 12f - IdentityReserve - (controls.Count > 0 ? ControlsReserve : 0f)),
                        float.PositiveInfinity),
                    BuildCounters(ship))
                : BuildStatsLine(ship, wrapped: stacked);

            // Only the stacked layout expands the standing, letting it fill the width left over
            // beside the controls.
            var actionCells = new List<Widget> { stacked ? new Expanded(standing, 1) : standing };
            if (controls.Count > 0)
            {
                actionCells.Add(new Row(8f, children: controls));
            }

            // In the single-row layout the actions keep their natural width, and the expanded
            // identity takes whatever space is left.
            var actions = new Row(12f, mainAxisSize: stacked ? MainAxisSize.Max : MainAxisSize.Min, children: actionCells);
            var padding = EdgeInsets.Symmetric(4f, 0f);

            // Wide layout: identity on the left filling the spare space, with standing and
            // controls after it on the same row.
            if (!stacked)
            {
                return new Padding(
                    padding,
                    new Row(
                        12f,
                        mainAxisSize: MainAxisSize.Max,
                        children: new Widget[] { new Expanded(identity, 1), actions }));
            }

            // Stacked layout: the identity sits above the actions, and both are stretched to the
            // full panel width.
            return new Padding(
                padding,
                new Column(
                    8f,
                    crossAxisAlignment: CrossAxisAlignment.Stretch,
                    children: new Widget[] { identity, actions }));
        });
    }

    /// <summary>
    /// The ship's standing as counters sharing one density - capped by the wide layout's loose
    /// constraints so they keep their full width rather than growing toward the action buttons.
    /// </summary>
    private Widget BuildCounters(AtlasShipVm ship)
    {
        // A cap of zero or less means there is no limit. Otherwise the node counter turns red once
        // the bought count reaches or passes the cap.
        bool atNodeCap = MaxPurchasedNodes > 0 && ship.PurchasedNodes.Count >= MaxPurchasedNodes;

        return new Wrap(
            spacing: 12f,
            runSpacing: 4f,
            crossAxisAlignment: CrossAxisAlignment.Center,
            children: new[]
            {
                Counter(Lang.Get("belvarex:shiptrading-gui-sy-pts"), PointsText(ship), AtlasPalette.Vellum),
                Counter(Lang.Get("belvarex:shiptrading-gui-sy-header-stats-nodes"), NodeText(ship), atNodeCap ? AtlasPalette.SignalRed : AtlasPalette.Vellum),
                Counter(Lang.Get("belvarex:shiptrading-gui-sy-voy"), ship.CompletedVoyages.ToString(), AtlasPalette.Vellum),
            });
    }

    /// <summary>
    /// Used between 760 and 900 units on one line, and below 760 with wrapping so the text breaks
    /// instead of being clipped.
    /// </summary>
    private Widget BuildStatsLine(AtlasShipVm ship, bool wrapped)
    {
        bool atNodeCap = MaxPurchasedNodes > 0 && ship.PurchasedNodes.Count >= MaxPurchasedNodes;
        var style = atNodeCap
            ? AtlasUi.Caption with { Color = AtlasPalette.SignalRed }
            : AtlasUi.Caption;

        if (wrapped)
        {
            // MaxLines 0 is paired with SoftWrap here, so the caption can run onto as many lines
            // as it needs.
            style = style with { SoftWrap = true, MaxLines = 0 };
        }

        return new Text(
            Lang.Get("belvarex:shiptrading-gui-sy-header-stats", PointsText(ship), NodeText(ship), ship.CompletedVoyages),
            style);
    }

    /// <summary>
    /// A threshold of zero or less marks the top tier and shows bare points. Otherwise it shows
    /// progress, such as 40 points toward 100 as "40/100".
    /// </summary>
    private static string PointsText(AtlasShipVm ship) =>
        ship.PointsForNextTier <= 0 ? ship.TierPoints.ToString() : $"{ship.TierPoints}/{ship.PointsForNextTier}";

    /// <summary>
    /// Same scheme as the node cap: with no cap only the count shows, otherwise for example "7/10".
    /// </summary>
    private string NodeText(AtlasShipVm ship) =>
        MaxPurchasedNodes <= 0 ? ship.PurchasedNodes.Count.ToString() : $"{ship.PurchasedNodes.Count}/{MaxPurchasedNodes}";

    /// <summary>
    /// A labelled figure: a small label beside a value tinted by its quality.
    /// </summary>
    private static Widget Counter(string label, string value, Vector4 ink) =>
        new Row(
            spacing: 4f,
            crossAxisAlignment: CrossAxisAlignment.Center,
            mainAxisSize: MainAxisSize.Min,
            children: new Widget[]
            {
                new Text(label, AtlasUi.Caption with { FontSize = 15f, Color = AtlasPalette.VellumMuted }),
                AtlasUi.Figures(value, AtlasUi.Label with { FontSize = 16f, Color = ink }),
            });

    /// <summary>
    /// The ship's fabrication: a small patent badge naming the patent class of its tier, with the
    /// points, threshold and lore revealed in its tooltip.
    /// </summary>
    private static Widget BuildTier(AtlasShipVm ship)
    {
        // The Flexible label can shrink within the badge row, so a long patent name does not push
        // the badge out.
        var badgeCells = new List<Widget>
        {
            AtlasUi.TierBadge(ship.Tier, MedalSize),
            new Flexible(
                new Text(Lang.Get("belvarex:shiptrading-gui-sy-patent", AtlasUi.Roman(ship.Tier)), AtlasUi.Label with { Color = AtlasPalette.GoldBright }),
                flex: 1),
        };

        // The badge row acts as the hover trigger, and the tooltip body lists the progress,
        // next-tier and lore lines.
        return new Tooltip(
            child: new Row(spacing: 4f, crossAxisAlignment: CrossAxisAlignment.Center, children: badgeCells),
            tooltip: new Column(
                spacing: 4f,
                crossAxisAlignment: CrossAxisAlignment.Stretch,
                mainAxisSize: MainAxisSize.Max,
                children: PatentLines(ship)));
    }

    private static List<Widget> PatentLines(AtlasShipVm ship)
    {
        // Clamped at zero so points beyond the threshold never report a negative remainder. For
        // example, 120 of 100 gives 0.
        int pointsRemaining = Math.Max(0, ship.PointsForNextTier - ship.TierPoints);

        // The lore key clamps the tier to 1–3: tiers above 3 reuse the tier 3 lore, and tier 0 or
        // below uses tier 1.
        return new List<Widget>
        {
            new Text(TierLine(ship), AtlasUi.Caption),
            new Text(
                ship.PointsForNextTier > 0
                    ? Lang.Get("belvarex:shiptrading-gui-sy-tier-next", AtlasUi.Roman(ship.Tier + 1), pointsRemaining)
                    : Lang.Get("belvarex:shiptrading-gui-sy-tier-max"),
                AtlasUi.Caption with { Color = AtlasPalette.GoldBright }),
            new Text(
                Lang.Get($"belvarex:shiptrading-gui-sy-tier-lore-{Math.Clamp(ship.Tier, 1, 3)}"),
                AtlasUi.Caption with { Color = AtlasPalette.VellumMuted, SoftWrap = true }),
        };
    }

    /// <summary>
    /// Shows just the roman tier at the top tier, otherwise the tier with current and required
    /// points.
    /// </summary>
    private static string TierLine(AtlasShipVm ship) =>
        ship.PointsForNextTier <= 0
            ? Lang.Get("belvarex:shiptrading-gui-sy-tier", AtlasUi.Roman(ship.Tier))
            : Lang.Get("belvarex:shiptrading-gui-sy-tier-progress", AtlasUi.Roman(ship.Tier), ship.TierPoints, ship.PointsForNextTier);

    private Widget BuildResetButton(AtlasShipVm ship)
    {
        // Repeats the caller's reset-used and empty-tree checks and adds the ownership check,
        // returning an empty box when any of them fails.
        if (!ship.IsMine || ship.TreeResetUsed || ship.PurchasedNodes.Count == 0)
        {
            return new SizedBox(0f, 0f);
        }

        // The hold action is enabled only when an actions object exists. The null-conditional call
        // also makes the callback do nothing when there is none.
        return new AtlasHoldAction(
            Lang.Get("belvarex:shiptrading-gui-sy-reset"),
            () => Actions?.ResetTree(ship.Id),
            Actions != null,
            ActionEmphasis.Danger);
    }
}
