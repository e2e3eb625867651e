// Game stand-in: entities, entity behaviours and the player entity.
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public double X, Y, Z;
        public float Yaw, Pitch, Roll;
        public int Dimension;
        public Vec3d Motion = new();
        public EntityPos() { }
        public EntityPos(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vec3d XYZ => new(X, Y, Z);
        public BlockPos AsBlockPos => new((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));
        public void SetPos(double x, double y, double z) { X = x; Y = y; Z = z; }
        public void SetPos(Vec3d p) => SetPos(p.X, p.Y, p.Z);
        public EntityPos Copy() => new(X, Y, Z) { Yaw = Yaw, Pitch = Pitch, Roll = Roll, Dimension = Dimension, Motion = Motion.Clone() };
        public double DistanceTo(Vec3d p) => p.DistanceTo(X, Y, Z);
        public double DistanceTo(EntityPos p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y) + (Z - p.Z) * (Z - p.Z));
        public double SquareDistanceTo(Vec3d p) => (X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y) + (Z - p.Z) * (Z - p.Z);
        public double HorDistanceTo(Vec3d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Z - p.Z) * (Z - p.Z));
        public override string ToString() => $"{X}, {Y}, {Z}";
    }

    public class EntityProperties
    {
        public AssetLocation Code;
        public string Class;
        public JsonObject Attributes;
        public EnumHabitat Habitat;
        public JsonObject[] ServerBehaviors = [];
        public JsonObject[] ClientBehaviors = [];
        public EntityClientProperties Client = new();
        public AnimationMetaData[] Animations = [];
    }

    public enum EnumHabitat { Sea, Land, Air, Underwater }

    public abstract class EntityBehavior
    {
        public Entity entity;
        public EntityBehavior(Entity entity) { this.entity = entity; }
        public abstract string PropertyName();
        public virtual void Initialize(EntityProperties properties, JsonObject attributes) { }
        public virtual void AfterInitialized(bool onFirstSpawn) { }
        public virtual void OnGameTick(float deltaTime) { }
        public virtual void OnEntitySpawn() { }
        public virtual void OnEntityLoaded() { }
        public virtual void OnEntityDespawn(EntityDespawnData despawn) { }
        public virtual void OnEntityDeath(DamageSource damageSourceForDeath) { }
        public virtual void OnEntityReceiveDamage(DamageSource damageSource, ref float damage) { }
        public virtual void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled) { }
        public virtual void GetInfoText(System.Text.StringBuilder infotext) { }
        public virtual string GetName(ref EnumHandling handling) => null;
        public virtual void OnReceivedServerPacket(int packetid, byte[] data, ref EnumHandling handled) { }
        public virtual void OnReceivedClientPacket(Vintagestory.API.Server.IServerPlayer player, int packetid, byte[] data, ref EnumHandling handled) { }
        public virtual void ToBytes(bool forClient) { }
        public virtual void FromBytes(bool isSync) { }
        public virtual void OnTesselation(ref Shape entityShape, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements) { }
    }

    public enum EnumInteractMode { Attack, Interact }

    /// <summary>Stat modifiers by category and code, kept in the entity's watched attributes so the client sees them.</summary>
    public class EntityStats(Entity entity)
    {
        private ITreeAttribute Category(string category) => entity.WatchedAttributes.GetTreeAttribute("stats")?.GetTreeAttribute(category);
        public EntityStats Set(string category, string code, float value, bool persistent = false)
        {
            entity.WatchedAttributes.GetOrAddTreeAttribute("stats").GetOrAddTreeAttribute(category).SetFloat(code, value);
            entity.WatchedAttributes.MarkPathDirty("stats");
            return this;
        }
        public EntityStats Remove(string category, string code)
        {
            if (Category(category) is { } c && c.HasAttribute(code)) { c.RemoveAttribute(code); entity.WatchedAttributes.MarkPathDirty("stats"); }
            return this;
        }
        public float GetBlended(string category) => 1 + this[category].Values.Sum();
        public IReadOnlyDictionary<string, float> this[string category] =>
            Category(category)?.ToDictionary(kv => kv.Key, kv => Convert.ToSingle(kv.Value.GetValue())) ?? new Dictionary<string, float>();
    }

    /// <summary>A playing animation: its frame runs at 30 frames a second and loops over the animation's frames.</summary>
    public class RunningAnimation
    {
        public AnimationMetaData Meta;
        public float CurrentFrame;
        public int QuantityFrames => Meta.Attributes["quantityFrames"].AsInt(30);
        public void Progress(float dt) => CurrentFrame = (CurrentFrame + dt * 30 * Meta.AnimationSpeed) % QuantityFrames;
    }

    public interface IAnimationManager
    {
        bool StartAnimation(string configCode);
        bool StartAnimation(AnimationMetaData animdata);
        void StopAnimation(string code);
        bool IsAnimationActive(params string[] anims);
        Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode { get; }
        RunningAnimation GetAnimationState(string anim);
    }

    public class AnimationManager : IAnimationManager
    {
        public Entity Entity;
        private readonly Dictionary<string, RunningAnimation> running = new();
        public Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode { get; } = new();
        /// <summary>Starts an animation by code, with the entity type's config for it where it has one.</summary>
        public bool StartAnimation(string configCode) =>
            StartAnimation(Entity?.Properties?.Animations.FirstOrDefault(a => a.Code == configCode) ?? new AnimationMetaData { Code = configCode, Animation = configCode });
        public bool StartAnimation(AnimationMetaData animdata)
        {
            var code = animdata.Animation ?? animdata.Code;
            ActiveAnimationsByAnimCode[code] = animdata;
            running[code] = new RunningAnimation { Meta = animdata };
            return true;
        }
        public void StopAnimation(string code) { ActiveAnimationsByAnimCode.Remove(code); running.Remove(code); }
        public bool IsAnimationActive(params string[] anims) => anims.Any(ActiveAnimationsByAnimCode.ContainsKey);
        public RunningAnimation GetAnimationState(string anim) => anim != null ? running.GetValueOrDefault(anim) : null;
        public void OnFrame(float dt) { foreach (var r in running.Values) r.Progress(dt); }
    }

    public class Entity
    {
        private static long nextId = 1;
        public long EntityId;
        public AssetLocation Code;
        public EntityProperties Properties = new();
        public ICoreAPI Api;
        public IWorldAccessor World;
        public EntityPos Pos = new();
        public EntityPos ServerPos = new();
        public EntityPos SidedPos => World?.Side == EnumAppSide.Server ? ServerPos : Pos;
        public Vec3d PositionBeforeFalling = new();
        public SyncedTreeAttribute WatchedAttributes = new();
        public ITreeAttribute Attributes = new TreeAttribute();
        public EntityStats Stats;
        public IAnimationManager AnimManager = new AnimationManager();
        public List<EntityBehavior> SidedBehaviors = [];
        public bool Alive = true;
        public EnumEntityState State = EnumEntityState.Active;
        public bool ShouldDespawn;
        public EntityDespawnData DespawnReason;
        public bool OnGround = true;
        public bool Swimming;
        public bool Collided;
        public Vec3f CollisionBox;

        /// <summary>
        /// Ids come from a counter shared across the process and are set as soon as an entity is
        /// constructed here. In the game, the server gives the id when it spawns the entity.
        /// </summary>
        public Entity() { EntityId = Interlocked.Increment(ref nextId); Stats = new EntityStats(this); }

        public virtual void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
        {
            Properties = properties; Code = properties?.Code ?? Code; Api = api; World = api.World;
            if (AnimManager is AnimationManager am) am.Entity = this;
        }
        public void SetPos(double x, double y, double z) { Pos.SetPos(x, y, z); ServerPos.SetPos(x, y, z); }
        public virtual void TeleportTo(Vec3d position) => SetPos(position.X, position.Y, position.Z);
        public virtual void TeleportToDouble(double x, double y, double z, Action onTeleported = null) { SetPos(x, y, z); onTeleported?.Invoke(); }
        public T GetBehavior<T>() where T : EntityBehavior => SidedBehaviors.OfType<T>().FirstOrDefault();
        public EntityBehavior GetBehavior(string name) => SidedBehaviors.FirstOrDefault(b => b.PropertyName() == name);
        public bool HasBehavior<T>() where T : EntityBehavior => GetBehavior<T>() != null;
        public bool HasBehavior(string name) => GetBehavior(name) != null;
        public void AddBehavior(EntityBehavior behavior) => SidedBehaviors.Add(behavior);
        public void RemoveBehavior(EntityBehavior behavior) => SidedBehaviors.Remove(behavior);
        public virtual string GetName()
        {
            foreach (var b in SidedBehaviors) { var h = EnumHandling.PassThrough; var n = b.GetName(ref h); if (h != EnumHandling.PassThrough) return n; }
            return Lang.Get(Code?.Domain + ":item-creature-" + Code?.Path);
        }
        public virtual string GetInfoText()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var b in SidedBehaviors) b.GetInfoText(sb);
            return sb.ToString();
        }
        public virtual bool ShouldReceiveDamage(DamageSource damageSource, float damage) => Alive;
        public virtual bool ReceiveDamage(DamageSource damageSource, float damage)
        {
            if (!ShouldReceiveDamage(damageSource, damage)) return false;
            foreach (var b in SidedBehaviors.ToArray()) b.OnEntityReceiveDamage(damageSource, ref damage);
            return damage > 0;
        }
        /// <summary>
        /// The reason argument is not used here, so DespawnReason stays unset. The game's entity
        /// keeps the reason and damage source as its despawn data.
        /// </summary>
        public virtual void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource damageSourceForDeath = null)
        {
            if (!Alive) return;
            Alive = false;
            foreach (var b in SidedBehaviors.ToArray()) b.OnEntityDeath(damageSourceForDeath);
            if (World?.Api is { } api && api.Event is Vintagestory.Common.IEntityEvents ev) ev.TriggerEntityDeath(this, damageSourceForDeath);
        }
        public virtual void Revive() { Alive = true; }
        public virtual void OnGameTick(float dt)
        {
            (AnimManager as AnimationManager)?.OnFrame(dt);
            foreach (var b in SidedBehaviors.ToArray()) b.OnGameTick(dt);
        }
        public virtual void OnEntitySpawn() { foreach (var b in SidedBehaviors.ToArray()) b.OnEntitySpawn(); }
        public virtual void OnEntityLoaded() { foreach (var b in SidedBehaviors.ToArray()) b.OnEntityLoaded(); }
        public virtual void OnEntityDespawn(EntityDespawnData despawn) { foreach (var b in SidedBehaviors.ToArray()) b.OnEntityDespawn(despawn); }
        public virtual void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode)
        {
            foreach (var b in SidedBehaviors.ToArray()) { var h = EnumHandling.PassThrough; b.OnInteract(byEntity, itemslot, hitPosition, mode, ref h); if (h == EnumHandling.PreventSubsequent) break; }
        }
        public virtual void OnCollided() { }
        public virtual void OnCollideWithLiquid() { }
        public virtual void OnReceivedServerPacket(int packetid, byte[] data) { }
        public virtual void OnReceivedClientPacket(Vintagestory.API.Server.IServerPlayer player, int packetid, byte[] data) { }
        /// <summary>On the client the entity's shape is tesselated again in the next frame.</summary>
        public virtual void MarkShapeModified() { if (World?.Side == EnumAppSide.Client) shapeModified = true; }
        internal bool shapeModified;
        public virtual void StartAnimation(string code) => AnimManager.StartAnimation(code);
        public virtual void StopAnimation(string code) => AnimManager.StopAnimation(code);
        public virtual bool IsInteractable => true;
        public virtual bool CanCollect(Entity byEntity) => false;
        public virtual bool ApplyGravity => true;
        public virtual float MaterialDensity => 3000;
        /// <summary>
        /// Only the watched attributes are written and read here. The game's entity also writes its
        /// id, code and positions, and its plain attributes when the data is not for the client.
        /// </summary>
        public virtual void ToBytes(BinaryWriter writer, bool forClient) { WatchedAttributes.Write(writer); }
        public virtual void FromBytes(BinaryReader reader, bool isSync) { WatchedAttributes.Read(reader); }
        public virtual void Die() => Die(EnumDespawnReason.Death, null);
    }

    public enum EnumEntityState { Active, Inactive, Despawned }

    public class EntityControls
    {
        public bool Forward, Backward, Left, Right, Jump, Sneak, Sprint, Up, Down;
        public bool RightMouseDown, LeftMouseDown;
        public bool ShiftKey;
        public EnumHandInteract HandUse;
        public float MovespeedMultiplier = 1;
    }

    public enum EnumHandInteract { None, HeldItemAttack, HeldItemInteract, BlockBuild, BlockInteract }

    public enum EnumFoodCategory { Unknown = -1, Fruit, Vegetable, Protein, Grain, Dairy, NoNutrition }

    public class EntityItem : Entity
    {
        public ItemSlot Slot = new DummySlot();
        public ItemStack Itemstack { get => Slot.Itemstack; set => Slot.Itemstack = value; }
        public override bool ShouldReceiveDamage(DamageSource damageSource, float damage) => base.ShouldReceiveDamage(damageSource, damage);
    }
}

namespace Vintagestory.API.Common
{
    using Vintagestory.API.Common.Entities;

    public class EntityAgent : Entity
    {
        public EntityControls Controls = new();
        public EntityControls ServerControls = new();
        public virtual ItemSlot ActiveHandItemSlot => RightHandItemSlot;
        public virtual ItemSlot RightHandItemSlot { get; set; }
        public virtual ItemSlot LeftHandItemSlot { get; set; }
        public virtual IInventory GearInventory { get; set; }
        public virtual bool TryGiveItemStack(ItemStack itemstack) => false;
        public virtual void DidAttack(DamageSource source, EntityAgent targetEntity) { }
        public virtual bool ShouldReceiveSaturation(float saturation, EnumFoodCategory foodCat = EnumFoodCategory.Unknown, float saturationLossDelay = 10, float nutritionGainMultiplier = 1) => true;
        /// <summary>
        /// This is empty here, so eating changes nothing. In the game, the agent passes the
        /// saturation on to its behaviours.
        /// </summary>
        public virtual void ReceiveSaturation(float saturation, EnumFoodCategory foodCat = EnumFoodCategory.Unknown, float saturationLossDelay = 10, float nutritionGainMultiplier = 1) { }
        public double LastSelectedSlotChange;
    }

    public class EntityPlayer : EntityAgent
    {
        public string PlayerUID;
        public IPlayer Player => World?.PlayerByUid(PlayerUID);
        public Vec3d CameraPos = new();
        public override ItemSlot RightHandItemSlot { get => Player?.InventoryManager.ActiveHotbarSlot; set { } }
        public override bool TryGiveItemStack(ItemStack itemstack) => Player?.InventoryManager.TryGiveItemstack(itemstack) ?? false;
        public override string GetName() => Player?.PlayerName ?? base.GetName();
        public override string GetInfoText()
        {
            var sb = new System.Text.StringBuilder(base.GetInfoText());
            var cls = WatchedAttributes.GetString("characterClass");
            if (cls != null && Lang.HasTranslation("characterclass-" + cls)) sb.AppendLine(Lang.Get("Class: {0}", Lang.Get("characterclass-" + cls)));
            return sb.ToString();
        }
        public override IInventory GearInventory { get => Player?.InventoryManager.GetOwnInventory(GlobalConstants.characterInvClassName); set { } }
        public override bool ShouldReceiveDamage(DamageSource damageSource, float damage) => base.ShouldReceiveDamage(damageSource, damage);
    }
}
