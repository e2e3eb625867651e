// Gui framework stand-in: the overlay a window keeps on top of its tree.
using Gui.Core.Painting;
using Gui.Widgets.Framework;

namespace Gui.Core.Painting
{
    /// <summary>Ties an overlay to the widget it follows.</summary>
    public class LayerLink { }
}

namespace Gui.Widgets.Overlay
{
    public class OverlayEntry
    {
        public Widget Widget { get; set; }
        internal OverlayState Overlay;
        internal Element Element;
        public OverlayEntry(Widget widget) { Widget = widget; }
        public void MarkNeedsBuild() => Overlay?.Rebuild(this);
        public void Remove() => Overlay?.Remove(this);
    }

    public class OverlayState
    {
        private readonly BuildOwner _owner;
        private readonly List<OverlayEntry> _entries = [];
        internal OverlayState(BuildOwner owner) { _owner = owner; }

        internal IEnumerable<Element> EntryElements => _entries.Select(e => e.Element);

        public void Insert(OverlayEntry entry)
        {
            entry.Overlay = this;
            _entries.Add(entry);
            Rebuild(entry);
        }

        internal void Rebuild(OverlayEntry entry)
        {
            entry.Element?.Unmount();
            entry.Element = new Element(new OverlayHost(entry.Widget));
            entry.Element.MountAsRoot(_owner);
        }

        internal void Remove(OverlayEntry entry)
        {
            entry.Element?.Unmount();
            entry.Element = null;
            entry.Overlay = null;
            _entries.Remove(entry);
        }

        internal void Clear() { foreach (var e in _entries.ToList()) Remove(e); }
    }

    internal sealed class OverlayHost(Widget child) : Widget(null)
    {
        protected internal override IEnumerable<Widget> HostChildren() => [child];
    }

    public static class Overlay
    {
        public static OverlayState Of(BuildContext context) => context?.Element?.Owner?.Overlay;
    }
}

namespace Gui.Widgets.Overlay
{
    public enum OverlaySide { Top, Bottom, Left, Right }
    public enum HorizontalAnchor { Start, Center, End }


    public class CompositedTransformTarget : WrapperWidget
    {
        public LayerLink Link { get; }
        public CompositedTransformTarget(LayerLink link, Widget child) : base(child) { Link = link; }
    }

    public class AnchoredOverlay : WrapperWidget
    {
        public float OffsetX { get; }
        public float OffsetY { get; }
        public float MarginX { get; }
        public float Gap { get; }
        public OverlaySide Side { get; }
        public HorizontalAnchor Anchor { get; }
        public LayerLink Link { get; }
        public AnchoredOverlay(float offsetX, float offsetY, float marginX, float gap, OverlaySide side, HorizontalAnchor anchor, LayerLink link, Widget child) : base(child)
        { OffsetX = offsetX; OffsetY = offsetY; MarginX = marginX; Gap = gap; Side = side; Anchor = anchor; Link = link; }
    }
}
