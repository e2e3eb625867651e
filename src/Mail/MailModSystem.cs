/*
 * Carries mail between a server-side backend and clients over one network channel. On the server,
 * player joins and client requests (state, mark read, claim) run the backend on the thread pool
 * through RunBackend and then push the whole mailbox back, while Send moves every network write
 * onto the main thread. On the client, incoming lists and action results feed Model, and
 * RequestState, MarkRead and Claim send requests. Server handlers do nothing until SetBackend is
 * called, and each reads the backend field once so a swap does not affect work already started.
 */
using System;
using System.Threading.Tasks;
using belvarex.Mail;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace belvarex.Mail;

/// <summary>
/// Транспорт почты. Сервер дёргает бэкенд и шлёт готовый ящик; клиент хранит состояние в
/// MailModel.
/// </summary>
public class MailModSystem : ModSystem
{
    /// <summary>
    /// Client and server must use the same channel name.
    /// </summary>
    public const string Channel = "belvarex-mail";

    /// <summary>Модель клиента: общий снимок + последний отказ. Страница только читает его.</summary>
    public MailModel Model { get; } = new();

    /// <summary>Последняя запущенная система; через неё задают бэкенд.</summary>
    public static MailModSystem Instance { get; private set; }

    private IMailBackend _backend;
    private ICoreServerAPI _sapi;
    private IServerNetworkChannel _serverChannel;
    private IClientNetworkChannel _clientChannel;

    public override void Start(ICoreAPI api)
    {
        // Each started system overwrites Instance; Dispose clears it only while it still points to
        // this one.
        Instance = this;
        // Registered in Start, which runs on both sides, so client and server know every packet
        // type.
        api.Network.RegisterChannel(Channel)
            .RegisterMessageType<RequestMailPacket>()
            .RegisterMessageType<MailListPacket>()
            .RegisterMessageType<MailEntryPacket>()
            .RegisterMessageType<MailAttachmentPacket>()
            .RegisterMessageType<MailItemPacket>()
            .RegisterMessageType<MarkReadPacket>()
            .RegisterMessageType<ClaimMailPacket>()
            .RegisterMessageType<MailActionResultPacket>();
    }

    /// <summary>Точка выбора бэкенда.</summary>
    public void SetBackend(IMailBackend backend)
    {
        _backend = backend;
        // _sapi is null before StartServerSide, so a backend set earlier is not logged.
        _sapi?.Logger.Notification($"Mail: backend set to {backend.GetType().Name}");
    }

    /// <summary>Тихая рассылка письма игроку; для админ-команд.</summary>
    public void SendServerMail(string playerUid, string playerName, MailEntryPacket entry)
    {
        var backend = _backend;
        if (backend == null || string.IsNullOrEmpty(playerUid)) return;

        // Fire and forget: a false result logs a warning, an exception logs an error, and the
        // player gets no push.
        Task.Run(async () =>
        {
            try
            {
                if (!await backend.SendAsync(playerUid, playerName, entry))
                    _sapi?.Logger.Warning($"Mail: server mail for {playerUid} was not stored");
            }
            catch (Exception ex)
            {
                _sapi?.Logger.Error($"Mail: server mail for {playerUid} failed: {ex}");
            }
        });
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        _sapi = api;
        _serverChannel = api.Network.GetChannel(Channel);
        _serverChannel.SetMessageHandler<RequestMailPacket>((player, _) => SendState(player))
            .SetMessageHandler<MarkReadPacket>(OnMarkRead)
            .SetMessageHandler<ClaimMailPacket>(OnClaim);
        // A joining player gets their mailbox pushed without asking.
        api.Event.PlayerNowPlaying += OnPlayerNowPlaying;
    }

    private void OnPlayerNowPlaying(IServerPlayer player)
    {
        var backend = _backend;
        if (backend == null) return;
        RunBackend(() => PushStateAsync(backend, player), "join", player);
    }

    private void SendState(IServerPlayer player)
    {
        var backend = _backend;
        if (backend == null) return;
        RunBackend(() => PushStateAsync(backend, player), "state", player);
    }

    private void OnMarkRead(IServerPlayer player, MarkReadPacket packet)
    {
        var backend = _backend;
        if (backend == null) return;
        RunBackend(async () =>
        {
            // Marking is awaited first so the pushed snapshot already shows the mail as read.
            await backend.MarkReadAsync(player, packet.MailId);
            await PushStateAsync(backend, player);
        }, "markread", player);
    }

    private void OnClaim(IServerPlayer player, ClaimMailPacket packet)
    {
        var backend = _backend;
        if (backend == null) return;
        RunBackend(async () =>
        {
            // The fresh state is queued before the result packet, so the state that repaints the
            // list does not clear a refusal; both go through the main-thread queue in that order.
            var status = await backend.ClaimAsync(player, packet.MailId);
            await PushStateAsync(backend, player);
            Send(player, new MailActionResultPacket { MailId = packet.MailId, Status = (int)status });
        }, "claim", player);
    }

    private async Task PushStateAsync(IMailBackend backend, IServerPlayer player)
    {
        var state = await backend.GetMailAsync(player);
        // A null state from the backend sends nothing.
        if (state != null) Send(player, state);
    }

    /// <summary>
    /// Шлёт на главном потоке сервера: бэкенд работает в пуле потоков.
    /// </summary>
    private void Send<T>(IServerPlayer player, T packet)
    {
        var api = _sapi;
        var channel = _serverChannel;
        // Before StartServerSide both are null and the packet is dropped.
        if (api == null || channel == null) return;
        api.Event.EnqueueMainThreadTask(() => channel.SendPacket(packet, player), "mail-send");
    }

    private void RunBackend(Func<Task> work, string what, IServerPlayer player)
    {
        Task.Run(async () =>
        {
            // Exceptions are logged with the action name and player; the client gets no reply.
            try { await work(); }
            catch (Exception ex) { _sapi?.Logger.Error($"Mail: {what} failed for {player.PlayerName}: {ex}"); }
        });
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        _clientChannel = api.Network.GetChannel(Channel);
        // Each list packet replaces the whole snapshot.
        _clientChannel.SetMessageHandler<MailListPacket>(p => Model.Apply(p))
            .SetMessageHandler<MailActionResultPacket>(OnActionResult);
    }

    private void OnActionResult(MailActionResultPacket packet)
    {
        var status = (MailStatus)packet.Status;
        // Granted and Read count as success and are not stored; every other status becomes
        // LastRefusal.
        if (status is not (MailStatus.Granted or MailStatus.Read))
            Model.ApplyRefusal(status);
    }

    /// <summary>
    /// On a system without a client channel the request is skipped.
    /// </summary>
    public void RequestState() => _clientChannel?.SendPacket(new RequestMailPacket());

    public void MarkRead(string id) => _clientChannel?.SendPacket(new MarkReadPacket { MailId = id });

    public void Claim(string id) => _clientChannel?.SendPacket(new ClaimMailPacket { MailId = id });

    public override void Dispose()
    {
        Model.Dispose();
        if (ReferenceEquals(Instance, this)) Instance = null;
        base.Dispose();
    }
}
