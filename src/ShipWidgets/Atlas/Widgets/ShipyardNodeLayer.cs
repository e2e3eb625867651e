/*
 * Lays out the shipyard's interactive node graph over the full space it is given. Inside a
 * LayoutBuilder it takes the centre of the available size and asks ShipyardLayout for node
 * positions around it. It stacks, back to front: the faded ship picture, branch labels, link
 * lines, the central keystone and the lane nodes. Hover state is owned by the parent: nodes report
 * hover through OnHoverEnter/OnHoverExit, and the hovered id returns as HoverNodeId. That id
 * drives prerequisite flags, link highlighting and which node shows its info card. Clicking a node
 * forwards a purchase to IAtlasActions. The state also rebuilds whenever the inventory watcher
 * fires, so affordability stays current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using OpenTK.Mathematics;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// UpgradeNodes decides which nodes are placed. AllNodes is used for every id lookup, such as
/// hover, prerequisites, links and the keystone, so it can hold nodes that are not drawn.
/// </summary>
public class ShipyardNodeLayer : StatefulWidget
{
    public ShipyardNodeLayer(AtlasShipVm ship, IAtlasActions actions,
        IReadOnlyList<AtlasUpgradeNodeVm> upgradeNodes, int? hoverNodeId,
        IReadOnlyList<AtlasUpgradeNodeVm> allNodes,
        Action<int> onHoverEnter, Action onHoverExit, bool readOnly = false)
        : base(key: null)
    {
        Ship = ship;
        Actions = actions;
        UpgradeNodes = upgradeNodes;
        HoverNodeId = hoverNodeId;
        AllNodes = allNodes;
        OnHoverEnter = onHoverEnter;
        OnHoverExit = onHoverExit;
        ReadOnly = readOnly;
    }

    public AtlasShipVm Ship { get; }
    public IAtlasActions Actions { get; }
    public IReadOnlyList<AtlasUpgradeNodeVm> UpgradeNodes { get; }
    public int? HoverNodeId { get; }
    public IReadOnlyList<AtlasUpgradeNodeVm> AllNodes { get; }
    public Action<int> OnHoverEnter { get; }
    public Action OnHoverExit { get; }
    public bool ReadOnly { get; }

    public override State CreateState() => new ShipyardNodeLayerState();

    private class ShipyardNodeLayerState : State<ShipyardNodeLayer>
    {
        // Branch labels sit above the hull image, every one on its (center, axis) line.
        private const float BranchLabelWidth = 220f;
        /// <summary>
        /// Together with the width, this forms a 220 by 40 box centred on each label's anchor
        /// point.
        /// </summary>
        private const float BranchLabelHeight = 40f;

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
        /// Repaint when the inventory changes so affordability reads live.
        /// </summary>
        private void OnInventoryChanged()
        {
            // Rebuilding re-runs BuildNode, which calls CanAfford and ShipyardNodeReason.Disabled
            // again with the current inventory.
            SetState(() => {});
        }

        public override Widget Build(BuildContext context)
        {
            return new LayoutBuilder((ctx, constraints) =>
            {
                // Positions depend on the given size, so resizing moves every node, label and the
                // ship picture together around the new centre.
                var size = constraints.Biggest;
                var cx = size.X / 2f;
                var cy = size.Y / 2f;

                var positions = ShipyardLayout.ComputeNodePositions(Widget.UpgradeNodes, cx, cy);

                var hoverNodeId = Widget.HoverNodeId;
                // The hovered node is looked up in AllNodes, so hovering still resolves even when
                // UpgradeNodes holds fewer nodes.
                var hoverNode = hoverNodeId == null
                    ? null
                    : Widget.AllNodes.FirstOrDefault(n => n.Id == hoverNodeId);

                // Collect the hovered node's missing prerequisites so they can be flagged.
                var missingPrereqIds = new HashSet<int>();
                // Nothing is flagged once the hovered node is bought. Prerequisite ids missing
                // from AllNodes are skipped, so unknown ids never mark a node.
                if (hoverNode != null && !Widget.Ship.IsNodeBought(hoverNode.Id))
                {
                    foreach (var prereqId in hoverNode.Prerequisites)
                    {
                        var prereq = Widget.AllNodes.FirstOrDefault(n => n.Id == prereqId);
                        if (prereq == null) continue;
                        if (!Widget.Ship.IsNodeBought(prereqId))
                            missingPrereqIds.Add(prereqId);
                    }
                }

                var children = new List<Widget>();

                // --- The ship: big faint centerpiece at the hub ---
                children.Add(BuildShipCenterpiece(cx, cy));

                // --- Branch lane labels, above the hull, bright in their own colour ---
                foreach (var (label, off) in ShipyardLayout.BranchLabels)
                    children.Add(BuildBranchLabel(label, cx + off.X, cy - off.Y));

                // --- Connection lines drawn before nodes so nodes paint on top ---
                children.Add(new ShipyardLinkLayer(
                    ShipyardLayout.BuildLinks(positions, Widget.Ship, Widget.AllNodes, Widget.HoverNodeId)));

                // --- Keystone: the center node ---
                children.Add(BuildCenterKeystone(positions, missingPrereqIds));

                // --- Lane nodes, skipping the center keystone (already drawn) ---
                foreach (var (node, center) in positions)
                {
                    // Same match as BuildCenterKeystone uses, so the keystone is drawn exactly
                    // once. A node with this codename but no Keystone flag is drawn as an ordinary
                    // lane node.
                    if (node.Codename == "center-ships-bell" && node.Keystone)
                        continue;

                    children.Add(BuildNode(node, center, missingPrereqIds.Contains(node.Id)));
                }

                return new Stack(children);
            });
        }

        private Widget BuildShipCenterpiece(float cx, float cy)
        {
            var ship = Widget.Ship;

            // Centres the 400 by 320 box on the hub. For a 1000 by 800 area, cx 500 and cy 400
            // give left 300 and top 240.
            var left = cx - 200f;
            var top = cy - 160f;

            // ShipImage fills its slot, so it is bounded to a central slot,
            // faded and kept off the pointer; it is added first so every
            // node and link paints above it.
            return new Positioned(
                left: left,
                top: top,
                width: ShipyardLayout.CenterpieceW,
                height: ShipyardLayout.CenterpieceH,
                child: new IgnorePointer(
                    true,
                    new Gui.Widgets.Painting.Opacity(
                        0.50f,
                        new ShipImage(
                            ship.Tier,
                            ship.Status,
                            ShipyardLayout.CenterpieceW,
                            ShipyardLayout.CenterpieceH))));
        }

        /// <summary>
        /// Static because it only reads the constants and palette. Labels ignore the pointer so
        /// they never block hover on nodes underneath.
        /// </summary>
        private static Widget BuildBranchLabel(string branch, float x, float y)
        {
            return new Positioned(
                left: x - BranchLabelWidth / 2f,
                top: y - BranchLabelHeight / 2f,
                width: BranchLabelWidth,
                height: BranchLabelHeight,
                child: new IgnorePointer(
                    true,
                    new Column(
                        4f,
                        MainAxisAlignment.Start,
                        CrossAxisAlignment.Center,
                        MainAxisSize.Min,
                        children:
                        [
                            // Own-colour label — Branch() names a hue per lane.
                            new Gui.Widgets.Basic.Text(
                                Vintagestory.API.Config.Lang.Get($"belvarex:shiptrading-gui-sy-branch-{branch}"),
                                AtlasUi.Title with
                                {
                                    FontSize = 26,
                                    Color = AtlasPalette.Branch(branch).WithAlpha(0.75f),
                                }),
                            new Gui.Widgets.Basic.Container(new Gui.Widgets.Painting.BoxStyle
                            {
                                Width = 121f,
                                Height = 1f,
                                Color = AtlasPalette.Branch(branch).WithAlpha(0.30f),
                            })
                        ])));
        }

        private Widget BuildNode(AtlasUpgradeNodeVm node, Vector2 center, bool isMissingPrereq)
        {
            var ship = Widget.Ship;
            var player = AtlasGuiModSystem.Instance?.Capi?.World?.Player;
            var bought = ship.IsNodeBought(node.Id);
            // Only lane nodes query spec locking; the keystone always passes false for this flag.
            var isConflictLocked = ship.IsNodeSpecLocked(node.Id);
            var isUnlocked = ship.IsNodeUnlocked(node.Id);
            var canAfford = ship.CanAfford(node, player);
            var disabledReason = ShipyardNodeReason.Disabled(ship, node, Widget.AllNodes,
                Widget.ReadOnly, canAfford);
            var diameter = ShipyardNodeWidget.GetDiameter(node);
            var half = diameter / 2f;

            // The Positioned box is the node's diameter square with its centre on the layout
            // point. A diameter of 48 at (300, 200), for example, gives left 276 and top 176.
            return new Positioned(
                left: center.X - half,
                top: center.Y - half,
                width: diameter,
                height: diameter,
                child: WithCard(node, new ShipyardNodeWidget(node, bought, isUnlocked, canAfford,
                    isConflictLocked, isMissingPrereq, Widget.ReadOnly, disabledReason,
                    Widget.OnHoverEnter, Widget.OnHoverExit, () =>
                    {
                        // The closure captures this build's ship and node. If Actions is null, the
                        // click does nothing.
                        Widget.Actions?.BuyUpgradeNode(ship.Id, node.Id);
                    })));
        }

        /// <summary>
        /// Wrap a node in an anchor that shows its <see cref="ShipyardNodeInfoCard"/>
        /// while the node is hovered.
        /// </summary>
        private Widget WithCard(AtlasUpgradeNodeVm node, Widget child)
        {
            // Visibility of the card is decided here by comparing ids, so at most one card shows:
            // the one matching HoverNodeId.
            return new ShipyardNodeCardAnchor(
                child, Widget.HoverNodeId == node.Id, node, Widget.Ship,
                Widget.AllNodes, Widget.ReadOnly);
        }

        private Widget BuildCenterKeystone(Dictionary<AtlasUpgradeNodeVm, Vector2> positions,
            HashSet<int> missingPrereqIds)
        {
            var ship = Widget.Ship;
            var player = AtlasGuiModSystem.Instance?.Capi?.World?.Player;

            var centerNode = Widget.AllNodes.FirstOrDefault(
                n => n.Codename == "center-ships-bell" && n.Keystone);
            // Returns a zero-size child at the origin when the keystone is absent from AllNodes or
            // from the computed positions. The stack can then always add this slot.
            if (centerNode == null || !positions.TryGetValue(centerNode, out var center))
            {
                // No center node exists — render an empty placeholder
                return new Positioned(
                    left: 0f,
                    top: 0f,
                    width: 0f,
                    height: 0f,
                    child: new SizedBox(0f, 0f));
            }

            var bought = ship.IsNodeBought(centerNode.Id);
            var isUnlocked = ship.IsNodeUnlocked(centerNode.Id);
            var canAfford = ship.CanAfford(centerNode, player);
            // The keystone goes through the same Disabled check and click path as lane nodes. Only
            // the spec-lock check is left out.
            var disabledReason = ShipyardNodeReason.Disabled(ship, centerNode, Widget.AllNodes,
                Widget.ReadOnly, canAfford);
            var diameter = ShipyardNodeWidget.GetDiameter(centerNode);
            var half = diameter / 2f;

            return new Positioned(
                left: center.X - half,
                top: center.Y - half,
                width: diameter,
                height: diameter,
                child: WithCard(centerNode, new ShipyardNodeWidget(centerNode, bought, isUnlocked, canAfford,
                    false, missingPrereqIds.Contains(centerNode.Id), Widget.ReadOnly, disabledReason,
                    Widget.OnHoverEnter, Widget.OnHoverExit, () =>
                    {
                        Widget.Actions?.BuyUpgradeNode(ship.Id, centerNode.Id);
                    })));
        }
    }
}
