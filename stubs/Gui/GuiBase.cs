// Gui framework stand-in: the window base that builds a widget tree when opened, and its config.
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using OpenTK.Mathematics;
using Vintagestory.API.Client;

namespace Gui
{
    public class WindowConfig
    {
        public Vector2? Size { get; set; }
        public Vector2? Position { get; set; }
        public bool Draggable { get; set; } = true;
        public bool Resizable { get; set; }
        public bool Clip { get; set; } = true;
        public bool OpaqueHitTest { get; set; } = true;
        public float DragHandleHeight { get; set; }
    }

    /// <summary>
    /// A dialog whose contents are a widget tree. Opening builds the tree; closing disposes it.
    /// Nothing is laid out or drawn: the host reads the tree as text and presses its controls.
    /// </summary>
    public abstract class GuiBase : GuiDialog, Gui.Core.Windowing.IWindowHost
    {
        private BuildOwner _owner;
        private WindowConfig _config;

        protected GuiBase(ICoreClientAPI capi) : base(capi) { }

        protected abstract Widget Build();
        protected virtual WindowConfig CreateWindowConfig() => new();
        protected virtual void OnShrinkWrapLayoutCompleted() { }

        public Vector2 WindowPos { get; set; }
        public Vector2 WindowSize { get; set; }
        public bool IsHostCollapsed { get; internal set; }
        public void SetHostCollapsed(object window, bool collapsed, float headerHeight) => IsHostCollapsed = collapsed;

        /// <summary>Takes WindowSize as the size the tree is built for.</summary>
        public void SyncLayoutSize()
        {
            if (_owner == null) return;
            _owner.LayoutSize = WindowSize;
        }

        public override bool TryOpen()
        {
            if (IsOpened()) return false;
            if (!base.TryOpen()) return false;
            _config = CreateWindowConfig() ?? new WindowConfig();
            if (_config.Size is { } size) WindowSize = size;
            _owner = new BuildOwner(capi) { LayoutSize = _config.Size, Host = this };
            _owner.MountRoot(Build());
            OnShrinkWrapLayoutCompleted();
            return true;
        }

        public float GetUiScale() => Vintagestory.API.Config.RuntimeEnv.GUIScale;

        /// <summary>Builds the window's widget again; the elements and states of the same widgets stay.</summary>
        public void ForceRebuild() => _owner?.Root?.Update(Build());

        /// <summary>Tab moves the focus to the next text field.</summary>
        public override void OnKeyDown(KeyEvent args)
        {
            if (args.KeyCode == (int)GlKeys.Tab && _owner != null) args.Handled = HostView.FocusNext(_owner);
        }

        /// <summary>Raised once the window has closed.</summary>
        public event Action Closed;

        public override bool TryClose()
        {
            if (!IsOpened()) return false;
            bool closed = base.TryClose();
            _owner?.Unmount();
            _owner = null;
            Closed?.Invoke();
            return closed;
        }

        public override void Dispose()
        {
            _owner?.Unmount();
            _owner = null;
            base.Dispose();
        }

        public override void Describe(List<string> lines) => HostView.Describe(_owner, lines);
        public override bool HostClick(string text) => HostView.Click(_owner, text);
        public override bool HostType(string text) => HostView.Type(_owner, text);
    }
}
