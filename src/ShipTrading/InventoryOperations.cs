/*
 * Moves items between a server player's hotbar and backpack and the trading system, using a
 * resolver passed in by the caller to turn item codes into collectibles. TryTakeAll sums the
 * requested stacks per code and checks every total with CountOf before removing anything through
 * TakeFromInventory. GiveStacks splits payouts into chunks no larger than the collectible's max
 * stack size and drops any chunk the inventory refuses. Every lookup runs over PlayerSlots and
 * matches slots by collectible id and item class.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace belvarex.ShipTrading;

/// <summary>
/// Direct player-inventory operations for ship trading: all-or-nothing withdrawal of a set of
/// stacks, partial withdrawal of one code, counting, and output delivery with ground-drop
/// overflow.
/// </summary>
public static class InventoryOperations
{
    /// <summary>Codename-to-collectible lookup. Null for an unknown code.</summary>
    public delegate CollectibleObject? ResolveCollectible(string code);

    /// <summary>Optional warning sink, for configured-but-wrong payout configs.</summary>
    public delegate void LogWarning(string message);

    /// <summary>
    /// Takes every stack in <paramref name="stacks"/> from the player inventory only if the whole
    /// set is present; otherwise changes nothing. Returns whether it dispatched.
    /// </summary>
    public static bool TryTakeAll(IServerPlayer player, List<StackDef> stacks, ResolveCollectible resolve)
    {
        // Example: [plank 5, plank 3, rope 2] becomes plank 8 and rope 2, so repeated codes are
        // checked against their combined total. An unresolvable code makes the whole call return
        // false.
        List<(string code, int total)> groups = stacks.GroupBy(s => s.Code).Select(g => (g.Key, g.Sum(s => s.Quantity))).ToList();
        // Check every total first so a shortage of the last stack fails before anything moved.
        foreach ((string code, int total) in groups)
        {
            CollectibleObject? collectible = resolve(code);
            if (collectible == null || CountOf(player, collectible) < total)
                return false;
        }

        // Returned counts are ignored here because the first pass already confirmed each full
        // total is present.
        foreach ((string code, int total) in groups)
        {
            TakeFromInventory(player, code, total, resolve);
        }

        return true;
    }

    /// <summary>
    /// Gives each stack to the player, dropping any overflow above what the inventory could absorb
    /// at the player's position.
    /// </summary>
    public static void GiveStacks(IServerPlayer player, List<StackDef> stacks, ResolveCollectible resolve, LogWarning? logWarning = null)
    {
        foreach (StackDef stack in stacks)
        {
            CollectibleObject? collectible = resolve(stack.Code);
            if (collectible == null)
            {
                // An unknown code is skipped with an optional warning; the remaining stacks are
                // still given.
                logWarning?.Invoke($"ShipTrading: unknown payout code \"{stack.Code}\", skipped");
                continue;
            }

            int remaining = stack.Quantity;
            // The floor of 1 keeps the loop below moving even if a collectible reports a max stack
            // size of 0 or less.
            int maxStack = System.Math.Max(1, collectible.MaxStackSize);
            while (remaining > 0)
            {
                // Example: 150 items with a max stack of 64 are given as 64, 64 and 22.
                int chunk = System.Math.Min(remaining, maxStack);
                ItemStack itemStack = new(collectible, chunk);
                if (!player.InventoryManager.TryGiveItemstack(itemStack, true))
                {
                    // The refused chunk is spawned as an item entity at the player's current
                    // position.
                    player.Entity.World.SpawnItemEntity(itemStack, player.Entity.Pos.XYZ, null);
                }

                remaining -= chunk;
            }
        }
    }

    /// <summary>
    /// Removes up to <paramref name="max"/> items of one item code from the player inventory and
    /// returns how many were actually removed.
    /// </summary>
    public static int TakeFromInventory(IServerPlayer player, string code, int max, ResolveCollectible resolve)
    {
        CollectibleObject? collectible = resolve(code);
        // Returns 0 without touching the inventory for an unknown code or a non-positive max.
        if (collectible == null || max <= 0) return 0;

        int remaining = max;
        // Matching slots are collected into a list first, so taking items out does not disturb the
        // enumeration. Hotbar slots are drained before backpack slots.
        foreach (ItemSlot? slot in PlayerSlots(player).Where(s => Matches(s, collectible)).ToList())
        {
            // Example: max 10 with matching slots of 6 and 8 takes 6, then 4, and returns 10; with
            // only the 6 present it returns 6.
            int take = System.Math.Min(remaining, slot.Itemstack.StackSize);
            slot.TakeOut(take);
            // Marks the slot changed so the removal reaches the client.
            slot.MarkDirty();
            remaining -= take;
            if (remaining <= 0) break;
        }

        return max - remaining;
    }

    /// <summary>Total count of one item in the player hotbar and backpack.</summary>
    public static int CountOf(IServerPlayer player, CollectibleObject collectible)
    {
        return PlayerSlots(player).Where(s => Matches(s, collectible)).Sum(s => s.Itemstack.StackSize);
    }

    /// <summary>
    /// Every non-empty slot the trading UI may touch, hotbar before backpack.
    /// </summary>
    public static IEnumerable<ItemSlot> PlayerSlots(IServerPlayer player)
    {
        IInventory?[] ownInventories = [player.InventoryManager.GetHotbarInventory(), player.InventoryManager.GetOwnInventory("backpack")];
        foreach (IInventory? inventory in ownInventories)
        {
            if (inventory == null) continue;
            foreach (ItemSlot? slot in inventory)
            {
                if (slot?.Itemstack != null)
                    yield return slot;
            }
        }
    }

    /// <summary>
    /// Matches a slot whose stack has the same collectible id and item class; stack size is
    /// ignored.
    /// </summary>
    private static bool Matches(ItemSlot slot, CollectibleObject collectible)
    {
        // Both id and item class must agree, since a block and an item can share the same numeric
        // id.
        return slot.Itemstack?.Collectible?.Id == collectible.Id && slot.Itemstack.Class == collectible.ItemClass;
    }
}
