/*
 * Patches Lang.Get with a Harmony prefix so the "Owned by" text loses its name argument and reads
 * only "Owned".
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.CommandAbbr;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using Vintagestory.Common;

namespace belvarex.HideOwnerNameOnEntity;

public class HideOwnerNameOnEntityModSystem : ModSystem
{
    public override void Start(ICoreAPI api)
    {
        var harmony = new Harmony(Mod.Info.ModID);
        harmony.Patch(AccessTools.Method(typeof(Lang), nameof(Lang.Get), null, null),
            prefix: new HarmonyMethod(AccessTools.Method(typeof(PatchGetOwnedBy), "Prefix")));
    }

    [HarmonyPatch(typeof(Lang))]
    [HarmonyPatch("Get")]
    public static class PatchGetOwnedBy
    {
        /// <summary>
        /// Only the exact "Owned by {0}" key is replaced, and the original is skipped. All other
        /// keys pass through to Lang.Get.
        /// </summary>
        public static bool Prefix(string key, object[] args, ref string __result)
        {
            if (key == "Owned by {0}")
            {
                __result = "Owned";
                return false;
            }

            return true;
        }
    }
}
