// Mod stand-in: NullCompass: the temporal beacon with its spawn slots, and the compass bearing the server pushes to slot holders.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using NullCompass.Server;

[assembly: ModInfo("NullCompass", "nullcompass")]

namespace NullCompass
{
    /// <summary>A placed beacon and the players holding its spawn slots.</summary>
    public class BeaconRecord
    {
        public BlockPos Pos;
        public List<string> SlotHolders = new();
    }

    public class NullCompassModSystem : ModSystem
    {
        public static BeaconServer Beacons;

        public override void Start(ICoreAPI api) => api.RegisterBlockClass("NullCompass.BlockTemporalBeacon", typeof(BlockTemporalBeacon));

        public override void StartServerSide(ICoreServerAPI api)
        {
            Beacons = new BeaconServer(api);
            api.Event.RegisterGameTickListener(CompassServer.OnPush, 1000);
        }
    }

    /// <summary>Right-click claims a spawn slot; breaking lifts the beacon, placing it again re-places it.</summary>
    public class BlockTemporalBeacon : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world.Side != EnumAppSide.Server) return true;
            var record = NullCompassModSystem.Beacons.At(blockSel.Position);
            if (record != null) NullCompassModSystem.Beacons.TryTakeSlot((IServerPlayer)byPlayer, record);
            return true;
        }

        public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack);
            if (world.Side == EnumAppSide.Server) NullCompassModSystem.Beacons.Place(blockSel.Position, byPlayer);
            return true;
        }

        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            if (world.Side == EnumAppSide.Server) NullCompassModSystem.Beacons.Lift(pos, byPlayer);
            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
        }
    }
}

namespace NullCompass.Server
{
    public class BeaconServer(ICoreServerAPI api)
    {
        public readonly ICoreServerAPI Api = api;
        public const int Slots = 4;
        public readonly List<BeaconRecord> Records = new();
        /// <summary>Beacons lifted by a player, until that player places a beacon again.</summary>
        private readonly Dictionary<string, BeaconRecord> lifted = new();

        public BeaconRecord At(BlockPos pos) => Records.FirstOrDefault(r => pos.Equals(r.Pos));

        public bool TryTakeSlot(IServerPlayer player, BeaconRecord record)
        {
            string text;
            bool taken = false;
            if (record.SlotHolders.Contains(player.PlayerUID)) text = "You already hold a spawn slot on this beacon.";
            else if (record.SlotHolders.Count >= Slots) text = "Every spawn slot of this beacon is taken.";
            else { record.SlotHolders.Add(player.PlayerUID); taken = true; text = $"You took a spawn slot on this beacon ({record.SlotHolders.Count}/{Slots})."; }
            player.SendMessage(GlobalConstants.GeneralChatGroup, text, EnumChatType.Notification);
            return taken;
        }

        public void Lift(BlockPos pos, IPlayer byPlayer)
        {
            var record = At(pos);
            if (record == null) return;
            record.Pos = null;
            if (byPlayer != null) lifted[byPlayer.PlayerUID] = record;
        }

        public void Place(BlockPos pos, IPlayer byPlayer)
        {
            if (byPlayer != null && lifted.Remove(byPlayer.PlayerUID, out var record)) Replace(record, pos);
            else Records.Add(new BeaconRecord { Pos = pos.Copy() });
        }

        /// <summary>A lifted beacon is set down again and keeps its slot holders.</summary>
        public void Replace(BeaconRecord record, BlockPos pos)
        {
            record.Pos = pos.Copy();
            Api.Logger.Notification("Beacon re-placed at {0} with {1} slot holder(s)", pos, record.SlotHolders.Count);
        }
    }

    /// <summary>Each second, every online slot holder's compass gets the bearing to its beacon.</summary>
    public static class CompassServer
    {
        public static void OnPush(float dt)
        {
            var beacons = NullCompassModSystem.Beacons;
            foreach (var record in beacons.Records)
            {
                foreach (var uid in record.SlotHolders)
                {
                    var entity = beacons.Api.World.PlayerByUid(uid)?.Entity;
                    if (entity == null) continue;
                    double bearing = Math.Atan2(record.Pos.Z + 0.5 - entity.Pos.Z, record.Pos.X + 0.5 - entity.Pos.X) * 180 / Math.PI;
                    entity.WatchedAttributes.SetFloat("nullcompassBearing", (float)bearing);
                }
            }
        }
    }
}
