/*
 * Harmony patch bodies that make a beacon charge depend on a gear held in the right hand.
 * Prefix_TryTakeSlot runs before the slot claim. It skips the claim, with a chat notice, unless
 * the player already holds a slot on the record or is holding the gear. Postfix_TryTakeSlot takes
 * one gear once the player's UID has joined the record's holders. Prefix_OnHeldInteractStart blocks
 * held-item interaction aimed at the beacon block, and Prefix_Replace empties the holder list
 * before the original runs. Holder lists are read by field name through reflection.
 */
using System.Linq;
using System.Collections;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace belvarex.BeaconGearCharge;

public static class Patch
{
    private const string BeaconDomain = "nullcompass";
    private const string BeaconPath = "temporalbeacon";
    private const string GearDomain = "game";
    private const string GearPath = "gear-temporal";
    private const string SlotHoldersField = "SlotHolders";

    /// <summary>
    /// Returning true lets the original method run and false skips it, so a player without the gear
    /// never reaches the slot claim.
    /// </summary>
    public static bool Prefix_TryTakeSlot(IServerPlayer player, object __1, out bool __state)
    {
        __state = player?.Entity != null && __1 != null && HoldsSlot(__1, player.PlayerUID);
        if (player?.Entity == null || __1 == null) return true;
        if (HoldsSlot(__1, player.PlayerUID)) return true;
        if (IsGear(player.Entity.RightHandItemSlot?.Itemstack)) return true;
        player.SendMessage(GlobalConstants.GeneralChatGroup, Lang.Get("belvarex:beaconcharge-needs-gear"), EnumChatType.Notification);
        return false;
    }

    public static void Postfix_TryTakeSlot(IServerPlayer player, object __1, bool __state)
    {
        if (__state || player?.Entity == null || __1 == null) return;
        if (!HoldsSlot(__1, player.PlayerUID)) return;
        var slot = player.Entity.RightHandItemSlot;
        if (slot == null || !IsGear(slot.Itemstack)) return;
        // A claim refused by the prefix leaves the UID out of the holders, and a player who already
        // held a slot (__state) claimed nothing, so neither is charged.
        slot.TakeOut(1);
        slot.MarkDirty();
        player.SendMessage(GlobalConstants.GeneralChatGroup, Lang.Get("belvarex:beaconcharge-spent"), EnumChatType.Notification);
    }

    public static bool Prefix_OnHeldInteractStart(EntityAgent byEntity, BlockSelection blockSel)
    {
        if (byEntity?.World == null || blockSel == null) return true;
        var block = byEntity.World.BlockAccessor.GetBlock(blockSel.Position);
        var code = block?.Code;
        return code == null || code.Domain != BeaconDomain || code.Path != BeaconPath;
    }

    public static void Prefix_Replace(object __0)
    {
        if (__0 == null) return;
        var field = AccessTools.Field(__0.GetType(), SlotHoldersField);
        if (field?.GetValue(__0) is not IList list) return;
        list.Clear();
    }

    private static bool IsGear(ItemStack stack)
    {
        var code = stack?.Collectible?.Code;
        return code != null && code.Domain == GearDomain && code.Path == GearPath;
    }

    private static bool HoldsSlot(object record, string playerUid)
    {
        var field = AccessTools.Field(record.GetType(), SlotHoldersField);
        if (field?.GetValue(record) is not System.Collections.Generic.IEnumerable<string> holders) return false;
        return holders.Contains(playerUid);
    }
}
