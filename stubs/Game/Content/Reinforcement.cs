// Game stand-in: block reinforcement (the plumb and square, the reinforcement system, the behaviour every block carries) and doors.
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    [ProtoContract]
    public class BlockReinforcement
    {
        [ProtoMember(1)] public int Strength;
        [ProtoMember(2)] public string PlayerUID;
        [ProtoMember(3)] public string LastPlayername;
    }

    [ProtoContract]
    public class ReinforcementsOfChunk
    {
        [ProtoMember(1)] public Dictionary<string, BlockReinforcement> ByPos = new();
    }

    /// <summary>Keeps each reinforced block's strength in its chunk's mod data.</summary>
    public class ModSystemBlockReinforcement : ModSystem
    {
        private ICoreAPI api;

        public override void Start(ICoreAPI api) { this.api = api; }

        /// <summary>Every block can be reinforced.</summary>
        public override void AssetsFinalize(ICoreAPI api)
        {
            foreach (var block in api.World.Blocks.Where(b => b.Id != 0))
                block.BlockBehaviors = [.. block.BlockBehaviors, new BlockBehaviorReinforcable(block)];
        }

        private static string Key(BlockPos pos) => pos.X + "," + pos.Y + "," + pos.Z;

        private ReinforcementsOfChunk Of(BlockPos pos, out IWorldChunk chunk)
        {
            chunk = api.World.BlockAccessor.GetChunkAtBlockPos(pos);
            return chunk.GetModdata<ReinforcementsOfChunk>("reinforcements") ?? new ReinforcementsOfChunk();
        }

        public BlockReinforcement GetReinforcment(BlockPos pos) => Of(pos, out _).ByPos.GetValueOrDefault(Key(pos));

        public bool StrengthenBlock(BlockPos pos, IPlayer byPlayer, int strength)
        {
            var all = Of(pos, out var chunk);
            var r = all.ByPos.GetValueOrDefault(Key(pos)) ?? new BlockReinforcement { PlayerUID = byPlayer?.PlayerUID, LastPlayername = byPlayer?.PlayerName };
            r.Strength += strength;
            all.ByPos[Key(pos)] = r;
            chunk.SetModdata("reinforcements", all);
            return true;
        }

        public void ConsumeStrength(BlockPos pos, int byAmount)
        {
            var all = Of(pos, out var chunk);
            if (!all.ByPos.TryGetValue(Key(pos), out var r)) return;
            r.Strength = Math.Max(0, r.Strength - byAmount);
            if (r.Strength == 0) all.ByPos.Remove(Key(pos));
            chunk.SetModdata("reinforcements", all);
        }
    }

    /// <summary>A reinforced block is not broken: each break takes one strength off instead.</summary>
    public class BlockBehaviorReinforcable(Block block) : BlockBehavior(block)
    {
        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, ref EnumHandling handling)
        {
            var system = world.Api.ModLoader.GetModSystem<ModSystemBlockReinforcement>();
            var r = system?.GetReinforcment(pos);
            if (r == null || r.Strength <= 0) return;
            if (world.Side == EnumAppSide.Server) system.ConsumeStrength(pos, 1);
            handling = EnumHandling.PreventSubsequent;
        }

        public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        {
            var r = world.Api.ModLoader.GetModSystem<ModSystemBlockReinforcement>()?.GetReinforcment(pos);
            return r != null && r.Strength > 0 ? Lang.Get("reinforcementstrength", r.Strength) + "\n" : "";
        }
    }

    /// <summary>Right-click on a block reinforces it by the item's strength.</summary>
    public class ItemPlumbAndSquare : Item
    {
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            if (blockSel == null) return;
            handling = EnumHandHandling.PreventDefault;
            if (byEntity.World.Side != EnumAppSide.Server) return;
            api.ModLoader.GetModSystem<ModSystemBlockReinforcement>().StrengthenBlock(blockSel.Position, (byEntity as EntityPlayer)?.Player, Attributes["reinforcementStrength"].AsInt(1));
        }
    }

    public class BlockBehaviorDoor(Block block) : BlockBehavior(block)
    {
        public int height, width;

        public override void Initialize(JsonObject properties)
        {
            height = properties["height"].AsInt(1);
            width = properties["width"].AsInt(1);
        }
    }

    public class BEBehaviorDoor(BlockEntity blockentity) : BlockEntityBehavior(blockentity)
    {
        public BEBehaviorDoor LeftDoor, RightDoor;
        public BlockBehaviorDoor doorBh;

        public override void Initialize(ICoreAPI api, JsonObject properties)
        {
            base.Initialize(api, properties);
            doorBh = Block.GetBehavior<BlockBehaviorDoor>();
        }
    }

    public class BlockEntityGeneric : BlockEntity { }

    /// <summary>Timing of a held item's hit animation, read from the animation's config on the entity type.</summary>
    public class CollectibleBehaviorAnimationAuthoritative(CollectibleObject collObj) : CollectibleBehavior(collObj)
    {
        private static AnimationMetaData Meta(Entity entity, string anim) =>
            entity.AnimManager.GetAnimationState(anim)?.Meta ?? entity.Properties?.Animations.FirstOrDefault(a => a.Code == anim);

        public static float getSoundAtFrame(EntityPlayer entity, string anim) => Meta(entity, anim)?.Attributes["soundAtFrame"].AsFloat(-1) ?? -1;
        public static float getHitDamageAtFrame(EntityPlayer entity, string anim) => Meta(entity, anim)?.Attributes["hitDamageAtFrame"].AsFloat(-1) ?? -1;
    }
}
