/*
 * On the server, once assets are loaded, removes the grid recipes matched by ShouldDisable from
 * the world's recipe list and logs each one and the total.
 */
using System.Linq;
        using Vintagestory.API.Common;
        using Vintagestory.API.Server;

namespace belvarex.DisableGridCrafting;

public class DisableGridCraftingModSystem : ModSystem
{
        public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;

        /// <summary>
        /// Orders this system after mod systems with a lower ExecuteOrder value.
        /// </summary>
        public override double ExecuteOrder() => 1.02;

        public override void AssetsLoaded(ICoreAPI api)
        {
                if (api is not ICoreServerAPI sapi) return;

                // Matches are copied to a list first so that removing them doesn't change the
                // collection being enumerated.
                var toRemove = api.World.GridRecipes.Where(r => ShouldDisable(r)).ToList();
                foreach (var r in toRemove)
                {
                        api.World.GridRecipes.Remove(r);
                        sapi.Logger.Notification("[DisableGridCrafting] Removed grid recipe: {0}", r.Name);
                }

                sapi.Logger.Event("[DisableGridCrafting] Disabled {0} grid recipes (twine/cloth, jewelry scrap)", toRemove.Count);
        }

        private static bool ShouldDisable(GridRecipe recipe)
        {
                // Null names or outputs become empty strings, which match no rule.
                string name = recipe.Name?.ToString() ?? "";
                string output = recipe.Output?.Code?.ToString() ?? "";

                // Tailor's Delight twine / fiber recipes
                if (name.Contains("tailorsdelight"))
                {
                        if (name.Contains("recipes/grid/twine")) return true;
                        // A Tailor's Delight linen recipe is removed only when its output code
                        // also contains linen.
                        if (name.Contains("recipes/grid/linen") && output.Contains("linen")) return true;
                }

                // Vanilla fallback
                if (name.StartsWith("game:") || name.Contains("game:recipes/grid"))
                {
                        // Example: a recipe whose name starts with game: and whose output is
                        // game:flaxtwine is removed; the same name with any other output is kept.
                        if (output == "game:flaxtwine" || output == "game:cloth-plain") return true;
                }

                // Jewelry scrap (canjewelry "can-default-jewelry-break")
                if (name.StartsWith("canjewelry:") && name.Contains("can-default-jewelry-break"))
                {
                        return true;
                }

                return false;
        }
}
