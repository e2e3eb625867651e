using Vintagestory.API.Common;

namespace belvarex.KitCapture;

/// <summary>
/// Slots for the kit capture preview that accept every storage kind: the StorageType mask of each
/// ItemSlotSurvival is set to every flag bit.
/// </summary>
internal static class KitCaptureSlots
{
    // (EnumItemStorageFlags)(-1), every flag bit.
    private const EnumItemStorageFlags AnyStorageFlags = unchecked((EnumItemStorageFlags)(-1));

    /// <summary>An ItemSlotSurvival accepting every storage kind, for the kit capture preview grid.</summary>
    internal static ItemSlot New(int slotId, InventoryGeneric inventory) =>
        new ItemSlotSurvival(inventory) { StorageType = AnyStorageFlags };
}
