/*
 * Defines the placeable atlas block. Right-click on the client asks the ship trading mod system to
 * open the screen for the clicked position. The hover help shows the right-click hint, and loading
 * on the client attaches the block entity's ambient ticker.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace belvarex.ShipWidgets.Atlas;

/// <summary>
/// The atlas table. Right-click the block in the world and the Atlas screen opens.
/// </summary>
public class AtlasBlock : Block
{
    public override bool OnBlockInteractStart(
        IWorldAccessor world,
        IPlayer byPlayer,
        BlockSelection blockSel)
    {
        // Only the client requests the screen, but true is returned on both sides so the
        // interaction counts as handled. If no mod system is returned, the null-conditional skips
        // the request.
        if (world.Side == EnumAppSide.Client)
        {
            api.Logger.Notification("[AtlasDebug] Atlas block interaction requested the screen");
            api.ModLoader.GetModSystem<ShipTrading.ShipTradingModSystem>(true)?.RequestOpen(blockSel.Position);
        }
        return true;
    }

    public override WorldInteraction[] GetPlacedBlockInteractionHelp(
        IWorldAccessor world,
        BlockSelection selection,
        IPlayer forPlayer)
        => [
            new WorldInteraction
            {
                ActionLangCode = "belvarex:shiptrading-atlas-interact",
                MouseButton    = EnumMouseButton.Right
            }
        ];

    // The entity's ambient ticker is attached once the client API is available.
    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        if (api.Side == EnumAppSide.Client && api is ICoreClientAPI capi)
            ShipTrading.AtlasBlockEntity.AttachAmbientTicker(capi);
    }
}
