/*
 * Patches Lang.Get with a Harmony prefix so the player-corpse label is always returned as a
 * generic text instead of one carrying a name.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.CommandAbbr;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using Vintagestory.Common;

namespace belvarex.HidePlayerCorpseName;

public class HidePlayerCorpseName : ModSystem
{
    public override void Start(ICoreAPI api)
    {
        var harmony = new Harmony(Mod.Info.ModID);
        harmony.Patch(AccessTools.Method(typeof(Lang), nameof(Lang.Get), null, null),
            prefix: new HarmonyMethod(AccessTools.Method(typeof(Patch), "Prefix")));
    }

    // Replaces the "{player}'s corpse" label with a generic one so no player name leaks.
    [HarmonyPatch(typeof(Lang))]
    [HarmonyPatch("Get")]
    public static class Patch
    {
        /// <summary>
        /// Returning false skips the original Lang.Get and returns __result. Any other key returns
        /// true and runs normally, so its args are formatted as usual.
        /// </summary>
        public static bool Prefix(string key, object[] args, ref string __result)
        {
            // Exact, case-sensitive match on the untranslated key.
            if (key == "{0}'s corpse")
            {
                __result = "Someone's corpse";
                return false;
            }

            return true;
        }
    }
}
