/*
 * Makes a micro block's majority material always the first entry of its block-id array, replacing
 * what the game computed. The mod system applies only the patches tagged with its category on
 * Start and removes them on Dispose.
 */
using HarmonyLib;
using Vintagestory.API.Common;

namespace belvarex.MicroBlockMajorityMaterialFix;

public class MicroBlockMajorityMaterialFix : ModSystem
{
    private Harmony _harmony;
    
    public const string Category = nameof(MicroBlockMajorityMaterialFix);
    
    public override void Start(ICoreAPI api)
    {
        // The Harmony instance is keyed by this mod's id.
        _harmony = new Harmony(Mod.Info.ModID);
        _harmony.PatchCategory(Category);
    }

    public override void Dispose()
    {
        _harmony.UnpatchCategory(Category);
    }
}

[HarmonyPatchCategory(nameof(MicroBlockMajorityMaterialFix))]
public static class Patch
{
    [HarmonyPatch(typeof(Vintagestory.GameContent.BlockEntityMicroBlock), nameof(Vintagestory.GameContent.BlockEntityMicroBlock.getMajorityMaterial))]
    [HarmonyPostfix]
    public static void Postfix(int[] blockIds, ref int __result)
    {
        if (blockIds == null || blockIds.Length == 0) return;
        
        // A null or empty array leaves the game's own result in place.
        __result = blockIds[0];
    }
}
