// Stand-in of the BlockOverlay cheat mod: a hotkey opens an overlay that scans the loaded blocks and puts wireframes and labels on them.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

[assembly: ModInfo("Block Overlay", "blockoverlay")]

namespace BlockOverlay
{
    public class BlockOverlaySystem : ModSystem
    {
        private ICoreClientAPI capi;
        private GuiBlockOverlay dialog;
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            api.Input.RegisterHotKey("blockoverlay", "Block overlay", GlKeys.O, HotkeyType.GUIOrOtherControls);
            api.Input.SetHotKeyHandler("blockoverlay", OnOverlayHotKey);
            api.Input.RegisterHotKey("blockoverlayconfig", "Block overlay config", GlKeys.O, HotkeyType.GUIOrOtherControls, ctrlPressed: true);
            api.Input.SetHotKeyHandler("blockoverlayconfig", OnConfigHotKey);
        }

        private bool OnOverlayHotKey(KeyCombination comb)
        {
            dialog ??= new GuiBlockOverlay(capi);
            dialog.Toggle();
            return true;
        }

        private bool OnConfigHotKey(KeyCombination comb)
        {
            capi.ShowChatMessage("Block overlay: config");
            return true;
        }
    }

    public class BlockOverlaySearchCacheSystem : ModSystem
    {
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;
        public override void StartClientSide(ICoreClientAPI api) => api.Event.LevelFinalize += () => PrepareSearchCache(api);
        private void PrepareSearchCache(ICoreClientAPI api) => api.Logger.Notification("Block overlay: search cache of {0} block types", api.World.Blocks.Count);
    }

    public class GuiBlockOverlay(ICoreClientAPI capi) : GuiDialog(capi)
    {
        private readonly List<RendererBase> renderers = [];

        public override void OnGuiOpened()
        {
            ScanChunks().Wait();
            CheckScan();
            PopulateRenderers();
            DrawDebug();
        }

        private Task ScanChunks() => Task.Run(() => capi.Logger.Notification("Block overlay: scanning chunks"));
        private void CheckScan() => capi.Logger.Notification("Block overlay: scan done");
        private void DrawDebug() => capi.Logger.Notification("Block overlay: {0} renderers", renderers.Count);

        private void PopulateRenderers()
        {
            renderers.AddRange([new BlockWireframeRenderer(capi), new BlockLabelRenderer(capi), new EntityWireframeRenderer(capi), new EntityLabelRenderer(capi)]);
            foreach (var r in renderers) capi.Event.RegisterRenderer(r, EnumRenderStage.AfterFinalComposition);
        }
    }

    public abstract class RendererBase(ICoreClientAPI capi) : IRenderer
    {
        protected readonly ICoreClientAPI capi = capi;
        public double RenderOrder => 1;
        public int RenderRange => 99;
        public virtual void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
        public void Dispose() { }
    }

    public class BlockWireframeRenderer(ICoreClientAPI capi) : RendererBase(capi) { public override void OnRenderFrame(float deltaTime, EnumRenderStage stage) { } }
    public class BlockLabelRenderer(ICoreClientAPI capi) : RendererBase(capi) { public override void OnRenderFrame(float deltaTime, EnumRenderStage stage) { } }
    public class EntityWireframeRenderer(ICoreClientAPI capi) : RendererBase(capi) { public override void OnRenderFrame(float deltaTime, EnumRenderStage stage) { } }
    public class EntityLabelRenderer(ICoreClientAPI capi) : RendererBase(capi) { public override void OnRenderFrame(float deltaTime, EnumRenderStage stage) { } }
}
