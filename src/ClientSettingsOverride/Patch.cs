/*
 * Harmony postfix that runs after the client's setting command handler. When the command's first
 * argument is "minbrightness", it sets Minbrightness back to 0 unless the local player both holds
 * the gamemode privilege and is in creative mode.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;

namespace belvarex.ClientSettingsOverride
{
    [HarmonyPatchCategory(ClientSettingsOverrideModSystem.Category)]
    public class Patch
    {
        [HarmonyPatch("SystemClientCommands", "OnCmdSetting")]
        [HarmonyPostfix]
        public static void Postfix(TextCommandCallingArgs targs, ClientMain ___game)
        {
            // If game is null, the privilege check is skipped and the reset can still happen.
            if (___game != null)
            {
                var targetPlayer = ___game.Player;

                // The ternary returns early only when the player has the gamemode privilege and is
                // in creative mode; any other combination falls through to the reset.
                if (!targetPlayer.HasPrivilege(Privilege.gamemode) ? false : targetPlayer.WorldData.CurrentGameMode == EnumGameMode.Creative)
                {
                    return;
                }
            }
            // If the first argument is not a string, the `as` cast yields null, the comparison is
            // false and nothing is reset.
            var forceMinbrightness = targs[0] as string == "minbrightness";

            if (!forceMinbrightness)
            {
                return;
            }
            ClientSettings.Minbrightness = 0;
        }
    }
}
