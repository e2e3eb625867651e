/*
 * Measures a door-like block's size. It probes the block for four behavior kinds in order (door,
 * large door, portcullis, drawbridge) and returns on the first match, so a block carrying several
 * kinds is measured by the first only. For paired door leaves it also reports the partner leaves'
 * positions.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Portcullis;

namespace belvarex.SiegesRam;

internal static class DoorMetrics
{
    /// <summary>
    /// Best-effort door geometry: sets height/width and returns true when this block has one of the supported
    /// door behaviors.
    /// </summary>
    internal static bool TryGet(IWorldAccessor world, BlockPos pos, out int height, out int width, out List<BlockPos> sides)
    {
        // Outputs start as zero and an empty list, which is exactly what callers receive when the
        // method returns false.
        height = width = 0; 
        sides = new List<BlockPos>();
        
        Block block = world.BlockAccessor.GetBlock(pos);

        BlockBehaviorDoor door = block.GetBehavior<BlockBehaviorDoor>();
        if (door != null)
        {
            BEBehaviorDoor be = world.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<BEBehaviorDoor>();
           
            // Height is the tallest of this leaf and its partners, and width sums all leaves.
            // Example: a 2-wide, 3-high leaf with a 2-wide, 3-high left partner gives height 3 and
            // width 4.
            height = System.Math.Max(door.height, System.Math.Max(be?.LeftDoor?.doorBh?.height ?? 0, be?.RightDoor?.doorBh?.height ?? 0));
            width = door.width + (be?.LeftDoor?.doorBh?.width ?? 0) + (be?.RightDoor?.doorBh?.width ?? 0);
            if (be?.LeftDoor != null) sides.Add(be.LeftDoor.Pos);
            if (be?.RightDoor != null) sides.Add(be.RightDoor.Pos);
            return true;
        }

        Portcullis.BlockBehaviorLargeDoor largeDoor = block.GetBehavior<Portcullis.BlockBehaviorLargeDoor>();
        if (largeDoor != null)
        {
            BEBehaviorLargeDoor be = world.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<BEBehaviorLargeDoor>();
            height = System.Math.Max(largeDoor.height, System.Math.Max(be?.LeftDoor?.LargeDoorBh?.height ?? 0, be?.RightDoor?.LargeDoorBh?.height ?? 0));
            // Widths are summed as floats and truncated once: 1.5 + 1.5 gives 3, while 1.5 alone
            // gives 1.
            width = (int)(largeDoor.widthFloat + (be?.LeftDoor?.LargeDoorBh?.widthFloat ?? 0) + (be?.RightDoor?.LargeDoorBh?.widthFloat ?? 0));
            if (be?.LeftDoor != null) sides.Add(be.LeftDoor.Pos);
            if (be?.RightDoor != null) sides.Add(be.RightDoor.Pos);
            return true;
        }
        
        BlockBehaviorPortcullis portcullis = block.GetBehavior<BlockBehaviorPortcullis>();
        if (portcullis != null)
        {
            // A portcullis, like a drawbridge, reports only its own size; sides stays empty.
            height = portcullis.height;
            width = portcullis.width;
            return true;
        }

        BlockBehaviorDrawbridge drawbridge = block.GetBehavior<BlockBehaviorDrawbridge>();
        if (drawbridge != null)
        {
            height = drawbridge.height;
            width = drawbridge.width;
            return true;
        }
        return false;
    }
}
