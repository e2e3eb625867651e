/*
 * Registers the bundled font faces with FontRegistry under their family and weight, from one
 * shared table. Inside the game they are loaded through the asset system; a standalone process
 * reads them from a directory. Either way a face whose file cannot be loaded is skipped, and the
 * others still register.
 */
using System.IO;
using Gui.Rendering;
using Gui.Rendering.Text;
using SkiaSharp;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace belvarex.ShipWidgets.Atlas;

/// <summary>Loads the Atlas fonts and registers them as separate weight faces;
/// see <see cref="AtlasFonts.Faces"/> for the weight assignments.</summary>
public static class AtlasFonts
{
    /// <summary>(filename, family, weight) entries: EB Garamond in regular, semibold and bold,
    /// and Crimson Pro in regular and semibold.</summary>
    public static readonly (string Filename, string Family, FontWeight Weight)[] Faces =
    {
        ("ebgaramond-regular.ttf",  "EB Garamond", FontWeight.Regular),
        ("ebgaramond-semibold.ttf", "EB Garamond", FontWeight.SemiBold),
        ("ebgaramond-bold.ttf",     "EB Garamond", FontWeight.Bold),
        ("crimsonpro-regular.ttf",  "Crimson Pro", FontWeight.Regular),
        ("crimsonpro-semibold.ttf", "Crimson Pro", FontWeight.SemiBold),
    };

    /// <summary>Registers all bundled Atlas font faces through Vintage Story's asset pipeline.</summary>
    /// <param name="api">Client API used to register belvarex's asset origin and load font files.</param>
    public static void RegisterFromClientApi(ICoreClientAPI api)
    {
        // Add the mod's fonts folder as an asset origin so the font files resolve
        // under the belvarex domain.
        api.Assets.AddModOrigin("belvarex", "fonts");
        // The reload lets the newly added origin be scanned before any font file is requested from
        // the belvarex domain.
        api.Assets.Reload(new AssetLocation("belvarex", "fonts"));
        var loader = new SkiaAssetLoader(api);
        foreach (var (filename, family, weight) in Faces)
        {
            // Asset paths are relative to the belvarex domain, matching the origin added above.
            var tf = loader.LoadFont("belvarex", $"fonts/{filename}");
            // A face that fails to load is skipped silently, so text asking for its weight gets
            // whatever FontRegistry offers instead.
            if (tf == null) continue;
            FontRegistry.RegisterCustomFont(family, weight, tf);
        }
    }

    /// <summary>Registers local TTF faces for standalone process.</summary>
    /// <param name="fontsDir">Directory containing the bundled Atlas font files.</param>
    public static void RegisterFromDirectory(string fontsDir)
    {
        foreach (var (filename, family, weight) in Faces)
        {
            var path = Path.Combine(fontsDir, filename);
            // The existence check avoids calling SKTypeface.FromFile on a path that is known to be
            // missing.
            var tf = File.Exists(path) ? SKTypeface.FromFile(path) : null;
            if (tf != null) FontRegistry.RegisterCustomFont(family, weight, tf);
        }
    }
}
