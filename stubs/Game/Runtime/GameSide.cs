// Game stand-in: what the server and the client have in common (start order, API, world access, players).
using System.Reflection;
using HostContract;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.Common
{
    public abstract class GameSide : ISide
    {
        public IHostLink Link;
        public SideSetup Setup;
        public ILogger Logger;
        public readonly GameClock Clock = new();
        public readonly GameWorld World = new();
        public readonly AssetManagerImpl Assets = new();
        public readonly ClassRegistryImpl Registry = new();
        public readonly ModLoaderImpl ModLoader = new();
        public readonly Dictionary<string, ChannelBase> Channels = new();
        public readonly List<PlayerBase> Players = [];
        public abstract EnumAppSide Side { get; }
        public abstract ICoreAPI CoreApi { get; }
        public string Prefix => Side == EnumAppSide.Server ? "server" : "client";

        public virtual void Start(SideSetup setup, IHostLink link)
        {
            Setup = setup;
            Link = link;
            Logger = new LoggerBase((type, text) => Link.Print($"{Prefix} log [{type}] {text}"));
            Clock.Logger = Assets.Logger = Logger;
            GamePaths.DataPath = setup.DataPath;
            HarmonyScope.Confine();
            ItemStack.Resolver = World.GetCollectible;
            Vintagestory.GameContent.GameContentRegistry.Register(Registry);
            Registry.EntityFactory = CreateEntity;
            foreach (var folder in setup.AssetFolders) Assets.AddOrigin(folder);
            TypeLoader.LoadLang(Assets);
            ModLoader.Load([typeof(GameSide).Assembly.Location, .. setup.ModAssemblies], CoreApi, ModInfoOf, Logger);
            var systems = ModLoader.Systems.ToList();
            foreach (var s in systems) s.StartPre(CoreApi);
            foreach (var s in systems) s.Start(CoreApi);
            TypeLoader.LoadCollectibles(World, Assets, Registry, Logger);
            foreach (var c in World.Collectibles) c.OnLoaded(CoreApi);
            foreach (var s in systems) s.AssetsLoaded(CoreApi);
            foreach (var s in systems) s.AssetsFinalize(CoreApi);
            StartSide(systems);
        }

        protected abstract void StartSide(List<ModSystem> systems);

        private ModInfo ModInfoOf(Assembly asm)
        {
            if (asm.GetCustomAttribute<ModInfoAttribute>() is { } a) return new ModInfo { ModID = a.ModID, Name = a.Name, Version = a.Version };
            var file = Path.Combine(Path.GetDirectoryName(asm.Location)!, "modinfo.json");
            if (File.Exists(file))
            {
                var info = JsonConvert.DeserializeObject<ModInfo>(File.ReadAllText(file))!;
                info.ModID ??= info.Name?.ToLowerInvariant();
                return info;
            }
            return new ModInfo { ModID = asm.GetName().Name!.ToLowerInvariant(), Name = asm.GetName().Name };
        }

        public abstract void Handle(string verb, string[] args, string raw);

        public virtual void Receive(string channel, byte[] data)
        {
            if (Channels.TryGetValue(channel, out var ch)) Clock.Enqueue(() => ch.Dispatch(data));
        }

        public virtual bool Pump() => Clock.RunQueued();

        public virtual void Stop()
        {
            foreach (var c in World.Collectibles) c.OnUnloaded(CoreApi);
            foreach (var s in ModLoader.Systems.Reverse())
            {
                try { s.Dispose(); } catch (Exception e) { Logger.Error("Dispose of {0}: {1}", s.GetType().Name, e.Message); }
            }
        }

        public void Print(string line) => Link.Print(line);

        public PlayerBase PlayerByName(string name) => Players.FirstOrDefault(p => p.PlayerName.Equals(name, StringComparison.OrdinalIgnoreCase));
        public PlayerBase PlayerByUid(string uid) => Players.FirstOrDefault(p => p.PlayerUID == uid);

        public string ModConfigPath(string file) => Path.Combine(Setup.DataPath, "ModConfig", file);

        /// <summary>Places a player's entity and behaviours into this side's world.</summary>
        public EntityPlayer CreatePlayerEntity(PlayerBase player)
        {
            var e = new EntityPlayer { PlayerUID = player.PlayerUID, Code = new AssetLocation("game:player") };
            var props = World.EntityTypes.FirstOrDefault(t => t.Code == e.Code) ?? new EntityProperties { Code = e.Code, Class = "EntityPlayer" };
            e.Initialize(props, CoreApi, 0);
            AddBehaviors(e, props);
            e.SetPos(0, 1, 0);
            World.Entities[e.EntityId] = e;
            return e;
        }

        public void AddBehaviors(Entity e, EntityProperties props)
        {
            foreach (var bj in Side == EnumAppSide.Server ? props.ServerBehaviors : props.ClientBehaviors)
            {
                var code = bj["code"].AsString();
                var t = Registry.GetEntityBehaviorClass(code);
                if (t == null) continue;
                var b = (EntityBehavior)Activator.CreateInstance(t, e)!;
                b.Initialize(props, bj);
                e.AddBehavior(b);
            }
        }

        public Entity CreateEntity(EntityProperties props)
        {
            var t = Registry.Entities.GetValueOrDefault(props.Class) ?? typeof(EntityAgent);
            var e = (Entity)Activator.CreateInstance(t)!;
            e.Code = props.Code;
            e.Initialize(props, CoreApi, 0);
            AddBehaviors(e, props);
            return e;
        }
    }

    public abstract class ChannelBase(GameSide side, string name) : INetworkChannel
    {
        protected readonly GameSide Side = side;
        public string ChannelName => name;
        protected readonly List<Type> MessageTypes = [];
        protected readonly Dictionary<Type, Action<object, object>> Handlers = new();

        public INetworkChannel RegisterMessageType(Type type) { MessageTypes.Add(type); return this; }
        public INetworkChannel RegisterMessageType<T>() => RegisterMessageType(typeof(T));

        protected byte[] Encode(object message)
        {
            int id = MessageTypes.IndexOf(message.GetType());
            if (id < 0) throw new InvalidOperationException("Message type " + message.GetType().Name + " is not registered on channel " + ChannelName);
            using var ms = new MemoryStream();
            ms.WriteByte((byte)id);
            ProtoBuf.Serializer.NonGeneric.Serialize(ms, message);
            return ms.ToArray();
        }

        /// <summary>Decodes the bytes and calls the handler for their type.</summary>
        public void Dispatch(byte[] data) => Dispatch(data, null);
        public void Dispatch(byte[] data, object from)
        {
            var type = MessageTypes[data[0]];
            var msg = ProtoBuf.Serializer.NonGeneric.Deserialize(type, new MemoryStream(data, 1, data.Length - 1));
            if (Handlers.TryGetValue(type, out var h)) h(from, msg);
            else Side.Logger.Warning("No handler for {0} on channel {1}", type.Name, ChannelName);
        }
    }

    public abstract class CoreApiBase(GameSide side) : ICoreAPI
    {
        protected readonly GameSide side = side;
        public EnumAppSide Side => side.Side;
        public ILogger Logger => side.Logger;
        public abstract IWorldAccessor World { get; }
        public IModLoader ModLoader => side.ModLoader;
        public IAssetManager Assets => side.Assets;
        public abstract IEventAPI Event { get; }
        public abstract INetworkAPI Network { get; }
        public abstract IChatCommandApi ChatCommands { get; }
        public IClassRegistryAPI ClassRegistry => side.Registry;
        /// <summary>
        /// In this stub Forms is always null, whereas the game gives the platform interface here.
        /// </summary>
        public IXPlatformInterface Forms => null;
        public Dictionary<string, object> ObjectCache { get; } = new();
        public string DataBasePath => side.Setup.DataPath;

        public void RegisterEntity(string className, Type entity) => side.Registry.Entities[className] = entity;
        public void RegisterEntityBehaviorClass(string className, Type entityBehavior) => side.Registry.EntityBehaviors[className] = entityBehavior;
        public void RegisterBlockClass(string className, Type blockType) => side.Registry.BlockClassToTypeMapping[className] = blockType;
        public void RegisterBlockEntityClass(string className, Type blockentityType) => side.Registry.BlockEntityClasses[className] = blockentityType;
        public void RegisterBlockBehaviorClass(string className, Type blockBehaviorType) => side.Registry.BlockBehaviors[className] = blockBehaviorType;
        public void RegisterCollectibleBehaviorClass(string className, Type collectibleBehaviorType) => side.Registry.CollectibleBehaviors[className] = collectibleBehaviorType;
        public void RegisterItemClass(string className, Type itemType) => side.Registry.ItemClassToTypeMapping[className] = itemType;
        public void RegisterBlockEntityBehaviorClass(string className, Type blockEntityBehaviorType) => side.Registry.BlockEntityBehaviorTypes[className] = blockEntityBehaviorType;

        public T LoadModConfig<T>(string jsonfilename)
        {
            var path = side.ModConfigPath(jsonfilename);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
        }
        public JsonObject LoadModConfig(string filename)
        {
            var path = side.ModConfigPath(filename);
            return File.Exists(path) ? new JsonObject(Newtonsoft.Json.Linq.JToken.Parse(File.ReadAllText(path))) : null;
        }
        public void StoreModConfig<T>(T jsonSerializeableData, string filename)
        {
            var path = side.ModConfigPath(filename);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonConvert.SerializeObject(jsonSerializeableData, Formatting.Indented));
        }
        public void StoreModConfig(JsonObject jobj, string filename)
        {
            var path = side.ModConfigPath(filename);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, jobj.Token.ToString(Formatting.Indented));
        }
        public string GetOrCreateDataPath(string foldername)
        {
            var path = Path.Combine(side.Setup.DataPath, foldername);
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public abstract class EventApiBase(GameSide side) : IEventAPI, IEntityEvents
    {
        protected readonly GameSide side = side;
        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0) => side.Clock.Register(onGameTick, millisecondInterval, initialDelayOffsetMs, false);
        public long RegisterGameTickListener(Action<IWorldAccessor, BlockPos, float> onGameTick, BlockPos pos, int millisecondInterval, int initialDelayOffsetMs = 0) =>
            side.Clock.Register(dt => onGameTick(side.CoreApi.World, pos, dt), millisecondInterval, initialDelayOffsetMs, false);
        public void UnregisterGameTickListener(long listenerId) => side.Clock.Unregister(listenerId);
        public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay) => side.Clock.Register(onDelayedCallback, millisecondDelay, 0, true);
        /// <summary>
        /// This stub ignores permittedWhilePaused and treats the callback like any other; in the
        /// game that flag decides whether the callback may still fire while the game is paused.
        /// </summary>
        public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay, bool permittedWhilePaused) => RegisterCallback(onDelayedCallback, millisecondDelay);
        public long RegisterCallback(Action<IWorldAccessor, BlockPos, float> onDelayedCallback, BlockPos pos, int millisecondDelay) => RegisterCallback(dt => onDelayedCallback(side.CoreApi.World, pos, dt), millisecondDelay);
        public void UnregisterCallback(long listenerId) => side.Clock.Unregister(listenerId);
        public void EnqueueMainThreadTask(Action action, string code) => side.Clock.Enqueue(action);
        public event EntityDelegate OnEntitySpawn;
        public event EntityDelegate OnEntityLoaded;
        public event EntityDeathDelegate OnEntityDeath;
        public event Vintagestory.API.Server.TestBlockAccessClaimDelegate2 OnTestBlockAccessClaim;
        public EnumWorldAccessResponse TestBlockAccessClaim(IPlayer player, BlockSelection sel, EnumBlockAccessFlags flags, ref string claimant, LandClaim claim, EnumWorldAccessResponse response)
        {
            foreach (var d in OnTestBlockAccessClaim?.GetInvocationList().Cast<Vintagestory.API.Server.TestBlockAccessClaimDelegate2>() ?? []) response = d(player, sel, flags, ref claimant, claim, response);
            return response;
        }
        private readonly List<(EventBusListenerDelegate h, string filter)> bus = [];
        public void PushEvent(string eventName, IAttribute data = null)
        {
            var handling = EnumHandling.PassThrough;
            foreach (var (h, filter) in bus.ToArray()) if (filter == null || filter == eventName) { h(eventName, ref handling, data); if (handling == EnumHandling.PreventSubsequent) break; }
        }
        /// <summary>
        /// This stub ignores the priority, so listeners run in the order they were added, whereas
        /// the game runs event bus listeners by their priority.
        /// </summary>
        public void RegisterEventBusListener(EventBusListenerDelegate OnEvent, double priority = 0.5, string filterByEventName = null) => bus.Add((OnEvent, filterByEventName));
        public void TriggerEntitySpawn(Entity e) => OnEntitySpawn?.Invoke(e);
        public void TriggerEntityLoaded(Entity e) => OnEntityLoaded?.Invoke(e);
        public virtual void TriggerEntityDeath(Entity entity, DamageSource damageSource) => OnEntityDeath?.Invoke(entity, damageSource);
    }
}
