// Gui framework stand-in: scrolling; the offset is kept, nothing scrolls on screen.
using Gui.Widgets.Framework;
using OpenTK.Mathematics;

namespace Gui.Widgets.Gestures
{
    public class ScrollController : ChangeNotifier
    {
        public float Offset { get; private set; }
        public void JumpTo(float offset) { Offset = offset; NotifyListeners(); }
    }
}

namespace Gui.Widgets.Scroll
{
    using Gui.Widgets.Gestures;

    public class SingleChildScrollView : WrapperWidget
    {
        public ScrollController Controller { get; }
        public SingleChildScrollView(Widget child, ScrollController controller = null) : base(child) { Controller = controller; }
    }

    public class Scrollbar : WrapperWidget
    {
        public ScrollController Controller { get; }
        public float Thickness { get; }
        public Vector4 TrackColor { get; }
        public Vector4 ThumbColor { get; }
        public bool AutoHide { get; set; }
        public Scrollbar(ScrollController controller, Widget child, float thickness = 6, Vector4 trackColor = default, Vector4 thumbColor = default) : base(child)
        { Controller = controller; Thickness = thickness; TrackColor = trackColor; ThumbColor = thumbColor; }
    }
}

namespace Gui.Core.Windowing
{
    public interface IWindowHost
    {
        void SetHostCollapsed(object window, bool collapsed, float headerHeight);
    }
}


