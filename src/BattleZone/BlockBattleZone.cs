/*
 * Makes the battle zone block open the zone settings dialog on the client, but only for players
 * with the server-control privilege. Breaking the block drops nothing.
 */
using System.Diagnostics.CodeAnalysis;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace belvarex.BattleZone;
[SuppressMessage("Design", "CA1001:Types that own disposable fields should be disposable", Justification = "VintageStory tear down block prototype objects without lifecycle hooks")]
public class BlockBattleZone : Block
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // Server-side interactions, and blocks without the zone entity, fall through to the base
        // behaviour.
        if (world.Side != EnumAppSide.Client || world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityBattleZone be) return base.OnBlockInteractStart(world, byPlayer, blockSel);
        // Returning true consumes the click, so players without the privilege get no dialog and no
        // default interaction.
        if (!byPlayer.HasPrivilege(Privilege.controlserver)) return true;
        new BattleZoneDialog((ICoreClientAPI)world.Api, blockSel.Position, be.State).TryOpen(); return true;
    }
    /// <summary>
    /// An empty array means breaking the block yields no items.
    /// </summary>
    public override ItemStack[] GetDrops(IWorldAccessor world, Vintagestory.API.MathTools.BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) => [];
}
