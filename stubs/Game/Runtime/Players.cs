// Game stand-in: a player as both sides know it, with the inventories a player carries.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace Vintagestory.Common
{
    public class WorldPlayerData : IWorldPlayerData
    {
        public string PlayerUID { get; set; }
        public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival;
        public float MoveSpeedMultiplier { get; set; } = 1;
        public float PickingRange { get; set; } = 4.5f;
        public bool FreeMove { get; set; }
        public bool NoClip { get; set; }
        public int Deaths { get; set; }
        public PlayerBase Owner;
        public EntityPlayer EntityPlayer => Owner?.Entity;
    }

    public class PlayerRole : IPlayerRole
    {
        public string Code { get; set; }
        public string Name => Code;
        public int PrivilegeLevel { get; set; }
        public List<string> Privileges { get; set; } = [];

        private static readonly string[] Basic = [Privilege.build, Privilege.useblock, Privilege.chat, Privilege.attackcreatures, Privilege.attackplayers, Privilege.selfkill, Privilege.areamodify];

        /// <summary>The roles a server has by default, each with its privileges.</summary>
        public static PlayerRole ByCode(string code) => code switch
        {
            "guest" => new PlayerRole { Code = code, PrivilegeLevel = -1, Privileges = [Privilege.chat] },
            "suplayer" => new PlayerRole { Code = code, PrivilegeLevel = 0, Privileges = [.. Basic] },
            "crplayer" => new PlayerRole { Code = code, PrivilegeLevel = 100, Privileges = [.. Basic, Privilege.gamemode, Privilege.freemove, Privilege.pickingrange] },
            "sumod" => new PlayerRole { Code = code, PrivilegeLevel = 200, Privileges = [.. Basic, Privilege.kick, Privilege.ban, Privilege.tp, Privilege.buildblockseverywhere, Privilege.useblockseverywhere, Privilege.readlists, Privilege.announce] },
            "crmod" => new PlayerRole { Code = code, PrivilegeLevel = 500, Privileges = [.. Basic, Privilege.kick, Privilege.ban, Privilege.tp, Privilege.gamemode, Privilege.give, Privilege.buildblockseverywhere, Privilege.useblockseverywhere, Privilege.readlists, Privilege.announce, Privilege.time] },
            "admin" => new PlayerRole { Code = code, PrivilegeLevel = 99999, Privileges = Privilege.AllCodes().ToList() },
            _ => null
        };
    }

    public class PlayerInventoryManager(PlayerBase player) : IPlayerInventoryManager
    {
        public Dictionary<string, IInventory> Inventories { get; } = new();
        public IEnumerable<IInventory> InventoriesOrdered => Inventories.Values;
        public int ActiveHotbarSlotNumber { get; set; }
        public ItemSlot ActiveHotbarSlot => GetHotbarInventory()?[ActiveHotbarSlotNumber];
        public ItemSlot MouseItemSlot => GetOwnInventory(GlobalConstants.mousecursorInvClassName)?[0];

        public void CreateInventories(ICoreAPI api)
        {
            Add(new InventoryGeneric(10, GlobalConstants.hotBarInvClassName, player.PlayerUID, api));
            Add(new InventoryGeneric(16, GlobalConstants.backpackInvClassName, player.PlayerUID, api));
            Add(new InventoryGeneric(15, GlobalConstants.characterInvClassName, player.PlayerUID, api));
            Add(new InventoryGeneric(1, GlobalConstants.mousecursorInvClassName, player.PlayerUID, api));
            Add(new InventoryGeneric(10, GlobalConstants.craftingInvClassName, player.PlayerUID, api));
        }
        private void Add(InventoryBase inv) => Inventories[inv.InventoryID] = inv;

        public IInventory GetHotbarInventory() => GetOwnInventory(GlobalConstants.hotBarInvClassName);
        public IInventory GetOwnInventory(string className) => Inventories.GetValueOrDefault(className + "-" + player.PlayerUID);
        public IInventory GetInventory(string inventoryId) => Inventories.GetValueOrDefault(inventoryId);

        public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false)
        {
            if (itemstack == null || itemstack.StackSize <= 0) return false;
            foreach (var inv in new[] { GetHotbarInventory(), GetOwnInventory(GlobalConstants.backpackInvClassName) })
            {
                foreach (var slot in inv)
                {
                    if (itemstack.StackSize <= 0) break;
                    if (slot.Itemstack != null && slot.Itemstack.Collectible == itemstack.Collectible && slot.Itemstack.Attributes.Count == itemstack.Attributes.Count)
                    {
                        int room = slot.Itemstack.Collectible.MaxStackSize - slot.Itemstack.StackSize;
                        int move = Math.Min(room, itemstack.StackSize);
                        if (move <= 0) continue;
                        slot.Itemstack.StackSize += move; itemstack.StackSize -= move; slot.MarkDirty();
                    }
                }
                foreach (var slot in inv)
                {
                    if (itemstack.StackSize <= 0) break;
                    if (slot.Itemstack != null) continue;
                    int move = Math.Min(itemstack.Collectible.MaxStackSize, itemstack.StackSize);
                    var put = itemstack.Clone(); put.StackSize = move;
                    slot.Itemstack = put; itemstack.StackSize -= move; slot.MarkDirty();
                }
            }
            return itemstack.StackSize <= 0;
        }

        /// <summary>
        /// Returns null in this stub and only records the inventory as opened, while the game
        /// returns a packet for the caller to send.
        /// </summary>
        public object OpenInventory(IInventory inventory) { OpenedInventories.Add(inventory); return null; }
        public object CloseInventory(IInventory inventory) { OpenedInventories.Remove(inventory); return null; }
        public void CloseInventoryAndSync(IInventory inventory) => CloseInventory(inventory);
        public bool HasInventory(IInventory inventory) => Inventories.ContainsValue(inventory) || OpenedInventories.Contains(inventory);
        public List<IInventory> OpenedInventories { get; } = [];
        public void DropAllInventoryItems(IInventory inventory) { foreach (var s in inventory) if (s.Itemstack != null) { player.Entity?.World.SpawnItemEntity(s.Itemstack, player.Entity.Pos.XYZ); s.Itemstack = null; } }
        /// <summary>
        /// Does nothing in this stub, while the game sends the active hotbar slot to the other
        /// players.
        /// </summary>
        public void BroadcastHotbarSlot() { }

        public void ToTree(ITreeAttribute tree)
        {
            foreach (var inv in Inventories.Values.Cast<InventoryBase>()) inv.ToTreeAttributes(tree.GetOrAddTreeAttribute(inv.ClassName));
            tree.SetInt("activeslot", ActiveHotbarSlotNumber);
        }
        public void FromTree(ITreeAttribute tree)
        {
            foreach (var inv in Inventories.Values.Cast<InventoryBase>()) if (tree.GetTreeAttribute(inv.ClassName) is { } t) inv.FromTreeAttributes(t);
            ActiveHotbarSlotNumber = tree.GetInt("activeslot");
        }
    }

    public abstract class PlayerBase : IPlayer
    {
        public string PlayerUID { get; set; }
        public string PlayerName { get; set; }
        public EntityPlayer Entity { get; set; }
        public WorldPlayerData WorldDataImpl = new();
        public IWorldPlayerData WorldData => WorldDataImpl;
        public PlayerInventoryManager Inventory;
        public IPlayerInventoryManager InventoryManager => Inventory;
        public bool Online = true;
        public virtual string[] Privileges => Role?.Privileges.ToArray() ?? [];
        public IPlayerRole Role { get; set; } = PlayerRole.ByCode("suplayer");
        public virtual bool HasPrivilege(string privilegeCode) => Privileges.Contains(privilegeCode);
        public BlockSelection CurrentBlockSelection { get; set; }
        public EntitySelection CurrentEntitySelection { get; set; }
        /// <summary>
        /// Always empty in this stub, and GetGroup gives null for any id, while the game lists the
        /// groups the player belongs to.
        /// </summary>
        public PlayerGroupMembership[] Groups => [];
        public PlayerGroupMembership GetGroup(int groupId) => null;

        protected PlayerBase(string uid, string name) { PlayerUID = uid; PlayerName = name; WorldDataImpl.PlayerUID = uid; WorldDataImpl.Owner = this; Inventory = new PlayerInventoryManager(this); }
        public override string ToString() => PlayerName;
    }
}
