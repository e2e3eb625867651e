// Game stand-in: block entities that hold an inventory, saved with the block entity tree.
using Vintagestory.API.Datastructures;
using Vintagestory.API.Common;

namespace Vintagestory.API.Common
{
    [Flags]
    public enum EnumItemStorageFlags { General = 1, Backpack = 2, Metallic = 4, Jewellery = 8, Alchemy = 16, Agriculture = 32, Currency = 64, Outfit = 128, Offhand = 256, Arrow = 512, Skillslot = 1024, Custom1 = 2048 }

    public class ItemSlotSurvival(InventoryBase inventory) : ItemSlot(inventory)
    {
        public EnumItemStorageFlags StorageType = EnumItemStorageFlags.General | EnumItemStorageFlags.Agriculture | EnumItemStorageFlags.Alchemy | EnumItemStorageFlags.Jewellery | EnumItemStorageFlags.Metallic | EnumItemStorageFlags.Outfit;
    }
}

namespace Vintagestory.GameContent
{
    /// <summary>
    /// Unlike the game's BlockEntityContainer, which also drops its contents when the block is
    /// broken, this stub only initializes, loads and saves the inventory under the "inventory"
    /// subtree.
    /// </summary>
    public abstract class BlockEntityContainer : BlockEntity
    {
        public abstract InventoryBase Inventory { get; }
        public abstract string InventoryClassName { get; }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            Inventory.LateInitialize(InventoryClassName + "-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            Inventory.FromTreeAttributes(tree.GetTreeAttribute("inventory"));
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            var inv = new TreeAttribute();
            Inventory.ToTreeAttributes(inv);
            tree["inventory"] = inv;
        }
    }

    public abstract class BlockEntityOpenableContainer : BlockEntityContainer
    {
        public abstract bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel);
    }
}
