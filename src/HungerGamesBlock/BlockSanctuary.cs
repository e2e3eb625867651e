using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace belvarex.HungerGamesBlock
{
    // The sanctuary node block.
    public class BlockSanctuary : Block
    {
        // Client side: players with server control request the node's state from the server;
        // everyone else has the interaction consumed.
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world.Side != EnumAppSide.Client) return base.OnBlockInteractStart(world, byPlayer, blockSel);
            if (!(world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntitySanctuary)) return base.OnBlockInteractStart(world, byPlayer, blockSel);
            if (!byPlayer.HasPrivilege(Privilege.controlserver)) return true;
            ((ICoreClientAPI)world.Api).Network.GetChannel("lh-sanctuary")
                .SendPacket(new RequestSanctuaryState { Pos = blockSel.Position });
            return true;
        }

        // The node is part of the world, not an item: never drop a copy when broken.
        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            return System.Array.Empty<ItemStack>();
        }
    }

    // Half-second server-side tick for players, forwarded to the sanctuary system.
    public class EntityBehaviorSanctuary : EntityBehavior
    {
        private float _acc;

        public EntityBehaviorSanctuary(Entity entity) : base(entity) { }

        public override string PropertyName() => "lhsanctuary";

        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            if (entity.Api.Side != EnumAppSide.Server) return;
            var player = entity as EntityPlayer;
            if (player == null) return;

            _acc += dt;
            if (_acc < 0.5f) return;
            _acc = 0f;

            entity.Api.ModLoader.GetModSystem<SanctuaryModSystem>(true).OnPlayerTick(player);
        }
    }
}
