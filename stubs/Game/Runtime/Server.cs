// Game stand-in: the dedicated server's internals (players, chat, run phases, save game, host verbs).
using System.Globalization;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace Vintagestory.Server
{
    public class ConnectedClient
    {
        public int Id;
        public ServerPlayer Player;
        public string SentPlayerName;
        public bool IsLocal;
    }

    public class Packet_ClientIdentification
    {
        public string PlayerUID;
        public string Playername;
    }

    public class Packet_Client
    {
        public int Id;
        public Packet_ClientIdentification Identification;
    }

    public class ServerPlayerData : IServerPlayerData
    {
        public string PlayerUID { get; set; }
        public string RoleCode { get; set; }
        public string LastKnownPlayername { get; set; }
        public HashSet<string> PermaPrivileges { get; set; } = [];
        public HashSet<string> DeniedPrivileges { get; set; } = [];
        public Dictionary<string, string> CustomPlayerData { get; set; } = new();
        public EnumGameMode GameMode { get; set; } = EnumGameMode.Survival;
        public Dictionary<string, byte[]> ModData { get; set; } = new();
        public string Inventory { get; set; }
        public string Watched { get; set; }
        public double[] Position { get; set; }

        /// <summary>The server's privilege check: the role's privileges plus granted ones, less denied ones.</summary>
        public bool HasPrivilege(string privilege, PlayerRole role)
        {
            if (DeniedPrivileges.Contains(privilege)) return false;
            return PermaPrivileges.Contains(privilege) || (role?.Privileges.Contains(privilege) ?? false);
        }
    }

    public class ServerPlayer : PlayerBase, IServerPlayer
    {
        private readonly ServerSide server;
        public ServerPlayerData serverdata;
        public ConnectedClient client;

        public ServerPlayer(ServerSide server, ServerPlayerData data) : base(data.PlayerUID, data.LastKnownPlayername)
        {
            this.server = server;
            serverdata = data;
            Role = PlayerRole.ByCode(data.RoleCode) ?? PlayerRole.ByCode("suplayer");
            WorldDataImpl.CurrentGameMode = data.GameMode;
        }

        public EnumClientState ConnectionState { get; set; } = EnumClientState.Playing;
        /// <summary>
        /// Always English in this stub, while the game gives the language the client reported.
        /// </summary>
        public string LanguageCode => "en";
        public IServerPlayerData ServerData => serverdata;
        /// <summary>
        /// Always the loopback address here, while the game gives the address of the connected
        /// client.
        /// </summary>
        public string IpAddress => "127.0.0.1";
        public int ClientId => client?.Id ?? 0;

        public override string[] Privileges => Role.Privileges.Concat(serverdata.PermaPrivileges).Except(serverdata.DeniedPrivileges).Distinct().ToArray();
        public override bool HasPrivilege(string privilegeCode) => serverdata.HasPrivilege(privilegeCode, (PlayerRole)Role);

        /// <summary>
        /// Prints the message instead of sending it to the player's client as the game does, and
        /// ignores the group, chat type and data.
        /// </summary>
        public void SendMessage(int groupId, string message, EnumChatType chatType, string data = null) => server.Print($"chat to {PlayerName}: {message}");
        public void SendLocalisedMessage(int groupId, string message, params object[] args) => SendMessage(groupId, Vintagestory.API.Config.Lang.Get(message, args), EnumChatType.Notification);
        public void SendIngameError(string code, string message = null, params object[] langparams) =>
            server.Print($"error to {PlayerName}: {code}: {message ?? Vintagestory.API.Config.Lang.Get("ingameerror-" + code, langparams)}");
        public void Disconnect() => Disconnect(null);
        public void Disconnect(string message) => server.Main.DisconnectPlayer(client, message, message);
        public void SetModdata(string key, byte[] data) => serverdata.ModData[key] = data;
        public byte[] GetModdata(string key) => serverdata.ModData.GetValueOrDefault(key);
        public void RemoveModdata(string key) => serverdata.ModData.Remove(key);
        /// <summary>
        /// Does nothing in this stub, while the game sends the player's data to clients, along with
        /// the inventory when asked.
        /// </summary>
        public void BroadcastPlayerData(bool sendInventory = false) { }
        public void SetRole(string roleCode) { Role = PlayerRole.ByCode(roleCode) ?? Role; serverdata.RoleCode = Role.Code; }
        public void GrantPrivilege(string privilege) { serverdata.PermaPrivileges.Add(privilege); serverdata.DeniedPrivileges.Remove(privilege); }
        public void DenyPrivilege(string privilege) => serverdata.DeniedPrivileges.Add(privilege);
        public void RevokePrivilege(string privilege) { serverdata.PermaPrivileges.Remove(privilege); }
    }

    public class ServerEventAPI(ServerSide side) : EventApiBase(side), IServerEventAPI
    {
        public event Vintagestory.API.Server.PlayerDelegate PlayerCreate;
        public event Vintagestory.API.Server.PlayerDelegate PlayerRespawn;
        public event Vintagestory.API.Server.PlayerDelegate PlayerJoin;
        public event Vintagestory.API.Server.PlayerDelegate PlayerNowPlaying;
        public event Vintagestory.API.Server.PlayerDelegate PlayerLeave;
        public event Vintagestory.API.Server.PlayerDelegate PlayerDisconnect;
        public event PlayerChatDelegate PlayerChat;
        public event PlayerDeathDelegate PlayerDeath;
        public event Action GameWorldSave;
        public event Action SaveGameLoaded;
        public event Action SaveGameCreated;
        public event BlockPlacedDelegate DidPlaceBlock;
        public event BlockBrokenDelegate DidBreakBlock;
        public event BlockBreakDelegate BreakBlock;
        public event CanUseDelegate CanUseBlock;
        public event CanPlaceOrBreakDelegate CanPlaceOrBreakBlock;
        public event OnInteractDelegate OnPlayerInteractEntity;
        public event HandInteractDelegate HandInteract;
        public event ActiveSlotChangeDelegate BeforeActiveSlotChanged;
        private readonly Dictionary<EnumServerRunPhase, List<Action>> phases = new();
        public void ServerRunPhase(EnumServerRunPhase runPhase, Action handler) { if (!phases.TryGetValue(runPhase, out var l)) phases[runPhase] = l = []; l.Add(handler); }
        public void Timer(Action handler, double interval) => RegisterGameTickListener(_ => handler(), (int)(interval * 1000));

        public void EnterPhase(EnumServerRunPhase phase) { if (phases.TryGetValue(phase, out var l)) foreach (var h in l) h(); }
        public void OnPlayerCreate(IServerPlayer p) => PlayerCreate?.Invoke(p);
        public void OnPlayerJoin(IServerPlayer p) => PlayerJoin?.Invoke(p);
        public void OnPlayerNowPlaying(IServerPlayer p) => PlayerNowPlaying?.Invoke(p);
        public void OnPlayerLeave(IServerPlayer p) { PlayerDisconnect?.Invoke(p); PlayerLeave?.Invoke(p); }
        public void OnPlayerDeath(IServerPlayer p, DamageSource ds) => PlayerDeath?.Invoke(p, ds);
        public void OnPlayerRespawn(IServerPlayer p) => PlayerRespawn?.Invoke(p);
        public void OnGameWorldSave() => GameWorldSave?.Invoke();
        public void OnSaveGameLoaded(bool isNew) { if (isNew) SaveGameCreated?.Invoke(); SaveGameLoaded?.Invoke(); }
        public bool OnPlayerChat(IServerPlayer p, ref string message)
        {
            string data = null; var consumed = new BoolRef();
            PlayerChat?.Invoke(p, GlobalConstants.GeneralChatGroup, ref message, ref data, consumed);
            return consumed.value;
        }
        public bool OnCanUse(IServerPlayer p, BlockSelection sel) => CanUseBlock?.GetInvocationList().Cast<CanUseDelegate>().All(d => d(p, sel)) ?? true;
        public bool OnCanPlaceOrBreak(IServerPlayer p, BlockSelection sel, out string claimant)
        {
            if (((ServerSide)side).Main.TestAccess(p, sel.Position, EnumBlockAccessFlags.BuildOrBreak, out claimant) != EnumWorldAccessResponse.Granted) return false;
            foreach (var d in CanPlaceOrBreakBlock?.GetInvocationList().Cast<CanPlaceOrBreakDelegate>() ?? []) if (!d(p, sel, out claimant)) return false;
            return true;
        }
        public void OnBreakBlock(IServerPlayer p, BlockSelection sel, ref float mul, ref EnumHandling handling) => BreakBlock?.Invoke(p, sel, ref mul, ref handling);
        public void OnDidBreak(IServerPlayer p, int oldId, BlockSelection sel) => DidBreakBlock?.Invoke(p, oldId, sel);
        public void OnDidPlace(IServerPlayer p, int oldId, BlockSelection sel, ItemStack stack) => DidPlaceBlock?.Invoke(p, oldId, sel, stack);
        public EnumHandling OnHandInteract(IServerPlayer p, EnumHandInteractNw kind)
        {
            var handling = EnumHandling.PassThrough;
            HandInteract?.Invoke(p, kind, 0, ref handling);
            return handling;
        }
    }

    public class ServerNetworkChannel(ServerSide side, string name) : ChannelBase(side, name), IServerNetworkChannel
    {
        public new IServerNetworkChannel RegisterMessageType(Type type) { base.RegisterMessageType(type); return this; }
        public new IServerNetworkChannel RegisterMessageType<T>() { base.RegisterMessageType(typeof(T)); return this; }
        public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler)
        {
            Handlers[typeof(T)] = (from, msg) => handler((IServerPlayer)from ?? side.LocalPlayer, (T)msg);
            return this;
        }
        public void SendPacket<T>(T message, params IServerPlayer[] players)
        {
            // Only the local player has a client here; what the others are sent is printed.
            if (players.Any(p => p == side.LocalPlayer && side.LocalPlayer.client != null)) side.Link.Send(ChannelName, Encode(message));
            foreach (var p in players.Where(p => p != side.LocalPlayer)) Unheard(p, message);
        }
        public void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers)
        {
            if (side.LocalPlayer?.client != null && !exceptPlayers.Contains(side.LocalPlayer)) side.Link.Send(ChannelName, Encode(message));
            foreach (var p in side.Players.OfType<ServerPlayer>().Where(p => p.Online && p != side.LocalPlayer && !exceptPlayers.Contains(p))) Unheard(p, message);
        }
        private void Unheard<T>(IServerPlayer player, T message) =>
            side.Print($"server: to {player.PlayerName} on {ChannelName}: {typeof(T).Name} {JsonConvert.SerializeObject(message)}");
    }

    public class ServerNetworkAPI(ServerSide side) : IServerNetworkAPI
    {
        public IServerNetworkChannel RegisterChannel(string channelName)
        {
            var ch = new ServerNetworkChannel(side, channelName);
            side.Channels[channelName] = ch;
            return ch;
        }
        public IServerNetworkChannel GetChannel(string channelName) => side.Channels.GetValueOrDefault(channelName) as IServerNetworkChannel;
        INetworkChannel INetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        INetworkChannel INetworkAPI.GetChannel(string channelName) => GetChannel(channelName);
    }

    public class ServerConfig : IServerConfig
    {
        public string ServerName { get; set; } = "Host";
        public int MaxClients { get; set; } = 16;
        public bool AllowPvP { get; set; } = true;
        public string DefaultRoleCode { get; set; } = "suplayer";
        public bool IsDedicatedServer => true;
    }

    public class SaveGame : ISaveGame
    {
        public Dictionary<string, byte[]> ModData { get; set; } = new();
        public string WorldName { get; set; } = "world";
        [JsonIgnore] public bool IsNew { get; set; } = true;
        public string SavegameIdentifier { get; set; } = Guid.NewGuid().ToString();
        public List<LandClaim> LandClaims { get; set; } = [];
        public byte[] GetData(string name) => ModData.GetValueOrDefault(name);
        public void StoreData(string name, byte[] value) => ModData[name] = value;
        public T GetData<T>(string name, T defaultValue = default) => ModData.TryGetValue(name, out var d) ? SerializerUtil.Deserialize(d, defaultValue) : defaultValue;
        public void StoreData<T>(string name, T data) => ModData[name] = SerializerUtil.Serialize(data);
    }

    public class ServerCoreAPI(ServerSide side) : CoreApiBase(side), ICoreServerAPI, IServerAPI, IPlayerDataManager, IWorldManagerAPI, IPermissionManager
    {
        private readonly ServerSide server = side;
        public override IWorldAccessor World => server.Main;
        IServerWorldAccessor ICoreServerAPI.World => server.Main;
        public override IEventAPI Event => server.Events;
        IServerEventAPI ICoreServerAPI.Event => server.Events;
        public override INetworkAPI Network => server.Net;
        IServerNetworkAPI ICoreServerAPI.Network => server.Net;
        public override IChatCommandApi ChatCommands => server.Commands;
        public IServerAPI Server => this;
        public IWorldManagerAPI WorldManager => this;
        public IPlayerDataManager PlayerData => this;
        public IPermissionManager Permissions => this;

        public IServerPlayer[] Players => server.Players.Cast<IServerPlayer>().ToArray();
        public IServerConfig Config { get; } = new ServerConfig();
        public bool IsDedicated => true;
        /// <summary>
        /// Always false in this stub, while the game reports when the server is stopping.
        /// </summary>
        public bool IsShuttingDown => false;
        public long TotalWorldPlayTime => server.Clock.ElapsedMilliseconds;
        /// <summary>
        /// Only prints here, while the game stops the server.
        /// </summary>
        public void ShutDown() => server.Print("server: shutdown requested");

        public IServerPlayerData GetPlayerDataByUid(string playerUid) => server.PlayerData.GetValueOrDefault(playerUid);
        public IServerPlayerData GetPlayerDataByLastKnownName(string playerName) => server.PlayerData.Values.FirstOrDefault(d => string.Equals(d.LastKnownPlayername, playerName, StringComparison.OrdinalIgnoreCase));
        public Dictionary<string, IServerPlayerData> PlayerDataByUid => server.PlayerData.ToDictionary(kv => kv.Key, kv => (IServerPlayerData)kv.Value);

        public ISaveGame SaveGame => server.Save;
        /// <summary>
        /// Fixed sizes in this stub, while the game takes the map size from the world's settings.
        /// </summary>
        public int MapSizeX => 1024000;
        public int MapSizeY => 256;
        public int MapSizeZ => 1024000;
        public int ChunkSize => 32;

        public void SetRole(IServerPlayer player, string roleCode) => ((ServerPlayer)player).SetRole(roleCode);
        public void GrantPrivilege(string playerUID, string code) => server.PlayerData.GetValueOrDefault(playerUID)?.PermaPrivileges.Add(code);
        public void RevokePrivilege(string playerUID, string code) => server.PlayerData.GetValueOrDefault(playerUID)?.PermaPrivileges.Remove(code);

        /// <summary>
        /// These only print, while the game sends the chat to the players' clients, and they ignore
        /// the chat group and type.
        /// </summary>
        public void SendMessage(IPlayer toPlayer, int chatGroup, string message, EnumChatType chatType, string data = null) => server.Print($"chat to {toPlayer.PlayerName}: {message}");
        public void SendMessageToGroup(int chatGroup, string message, EnumChatType chatType, string data = null) => BroadcastMessageToAllGroups(message, chatType, data);
        public void BroadcastMessageToAllGroups(string message, EnumChatType chatType, string data = null) => server.Print($"chat to all: {message}");
        public void SendIngameError(IServerPlayer plr, string errorCode, string text = null, params object[] langparams) => plr.SendIngameError(errorCode, text, langparams);
        public void InjectConsole(string message) => server.RunCommand(null, message);
    }
}
