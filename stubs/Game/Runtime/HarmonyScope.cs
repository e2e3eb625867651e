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
            var harmony = new Harmony(Id);
            harmony.Patch(original, postfix: new HarmonyMethod(typeof(HarmonyScope), nameof(OwnOnly)));
            // Once its callers are compiled again, the small method above may be inlined into them and its postfix
            // skipped, so a type found by name is checked here as well.
            harmony.Patch(AccessTools.Method(typeof(AccessTools), nameof(AccessTools.TypeByName), [typeof(string)]),
                postfix: new HarmonyMethod(typeof(HarmonyScope), nameof(OwnType)));
        }

        /// <summary>A side sees its own assemblies, and the default context's ones it has no copy of.</summary>
        private static bool Sees(AssemblyLoadContext own, Assembly a)
        {
            var c = AssemblyLoadContext.GetLoadContext(a);
            return c == own || c == AssemblyLoadContext.Default && !own.Assemblies.Any(o => o.GetName().Name == a.GetName().Name);
        }

        private static void OwnType(string __0, ref Type __result)
        {
            var own = AssemblyLoadContext.CurrentContextualReflectionContext;
            if (own == null || __result != null && Sees(own, __result.Assembly)) return;
            var types = own.Assemblies.SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>(); } }).ToList();
            __result = types.FirstOrDefault(t => t.FullName == __0) ?? types.FirstOrDefault(t => t.Name == __0);
        }

        private static void OwnOnly(ref IEnumerable<Assembly> __result)
        {
            var own = AssemblyLoadContext.CurrentContextualReflectionContext;
            if (own == null) return;
            __result = __result.Where(a => Sees(own, a)).ToList();
        }
    }
}
