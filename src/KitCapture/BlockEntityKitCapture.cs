/*
 * Keeps a 96-slot item grid in a block entity so its contents are saved with the chunk, and opens
 * that grid for players with controlserver privilege. The inventory is created in the constructor
 * with the KitCaptureSlots.New slot factory, but it only gets its id and API in Initialize. Slot
 * changes mark the entity dirty on the server only.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace belvarex.KitCapture;

/// <summary>
/// Holds the build-then-capture grid. Server-authoritative: the grid inventory
/// lives in the block entity, and players interact with it only through the
/// server-side inventory manager. The client-side screen is a pure view.
/// </summary>
public class BlockEntityKitCapture : BlockEntityOpenableContainer
{
  public const int SlotCount = 96;

  private InventoryGeneric _inventory;

  public override InventoryBase Inventory => _inventory;

  public override string InventoryClassName => "kitcapture";

  public BlockEntityKitCapture()
  {
    _inventory = new InventoryGeneric(SlotCount, null, null, KitCaptureSlots.New);
    _inventory.SlotModified += OnSlotModified;
  }

  public override void Initialize(ICoreAPI api)
  {
    base.Initialize(api);
    // The id is built from the block position, so each grid is distinct; for example, position
    // (10, 64, -3) gives kitcapture-10-64--3.
    _inventory.LateInitialize($"kitcapture-{Pos.X}-{Pos.Y}-{Pos.Z}", api);
  }

  private void OnSlotModified(int slot)
  {
    // Keep the slots persisted to the chunk as items are dropped/taken.
    if (Api?.Side == EnumAppSide.Server) MarkDirty(true);
  }

  public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
  {
    // On the client the click counts as handled but opens nothing, because the server opens the
    // inventory.
    if (Api.World is not IServerWorldAccessor) return true; // client: nothing to do
    // Returning false tells the caller the interaction was refused for a player without the
    // privilege.
    if (!byPlayer.HasPrivilege(Privilege.controlserver)) return false;

    byPlayer.InventoryManager.OpenInventory(_inventory);
    return true;
  }
}
