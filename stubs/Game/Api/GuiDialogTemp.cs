// Game stand-in (temporary shapes until the game stand-in lands): the client API and dialog base.
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures { public class JsonObject { } }
namespace Vintagestory.API.Server { public interface ICoreServerAPI : ICoreAPI { } }
namespace Vintagestory.API.Common
{
    public interface IWorldAccessor { }
    public interface IEventAPI { }
    public interface INetworkAPI { }
    public interface IChatCommandApi { }
    public class BlockEntity { }
    public class ItemStack { }
    public class ItemSlot { public ItemStack Itemstack; }
}
namespace Vintagestory.API.Client
{
    public interface IClientEventAPI : IEventAPI
    {
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
        long RegisterCallback(Action<float> OnTimePassed, int millisecondDelay);
    }
    public interface IGuiAPI { void OpenLink(string url); void PlaySound(AssetLocation location, bool randomizePitch = false, float volume = 1f); List<GuiDialog> OpenedGuis { get; } }
    public interface IClientRender { int FrameWidth { get; } int FrameHeight { get; } }
    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientEventAPI Event { get; }
        IGuiAPI Gui { get; }
        IClientRender Render { get; }
    }
    public enum GlKeys { Escape, Enter, Back, Tab, Space }
    public class KeyEvent { public int KeyCode; public bool Handled; public bool CtrlPressed, ShiftPressed, AltPressed; public char KeyChar; }
    public enum EnumDialogType { Dialog, HUD }
    public abstract class GuiDialog : IDisposable
    {
        public virtual EnumDialogType DialogType => EnumDialogType.Dialog;
        public virtual bool Focusable => true;
        public virtual bool ShouldReceiveMouseEvents() => true;
        public virtual bool ShouldReceiveKeyboardEvents() => true;
        public virtual void OnRenderGUI(float deltaTime) { }
        protected ICoreClientAPI capi;
        bool opened;
        public GuiDialog(ICoreClientAPI capi) { this.capi = capi; }
        public virtual string ToggleKeyCombinationCode => null;
        public virtual bool TryOpen() { opened = true; OnGuiOpened(); return true; }
        public virtual bool TryClose() { opened = false; OnGuiClosed(); return true; }
        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }
        public bool IsOpened() => opened;
        public virtual void OnKeyDown(KeyEvent args) { }
        public virtual string DebugName => GetType().Name;
        public virtual void Describe(List<string> lines) { }
        public virtual bool HostClick(string text) => false;
        public virtual bool HostType(string text) => false;
        public virtual void Dispose() { }
    }
}
