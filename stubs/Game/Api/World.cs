// Game stand-in: the world, players, entities, damage and calendar.
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumGameMode { Guest, Survival, Creative, Spectator }
    public enum EnumChatType { Notification, OwnMessage, OthersMessage, CommandSuccess, CommandError, AllGroups, JoinLeave, GroupInvite }
    public enum EnumBlockAccessFlags { None = 0, BuildOrBreak = 1, Use = 2, Traverse = 4 }
    public enum EnumWorldAccessResponse { Granted, NotInSurvivalMode, NotAllowedToBuild, LandClaimed, DeniedByMod, NoPrivilege }

    public class LandClaim
    {
        public List<Cuboidi> Areas = [];
        public string OwnedByPlayerUid;
        public string LastKnownOwnerName;
        public string Description;
    }

    public interface IWorldPlayerData
    {
        string PlayerUID { get; }
        EnumGameMode CurrentGameMode { get; set; }
        float MoveSpeedMultiplier { get; set; }
        float PickingRange { get; set; }
        bool FreeMove { get; set; }
        bool NoClip { get; set; }
        int Deaths { get; }
        EntityPlayer EntityPlayer { get; }
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        string PlayerName { get; }
        EntityPlayer Entity { get; }
        IWorldPlayerData WorldData { get; }
        IPlayerInventoryManager InventoryManager { get; }
        string[] Privileges { get; }
        IPlayerRole Role { get; set; }
        bool HasPrivilege(string privilegeCode);
        BlockSelection CurrentBlockSelection { get; }
        EntitySelection CurrentEntitySelection { get; }
        PlayerGroupMembership[] Groups { get; }
        PlayerGroupMembership GetGroup(int groupId);
    }

    public interface IPlayerRole
    {
        string Code { get; }
        string Name { get; }
        int PrivilegeLevel { get; }
        List<string> Privileges { get; }
    }

    public class PlayerGroupMembership { public int GroupUid; public string GroupName; }

    public interface IGameCalendar
    {
        double TotalHours { get; }
        double TotalDays { get; }
        long ElapsedSeconds { get; }
        float HourOfDay { get; }
        int DaysPerMonth { get; }
        float SpeedOfTime { get; }
    }

    public interface IWorldAccessor
    {
        ICoreAPI Api { get; }
        EnumAppSide Side { get; }
        ILogger Logger { get; }
        IBlockAccessor BlockAccessor { get; }
        IBulkBlockAccessor GetBlockAccessorBulkUpdate(bool synchronize, bool relight, bool debug = false);
        IList<Block> Blocks { get; }
        IList<Item> Items { get; }
        List<CollectibleObject> Collectibles { get; }
        List<GridRecipe> GridRecipes { get; }
        List<EntityProperties> EntityTypes { get; }
        IPlayer[] AllOnlinePlayers { get; }
        IPlayer[] AllPlayers { get; }
        IPlayer PlayerByUid(string playerUid);
        Random Rand { get; }
        long ElapsedMilliseconds { get; }
        IGameCalendar Calendar { get; }
        ILandClaimAPI Claims { get; }
        Block GetBlock(int blockId);
        Block GetBlock(AssetLocation blockCode);
        Item GetItem(int itemId);
        Item GetItem(AssetLocation itemCode);
        Block[] SearchBlocks(AssetLocation wildcard);
        Item[] SearchItems(AssetLocation wildcard);
        EntityProperties GetEntityType(AssetLocation entityCode);
        Entity GetEntityById(long entityId);
        Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null);
        Entity GetNearestEntity(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null);
        void SpawnEntity(Entity entity);
        Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null);
        Entity SpawnItemEntity(ItemStack itemstack, BlockPos pos, Vec3d velocity = null);
        ILoadedSound LoadSound(SoundParams param);
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1f);
        void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1f);
        void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer, float pitch, float range = 32, float volume = 1f);
        void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffsetFromCenter, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1f);
        IClassRegistryAPI ClassRegistry { get; }
        void SpawnParticles(float quantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity, float lifeLength, float gravityEffect, float scale = 1f, EnumParticleModel model = EnumParticleModel.Quad, IPlayer dualCallByPlayer = null);
        void SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer dualCallByPlayer = null);
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
        long RegisterCallback(Action<float> OnTimePassed, int millisecondDelay);
        void UnregisterCallback(long listenerId);
        bool Claimable(IPlayer player, BlockPos pos, out string claimant);
    }

    public delegate bool ActionConsumable<T>(T t);

    public interface IBulkBlockAccessor : IBlockAccessor { int Commit(); }

    public interface ILandClaimAPI
    {
        List<LandClaim> All { get; }
        LandClaim[] Get(BlockPos pos);
        bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
        EnumWorldAccessResponse TestAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
        void Add(LandClaim claim);
    }

    public enum EnumParticleModel { Quad, Cube }
    public interface IParticlePropertiesProvider { }

    public class SimpleParticleProperties : IParticlePropertiesProvider
    {
        public float MinQuantity, AddQuantity;
        public int Color;
        public Vec3d MinPos = new(), AddPos = new();
        public Vec3f MinVelocity = new(), AddVelocity = new();
        public float LifeLength, GravityEffect, MinSize = 1, MaxSize = 1, WindAffectednes;
        public EnumParticleModel ParticleModel;
        public bool ShouldDieInLiquid, ShouldDieInAir, SelfPropelled, WithTerrainCollision = true, ShouldSwimOnLiquid, Async;
        public float Bounciness;
        public EvolvingNatFloat OpacityEvolve, SizeEvolve;
        public SimpleParticleProperties() { }
        public SimpleParticleProperties(float minQuantity, float maxQuantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity, float lifeLength = 1, float gravityEffect = 1, float minSize = 1, float maxSize = 1, EnumParticleModel model = EnumParticleModel.Cube)
        {
            MinQuantity = minQuantity; AddQuantity = maxQuantity - minQuantity; Color = color; MinPos = minPos; AddPos = maxPos.SubCopy(minPos);
            MinVelocity = minVelocity; AddVelocity = maxVelocity; LifeLength = lifeLength; GravityEffect = gravityEffect; MinSize = minSize; MaxSize = maxSize; ParticleModel = model;
        }
    }

    public enum EnumTransformFunction { IDENTICAL, LINEAR, LINEARNULLIFY, SMOOTHSTEP, QUADRATIC, INVERSELINEAR }

    public class EvolvingNatFloat(EnumTransformFunction transform, float factor)
    {
        public EnumTransformFunction Transform = transform;
        public float Factor = factor;
    }

    public static class ColorUtil
    {
        public static int ToRgba(int a, int r, int g, int b) => (a << 24) | (b << 16) | (g << 8) | r;
        public static int ColorFromRgba(int r, int g, int b, int a) => (a << 24) | (b << 16) | (g << 8) | r;
        public const int WhiteArgb = -1;
    }

    public enum EnumDamageSource { Block, Player, Fall, Drown, Revive, Void, Explosion, Machine, Unknown, Internal, Entity, Suicide, Weather }
    public enum EnumDamageType { Gravity, Fire, BluntAttack, SlashingAttack, PiercingAttack, Suffocation, Heal, Poison, Hunger, Crushing, Frost, Electricity, Heat, Injury }

    public class DamageSource
    {
        public EnumDamageSource Source;
        public EnumDamageType Type;
        public Entity SourceEntity;
        public Entity CauseEntity;
        public BlockPos SourcePos;
        public Vec3d HitPosition;
        public int DamageTier;
        public float KnockbackStrength = 1;
        public Entity GetCauseEntity() => CauseEntity ?? SourceEntity;
    }

    public class EntityDespawnData
    {
        public EnumDespawnReason Reason;
        public DamageSource DamageSourceForDeath;
    }

    public enum EnumDespawnReason { Death, Combusted, OutOfRange, PickedUp, Unload, Disconnect, Expire, Removed }
}
