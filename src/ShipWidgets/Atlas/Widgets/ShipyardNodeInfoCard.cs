/*
 * Builds the hover card for one shipyard upgrade node. It is a fixed-width panel with the node
 * name, role, branch and purchase status, the material cost against the player's inventory, the
 * voyage requirement, prerequisites and a stat preview. Build works out the bought flag and the
 * ShipyardNodeReason gate once. The BuildCost, BuildPrerequisites and BuildPreview helpers then
 * each yield zero or more rows, appended in that order. The state listens to the mod's inventory
 * watcher for its whole lifetime and rebuilds on every change, so owned counts are read again from
 * the player each time.
 */
using System.Collections.Generic;
using System.Linq;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using OpenTK.Mathematics;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// Holds only constructor inputs. All display decisions happen in the state's Build, and ReadOnly
/// is passed straight to ShipyardNodeReason.Gate.
/// </summary>
public class ShipyardNodeInfoCard : StatefulWidget
{
    /// <summary>
    /// The card's fixed width. Height is passed as null to SizedBox so the column of rows sets it.
    /// </summary>
    internal const float CardWidth = 340;

    public ShipyardNodeInfoCard(AtlasUpgradeNodeVm node, AtlasShipVm ship,
        IReadOnlyList<AtlasUpgradeNodeVm> allNodes, bool readOnly) : base(key: null)
    {
        Node = node;
        Ship = ship;
        AllNodes = allNodes;
        ReadOnly = readOnly;
    }

    public AtlasUpgradeNodeVm Node { get; }
    public AtlasShipVm Ship { get; }
    public IReadOnlyList<AtlasUpgradeNodeVm> AllNodes { get; }
    public bool ReadOnly { get; }

    public override State CreateState() => new ShipyardNodeInfoCardState();

    private class ShipyardNodeInfoCardState : State<ShipyardNodeInfoCard>
    {
        /// <summary>
        /// Body text with soft wrap and MaxLines 0, so long stat lines wrap inside the fixed card
        /// width.
        /// </summary>
        private static readonly TextStyle Wrapped = AtlasUi.Body with
        {
            SoftWrap = true,
            MaxLines = 0,
        };

        private static readonly TextStyle WrappedCaption = AtlasUi.Caption with
        {
            SoftWrap = true,
            MaxLines = 0,
        };

        /// <summary>
        /// The listener added here must be removed in Dispose with the same method group, or the
        /// watcher would keep calling SetState on a disposed state. When the mod system or watcher
        /// is null, the card still builds but no longer refreshes live.
        /// </summary>
        public override void InitState()
        {
            base.InitState();
            AtlasGuiModSystem.Instance?.InventoryWatcher?.AddListener(OnInventoryChanged);
        }

        public override void Dispose()
        {
            AtlasGuiModSystem.Instance?.InventoryWatcher?.RemoveListener(OnInventoryChanged);
            base.Dispose();
        }

        /// <summary>
        /// Repaint when the inventory changes so the owned counts in Cost read live.
        /// </summary>
        private void OnInventoryChanged()
        {
            // The empty callback only requests a rebuild. Build then calls BuildCost again, which
            // recounts the player's inventory.
            SetState(() => {});
        }

        public override Widget Build(BuildContext context)
        {
            var node = Widget.Node;
            var ship = Widget.Ship;
            // May be null when the client world or player is missing; BuildCost then shows every
            // owned count as 0.
            var player = AtlasGuiModSystem.Instance?.Capi?.World?.Player;
            var bought = ship.IsNodeBought(node.Id);
            var preCheck = ShipyardNodeReason.Gate(ship, node, Widget.AllNodes, Widget.ReadOnly);
            // Status priority: bought nodes read "Acquired". Otherwise, any gate result other than
            // None shows ShipyardNodeReason.Text for that gate. Only a node with no gate reads
            // "Hold to buy".
            var status = bought
                ? Vintagestory.API.Config.Lang.Get("belvarex:shiptrading-gui-sy-acquired")
                : preCheck != ShipyardNodeGate.None
                    ? ShipyardNodeReason.Text(preCheck, ship, node)
                    : Vintagestory.API.Config.Lang.Get("belvarex:shiptrading-gui-sy-hold");

            var lines = new List<Widget>
            {
                new Gui.Widgets.Basic.Text(
                    ShipTrading.ShipTradingManager.NodeName(node.Codename),
                    AtlasUi.Title with { SoftWrap = true, MaxLines = 0 }),
                new Gui.Widgets.Basic.Text(
                    Vintagestory.API.Config.Lang.Get($"belvarex:shiptrading-gui-sy-role-{node.SpecializationGroup}"),
                    WrappedCaption),
                new Gui.Widgets.Basic.Text(
                    Vintagestory.API.Config.Lang.Get($"belvarex:shiptrading-gui-sy-branch-{node.SpecializationGroup}") + " · " + status,
                    WrappedCaption),
            };
            // Cost rows follow the three header lines. BuildCost yields nothing once the node is
            // bought.
            lines.AddRange(BuildCost(node, bought, player));

            // Skipped when the gate itself is Voyages, because the status line already shows the
            // reason text for that gate. With 3 completed of 5 required this reads "Requires 5
            // voyages (3 completed)" in red. At 5 or more it turns muted.
            if (node.RequiredVoyages > 0 && preCheck != ShipyardNodeGate.Voyages)
            {
                lines.Add(new Gui.Widgets.Basic.Text(
                    Vintagestory.API.Config.Lang.Get("belvarex:shiptrading-gui-sy-req-voyages",
                        ship.CompletedVoyages, node.RequiredVoyages),
                    WrappedCaption with
                    {
                        Color = ship.CompletedVoyages >= node.RequiredVoyages
                            ? AtlasPalette.VellumMuted
                            : AtlasPalette.SignalRed,
                    }));
            }
            lines.AddRange(BuildPrerequisites(node, ship));
            lines.AddRange(BuildPreview(node, ship, bought));
            return new SizedBox(CardWidth, null, new Gui.Widgets.Basic.Container(
                new Gui.Widgets.Painting.BoxStyle
                {
                    Gradient = AtlasUi.PanelFace(true),
                    BorderThickness = 1f,
                    BorderColor = AtlasPalette.BurnishedGold.WithAlpha(0.70f),
                    CornerRadius = new Vector4(4f),
                    Padding = EdgeInsets.All(12),
                    BoxShadows = AtlasUi.HoverShadow,
                },
                new Column(4f, children: lines)));
        }

        private IEnumerable<Widget> BuildCost(AtlasUpgradeNodeVm node, bool bought,
            Vintagestory.API.Common.IPlayer? player)
        {
            // Bought nodes show no cost at all, not even the "No materials required" line.
            if (bought)
                yield break;

            if (node.Cost.Count == 0)
            {
                yield return new Gui.Widgets.Basic.Text(
                    Vintagestory.API.Config.Lang.Get("belvarex:shiptrading-gui-sy-free"),
                    AtlasUi.Subtitle with { Color = AtlasPalette.VellumMuted });
                yield break;
            }

            foreach (var material in node.Cost)
            {
                // A material with no stack or collectible counts as 0 owned, so a required
                // quantity of 1 or more shows red.
                var collectible = material.Stack?.Collectible;
                var owned = player != null && collectible != null ? AtlasShipVm.CountOwned(player, collectible) : 0;
                // For example, owning 3 of a required 5 gives "3/5" in SignalRed. Owning 5 or more
                // gives BurnishedGold.
                var have = owned >= material.Quantity;
                yield return new Row(4f, crossAxisAlignment: CrossAxisAlignment.Center,
                    mainAxisSize: MainAxisSize.Max, children:
                    [
                        new Gui.Widgets.Inventory.ItemStackDisplay(material.Stack,
                            width: 20, height: 20),
                        new Expanded(new Gui.Widgets.Basic.Text(material.Name,
                            AtlasUi.Body)),
                        new Gui.Widgets.Basic.Text($"{owned}/{material.Quantity}",
                            AtlasUi.Label with
                            {
                                Color = have ? AtlasPalette.BurnishedGold : AtlasPalette.SignalRed,
                            })
                    ]);
            }
        }

        /// <summary>
        /// Show prerequisites — name their nodes and flag which are still
        /// locked so the player sees what to buy first.
        /// </summary>
        private IEnumerable<Widget> BuildPrerequisites(AtlasUpgradeNodeVm node, AtlasShipVm ship)
        {
            // Prerequisite ids with no match in AllNodes are dropped silently. If none match, the
            // whole section is skipped.
            var prereqNodes = node.Prerequisites
                .Select(id => Widget.AllNodes.FirstOrDefault(n => n.Id == id))
                .Where(n => n != null)
                .Select(n => n!)
                .ToList();

            if (prereqNodes.Count == 0)
                yield break;

            yield return new Gui.Widgets.Basic.Text(
                Vintagestory.API.Config.Lang.Get("belvarex:shiptrading-gui-sy-prereq") + ": " +
                string.Join(" · ", prereqNodes.Select(n =>
                    Vintagestory.API.Config.Lang.Get($"belvarex:shiptrading-gui-sy-node-{n.Codename}"))),
                WrappedCaption);

            // Highlight the locked ones specifically
            var missing = prereqNodes
                .Where(n => !ship.IsNodeBought(n.Id))
                .Select(n => Vintagestory.API.Config.Lang.Get($"belvarex:shiptrading-gui-sy-node-{n.Codename}"))
                .ToList();

            if (missing.Count > 0)
            {
                yield return new Gui.Widgets.Basic.Text(
                    Vintagestory.API.Config.Lang.Get("belvarex:shiptrading-gui-sy-missing") + ": " + string.Join(" · ", missing),
                    WrappedCaption with
                    {
                        Color = AtlasPalette.SignalRed
                    });
            }
        }

        private IEnumerable<Widget> BuildPreview(AtlasUpgradeNodeVm node, AtlasShipVm ship, bool bought)
        {
            // Show current -> result when not bought,
            // or the node's effect against a fresh ship when bought.
            var preview = bought
                ? ShipStatPreview.Diff(new AtlasShipVm(), node, Widget.AllNodes)
                : ShipStatPreview.Diff(ship, node, Widget.AllNodes);

            // An empty diff suppresses the heading as well as the rows.
            if (preview.Count == 0)
                yield break;

            yield return new Gui.Widgets.Basic.Text(
                Vintagestory.API.Config.Lang.Get(bought
                    ? "belvarex:shiptrading-gui-sy-node-effects"
                    : "belvarex:shiptrading-gui-sy-preview"),
                AtlasUi.Caption);

            foreach (var row in preview)
            {
                var beforeText = ShipStatPreview.FormatValue(row.Format, row.Before);
                var afterText = ShipStatPreview.FormatValue(row.Format, row.After);
                // Bought nodes show only the after value, since a before value measured on a fresh
                // ship would mean little. Unbought nodes show "before → after".
                var text = bought
                    ? $"{Vintagestory.API.Config.Lang.Get(row.LangKey)}: {afterText}"
                    : $"{Vintagestory.API.Config.Lang.Get(row.LangKey)}: {beforeText} → {afterText}";

                yield return new Gui.Widgets.Basic.Text(text,
                    Wrapped with
                    {
                        Color = row.IsImprovement ? AtlasPalette.SignalGreen : AtlasPalette.SignalRed
                    });
            }
        }
    }
}
