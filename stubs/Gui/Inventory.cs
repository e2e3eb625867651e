// Gui framework stand-in: item stack widgets; they keep the stack and sizes.
using Gui.Widgets.Framework;
using Vintagestory.API.Common;

namespace Gui.Widgets.Inventory
{
    public class ItemStackDisplay : Widget
    {
        public ItemStack Stack { get; }
        public float Width { get; }
        public float Height { get; }
        public int RenderCount { get; }
        public bool ShowStackSize { get; }
        public ItemStackDisplay(ItemStack stack, float width = 32, float height = 32, int renderCount = 0, bool showStackSize = true) : base(null)
        { Stack = stack; Width = width; Height = height; RenderCount = renderCount; ShowStackSize = showStackSize; }
    }

    public class ItemStackSlideshow : Widget
    {
        public IReadOnlyList<ItemStack> Stacks { get; }
        public float Size { get; }
        public ItemStackSlideshow(IEnumerable<ItemStack> stacks, float size) : base(null) { Stacks = stacks?.ToList() ?? []; Size = size; }
    }

    /// <summary>Follows inventories the grid shows and notifies when one of their slots changes.</summary>
    public class SlotController : Gui.Widgets.Framework.ChangeNotifier
    {
        private readonly Vintagestory.API.Client.ICoreClientAPI _capi;
        internal Vintagestory.API.Client.ICoreClientAPI Capi => _capi;
        public SlotController(Vintagestory.API.Client.ICoreClientAPI capi) { _capi = capi; }
        public void WatchInventory(IInventory inventory) { if (inventory != null) inventory.SlotModified += OnSlotModified; }
        public void UnwatchInventory(IInventory inventory) { if (inventory != null) inventory.SlotModified -= OnSlotModified; }
        private void OnSlotModified(int slotId) => NotifyListeners();
    }

    /// <summary>A grid of item slots; each filled slot reads as its stack's name and size, the first empty one as "empty slot". A click on one is a click with the held stack.</summary>
    public class SlotGrid : Widget, IListeningWidget
    {
        public IReadOnlyList<ItemSlot> Slots { get; }
        public SlotController Controller { get; }
        public int Columns { get; }
        public float SlotSize { get; }
        public SlotGrid(IReadOnlyList<ItemSlot> slots, SlotController controller, int columns, float slotSize) : base(null)
        { Slots = slots ?? []; Controller = controller; Columns = columns; SlotSize = slotSize; }
        protected internal override IEnumerable<Widget> HostChildren() =>
            Slots.Where(s => s?.Itemstack != null).Append(Slots.FirstOrDefault(s => s != null && s.Itemstack == null)).Where(s => s != null)
                .Select(s => new Gui.Widgets.Input.GestureDetector(new Gui.Widgets.Basic.Text(s.Itemstack == null ? "empty slot" : $"{s.Itemstack.GetName()} x{s.StackSize}"), _ => Activate(s)));

        private void Activate(ItemSlot slot)
        {
            var capi = Controller?.Capi;
            var hand = capi?.World.Player.InventoryManager.ActiveHotbarSlot;
            if (hand != null) capi.Network.SendPacketClient(slot.Inventory.ActivateSlot(slot.Inventory.GetSlotId(slot), hand));
        }
        IEnumerable<IListenable> IListeningWidget.Listenables => [Controller];
    }
}
