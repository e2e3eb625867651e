/*
 * Throwing item built on the vanilla beenade: releasing the use button after aiming spends one
 * grenade and launches it as a thrown smoke grenade entity.
 */
using OpenTK.Mathematics;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

// ReSharper disable once InconsistentNaming

namespace belvarex.Grenades;

public class ItemSmokeGrenade : ItemClosedBeenade
{
    public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
                                            BlockSelection blockSel, EntitySelection entitySel)
    {
        // A release with no aim in progress is ignored; otherwise the aim flag and aim animation
        // are cleared before deciding whether to throw.
        if (byEntity.Attributes.GetInt("aiming", 0) == 0) return;

        byEntity.Attributes.SetInt("aiming", 0);
        byEntity.StopAnimation("aim");

        // Releases shorter than 0.35 seconds cancel the throw and leave the grenade in the slot.
        if (secondsUsed < 0.35f) return;

        // One item leaves the slot before the entity is created and travels with it as the
        // projectile stack.
        var thrownStack = slot.TakeOut(1);
        slot.MarkDirty();

        // Find the throwing player for the sound call
        IPlayer byPlayer = null;
        if (byEntity is EntityPlayer player)
        {
            byPlayer = byEntity.World.PlayerByUid(player.PlayerUID);
        }

        byEntity.World.PlaySoundAt(new AssetLocation("sounds/player/throw"), byEntity, byPlayer, false, 8f, 1f);

        var entityType = byEntity.World.GetEntityType(new AssetLocation("belvarex", "thrownsmokegrenade"));
        if (entityType == null) return;

        var entity = byEntity.World.ClassRegistry.CreateEntity(entityType);
        // Only the firer, a zero damage value and the stack are filled in; the other projectile
        // fields keep their defaults.
        if (entity is IProjectile projectile)
        {
            projectile.FiredBy = byEntity;
            projectile.Damage = 0f;
            projectile.ProjectileStack = thrownStack;
        }

        EntityProjectileBase.SpawnProjectile(entity, byEntity,
            pitchOffset: 0.75,
            normalOffset: -0.20,
            yawOffset: 0.0,
            velocityModifier: 0.50,
            randomVelocityBrightness: 0.21,
            randomVelocityNormal: 0.25);

        byEntity.StartAnimation("throw");

        if (byEntity is EntityPlayer)
        {
            // Only players get the emptied slot refilled, using an item with this grenade's code.
            RefillSlotIfEmpty(slot, byEntity,
                (stack) => stack.Collectible.Code == this.Code); // Refill from hotbar if empty
        }
    }
}
