/*
 * Turns the cheat's entry points into no-ops by attaching Harmony prefixes to methods found by
 * type name and method name in one assembly. Apply walks the fixed Targets table, looks up each
 * type by simple name, tolerating partial type loads, takes the first declared method with the
 * target's name and patches it with the prefix chosen by the target's kind. Missing types or
 * methods are logged at debug level and skipped. The Harmony instance is created only when the
 * first patch is attempted, so an assembly with no matching methods creates none.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using HarmonyLib;
using Vintagestory.API.Common;

namespace belvarex.BlockOverlayGuard;

// Patches the overlay renderers, the scan and the hotkeys into no-ops. One prefix per return shape:
//
//   void method    -> PrefixSkip()         skips the original
//   Task method    -> PrefixSkipTask()     returns an already-completed Task
//   bool method    -> PrefixSkipHandled()  returns true (handled)
//
// Types are matched by simple name, which avoids any dependency on the cheat's namespace layout.
internal static class BlockOverlayPatcher
{
    /// <summary>
    /// Every patch from every Apply call is made under this id.
    /// </summary>
    internal const string HarmonyId = "belvarex.blockoverlay";

    /// <summary>
    /// Each kind must fit the method's return shape, because SkipTask writes a Task into __result
    /// and SkipHandled writes a bool. The RendererBase entry is patched only if that type declares
    /// OnRenderFrame itself.
    /// </summary>
    private static readonly Target[] Targets = new Target[]
    {
        new Target("GuiBlockOverlay", "OnGuiOpened", PrefixKind.Skip),
        new Target("GuiBlockOverlay", "ScanChunks", PrefixKind.SkipTask),
        new Target("GuiBlockOverlay", "CheckScan", PrefixKind.Skip),
        new Target("GuiBlockOverlay", "DrawDebug", PrefixKind.Skip),
        new Target("GuiBlockOverlay", "PopulateRenderers", PrefixKind.Skip),
        new Target("BlockWireframeRenderer", "OnRenderFrame", PrefixKind.Skip),
        new Target("BlockLabelRenderer", "OnRenderFrame", PrefixKind.Skip),
        new Target("EntityWireframeRenderer", "OnRenderFrame", PrefixKind.Skip),
        new Target("EntityLabelRenderer", "OnRenderFrame", PrefixKind.Skip),
        new Target("RendererBase", "OnRenderFrame", PrefixKind.Skip),
        new Target("BlockOverlaySystem", "OnOverlayHotKey", PrefixKind.SkipHandled),
        new Target("BlockOverlaySystem", "OnConfigHotKey", PrefixKind.SkipHandled),
        new Target("BlockOverlaySearchCacheSystem", "PrepareSearchCache", PrefixKind.Skip),
    };

    /// <summary>
    /// The denominator in the client log line; the table currently holds 13 targets.
    /// </summary>
    internal static int TargetCount => Targets.Length;

    // Patches every entry point found on the given assembly. Never throws: a missing type or method is
    // skipped, and one that refuses the patch is logged without taking down the ones that succeeded.
    // Returns the entry points actually patched, for the detection log line.
    internal static List<string> Apply(Assembly assembly, ILogger log)
    {
        List<string> applied = new List<string>(Targets.Length);
        // Created lazily, on the first target that reaches the patch step.
        Harmony? harmony = null;

        foreach (Target target in Targets)
        {
            Type? type = FindType(assembly, target.TypeName, log);
            if (type == null)
            {
                log.Debug("[belvarex] BlockOverlay guard: no type {0} in {1}", target.TypeName, assembly.GetName().Name);
                continue;
            }

            MethodInfo? method = FindDeclaredMethod(type, target.MethodName);
            if (method == null)
            {
                log.Debug("[belvarex] BlockOverlay guard: no method {0}.{1}", target.TypeName, target.MethodName);
                continue;
            }

            try
            {
                if (harmony == null) harmony = new Harmony(HarmonyId);
                harmony.Patch(method, new HarmonyMethod(PrefixMethod(target.Kind)));
                // Recorded as "Type.Method" for the log line only after Patch returns without
                // throwing.
                applied.Add(target.TypeName + "." + target.MethodName);
            }
            catch (Exception ex)
            {
                // One failed patch is logged and the loop moves on to the next target.
                log.Error("[belvarex] BlockOverlay guard: cannot patch {0}.{1}: {2}", target.TypeName, target.MethodName, ex.Message);
            }
        }
        return applied;
    }

    private static Type? FindType(Assembly assembly, string simpleName, ILogger log)
    {
        Type?[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // A partial load still exposes the types that did load, which is enough to find these by name.
            List<Type> loaded = new List<Type>(ex.Types.Length);
            foreach (Type? type in ex.Types)
            {
                if (type != null) loaded.Add(type);
            }
            types = loaded.ToArray();
        }
        catch (Exception ex)
        {
            // An unreadable assembly makes this target a miss; the caller then logs it as a
            // missing type.
            log.Error("[belvarex] BlockOverlay guard: cannot read the types of {0}: {1}", assembly.GetName().Name, ex.Message);
            return null;
        }

        foreach (Type? type in types)
        {
            // The first type with that simple name wins, in any namespace; nested types are
            // included, since GetTypes returns them too.
            if (type != null && type.Name == simpleName) return type;
        }
        return null;
    }

    // Finds the method on the type itself, never an inherited one: the first declared, non-abstract,
    // non-generic method carrying the name.
    private static MethodInfo? FindDeclaredMethod(Type type, string name)
    {
        // Any visibility, static or instance, but DeclaredOnly excludes inherited methods.
        BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
        MethodInfo[] methods = type.GetMethods(flags);
        foreach (MethodInfo method in methods)
        {
            // With several overloads, the first in reflection order is taken; abstract methods and
            // open generic methods are passed over.
            if (method.Name != name || method.IsAbstract || method.ContainsGenericParameters) continue;
            return method;
        }
        return null;
    }

    private static MethodInfo? PrefixMethod(PrefixKind kind)
    {
        string name;
        switch (kind)
        {
            case PrefixKind.SkipTask: name = nameof(PrefixSkipTask); break;
            case PrefixKind.SkipHandled: name = nameof(PrefixSkipHandled); break;
            default: name = nameof(PrefixSkip); break;
        }
        // The lookup asks for non-public static methods, which matches the private static prefixes
        // below.
        return typeof(BlockOverlayPatcher).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);
    }

    // Returning false skips the original method.
    private static bool PrefixSkip()
    {
        return false;
    }

    // Task return type: hand back an already-completed Task and skip the original.
    private static bool PrefixSkipTask(ref Task __result)
    {
        // Harmony passes the return value in as __result, so a caller awaiting the skipped method
        // continues at once.
        __result = Task.CompletedTask;
        return false;
    }

    // bool return type: the hotkey reports handled and the original is skipped.
    private static bool PrefixSkipHandled(ref bool __result)
    {
        // The caller sees the hotkey as handled, and the original handler never runs.
        __result = true;
        return false;
    }

    private enum PrefixKind
    {
        Skip,
        SkipTask,
        SkipHandled
    }

    /// <summary>
    /// One row of the patch table: type simple name, method name and prefix kind.
    /// </summary>
    private sealed class Target
    {
        internal readonly string TypeName;
        internal readonly string MethodName;
        internal readonly PrefixKind Kind;

        internal Target(string typeName, string methodName, PrefixKind kind)
        {
            TypeName = typeName;
            MethodName = methodName;
            Kind = kind;
        }
    }
}
