// Game stand-in: keeps Harmony's name lookups on one side, as if each side ran in its own process.
using System.Reflection;
using System.Runtime.Loader;
using HarmonyLib;

namespace Vintagestory.Common
{
    /// <summary>
    /// Both sides live in one process and share one Harmony. AccessTools enumerates every assembly of the
    /// process, so a lookup by name could find the other side's copy of a type. The host makes a side's load
    /// context the contextual one while that side runs, and Harmony then sees only that context and the
    /// default one.
    /// </summary>
    public static class HarmonyScope
    {
        private const string Id = "game.harmonyscope";

        public static void Confine()
        {
            var original = AccessTools.Method(typeof(AccessTools), nameof(AccessTools.AllAssemblies));
            if (Harmony.GetPatchInfo(original)?.Owners.Contains(Id) == true) return;
            new Harmony(Id).Patch(original, postfix: new HarmonyMethod(typeof(HarmonyScope), nameof(OwnOnly)));
        }

        private static void OwnOnly(ref IEnumerable<Assembly> __result)
        {
            var own = AssemblyLoadContext.CurrentContextualReflectionContext;
            if (own == null) return;
            __result = __result.Where(a => AssemblyLoadContext.GetLoadContext(a) is var c && (c == own || c == AssemblyLoadContext.Default)).ToList();
        }
    }
}
