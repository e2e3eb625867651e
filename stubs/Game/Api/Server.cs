// Game stand-in: the server-side API (players, events, network, world manager).
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Server
{
    public enum EnumServerRunPhase { Start, Initialization, Configuration, LoadGamePre, ModsAndConfigReady, GameReady, WorldReady, RunGame, Shutdown, Exit, Standby }

    public delegate void PlayerDelegate(IServerPlayer byPlayer);

    public enum EnumClientState { Offline, Connecting, Connected, Playing, Queued }

    /// <summary>
    /// This stub declares only part of the game's IServerPlayer, so code that uses other members of
    /// the real interface will not compile against it.
    /// </summary>
    public interface IServerPlayer : IPlayer
    {
        EnumClientState ConnectionState { get; }
        string LanguageCode { get; }
        IServerPlayerData ServerData { get; }
        string IpAddress { get; }
        int ClientId { get; }
        void SendMessage(int groupId, string message, EnumChatType chatType, string data = null);
        void SendLocalisedMessage(int groupId, string message, params object[] args);
        void SendIngameError(string code, string message = null, params object[] langparams);
        void Disconnect();
        void Disconnect(string message);
        void SetModdata(string key, byte[] data);
        byte[] GetModdata(string key);
        void RemoveModdata(string key);
        void BroadcastPlayerData(bool sendInventory = false);
        void SetRole(string roleCode);
        void GrantPrivilege(string privilege);
        void DenyPrivilege(string privilege);
        void RevokePrivilege(string privilege);
    }

    public interface IServerPlayerData
    {
        string PlayerUID { get; }
        string RoleCode { get; set; }
        string LastKnownPlayername { get; }
        HashSet<string> PermaPrivileges { get; }
        HashSet<string> DeniedPrivileges { get; }
        Dictionary<string, string> CustomPlayerData { get; }
    }

    public interface IPlayerDataManager
    {
        IServerPlayerData GetPlayerDataByUid(string playerUid);
        IServerPlayerData GetPlayerDataByLastKnownName(string playerName);
        Dictionary<string, IServerPlayerData> PlayerDataByUid { get; }
    }

    public interface IServerConfig
    {
        string ServerName { get; }
        int MaxClients { get; }
        bool AllowPvP { get; }
        string DefaultRoleCode { get; }
        bool IsDedicatedServer { get; }
    }

    public interface IServerAPI
    {
        IServerPlayer[] Players { get; }
        IServerConfig Config { get; }
        ILogger Logger { get; }
        bool IsDedicated { get; }
        bool IsShuttingDown { get; }
        long TotalWorldPlayTime { get; }
        void ShutDown();
    }

    public delegate void PlayerChatDelegate(IServerPlayer byPlayer, int channelId, ref string message, ref string data, Vintagestory.API.Datastructures.BoolRef consumed);
    public delegate void PlayerDeathDelegate(IServerPlayer byPlayer, DamageSource damageSource);
    public delegate void BlockPlacedDelegate(IServerPlayer byPlayer, int oldblockId, BlockSelection blockSel, ItemStack withItemStack);
    public delegate void BlockBrokenDelegate(IServerPlayer byPlayer, int oldblockId, BlockSelection blockSel);
    public delegate void BlockBreakDelegate(IServerPlayer byPlayer, BlockSelection blockSel, ref float dropQuantityMultiplier, ref EnumHandling handling);
    public delegate bool CanUseDelegate(IServerPlayer byPlayer, BlockSelection blockSel);
    public delegate bool CanPlaceOrBreakDelegate(IServerPlayer byPlayer, BlockSelection blockSel, out string claimant);
    public delegate void OnInteractDelegate(Entity entity, IPlayer byPlayer, ItemSlot slot, Vec3d hitPosition, int mode, ref EnumHandling handling);
    public delegate void HandInteractDelegate(IServerPlayer byPlayer, EnumHandInteractNw handInteract, float secondsPassed, ref EnumHandling handling);
    public delegate EnumHandling ActiveSlotChangeDelegate(IServerPlayer byPlayer, ActiveSlotChangeEventArgs args);
    public enum EnumHandInteractNw { StartHeldItemUse, CancelHeldItemUse, StopHeldItemUse, StartBlockUse, CancelBlockUse, StopBlockUse }
    public class ActiveSlotChangeEventArgs(int fromSlot, int toSlot) { public int FromSlot { get; } = fromSlot; public int ToSlot { get; } = toSlot; }
    public delegate void TestBlockAccessClaimDelegate(IPlayer player, BlockSelection blockSel, EnumBlockAccessFlags accessType, ref string claimant, EnumWorldAccessResponse response);
    public delegate EnumWorldAccessResponse TestBlockAccessClaimDelegate2(IPlayer player, BlockSelection blockSel, EnumBlockAccessFlags accessType, ref string claimant, LandClaim claim, EnumWorldAccessResponse response);

    public interface IServerEventAPI : IEventAPI
    {
        event PlayerDelegate PlayerCreate;
        event PlayerDelegate PlayerRespawn;
        event PlayerDelegate PlayerJoin;
        event PlayerDelegate PlayerNowPlaying;
        event PlayerDelegate PlayerLeave;
        event PlayerDelegate PlayerDisconnect;
        event PlayerChatDelegate PlayerChat;
        event PlayerDeathDelegate PlayerDeath;
        event Action GameWorldSave;
        event Action SaveGameLoaded;
        event Action SaveGameCreated;
        event BlockPlacedDelegate DidPlaceBlock;
        event BlockBrokenDelegate DidBreakBlock;
        event BlockBreakDelegate BreakBlock;
        event CanUseDelegate CanUseBlock;
        event CanPlaceOrBreakDelegate CanPlaceOrBreakBlock;
        event OnInteractDelegate OnPlayerInteractEntity;
        event HandInteractDelegate HandInteract;
        event ActiveSlotChangeDelegate BeforeActiveSlotChanged;
        void ServerRunPhase(EnumServerRunPhase runPhase, Action handler);
        void Timer(Action handler, double interval);
    }

    public interface IServerNetworkAPI : INetworkAPI
    {
        new IServerNetworkChannel RegisterChannel(string channelName);
        new IServerNetworkChannel GetChannel(string channelName);
    }

    public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);

    public interface IServerNetworkChannel : INetworkChannel
    {
        new IServerNetworkChannel RegisterMessageType(Type type);
        new IServerNetworkChannel RegisterMessageType<T>();
        IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
        void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers);
    }

    public interface IWorldManagerAPI
    {
        ISaveGame SaveGame { get; }
        int MapSizeX { get; }
        int MapSizeY { get; }
        int MapSizeZ { get; }
        int ChunkSize { get; }
    }

    public interface ISaveGame
    {
        byte[] GetData(string name);
        void StoreData(string name, byte[] value);
        T GetData<T>(string name, T defaultValue = default);
        void StoreData<T>(string name, T data);
        string WorldName { get; }
        bool IsNew { get; }
        string SavegameIdentifier { get; }
    }

    public interface IServerWorldAccessor : IWorldAccessor
    {
        void DespawnEntity(Entity entity, EntityDespawnData reason);
        Dictionary<long, Entity> LoadedEntities { get; }
        IPlayer[] GetPlayersAroundSquare(Vec3d position, float horRange, float vertRange, ActionConsumable<IPlayer> matches = null);
    }

    public interface IPermissionManager
    {
        void SetRole(IServerPlayer player, string roleCode);
        void GrantPrivilege(string playerUID, string code);
        void RevokePrivilege(string playerUID, string code);
    }

    public interface ICoreServerAPI : ICoreAPI
    {
        IServerAPI Server { get; }
        new IServerEventAPI Event { get; }
        new IServerWorldAccessor World { get; }
        new IServerNetworkAPI Network { get; }
        IWorldManagerAPI WorldManager { get; }
        IPlayerDataManager PlayerData { get; }
        IPermissionManager Permissions { get; }
        void SendMessage(IPlayer toPlayer, int chatGroup, string message, EnumChatType chatType, string data = null);
        void SendMessageToGroup(int chatGroup, string message, EnumChatType chatType, string data = null);
        void BroadcastMessageToAllGroups(string message, EnumChatType chatType, string data = null);
        void SendIngameError(IServerPlayer plr, string errorCode, string text = null, params object[] langparams);
        void InjectConsole(string message);
    }
}
