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
}
