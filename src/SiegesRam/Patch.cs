/*
 * Harmony prefix on the reinforcement behaviour's block-broken hook that makes the ram wear down
 * door and gate reinforcement. Unreinforced blocks, and positions that DoorMetrics.TryGet rejects,
 * continue to the original method. With a ram in the active hotbar slot, the broken position and
 * every neighbour returned each lose reinforcement strength. They also get a break sound and a
 * dirty mark, and the original method is skipped.
 */
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;


namespace belvarex.SiegesRam;


[HarmonyPatch(typeof(BlockBehaviorReinforcable), "OnBlockBroken")]
[HarmonyPatchCategory("SiegesRam")]
public class Patch
{
    [HarmonyPrefix]
    static bool Prefix(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, ref EnumHandling handling)
    {
        ModSystemBlockReinforcement systemBlockReinforcement = world.Api.ModLoader.GetModSystem<ModSystemBlockReinforcement>(true);
        BlockReinforcement blockReinforcement = systemBlockReinforcement.GetReinforcment(pos);


        // A missing reinforcement entry or zero strength leaves nothing to wear down, so the
        // original runs.
        if (blockReinforcement == null || blockReinforcement.Strength <= 0)
            return true;

        // Only doors and gates are handled here; every other reinforced block takes the vanilla path.
        if (!DoorMetrics.TryGet(world, pos, out _, out int spannedBlocks, out List<BlockPos> neighbors))
            return true;

        handling = EnumHandling.PreventSubsequent;

        // The null-conditional chain falls back to an empty string, so an empty hand or no player
        // counts as "no ram".
        if ((byPlayer?.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible?.Code?.ToString()
             ?? "").Contains("siegesram"))
        {
            if (byPlayer != null && byPlayer.HasPrivilege("denybreakreinforced"))
                return true;

            ICoreAPI api = world.Api;
            DamageDoor(byPlayer, api, systemBlockReinforcement, world, pos);
            // Each neighbour is damaged once, so every part of a multi-block door loses the same
            // strength as the part that was struck.
            foreach (BlockPos p in neighbors)
                DamageDoor(byPlayer, api, systemBlockReinforcement, world, p);

            // Returning false skips the original OnBlockBroken, so only the strength consumed here
            // applies.
            return false;
        }

        // Without the ram, single-block doors and two-block doors whose other half was found
        // are left to vanilla.
        if (spannedBlocks < 2 || (spannedBlocks == 2 && neighbors.Count > 0))
        {
            handling = EnumHandling.PassThrough;
            return true;
        }


        // Doors spanning more than two blocks, and two-block doors whose other half was not found,
        // skip the original method without any strength being consumed.
        return false;
    }

    private static void DamageDoor(
        IPlayer byPlayer,
        ICoreAPI api,
        ModSystemBlockReinforcement modSystem,
        IWorldAccessor world,
        BlockPos pos)
    {
        var siegesramMod = api?.ModLoader.GetModSystem<SiegesramModSystem>(true);

        // Without a loaded mod system or config, each hit consumes 1 strength.
        modSystem.ConsumeStrength(pos, siegesramMod?.Config?.RamReinforcmentDamage ?? 1);

        world.PlaySoundAt(new AssetLocation("sounds/tool/breakreinforced"), pos, 0, byPlayer, false);

        world.BlockAccessor.MarkBlockDirty(pos);
    }
}
