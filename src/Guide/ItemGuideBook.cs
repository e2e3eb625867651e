/*
 * Held-use item that opens the guide on the client and appends a localized line to its tooltip.
 */
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace belvarex.Guide;

public class ItemGuideBook : Item
{
    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
                                             EntitySelection entitySel, bool firstEvent,
                                             ref EnumHandHandling handling)
    {
        // The interaction also runs on the server, where there is no guide to open; if the guide
        // system's Instance is unset, using the item opens nothing.
        if (api is ICoreClientAPI)
        {
            GuideModSystem.Instance?.Open();
        }

        // Marked handled on both sides so the default held action does not run as well.
        handling = EnumHandHandling.Handled;
    }

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        dsc.AppendLine(Lang.Get("belvarex:guide-item-info"));
    }
}
