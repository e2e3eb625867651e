/*
 * Shows the upgrade tree of one ship at a time. The player's own non-imperial ships are offered,
 * or, when there are none, every non-imperial ship, and ships not owned are shown read-only. A
 * selector changes the chosen index and a node layer draws the upgrade nodes while tracking which
 * one is hovered. A pending ship id left on the mod system instance is taken once to preselect a
 * ship.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Core.Layout;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using belvarex.ShipWidgets.Atlas.Widgets;
using Vintagestory.API.Config;

namespace belvarex.ShipWidgets.Atlas.Pages;

public class ShipyardPage : StatefulWidget
{
    public ShipyardPage(AtlasViewData data, IAtlasActions actions) : base(null)
    {
        Data = data;
        Actions = actions;
    }

    public AtlasViewData Data { get; }
    public IAtlasActions Actions { get; }

    public override State CreateState() => new ShipyardPageState();

    private class ShipyardPageState : State<ShipyardPage>
    {
        /// <summary>
        /// Index into the fleet list built on each pass; it is clamped every build because the list
        /// can change between builds.
        /// </summary>
        private int _shipIdx;
        private int? _hoverNodeId;
        /// <summary>
        /// Set once a pending id has been taken and never reset in this state, so only the first
        /// pending id seen by this page is applied.
        /// </summary>
        private Guid? _pendingShipId;

        public override Widget Build(BuildContext context)
        {
            var mine = Widget.Data.Ships.Where(s => s.IsMine && !s.IsImperial).ToList();
            var fleet = mine.Count > 0
                ? mine
                : Widget.Data.Ships.Where(s => !s.IsImperial).ToList();
            // The shared pending id is cleared after it is read, so it is used only once. If that
            // ship is not in the fleet, the current index is kept.
            if (_pendingShipId is null && AtlasGuiModSystem.Instance?.PendingShipId is { } pending)
            {
                _pendingShipId = pending;
                AtlasGuiModSystem.Instance!.PendingShipId = null;
                var pi = fleet.FindIndex(s => s.Id == pending);
                if (pi >= 0) _shipIdx = pi;
            }
            AtlasGuiModSystem.Instance?.Capi?.Logger.Debug(
                "[sy] Build mine={0} ships={1} nodes={2} tier={3} voyages={4}",
                fleet.Count, Widget.Data.Ships.Count, Widget.Data.UpgradeNodes.Count,
                fleet.Count > 0 ? fleet[0].Tier : -1,
                fleet.Count > 0 ? fleet[0].CompletedVoyages : -1);
            if (fleet.Count == 0) return BuildEmptyState();

            // For example, a stored index of 3 with a two-ship fleet becomes 1.
            _shipIdx = Math.Clamp(_shipIdx, 0, fleet.Count - 1);
            var ship = fleet[_shipIdx];
            // True whenever the fleet fell back to other players' ships, and the node layer is
            // then built read-only.
            var viewOnly = !ship.IsMine;

            var selector = new ShipyardShipSelector(fleet, _shipIdx,
                idx => SetState(() => _shipIdx = idx), ship, Widget.Actions, Widget.Data.MaxPurchasedNodes);
            var nodeLayer = new ShipyardNodeLayer(ship, Widget.Actions, Widget.Data.UpgradeNodes,
                _hoverNodeId, Widget.Data.UpgradeNodes,
                id => SetState(() => _hoverNodeId = id),
                () => SetState(() => _hoverNodeId = null),
                viewOnly);

            var items = new List<Widget>();
            if (viewOnly)
                items.Add(new Text(Lang.Get("belvarex:shiptrading-gui-sy-readonly"),
                    AtlasUi.Label with { Color = AtlasPalette.VellumMuted }));
            items.Add(selector);
            // The stage takes all height left after the notice and the selector, and sizes the
            // node layout to fit the node list.
            items.Add(new Expanded(new ShipyardStage(nodeLayer,
                ShipyardLayout.FitSize(Widget.Data.UpgradeNodes))));
            return new Column(spacing: 4, crossAxisAlignment: CrossAxisAlignment.Stretch, children: items);
        }

        private static Widget BuildEmptyState()
            => AtlasUi.EmptyState(Lang.Get("belvarex:shiptrading-gui-sy-empty"), Lang.Get("belvarex:shiptrading-gui-fleet-empty-hint"));
    }
}
