// Game stand-in: the game's own content classes the mods use (entity behaviours, blocks).
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    public class EntityBehaviorHunger(Entity entity) : EntityBehavior(entity)
    {
        private ITreeAttribute Tree => entity.WatchedAttributes.GetOrAddTreeAttribute("hunger");
        /// <summary>
        /// This stub has no tick, so saturation only changes when something sets it; the game's
        /// hunger behaviour lowers it over time.
        /// </summary>
        public float Saturation { get => Tree.GetFloat("currentsaturation", 1500); set { Tree.SetFloat("currentsaturation", value); entity.WatchedAttributes.MarkPathDirty("hunger"); } }
        public float MaxSaturation { get => Tree.GetFloat("maxsaturation", 1500); set { Tree.SetFloat("maxsaturation", value); entity.WatchedAttributes.MarkPathDirty("hunger"); } }
        public override string PropertyName() => "hunger";
    }

    public class EntityBehaviorHealth(Entity entity) : EntityBehavior(entity)
    {
        private ITreeAttribute Tree => entity.WatchedAttributes.GetOrAddTreeAttribute("health");
        public float Health { get => Tree.GetFloat("currenthealth", 15); set { Tree.SetFloat("currenthealth", value); entity.WatchedAttributes.MarkPathDirty("health"); } }
        public float BaseMaxHealth { get => Tree.GetFloat("basemaxhealth", 15); set { Tree.SetFloat("basemaxhealth", value); MarkDirty(); } }
        public float MaxHealth { get => Tree.GetFloat("maxhealth", 15); set { Tree.SetFloat("maxhealth", value); entity.WatchedAttributes.MarkPathDirty("health"); } }
        /// <summary>Max health follows the base value (no modifiers are held here); health is clamped down to it.</summary>
        public void MarkDirty()
        {
            MaxHealth = BaseMaxHealth;
            if (Health > MaxHealth) Health = MaxHealth;
        }
        public override string PropertyName() => "health";

        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            if (damageSource.Type == EnumDamageType.Heal) { Health = Math.Min(MaxHealth, Health + damage); return; }
            Health -= damage;
            if (Health <= 0) { Health = 0; entity.Die(EnumDespawnReason.Death, damageSource); }
        }
    }

    public class BlockBloomery : Block { }
}

namespace Vintagestory.GameContent
{
    /// <summary>Clothing: right-clicking with it in hand puts it on (into the first free character slot).</summary>
    public class ItemWearable : Item
    {
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling)
        {
            if (byEntity is not EntityPlayer player || player.Player == null) return;
            // Any empty character slot is taken; the game's ItemWearable picks the slot that
            // matches the clothing's dress type.
            var free = player.Player.InventoryManager.GetOwnInventory(GlobalConstants.characterInvClassName)?.FirstOrDefault(s => s.Empty);
            if (free == null) return;
            handHandling = EnumHandHandling.PreventDefault;
            if (byEntity.World.Side != EnumAppSide.Server) return;
            free.Itemstack = slot.TakeOut(1);
            free.MarkDirty();
            slot.MarkDirty();
        }
    }
}
