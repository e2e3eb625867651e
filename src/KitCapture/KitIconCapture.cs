/*
 * Turns kit slots into PNG icons, one per distinct item appearance, without blocking the caller.
 * GroupSlots clones and normalizes each stack, drops its spoilage state, and keys it by code plus
 * serialized attributes, so identical items share a group. Capture polls the GUI item renderer
 * from a game tick listener every 50 ms and encodes each ready image. It counts groups still
 * pending after three seconds as failed, then unregisters the listener and reports the icons with
 * their slot indices plus the failure count.
 */
using System.Security.Cryptography;
using Gui;
using Gui.Rendering;
using SkiaSharp;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace belvarex.KitCapture;

/// <summary>
/// Renders each distinct slot item to a PNG on the client before a kit is saved. Rendering goes through
/// the GUI's ItemStackRenderer and is polled on game ticks until every icon is ready or the time budget runs out.
/// </summary>
internal static class KitIconCapture
{
    internal const int IconSize = 128;

    private const int PollIntervalMs = 50;
    /// <summary>
    /// Measured on the TickCount64 clock from the start of Capture; groups still pending after this
    /// count as failed.
    /// </summary>
    private const int BudgetMs = 3000;
    private const string TransitionStateKey = "transitionstate";
    private const string ContentsKey = "contents";

    /// <summary>
    /// Renders one icon per distinct grouping key in <paramref name="slots"/> and calls
    /// <paramref name="onDone"/> with, for each, the slot indices that share the icon plus its PNG bytes,
    /// and the count of shared keys whose icon did not render. <paramref name="size"/> is square.
    /// </summary>
    internal static void Capture(ICoreClientAPI capi, IReadOnlyList<ItemSlot> slots,
        Action<List<(int[] SlotIndices, byte[] Png)>, int> onDone, int size = IconSize)
    {
        // One Group per distinct (Key, Stack), in first seen order; each group renders once and its icon is
        // shared by every listed slot.
        List<Group> groups = GroupSlots(slots);
        // With nothing to render, the callback fires at once, synchronously, with no icons and no
        // failures.
        if (groups.Count == 0) { onDone.Invoke([], 0); return; }
        var renderer = GuiModSystem.Instance?.ItemStackRenderer;
        if (renderer is null)
        {
            capi.Logger.Warning("[kitcapture] no ItemStackRenderer, icons skipped");
            // Without a renderer every group counts as failed and is reported synchronously; for
            // example, three distinct items give failed = 3.
            onDone.Invoke([], groups.Count);
            return;
        }

        var results = new List<(int[] SlotIndices, byte[] Png)>(groups.Count);
        // A working copy; each group leaves it when rendered or at timeout, so no group is encoded
        // twice.
        var pending = new List<Group>(groups);
        int failed = 0;
        long startedAt = Environment.TickCount64;
        // Declared before registering so that the lambda and Finish capture the variable and see
        // the id assigned afterwards.
        long listener = 0;
        listener = capi.Event.RegisterGameTickListener(_ =>
        {
            // Each distinct icon renders at most once, encoded to a PNG the caller can ship to the server.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                // The loop runs backwards so that RemoveAt on a finished group does not shift the
                // groups still to visit; a null image leaves the group for the next tick.
                Group group = pending[i];
                SKImage? image = renderer.GetOrQueue(group.Stack, size);
                if (image is not null)
                {
                    byte[] png = Encode(image, capi, group.Stack);
                    // An empty encode result counts as a failure instead of shipping a zero-length
                    // PNG.
                    if (png.Length > 0) results.Add((group.SlotIndices, png));
                    else failed++;
                    pending.RemoveAt(i);
                }
            }

            // Checked before the budget, so a group that finishes on the last tick still succeeds.
            if (pending.Count == 0) { Finish(); return; }
            // Under budget, wait for the next tick; at 2,950 ms elapsed it polls again, and at
            // 3,000 ms it gives up.
            if (Environment.TickCount64 - startedAt < BudgetMs) return;
            foreach (var p in pending)
                capi.Logger.Warning($"[kitcapture] icon render timed out for {p.Stack.Collectible.Code}");
            // Timeouts are added to encode failures, so onDone's count covers both causes.
            failed += pending.Count;
            pending.Clear();
            Finish();
        }, PollIntervalMs);

        void Finish()
        {
            // Unregistered before the callback so that no later tick runs against the finished
            // lists.
            capi.Event.UnregisterGameTickListener(listener);
            onDone.Invoke(results, failed);
        }
    }

    /// <summary>
    /// One shared icon: every slot in SlotIndices holds an item that renders with this Stack. Stack carries
    /// the single representative item to render and Key the grouping key it collapsed to.
    /// </summary>
    internal readonly record struct Group(int[] SlotIndices, ItemStack Stack, string Key);

    /// <summary>
    /// Collapses kit slots to one Group per distinct appearance: collectible code plus a hex dump of the
    /// normalized attributes. Stack is the Normalize'd representative of the first slot on each key.
    /// </summary>
    internal static List<Group> GroupSlots(IReadOnlyList<ItemSlot> slots)
    {
        var order = new List<string>();
        var byKey = new Dictionary<string, (List<int> Indices, ItemStack Stack)>();
        for (int i = 0; i < slots.Count; i++)
        {
            // Null slots, empty slots and stacks without a collectible are skipped, so their
            // indices belong to no group.
            ItemStack? stack = slots[i]?.Itemstack;
            if (stack?.Collectible is null) continue;
            // Keys come from the normalized clone, so two stacks that differ only in spoilage
            // progress share one key.
            ItemStack copy = Normalize(stack);
            string key = GroupKey(copy);
            // The first stack seen with a key becomes its representative, and the key is appended
            // to order, which keeps groups in slot order.
            if (!byKey.TryGetValue(key, out var group))
            {
                group = (new List<int>(), copy);
                byKey[key] = group;
                order.Add(key);
            }
            // group is a tuple copy, but its list is the same one held in the dictionary, so this
            // add is seen there.
            group.Indices.Add(i);
        }
        // Output order comes from the separate order list, not from dictionary enumeration.
        var groups = new List<Group>(order.Count);
        foreach (string key in order)
        {
            var (indices, stack) = byKey[key];
            groups.Add(new Group(indices.ToArray(), stack, key));
        }
        return groups;
    }

    /// <summary>
    /// Normalizes a clone of the stack so per item state does not split an item into one icon per instance:
    /// drops the top level transitionstate (<see cref="StripTransitionState"/>) and, if the stack holds an
    /// item stack at key "0" of its contents tree, the transitionstate of that stack too.
    /// </summary>
    internal static ItemStack Normalize(ItemStack stack)
    {
        // Works on a clone so the real stack in the slot keeps its transitionstate.
        ItemStack normalized = stack.Clone();
        StripTransitionState(normalized.Attributes);
        ITreeAttribute? contents = normalized.Attributes.GetTreeAttribute(ContentsKey);
        // Only key "0" of the contents tree is normalized; other keys under contents keep their
        // state.
        ItemStack? output = contents?.GetItemstack("0");
        if (contents is not null && output is not null)
        {
            StripTransitionState(output.Attributes);
            contents.SetItemstack("0", output); // re-serialized from the stripped instance
        }
        return normalized;
    }

    /// <summary>
    /// Removes the transitionstate tree attribute, the spoilage / decay progress some items carry.
    /// </summary>
    internal static void StripTransitionState(ITreeAttribute? attributes)
    {
        // Null trees and trees without the key pass through unchanged.
        if (attributes is not null && attributes.HasAttribute(TransitionStateKey))
            attributes.RemoveAttribute(TransitionStateKey);
    }

    /// <summary>Collectible code plus a hex dump of the attribute serialization (code alone when there are none).</summary>
    internal static string GroupKey(ItemStack stack)
    {
        string header = stack.Collectible.Code.ToString();
        ITreeAttribute? attrs = stack.Attributes;
        // Stacks without attributes key on the bare code, so two plain copies of one item key
        // identically.
        if (attrs is null || attrs.Count == 0) return header;
        using var ms = new MemoryStream();
        // Disposing the writer in its own scope flushes it before the bytes are read; ToArray
        // still works on the closed MemoryStream.
        using (var writer = new BinaryWriter(ms)) attrs.ToBytes(writer);
        // Equal attribute bytes give equal keys, so grouping depends on the attribute
        // serialization being the same for identical items.
        return header + "|" + Convert.ToHexString(ms.ToArray());
    }

    /// <summary>Encodes an icon to a PNG byte array, or empty on failure.</summary>
    private static byte[] Encode(SKImage image, ICoreClientAPI capi, ItemStack stack)
    {
        try
        {
            using SKData data = image.Encode(SKEncodedImageFormat.Png, 100);
            // A null encode result becomes an empty array, which Capture counts as failed.
            return data?.ToArray() ?? [];
        }
        catch (Exception ex)
        {
            // The exception is logged and turned into an empty result, so one bad item does not
            // abort the tick listener.
            capi.Logger.Warning($"[kitcapture] icon encode failed for {stack.Collectible.Code}: {ex.Message}");
            return [];
        }
    }
}
