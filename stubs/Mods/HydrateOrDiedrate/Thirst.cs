// Stand-in of the HydrateOrDiedrate mod: players get a thirst behaviour with a current and a maximum value.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

[assembly: ModInfo("HydrateOrDiedrate", "hydrateordiedrate")]

namespace HydrateOrDiedrate
{
    /// <summary>
    /// Thirst changes only when it is set in this stub, unlike HydrateOrDiedrate, where it drains
    /// over game time.
    /// </summary>
    public class EntityBehaviorThirst(Entity entity) : EntityBehavior(entity)
    {
        private ITreeAttribute Tree => entity.WatchedAttributes.GetOrAddTreeAttribute("thirst");
        public float CurrentThirst { get => Tree.GetFloat("currentThirst", 1500); set { Tree.SetFloat("currentThirst", value); entity.WatchedAttributes.MarkPathDirty("thirst"); } }
        public float MaxThirst { get => Tree.GetFloat("maxThirst", 1500); set { Tree.SetFloat("maxThirst", value); entity.WatchedAttributes.MarkPathDirty("thirst"); } }
        public override string PropertyName() => "thirst";
    }

    public class HydrateOrDiedrateModSystem : ModSystem
    {
        public override void Start(ICoreAPI api) => api.RegisterEntityBehaviorClass("thirst", typeof(EntityBehaviorThirst));
    }
}
