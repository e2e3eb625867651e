/*
 * Turns a reward entry's type and code into a display ItemStack by looking the code up in the
 * client world's block or item registry, and returns null when it cannot be found.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace belvarex.DailyRewards;

/// <summary>
/// Resolves a schedule <see cref="DailyRewardItem"/> -- a type+code pair, never an item instance --
/// to a renderable <see cref="ItemStack"/>, built here at display time.
/// </summary>
internal static class DailyRewardIcon
{
    /// <summary>
    /// Building a stack of a non-existent item or block throws inside the VS API, so the code is
    /// resolved against the registries first and an unknown one disappears instead. Returns
    /// <see langword="null"/> when the code does not resolve.
    /// </summary>
    internal static ItemStack Resolve(DailyRewardItem item, ICoreClientAPI capi)
    {
        // A blank or whitespace code returns null before any AssetLocation is built.
        if (string.IsNullOrWhiteSpace(item.Code))
        {
            return null;
        }

        var location = new AssetLocation(item.Code);
        // Only the exact type "block" uses the block registry. Every other value, including null,
        // is looked up as an item.
        if (item.Type == "block")
        {
            Block block = capi.World.GetBlock(location);
            // A quantity of zero or below is shown as a stack of 1.
            return block is null ? null : new ItemStack(block, Math.Max(1, item.Quantity));
        }

        Item resolved = capi.World.GetItem(location);
        return resolved is null ? null : new ItemStack(resolved, Math.Max(1, item.Quantity));
    }
}
