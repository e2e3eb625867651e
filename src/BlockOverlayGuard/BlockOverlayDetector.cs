/*
 * Scans the client's loaded assemblies for the block-overlay cheat and returns one detection
 * record for each assembly that matches. Candidates yields the assemblies behind mod systems and
 * mod metadata first, then the rest of the AppDomain, and uses a set so each assembly is checked
 * only once. DetectAll tests each candidate against the name signal and the type-name signal, then
 * ReportedModId walks the mod list again to attach a modid. Each reflection read is wrapped, so a
 * failure is logged at debug level and counts as no match instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace belvarex.BlockOverlayGuard;

// Finds the block-overlay cheat on the client by either of two signals: the assembly carries the mod's own
// name, or its types carry at least two of the renderer / system class names the mod ships.
internal sealed class BlockOverlayDetection
{
    /// <summary>
    /// Immutable record of one match: Assembly is handed to the patcher, AssemblyName and ModId go
    /// into the log line and the report packet, and Signals appears only in the client log.
    /// </summary>
    internal readonly Assembly Assembly;
    internal readonly string AssemblyName;
    internal readonly string ModId;
    internal readonly string Signals;

    internal BlockOverlayDetection(Assembly assembly, string assemblyName, string modId, string signals)
    {
        Assembly = assembly;
        AssemblyName = assemblyName;
        ModId = modId;
        Signals = signals;
    }
}

/// <summary>
/// Holds only the logger, so each DetectAll call rescans from scratch.
/// </summary>
internal sealed class BlockOverlayDetector
{
    /// <summary>
    /// Compared case-insensitively, so an assembly named "blockoverlay" matches too.
    /// </summary>
    private const string KnownAssemblyName = "BlockOverlay";
    /// <summary>
    /// An assembly with only one of the listed type names is skipped unless its name matches; two
    /// or more count as a signal on their own.
    /// </summary>
    private const int MinTypeNameHits = 2;

    /// <summary>
    /// Matched against Type.Name exactly and case-sensitively, with the namespace ignored.
    /// </summary>
    private static readonly string[] KnownTypeNames = new string[]
    {
        "BlockOverlaySystem",
        "BlockOverlaySearchCacheSystem",
        "BlockOverlayConfigSystem",
        "BlockOverlayCommandSystem",
        "BlockOverlayEntityMeshCacheSystem",
        "BlockOverlayTextureCacheSystem",
        "GuiBlockOverlay",
        "BlockWireframeRenderer",
        "BlockLabelRenderer",
        "EntityWireframeRenderer",
        "EntityLabelRenderer"
    };

    private readonly ILogger _log;

    internal BlockOverlayDetector(ILogger log)
    {
        _log = log;
    }

    // Candidate assemblies: the ones backing a mod system first, then everything else loaded.
    // Best effort: an assembly we cannot inspect is simply not a candidate.
    internal List<BlockOverlayDetection> DetectAll(ICoreAPI api)
    {
        List<BlockOverlayDetection> found = new List<BlockOverlayDetection>(1);
        foreach (Assembly assembly in Candidates(api))
        {
            // Dynamic assemblies are never inspected.
            if (assembly.IsDynamic) continue;
            // This mod's own assembly is never a candidate, so the guard cannot flag or patch
            // itself.
            if (assembly == typeof(BlockOverlayDetector).Assembly) continue;

            string simpleName = SimpleName(assembly);
            bool nameHit = string.Equals(simpleName, KnownAssemblyName, StringComparison.OrdinalIgnoreCase);
            List<string> typeHits = TypeNameHits(assembly);
            // An assembly named BlockOverlay with no type hits passes on its name. One carrying
            // GuiBlockOverlay and BlockLabelRenderer passes on types. One carrying only
            // GuiBlockOverlay is skipped.
            if (!nameHit && typeHits.Count < MinTypeNameHits) continue;

            List<string> parts = new List<string>(2);
            if (nameHit) parts.Add("assembly-name=" + simpleName);
            // Signals then reads, for example, "assembly-name=BlockOverlay;
            // type-names=BlockOverlaySystem/GuiBlockOverlay".
            if (typeHits.Count >= MinTypeNameHits) parts.Add("type-names=" + string.Join("/", typeHits));
            found.Add(new BlockOverlayDetection(assembly, simpleName, ReportedModId(api, assembly), string.Join("; ", parts)));
        }
        return found;
    }

    private IEnumerable<Assembly> Candidates(ICoreAPI api)
    {
        // Candidates is a lazy iterator driven by DetectAll's loop; seen makes sure an assembly
        // with several systems, or one reached again through the AppDomain, is yielded once.
        HashSet<Assembly> seen = new HashSet<Assembly>();
        IModLoader? loader = api.ModLoader;
        if (loader != null)
        {
            foreach (Mod? mod in loader.Mods)
            {
                if (mod == null) continue;
                if (mod.Systems != null)
                {
                    foreach (ModSystem? system in mod.Systems)
                    {
                        if (system == null) continue;
                        Assembly assembly = system.GetType().Assembly;
                        if (assembly != null && seen.Add(assembly)) yield return assembly;
                    }
                }

                Assembly? modAssembly = ModAssembly(mod);
                if (modAssembly != null && seen.Add(modAssembly)) yield return modAssembly;
            }
        }

        // The AppDomain pass picks up assemblies that no loaded mod system or mod entry points to.
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (assembly != null && seen.Add(assembly)) yield return assembly;
        }
    }

    // Best effort: reads a public instance property named Assembly if the host's Mod type carries one.
    private Assembly? ModAssembly(Mod mod)
    {
        try
        {
            PropertyInfo? property = mod.GetType().GetProperty("Assembly", BindingFlags.Instance | BindingFlags.Public);
            // The property is used only when it exists and is typed exactly as Assembly; otherwise
            // the mod has no assembly here and only its systems are considered.
            if (property == null || property.PropertyType != typeof(Assembly)) return null;
            return property.GetValue(mod, null) as Assembly;
        }
        catch (Exception ex)
        {
            _log.Debug("[belvarex] BlockOverlay guard: cannot read Assembly of mod {0}: {1}", mod.Info?.ModID, ex.Message);
            return null;
        }
    }

    private string ReportedModId(ICoreAPI api, Assembly assembly)
    {
        IModLoader? loader = api.ModLoader;
        // "?" stands for an owner that cannot be determined; the same value is used when no mod
        // matches.
        if (loader == null) return "?";
        foreach (Mod? mod in loader.Mods)
        {
            if (mod == null) continue;
            // The first mod in load order that owns the assembly, through its Assembly property or
            // through one of its systems, supplies the modid.
            if (ModAssembly(mod) == assembly) return OrUnknown(mod.Info?.ModID);
            if (mod.Systems == null) continue;
            foreach (ModSystem? system in mod.Systems)
            {
                if (system != null && system.GetType().Assembly == assembly)
                {
                    return OrUnknown(mod.Info?.ModID);
                }
            }
        }
        return "?";
    }

    private static string OrUnknown(string? value) => string.IsNullOrEmpty(value) ? "?" : value;

    private string SimpleName(Assembly assembly)
    {
        try
        {
            AssemblyName name = assembly.GetName();
            // A null name becomes "", which never equals the known name, so only the type signal
            // can match such an assembly.
            return name.Name ?? "";
        }
        catch (Exception ex)
        {
            _log.Debug("[belvarex] BlockOverlay guard: cannot read the name of an assembly: {0}", ex.Message);
            return "";
        }
    }

    private List<string> TypeNameHits(Assembly assembly)
    {
        // A set of simple names, so duplicates across namespaces or nested types count once.
        HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
        foreach (Type type in SafeTypes(assembly))
        {
            if (type != null && type.Name != null) names.Add(type.Name);
        }

        List<string> hits = new List<string>(KnownTypeNames.Length);
        foreach (string known in KnownTypeNames)
        {
            // Hits come back in KnownTypeNames order, whatever order the assembly lists its types
            // in.
            if (names.Contains(known)) hits.Add(known);
        }
        return hits;
    }

    private IEnumerable<Type> SafeTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            _log.Debug("[belvarex] BlockOverlay guard: partial type load in {0}: {1}", SimpleName(assembly), ex.Message);
            // On a partial load, the types that did load are kept and the null entries for failed
            // ones are dropped.
            List<Type> partial = new List<Type>(ex.Types.Length);
            foreach (Type? type in ex.Types)
            {
                if (type != null) partial.Add(type);
            }
            return partial;
        }
        catch (Exception ex)
        {
            _log.Debug("[belvarex] BlockOverlay guard: cannot read types of {0}: {1}", SimpleName(assembly), ex.Message);
            // An unreadable assembly yields no types and therefore zero type hits.
            return Array.Empty<Type>();
        }
    }
}
