// Game stand-in: block reinforcement (the plumb and square, the reinforcable behaviour and the system that keeps reinforcements in chunk data), doors and the hit timing of held-item animations.
using Newtonsoft.Json;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Client;

namespace Vintagestory.GameContent
{
    public class BlockReinforcement
    {
        public int Strength;
        public string PlayerUID;
        public string LastPlayername;
        public bool Locked;
        public int GroupUid;
        public string LastGroupname;
    }

    [ProtoContract]
    public class ReinforcementsPacket { [ProtoMember(1)] public string Json; }

    /// <summary>Keeps every reinforcement in the mod data of its chunk; the server tells the client.</summary>
    public class ModSystemBlockReinforcement : ModSystem
    {
        private ICoreAPI api;
        private Dictionary<string, BlockReinforcement> byPos = new();
        private static string Key(BlockPos p) => p.X + "," + p.Y + "," + p.Z;

        public override void Start(ICoreAPI api)
        {
            this.api = api;
            api.RegisterBlockBehaviorClass("Reinforcable", typeof(BlockBehaviorReinforcable));
            api.RegisterItemClass("ItemPlumbAndSquare", typeof(ItemPlumbAndSquare));
            api.Network.RegisterChannel("blockreinforcement").RegisterMessageType<ReinforcementsPacket>();
        }

        public override void StartServerSide(ICoreServerAPI sapi)
        {
            sapi.Event.SaveGameLoaded += () =>
            {
                foreach (var c in ((Vintagestory.Server.ServerMain)sapi.World).Game.World.Chunks.Values)
                    if (c.GetModdata("reinforcements") is { } data)
                        foreach (var kv in JsonConvert.DeserializeObject<Dictionary<string, BlockReinforcement>>(System.Text.Encoding.UTF8.GetString(data))) byPos[kv.Key] = kv.Value;
            };
            sapi.Event.PlayerJoin += _ => Sync();
            // The stock save hands each chunk its reinforcements again, changed or not.
            sapi.Event.GameWorldSave += () =>
            {
                foreach (var group in byPos.GroupBy(kv => sapi.World.BlockAccessor.GetChunkAtBlockPos(Vintagestory.Server.ServerSide.ParsePos(kv.Key))))
                    group.Key.SetModdata("reinforcements", System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(group.ToDictionary(kv => kv.Key, kv => kv.Value))));
            };
        }

        public override void StartClientSide(ICoreClientAPI capi)
        {
            capi.Network.GetChannel("blockreinforcement").SetMessageHandler<ReinforcementsPacket>(p => byPos = JsonConvert.DeserializeObject<Dictionary<string, BlockReinforcement>>(p.Json));
        }

        private void Sync() => ((IServerNetworkChannel)api.Network.GetChannel("blockreinforcement")).BroadcastPacket(new ReinforcementsPacket { Json = JsonConvert.SerializeObject(byPos) });

        public BlockReinforcement GetReinforcment(BlockPos pos) => byPos.GetValueOrDefault(Key(pos));

        public bool IsReinforced(BlockPos pos) => byPos.ContainsKey(Key(pos));

        public bool StrengthenBlock(BlockPos pos, IPlayer byPlayer, int strength)
        {
            if (!api.World.BlockAccessor.GetBlock(pos).HasBehavior<BlockBehaviorReinforcable>()) return false;
            if (!byPos.TryGetValue(Key(pos), out var r)) byPos[Key(pos)] = r = new BlockReinforcement { PlayerUID = byPlayer.PlayerUID, LastPlayername = byPlayer.PlayerName };
            r.Strength += strength;
            api.World.BlockAccessor.GetChunkAtBlockPos(pos).MarkModified();
            Sync();
            return true;
        }

        public void ConsumeStrength(BlockPos pos) => ConsumeStrength(pos, 1);

        public void ConsumeStrength(BlockPos pos, int byAmount)
        {
            if (!byPos.TryGetValue(Key(pos), out var r)) return;
            if ((r.Strength -= byAmount) <= 0) byPos.Remove(Key(pos));
            api.World.BlockAccessor.GetChunkAtBlockPos(pos).MarkModified();
            Sync();
        }
    }

    public class BlockBehaviorReinforcable(Block block) : BlockBehavior(block)
    {
        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, ref EnumHandling handling)
        {
            var sys = world.Api.ModLoader.GetModSystem<ModSystemBlockReinforcement>();
            if (sys?.IsReinforced(pos) != true) return;
            sys.ConsumeStrength(pos);
            handling = EnumHandling.PreventSubsequent;
        }

        public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        {
            var r = world.Api.ModLoader.GetModSystem<ModSystemBlockReinforcement>()?.GetReinforcment(pos);
            if (r == null) return "";
            var owner = r.GroupUid != 0 ? Lang.Get(r.Locked ? "Has been locked and reinforced by group {0}." : "Has been reinforced by group {0}.", r.LastGroupname)
                : Lang.Get(r.Locked ? "Has been locked and reinforced by {0}." : "Has been reinforced by {0}.", r.LastPlayername);
            return owner + "\n" + Lang.Get("Strength: {0}", r.Strength) + "\n";
        }
    }

    /// <summary>Reinforces the block it is used on, one strength per use.</summary>
    public class ItemPlumbAndSquare : Item
    {
        /// <summary>
        /// The player gets one point of strength per use and nothing is taken from the inventory,
        /// while the game's plumb and square spends a reinforcing item from the player's inventory
        /// and adds that item's own strength.
        /// </summary>
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            if (blockSel == null || byEntity.World.Side != EnumAppSide.Server) return;
            var player = ((EntityPlayer)byEntity).Player;
            if (byEntity.World.Api.ModLoader.GetModSystem<ModSystemBlockReinforcement>().StrengthenBlock(blockSel.Position, player, 1))
                ((IServerPlayer)player).SendMessage(GlobalConstants.GeneralChatGroup, Lang.Get("Block reinforced"), EnumChatType.Notification);
            handling = EnumHandHandling.PreventDefault;
        }
    }

    public class BlockBehaviorDoor(Block block) : BlockBehavior(block)
    {
        public int height, width;

        public override void Initialize(JsonObject properties)
        {
            height = properties["height"].AsInt(1);
            width = properties["width"].AsInt(1);
        }
    }

    public class BEBehaviorDoor(BlockEntity blockentity) : BlockEntityBehavior(blockentity)
    {
        public BEBehaviorDoor LeftDoor, RightDoor;
        public BlockBehaviorDoor doorBh;

        public override void Initialize(ICoreAPI api, JsonObject properties)
        {
            base.Initialize(api, properties);
            doorBh = Block.GetBehavior<BlockBehaviorDoor>();
        }
    }

    public class BlockEntityGeneric : BlockEntity { }

    /// <summary>Timing of a held item's hit animation, read from the animation's config on the entity type.</summary>
    public class CollectibleBehaviorAnimationAuthoritative(CollectibleObject collObj) : CollectibleBehavior(collObj)
    {
        private static AnimationMetaData Meta(Entity entity, string anim) =>
            entity.AnimManager.GetAnimationState(anim)?.Meta ?? entity.Properties?.Animations.FirstOrDefault(a => a.Code == anim);

        public static float getSoundAtFrame(EntityPlayer entity, string anim) => Meta(entity, anim)?.Attributes["soundAtFrame"].AsFloat(-1) ?? -1;
        public static float getHitDamageAtFrame(EntityPlayer entity, string anim) => Meta(entity, anim)?.Attributes["hitDamageAtFrame"].AsFloat(-1) ?? -1;
    }
}
