/*
 * Computes the upgrade chart's geometry in pixel stage coordinates. FitSize sizes a centered
 * stage, and ComputeNodePositions turns y-up offsets into y-down points around a given center.
 * BuildLinks walks those points to emit one straight link per unordered node pair, plus curved
 * gate links for the hovered node. GateControl picks each gate's control point by sampling
 * candidate arcs with ArcClearance. The seen-pair set is shared by both passes, so a pair that is
 * already linked is never linked again as a gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTK.Mathematics;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// The upgrade tree's star-chart geometry: stage size, node placement, branch
/// labels, and the links between medallions.
/// </summary>
public static class ShipyardLayout
{
    // Stage and centerpiece sizes in pixels.
    public const float StageW = 1436f;

    public const float StageH = 1180f;

    public const float CenterpieceW = 400f;

    public const float CenterpieceH = 320f;

    /// <summary>
    /// Smallest centered stage that holds the centerpiece, every node's draw
    /// box and every branch label.
    /// </summary>
    public static Vector2 FitSize(IReadOnlyList<AtlasUpgradeNodeVm> nodes)
    {
        // Extents are half-sizes from the center, start at half the centerpiece and are doubled on
        // return; a node without a position counts as sitting at the center.
        var extent = new Vector2(
            CenterpieceW / 2f,
            CenterpieceH / 2f);
        foreach (var node in nodes)
        {
            // halfReach is half the node diameter scaled by 1.508. For a diameter of 100 at offset
            // (300, -200) it is 75.4, which pushes the half-extents to at least 375.4 by 275.4.
            var halfReach = (ShipyardNodeWidget.GetDiameter(node) * ShipyardNodeWidget.PaintedReach) / 2f;
            extent.X = float.Max(extent.X, float.Abs(node.Position?.X ?? 0) + halfReach);
            extent.Y = float.Max(extent.Y, float.Abs(node.Position?.Y ?? 0) + halfReach);
        }
        foreach (var (_, pos) in BranchLabels)
        {
            // Each label adds a fixed 110 px horizontally and 17 px vertically around its offset,
            // so rigging at (-395, 230) needs half-extents of 505 by 247.
            extent.X = float.Max(extent.X, float.Abs(pos.X) + 110f);
            extent.Y = float.Max(extent.Y, float.Abs(pos.Y) + 17f);
        }
        return extent * 2f;
    }

    /// <summary>Stage positions: the data's y-up becomes y-down, and a null position counts as centered.</summary>
    public static Dictionary<AtlasUpgradeNodeVm, Vector2> ComputeNodePositions(
        IReadOnlyList<AtlasUpgradeNodeVm> nodes,
        float cx,
        float cy)
    {
        var map = new Dictionary<AtlasUpgradeNodeVm, Vector2>();
        foreach (var n in nodes)
        {
            // With cx 718 and cy 590, an offset of (100, 50) lands at (818, 540).
            map[n] = n.Position == null
                ? new Vector2(cx, cy)
                : new Vector2(cx + n.Position.X, cy - n.Position.Y);
        }
        return map;
    }

    /// <summary>
    /// Links between medallions: Connections when present, else
    /// Prerequisites, each unordered pair once. Gate links for the hovered
    /// node are added afterwards.
    /// </summary>
    public static IReadOnlyList<ShipyardLinkData> BuildLinks(
        Dictionary<AtlasUpgradeNodeVm, Vector2> positions,
        AtlasShipVm ship,
        IReadOnlyList<AtlasUpgradeNodeVm> allNodes,
        int? hoverNodeId = null)
    {
        var purchased = ship.PurchasedNodes.ToHashSet();
        var byId = allNodes.ToDictionary(n => n.Id);
        var seen = new HashSet<(int, int)>();
        var links = new List<ShipyardLinkData>();

        foreach (var node in allNodes)
        {
            if (!positions.TryGetValue(node, out var to))
                continue;
            // A non-empty Connections list replaces Prerequisites entirely for this node, and id 0
            // is skipped.
            foreach (var pid in node.Connections.Count > 0
                ? node.Connections
                : node.Prerequisites)
            {
                if (pid == 0)
                    continue;
                // The key orders the pair, so 7→3 and 3→7 share (3, 7). It is recorded before the
                // lookups, so a pair whose other end is unknown or unplaced is still marked seen
                // and is not retried, not even as a gate.
                var key = node.Id < pid ? (node.Id, pid) : (pid, node.Id);
                if (!seen.Add(key) || !byId.TryGetValue(pid, out var prereq) || !positions.TryGetValue(prereq, out var from))
                    continue;
                // Lines run from the other node to this one, take this node's branch colour, and
                // are active only when both ends are purchased.
                links.Add(new ShipyardLinkData(
                    From: from,
                    To: to,
                    Active: purchased.Contains(node.Id) && purchased.Contains(pid),
                    Branch: AtlasPalette.Branch(node.SpecializationGroup)));
            }
        }
        AddGateLinks(links, seen, positions, purchased, byId, allNodes, hoverNodeId);
        return links;
    }

    /// <summary>
    /// Adds curved gate links for the prerequisites that touch the hovered
    /// node and cross from another branch.
    /// </summary>
    private static void AddGateLinks(
        List<ShipyardLinkData> links,
        HashSet<(int, int)> seen,
        Dictionary<AtlasUpgradeNodeVm, Vector2> positions,
        HashSet<int> purchased,
        Dictionary<int, AtlasUpgradeNodeVm> byId,
        IReadOnlyList<AtlasUpgradeNodeVm> allNodes,
        int? hoverNodeId)
    {
        // Gates are shown only for the node being hovered.
        if (hoverNodeId is not int focus)
        {
            return;
        }
        foreach (var node in allNodes)
        {
            if (!positions.TryGetValue(node, out var to))
            {
                continue;
            }
            foreach (var pid in node.Prerequisites)
            {
                if (node.Id != focus && pid != focus)
                {
                    continue;
                }
                // Within-branch gates are already shown by the solid edge
                // between the same two medallions.
                if (byId.TryGetValue(pid, out var prereq)
                    && (prereq.SpecializationGroup != node.SpecializationGroup || node.Id == 33)
                    && positions.TryGetValue(prereq, out var from))
                {
                    // Because seen already holds every pair from BuildLinks, a gate is added only
                    // where nothing links the two nodes yet.
                    var key = node.Id < pid ? (node.Id, pid) : (pid, node.Id);
                    if (seen.Add(key))
                    {
                        links.Add(new ShipyardLinkData(
                            From: from,
                            To: to,
                            Active: purchased.Contains(node.Id) && purchased.Contains(pid),
                            Branch: AtlasPalette.Branch(node.SpecializationGroup),
                            Control: GateControl(from, to, positions),
                            Gate: true));
                    }
                }
            }
        }
    }

    // Bow depths, as fractions of the chord length, tried on both sides.
    private static readonly float[] GateBowFractions = [0.30f, 0.45f, 0.60f];

    /// <summary>
    /// Control point of a gate's quadratic curve: the bow, of every depth on
    /// either side of the chord, that keeps the most clearance.
    /// </summary>
    private static Vector2 GateControl(
        Vector2 from,
        Vector2 to,
        Dictionary<AtlasUpgradeNodeVm, Vector2> positions)
    {
        // A chord shorter than 1 px returns the midpoint, which keeps the curve straight and
        // avoids dividing by a near-zero length.
        var mid = (from + to) / 2f;
        var run = to - from;
        var length = run.Length;
        if (length < 1f)
        {
            return mid;
        }
        // The normal is the chord turned a quarter turn. For a chord from (0, 0) to (100, 0) it is
        // (0, 1), giving candidates at (50, ±30), (50, ±45) and (50, ±60).
        var normal = new Vector2(-run.Y, run.X) / length;
        var best = mid;
        var bestClearance = float.NegativeInfinity;
        foreach (var bow in GateBowFractions)
        {
            foreach (var sign in (ReadOnlySpan<float>)[1f, -1f])
            {
                var candidate = mid + normal * (length * bow * sign);
                var clearance = ArcClearance(from, candidate, to, positions);
                // Only strictly greater clearance replaces the best, so on ties shallower bows
                // win, and the positive side wins over the negative one.
                if (clearance <= bestClearance)
                {
                    continue;
                }
                bestClearance = clearance;
                best = candidate;
            }
        }
        return best;
    }

    /// <summary>
    /// Smallest clearance along the quadratic arc from the centerpiece box,
    /// the stage edges and every node other than the two endpoints.
    /// </summary>
    private static float ArcClearance(
        Vector2 from,
        Vector2 control,
        Vector2 to,
        Dictionary<AtlasUpgradeNodeVm, Vector2> positions)
    {
        // The centerpiece sits at the stage center and is not a tree node.
        var centerpiece = new Vector2(StageW / 2f, StageH / 2f);
        // The result is the minimum over 49 evenly spaced points including both endpoints; it is
        // negative when the arc enters the centerpiece box, leaves the stage or overlaps a node.
        var worst = float.PositiveInfinity;
        const int Steps = 48;
        for (var i = 0; i <= Steps; i++)
        {
            var t = i / (float)Steps;
            var o = 1f - t;
            // This is the quadratic Bézier (1-t)²·from + 2(1-t)t·control + t²·to. The box term
            // that follows is the larger per-axis gap beyond the half-sizes, so a point at the
            // stage center scores -160.
            var p = (from * (o * o)) + (control * (2f * o * t)) + (to * (t * t));
            // Clearance from the centerpiece box.
            worst = float.Min(worst, float.Max(
                float.Abs(p.X - centerpiece.X) - (CenterpieceW / 2f),
                float.Abs(p.Y - centerpiece.Y) - (CenterpieceH / 2f)));
            // Clearance from the stage edges.
            worst = float.Min(worst, float.Min(p.X, StageW - p.X));
            worst = float.Min(worst, float.Min(p.Y, StageH - p.Y));
            foreach (var (node, pos) in positions)
            {
                // Nodes within 1 px of either endpoint are skipped, so the arc's own end
                // medallions never count against it.
                if (Vector2.Distance(pos, from) < 1f || Vector2.Distance(pos, to) < 1f)
                {
                    continue;
                }
                var reach = ShipyardNodeWidget.GetCornerRadius(node);
                worst = float.Min(worst, Vector2.Distance(p, pos) - reach);
            }
        }
        return worst;
    }

    /// <summary>Branch captions and their offsets from the stage center (y-up).</summary>
    public static readonly (string Text, Vector2 Position)[] BranchLabels =
    [
        ("rigging", new Vector2(-395f, 230f)),
        ("crew", new Vector2(395f, 230f)),
        ("hull", new Vector2(-395f, -230f)),
        ("center", new Vector2(342f, -230f))
    ];
}
