/*
 * Defines the placed block that sends interaction to the capture grid. The server opens the block
 * entity's inventory for the player, while the client opens a KitCaptureScreen over the same
 * inventory. Both sides require controlserver privilege, and breaking the block drops nothing.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace belvarex.KitCapture;

/// <summary>
/// In-world block that opens the capture item grid.
/// </summary>
public class BlockKitCapture : Block
{
  public override void OnLoaded(ICoreAPI api)
  {
    base.OnLoaded(api);
    PlacedPriorityInteract = true;
  }

  public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
  {
    // If no capture entity is at the position, or the entity is of another type, default block
    // handling applies.
    if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityKitCapture be)
      return base.OnBlockInteractStart(world, byPlayer, blockSel);

    if (!byPlayer.HasPrivilege(Privilege.controlserver)) return false;

    if (world.Side == EnumAppSide.Server)
      return be.OnPlayerRightClick(byPlayer, blockSel);

    // The cast holds because the server case has already returned above.
    new KitCaptureScreen((ICoreClientAPI)world.Api, blockSel.Position, be.Inventory).TryOpen();
    return true;
  }

  // The grid is a staging area, not stored terrain — never drop its items.
  public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    => Array.Empty<ItemStack>();
}
