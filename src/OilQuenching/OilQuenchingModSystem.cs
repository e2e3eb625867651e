/*
 * A Harmony postfix on the barrel's cooling step drains the liquid in inventory slot 1 whenever
 * that liquid can cool the item being worked. A mod system applies the patch and removes it again
 * by category. The drain runs after each CoolNow call and scales with the elapsed time passed in.
 */
namespace belvarex.OilQuenching
{
    using HarmonyX = global::HarmonyLib.Harmony;
    using global::HarmonyLib;
    using global::Vintagestory.API.Common;
    using global::Vintagestory.API.Server;
    using global::Vintagestory.GameContent;

    /// <summary>
    /// Uses up the barrel's cooling liquid while a work item in it is cooled.
    /// </summary>
    [HarmonyPatch(typeof(BlockEntityBarrel), "CoolNow")]
    [HarmonyPatchCategory("OilQuenching")]
    public static class BarrelCoolNowPatch
    {
        /// <summary>
        /// Liquid consumed per second of cooling.
        /// </summary>
        private const float UnitsPerSecond = 50F;

        /// <summary>
        /// After <c>CoolNow</c>, draws the liquid in slot 1 down by the elapsed
        /// time, at least one unit, if that liquid is a cooling medium able to
        /// cool the work item. An emptied stack is cleared.
        /// </summary>
        private static void Postfix(BlockEntityBarrel __instance, ItemSlot slot,
            global::Vintagestory.API.MathTools.Vec3d pos, float dt, bool playSizzle)
        {
            ItemSlot liquid = __instance.Inventory[1];
            if (liquid.Empty)
            {
                return;
            }

            ICoolingMedium cooling = liquid.Itemstack.Collectible.GetCollectibleInterface<ICoolingMedium>();
            // Liquids without the cooling-medium interface, or ones that refuse this item at this
            // position, are left untouched.
            if (cooling == null || !cooling.CanCool(slot, pos))
            {
                return;
            }

            // Example: dt 0.05 s gives 2.5, truncated to 2 units. Dt 0.01 s gives 0, which is
            // raised to the minimum of 1 below.
            int units = (int)(dt * UnitsPerSecond);
            if (units <= 0)
            {
                units = 1;
            }

            liquid.Itemstack.StackSize -= units;
            if (liquid.Itemstack.StackSize <= 0)
            {
                // A stack at or below zero is removed instead of being left with a non-positive
                // size.
                liquid.Itemstack = null;
            }

            // Flags the slot as changed after either outcome, whether the stack was reduced or
            // cleared.
            liquid.MarkDirty();
        }
    }

    /// <summary>
    /// Quenching with oil: applies the barrel patch.
    /// </summary>
    public class OilQuenchingModSystem : ModSystem
    {
        private Harmony _harmony;

        /// <summary>The patch category; Dispose removes only these patches.</summary>
        private const string Category = "OilQuenching";

        public override void Start(ICoreAPI api)
        {
            _harmony = new HarmonyX("oilquenching");
            // Only patches tagged with the OilQuenching category are applied, matching exactly
            // what Dispose removes.
            _harmony.PatchCategory(Category);
        }

        public override void Dispose()
        {
            _harmony?.UnpatchCategory(Category);
            base.Dispose();
        }
    }
}
