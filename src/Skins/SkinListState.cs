/*
 * Builds the skin picker's contents: one heading per catalog entry that matches something the
 * local player wears or holds, followed by a row of clickable chips, one per skin of that entry.
 * Clicking a chip records the choice through the mod system and requests a rebuild. The entry list
 * is recomputed on every build from the character inventory and the active hotbar slot, so it
 * reflects what the player had at that moment.
 */
using System.Collections.Generic;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace belvarex.Skins;

public class SkinListState : State<SkinList>
{
    public override Widget Build(BuildContext ctx)
    {
        List<Widget> entries = new List<Widget>();
        List<SkinCatalogEntry> applicable = ApplicableEntries();

        // With nothing applicable only this fallback text is shown, because the loop below then
        // adds nothing.
        if (applicable.Count == 0)
        {
            entries.Add(new Text(Lang.Get("belvarex:skins-none"),
                new TextStyle { FontSize = 14 }));
        }

        foreach (SkinCatalogEntry entry in applicable)
        {
            entries.Add(new Text(entry.Id, new TextStyle { FontSize = 16 }));

            List<Widget> chips = new List<Widget>();
            foreach (SkinDef skin in entry.Skins)
            {
                // These locals give each chip's handler its own pair of ids to pass on click.
                string entryId = entry.Id;
                string skinId = skin.Id;
                chips.Add(new GestureDetector(
                    new Container(
                        new BoxStyle
                        {
                            Color = new Vector4(0.2f, 0.5f, 0.9f, 1f),
                            CornerRadius = new Vector4(6),
                            Padding = Gui.Rendering.EdgeInsets.Symmetric(8, 16),
                        },
                        new Text(skin.Id, new TextStyle { FontSize = 14 })),
                    _ =>
                    {
                        Widget.System.SelectSkin(entryId, skinId);
                        // The empty SetState only forces a rebuild after the selection is stored.
                        SetState(() => { });
                    }));
            }

            entries.Add(new Row(8, children: chips));
        }

        return new Column(10, children: entries);
    }

    // Entries for the skin components currently worn or held by the bound player
    List<SkinCatalogEntry> ApplicableEntries()
    {
        List<SkinCatalogEntry> result = new List<SkinCatalogEntry>();
        // seen keeps each entry once, for example when two worn items resolve to the same entry or
        // the held item matches a worn one. Order follows first appearance, with worn slots before
        // the held stack.
        HashSet<string> seen = new HashSet<string>();
        var player = Widget.Capi.World.Player;
        IInventory inv = player.InventoryManager?.GetOwnInventory(GlobalConstants.characterInvClassName);
        if (inv != null)
        {
            foreach (ItemSlot slot in inv) Add(slot?.Itemstack);
        }
        // The stack held in the active hotbar slot
        Add(player.InventoryManager?.ActiveHotbarSlot?.Itemstack);
        return result;

        void Add(ItemStack stack)
        {
            if (stack?.Collectible?.Code == null) return;
            SkinCatalogEntry entry = Widget.System.Catalog.Resolve(stack.Collectible.Code);
            if (entry == null) return;
            if (seen.Add(entry.Id)) result.Add(entry);
        }
    }
}
