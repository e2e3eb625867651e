/*
 * Thrown smoke grenade entity that flies as a projectile, then becomes a timed smoke source on the
 * server once it collides with something. Every tick it forces a fixed flat orientation on both
 * sides. On the server, the first collision sets the smoking flag, starts the 15-second countdown
 * and emits one burst. After that, puffs are emitted at intervals until the countdown runs out and
 * the entity dies. The smoking flag and the smoke time left are carried in the entity's byte
 * serialization.
 */
using System;
using System.IO;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

// ReSharper disable InconsistentNaming

namespace belvarex.Grenades;

public class EntityThrownSmokeGrenade : Entity, IProjectile
{
    private bool _isSmoking;
    private float _smokeTimeRemaining;
    private float _particleTimer;
    private const float SmokeDuration = 15f; // 15 seconds of smoke
    private const float ParticleInterval = 0.3f; // Spawn particles every 0.3s

    public void SetFromConfig(IProjectileJsonConfig config)
    {
    }

    #region IProjectile Explicit Implementation

    /// <summary>
    /// The explicit interface members are plain stored properties, so throwing code can set them;
    /// this class itself never reads them.
    /// </summary>
    Entity IProjectile.FiredBy { get; set; }
    float IProjectile.Damage { get; set; }
    int IProjectile.DamageTier { get; set; }
    EnumDamageType IProjectile.DamageType { get; set; }
    bool IProjectile.IgnoreInvFrames { get; set; }
    ItemStack IProjectile.ProjectileStack { get; set; }
    ItemStack IProjectile.WeaponStack { get; set; }
    float IProjectile.DropOnImpactChance { get; set; }
    bool IProjectile.DamageStackOnImpact { get; set; }
    bool IProjectile.Collectible { get; set; }
    bool IProjectile.EntityHit => false;
    float IProjectile.Weight { get; set; }
    bool IProjectile.Stuck { get; set; }
    void IProjectile.PreInitialize() { }

    #endregion

    /// <summary>
    /// The grenade cannot be interacted with or picked up, in flight or while smoking.
    /// </summary>
    public override bool IsInteractable => false;

    public override bool CanCollect(Entity byEntity) => false;

    // Main tick — handles both flying and smoking phase
    public override void OnGameTick(float dt)
    {
        base.OnGameTick(dt);

        if (ShouldDespawn) return;

        // Keep grenade horizontal while in the air
        SidedPos.Pitch = MathF.PI / 2f; // 90 degrees up — flat grenade (handle points straight up)
        SidedPos.Roll = 0;
        SidedPos.Yaw = MathF.PI / 2f; // Same 90 degrees — no left-right spin

        // Phase 1: Start smoking when land on ground
        if (!_isSmoking && Collided && World.Side == EnumAppSide.Server)
        {
            StartSmoking();
        }

        // Phase 2: Active smoking on ground
        if (!_isSmoking || World.Side != EnumAppSide.Server) return;
        _smokeTimeRemaining -= dt;

        // With a dt of 0.05 the 15-second countdown lasts about 300 ticks; the entity dies on the
        // tick the countdown reaches zero, without a final puff.
        if (_smokeTimeRemaining <= 0)
        {
            Die(EnumDespawnReason.Death);
            return;
        }

        _particleTimer += dt;
        if (!(_particleTimer >= ParticleInterval)) return;
        // The timer is reset to zero rather than reduced by the interval, so leftover time is
        // dropped: with a dt of 0.25 it reads 0.25 and then 0.5, emitting every second tick, that
        // is every 0.5 s instead of 0.3.
        _particleTimer = 0;
        SpawnSmokeParticles();
    }

    private void StartSmoking()
    {
        // This guard makes repeated calls harmless; only the first call sets the countdown and
        // emits the burst.
        if (_isSmoking) return;

        _isSmoking = true;
        _smokeTimeRemaining = SmokeDuration;

        // Initial puff on impact
        SpawnInitialBurst();
    }

    private void SpawnInitialBurst()
    {
        // The burst gives 10 to 20 particles in a 0.6 by 0.3 by 0.6 box just above the grenade,
        // flung outward at up to 5 in each horizontal direction, and they shrink and fade to
        // transparent over 2 seconds.
        var initialSmoke = new SimpleParticleProperties
        {
            MinQuantity = 10,
            AddQuantity = 10,
            Color = ColorUtil.ToRgba(200, 215, 215, 215), // HIGH Opacity Whiteish
            MinPos = Pos.XYZ.Clone().Add(-0.3, 0.1, -0.3),
            AddPos = new Vec3d(0.6, 0.3, 0.6),
            MinVelocity = new Vec3f(-5f, -0.5f, -5f),
            AddVelocity = new Vec3f(10f, 2.5f, 10f),
            LifeLength = 2f,
            GravityEffect = 0.12f,
            MinSize = 3f,
            MaxSize = 3f,
            ParticleModel = EnumParticleModel.Quad,
            SelfPropelled = false, // NOT self-propelled
            WithTerrainCollision = false,
            OpacityEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, -255),
            ShouldSwimOnLiquid = true,
            SizeEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, -2),
        };

        World.SpawnParticles(initialSmoke);
    }

    private void SpawnSmokeParticles()
    {
        // Each puff gives 12 to 16 particles over a 3 by 1 by 3 box centred on the grenade and
        // starting 0.1 above it, drifting up to 1.1 sideways and up to 2.15 upward; they collide
        // with terrain and last 3 seconds.
        var smokeParticles = new SimpleParticleProperties
        {
            MinQuantity = 12, // Denser smoke puffs
            AddQuantity = 4,
            Color = ColorUtil.ToRgba(200, 205, 205, 205), // HIGH Opacity smokey puffs
            MinPos = Pos.XYZ.Clone().Add(-1.5, 0.1, -1.5),
            AddPos = new Vec3d(3.0, 1, 3.0),
            MinVelocity = new Vec3f(-1.1f, -0.05f, -1.1f),
            AddVelocity = new Vec3f(2.2f, 2.2f, 2.2f),
            LifeLength = 3f,
            GravityEffect = 0.03f,
            MinSize = 2f,
            MaxSize = 4.5f,
            ParticleModel = EnumParticleModel.Quad,
            SelfPropelled = false, // NOT self-propelled
            WithTerrainCollision = true,
            Async = true,
            Bounciness = 0.1f,
            OpacityEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, -225),
            ShouldSwimOnLiquid = true,
            SizeEvolve = new EvolvingNatFloat(EnumTransformFunction.SMOOTHSTEP, -2)
        };

        World.SpawnParticles(smokeParticles);
    }

    // Persist smoke state on save/load or client sync
    public override void ToBytes(BinaryWriter writer, bool forClient)
    {
        // The flag and the time left are written after the base data and read back at the same
        // position in FromBytes; the two must keep the same order or the stream misaligns.
        base.ToBytes(writer, forClient);
        writer.Write(_isSmoking);
        writer.Write(_smokeTimeRemaining);
    }

    public override void FromBytes(BinaryReader reader, bool fromServer)
    {
        base.FromBytes(reader, fromServer);
        _isSmoking = reader.ReadBoolean();
        _smokeTimeRemaining = reader.ReadSingle();
    }
}
