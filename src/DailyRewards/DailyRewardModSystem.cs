/*
 * Carries the daily reward exchange between client and server over one network channel. On the
 * server, three events hand work to the storage backend on a pooled thread: a player joining, a
 * state request and a claim. Every reply is queued back onto the main thread before it is sent,
 * and a claim replies with the refreshed state and then its verdict. On the client, state packets
 * fill the shared display model, and a claim verdict either plays a sound or is recorded as a
 * refusal for the page. The backend must be set with SetBackend first; until then the server
 * handlers return without replying.
 */
using System;
using System.Threading.Tasks;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace belvarex.DailyRewards;

public class DailyRewardModSystem : ModSystem
{
    public const string Channel = "belvarex-dailyrewards";

    private IDailyRewardBackend _backend;
    private ICoreServerAPI _sapi;
    private IServerNetworkChannel _serverChannel;
    private IClientNetworkChannel _clientChannel;

    public static DailyRewardModSystem Instance { get; private set; }

    /// <summary>
    /// The client display model, filled from the packets the server sends.
    /// </summary>
    public DailyRewardModel Model { get; } = new DailyRewardModel();

    public override void Start(ICoreAPI api)
    {
        // Assigned on whichever side loads the system.
        Instance = this;

        // Start runs on both client and server, so both sides register the same four message types
        // on the channel before either one sets handlers or sends.
        api.Network.RegisterChannel(Channel)
            .RegisterMessageType<RequestDailyStatePacket>()
            .RegisterMessageType<DailyStatePacket>()
            .RegisterMessageType<ClaimDayPacket>()
            .RegisterMessageType<ClaimResultPacket>();
    }

    /// <summary>
    /// Sets the storage backend that serves visits, state and claims on the server.
    /// </summary>
    public void SetBackend(IDailyRewardBackend backend)
    {
        _backend = backend;
        // _sapi is null until StartServerSide runs, so a backend set earlier is stored without a
        // log line.
        _sapi?.Logger.Notification($"DailyRewards: backend set to {backend.GetType().Name}");
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        _sapi = api;
        _serverChannel = api.Network.GetChannel(Channel);

        // The request packet carries nothing, and the reply is always the full state of the player
        // who sent it.
        _serverChannel.SetMessageHandler<RequestDailyStatePacket>((player, _) => SendState(player));
        _serverChannel.SetMessageHandler<ClaimDayPacket>(OnClaim);

        // Attendance is noted only when a player reaches the playing state, never on a plain state
        // request.
        api.Event.PlayerNowPlaying += OnPlayerNowPlaying;
    }

    private void OnPlayerNowPlaying(IServerPlayer player)
    {
        // The field is copied once, so a SetBackend call during the asynchronous work cannot swap
        // backends partway through. With no backend the join is ignored and nothing is sent.
        IDailyRewardBackend backend = _backend;
        if (backend == null) return;

        RunBackend(async () =>
        {
            // A visit advances attendance, then the player is told where they stand either way.
            await backend.NotePlayerVisitAsync(player);
            // The visit must be recorded before the state is read, or the pushed attendance would
            // miss the current day.
            await PushStateAsync(backend, player);
        }, "visit", player);
    }

    private void SendState(IServerPlayer player)
    {
        IDailyRewardBackend backend = _backend;
        if (backend == null) return;

        RunBackend(() => PushStateAsync(backend, player), "state", player);
    }

    private void OnClaim(IServerPlayer player, ClaimDayPacket packet)
    {
        IDailyRewardBackend backend = _backend;
        if (backend == null) return;

        RunBackend(async () =>
        {
            // The backend decides the verdict; the day index from the client is passed through
            // here without any check.
            DailyClaimStatus status = await backend.ClaimAsync(player, packet.DayIndex);
            // The fresh state goes first and the verdict after it, so a refusal is not cleared by
            // the state that repaints the board.
            await PushStateAsync(backend, player);
            Send(player, new ClaimResultPacket { DayIndex = packet.DayIndex, Status = (int)status });
        }, "claim", player);
    }

    private async Task PushStateAsync(IDailyRewardBackend backend, IServerPlayer player)
    {
        DailyStatePacket state = await backend.GetStateAsync(player);
        // A null state sends nothing, leaving the client with whatever it last received.
        if (state != null)
        {
            // The state is computed off the main thread; Send hands delivery back to it.
            Send(player, state);
        }
    }

    /// <summary>
    /// Delivers a packet on the server's main thread.
    /// </summary>
    private void Send<T>(IServerPlayer player, T packet)
    {
        // Copied to locals so the queued lambda uses the api and channel present when the send was
        // requested.
        var api = _sapi;
        var channel = _serverChannel;
        if (api == null || channel == null) return;

        // Send is called from pooled threads by the backend work, so the actual channel send is
        // deferred to the main thread.
        api.Event.EnqueueMainThreadTask(() => channel.SendPacket(packet, player), "dailyrewards-send");
    }

    private void RunBackend(Func<Task> work, string what, IServerPlayer player)
    {
        // The caller returns at once. Any exception from the backend or from a send is caught here
        // and logged with the operation name, so it never reaches the game's event or network
        // handlers.
        Task.Run(async () =>
        {
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                _sapi?.Logger.Error($"DailyRewards: {what} failed for {player.PlayerName}: {ex}");
            }
        });
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        _clientChannel = api.Network.GetChannel(Channel);

        // Each state packet goes to the shared model, whose listeners repaint any open calendar
        // pages.
        _clientChannel.SetMessageHandler<DailyStatePacket>(state => Model.Apply(state));
        _clientChannel.SetMessageHandler<ClaimResultPacket>(OnClaimResult);
    }

    /// <summary>Plays the coin sound when the server accepts a claim; otherwise records the refusal.</summary>
    private void OnClaimResult(ClaimResultPacket packet)
    {
        // The int is cast back without a range check, so any value other than Granted, known or
        // not, goes to ApplyRefusal.
        DailyClaimStatus status = (DailyClaimStatus)packet.Status;
        if (status == DailyClaimStatus.Granted)
        {
            belvarex.ShipWidgets.Atlas.AtlasSounds.Play("ui_collect_coins", 0.4f);
            return;
        }

        // A refusal never changes the card, so it must be voiced here or the player would press and hear
        // nothing back.
        Model.ApplyRefusal(status);
    }

    /// <summary>Asks the server for the player's current state; the reply repaints every open page.</summary>
    public void RequestState() => _clientChannel?.SendPacket(new RequestDailyStatePacket());

    /// <summary>Sends a claim for one calendar day; the reply repaints every open page.</summary>
    public void Claim(int dayIndex) => _clientChannel?.SendPacket(new ClaimDayPacket { DayIndex = dayIndex });

    public override void Dispose()
    {
        Model.Dispose();
        // Instance is cleared only if it still points at this system, so a newer instance is not
        // wiped by an older one's disposal.
        if (Instance == this) Instance = null;
        base.Dispose();
    }
}

// The wire messages.

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class RequestDailyStatePacket { }

/// <summary>One calendar day exactly as one person is allowed to see it.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class DailyCardPacket
{
    /// <summary>
    /// protobuf-net numbers these fields implicitly from the public members, so client and server
    /// must share the same property set for packets to decode.
    /// </summary>
    public int DayIndex { get; set; }
    public System.Collections.Generic.List<DailyRewardItem> Items { get; set; } = new System.Collections.Generic.List<DailyRewardItem>();
    public int Coins { get; set; }
    /// <summary>
    /// Holds a DailyCardState as an int; the page compares it against (int)DailyCardState values.
    /// </summary>
    public int State { get; set; }
}

/// <summary>A player's standing in one event, with the whole calendar already filtered to what he may see.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class DailyStatePacket
{
    public bool EventActive { get; set; }
    public int AttendedDays { get; set; }
    public System.Collections.Generic.List<DailyCardPacket> Cards { get; set; } = new System.Collections.Generic.List<DailyCardPacket>();
    public int SecondsToNextBoundary { get; set; }
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class ClaimDayPacket
{
    /// <summary>The calendar day being claimed; the server enforces every other rule.</summary>
    public int DayIndex { get; set; }
}

/// <summary>The server's verdict on one claim; the board updates from the <see cref="DailyStatePacket"/> sent just before it.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class ClaimResultPacket
{
    public int DayIndex { get; set; }

    /// <summary>A <see cref="DailyClaimStatus"/>, carried as an int for the wire.</summary>
    public int Status { get; set; }
}
