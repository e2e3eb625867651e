/*
 * Replaces the default attack handling for a ram-like tool. While the player keeps breaking a
 * block, it follows the hit animation's frame and, once per animation loop, plays a strike sound
 * and subtracts block resistance in one chunk. Per-swing state lives in the player entity's
 * attributes (last frame, accumulated time, and two done-flags); it is reset when counter is 0 and
 * re-armed whenever the frame number drops. Damage is mining speed times all time accumulated
 * since the previous hit, so overall progress matches continuous mining but lands at the hit
 * frame.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace belvarex.SiegesRam;

/// <summary>
/// Variant of CollectibleBehaviorAnimationAuthoritative that plays the strike sound and applies mining damage
/// once per animation loop.
/// </summary>
public class CollectibleBehaviorAnimationAuthoritativeCustom : CollectibleBehavior
{
    protected AssetLocation StrikeSound;
    public CollectibleBehaviorAnimationAuthoritativeCustom(CollectibleObject collectibleObject) : base(collectibleObject) { }

    public override void Initialize(JsonObject properties)
    {
        base.Initialize(properties);
        // Reads strikeSound from the behavior's JSON, falling back to sounds/player/strike, and
        // resolves it in the item's own domain when no domain is given.
        StrikeSound = AssetLocation.Create(properties["strikeSound"].AsString("sounds/player/strike"), collObj.Code.Domain);
    }

    public override float OnBlockBreaking(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter, ref EnumHandling handled)
    {
        EntityPlayer entityplayer = player.Entity;
        string anim = collObj.GetHeldTpHitAnimation(itemslot, entityplayer);

        // Start the animation once
        if (counter == 0)
        {
            if (!entityplayer.AnimManager.IsAnimationActive(anim))
            {
                entityplayer.AnimManager.StartAnimation(anim);
            }

            // Starting the last frame at -1 means the first real frame can never look like a
            // wraparound.
            entityplayer.Attributes.SetFloat("ramLastFrame", -1f);
            entityplayer.Attributes.SetFloat("ramAccumDt", 0f);
            entityplayer.Attributes.SetInt("ramHitDone", 0);
            entityplayer.Attributes.SetInt("ramSoundDone", 0);
        }

        // Time is summed on every call, including calls before the hit frame, and is paid out all
        // at once at the hit.
        float accumDt = entityplayer.Attributes.GetFloat("ramAccumDt", 0f) + dt;
        entityplayer.Attributes.SetFloat("ramAccumDt", accumDt);

        // Set before any early return, so other handlers are skipped even while the animation has
        // not started.
        handled = EnumHandling.PreventSubsequent;
        RunningAnimation animationState = entityplayer.AnimManager.GetAnimationState(anim);
        if (animationState == null)
        {
            // No running animation yet: resistance is unchanged, while time keeps accumulating.
            return remainingResistance;
        }

        float currentFrame = animationState.CurrentFrame;

        // Animation has looped
        float lastFrame = entityplayer.Attributes.GetFloat("ramLastFrame", -1f);
        // Example: frame 28 followed by frame 2 means a new loop, so both the sound flag and the
        // hit flag re-arm.
        if (currentFrame < lastFrame)
        {
            entityplayer.Attributes.SetInt("ramHitDone", 0);
            entityplayer.Attributes.SetInt("ramSoundDone", 0);
        }
        entityplayer.Attributes.SetFloat("ramLastFrame", currentFrame);


        // The sound and hit frames come from the stock behavior's static helpers for this player
        // and animation.
        float soundAtFrame = CollectibleBehaviorAnimationAuthoritative.getSoundAtFrame(entityplayer, anim);
        float hitAtFrame = CollectibleBehaviorAnimationAuthoritative.getHitDamageAtFrame(entityplayer, anim);

        if (entityplayer.Attributes.GetInt("ramSoundDone", 0) == 0 && currentFrame >= soundAtFrame)
        {
            entityplayer.Attributes.SetInt("ramSoundDone", 1);
            PlayStrikeSound(entityplayer);
        }

        if (entityplayer.Attributes.GetInt("ramHitDone", 0) == 0 && currentFrame >= hitAtFrame)
        {
            entityplayer.Attributes.SetInt("ramHitDone", 1);
            // Example: a hit after 0.9 s of accumulated time with mining speed 4 removes 3.6
            // resistance, and accumulation restarts at 0.
            float dmgDt = accumDt;
            entityplayer.Attributes.SetFloat("ramAccumDt", 0f);

            IWorldAccessor world = entityplayer.World;

            if (world.Side == EnumAppSide.Client)
            {
                (world as IClientWorldAccessor)?.AddCameraShake(0.25f);
            }

            Block block = world.BlockAccessor.GetBlock(blockSel.Position);
            float digspeed = collObj.GetMiningSpeed(itemslot.Itemstack, blockSel, block, player);
            return remainingResistance - digspeed * dmgDt;
        }

        return remainingResistance;
    }

    /// <summary>
    /// Stops the held hit animation when the attack ends. The tracking attributes stay as they are
    /// until the next call with counter 0 resets them.
    /// </summary>
    public override void OnHeldAttackStop(float secondsPassed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSelection, EntitySelection entitySel, ref EnumHandling handling)
    {
        string anim = collObj.GetHeldTpHitAnimation(slot, byEntity);
        byEntity.AnimManager.StopAnimation(anim);

        handling = EnumHandling.Handled;
    }
    protected virtual void PlayStrikeSound(EntityAgent byEntity)
    {
        IPlayer player = (byEntity as EntityPlayer).Player;
        // Without an IPlayer bound to the entity, no sound plays.
        if (player == null) return;
        
        // Custom player strike
        player.Entity.World.PlaySoundAt(StrikeSound, player.Entity, player, (float)(1.5 + byEntity.World.Rand.NextDouble() * 0.2f), 32f, 0.35f);

    }
}
