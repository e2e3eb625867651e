/*
 * Ram item that drives its carrier's fatigue and scales its own wear by the height of what it
 * breaks. Starting an attack and every block-breaking tick reset "heavy_fatigue" to 0.5, which
 * EntityBehaviorHeavy then decays into a walk slowdown. When a block is broken, the durability
 * cost comes from RamWear.PerHit. That call is given the item's code path and the height that
 * DoorMetrics.TryGet reports for the broken position.
 */
using System;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace belvarex.SiegesRam;

public class ItemRam : Item
{
    private DateTimeOffset _lastParticleSpawn;

    public override void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandHandling handling)
    {
        byEntity.Attributes.SetFloat("heavy_fatigue", 0.5f);

        base.OnHeldAttackStart(slot, byEntity, blockSel, entitySel, ref handling);
    }

    public override bool OnHeldAttackStep(float secondsPassed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
    {
        return base.OnHeldAttackStep(secondsPassed, slot, byEntity, blockSel, entitySel);
    }
    
    public override bool OnBlockBrokenWith(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, BlockSelection blockSel, float dropQuantityMultiplier = 1)
    {
        // The cost depends on both item and target; e.g. a bronze ram breaking a gate three high
        // loses 10 durability, while every other case loses 1.
        DamageItem(world, byEntity, itemslot, GetDurabilityDamage(world, itemslot, blockSel));
        
        return base.OnBlockBrokenWith(world, byEntity, itemslot, blockSel, dropQuantityMultiplier);
    }

    private static int GetDurabilityDamage(IWorldAccessor world, ItemSlot itemslot, BlockSelection blockSel)
    {
        int gateHeight = 0;

        if (blockSel != null)
        {
            DoorMetrics.TryGet(world, blockSel.Position, out gateHeight, out _, out _);
        }

        // A missing stack or code yields an empty path, which never contains "bronze" and so costs
        // the base 1.
        return RamWear.PerHit(itemslot?.Itemstack?.Collectible?.Code?.Path ?? "", gateHeight);
    }

    public override float OnBlockBreaking(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter)
    {
        player.Entity.Attributes.SetFloat("heavy_fatigue", 0.5f);
        
        return base.OnBlockBreaking(player, blockSel, itemslot, remainingResistance, dt, counter);
    }
}
