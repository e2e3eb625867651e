// Game stand-in: the client-side API (events, input, network, dialogs).
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public delegate void PlayerDelegate(IPlayer byPlayer);

    public interface IClientPlayer : IPlayer
    {
        EnumCameraMode CameraMode { get; }
        void ShowChatNotification(string message);
    }

    public enum EnumCameraMode { FirstPerson, Overhead, ThirdPerson }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
        void AddCameraShake(float strengh);
    }

    public delegate void KeyEventDelegate(KeyEvent e);
    public delegate bool ActionConsumable();
    public delegate bool IsPlayerReadyDelegate(ref EnumHandling handling);

    public class KeyEvent
    {
        public int KeyCode;
        public int KeyCode2;
        public char KeyChar;
        public bool Handled;
        public bool CtrlPressed;
        public bool ShiftPressed;
        public bool AltPressed;
        public bool CommandPressed;
    }

    public enum GlKeys
    {
        Unknown = 0, ShiftLeft, ShiftRight, ControlLeft, ControlRight, AltLeft, AltRight, WinLeft, WinRight, Menu,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Up = 45, Down, Left, Right, Enter, Escape, Space, Tab, BackSpace, Back = 53, Insert, Delete, PageUp, PageDown, Home, End,
        CapsLock, ScrollLock, PrintScreen, Pause, NumLock,
        A = 83, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Number0 = 109, Number1, Number2, Number3, Number4, Number5, Number6, Number7, Number8, Number9,
    }

    public enum HotkeyType { GUIOrOtherControls, CharacterControls, HelpAndOverlays, DevTool, MovementControls, InventoryHotkeys, CreativeTool, CreativeOrSpectatorTool, MouseModifiers, MouseControls }

    public class KeyCombination
    {
        public int KeyCode;
        public int? SecondKeyCode;
        public bool Ctrl, Alt, Shift;
        /// <summary>
        /// Gives only the key's name in this stub, leaving out the Ctrl, Alt and Shift modifiers
        /// and the second key that the game's KeyCombination.ToString includes.
        /// </summary>
        public override string ToString() => ((GlKeys)KeyCode).ToString();
    }

    public class HotKey
    {
        public string Code;
        public string Name;
        public KeyCombination CurrentMapping;
        public HotkeyType KeyCombinationType;
        public ActionConsumable<KeyCombination> Handler;
    }

    public interface IInputAPI
    {
        void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false);
        void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler);
        HotKey GetHotKeyByCode(string toggleKeyCombinationCode);
        Dictionary<string, HotKey> HotKeys { get; }
        bool[] KeyboardKeyState { get; }
    }

    public interface IClientEventAPI : IEventAPI
    {
        event KeyEventDelegate KeyDown;
        event KeyEventDelegate KeyUp;
        event Action LevelFinalize;
        event Action LeftWorld;
        event IsPlayerReadyDelegate IsPlayerReady;
        event PlayerDelegate PlayerJoin;
        event PlayerDelegate PlayerLeave;
        event ActionBoolReturn ReloadShader;
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
    }

    public delegate bool ActionBoolReturn();

    public enum EnumRenderStage { Before, Opaque, OIT, AfterOIT, AfterPlayerEntities, ShadowFar, ShadowFarDone, ShadowNear, ShadowNearDone, AfterPostProcessing, AfterBlit, Ortho, AfterFinalComposition, Done }

    public interface IRenderer : IDisposable
    {
        double RenderOrder { get; }
        int RenderRange { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    public interface IClientNetworkAPI : INetworkAPI
    {
        new IClientNetworkChannel RegisterChannel(string channelName);
        new IClientNetworkChannel GetChannel(string channelName);
        void SendPacketClient(object packetClient);
    }

    public delegate void NetworkServerMessageHandler<T>(T packet);

    public interface IClientNetworkChannel : INetworkChannel
    {
        bool Connected { get; }
        new IClientNetworkChannel RegisterMessageType(Type type);
        new IClientNetworkChannel RegisterMessageType<T>();
        IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
        void SendPacket<T>(T message);
    }

    public interface IGuiAPI
    {
        List<GuiDialog> OpenedGuis { get; }
        List<GuiDialog> LoadedGuis { get; }
        void PlaySound(AssetLocation soundname, bool randomizePitch = false, float volume = 1f);
        void PlaySound(string soundname, bool randomizePitch = false, float volume = 1f);
        void OpenLink(string href);
        void RegisterDialog(params GuiDialog[] dialogs);
    }

    public interface ISettings
    {
        ISettingsClass<string> String { get; }
        ISettingsClass<int> Int { get; }
        ISettingsClass<float> Float { get; }
        ISettingsClass<bool> Bool { get; }
    }

    public interface ISettingsClass<T>
    {
        T this[string key] { get; set; }
        T Get(string key, T defaultValue = default);
        bool Exists(string key);
    }

    public delegate void LinkClickDelegate(LinkTextComponent comp);

    public class LinkTextComponent
    {
        public string Href;
        public LinkTextComponent() { }
        public LinkTextComponent(string href) { Href = href; }
    }

    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientEventAPI Event { get; }
        new IClientWorldAccessor World { get; }
        new IClientNetworkAPI Network { get; }
        IInputAPI Input { get; }
        IGuiAPI Gui { get; }
        List<GuiDialog> OpenedGuis { get; }
        IRenderAPI Render { get; }
        IShaderAPI Shader { get; }
        ITesselatorAPI Tesselator { get; }
        ITextureAtlasAPI EntityTextureAtlas { get; }
        ITextureAtlasAPI BlockTextureAtlas { get; }
        ITextureAtlasAPI ItemTextureAtlas { get; }
        ISettings Settings { get; }
        Dictionary<string, Action<LinkTextComponent>> LinkProtocols { get; }
        bool IsSinglePlayer { get; }
        bool IsGamePaused { get; }
        void ShowChatMessage(string message);
        void TriggerIngameError(object sender, string errorCode, string text);
        void TriggerChatMessage(string message);
        void SendChatMessage(string message, int groupId, string data = null);
    }

    /// <summary>A dialog on the client's screen; the host's gui, click, type and close lines work through it.</summary>
    public abstract class GuiDialog : IDisposable
    {
        protected ICoreClientAPI capi;
        private bool opened;

        public GuiDialog(ICoreClientAPI capi) { this.capi = capi; }

        public virtual string ToggleKeyCombinationCode => null;
        public virtual string DebugName => GetType().Name;
        public virtual bool PrefersUngrabbedMouse => true;
        public virtual bool Focused => opened;
        public virtual EnumDialogType DialogType => EnumDialogType.Dialog;
        public virtual bool Focusable => DialogType == EnumDialogType.Dialog;
        public virtual bool ShouldReceiveMouseEvents() => IsOpened();
        public virtual bool ShouldReceiveKeyboardEvents() => IsOpened() && Focusable && DialogType == EnumDialogType.Dialog;

        public virtual bool TryOpen()
        {
            if (opened) return true;
            opened = true;
            if (!capi.Gui.OpenedGuis.Contains(this)) capi.Gui.OpenedGuis.Insert(0, this);
            capi.Logger.Log(EnumLogType.Notification, "dialog opened: " + DebugName);
            OnGuiOpened();
            return true;
        }

        public virtual bool TryClose()
        {
            if (!opened) return true;
            opened = false;
            capi.Gui.OpenedGuis.Remove(this);
            capi.Logger.Log(EnumLogType.Notification, "dialog closed: " + DebugName);
            OnGuiClosed();
            return true;
        }

        public bool IsOpened() => opened;
        public virtual bool IsOpened(string dialogComposerName) => opened;
        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }
        public virtual void OnKeyDown(KeyEvent args) { }
        public virtual void OnKeyPress(KeyEvent args) { }
        public virtual void OnRenderGUI(float deltaTime) { }
        public virtual void Toggle() { if (opened) TryClose(); else TryOpen(); }

        /// <summary>The host's `gui` line: this dialog's texts and controls, one line each.</summary>
        public virtual void Describe(List<string> lines) { }
        /// <summary>The host's `click TEXT`: presses the control that shows TEXT.</summary>
        public virtual bool HostClick(string text) => false;
        /// <summary>The host's `type TEXT`: types into the focused or first text field.</summary>
        public virtual bool HostType(string text) => false;

        public virtual void Dispose() { }
    }

    public enum EnumDialogType { Dialog, HUD }

    public delegate bool CanClickSlotDelegate(int slotid);

    public abstract class HudElement : GuiDialog
    {
        protected HudElement(ICoreClientAPI capi) : base(capi) { }
        public override EnumDialogType DialogType => EnumDialogType.HUD;
    }

    public interface IRenderAPI
    {
        int FrameWidth { get; }
        int FrameHeight { get; }
        float[] CurrentProjectionMatrix { get; }
        float[] CameraMatrixOriginf { get; }
        void GetOrLoadTexture(AssetLocation name, ref LoadedTexture intoTexture);
        void BindTexture2d(int textureid);
        void GlGenerateTex2DMipmaps();
        void GlToggleBlend(bool blend);
        void GlDisableCullFace();
        void GlEnableCullFace();
        void GLDepthMask(bool on);
        void GLDisableDepthTest();
        void GLEnableDepthTest();
        MeshRef UploadMesh(MeshData data);
        void RenderMesh(MeshRef meshRef);
        MultiTextureMeshRef UploadMultiTextureMesh(MeshData data);
    }

    public interface IShaderAPI
    {
        IShaderProgram NewShaderProgram();
        IShader NewShader(EnumShaderType shaderType);
        int RegisterFileShaderProgram(string name, IShaderProgram program);
        int RegisterMemoryShaderProgram(string name, IShaderProgram program);
    }

    public enum EnumShaderType { FragmentShader, VertexShader, GeometryShader }

    public interface IShader
    {
        EnumShaderType Type { get; }
        string Code { get; set; }
    }

    public interface IShaderProgram : IDisposable
    {
        string AssetDomain { get; set; }
        IShader VertexShader { get; set; }
        IShader FragmentShader { get; set; }
        bool Disposed { get; }
        bool Compile();
        void Use();
        void Stop();
        void Uniform(string uniformName, float value);
        void Uniform(string uniformName, int value);
        void Uniform(string uniformName, Vec2f value);
        void Uniform(string uniformName, Vec3f value);
        void Uniform(string uniformName, Vec4f value);
        void UniformMatrix(string uniformName, float[] matrix);
    }

    public class LoadedTexture : IDisposable
    {
        public int TextureId;
        public int Width, Height;
        /// <summary>
        /// The api argument is ignored in this stub, unlike the game's LoadedTexture, which keeps
        /// it so the texture can be released later.
        /// </summary>
        public LoadedTexture(ICoreClientAPI capi) { }
        /// <summary>
        /// Only zeroes the id in this stub; the game's Dispose also deletes the texture from the
        /// graphics card.
        /// </summary>
        public void Dispose() => TextureId = 0;
    }

    /// <summary>Vertices, texture coordinates, colours and indices of a mesh, as far as it was made with them.</summary>
    public class MeshData
    {
        public List<float> Xyz = [];
        public List<float> Uv;
        public List<int> Rgba;
        public List<int> Flags;
        public List<int> Indices = [];
        public int VerticesCount => Xyz.Count / 3;
        public int IndicesCount => Indices.Count;

        /// <summary>
        /// The initial counts and withRenderPass are ignored here, and the data go into lists that
        /// grow as vertices are added, while the game's MeshData allocates arrays of those sizes up
        /// front.
        /// </summary>
        public MeshData(int initialVerticesCount, int initialIndicesCount, bool withUv = true, bool withFlags = true, bool withColor = true, bool withRenderPass = true)
        {
            if (withUv) Uv = [];
            if (withColor) Rgba = [];
            if (withFlags) Flags = [];
        }

        public void AddVertex(float x, float y, float z, float u, float v, int color)
        {
            Xyz.AddRange([x, y, z]);
            Uv?.AddRange([u, v]);
            Rgba?.Add(color);
            Flags?.Add(0);
        }

        public void AddIndices(params int[] indices) => Indices.AddRange(indices);
    }

    public class MeshRef : IDisposable
    {
        public int VerticesCount, IndicesCount;
        public bool Disposed;
        public void Dispose() => Disposed = true;
    }
    public interface ITesselatorAPI
    {
        void TesselateShape(CollectibleObject textureSourceCollectible, Shape shape, out MeshData modeldata);
    }

    public interface ITextureAtlasAPI
    {
        bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos);
    }
}
