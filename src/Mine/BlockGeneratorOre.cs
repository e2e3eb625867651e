/*
 * Block type for the ore source. Breaking it drops nothing and interaction is always accepted, so
 * items come only from the block entity's harvest roll.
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

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        return Array.Empty<ItemStack>();
    }
}
