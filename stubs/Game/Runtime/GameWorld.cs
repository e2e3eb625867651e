// Game stand-in: the world both sides keep (blocks, block entities, entities, timers, main-thread queue).
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.Common
{
    public interface IEntityEvents
    {
        void TriggerEntityDeath(Entity entity, DamageSource damageSource);
    }

    /// <summary>Tick listeners, delayed callbacks and the main-thread queue; game time passes only through Advance.</summary>
    public class GameClock
    {
        private List<GameTickListener> listeners => Events.GameTickListeners;
        public readonly EventManager Events = new();
        private readonly Queue<Action> mainThread = new();
        private readonly object queueLock = new();
        private long nextId = 1;
        public long ElapsedMilliseconds;
        public ILogger Logger { get => Events.Logger; set => Events.Logger = value; }

        public long Register(Action<float> handler, int interval, int delay, bool once)
        {
            var l = new GameTickListener { Id = nextId++, Handler = handler, Interval = Math.Max(1, interval), Next = ElapsedMilliseconds + (once ? interval : interval + delay), Last = ElapsedMilliseconds, Once = once };
            listeners.Add(l);
            return l.Id;
        }
        public void Unregister(long id) => listeners.RemoveAll(l => l.Id == id);
        public void Enqueue(Action a) { lock (queueLock) mainThread.Enqueue(a); }

        public bool RunQueued()
        {
            bool any = false;
            while (true)
            {
                Action a;
                lock (queueLock) { if (mainThread.Count == 0) break; a = mainThread.Dequeue(); }
                any = true;
                Run(a);
            }
            return any;
        }

        /// <summary>Moves game time forward by ms: the game tick runs at each moment something falls due.</summary>
        public void Advance(long ms)
        {
            long end = ElapsedMilliseconds + ms;
            while (true)
            {
                var next = listeners.Where(l => l.Next <= end).OrderBy(l => l.Next).FirstOrDefault();
                if (next == null) break;
                ElapsedMilliseconds = Math.Max(ElapsedMilliseconds, next.Next);
                Run(() => Events.TriggerGameTick(ElapsedMilliseconds, null));
                RunQueued();
            }
            ElapsedMilliseconds = end;
        }

        private void Run(Action a)
        {
            try { a(); }
            catch (Exception e) { Logger?.Error("Exception in a tick or task: {0}", e); }
        }
    }

    public class GameTickListener
    {
        public long Id; public Action<float> Handler; public int Interval; public long Next; public long Last; public bool Once;
        /// <summary>The object whose method listens; null for a static method.</summary>
        public object Origin() => Handler.Target;
    }

    /// <summary>The game tick: runs every tick listener and callback that is due.</summary>
    public class EventManager
    {
        public readonly List<GameTickListener> GameTickListeners = [];
        public ILogger Logger;

        public void TriggerGameTick(long ellapsedMilliseconds, IWorldAccessor world)
        {
            var due = GameTickListeners.Where(l => l.Next <= ellapsedMilliseconds).OrderBy(l => l.Next).ThenBy(l => l.Id).ToList();
            foreach (var listener in due)
            {
                if (!GameTickListeners.Contains(listener)) continue;
                if (listener.Once) GameTickListeners.Remove(listener); else listener.Next += listener.Interval;
                float dt = (ellapsedMilliseconds - listener.Last) / 1000f;
                listener.Last = ellapsedMilliseconds;
                var originType = listener.Origin().GetType();
                try { listener.Handler(dt); }
                catch (Exception e) { Logger?.Error("Exception in a tick listener of {0}: {1}", originType.Name, e); }
            }
        }
    }

    public class GameWorld
    {
        public readonly List<Block> BlocksById = [];
        public readonly List<Item> ItemsById = [];
        public readonly List<GridRecipe> GridRecipes = [];
        public readonly List<EntityProperties> EntityTypes = [];
        public readonly Dictionary<BlockPos, int> BlockIds = new();
        public readonly Dictionary<BlockPos, BlockEntity> BlockEntities = new();
        public readonly Dictionary<long, Entity> Entities = new();
        public readonly Dictionary<string, WorldChunk> Chunks = new();
        public Func<string, WorldChunk> NewChunk;
        public readonly HashSet<BlockPos> DirtyBlockEntities = [];
        public readonly Random Rand = new(1);

        public Block GetBlock(int id) => id >= 0 && id < BlocksById.Count ? BlocksById[id] : null;
        public Block GetBlock(AssetLocation code) => code == null ? null : BlocksById.FirstOrDefault(b => b.Code == code);
        public Item GetItem(AssetLocation code) => code == null ? null : ItemsById.FirstOrDefault(i => i.Code == code);
        public Item GetItem(int id) => ItemsById.FirstOrDefault(i => i.Id == id);
        public CollectibleObject GetCollectible(EnumItemClass cls, string code) => cls == EnumItemClass.Block ? GetBlock(new AssetLocation(code)) : GetItem(new AssetLocation(code));
        public List<CollectibleObject> Collectibles => BlocksById.Cast<CollectibleObject>().Concat(ItemsById).ToList();

        public WorldChunk ChunkAt(BlockPos pos)
        {
            string key = (pos.X >> 5) + "," + (pos.Y >> 5) + "," + (pos.Z >> 5);
            if (!Chunks.TryGetValue(key, out var c)) Chunks[key] = c = NewChunk?.Invoke(key) ?? new WorldChunk(this, key);
            return c;
        }
    }

    /// <summary>A 32-block chunk: its mod data and whether it must be saved.</summary>
    public class WorldChunk : IWorldChunk
    {
        private readonly GameWorld world;
        public readonly string Key;
        public Dictionary<string, byte[]> ModData = new();
        public bool Dirty;
        public WorldChunk(GameWorld world, string key) { this.world = world; Key = key; }
        /// <summary>
        /// In this stub Empty is always false, even for a chunk with no blocks, whereas the game
        /// reports a chunk that holds only air as empty.
        /// </summary>
        public bool Empty => false;
        public virtual void MarkModified() => Dirty = true;
        public void SetModdata(string key, byte[] data) { ModData[key] = data; MarkModified(); }
        public byte[] GetModdata(string key) => ModData.GetValueOrDefault(key);
        public void RemoveModdata(string key) { if (ModData.Remove(key)) MarkModified(); }
        public void SetModdata<T>(string key, T data) => SetModdata(key, SerializerUtil.Serialize(data));
        public T GetModdata<T>(string key, T defaultValue = default) => ModData.TryGetValue(key, out var d) ? SerializerUtil.Deserialize(d, defaultValue) : defaultValue;
        public Dictionary<BlockPos, BlockEntity> BlockEntities => world.BlockEntities.Where(kv => world.ChunkAt(kv.Key) == this).ToDictionary(kv => kv.Key, kv => kv.Value);
    }
}
