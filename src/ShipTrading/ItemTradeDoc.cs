/*
 * Item types for trade documents and ship deeds. A trade document reads its unlocked routes from
 * its own stack attributes first, then from the item type's attributes, and shows them with its
 * remaining uses in the tooltip. A ship deed opens the ship registration dialog when used on the
 * client.
 */
using System;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace belvarex.ShipTrading;

public class ItemTradeDoc : Item
{
    public string[] GetAllowedRoutes(ItemStack stack)
    {
        // A baked per-stack array wins over the type default even when empty; with neither
        // present, the result is an empty array.
        if (stack.Attributes["allowedRoutes"] is StringArrayAttribute baked)
        {
            return baked.value;
        }

        return stack.Collectible.Attributes?["allowedRoutes"]?.AsArray<string>() ?? Array.Empty<string>();
    }
    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        // A maximum durability of zero or less marks the document as never wearing out.
        int max = GetMaxDurability(inSlot.Itemstack);
        dsc.AppendLine(max > 0
            ? Lang.Get("belvarex:shiptrading-doc-uses", GetRemainingDurability(inSlot.Itemstack), max)
            : Lang.Get("belvarex:shiptrading-doc-permanent"));
        string[] routes = GetAllowedRoutes(inSlot.Itemstack);
        // A "*" entry anywhere unlocks everything, so ["north", "*"] shows the unlock-all line
        // instead of a list.
        dsc.AppendLine(Array.IndexOf(routes, "*") >= 0
            ? Lang.Get("belvarex:shiptrading-doc-unlocks-all")
            : Lang.Get("belvarex:shiptrading-doc-unlocks", string.Join(", ", routes)));
    }
}

public class ItemShipDeed : Item
{
    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        // The dialog opens only on the client, and does nothing while Instance is null.
        if (api is ICoreClientAPI capi)
        {
            belvarex.ShipWidgets.Atlas.AtlasGuiModSystem.Instance?.OpenShipRegistration(capi);
        }

        // Both sides mark the interaction handled, so the default held-item use does not also run.
        handling = EnumHandHandling.Handled;
    }
    public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
    {
        return new[]
        {
            new WorldInteraction { ActionLangCode = "belvarex:shiptrading-deed-interact", MouseButton = EnumMouseButton.Right }
        };
    }

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        dsc.AppendLine(Lang.Get("belvarex:shiptrading-deed-info"));
    }
}
