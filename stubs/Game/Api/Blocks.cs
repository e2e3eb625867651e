// Game stand-in: blocks, block behaviours, block entities and the block accessor.
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class BlockSelection
    {
        public BlockPos Position;
        public BlockFacing Face = BlockFacing.UP;
        public Vec3d HitPosition = new(0.5, 0.5, 0.5);
        public int SelectionBoxIndex;
        public bool DidOffset;
        public Block Block;
        public BlockSelection() { }
        public BlockSelection(BlockPos pos, BlockFacing face, Block block) { Position = pos; Face = face; Block = block; }
        public BlockSelection Clone() => new() { Position = Position?.Copy(), Face = Face, HitPosition = HitPosition?.Clone(), Block = Block };
    }

    public class EntitySelection
    {
        public Entity Entity;
        public Vec3d Position;
        public BlockFacing Face;
        public Vec3d HitPosition;
    }

    public enum EnumBlockMaterial { Air, Soil, Gravel, Sand, Wood, Leaves, Stone, Ore, Liquid, Snow, Ice, Metal, Mantle, Plant, Glass, Ceramic, Cloth, Lava, Brick, Fire, Meta, Other }

    public class BlockDropItemStack : JsonItemStack { }

    public class Block : CollectibleObject
    {
        public override EnumItemClass ItemClass => EnumItemClass.Block;
        public int BlockId { get => Id; set => Id = value; }
        public string EntityClass;
        public BlockBehavior[] BlockBehaviors = [];
        public BlockEntityBehaviorType[] BlockEntityBehaviors = [];
        public EnumBlockMaterial BlockMaterial = EnumBlockMaterial.Stone;
        public BlockDropItemStack[] Drops;
        public float Resistance = 1;
        public bool PlacedPriorityInteract;
        public CompositeShape Shape;
        public bool IsLiquid() => BlockMaterial == EnumBlockMaterial.Liquid;

        public override void OnLoaded(ICoreAPI api) { base.OnLoaded(api); foreach (var b in BlockBehaviors) b.OnLoaded(api); }

        public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
        {
            bool preventDefault = false;
            foreach (var b in BlockBehaviors)
            {
                var handling = EnumHandling.PassThrough;
                bool ok = b.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref handling, ref failureCode);
                if (handling != EnumHandling.PassThrough) { preventDefault = true; if (!ok) return false; }
                if (handling == EnumHandling.PreventSubsequent) return ok;
            }
            if (preventDefault) return true;
            if (!CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;
            return DoPlaceBlock(world, byPlayer, blockSel, itemstack);
        }

        public virtual bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
        {
            foreach (var b in BlockBehaviors)
            {
                var handling = EnumHandling.PassThrough;
                bool ok = b.CanPlaceBlock(world, byPlayer, blockSel, ref handling, ref failureCode);
                if (handling != EnumHandling.PassThrough && !ok) return false;
            }
            return true;
        }

        public virtual bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            // Sets the block without asking block behaviours, unlike the game, which lets each
            // behaviour handle its own DoPlaceBlock first.
            world.BlockAccessor.SetBlock(BlockId, blockSel.Position, byItemStack);
            return true;
        }

        public virtual void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack = null)
        {
            foreach (var b in BlockBehaviors) { var h = EnumHandling.PassThrough; b.OnBlockPlaced(world, blockPos, ref h); }
        }

        /// <summary>
        /// Handles behaviours, drops and block removal, but plays no break sound and spawns no
        /// particles, unlike the game.
        /// </summary>
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
        {
            bool preventDefault = false;
            foreach (var b in BlockBehaviors)
            {
                var handled = EnumHandling.PassThrough;
                b.OnBlockBroken(world, pos, byPlayer, ref handled);
                if (handled == EnumHandling.PreventDefault) preventDefault = true;
                if (handled == EnumHandling.PreventSubsequent) return;
            }
            if (preventDefault) return;
            if (world.Side == EnumAppSide.Server && (byPlayer == null || byPlayer.WorldData.CurrentGameMode != EnumGameMode.Creative))
            {
                foreach (var drop in GetDrops(world, pos, byPlayer, dropQuantityMultiplier) ?? [])
                    world.SpawnItemEntity(drop, pos.ToVec3d().Add(0.5, 0.5, 0.5));
            }
            if (EntityClass != null) world.BlockAccessor.GetBlockEntity(pos)?.OnBlockBroken(byPlayer);
            world.BlockAccessor.SetBlock(0, pos);
        }

        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
        {
            // Ignores dropQuantityMultiplier and any drop chance, yielding each resolvable drop's
            // stack once, unlike the game, which rolls each drop's quantity and scales it by the
            // multiplier.
            if (Drops != null) return Drops.Where(d => d.Resolve(world, "drops")).Select(d => d.ResolvedItemstack.Clone()).ToArray();
            return [new ItemStack(this)];
        }

        public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            world.BlockAccessor.GetBlockEntity(pos)?.OnBlockRemoved();
            world.BlockAccessor.RemoveBlockEntity(pos);
        }

        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            bool preventDefault = false;
            foreach (var b in BlockBehaviors)
            {
                var handled = EnumHandling.PassThrough;
                bool ok = b.OnBlockInteractStart(world, byPlayer, blockSel, ref handled);
                if (handled != EnumHandling.PassThrough) { preventDefault = true; if (handled == EnumHandling.PreventSubsequent) return ok; }
            }
            return preventDefault;
        }

        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        {
            var sb = new System.Text.StringBuilder();
            var be = world.BlockAccessor.GetBlockEntity(pos);
            be?.GetBlockInfo(forPlayer, sb);
            foreach (var b in BlockBehaviors) sb.Append(b.GetPlacedBlockInfo(world, pos, forPlayer));
            return sb.ToString().TrimEnd();
        }

        public virtual string GetPlacedBlockName(IWorldAccessor world, BlockPos pos) => GetHeldItemName(new ItemStack(this));
        public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos) { }
        public virtual void OnEntityCollide(IWorldAccessor world, Entity entity, BlockPos pos, BlockFacing facing, Vec3d collideSpeed, bool isImpact) { }
        public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer) => [];
        public T GetBehavior<T>() where T : BlockBehavior => BlockBehaviors.OfType<T>().FirstOrDefault();
        public T GetBlockEntity<T>(BlockSelection blockSel) where T : BlockEntity => api.World.BlockAccessor.GetBlockEntity(blockSel.Position) as T;
        public bool HasBehavior<T>() where T : BlockBehavior => GetBehavior<T>() != null;
        public Block GetBlock(IWorldAccessor world, string variantValue) => world.GetBlock(CodeWithVariant(Code.Path.Split('-').Length > 1 ? Variant.Keys.LastOrDefault() : null, variantValue));
        public AssetLocation CodeWithVariant(string type, string value)
        {
            if (type == null || !Variant.ContainsKey(type)) return Code.Clone();
            var keys = Variant.Keys.ToList();
            var parts = Code.Path.Split('-').ToList();
            int offset = parts.Count - keys.Count;
            parts[offset + keys.IndexOf(type)] = value;
            return new AssetLocation(Code.Domain, string.Join("-", parts));
        }
        public AssetLocation CodeWithParts(params string[] components) => new(Code.Domain, string.Join("-", new[] { FirstCodePart() }.Concat(components)));
    }

    public enum EnumMouseButton { Left, Middle, Right, Button4, Button5, None = 255 }

    public class CompositeShape { public AssetLocation Base; public float rotateX, rotateY, rotateZ; }

    public class WorldInteraction
    {
        public string ActionLangCode;
        public EnumMouseButton MouseButton;
        public string HotKeyCode;
        public ItemStack[] Itemstacks;
    }

    public abstract class BlockBehavior : CollectibleBehavior
    {
        public Block block;
        public BlockBehavior(Block block) : base(block) { this.block = block; }
        public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode) => false;
        public virtual bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode) => true;
        public virtual void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ref EnumHandling handled) { }
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, ref EnumHandling handling) { }
        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) => false;
        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer) => "";
    }

    public class BlockEntityBehaviorType { public string Name; public JsonObject properties; }

    public abstract class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block;
        public List<BlockEntityBehavior> Behaviors = [];
        private readonly List<long> listeners = [];

        /// <summary>
        /// Gives every behaviour null properties, unlike the game, which passes each behaviour the
        /// JSON properties declared for it.
        /// </summary>
        public virtual void Initialize(ICoreAPI api) { Api = api; foreach (var b in Behaviors) b.Initialize(api, null); }
        public virtual void OnBlockPlaced(ItemStack byItemStack = null) { }
        public virtual void OnBlockBroken(IPlayer byPlayer = null) { }
        public virtual void OnBlockRemoved() { foreach (var id in listeners) Api?.Event.UnregisterGameTickListener(id); }
        public virtual void OnBlockUnloaded() { }
        public virtual void OnExchanged(Block block) { Block = block; }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
        /// <summary>
        /// Neither this nor FromTreeAttributes passes the tree on to the behaviours, unlike the
        /// game, whose block entity forwards it to each behaviour.
        /// </summary>
        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("posx", Pos.X); tree.SetInt("posy", Pos.Y); tree.SetInt("posz", Pos.Z);
            tree.SetString("blockCode", Block?.Code?.ToString());
        }
        public virtual void GetBlockInfo(IPlayer forPlayer, System.Text.StringBuilder dsc) { foreach (var b in Behaviors) b.GetBlockInfo(forPlayer, dsc); }
        /// <summary>
        /// Ignores redrawOnClient and skipPlayer, unlike the game, which can also have clients
        /// redraw the block.
        /// </summary>
        public virtual void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null) { Api?.World.BlockAccessor.MarkBlockEntityDirty(Pos); }
        public virtual long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            long id = Api.Event.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
            listeners.Add(id);
            return id;
        }
        public virtual void UnregisterGameTickListener(long listenerId) { Api.Event.UnregisterGameTickListener(listenerId); listeners.Remove(listenerId); }
        /// <summary>
        /// Callback ids are not tracked, so OnBlockRemoved leaves them pending and notifies no
        /// behaviour, unlike the game, which cancels a removed block entity's callbacks and informs
        /// its behaviours.
        /// </summary>
        public virtual long RegisterDelayedCallback(Action<float> onDelayedCallbackTick, int millisecondInterval) => Api.Event.RegisterCallback(onDelayedCallbackTick, millisecondInterval);
        public virtual void UnregisterDelayedCallback(long listenerId) => Api.Event.UnregisterCallback(listenerId);
        public virtual void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data) { }
        public virtual void OnReceivedServerPacket(int packetid, byte[] data) { }
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;
        public T GetBehavior<T>() where T : BlockEntityBehavior => Behaviors.OfType<T>().FirstOrDefault();
    }

    public interface ITerrainMeshPool { }

    public abstract class BlockEntityBehavior
    {
        public BlockEntity Blockentity;
        public ICoreAPI Api;
        public JsonObject properties;
        public BlockPos Pos => Blockentity.Pos;
        public Block Block => Blockentity.Block;
        public BlockEntityBehavior(BlockEntity blockentity) { Blockentity = blockentity; }
        public virtual void Initialize(ICoreAPI api, JsonObject properties) { Api = api; this.properties = properties; }
        public virtual void GetBlockInfo(IPlayer forPlayer, System.Text.StringBuilder dsc) { }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
        public virtual void ToTreeAttributes(ITreeAttribute tree) { }
    }

    public interface IBlockAccessor
    {
        Block GetBlock(BlockPos pos);
        Block GetBlock(BlockPos pos, int layer);
        Block GetBlock(int x, int y, int z);
        int GetBlockId(BlockPos pos);
        void SetBlock(int blockId, BlockPos pos);
        void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack);
        void ExchangeBlock(int blockId, BlockPos pos);
        void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f);
        BlockEntity GetBlockEntity(BlockPos position);
        T GetBlockEntity<T>(BlockPos position) where T : BlockEntity;
        void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null);
        void RemoveBlockEntity(BlockPos position);
        void MarkBlockEntityDirty(BlockPos pos);
        void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null);
        void TriggerNeighbourBlockUpdate(BlockPos pos);
        IWorldChunk GetChunkAtBlockPos(BlockPos pos);
        IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ);
        int MapSizeY { get; }
        int ChunkSize { get; }
    }

    public interface IWorldChunk
    {
        bool Empty { get; }
        void MarkModified();
        void SetModdata(string key, byte[] data);
        byte[] GetModdata(string key);
        void RemoveModdata(string key);
        void SetModdata<T>(string key, T data);
        T GetModdata<T>(string key, T defaultValue = default);
        Dictionary<BlockPos, BlockEntity> BlockEntities { get; }
    }
}
