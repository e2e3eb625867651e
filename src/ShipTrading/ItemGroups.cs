/*
 * Matches player item stacks against cargo codes that name a family of items instead of one exact
 * item. A code counts as a group only by its prefix. Membership is decided per group: planks by
 * the stack's code domain and path, food by whether the stack has nutrition properties. Count adds
 * up matching stack sizes over the slots that Slots yields from the player's hotbar and backpack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace belvarex.ShipTrading;

/// <summary>
/// Virtual cargo codes (<c>group:*</c>): a route slot asking for a whole family of items rather
/// than one exact code. Only <i>matching</i> a given <see cref="ItemStack"/> differs from a
/// concrete code (see <see cref="Matches"/>).
/// </summary>
internal static class ItemGroups
{
    public const string Plank = "group:plank";
    public const string Food = "group:food";

    private const string Prefix = "group:";
    private const string PlankPath = "plank-";

    /// <summary>
    /// Ordinal and case-sensitive, so "Group:plank" is not a group and is treated as a concrete
    /// code.
    /// </summary>
    public static bool IsGroup(string code) => code.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// Lang key of a group's display name. <c>group:plank</c> → <c>belvarex:shiptrading-group-plank</c>.
    /// </summary>
    public static string NameKey(string group)
    {
        // Every colon is replaced, not only the one after the prefix.
        return "belvarex:shiptrading-" + group.Replace(':', '-');
    }

    /// <summary>
    /// True when <paramref name="stack"/> belongs to the group. Only the two groups defined here
    /// exist; anything else never matches.
    /// </summary>
    public static bool Matches(IWorldAccessor world, string group, ItemStack stack)
    {
        // A stack with no collectible or no code never matches any group.
        CollectibleObject? collectible = stack.Collectible;
        AssetLocation? code = collectible?.Code;
        if (code == null)
            return false;
        // Example: a code with domain "game" and path "plank-oak" matches the plank group, while
        // the same path in another domain does not. Food needs non-null nutrition properties for
        // this world and stack.
        return group switch
        {
            Plank => code.Domain == "game" && code.Path.StartsWith(PlankPath, StringComparison.Ordinal),
            Food => collectible!.GetNutritionProperties(world, stack, null) != null,
            _ => false
        };
    }

    /// <summary>
    /// Sum of the stack sizes of every <see cref="Matches"/>-matching stack in
    /// <paramref name="slots"/>.
    /// </summary>
    public static int Count(IWorldAccessor world, string group, IEnumerable<ItemSlot> slots)
    {
        // Reads Itemstack without a null check, so slots must already hold stacks, as those from
        // Slots always do.
        return slots.Sum(s => Matches(world, group, s.Itemstack) ? s.Itemstack.StackSize : 0);
    }

    /// <summary>
    /// Every non-empty slot of a player's hotbar, then backpack.
    /// </summary>
    public static IEnumerable<ItemSlot> Slots(IPlayer player)
    {
        // Hotbar slots come before backpack slots; an inventory the manager does not return is
        // skipped.
        IInventory?[] ownInventories = [player.InventoryManager.GetHotbarInventory(), player.InventoryManager.GetOwnInventory("backpack")];
        foreach (IInventory? inventory in ownInventories)
        {
            if (inventory == null)
                continue;
            foreach (ItemSlot? slot in inventory)
            {
                // Empty slots and null slot entries are never yielded.
                if (slot?.Itemstack != null)
                    yield return slot;
            }
        }
    }
}
