// Game stand-in: the game's own classes, registered before any mod starts.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.Common;

[assembly: ModInfo("Game", "game")]

namespace Vintagestory.GameContent
{
    public static class GameContentRegistry
    {
        /// <summary>
        /// The game registers many more classes than this; this stub registers only the listed
        /// codes, and because it sets each dictionary entry by indexer, a code already present is
        /// overwritten rather than rejected.
        /// </summary>
        public static void Register(ClassRegistryImpl reg)
        {
            reg.EntityBehaviors["health"] = typeof(EntityBehaviorHealth);
            reg.EntityBehaviors["hunger"] = typeof(EntityBehaviorHunger);
            reg.Entities["EntityPlayer"] = typeof(EntityPlayer);
            reg.BlockClassToTypeMapping["BlockBloomery"] = typeof(BlockBloomery);
            reg.ItemClassToTypeMapping["ItemWearable"] = typeof(ItemWearable);
            reg.EntityBehaviors["passivephysics"] = typeof(EntityBehaviorPassivePhysics);
            reg.BlockBehaviors["Door"] = typeof(BlockBehaviorDoor);
            reg.BlockEntityBehaviorTypes["Door"] = typeof(BEBehaviorDoor);
            reg.BlockEntityClasses["Generic"] = typeof(BlockEntityGeneric);
            reg.CollectibleBehaviors["AnimationAuthoritative"] = typeof(CollectibleBehaviorAnimationAuthoritative);
            reg.ItemClassToTypeMapping["ItemClosedBeenade"] = typeof(ItemClosedBeenade);
            reg.BlockEntityBehaviorTypes["Animatable"] = typeof(BEBehaviorAnimatable);
            reg.ItemClassToTypeMapping["ItemTemporalGear"] = typeof(ItemTemporalGear);
            reg.ItemClassToTypeMapping["ItemCoolingLiquid"] = typeof(ItemCoolingLiquid);
            reg.ItemClassToTypeMapping["ItemChisel"] = typeof(ItemChisel);
            reg.BlockClassToTypeMapping["BlockForge"] = typeof(BlockForge);
            reg.BlockClassToTypeMapping["BlockBarrel"] = typeof(BlockBarrel);
            reg.BlockClassToTypeMapping["BlockMicroBlock"] = typeof(BlockMicroBlock);
            reg.BlockEntityClasses["Barrel"] = typeof(BlockEntityBarrel);
            reg.BlockEntityClasses["MicroBlock"] = typeof(BlockEntityMicroBlock);
        }
    }
}
