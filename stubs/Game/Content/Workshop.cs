// Game stand-in: the temporal gear, the forge, the barrel with its cooling liquids and the chiseled micro block.
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.GameContent
{
    /// <summary>Used on a block, the gear is spent to bind the player's spawn point there.</summary>
    public class ItemTemporalGear : Item
    {
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            if (blockSel == null) return;
            handling = EnumHandHandling.PreventDefault;
            if (byEntity.World.Side != EnumAppSide.Server || byEntity is not EntityPlayer { Player: IServerPlayer player }) return;
            slot.TakeOut(1);
            slot.MarkDirty();
            byEntity.WatchedAttributes.SetString("spawnpoint", blockSel.Position.ToString());
            player.SendMessage(GlobalConstants.GeneralChatGroup, Lang.Get("Spawn point set to {0}", blockSel.Position), EnumChatType.Notification);
        }
    }

    public interface ICoolingMedium
    {
        bool CanCool(ItemSlot slot, Vec3d pos);
    }

    /// <summary>A portion of liquid that quenches hot metal (water, oil).</summary>
    public class ItemCoolingLiquid : Item, ICoolingMedium
    {
        public bool CanCool(ItemSlot slot, Vec3d pos) => BlockEntityBarrel.TemperatureOf(slot.Itemstack) > 100;
    }

    /// <summary>Right-clicked with an item in hand, the forge brings it to working heat.</summary>
    public class BlockForge : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (world.Side != EnumAppSide.Server || slot.Itemstack == null) return false;
            // The held item goes to 1100 degrees at once, with no fuel, no wait and no need to put
            // it in the forge, while the game's forge heats an item placed in it over time and
            // only while it burns fuel.
            slot.Itemstack.Attributes.SetFloat("temperature", 1100);
            slot.MarkDirty();
            ((IServerPlayer)byPlayer).SendMessage(GlobalConstants.GeneralChatGroup, Lang.Get("{0} is glowing hot", slot.Itemstack.GetName()), EnumChatType.Notification);
            return true;
        }
    }

    /// <summary>The barrel: a hot item in hand is quenched in its liquid, a liquid in hand is poured in.</summary>
    public class BlockBarrel : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            var be = world.BlockAccessor.GetBlockEntity<BlockEntityBarrel>(blockSel.Position);
            var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (be == null || world.Side != EnumAppSide.Server || slot.Itemstack == null) return false;
            if (slot.Itemstack.Collectible is ICoolingMedium) slot.TryPutInto(world, be.Inventory[1], slot.Itemstack.StackSize);
            else if (BlockEntityBarrel.TemperatureOf(slot.Itemstack) > 100) be.CoolNow(slot, blockSel.Position.ToVec3d(), 1f, true);
            be.MarkDirty();
            return true;
        }
    }

    public class BlockEntityBarrel : BlockEntity
    {
        public InventoryGeneric Inventory;

        public static float TemperatureOf(ItemStack stack) => stack?.Attributes.GetFloat("temperature", 20) ?? 20;

        public override void Initialize(ICoreAPI api)
        {
            Inventory ??= new InventoryGeneric(2, "barrel-" + Pos, api);
            base.Initialize(api);
        }

        /// <summary>Quenches the hot item in the slot in the barrel's liquid: it loses 300 degrees a second.</summary>
        public void CoolNow(ItemSlot slot, Vec3d pos, float dt, bool playSizzle)
        {
            var stack = slot.Itemstack;
            if (stack == null || Inventory[1].Empty) return;
            stack.Attributes.SetFloat("temperature", Math.Max(20, TemperatureOf(stack) - 300 * dt));
            slot.MarkDirty();
            if (playSizzle) Api.World.PlaySoundAt(new AssetLocation("sounds/sizzle"), pos.X, pos.Y, pos.Z);
        }

        public override void GetBlockInfo(IPlayer forPlayer, System.Text.StringBuilder dsc)
        {
            dsc.AppendLine(Inventory[1].Empty ? Lang.Get("Empty") : Lang.Get("Contents: {0}", Inventory[1].Itemstack));
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            Inventory.ToTreeAttributes(tree.GetOrAddTreeAttribute("inventory"));
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            Inventory ??= new InventoryGeneric(2, "barrel-" + Pos, worldAccessForResolve.Api);
            Inventory.FromTreeAttributes(tree.GetTreeAttribute("inventory"));
        }
    }

    /// <summary>Turns a block into a chiseled micro block of that material.</summary>
    public class ItemChisel : Item
    {
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            var world = byEntity.World;
            if (blockSel == null || world.Side != EnumAppSide.Server) return;
            handling = EnumHandHandling.PreventDefault;
            var block = world.BlockAccessor.GetBlock(blockSel.Position);
            if (block.Id == 0 || block is BlockMicroBlock) return;
            world.BlockAccessor.SetBlock(world.GetBlock(new AssetLocation("game:microblock")).Id, blockSel.Position);
            var be = world.BlockAccessor.GetBlockEntity<BlockEntityMicroBlock>(blockSel.Position);
            be.AddVoxels(block.Id, 16);
        }
    }

    /// <summary>Right-clicked with a block in hand, a micro block gains one layer (16 voxels) of that material.</summary>
    public class BlockMicroBlock : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            var held = byPlayer.InventoryManager.ActiveHotbarSlot.Itemstack?.Block;
            var be = world.BlockAccessor.GetBlockEntity<BlockEntityMicroBlock>(blockSel.Position);
            if (world.Side != EnumAppSide.Server || held == null || be == null) return false;
            be.AddVoxels(held.Id, 16);
            return true;
        }

        public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
        {
            var be = world.BlockAccessor.GetBlockEntity<BlockEntityMicroBlock>(pos);
            if (be == null || be.BlockIds.Length == 0) return base.GetPlacedBlockName(world, pos);
            return Lang.Get("Chiseled {0}", world.GetBlock(be.getMajorityMaterial(be.BlockIds)).GetPlacedBlockName(world, pos));
        }
    }

    public class BlockEntityMicroBlock : BlockEntity
    {
        /// <summary>The materials, in the order they were added, and how many voxels each has.</summary>
        public int[] BlockIds = [];
        public int[] VoxelCounts = [];

        public void AddVoxels(int blockId, int count)
        {
            int i = Array.IndexOf(BlockIds, blockId);
            if (i < 0) { BlockIds = [.. BlockIds, blockId]; VoxelCounts = [.. VoxelCounts, 0]; i = BlockIds.Length - 1; }
            VoxelCounts[i] += count;
            MarkDirty();
        }

        /// <summary>The material with the most voxels; the first one wins a tie.</summary>
        public int getMajorityMaterial(int[] blockIds)
        {
            int best = 0;
            for (int i = 1; i < blockIds.Length; i++) if (VoxelCounts[i] > VoxelCounts[best]) best = i;
            return blockIds[best];
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetString("materials", string.Join(",", BlockIds.Select((id, i) => Api.World.GetBlock(id).Code + "=" + VoxelCounts[i])));
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            var parts = (tree.GetString("materials") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=')).ToArray();
            BlockIds = parts.Select(p => worldAccessForResolve.GetBlock(new AssetLocation(p[0])).Id).ToArray();
            VoxelCounts = parts.Select(p => int.Parse(p[1])).ToArray();
        }
    }
}
