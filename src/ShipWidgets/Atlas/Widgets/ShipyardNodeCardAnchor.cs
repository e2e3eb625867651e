/*
 * Wraps a node disk and, while shown, floats an info card beneath it in the app overlay. The state
 * owns one overlay entry at most: it opens the entry when show becomes true, rebuilds it in place
 * with fresh node data while it stays true, and removes it when show turns false or the state is
 * disposed. The card follows the disk through a layer link that Build attaches to the child.
 */
using System.Collections.Generic;
using Gui.Core.Painting;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Overlay;
using Gui.Widgets.Painting;

namespace belvarex.ShipWidgets.Atlas.Widgets;

/// <summary>
/// Stateful wrapper for a node disk: while <c>show</c> is set, mounts an
/// <see cref="OverlayEntry" /> holding a <see cref="ShipyardNodeInfoCard" /> composited
/// to the disk's <see cref="LayerLink" /> - it re-anchors for free as the canvas scrolls,
/// and the overlay's ignore-pointer wrapper means the card never eats the disk's hover.
/// Show transitions go through <see cref="State.UpdateWidget" /> and
/// <see cref="State.Dispose" />, so the card unmounts whenever the tree stops showing it.
/// </summary>
public class ShipyardNodeCardAnchor : StatefulWidget
{
    /// <summary>Gap, in logical pixels, between the disk and its card.</summary>
    private const float CardGap = 10f;

    public ShipyardNodeCardAnchor(Widget child, bool show, AtlasUpgradeNodeVm node, AtlasShipVm ship, IReadOnlyList<AtlasUpgradeNodeVm> allNodes, bool readOnly) : base()
    {
        Child = child;
        Show = show;
        Node = node;
        Ship = ship;
        AllNodes = allNodes;
        ReadOnly = readOnly;
    }

    public Widget Child { get; }
    public bool Show { get; }
    public AtlasUpgradeNodeVm Node { get; }
    public AtlasShipVm Ship { get; }
    public IReadOnlyList<AtlasUpgradeNodeVm> AllNodes { get; }
    public bool ReadOnly { get; }

    public override State CreateState() => new ShipyardNodeCardAnchorState();

    private class ShipyardNodeCardAnchorState : State<ShipyardNodeCardAnchor>
    {
        /// <summary>
        /// Shared by the target in Build and the AnchoredOverlay, so the card's position follows
        /// the disk wherever it is laid out.
        /// </summary>
        private readonly LayerLink _link = new();
        private OverlayEntry? _entry;

        public override void InitState()
        {
            base.InitState();
            if (Widget.Show)
            {
                Open();
            }
        }

        public override void UpdateWidget(ShipyardNodeCardAnchor oldWidget)
        {
            base.UpdateWidget(oldWidget);
            // Three cases: a hidden card is closed, a card shown again is opened, and a card still
            // shown is rebuilt so it reflects the new node, ship and read-only values.
            if (!Widget.Show)
            {
                Close();
            }
            else if (_entry is null)
            {
                Open(); // was hidden and is showing again
            }
            else
            {
                // Rebuilding the existing entry, instead of removing and inserting it again, keeps
                // its place in the overlay.
                _entry.Widget = BuildOverlay();
                _entry.MarkNeedsBuild();
            }
        }

        public override void Dispose()
        {
            Close();
            base.Dispose();
        }

        private void Open()
        {
            if (_entry is not null)
            {
                return;
            }

            // If no overlay is found above this element, Open does nothing and the card simply
            // does not show. The next UpdateWidget with show set tries again.
            OverlayState? overlay = Overlay.Of(new BuildContext(Widget, Element!));
            if (overlay is null)
            {
                return;
            }

            _entry = new OverlayEntry(BuildOverlay());
            overlay.Insert(_entry);
        }

        private void Close()
        {
            // Safe to call repeatedly: the null check lets Dispose follow an earlier Close without
            // removing twice.
            _entry?.Remove();
            _entry = null;
        }

        /// <summary>
        /// The card sits below the disk, aligned to its start edge, 10 pixels away. IgnorePointer
        /// keeps it from taking hover away from the disk beneath.
        /// </summary>
        private Widget BuildOverlay() => new AnchoredOverlay(
            0,
            0,
            0,
            CardGap,
            OverlaySide.Bottom,
            HorizontalAnchor.Start,
            _link,
            new IgnorePointer(
                true,
                new AtlasEnter(new ShipyardNodeInfoCard(Widget.Node, Widget.Ship, Widget.AllNodes, Widget.ReadOnly), null, 8f, true)));

        /// <summary>
        /// The child is not changed apart from being made the link's target, which is the position
        /// the overlay card follows.
        /// </summary>
        public override Widget Build(BuildContext context) =>
            new CompositedTransformTarget(_link, Widget.Child);
    }
}
