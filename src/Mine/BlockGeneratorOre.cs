/*
 * Block type for the ore source. Breaking it keeps the block and runs the block entity's harvest
 * roll instead, and interaction is always accepted, so items come only from that roll.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace belvarex.Mine;

public class BlockGeneratorOre : Block
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        return true;
    }

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        world.BlockAccessor.GetBlockEntity<BlockEntityGeneratorOre>(pos)?.TryMine(byPlayer, dropQuantityMultiplier);
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        return Array.Empty<ItemStack>();
    }
}
