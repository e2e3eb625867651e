// Game stand-in: collectibles, items, item stacks, slots and inventories.
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumItemClass { Block, Item }
    public enum EnumHandHandling { NotHandled, Handled, PreventDefault, PreventDefaultAction, PreventDefaultAnimation }
    public enum EnumMergePriority { AutoMerge, DirectMerge, ConfirmedMerge }

    public abstract class CollectibleObject
    {
        public int Id;
        public AssetLocation Code;
        public string Class;
        public int MaxStackSize = 64;
        public int Durability;
        public JsonObject Attributes;
        public Dictionary<string, string> Variant = new();
        public CollectibleBehavior[] CollectibleBehaviors = [];
        public Dictionary<EnumBlockMaterial, float> MiningSpeed;
        public FoodNutritionProperties NutritionProps;
        public ICoreAPI api;
        public abstract EnumItemClass ItemClass { get; }
        public string FirstCodePart(int partIndex = 0) => Code?.Path.Split('-').ElementAtOrDefault(partIndex);
        public string LastCodePart(int posFromRight = 0) { var p = Code?.Path.Split('-'); return p == null ? null : p[Math.Max(0, p.Length - 1 - posFromRight)]; }
        public bool WildCardMatch(AssetLocation wildCard) => wildCard.WildCardMatch(Code);
        public bool WildCardMatch(string wildCard) => WildCardMatch(new AssetLocation(wildCard));
        public bool IsMissing => Code == null;

        public virtual void OnLoaded(ICoreAPI api) { this.api = api; foreach (var b in CollectibleBehaviors) b.OnLoaded(api); }
        public virtual string GetHeldItemName(ItemStack itemStack) => Lang.GetMatching(Code.Domain + ":" + ItemClass.ToString().ToLowerInvariant() + "-" + Code.Path);
        public virtual void GetHeldItemInfo(ItemSlot inSlot, System.Text.StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            foreach (var b in CollectibleBehaviors) b.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        }
        public virtual FoodNutritionProperties GetNutritionProperties(IWorldAccessor world, ItemStack itemstack, Entity forEntity) => NutritionProps;
        public virtual int GetMaxDurability(ItemStack itemstack) => Durability;
        public virtual int GetRemainingDurability(ItemStack itemstack) => itemstack.Attributes.GetInt("durability", GetMaxDurability(itemstack));
        public virtual void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, int amount = 1)
        {
            var stack = itemslot.Itemstack;
            if (stack == null) return;
            int left = GetRemainingDurability(stack) - amount;
            stack.Attributes.SetInt("durability", left);
            if (left <= 0) itemslot.Itemstack = null;
            itemslot.MarkDirty();
        }
        public virtual float GetAttackPower(IItemStack withItemStack) => 0.5f;
        /// <summary>
        /// Only the collectible is compared here, so attributes such as durability never make two
        /// stacks differ. The game also compares attributes, skipping the listed subtrees.
        /// </summary>
        public virtual bool Equals(ItemStack thisStack, ItemStack otherStack, params string[] ignoreAttributeSubTrees) => otherStack != null && thisStack.Collectible == otherStack.Collectible;
        public virtual bool MatchesForCrafting(ItemStack inputStack, GridRecipe recipe, CraftingRecipeIngredient ingredient) => true;
        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling)
        {
            foreach (var b in CollectibleBehaviors)
            {
                var handling = EnumHandling.PassThrough;
                b.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handHandling, ref handling);
                if (handling == EnumHandling.PreventSubsequent) return;
            }
        }
        public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot) => [];
        public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) => false;
        public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) { }
        public virtual void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandHandling handling) { }
        public virtual bool OnHeldAttackStep(float secondsPassed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSelection, EntitySelection entitySel) => false;
        public virtual void OnHeldAttackStop(float secondsPassed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSelection, EntitySelection entitySel)
        {
            foreach (var b in CollectibleBehaviors)
            {
                var handling = EnumHandling.PassThrough;
                b.OnHeldAttackStop(secondsPassed, slot, byEntity, blockSelection, entitySel, ref handling);
                if (handling == EnumHandling.PreventSubsequent) return;
            }
        }
        public virtual string GetHeldTpHitAnimation(ItemSlot slot, Entity byEntity) => Attributes?["heldTpHitAnimation"].AsString("breakhand") ?? "breakhand";
        public virtual float GetMiningSpeed(IItemStack itemstack, BlockSelection blockSel, Block block, IPlayer forPlayer) =>
            MiningSpeed != null && block != null && MiningSpeed.TryGetValue(block.BlockMaterial, out var speed) ? speed : 1;

        /// <summary>One step of breaking a block with this in hand: what is left of the block's resistance.</summary>
        public virtual float OnBlockBreaking(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter)
        {
            bool preventDefault = false;
            foreach (var b in CollectibleBehaviors)
            {
                var handled = EnumHandling.PassThrough;
                float left = b.OnBlockBreaking(player, blockSel, itemslot, remainingResistance, dt, counter, ref handled);
                if (handled != EnumHandling.PassThrough) { preventDefault = true; remainingResistance = left; }
                if (handled == EnumHandling.PreventSubsequent) return remainingResistance;
            }
            if (preventDefault) return remainingResistance;
            var block = player.Entity.World.BlockAccessor.GetBlock(blockSel.Position);
            return remainingResistance - GetMiningSpeed(itemslot.Itemstack, blockSel, block, player) * dt;
        }
        /// <summary>The block this broke breaks.</summary>
        public virtual bool OnBlockBrokenWith(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, BlockSelection blockSel, float dropQuantityMultiplier = 1)
        {
            // The tool takes no wear here. The game's collectible also damages the tool when block
            // breaking is among what damages it.
            world.BlockAccessor.GetBlock(blockSel.Position).OnBlockBroken(world, blockSel.Position, (byEntity as EntityPlayer)?.Player, dropQuantityMultiplier);
            return true;
        }

        /// <summary>Refills an emptied slot from the player's other slots with a stack that matches.</summary>
        public void RefillSlotIfEmpty(ItemSlot slot, EntityAgent byEntity, ActionConsumable<ItemStack> matcher)
        {
            if (!slot.Empty || byEntity is not EntityPlayer ep || ep.Player == null) return;
            foreach (var inv in ep.Player.InventoryManager.InventoriesOrdered)
                foreach (var other in inv)
                    if (other != slot && !other.Empty && matcher(other.Itemstack)) { other.TryPutInto(byEntity.World, slot, other.StackSize); return; }
        }
        public virtual void OnHeldIdle(ItemSlot slot, EntityAgent byEntity) { }
        public virtual void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
        {
            foreach (var b in CollectibleBehaviors) b.OnBeforeRender(capi, itemstack, target, ref renderinfo);
        }
        public virtual void OnUnloaded(ICoreAPI api) { foreach (var b in CollectibleBehaviors) b.OnUnloaded(api); }
        public T GetBehavior<T>() where T : CollectibleBehavior => CollectibleBehaviors.OfType<T>().FirstOrDefault();
        /// <summary>
        /// withInheritance is ignored: OfType always matches subclasses too, while the game matches
        /// only the exact type unless it is set.
        /// </summary>
        public T GetCollectibleBehavior<T>(bool withInheritance = false) where T : CollectibleBehavior => CollectibleBehaviors.OfType<T>().FirstOrDefault();
        public T GetCollectibleInterface<T>() where T : class => this as T ?? CollectibleBehaviors.OfType<T>().FirstOrDefault();
        public bool HasBehavior<T>() where T : CollectibleBehavior => GetCollectibleBehavior<T>() != null;
        public override string ToString() => Code?.ToString();
    }

    public class FoodNutritionProperties
    {
        public EnumFoodCategory FoodCategory;
        public float Satiety;
    }

    public enum EnumItemRenderTarget { Gui, HandTp, HandTpOff, Ground }
    public class ItemRenderInfo { public object ModelRef; public float AlphaTest; }

    public abstract class CollectibleBehavior
    {
        public CollectibleObject collObj;
        public string propertiesAtString;
        public CollectibleBehavior(CollectibleObject collObj) { this.collObj = collObj; }
        public virtual void Initialize(JsonObject properties) { }
        public virtual void OnLoaded(ICoreAPI api) { }
        public virtual void OnUnloaded(ICoreAPI api) { }
        public virtual void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo) { }
        public virtual void GetHeldItemInfo(ItemSlot inSlot, System.Text.StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) { }
        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling) { }
        public virtual float OnBlockBreaking(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter, ref EnumHandling handled) => remainingResistance;
        public virtual void OnHeldAttackStop(float secondsPassed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSelection, EntitySelection entitySel, ref EnumHandling handling) { }
    }

    public class Item : CollectibleObject
    {
        public override EnumItemClass ItemClass => EnumItemClass.Item;
        public Dictionary<string, CompositeTexture> Textures = new();
        public int ItemId { get => Id; set => Id = value; }
    }

    public interface IItemStack
    {
        CollectibleObject Collectible { get; }
        int StackSize { get; set; }
    }

    public class ItemStack : IItemStack
    {
        public EnumItemClass Class;
        public int Id;
        public int StackSize { get; set; } = 1;
        public ITreeAttribute Attributes { get; set; } = new TreeAttribute();
        public ITreeAttribute TempAttributes { get; set; } = new TreeAttribute();
        private CollectibleObject collectible;

        public ItemStack() { }
        public ItemStack(CollectibleObject collectible, int stacksize = 1)
        {
            this.collectible = collectible ?? throw new ArgumentNullException(nameof(collectible));
            Class = collectible.ItemClass; Id = collectible.Id; StackSize = stacksize;
        }
        public ItemStack(Item item, int stacksize = 1) : this((CollectibleObject)item, stacksize) { }
        public ItemStack(Block block, int stacksize = 1) : this((CollectibleObject)block, stacksize) { }

        /// <summary>Reads a stack written by ToBytes; the collectible is found again by its code.</summary>
        public ItemStack(BinaryReader r)
        {
            Class = (EnumItemClass)r.ReadByte();
            pendingCode = r.ReadString();
            StackSize = r.ReadInt32();
            ((TreeAttribute)Attributes).Read(r);
            collectible = Resolver?.Invoke(Class, pendingCode);
            if (collectible != null) Id = collectible.Id;
        }
        private readonly string pendingCode;

        /// <summary>Finds a collectible by class and code on the side that reads a stack.</summary>
        [ThreadStatic] public static Func<EnumItemClass, string, CollectibleObject> Resolver;

        /// <summary>
        /// The collectible's code is written as a string and found again through Resolver when
        /// read. The game writes the numeric id instead.
        /// </summary>
        public void ToBytes(BinaryWriter w)
        {
            w.Write((byte)Class);
            w.Write(Collectible?.Code?.ToString() ?? pendingCode ?? "");
            w.Write(StackSize);
            ((TreeAttribute)Attributes).Write(w);
        }

        public CollectibleObject Collectible => collectible;
        public Item Item => collectible as Item;
        public Block Block => collectible as Block;
        public ItemStack Clone() => new(collectible, StackSize) { Attributes = Attributes.Clone() };
        public ItemStack GetEmptyClone() => new(collectible, 0) { Attributes = Attributes.Clone() };
        public string GetName() => collectible?.GetHeldItemName(this);
        /// <summary>
        /// Attributes are not compared here, unlike the game, which also compares them apart from
        /// the listed subtrees.
        /// </summary>
        public bool Equals(IWorldAccessor world, ItemStack sourceStack, params string[] ignoreAttributeSubTrees) => sourceStack != null && sourceStack.Collectible == Collectible;
        public bool ResolveBlockOrItem(IWorldAccessor resolver) { if (collectible == null && pendingCode != null) collectible = Class == EnumItemClass.Block ? resolver.GetBlock(new AssetLocation(pendingCode)) : resolver.GetItem(new AssetLocation(pendingCode)); return collectible != null; }
        public JsonObject ItemAttributes => collectible?.Attributes;
        public override string ToString() => StackSize + "x " + collectible?.Code + (Attributes.HasAttribute("durability") ? $" (durability {Attributes.GetInt("durability")}/{collectible?.GetMaxDurability(this)})" : "");
    }

    public class JsonItemStack
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public int StackSize = 1;
        public JsonObject Attributes;
        public ItemStack ResolvedItemstack;
        public bool Resolve(IWorldAccessor resolver, string sourceForErrorLogging, bool printWarningOnError = true)
        {
            CollectibleObject c = Type == EnumItemClass.Block ? resolver.GetBlock(Code) : resolver.GetItem(Code);
            if (c == null) return false;
            ResolvedItemstack = new ItemStack(c, StackSize);
            return true;
        }
    }

    public class CraftingRecipeIngredient : JsonItemStack
    {
        public string Name;
        public bool IsWildCard => Code?.IsWildCard == true;
        public int Quantity { get => StackSize; set => StackSize = value; }
    }

    public class GridRecipe
    {
        public bool Enabled = true;
        public string IngredientPattern;
        public Dictionary<string, CraftingRecipeIngredient> Ingredients;
        public int Width = 3, Height = 3;
        public CraftingRecipeIngredient Output;
        public AssetLocation Name;
        public bool Shapeless;
    }

    public class ItemSlot
    {
        protected ItemStack itemstack;
        protected InventoryBase inventory;
        public ItemSlot(InventoryBase inventory) { this.inventory = inventory; }
        public InventoryBase Inventory => inventory;
        public virtual ItemStack Itemstack { get => itemstack; set => itemstack = value; }
        public virtual bool Empty => itemstack == null;
        public int StackSize => itemstack?.StackSize ?? 0;
        public virtual int MaxSlotStackSize { get; set; } = 999999;
        public virtual bool CanTake() => true;
        public virtual bool CanHold(ItemSlot sourceSlot) => true;
        public virtual ItemStack TakeOut(int quantity)
        {
            if (itemstack == null) return null;
            if (quantity >= itemstack.StackSize) { var all = itemstack; itemstack = null; return all; }
            var part = itemstack.Clone();
            part.StackSize = quantity;
            itemstack.StackSize -= quantity;
            return part;
        }
        public virtual ItemStack TakeOutWhole() { var s = itemstack; itemstack = null; MarkDirty(); return s; }
        /// <summary>
        /// Nothing caps the move here: the item's MaxStackSize, the sink's MaxSlotStackSize and
        /// CanTake are not checked. The game moves only what the sink can take.
        /// </summary>
        public virtual int TryPutInto(IWorldAccessor world, ItemSlot sinkSlot, int quantity = 1)
        {
            if (itemstack == null) return 0;
            if (sinkSlot.itemstack == null) { sinkSlot.itemstack = TakeOut(quantity); sinkSlot.MarkDirty(); MarkDirty(); return sinkSlot.itemstack.StackSize; }
            if (sinkSlot.itemstack.Collectible != itemstack.Collectible) return 0;
            int moved = Math.Min(quantity, itemstack.StackSize);
            sinkSlot.itemstack.StackSize += moved;
            TakeOut(moved);
            sinkSlot.MarkDirty(); MarkDirty();
            return moved;
        }
        public virtual void MarkDirty() { inventory?.DidModifyItemSlot(this); }
        public int GetHashCodeForSlot() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => itemstack?.ToString() ?? "(empty)";
    }

    public class DummySlot : ItemSlot
    {
        public DummySlot(ItemStack stack = null) : base(null) { itemstack = stack; }
        public DummySlot(ItemStack stack, InventoryBase inv) : base(inv) { itemstack = stack; }
    }

    public delegate void OnSlotModifiedDelegate(int slotId);

    public interface IInventory : IEnumerable<ItemSlot>
    {
        string InventoryID { get; }
        string ClassName { get; }
        int Count { get; }
        ItemSlot this[int slotId] { get; set; }
        event OnSlotModifiedDelegate SlotModified;
        bool Empty { get; }
        int GetSlotId(ItemSlot slot);
        void MarkSlotDirty(int slotId);
    }

    public abstract class InventoryBase : IInventory
    {
        public string className, instanceID;
        public ICoreAPI Api;
        public InventoryBase(string className, string instanceID, ICoreAPI api) { this.className = className; this.instanceID = instanceID; Api = api; }
        public InventoryBase(string inventoryID, ICoreAPI api) : this(inventoryID?.Split('-')[0], inventoryID?.Contains('-') == true ? inventoryID[(inventoryID.IndexOf('-') + 1)..] : "", api) { }
        public virtual string InventoryID => className + "-" + instanceID;
        public string ClassName => className;
        public abstract int Count { get; }
        public abstract ItemSlot this[int slotId] { get; set; }
        public event OnSlotModifiedDelegate SlotModified;
        public virtual bool Empty => this.All(s => s.Empty);
        public int GetSlotId(ItemSlot slot) { for (int i = 0; i < Count; i++) if (this[i] == slot) return i; return -1; }
        public virtual void DidModifyItemSlot(ItemSlot slot) { MarkSlotDirty(GetSlotId(slot)); }
        public virtual void MarkSlotDirty(int slotId) { SlotModified?.Invoke(slotId); }
        public virtual void LateInitialize(string inventoryID, ICoreAPI api)
        {
            Api = api;
            className = inventoryID.Split('-')[0];
            instanceID = inventoryID.Contains('-') ? inventoryID[(inventoryID.IndexOf('-') + 1)..] : "";
        }
        public virtual ItemSlot NewSlot(int i) => new ItemSlot(this);
        public virtual void FromTreeAttributes(ITreeAttribute tree)
        {
            var slots = tree.GetTreeAttribute("slots");
            for (int i = 0; i < Count; i++) this[i].Itemstack = slots?.GetItemstack(i.ToString());
        }
        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("qslots", Count);
            var slots = new TreeAttribute();
            for (int i = 0; i < Count; i++) if (this[i].Itemstack != null) slots.SetItemstack(i.ToString(), this[i].Itemstack.Clone());
            tree["slots"] = slots;
        }
        /// <summary>
        /// maxStackSize is ignored here and each stack drops whole. The game splits a larger stack
        /// into drops of at most that size.
        /// </summary>
        public virtual void DropAll(Vec3d pos, int maxStackSize = 0)
        {
            foreach (var slot in this) { if (slot.Itemstack != null) { Api?.World.SpawnItemEntity(slot.Itemstack, pos); slot.Itemstack = null; } }
        }
        public IEnumerator<ItemSlot> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public virtual ItemSlot FirstNonEmptySlot => this.FirstOrDefault(s => !s.Empty);

        /// <summary>A click on one of these slots with <paramref name="sourceSlot"/> in hand: a held stack goes in (onto the same item), an empty hand takes the slot's stack. Returns what the client tells the server.</summary>
        public virtual object ActivateSlot(int slotId, ItemSlot sourceSlot)
        {
            if (!sourceSlot.Empty) sourceSlot.TryPutInto(Api?.World, this[slotId], sourceSlot.StackSize);
            else this[slotId].TryPutInto(Api?.World, sourceSlot, this[slotId].StackSize);
            var packet = new TreeAttribute();
            packet.SetString("inv", InventoryID);
            packet.SetInt("slot", slotId);
            packet.SetString("sourceinv", sourceSlot.Inventory.InventoryID);
            packet.SetInt("sourceslot", sourceSlot.Inventory.GetSlotId(sourceSlot));
            return packet;
        }
    }

    public class InventoryGeneric : InventoryBase
    {
        protected ItemSlot[] slots;
        public InventoryGeneric(int quantitySlots, string className, string instanceId, ICoreAPI api, NewSlotDelegate onNewSlot = null) : base(className, instanceId, api)
        {
            slots = new ItemSlot[quantitySlots];
            for (int i = 0; i < quantitySlots; i++) slots[i] = onNewSlot?.Invoke(i, this) ?? new ItemSlot(this);
        }
        public InventoryGeneric(int quantitySlots, string invId, ICoreAPI api, NewSlotDelegate onNewSlot = null) : base(invId, api)
        {
            slots = new ItemSlot[quantitySlots];
            for (int i = 0; i < quantitySlots; i++) slots[i] = onNewSlot?.Invoke(i, this) ?? new ItemSlot(this);
        }
        public override int Count => slots.Length;
        public override ItemSlot this[int slotId] { get => slotId >= 0 && slotId < slots.Length ? slots[slotId] : null; set => slots[slotId] = value; }
    }

    public delegate ItemSlot NewSlotDelegate(int slotId, InventoryGeneric self);

    public interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        int ActiveHotbarSlotNumber { get; set; }
        Dictionary<string, IInventory> Inventories { get; }
        IEnumerable<IInventory> InventoriesOrdered { get; }
        IInventory GetHotbarInventory();
        IInventory GetOwnInventory(string className);
        IInventory GetInventory(string inventoryId);
        ItemSlot MouseItemSlot { get; }
        bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false);
        object OpenInventory(IInventory inventory);
        object CloseInventory(IInventory inventory);
        void CloseInventoryAndSync(IInventory inventory);
        List<IInventory> OpenedInventories { get; }
        bool HasInventory(IInventory inventory);
        void DropAllInventoryItems(IInventory inventory);
        void BroadcastHotbarSlot();
    }

    public static class GlobalConstants
    {
        public const string hotBarInvClassName = "hotbar";
        public const string backpackInvClassName = "backpack";
        public const string characterInvClassName = "character";
        public const string creativeInvClassName = "creative";
        public const string mousecursorInvClassName = "mouse";
        public const string craftingInvClassName = "craftinggrid";
        public const int GeneralChatGroup = 0;
        public const int AllChatGroups = -1;
        public const int ServerInfoChatGroup = -2;
        public const int DamageLogChatGroup = -5;
        public const int InfoLogChatGroup = -6;
        public const int ConsoleGroup = -3;
        public const string DefaultDomain = "game";
        public static float GravityPerSecond = 0.37f;
    }
}
