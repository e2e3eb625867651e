/*
 * Runs the battle zones. It registers the block, the block entity and three network messages,
 * keeps zone block entities keyed by position, and drives them from a one-second server tick. Each
 * tick advances waiting and shrinking zones, broadcasts a snapshot of every active zone, and
 * damages players outside the innermost active zone around them. Admin packets are accepted only
 * with the controlserver privilege and within 16 blocks of the zone. On the client, snapshots feed
 * the renderer, and players who join get snapshots of the active zones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace belvarex.BattleZone;

public class BattleZoneModSystem : ModSystem
{
    /// <summary>
    /// Shared by server and client; the dialog sends its config and command packets on this name.
    /// </summary>
    public const string Channel = "lh-battlezone";

    private ICoreServerAPI? _sapi;
    private BattleZoneRenderer? _renderer;

    public override void Start(ICoreAPI api)
    {
        api.RegisterBlockClass("BlockBattleZone", typeof(BlockBattleZone));
        api.RegisterBlockEntityClass("BlockEntityBattleZone", typeof(BlockEntityBattleZone));
        // Start runs on both sides, so both register the same message types in the same order.
        api.Network.RegisterChannel(Channel)
            .RegisterMessageType<BattleZoneConfig>()
            .RegisterMessageType<BattleZoneCommand>()
            .RegisterMessageType<BattleZoneSnapshot>();
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        _sapi = api;
        var channel = api.Network.GetChannel(Channel);
        channel.SetMessageHandler<BattleZoneConfig>(OnConfig);
        channel.SetMessageHandler<BattleZoneCommand>(OnCommand);
        api.Event.RegisterGameTickListener(_ => Tick(), 1000);
        // A joining client missed earlier broadcasts, so it is sent the current snapshots of
        // active zones.
        api.Event.PlayerNowPlaying += SendSnapshots;
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        _renderer = new BattleZoneRenderer(api);
        api.Event.RegisterRenderer(_renderer, EnumRenderStage.AfterPlayerEntities);
        api.Network.GetChannel(Channel).SetMessageHandler<BattleZoneSnapshot>(snapshot => _renderer.Update(snapshot));
    }

    /// <summary>
    /// Filled by block entities through Register and Unregister; lookups with packet positions rely
    /// on BlockPos comparing by coordinates.
    /// </summary>
    private readonly Dictionary<BlockPos, BlockEntityBattleZone> _zones = new();

    public override void Dispose()
    {
        _renderer?.Dispose();
        base.Dispose();
    }

    internal void Register(BlockEntityBattleZone zone)
    {
        // The key is a copy, so a later change to zone.Pos cannot alter a key already in the
        // dictionary.
        _zones[zone.Pos.Copy()] = zone;
    }

    internal void Unregister(BlockPos pos)
    {
        _zones.Remove(pos);
    }

    private void Tick()
    {
        // ToArray so a zone that registers or unregisters during the loop cannot break the enumeration.
        foreach (var zone in _zones.Values.ToArray())
        {
            // Paused and Idle zones are not advanced, so their timers hold until the next command.
            switch (zone.State.Phase)
            {
                case BattleZonePhase.Waiting:
                case BattleZonePhase.Shrinking:
                    zone.State.AdvanceOneSecond();
                    // Marks the block entity dirty so the advanced state is saved; the argument
                    // also asks the client to redraw.
                    zone.MarkDirty(true);
                    break;
            }

            if (zone.State.IsActive)
            {
                Broadcast(zone);
            }
        }

        // Damage is applied once per tick, so DamagePerSecond lands as one hit each second.
        foreach (var player in _sapi!.World.AllOnlinePlayers)
        {
            DamageOutsideZones(player.Entity);
        }
    }

    /// <summary>
    /// Damages a player standing outside the current radius of the innermost active zone
    /// whose initial radius contains them.
    /// </summary>
    private void DamageOutsideZones(Entity entity)
    {
        if (entity is not EntityPlayer player) return;

        var zones = _zones.Values
            .Where(zone => zone.State.IsActive)
            .ToArray();

        if (zones.Length == 0) return;

        var playerPos = player.Pos.XYZ;
        // Only zones whose initial radius reaches the player are candidates, ranked by distance
        // minus current radius, lowest first. Example: zone A with radius 100 at distance 40
        // scores -60, and zone B with radius 10 at distance 15 scores 5. A is picked, and the
        // player, inside A, takes no damage despite being outside B.
        var innermost = zones
            .Select(zone => new
            {
                Zone = zone,
                Distance = HorizontalDistance(playerPos, zone.Pos.ToVec3d().Add(.5, 0, .5))
            })
            .Where(candidate => candidate.Distance <= candidate.Zone.State.InitialRadius)
            .OrderBy(candidate => candidate.Distance - candidate.Zone.State.CurrentRadius)
            .FirstOrDefault();

        // No damage when the player is inside the picked zone's current radius, outside every
        // initial radius, or when the damage is zero.
        if (innermost is null || innermost.Distance <= innermost.Zone.State.CurrentRadius || innermost.Zone.State.DamagePerSecond <= 0) return;

        player.ReceiveDamage(new DamageSource()
        {
            Source = EnumDamageSource.Suicide,
            Type = EnumDamageType.Injury
        }, innermost.Zone.State.DamagePerSecond);
    }

    private static double HorizontalDistance(Vec3d a, Vec3d b)
    {
        var dx = a.X - b.X;
        var dz = a.Z - b.Z;
        return Math.Sqrt(dx * dx + dz * dz);
    }

    private void OnConfig(IServerPlayer player, BattleZoneConfig packet)
    {
        // Packets from players without controlserver, or for a position with no registered zone,
        // are dropped silently.
        if (!player.HasPrivilege(Privilege.controlserver) || Find(packet.Pos) is not { } zone) return;
        // Distance runs from the player to the block's corner, not its centre, and includes
        // height.
        if (!InRange(player, packet.Pos)) return;

        zone.State.Configure(packet.InitialRadius, packet.FinalRadius, packet.DelaySeconds,
            packet.DurationSeconds, packet.DamagePerSecond);
        zone.MarkDirty(true);
        Broadcast(zone);
    }

    private void OnCommand(IServerPlayer player, BattleZoneCommand packet)
    {
        if (!player.HasPrivilege(Privilege.controlserver) || Find(packet.Pos) is not { } zone) return;
        if (!InRange(player, packet.Pos)) return;

        switch (packet.Command)
        {
            case BattleZonePhase.Shrinking:
                zone.State.Start();
                break;

            case BattleZonePhase.Paused:
                zone.State.Pause();
                break;

            case BattleZonePhase.Idle:
                zone.State.Reset();
                break;

            // Any other phase value is ignored without marking the zone or broadcasting.
            default:
                return;
        }

        zone.MarkDirty(true);
        Broadcast(zone);
    }

    private static bool InRange(IServerPlayer player, BlockPos pos) =>
        player.Entity?.Pos is { } entityPos && entityPos.DistanceTo(pos.ToVec3d()) <= 16;

    private BlockEntityBattleZone? Find(BlockPos pos) =>
        _zones.TryGetValue(pos, out var zone) ? zone : null;

    private void SendSnapshots(IServerPlayer player)
    {
        // Inactive zones are not sent, so a late joiner receives nothing for them.
        foreach (var zone in _zones.Values.Where(zone => zone.State.IsActive))
        {
            _sapi!.Network.GetChannel(Channel).SendPacket(Snapshot(zone), player);
        }
    }

    private void Broadcast(BlockEntityBattleZone zone)
    {
        _sapi!.Network.GetChannel(Channel).BroadcastPacket(Snapshot(zone));
    }

    /// <summary>
    /// Pos is copied so the packet never shares the block entity's position object.
    /// </summary>
    private static BattleZoneSnapshot Snapshot(BlockEntityBattleZone zone) => new()
    {
        Pos = zone.Pos.Copy(),
        Radius = zone.State.CurrentRadius,
        Phase = zone.State.Phase
    };
}

/// <summary>
/// Every public field is serialized without explicit tags, so server and client must have the same
/// message classes.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class BattleZoneConfig
{
    public BlockPos Pos = null!;
    public float InitialRadius;
    public float FinalRadius;
    public int DelaySeconds;
    public int DurationSeconds;
    public float DamagePerSecond;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class BattleZoneCommand
{
    public BlockPos Pos = null!;
    public BattleZonePhase Command;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class BattleZoneSnapshot
{
    public BlockPos Pos = null!;
    public float Radius;
    public BattleZonePhase Phase;
}
