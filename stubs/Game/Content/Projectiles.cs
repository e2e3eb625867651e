// Game stand-in: thrown things (the projectile contract, the beenade, the projectile launch) and passive physics.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public interface IProjectileJsonConfig { }

    public interface IProjectile
    {
        Entity FiredBy { get; set; }
        float Damage { get; set; }
        int DamageTier { get; set; }
        EnumDamageType DamageType { get; set; }
        bool IgnoreInvFrames { get; set; }
        ItemStack ProjectileStack { get; set; }
        ItemStack WeaponStack { get; set; }
        float DropOnImpactChance { get; set; }
        bool DamageStackOnImpact { get; set; }
        bool Collectible { get; set; }
        bool EntityHit { get; }
        float Weight { get; set; }
        bool Stuck { get; set; }
        void PreInitialize();
        void SetFromConfig(IProjectileJsonConfig config);
    }
}

namespace Vintagestory.GameContent
{
    /// <summary>The beenade: right mouse down starts aiming.</summary>
    public class ItemClosedBeenade : Item
    {
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            byEntity.Attributes.SetInt("aiming", 1);
            byEntity.StartAnimation("aim");
            handling = EnumHandHandling.PreventDefault;
        }

        /// <summary>
        /// Holding always continues, and with no OnHeldInteractStop here, letting go never throws;
        /// the game's beenade spawns its thrown entity on release.
        /// </summary>
        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) => true;
    }

    public class EntityProjectileBase : Entity
    {
        /// <summary>Launches a projectile from the thrower's eyes in the direction it looks, pitched up by pitchOffset (radians).</summary>
        public static void SpawnProjectile(Entity projectile, EntityAgent byEntity, double pitchOffset, double normalOffset, double yawOffset, double velocityModifier, double randomVelocityBrightness, double randomVelocityNormal)
        {
            var from = byEntity.SidedPos;
            var rand = byEntity.World.Rand;
            double yaw = from.Yaw + yawOffset, pitch = from.Pitch + pitchOffset;
            var dir = new Vec3d(-Math.Sin(yaw) * Math.Cos(pitch), Math.Sin(pitch), -Math.Cos(yaw) * Math.Cos(pitch));
            double speed = velocityModifier * 20 * (1 + (rand.NextDouble() - 0.5) * randomVelocityBrightness);
            projectile.SetPos(from.X - Math.Cos(yaw) * normalOffset, from.Y + 1.5, from.Z + Math.Sin(yaw) * normalOffset);
            projectile.ServerPos.Motion = dir.Mul(speed).Add((rand.NextDouble() - 0.5) * randomVelocityNormal, 0, (rand.NextDouble() - 0.5) * randomVelocityNormal);
            projectile.Pos.Motion = projectile.ServerPos.Motion.Clone();
            byEntity.World.SpawnEntity(projectile);
        }
    }

    /// <summary>Falls and flies with its motion (blocks a second) until it hits a block or the bottom of the map.</summary>
    public class EntityBehaviorPassivePhysics(Entity entity) : EntityBehavior(entity)
    {
        private const double Gravity = 20;
        public override string PropertyName() => "passivephysics";

        public override void OnGameTick(float deltaTime)
        {
            if (entity.World.Side != EnumAppSide.Server || entity.Collided) return;
            var pos = entity.ServerPos;
            pos.Motion.Y -= Gravity * deltaTime;
            var next = pos.XYZ.Add(pos.Motion.X * deltaTime, pos.Motion.Y * deltaTime, pos.Motion.Z * deltaTime);
            // One block lookup at the next point stands in for the game's passive physics, which
            // tests the collision box along the path and applies drag and liquid effects.
            if (next.Y >= 0 && entity.World.BlockAccessor.GetBlockId(next.AsBlockPos) == 0) { entity.SetPos(next.X, next.Y, next.Z); return; }
            if (next.Y < 0) entity.SetPos(next.X, 0, next.Z);
            pos.Motion.Set(0, 0, 0);
            entity.Collided = entity.OnGround = true;
            entity.OnCollided();
            entity.World.Logger.Notification("{0} landed at {1}", entity.Code, entity.ServerPos.AsBlockPos);
        }
    }
}
