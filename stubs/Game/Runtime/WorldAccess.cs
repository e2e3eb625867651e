// Game stand-in: world and block access over the side's world, and the players both sides know.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.Common
{
    public abstract class WorldAccessorBase(GameSide side) : IWorldAccessor, IGameCalendar, ILandClaimAPI
    {
        protected readonly GameSide side = side;
        private BlockAccessorImpl blockAccessor;
        public ICoreAPI Api => side.CoreApi;
        public EnumAppSide Side => side.Side;
        public ILogger Logger => side.Logger;
        public IBlockAccessor BlockAccessor => blockAccessor ??= new BlockAccessorImpl(side);
        /// <summary>
        /// Returns the same accessor as BlockAccessor, so every change lands at once. In the game,
        /// the bulk accessor holds its changes until Commit.
        /// </summary>
        public IBulkBlockAccessor GetBlockAccessorBulkUpdate(bool synchronize, bool relight, bool debug = false) => (IBulkBlockAccessor)BlockAccessor;
        public IList<Block> Blocks => side.World.BlocksById;
        public IList<Item> Items => side.World.ItemsById;
        public List<CollectibleObject> Collectibles => side.World.Collectibles;
        public List<GridRecipe> GridRecipes => side.World.GridRecipes;
        public List<EntityProperties> EntityTypes => side.World.EntityTypes;
        public IPlayer[] AllOnlinePlayers => side.Players.Where(p => p.Online).Cast<IPlayer>().ToArray();
        public IPlayer[] AllPlayers => side.Players.Cast<IPlayer>().ToArray();
        public IPlayer PlayerByUid(string playerUid) => side.PlayerByUid(playerUid);
        public Random Rand => side.World.Rand;
        public long ElapsedMilliseconds => side.Clock.ElapsedMilliseconds;
        public IGameCalendar Calendar => this;
        public ILandClaimAPI Claims => this;
        public Block GetBlock(int blockId) => side.World.GetBlock(blockId);
        public Block GetBlock(AssetLocation blockCode) => side.World.GetBlock(blockCode);
        public Item GetItem(int itemId) => side.World.GetItem(itemId);
        public Item GetItem(AssetLocation itemCode) => side.World.GetItem(itemCode);
        public Block[] SearchBlocks(AssetLocation wildcard) => side.World.BlocksById.Where(b => b.Code != null && wildcard.WildCardMatch(b.Code)).ToArray();
        public Item[] SearchItems(AssetLocation wildcard) => side.World.ItemsById.Where(i => wildcard.WildCardMatch(i.Code)).ToArray();
        public EntityProperties GetEntityType(AssetLocation entityCode) => side.World.EntityTypes.FirstOrDefault(t => t.Code == entityCode);
        public Entity GetEntityById(long entityId) => side.World.Entities.GetValueOrDefault(entityId);
        public Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null) =>
            side.World.Entities.Values.Where(e => e.Alive && Math.Abs(e.Pos.Y - position.Y) <= vertRange && e.Pos.HorDistanceTo(position) <= horRange && (matches == null || matches(e))).ToArray();
        public Entity GetNearestEntity(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null) =>
            GetEntitiesAround(position, horRange, vertRange, matches).OrderBy(e => e.Pos.SquareDistanceTo(position)).FirstOrDefault();

        public virtual void SpawnEntity(Entity entity)
        {
            entity.Api = Api; entity.World = this;
            side.World.Entities[entity.EntityId] = entity;
            (side.World.ChunkAt(entity.Pos.AsBlockPos) as Vintagestory.Server.ServerChunk)?.AddEntity(entity);
            entity.OnEntitySpawn();
            ((EventApiBase)Api.Event).TriggerEntitySpawn(entity);
            side.Print($"{side.Prefix}: entity {entity.Code} appeared at {entity.Pos.AsBlockPos}");
        }

        /// <summary>
        /// Ignores the velocity, and unlike SpawnEntity adds the item to no chunk and fires no
        /// spawn event. In the game, the dropped item is given the velocity passed.
        /// </summary>
        public Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null)
        {
            if (itemstack == null) return null;
            var e = new EntityItem { Code = new AssetLocation("game:item"), Itemstack = itemstack };
            e.SetPos(position.X, position.Y, position.Z);
            e.Api = Api; e.World = this;
            side.World.Entities[e.EntityId] = e;
            var attrs = string.Join(", ", itemstack.Attributes.Select(kv => kv.Key + " " + kv.Value));
            side.Print($"{side.Prefix}: dropped {itemstack} at {position.AsBlockPos}" + (attrs.Length > 0 ? $" ({attrs})" : ""));
            return e;
        }
        public Entity SpawnItemEntity(ItemStack itemstack, BlockPos pos, Vec3d velocity = null) => SpawnItemEntity(itemstack, pos.ToVec3d().Add(0.5, 0.5, 0.5), velocity);

        public ILoadedSound LoadSound(SoundParams param)
        {
            if (Side != EnumAppSide.Client) return null;
            side.Assets.TryGetMedia(param.Location, ".ogg");
            return new LoadedSound(param);
        }
        /// <summary>
        /// Only looks up the sound asset and plays nothing, where the game plays the sound. The
        /// other overloads do the same.
        /// </summary>
        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1f) => side.Assets.TryGetMedia(location, ".ogg");
        public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1f) => side.Assets.TryGetMedia(location, ".ogg");
        public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer, float pitch, float range = 32, float volume = 1f) => side.Assets.TryGetMedia(location, ".ogg");
        public void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffsetFromCenter, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1f) => side.Assets.TryGetMedia(location, ".ogg");
        public IClassRegistryAPI ClassRegistry => side.Registry;
        /// <summary>
        /// Empty in this stub, so no particles appear, unlike the game.
        /// </summary>
        public void SpawnParticles(float quantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity, float lifeLength, float gravityEffect, float scale = 1f, EnumParticleModel model = EnumParticleModel.Quad, IPlayer dualCallByPlayer = null) { }
        public void SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer dualCallByPlayer = null) { }
        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0) => Api.Event.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
        public void UnregisterGameTickListener(long listenerId) => Api.Event.UnregisterGameTickListener(listenerId);
        public long RegisterCallback(Action<float> OnTimePassed, int millisecondDelay) => Api.Event.RegisterCallback(OnTimePassed, millisecondDelay);
        public void UnregisterCallback(long listenerId) => Api.Event.UnregisterCallback(listenerId);
        /// <summary>
        /// Always allows and names no claimant, whatever claims exist, where the game checks the
        /// land claims at that position.
        /// </summary>
        public bool Claimable(IPlayer player, BlockPos pos, out string claimant) { claimant = null; return true; }

        // ---- calendar: one real second is one game minute ----
        public double TotalHours => 12 + side.Clock.ElapsedMilliseconds / 1000.0 / 60.0;
        public double TotalDays => TotalHours / 24;
        public long ElapsedSeconds => side.Clock.ElapsedMilliseconds / 1000 * 60;
        public float HourOfDay => (float)(TotalHours % 24);
        public int DaysPerMonth => 9;
        public float SpeedOfTime => 60;

        // ---- land claims ----
        public virtual List<LandClaim> All { get; } = [];
        public LandClaim[] Get(BlockPos pos) => All.Where(c => c.Areas.Any(a => a.Contains(pos))).ToArray();
        public bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag) => TestAccess(player, pos, accessFlag) == EnumWorldAccessResponse.Granted;
        public virtual EnumWorldAccessResponse TestAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag) => TestAccess(player, pos, accessFlag, out _);

        /// <summary>A claim someone else owns denies access; then the mods' OnTestBlockAccessClaim handlers have their say.</summary>
        public EnumWorldAccessResponse TestAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag, out string claimant)
        {
            var claim = Get(pos).FirstOrDefault(c => c.OwnedByPlayerUid != player?.PlayerUID);
            claimant = claim?.LastKnownOwnerName;
            var response = claim != null ? EnumWorldAccessResponse.LandClaimed : EnumWorldAccessResponse.Granted;
            var sel = new BlockSelection(pos, BlockFacing.UP, BlockAccessor.GetBlock(pos));
            return ((EventApiBase)Api.Event).TestBlockAccessClaim(player, sel, accessFlag, ref claimant, claim, response);
        }
        public void Add(LandClaim claim) => All.Add(claim);
    }

    public class BlockAccessorImpl(GameSide side) : IBulkBlockAccessor
    {
        private GameWorld W => side.World;
        public int MapSizeY => 256;
        public int ChunkSize => 32;
        public Block GetBlock(BlockPos pos) => W.GetBlock(GetBlockId(pos));
        /// <summary>
        /// Ignores the layer and returns the same block as GetBlock(pos), where the game returns,
        /// for example, the fluid at that position for the fluid layer.
        /// </summary>
        public Block GetBlock(BlockPos pos, int layer) => GetBlock(pos);
        public Block GetBlock(int x, int y, int z) => GetBlock(new BlockPos(x, y, z));
        public int GetBlockId(BlockPos pos) => W.BlockIds.GetValueOrDefault(pos);
        public void SetBlock(int blockId, BlockPos pos) => SetBlock(blockId, pos, null);

        public void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack)
        {
            pos = pos.Copy();
            var old = GetBlock(pos);
            if (old != null && old.Id != 0 && old.Id != blockId) old.OnBlockRemoved(side.CoreApi.World, pos);
            if (blockId == 0) W.BlockIds.Remove(pos); else W.BlockIds[pos] = blockId;
            if (side is Vintagestory.Server.ServerSide server) server.Main.WorldMap.MarkBlockModified(pos); else W.ChunkAt(pos).MarkModified();
            var block = W.GetBlock(blockId);
            if (block == null || blockId == 0) return;
            if (block.EntityClass != null) SpawnBlockEntity(block.EntityClass, pos, byItemstack);
            block.OnBlockPlaced(side.CoreApi.World, pos, byItemstack);
        }

        public void ExchangeBlock(int blockId, BlockPos pos)
        {
            W.BlockIds[pos.Copy()] = blockId;
            if (W.BlockEntities.TryGetValue(pos, out var be)) be.OnExchanged(W.GetBlock(blockId));
            if (side is Vintagestory.Server.ServerSide server) server.Main.WorldMap.MarkChunksDirty(pos); else W.ChunkAt(pos).MarkModified();
        }

        public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f) => GetBlock(pos)?.OnBlockBroken(side.CoreApi.World, pos, byPlayer, dropQuantityMultiplier);
        public BlockEntity GetBlockEntity(BlockPos position) => position != null ? W.BlockEntities.GetValueOrDefault(position) : null;
        public T GetBlockEntity<T>(BlockPos position) where T : BlockEntity => GetBlockEntity(position) as T;

        public void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null)
        {
            var be = side.Registry.CreateBlockEntity(classname);
            if (be == null) { side.Logger.Warning("Block entity class {0} is not registered", classname); return; }
            be.Pos = position.Copy();
            be.Block = GetBlock(position);
            foreach (var bt in be.Block.BlockEntityBehaviors)
                if (side.Registry.BlockEntityBehaviorTypes.TryGetValue(bt.Name, out var t)) be.Behaviors.Add((BlockEntityBehavior)Activator.CreateInstance(t, be)!);
            W.BlockEntities[be.Pos] = be;
            be.Initialize(side.CoreApi);
            be.OnBlockPlaced(byItemStack);
            MarkBlockEntityDirty(position);
        }

        public void RemoveBlockEntity(BlockPos position) => W.BlockEntities.Remove(position);
        public void MarkBlockEntityDirty(BlockPos pos) { W.DirtyBlockEntities.Add(pos.Copy()); W.ChunkAt(pos).MarkModified(); }
        public void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null) { }
        /// <summary>
        /// Does nothing here, where the game tells the neighbouring blocks that this one changed.
        /// </summary>
        public void TriggerNeighbourBlockUpdate(BlockPos pos) { }
        public IWorldChunk GetChunkAtBlockPos(BlockPos pos) => W.ChunkAt(pos);
        public IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ) => W.ChunkAt(new BlockPos(chunkX * 32, chunkY * 32, chunkZ * 32));
        /// <summary>
        /// Returns 0 because nothing is ever queued, where the game's Commit applies the changes
        /// held since the last commit.
        /// </summary>
        public int Commit() => 0;
    }
}
