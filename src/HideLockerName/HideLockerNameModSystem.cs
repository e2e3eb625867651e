/*
 * Replaces BlockBehaviorReinforcable.GetPlacedBlockInfo with a prefix that always skips the
 * original and rebuilds the reinforcement text. The group or player name appears only for members
 * of the reinforcing group, for the reinforcing player, or for a player who has gamemode privilege
 * and is in creative mode. Everyone else sees the same text without a name, and the strength line
 * is always shown.
 */
using HarmonyLib;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.CommandAbbr;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.Common;
using Vintagestory.GameContent;

namespace belvarex.HideLockerName;

public class HideLockerNameModSystem : ModSystem
{
    public override void Start(ICoreAPI api)
    {
        var harmony = new Harmony(Mod.Info.ModID);
        harmony.Patch(AccessTools.Method(typeof(BlockBehaviorReinforcable), nameof(BlockBehaviorReinforcable.GetPlacedBlockInfo)),
            prefix: new HarmonyMethod(AccessTools.Method(typeof(Patch), "Prefix")));
    }

    public static class Patch
    {
        public static bool Prefix(
            IWorldAccessor world,
            BlockPos pos,
            IPlayer forPlayer,
            ref string __result)
        {
            // Without the reinforcement system, the result is null and the original is still
            // skipped.
            var modSys = world.Api.ModLoader.GetModSystem<ModSystemBlockReinforcement>(true);
            if (modSys == null)
            {
                __result = null;
                return false;
            }

            // A position with no reinforcement yields no info text.
            var rnf = modSys.GetReinforcment(pos);
            if (rnf == null)
            {
                __result = null;
                return false;
            }

            var sb = new StringBuilder();

            // Both the privilege and the current creative mode are required. Either one alone does
            // not reveal names.
            bool creative = forPlayer.HasPrivilege(Privilege.gamemode) && forPlayer.WorldData.CurrentGameMode == EnumGameMode.Creative;

            // A nonzero GroupUid marks a group reinforcement, which is checked by membership.
            // Otherwise the check is by the reinforcing player's UID.
            if (rnf.GroupUid != 0)
            {
                // A null membership means the viewer is not in the group.
                PlayerGroupMembership group = forPlayer.GetGroup(rnf.GroupUid);
                if (group != null || creative)
                {
                    sb.AppendLine(Lang.Get(rnf.Locked ? "Has been locked and reinforced by group {0}." : "Has been reinforced by group {0}.", rnf.LastGroupname));
                } else
                {
                    sb.AppendLine(Lang.Get(rnf.Locked ? "Has been locked and reinforced." : "Has been reinforced.", rnf.LastGroupname));
                }
                
            }
            else
            {
                // Only the reinforcing player, matched by UID, or a creative viewer sees the
                // stored player name.
                if (rnf.PlayerUID == forPlayer.PlayerUID || creative)
                {
                    sb.AppendLine(Lang.Get(rnf.Locked ? "Has been locked and reinforced by {0}." : "Has been reinforced by {0}.", rnf.LastPlayername));
                } else
                {
                    sb.AppendLine(Lang.Get(rnf.Locked ? "Has been locked and reinforced." : "Has been reinforced.", rnf.LastGroupname));
                }   
            }

            // Strength is shown to everyone, whoever reinforced the block.
            sb.AppendLine(Lang.Get("Strength: {0}", rnf.Strength));

            __result = sb.ToString();
            return false;
        }
    }
}
