/*
 * Patches Lang.Get with a Harmony prefix so the "Killed by Player" text is swapped for a fixed
 * sentence with no name.
 */
using Cairo;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.CommandAbbr;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using Vintagestory.Common;
using Vintagestory.GameContent;

namespace belvarex.HideKillerNameOnEntity;

public class HideKillerNameOnEntityModSystem : ModSystem
{
    public override void Start(ICoreAPI api)
    {
        var harmony = new Harmony(Mod.Info.ModID);
        harmony.Patch(AccessTools.Method(typeof(Lang), nameof(Lang.Get), null, null),
            prefix: new HarmonyMethod(AccessTools.Method(typeof(Patch), "Prefix")));
    }

    [HarmonyPatch(typeof(Lang))]
    [HarmonyPatch("Get")]
    public static class Patch
    {
        /// <summary>
        /// Matches only the exact untranslated key and skips the original with the fixed text.
        /// Every other key runs Lang.Get unchanged.
        /// </summary>
        public static bool Prefix(string key, object[] args, ref string __result)
        {
            if (key == "Killed by Player: {0}")
            {
                __result = "Looks like it was killed by someone";
                return false;
            }

            return true;
        }
    }
}
