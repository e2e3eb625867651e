// Game stand-in: the client's internals (its API, input, dialogs, settings) and the host's client verbs.
using System.Globalization;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Common;

namespace Vintagestory.Client.NoObf
{
    public class ClientPlayer(ClientSide side, string uid, string name) : PlayerBase(uid, name), IClientPlayer
    {
        /// <summary>
        /// Always reports first person in this stub, while the game's client reports the camera
        /// mode the player has chosen.
        /// </summary>
        public EnumCameraMode CameraMode => EnumCameraMode.FirstPerson;
        /// <summary>
        /// Only prints the message, while the game's client shows it in the chat window.
        /// </summary>
        public void ShowChatNotification(string message) => side.Print($"client chat: {message}");
    }

    /// <summary>The client's world; mods reach it as capi.World.</summary>
    public class ClientMain(ClientSide client) : WorldAccessorBase(client), IClientWorldAccessor
    {
        public IClientPlayer Player => client.LocalPlayer;
        /// <summary>
        /// Does nothing in this stub, while the game's client shakes the camera by the given
        /// strength.
        /// </summary>
        public void AddCameraShake(float strengh) { }
    }

    public class ClientEventAPI(ClientSide side) : EventApiBase(side), IClientEventAPI
    {
        public event KeyEventDelegate KeyDown;
        public event KeyEventDelegate KeyUp;
        public event Action LevelFinalize;
        public event Action LeftWorld;
        public event IsPlayerReadyDelegate IsPlayerReady;
        public event PlayerDelegate PlayerJoin;
        public event PlayerDelegate PlayerLeave;
        public event ActionBoolReturn ReloadShader;
        public readonly List<(IRenderer r, EnumRenderStage stage)> Renderers = [];
        public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) => Renderers.Add((renderer, renderStage));
        public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => Renderers.Remove((renderer, renderStage));

        public void OnKeyDown(KeyEvent e) { foreach (var h in KeyDown?.GetInvocationList().Cast<KeyEventDelegate>() ?? []) { h(e); if (e.Handled) break; } }
        public void OnLevelFinalize() => LevelFinalize?.Invoke();
        public void OnLeftWorld() => LeftWorld?.Invoke();
        public bool OnIsPlayerReady() { var h = EnumHandling.PassThrough; return (IsPlayerReady?.GetInvocationList().Cast<IsPlayerReadyDelegate>().All(d => d(ref h)) ?? true) && h == EnumHandling.PassThrough; }
        public void OnPlayerJoin(IPlayer p) => PlayerJoin?.Invoke(p);
        public bool OnReloadShader() => ReloadShader?.GetInvocationList().Cast<ActionBoolReturn>().All(d => d()) ?? true;
    }

    public class ClientNetworkChannel(ClientSide side, string name) : ChannelBase(side, name), IClientNetworkChannel
    {
        /// <summary>
        /// Always true here, while the game's client reports whether the server has registered the
        /// same channel.
        /// </summary>
        public bool Connected => true;
        public new IClientNetworkChannel RegisterMessageType(Type type) { base.RegisterMessageType(type); return this; }
        public new IClientNetworkChannel RegisterMessageType<T>() { base.RegisterMessageType(typeof(T)); return this; }
        public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler) { Handlers[typeof(T)] = (_, msg) => handler((T)msg); return this; }
        public void SendPacket<T>(T message) => Side.Link.Send(ChannelName, Encode(message));
    }

    public class ClientNetworkAPI(ClientSide side) : IClientNetworkAPI
    {
        public IClientNetworkChannel RegisterChannel(string channelName)
        {
            var ch = new ClientNetworkChannel(side, channelName);
            side.Channels[channelName] = ch;
            return ch;
        }
        public IClientNetworkChannel GetChannel(string channelName) => side.Channels.GetValueOrDefault(channelName) as IClientNetworkChannel;
        public void SendPacketClient(object packetClient) => side.Link.Send(WorldSync.SlotChannel, ((Vintagestory.API.Datastructures.TreeAttribute)packetClient).ToBytes());
        INetworkChannel INetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        INetworkChannel INetworkAPI.GetChannel(string channelName) => GetChannel(channelName);
    }

    public class InputAPI : IInputAPI
    {
        public Dictionary<string, HotKey> HotKeys { get; } = new();
        public bool[] KeyboardKeyState { get; } = new bool[512];
        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false) =>
            HotKeys[hotkeyCode] = new HotKey { Code = hotkeyCode, Name = name, KeyCombinationType = type, CurrentMapping = new KeyCombination { KeyCode = (int)key, Alt = altPressed, Ctrl = ctrlPressed, Shift = shiftPressed } };
        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler) { if (HotKeys.TryGetValue(hotkeyCode, out var h)) h.Handler = handler; }
        public HotKey GetHotKeyByCode(string toggleKeyCombinationCode) => toggleKeyCombinationCode != null ? HotKeys.GetValueOrDefault(toggleKeyCombinationCode) : null;
    }

    public class GuiAPI(ClientSide side) : IGuiAPI
    {
        public List<GuiDialog> OpenedGuis { get; } = [];
        public List<GuiDialog> LoadedGuis { get; } = [];
        /// <summary>
        /// Only looks the sound file up and plays nothing, while the game's client plays the sound
        /// at the given volume and pitch.
        /// </summary>
        public void PlaySound(AssetLocation soundname, bool randomizePitch = false, float volume = 1f) => side.Assets.TryGetMedia(soundname, ".ogg");
        /// <summary>
        /// An empty body: nothing is played, unlike the game's client.
        /// </summary>
        public void PlaySound(string soundname, bool randomizePitch = false, float volume = 1f) { }
        /// <summary>
        /// Only prints the link, while the game's client opens it.
        /// </summary>
        public void OpenLink(string href) => side.Print($"client: open link {href}");
        public void RegisterDialog(params GuiDialog[] dialogs) => LoadedGuis.AddRange(dialogs);
    }

    /// <summary>The client's own commands: `.setting NAME [VALUE]` shows or changes a client setting.</summary>
    public class SystemClientCommands
    {
        private readonly ClientMain game;

        public SystemClientCommands(ClientMain game, ClientSide side)
        {
            this.game = game;
            side.Commands.Create("setting").WithDescription("Show or set a client setting")
                .WithArgs(side.Commands.Parsers.Word("name"), side.Commands.Parsers.OptionalWord("value")).HandleWith(OnCmdSetting);
        }

        private TextCommandResult OnCmdSetting(TextCommandCallingArgs targs)
        {
            var name = (string)targs[0];
            var settings = ClientSettings.Inst;
            if (targs[1] is not string value) return TextCommandResult.Success(name + " is " + (settings.Values.GetValueOrDefault(name) ?? "not set"));
            settings.Values[name] = int.TryParse(value, out var n) ? n : value;
            settings.Save();
            return TextCommandResult.Success(name + " set to " + value);
        }
    }

    /// <summary>The client settings, kept in clientsettings.json in the data folder.</summary>
    public class ClientSettings : ISettings
    {
        public static ClientSettings Inst;
        private readonly string path;
        public readonly Dictionary<string, object> Values;
        public static int Minbrightness { get => Inst.Int["minbrightness"]; set => Inst.Int["minbrightness"] = value; }
        public ClientSettings(string path)
        {
            Inst = this;
            this.path = path;
            Values = File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path)) ?? new() : new();
        }
        public void Save() { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, JsonConvert.SerializeObject(Values, Formatting.Indented)); }
        public ISettingsClass<string> String => new Of<string>(this);
        public ISettingsClass<int> Int => new Of<int>(this);
        public ISettingsClass<float> Float => new Of<float>(this);
        public ISettingsClass<bool> Bool => new Of<bool>(this);
        public readonly Dictionary<string, List<Action<object>>> Watchers = new();

        private class Of<T>(ClientSettings s) : ISettingsClass<T>
        {
            public T this[string key] { get => Get(key); set { s.Values[key] = value; s.Save(); } }
            public T Get(string key, T defaultValue = default) => s.Values.TryGetValue(key, out var v) && v != null ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            public bool Exists(string key) => s.Values.ContainsKey(key);
        }
    }

    public class ClientCoreAPI(ClientSide side) : CoreApiBase(side), ICoreClientAPI
    {
        private readonly ClientSide client = side;
        public override IWorldAccessor World => client.Main;
        IClientWorldAccessor ICoreClientAPI.World => client.Main;
        public override IEventAPI Event => client.Events;
        IClientEventAPI ICoreClientAPI.Event => client.Events;
        public override INetworkAPI Network => client.Net;
        IClientNetworkAPI ICoreClientAPI.Network => client.Net;
        public override IChatCommandApi ChatCommands => client.Commands;
        public IInputAPI Input => client.Input;
        public IGuiAPI Gui => client.Gui;
        public IRenderAPI Render => client.Render;
        public IShaderAPI Shader => client.Shader;
        public List<GuiDialog> OpenedGuis => client.Gui.OpenedGuis;
        public ITesselatorAPI Tesselator => client.Tess;
        public ITextureAtlasAPI EntityTextureAtlas => client.EntityAtlas;
        /// <summary>
        /// Both atlases are null in this stub, while the game's client gives the block and item
        /// texture atlases.
        /// </summary>
        public ITextureAtlasAPI BlockTextureAtlas => null;
        public ITextureAtlasAPI ItemTextureAtlas => null;
        public ISettings Settings => client.Settings;
        public Dictionary<string, Action<LinkTextComponent>> LinkProtocols { get; } = new();
        /// <summary>
        /// Both flags are fixed at false here, while the game's client reports whether the game is
        /// single player and whether it is paused.
        /// </summary>
        public bool IsSinglePlayer => false;
        public bool IsGamePaused => false;
        /// <summary>
        /// Only prints the message, while the game's client shows it in the chat window.
        /// </summary>
        public void ShowChatMessage(string message) => client.Print($"client chat: {message}");
        /// <summary>
        /// Only prints the code and text, while the game's client shows the error to the player in
        /// the game.
        /// </summary>
        public void TriggerIngameError(object sender, string errorCode, string text) => client.Print($"client error: {errorCode}: {text}");
        public void TriggerChatMessage(string message) => ShowChatMessage(message);
        /// <summary>
        /// The group and data arguments are ignored here and only the text is sent, while the
        /// game's client sends the message to the chat group it is given.
        /// </summary>
        public void SendChatMessage(string message, int groupId, string data = null) => client.Link.Send(WorldSync.ChatChannel, System.Text.Encoding.UTF8.GetBytes(message));
    }

    public partial class ClientSide : GameSide
    {
        public Tesselator Tess;
        public EntityTextureAtlas EntityAtlas;
        public ClientMain Main;
        public ClientCoreAPI Api;
        public ClientEventAPI Events;
        public ClientNetworkAPI Net;
        public ChatCommandApi Commands;
        public InputAPI Input = new();
        public GuiAPI Gui;
        public ClientSettings Settings;
        public ClientPlayer LocalPlayer;
        public RenderAPI Render;
        public ShaderAPI Shader;
        private readonly Dictionary<string, byte[]> lastSync = new();
        public override EnumAppSide Side => EnumAppSide.Client;
        public override ICoreAPI CoreApi => Api;

        public ClientSide()
        {
            Main = new ClientMain(this);
            Api = new ClientCoreAPI(this);
            Events = new ClientEventAPI(this);
            Net = new ClientNetworkAPI(this);
            Gui = new GuiAPI(this);
            Render = new RenderAPI(this);
            Shader = new ShaderAPI(this);
            Commands = new ChatCommandApi(name => Players.FirstOrDefault(p => p.PlayerName == name));
            Tess = new Tesselator(this);
            EntityAtlas = new EntityTextureAtlas(this);
        }

        protected override void StartSide(List<ModSystem> systems)
        {
            Settings = new ClientSettings(Path.Combine(Setup.DataPath, "clientsettings.json"));
            if (!Settings.String.Exists("playername")) Settings.String["playername"] = Setup.PlayerName;
            LocalPlayer = new ClientPlayer(this, Setup.PlayerUid, Setup.PlayerName);
            LocalPlayer.Inventory.CreateInventories(Api);
            Players.Add(LocalPlayer);
            LocalPlayer.Entity = CreatePlayerEntity(LocalPlayer);
            new SystemClientCommands(Main, this);
            foreach (var s in systems) s.StartClientSide(Api);
            Clock.Register(TickEntities, 100, 0, false);
        }

        /// <summary>The client has the world from the server: the level is final and the player is in.</summary>
        public void Connected()
        {
            var early = beforeConnected;
            beforeConnected = null;
            foreach (var (channel, data) in early) Receive(channel, data);
            Clock.RunQueued();
            Events.TriggerEntityLoaded(LocalPlayer.Entity);
            Events.OnLevelFinalize();
            Events.OnIsPlayerReady();
            Events.OnPlayerJoin(LocalPlayer);
            Clock.RunQueued();
        }

        /// <summary>What the server sent while the client was still starting; it is handled once the client is connected.</summary>
        private List<(string, byte[])> beforeConnected = [];

        public override void Receive(string channel, byte[] data)
        {
            if (beforeConnected != null) { beforeConnected.Add((channel, data)); return; }
            if (channel == WorldSync.LeftChannel) { Events.OnLeftWorld(); return; }
            if (channel == WorldSync.Channel) { WorldSync.Apply(this, data, (uid, name) => new ClientPlayer(this, uid, name), lastSync); return; }
            base.Receive(channel, data);
        }

        private static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);
        private static BlockPos Pos(string[] a, int i) => new((int)D(a[i]), (int)D(a[i + 1]), (int)D(a[i + 2]));

        public override void Handle(string verb, string[] a, string raw)
        {
            switch (verb)
            {
                case ".":
                {
                    var result = Commands.Dispatch(raw[1..], new Caller { Type = EnumCallerType.Player, Player = LocalPlayer, Entity = LocalPlayer.Entity });
                    if (result != null && !string.IsNullOrEmpty(result.StatusMessage))
                        Print(result.Status == EnumCommandStatus.Success ? $"client chat: {result.StatusMessage}" : $"client chat: error: {result.StatusMessage}");
                    break;
                }
                case "use":
                {
                    var pos = Pos(a, 0);
                    var block = Main.BlockAccessor.GetBlock(pos);
                    if (block == null || block.Id == 0) { Print("client: no block there"); break; }
                    LocalPlayer.CurrentBlockSelection = new BlockSelection(pos, BlockFacing.UP, block);
                    block.OnBlockInteractStart(Main, LocalPlayer, LocalPlayer.CurrentBlockSelection);
                    break;
                }
                case "useitem":
                {
                    var slot = LocalPlayer.InventoryManager.ActiveHotbarSlot;
                    if (slot.Itemstack == null) { Print("client: nothing in hand"); break; }
                    var sel = a.Length >= 3 ? new BlockSelection(Pos(a, 0), BlockFacing.UP, Main.BlockAccessor.GetBlock(Pos(a, 0))) : null;
                    var handling = EnumHandHandling.NotHandled;
                    slot.Itemstack.Collectible.OnHeldInteractStart(slot, LocalPlayer.Entity, sel, null, true, ref handling);
                    break;
                }
                case "look" when a.Length == 0:
                {
                    // The held item's tooltip, as the hotbar shows it on hover.
                    var slot = LocalPlayer.InventoryManager.ActiveHotbarSlot;
                    if (slot.Itemstack == null) { Print("client hud: (nothing in hand)"); break; }
                    var dsc = new System.Text.StringBuilder();
                    slot.Itemstack.Collectible.GetHeldItemInfo(slot, dsc, Main, false);
                    Print($"client hud: {slot.Itemstack.GetName()}");
                    foreach (var line in dsc.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)) Print($"client hud: {line.TrimEnd()}");
                    break;
                }
                case "look":
                {
                    var pos = Pos(a, 0);
                    var ent = Main.GetEntitiesAround(pos.ToVec3d().Add(0.5, 0, 0.5), 1, 2).FirstOrDefault(e => e is not EntityPlayer p || p.PlayerUID != LocalPlayer.PlayerUID);
                    var block = Main.BlockAccessor.GetBlock(pos);
                    if (block != null && block.Id != 0)
                    {
                        LocalPlayer.CurrentBlockSelection = new BlockSelection(pos, BlockFacing.UP, block);
                        Print($"client hud: {block.GetPlacedBlockName(Main, pos)}");
                        foreach (var line in block.GetPlacedBlockInfo(Main, pos, LocalPlayer).Split('\n', StringSplitOptions.RemoveEmptyEntries)) Print($"client hud: {line}");
                    }
                    else if (ent != null)
                    {
                        Print($"client hud: {ent.GetName()}");
                        foreach (var line in ent.GetInfoText().Split('\n', StringSplitOptions.RemoveEmptyEntries)) Print($"client hud: {line}");
                    }
                    else Print("client hud: (nothing)");
                    break;
                }
                case "key":
                    PressKey(a[0]);
                    break;
                case "gui":
                {
                    if (Gui.OpenedGuis.Count == 0) { Print("client gui: (no dialogs open)"); break; }
                    foreach (var d in Gui.OpenedGuis.ToArray())
                    {
                        Print($"client gui: [{d.DebugName}]");
                        var lines = new List<string>();
                        d.Describe(lines);
                        foreach (var l in lines) Print($"client gui:   {l}");
                    }
                    break;
                }
                case "click":
                {
                    var text = raw[(raw.IndexOf(' ') + 1)..];
                    if (!Gui.OpenedGuis.ToArray().Any(d => d.HostClick(text))) Print($"client gui: no control shows '{text}'");
                    break;
                }
                case "type":
                {
                    var text = raw.Length > 5 ? raw[5..] : "";
                    if (!Gui.OpenedGuis.ToArray().Any(d => d.HostType(text))) Print("client gui: no text field");
                    break;
                }
                case "close":
                    if (Gui.OpenedGuis.FirstOrDefault(d => d.DialogType == EnumDialogType.Dialog) is { } top) top.TryClose(); else Print("client gui: (no dialogs open)");
                    break;
                case "wait":
                    Clock.Advance((long)(D(a[0]) * 1000));
                    RenderFrame((float)D(a[0]));
                    break;
                case "connected":
                    Connected();
                    break;
            }
        }

        /// <summary>One frame: every registered renderer, stage by stage.</summary>
        public void RenderFrame(float dt)
        {
            foreach (var (r, stage) in Events.Renderers.OrderBy(x => x.stage).ThenBy(x => x.r.RenderOrder).ToArray())
            {
                try { r.OnRenderFrame(dt, stage); }
                catch (Exception e) { Logger.Error("Renderer {0}: {1}", r.GetType().Name, e); }
            }
            RenderPlayers();
            Render.EndFrame();
        }

        public void PressKey(string name)
        {
            if (!Enum.TryParse<GlKeys>(name, true, out var key)) { Print($"client: no key {name}"); return; }
            var e = new KeyEvent { KeyCode = (int)key, KeyChar = name.Length == 1 ? name[0] : '\0' };
            Events.OnKeyDown(e);
            if (e.Handled) return;
            foreach (var hk in Input.HotKeys.Values.Where(h => h.CurrentMapping.KeyCode == (int)key))
            {
                if (hk.Handler?.Invoke(hk.CurrentMapping) == true) return;
                var dialog = Gui.LoadedGuis.FirstOrDefault(d => d.ToggleKeyCombinationCode == hk.Code);
                if (dialog != null) { dialog.Toggle(); return; }
            }
            foreach (var d in Gui.OpenedGuis.ToArray())
            {
                d.OnKeyDown(e);
                if (e.Handled) return;
            }
            if (key == GlKeys.Escape && Gui.OpenedGuis.FirstOrDefault(d => d.DialogType == EnumDialogType.Dialog) is { } top) top.TryClose();
        }
    }
}
