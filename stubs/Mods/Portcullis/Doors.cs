// Stand-in of the Portcullis mod: large doors (leaves side by side find each other), portcullises and drawbridges, each with its size.
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

[assembly: ModInfo("Portcullis", "portcullis")]

namespace Portcullis
{
    public class BlockBehaviorLargeDoor(Block block) : BlockBehavior(block)
    {
        public int height;
        public float widthFloat;

        public override void Initialize(JsonObject properties)
        {
            height = properties["height"].AsInt(1);
            widthFloat = properties["width"].AsFloat(1);
        }
    }

    /// <summary>A large door leaf; a leaf placed right next to another (along X, one leaf's width away) becomes its partner.</summary>
    public class BEBehaviorLargeDoor(BlockEntity blockentity) : BlockEntityBehavior(blockentity)
    {
        public BEBehaviorLargeDoor LeftDoor, RightDoor;
        public BlockBehaviorLargeDoor LargeDoorBh;

        public override void Initialize(ICoreAPI api, JsonObject properties)
        {
            base.Initialize(api, properties);
            LargeDoorBh = Block.GetBehavior<BlockBehaviorLargeDoor>();
            int step = (int)Math.Ceiling(LargeDoorBh?.widthFloat ?? 1);
            LeftDoor = api.World.BlockAccessor.GetBlockEntity(Pos.AddCopy(-step, 0, 0))?.GetBehavior<BEBehaviorLargeDoor>();
            RightDoor = api.World.BlockAccessor.GetBlockEntity(Pos.AddCopy(step, 0, 0))?.GetBehavior<BEBehaviorLargeDoor>();
            if (LeftDoor != null) LeftDoor.RightDoor = this;
            if (RightDoor != null) RightDoor.LeftDoor = this;
        }
    }

    public class BlockBehaviorPortcullis(Block block) : BlockBehavior(block)
    {
        public int height, width;

        public override void Initialize(JsonObject properties)
        {
            height = properties["height"].AsInt(1);
            width = properties["width"].AsInt(1);
        }
    }

    public class BlockBehaviorDrawbridge(Block block) : BlockBehavior(block)
    {
        public int height, width;

        public override void Initialize(JsonObject properties)
        {
            height = properties["height"].AsInt(1);
            width = properties["width"].AsInt(1);
        }
    }

    public class PortcullisModSystem : ModSystem
    {
        public override void Start(ICoreAPI api)
        {
            api.RegisterBlockBehaviorClass("LargeDoor", typeof(BlockBehaviorLargeDoor));
            api.RegisterBlockEntityBehaviorClass("LargeDoor", typeof(BEBehaviorLargeDoor));
            api.RegisterBlockBehaviorClass("Portcullis", typeof(BlockBehaviorPortcullis));
            api.RegisterBlockBehaviorClass("Drawbridge", typeof(BlockBehaviorDrawbridge));
        }
    }
}
