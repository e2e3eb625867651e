/*
 * Slows a player's walking while they carry or swing the ram. Each tick the "heavy_fatigue"
 * attribute, which ItemRam sets to 0.5 on attack start and while breaking blocks, decays toward
 * zero. Ram items in the backpack add 0.1 each. The sum is capped, then applied as a negative
 * "walkspeed" modifier under one fixed key, or removed when it reaches zero.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using HarmonyLib;
using System.Collections.Generic;
using System.IO;
using Vintagestory.API.Client;

namespace belvarex.SiegesRam;

public class EntityBehaviorHeavy : EntityBehavior
{
    private const string ItemCode = "siegesram";
    private float _recoverySpeed = 0.6f;
    private const float PenaltyPerItem = 0.1f;

    public EntityBehaviorHeavy(Entity entity) : base(entity) { }

    public override string PropertyName() => "heavyweightlogic";

    public override void OnGameTick(float dt)
    {
        if (entity is not EntityPlayer byPlayer) return;

        float fatigue = entity.Attributes.GetFloat("heavy_fatigue");

        if (fatigue > 0f)
        {
            // Decay is proportional to the current value, so it slows as it shrinks; e.g. 0.5 with
            // dt 0.05 loses 0.5 × 0.6 × 0.05 = 0.015 and becomes 0.485.
            fatigue -= fatigue * _recoverySpeed * dt;
            // Without this snap the value would only approach zero and never reach it, so the
            // slowdown modifier would never be removed.
            if (fatigue < 0.005f) fatigue = 0f;
            entity.Attributes.SetFloat("heavy_fatigue", fatigue);
        }

        float backpackPenalty = 0f;
        var backpackInv = byPlayer.Player?.InventoryManager?.GetOwnInventory("backpack");
        if (backpackInv != null)
        {
            int itemCount = 0;
            foreach (var slot in backpackInv)
            {
                // This is a substring match on the code path, and each matching slot counts its
                // whole stack size.
                if (!slot.Empty && slot.Itemstack.Collectible.Code.Path.Contains(ItemCode))
                {
                    itemCount += slot.StackSize;
                }
            }
            backpackPenalty = itemCount * PenaltyPerItem;
        }

        float totalPenalty = fatigue + backpackPenalty;
        // The combined penalty is capped at 0.75; e.g. fatigue 0.5 plus three rams (0.3) gives
        // 0.8, which is clamped to 0.75.
        if (totalPenalty > 0.75f) totalPenalty = 0.75f;

        if (totalPenalty > 0f)
        {
            entity.Stats.Set("walkspeed", "heavy_mod_slow", -totalPenalty, true);
        }
        else
        {
            entity.Stats.Remove("walkspeed", "heavy_mod_slow");
        }
    }
}
