/*
 * Handles breaking a bloomery. In creative mode it defers entirely to the inherited bloomery
 * logic. In every other mode it runs each block behavior's break hook and then, unless a behavior
 * stopped it, tells the block entity that it was broken and removes the block, dropping nothing.
 * The base method, where the inherited handling happens, is never called outside creative mode.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;



namespace belvarex.UndroppedBloomeryOven
{
    public class BlockBloomeryOven : Vintagestory.GameContent.BlockBloomery
    {
        /// <summary>
        /// Modified method from vanilla.
        /// Drops no bloomery outside Creative mode.
        /// Taken almost entirely from Vintagestory 1.22.0 source code. From BlockBloomery.cs at line 170.
        /// </summary>
        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
        {
            // Creative mode keeps the full inherited break handling, including whatever it drops.
            if (byPlayer.WorldData.CurrentGameMode == EnumGameMode.Creative)
            {
                base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
                return;
            }

            // A PreventDefault result is only remembered, so later behaviors still run, while
            // PreventSubsequent returns at once and skips both the remaining behaviors and the
            // block entity notice.
            bool preventDefault = false;
            foreach (BlockBehavior blockBehavior in this.BlockBehaviors)
            {
                EnumHandling handled = EnumHandling.PassThrough;

                blockBehavior.OnBlockBroken(world, pos, byPlayer, ref handled);
                if (handled == EnumHandling.PreventDefault)
                {
                    preventDefault = true;
                }

                if (handled == EnumHandling.PreventSubsequent)
                {
                    return;
                }
            }

            if (preventDefault)
            {
                return;
            }



/// Vanilla Code Starts Here.

            if (base.EntityClass != null)
            {
                // Only a block with an entity class can have a block entity here, and the
                // null-conditional call covers a position that has none.
                BlockEntity blockEntity = world.BlockAccessor.GetBlockEntity(pos);
                blockEntity?.OnBlockBroken(byPlayer);
            }

            world.BlockAccessor.SetBlock(0, pos);

/// Vanilla Code ends Here.
        }
    }
}
