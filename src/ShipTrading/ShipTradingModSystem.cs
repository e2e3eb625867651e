/*
 * Server and client glue for ship trading. Voyage, ship and catalog packets arrive here and are
 * checked against the player's inventory, deeds, trade docs and privileges. The voyage and ship
 * packets are then handed to the manager, which returns a lang key on failure and null on success.
 * The manager is built on the main thread only after the backend's four loads finish off-thread,
 * and a config reload rebuilds it. Every handler treats a null manager as not ready and drops the
 * packet. Only this code touches the inventory: costs are taken through a callback the manager
 * calls, and payouts are split into stacks. After each change the player gets a fresh state
 * snapshot, which the client turns into view data for the atlas and catalog screens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using belvarex.Mail;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace belvarex.ShipTrading;

// host of ship trading: the voyage gameplay lives in ShipTradingManager; this
// wires the packets, the player inventory and the atlas screens to it.
public class ShipTradingModSystem : ModSystem
{
    /// <summary>
    /// shared by server and client; Start registers every packet type on it for both sides, and
    /// each side then attaches handlers only for the packets it receives.
    /// </summary>
    public const string Channel = "belvarex-shiptrading";

    /// <summary>
    /// set only on the server; the server-side helpers dereference it with ! and assume
    /// StartServerSide has run.
    /// </summary>
    private ICoreServerAPI? _sapi;
    /// <summary>
    /// set only on the client; the view-data helpers (Amounts, RepairCosts) dereference it with !
    /// and run only from client packet handlers.
    /// </summary>
    private ICoreClientAPI? _capi;
    /// <summary>
    /// replaced as a whole by LoadConfig at start and by ReloadConfig; catalog and currency edits
    /// change the current instance in place until they are saved or dropped.
    /// </summary>
    private ShipTradingConfig _config = new();
    // null until injected or defaulted in OnGameReady.
    private IShipTradingBackend? _backend;
    // null until the async initial load completes; nothing runs on it before that.
    private ShipTradingManager? _manager;
    /// <summary>
    /// per player UID, the unix second at which that player's last atlas-triggered state reload
    /// started, compared against StateReloadCooldownSeconds.
    /// </summary>
    private readonly Dictionary<string, long> _lastReloadUnixTs = new();
    /// <summary>
    /// player UIDs whose reload is still in flight; EndReload removes them whether the reads
    /// succeeded or failed.
    /// </summary>
    private readonly HashSet<string> _reloading = new();
    // Concurrent reloads are bounded; packet throttling alone lets many players
    // consume every DB connection and server thread at once.
    private int _reloadsInFlight;
    // bumped whenever this file may have changed the manager's state; an atlas
    // reload applies its rows only when nothing changed since it started.
    private int _stateVersion;

    // Client catalog-admin state: staged edits, the open screen.
    private readonly CatalogAdminModel _catalogModel = new();
    /// <summary>
    /// true after an accepted catalog or currency edit, false again after a save or a reload; sent
    /// to the catalog screen as Dirty.
    /// </summary>
    private bool _catalogDirty;
    private CatalogAdminScreen? _catalogScreen;

    /// <summary>
    /// assigned only in StartServerSide and cleared in Dispose only when it still points at this
    /// instance.
    /// </summary>
    public static ShipTradingModSystem? Instance { get; private set; }

    /// <summary>
    /// null until the initial load finishes, so callers such as the debug commands must check it.
    /// </summary>
    public ShipTradingManager? Manager => _manager;

    // the active tuning, exposed for the debug commands.
    public ShipTradingConfig Config => _config;

    /// <summary>
    /// runs on both sides, so the block, item and packet types exist on client and server alike
    /// before any world or network traffic uses them.
    /// </summary>
    public override void Start(ICoreAPI api)
    {
        api.RegisterBlockClass("AtlasBlock", typeof(ShipWidgets.Atlas.AtlasBlock));
        api.RegisterBlockEntityClass("AtlasBlockEntity", typeof(AtlasBlockEntity));
        api.RegisterItemClass("ItemTradeDoc", typeof(ItemTradeDoc));
        // the ownership deed.
        api.RegisterItemClass("ItemShipDeed", typeof(ItemShipDeed));

        api.Network.RegisterChannel(Channel)
            .RegisterMessageType<RequestAtlasPacket>()
            .RegisterMessageType<CloseAtlasPacket>()
            .RegisterMessageType<BookVoyagePacket>()
            .RegisterMessageType<DepositCargoPacket>()
            .RegisterMessageType<CancelOrderPacket>()
            .RegisterMessageType<CollectOrderPacket>()
            .RegisterMessageType<RegisterShipPacket>()
            .RegisterMessageType<RepairShipPacket>()
            .RegisterMessageType<UpgradeShipPacket>()
            .RegisterMessageType<BuyUpgradeNodePacket>()
            .RegisterMessageType<RespecNodePacket>()
            .RegisterMessageType<ResetTreePacket>()
            .RegisterMessageType<CollectEarningsPacket>()
            .RegisterMessageType<AtlasStatePacket>()
            .RegisterMessageType<CatalogAdminRequestPacket>()
            .RegisterMessageType<CatalogAdminCommandPacket>()
            .RegisterMessageType<CatalogAdminStatePacket>()
            .RegisterMessageType<CurrencySetPacket>();
    }

    /// <summary>
    /// the config is loaded before any handler is attached, so every handler sees a loaded config;
    /// the manager itself comes later, in FinishLoad.
    /// </summary>
    public override void StartServerSide(ICoreServerAPI api)
    {
        _sapi = api;
        Instance = this;
        _config = LoadConfig(api);
        api.Network.GetChannel(Channel)
            .SetMessageHandler<RequestAtlasPacket>(OnRequestAtlas)
            .SetMessageHandler<CloseAtlasPacket>(OnCloseAtlas)
            .SetMessageHandler<BookVoyagePacket>(OnBookVoyage)
            .SetMessageHandler<DepositCargoPacket>(OnDepositCargo)
            .SetMessageHandler<CancelOrderPacket>(OnCancelOrder)
            .SetMessageHandler<CollectOrderPacket>(OnCollectOrder)
            .SetMessageHandler<RegisterShipPacket>(OnRegisterShip)
            .SetMessageHandler<RepairShipPacket>(OnRepairShip)
            .SetMessageHandler<UpgradeShipPacket>(OnUpgradeShip)
            .SetMessageHandler<BuyUpgradeNodePacket>(OnBuyUpgradeNode)
            .SetMessageHandler<RespecNodePacket>(OnRespecNode)
            .SetMessageHandler<ResetTreePacket>(OnResetTree)
            .SetMessageHandler<CollectEarningsPacket>(OnCollectEarnings)
            .SetMessageHandler<CatalogAdminRequestPacket>(
                (player, packet) => SendCatalogState(player, packet.OpenScreen))
            .SetMessageHandler<CatalogAdminCommandPacket>(OnCatalogCommand)
            .SetMessageHandler<CurrencySetPacket>(OnCurrencySet);
        // the load is deferred to GameReady, so a backend injected through SetBackend before then
        // is the one that gets read.
        api.Event.ServerRunPhase(EnumServerRunPhase.GameReady, OnGameReady);
        // viewer registry: drop a player's atlas presence when they disconnect
        api.Event.PlayerDisconnect += OnPlayerDisconnect;
        ShipTradingCommands.Register(api, this);
    }

    // injects the backend. called on the server main thread before OnGameReady.
    public void SetBackend(IShipTradingBackend backend)
    {
        // a second injection releases the previous backend before replacing it; only the backend
        // present at OnGameReady feeds the initial load.
        _backend?.Dispose();
        _backend = backend;
        _sapi?.Logger.Notification("ShipTrading: backend set to " + backend.GetType().Name);
    }

    /// <summary>
    /// strict mode, used by the operator reload, throws on a broken or missing file so the caller
    /// keeps its running config. Lenient mode, used at server start, falls back to built-in
    /// defaults for those cases instead. Example: a parse error at start is logged, the file is
    /// copied to shiptrading.json.broken, and the server runs on defaults without rewriting the
    /// file.
    /// </summary>
    private static ShipTradingConfig LoadConfig(ICoreServerAPI api, bool strict = false)
    {
        string path = Path.Combine(GamePaths.ModConfig, "shiptrading.json");
        bool broken = false;
        ShipTradingConfig? config = null;
        try
        {
            config = api.LoadModConfig<ShipTradingConfig>("shiptrading.json");
        }
        catch (Exception e)
        {
            if (strict) throw new InvalidOperationException("broken shiptrading.json: " + e.Message, e);
            broken = true;
            api.Logger.Error("ShipTrading: broken shiptrading.json (" + e.Message + "), using defaults in memory");
        }
        if (config == null)
        {
            if (strict) throw new InvalidOperationException("shiptrading.json is missing or empty");
            // the defaults stay in memory only when a file exists; only a first start with no file
            // at all writes them out.
            config = DefaultShipTradingConfig.Create();
            // never write when the file already exists: a schema mismatch or a
            // parse error must not reset the file under the admin's hand.
            if (broken || File.Exists(path))
            {
                try
                {
                    // the copy overwrites an older backup; if it fails, only an error is logged
                    // and the server still runs on defaults.
                    File.Copy(path, path + ".broken", true);
                    api.Logger.Error("ShipTrading: shiptrading.json unreadable, kept untouched, backup at shiptrading.json.broken");
                }
                catch (Exception e) { api.Logger.Error("ShipTrading: could not back up shiptrading.json: " + e.Message); }
            }
            else
            {
                // first run with no file: the defaults become the file the admin edits from then
                // on.
                api.StoreModConfig(config, "shiptrading.json");
                api.Logger.Notification("ShipTrading: created default ModConfig/shiptrading.json");
            }
        }
        else
        {
            bool backfilled = false;
            // an existing file with an empty upgrade tree gets the default nodes and is written
            // back once, so the next start reads them from the file; every other field is kept as
            // read.
            if (config.UpgradeNodeDefs.Count == 0)
            {
                config.UpgradeNodeDefs = DefaultShipTradingConfig.Create().UpgradeNodeDefs;
                backfilled = true;
                api.Logger.Notification("ShipTrading: seeded upgrade tree into existing shiptrading.json");
            }
            if (backfilled) api.StoreModConfig(config, "shiptrading.json");
        }
        _ = config.UpgradeTree; // fail now, not on first packet
        return config;
    }

    // operator reload: re-read the config file and apply it live. if the file
    // is broken, LoadConfig throws and the running config stays untouched.
    internal void ReloadConfig()
    {
        // does nothing on a client, where _sapi is never set.
        if (_sapi == null) return;
        // re-applies the file as authored: staged catalog edits are dropped.
        _config = LoadConfig(_sapi, strict: true);
        _catalogDirty = false;
        if (_manager != null && _backend != null)
        {
            // the new manager resolves through the new config and takes over
            // the old one's runtime state, imperial ships left out.
            var old = _manager;
            // the new manager gets the same message and item-name callbacks and its own LotBumped
            // hook; from the next tick and packet on, _manager points at it, and any atlas reload
            // still reading for the old manager discards its rows.
            _manager = new ShipTradingManager(_config, _backend,
                log: s => _sapi.Logger.Notification(s),
                itemName: code => ItemNameOf(_sapi, code));
            _manager.LotBumped += OnLotBumped;
            _manager.Initialize(
                old.AllShips.Where(s => !s.IsImperial).ToList(),
                old.AllOrders.ToList(), old.AllLogs.ToList(), old.AllMarketEntries.ToList());
        }
    }

    private void OnGameReady()
    {
        var sapi = _sapi!;
        if (_backend == null)
        {
            // state then lives only in memory and is lost on restart.
            _backend = new MemoryShipTradingBackend();
            sapi.Logger.Notification("ShipTrading: no external backend injected, using memory (state does not survive a restart)");
        }
        // captured locally so the reads and FinishLoad use this backend even if the field changes
        // while the task runs.
        var backend = _backend;
        // the initial load runs off the main thread; the manager is built on the
        // main thread once the reads are done.
        Task.Run(async () =>
        {
            try
            {
                // the four reads run one after another; any throw jumps to the fallback, and none
                // of the partial results are used.
                var ships = await backend.LoadShipsAsync();
                var orders = await backend.LoadOrdersAsync();
                var logs = await backend.LoadLogsAsync();
                var market = await backend.LoadMarketAsync();
                // the manager is built through the main-thread queue, so handlers and ticks, which
                // run on the main thread, never see a half-built manager.
                sapi.Event.EnqueueMainThreadTask(
                    () => FinishLoad(backend, ships, orders, logs, market), "shiptrading-load");
            }
            catch (Exception e)
            {
                sapi.Logger.Error("ShipTrading: initial load failed: " + e.Message);
                // the server keeps running without ship trading rather than
                // taking the boot down with it
                sapi.Event.EnqueueMainThreadTask(() => FinishLoad(
                    backend,
                    new List<TradeShip>(), new List<TradeOrder>(),
                    new List<VoyageLogEntry>(), new List<MarketEntry>()), "shiptrading-load");
            }
        });
    }

    // main thread only.
    private void FinishLoad(
        IShipTradingBackend backend,
        List<TradeShip> ships, List<TradeOrder> orders, List<VoyageLogEntry> logs,
        List<MarketEntry> market)
    {
        // FinishLoad is queued once per server start, on both the success and the failure path, so
        // exactly one manager and one tick listener come out of it.
        var sapi = _sapi!;
        _manager = new ShipTradingManager(_config, backend,
            log: s => sapi.Logger.Notification(s),
            itemName: code => ItemNameOf(sapi, code));
        _manager.LotBumped += OnLotBumped;
        _manager.Initialize(ships, orders, logs, market);
        sapi.Logger.Notification($"ShipTrading: loaded {ships.Count} ships, {orders.Count} orders, {logs.Count} log entries");
        // the tick listener is registered here only, after the manager exists, so ticks start once
        // loading has ended, with real or empty state.
        sapi.Event.RegisterGameTickListener(OnServerTick, 1000);
    }

    /// <summary>
    /// mails the order's owner when their lot is bumped; without the mail mod loaded nothing is
    /// sent. The body gets the route name, or the route id when the route is no longer configured,
    /// the configured maximum of load windows and the ship's name.
    /// </summary>
    private void OnLotBumped(TradeShip ship, TradeOrder order)
    {
        var ms = MailModSystem.Instance;
        if (ms == null) return;
        var route = _config.Route(order.RouteId);
        // the name the owner booked under; the display fallback is for rows
        // that never had one.
        var playerName = !string.IsNullOrWhiteSpace(order.PlayerName)
            ? order.PlayerName
            : OnlinePlayer(order.PlayerUID)?.PlayerName ?? "";
        ms.SendServerMail(order.PlayerUID, playerName, new MailEntryPacket
        {
            Title = Lang.Get("belvarex:shiptrading-mail-bumped-title"),
            Body = Lang.Get("belvarex:shiptrading-mail-bumped-body",
                route?.Name ?? order.RouteId, _config.MaxLoadWindows, ship.Name),
            Sender = Lang.Get("belvarex:shiptrading-mail-sender"),
            CreatedAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            State = 0
        });
    }

    // never let an exception kill the tick listener.
    private void OnServerTick(float dt)
    {
        try { Tick(); }
        catch (Exception e) { _sapi?.Logger.Error($"ShipTrading: server tick failed: {e}"); }
    }

    // one manager pass per second: departures, then arrivals and losses.
    private void Tick()
    {
        if (_manager == null) return;
        // both calls return only what changed in this pass; when neither changed anything, no
        // packet goes out.
        var departed = _manager.DepartDueVoyages();
        var resolved = _manager.ResolveDueOrders();
        if (departed.Count == 0 && resolved.Count == 0) return;
        _stateVersion++;
        // the players to notify: the order's owner plus the ship's owner (the
        // cut's recipient).
        var touched = new HashSet<string>();
        // the set limits each player to one state packet per tick, even when several of their
        // orders changed or they own both the order and the ship.
        foreach (var order in departed) touched.Add(order.PlayerUID);
        foreach (var (order, log) in resolved)
        {
            touched.Add(order.PlayerUID);
            // Guid.Empty marks an order with no ship; imperial ships have no player owner to
            // refresh, so only a player ship's owner is added.
            var ship = order.ShipId != Guid.Empty ? _manager.GetShip(order.ShipId) : null;
            if (ship is { IsImperial: false }) touched.Add(ship.OwnerUID);
            // only resolved orders produce a chat line, and only for an order owner who is online;
            // departures just refresh the screen.
            var online = OnlinePlayer(order.PlayerUID);
            if (online != null)
            {
                var key = log.IsLoss ? "belvarex:shiptrading-msg-voyage-lost" : "belvarex:shiptrading-msg-voyage-arrived";
                online.SendMessage(GlobalConstants.GeneralChatGroup, $"{Lang.Get(key)} {log.RouteName}: {log.Title}", EnumChatType.Notification);
            }
        }
        // offline players are skipped; they get the current state when they next open the atlas.
        foreach (var uid in touched)
        {
            var player = OnlinePlayer(uid);
            if (player != null) SendState(player, false);
        }
    }

    /// <summary>
    /// linear scan of online players; null when the UID is offline, unknown, or this runs on a
    /// client.
    /// </summary>
    private IServerPlayer? OnlinePlayer(string uid) =>
        _sapi?.World.AllOnlinePlayers.FirstOrDefault(p => p.PlayerUID == uid) as IServerPlayer;

    private void OnBookVoyage(IServerPlayer player, BookVoyagePacket packet)
    {
        if (_manager == null) return;
        // an empty ship id books without a named ship; a present but malformed one drops the
        // packet with no reply.
        Guid? shipId = null;
        if (!string.IsNullOrEmpty(packet.ShipId))
        {
            if (!Guid.TryParse(packet.ShipId, out var id)) return;
            shipId = id;
        }
        // whether a carried trade doc covers this lane.
        var (_, allowedRoutes) = ScanTradeDocs(player);
        // a "*" on any carried doc covers every route; the manager receives only this flag, not
        // the docs themselves.
        bool routeUnlocked = allowedRoutes.Contains("*") || allowedRoutes.Contains(packet.RouteId ?? "");
        // the manager takes the cargo through the TryTakeAll callback and returns a lang key on
        // failure, null on success.
        var error = _manager.BookOrder(
            player.PlayerUID, packet.RouteId ?? "", shipId, (VoyagePolicy)packet.Policy, routeUnlocked,
            out _, packet.Insured,
            stacks => TryTakeAll(player, stacks),
            player.PlayerName);
        if (error != null) SendError(player, error);
        else ConsumeDocUse(player, packet.RouteId ?? "");
        // the state is sent on both outcomes, so the client mirrors whatever the manager kept even
        // after an error.
        SendState(player, false);
    }

    private void OnDepositCargo(IServerPlayer player, DepositCargoPacket packet)
    {
        // a malformed order id drops the packet without a reply.
        if (_manager == null || !Guid.TryParse(packet.OrderId, out var id)) return;
        var order = _manager.GetOrder(id);
        // someone else's order is reported exactly like a missing one, so a player learns nothing
        // about foreign orders.
        if (order == null || order.PlayerUID != player.PlayerUID)
        {
            SendError(player, "belvarex:shiptrading-err-order-not-found");
            return;
        }
        bool any = false;
        string? lastError = null;

        // two modes: no code loads every outstanding need from the inventory; a code loads that
        // one resource, checked first by the manager.
        if (string.IsNullOrEmpty(packet.Code))
        {
            // no selection: load whatever the order still needs.
            lastError = "belvarex:shiptrading-err-no-cargo";
            foreach (var (code, remaining) in _manager.DepositNeeds(order))
            {
                var taken = TakeFromInventory(player, code, remaining);
                if (taken <= 0) continue;
                _manager.ApplyDeposit(order, code, taken);
                any = true;
            }
        }
        else
        {
            // a quantity of 0 means as much as the order still needs. Example: Quantity 0 with 40
            // units remaining asks for 40; if CheckDeposit accepts 40 and the player carries 25,
            // 25 are taken and applied.
            int want = packet.Quantity > 0 ? packet.Quantity : _manager.RemainingUnits(order);
            lastError = _manager.CheckDeposit(order, packet.Code, want, out var accepted);
            if (lastError == null)
            {
                // only what actually left the inventory is applied, which can be less than what
                // was accepted.
                var taken = TakeFromInventory(player, packet.Code, accepted);
                if (taken > 0)
                {
                    _manager.ApplyDeposit(order, packet.Code, taken);
                    any = true;
                }
                else lastError = "belvarex:shiptrading-err-no-cargo";
            }
        }

        // an error is shown only when nothing at all was loaded; a partial load in the no-code
        // mode stays silent.
        if (!any) SendError(player, lastError ?? "belvarex:shiptrading-err-no-cargo");
        SendState(player, false);
    }

    private void OnCancelOrder(IServerPlayer player, CancelOrderPacket packet)
    {
        if (_manager == null || !Guid.TryParse(packet.OrderId, out var id)) return;
        // refunded stacks are handed back only when the manager accepted the cancel.
        var error = _manager.CancelOrder(player.PlayerUID, id, out var refunded);
        if (error != null) SendError(player, error);
        else GiveStacks(player, refunded);
        SendState(player, false);
    }

    private void OnCollectOrder(IServerPlayer player, CollectOrderPacket packet)
    {
        if (_manager == null || !Guid.TryParse(packet.OrderId, out var id)) return;
        // the payout leaves the manager only on success and is then split into inventory stacks by
        // GiveStacks.
        var error = _manager.CollectOrder(player.PlayerUID, id, out var paid);
        if (error != null) SendError(player, error);
        else GiveStacks(player, paid);
        SendState(player, false);
    }

    private void OnRegisterShip(IServerPlayer player, RegisterShipPacket packet)
    {
        if (_manager == null) return;
        // commission right where the deed is held: the active hotbar slot first,
        // else anywhere in the inventory, consumed only on success.
        var active = player.InventoryManager.ActiveHotbarSlot;
        // the active hotbar slot is preferred, so a deed held in hand is the one used when the
        // player carries several.
        var slot = active?.Itemstack?.Collectible is ItemShipDeed
            ? active
            : PlayerSlots(player).FirstOrDefault(s => s.Itemstack?.Collectible is ItemShipDeed);
        if (slot?.Itemstack == null)
        {
            SendError(player, "belvarex:shiptrading-err-deed-missing");
            SendState(player, false);
            return;
        }
        // the deed is checked before the manager is asked, so a player without one never reaches
        // registration.
        var error = _manager.RegisterShip(player.PlayerUID, player.PlayerName, packet.Name ?? "",
            out var ship);
        if (error != null) SendError(player, error);
        else
        {
            // one deed per ship, even when the slot holds a stack of them.
            slot.TakeOut(1);
            slot.MarkDirty();
        }
        SendState(player, false);
    }

    // repairs one part of a ship.
    private void OnRepairShip(IServerPlayer player, RepairShipPacket packet)
    {
        if (_manager == null || !Guid.TryParse(packet.ShipId, out var shipId)) return;
        // an undefined part number is repaired as Hull instead of being rejected.
        var part = Enum.IsDefined(typeof(ShipPart), packet.Part) ? (ShipPart)packet.Part : ShipPart.Hull;
        var error = _manager.RepairShip(player.PlayerUID, shipId, part,
            stacks => TryTakeAll(player, stacks));
        if (error != null) SendError(player, error);
        SendState(player, false);
    }

    private void OnUpgradeShip(IServerPlayer player, UpgradeShipPacket packet)
    {
        if (_manager == null || !Guid.TryParse(packet.ShipId, out var shipId)) return;
        // a missing track becomes an empty string; whether that is valid is left to the manager.
        var error = _manager.UpgradeShip(player.PlayerUID, shipId, packet.Track ?? "",
            stacks => TryTakeAll(player, stacks));
        if (error != null) SendError(player, error);
        SendState(player, false);
    }

    private void OnBuyUpgradeNode(IServerPlayer player, BuyUpgradeNodePacket packet)
    {
        if (_manager == null || !Guid.TryParse(packet.ShipId, out var shipId)) return;
        // like the other ship actions, the node cost is taken only if the manager calls the
        // callback, and then all or nothing.
        var error = _manager.BuyUpgradeNode(player.PlayerUID, shipId, packet.NodeId,
            stacks => TryTakeAll(player, stacks));
        if (error != null) SendError(player, error);
        SendState(player, false);
    }

    private void OnRespecNode(IServerPlayer player, RespecNodePacket packet)
    {
        if (_manager == null || !Guid.TryParse(packet.ShipId, out var shipId)) return;
        var error = _manager.RespecNode(player.PlayerUID, shipId, packet.NodeId,
            stacks => TryTakeAll(player, stacks));
        if (error != null) SendError(player, error);
        SendState(player, false);
    }

    private void OnResetTree(IServerPlayer player, ResetTreePacket packet)
    {
        if (_manager == null || !Guid.TryParse(packet.ShipId, out var shipId)) return;
        // a reset is given no take callback, so no items are removed for it here.
        var error = _manager.ResetTree(player.PlayerUID, shipId);
        if (error != null) SendError(player, error);
        SendState(player, false);
    }

    private void OnCollectEarnings(IServerPlayer player, CollectEarningsPacket packet)
    {
        if (_manager == null || !Guid.TryParse(packet.ShipId, out var shipId)) return;
        // earnings arrive only on success and go through the same stack splitting as order
        // payouts.
        var error = _manager.CollectEarnings(player.PlayerUID, shipId, out var earnings);
        if (error != null) SendError(player, error);
        else GiveStacks(player, earnings);
        SendState(player, false);
    }

    /// <summary>
    /// every in-game error from this system is translated on the server before it is sent.
    /// </summary>
    private void SendError(IServerPlayer player, string langKey) =>
        player.SendIngameError("shiptrading", Lang.Get(langKey));

    // the catalog editor. authorization is server-side: if the tool reaches
    // here without the privilege, the packet does nothing.
    private void OnCatalogCommand(IServerPlayer player, CatalogAdminCommandPacket packet)
    {
        // without the privilege there is no reply at all, not even an error.
        if (!player.HasPrivilege(Privilege.controlserver)) return;
        string messageKey; string messageArg = ""; bool error = false;
        switch (packet.Action)
        {
            case CatalogAdminAction.Update:
                messageArg = (packet.Code ?? "").Trim();
                messageKey = UpdateCatalogEntry(messageArg, packet);
                // any key other than the updated one counts as an error, so a new error key in
                // UpdateCatalogEntry needs no change here.
                error = messageKey != "belvarex:shiptrading-catalog-msg-updated";
                break;
            case CatalogAdminAction.Save:
                try
                {
                    // writes the whole current config, so one save persists every staged catalog
                    // and currency edit at once.
                    _sapi!.StoreModConfig(_config, "shiptrading.json");
                    _catalogDirty = false;
                    messageKey = "belvarex:shiptrading-catalog-msg-saved";
                }
                catch (Exception e)
                {
                    _sapi!.Logger.Error("ShipTrading: catalog save failed: " + e.Message);
                    messageKey = "belvarex:shiptrading-catalog-err-save";
                    messageArg = e.Message;
                    error = true;
                }
                break;
            case CatalogAdminAction.Reload:
                // the staged edits are dropped and the screen told.
                try
                {
                    // a broken file throws before anything changes; the exception text reaches the
                    // screen as the message argument.
                    ReloadConfig();
                    messageKey = "belvarex:shiptrading-catalog-msg-reloaded";
                }
                catch (Exception e)
                {
                    _sapi!.Logger.Error("ShipTrading: catalog reload failed: " + e.Message);
                    messageKey = "belvarex:shiptrading-catalog-err-reload";
                    messageArg = e.Message;
                    error = true;
                }
                break;
            default:
                // unknown actions are dropped without a reply.
                return;
        }
        // every handled action ends with a full catalog state, so the screen always shows the
        // current values next to the result line.
        SendCatalogState(player, false, messageKey, messageArg, error);
    }

    // applies one resource row and returns the result key: an error key on a bad
    // price, a bad saturation volume or an unknown code leaves the catalog unchanged.
    private string UpdateCatalogEntry(string code, CatalogAdminCommandPacket packet)
    {
        // the first failure wins, in this order: empty or unknown code, non-positive price, bad
        // saturation volume; nothing is written until all of them pass.
        if (code.Length == 0 || !_config.Market.Resources.TryGetValue(code, out var entry))
            return "belvarex:shiptrading-catalog-err-unknown-code";
        if (packet.BasePrice <= 0) return "belvarex:shiptrading-catalog-err-price";
        // the packet value is unconstrained: zero, negative and NaN would make
        // every purchase and payout compute infinite busyness.
        if (packet.HasSaturation && !(packet.SaturationVolume > 0 && double.IsFinite(packet.SaturationVolume)))
            return "belvarex:shiptrading-catalog-err-saturation";
        // scarcity controls stay editable even for a code this build no longer
        // resolves: hiding them would trap the row with no way to fix it.
        entry.BasePrice = packet.BasePrice;
        // turning saturation off stores null, which SendCatalogState reports as HasSaturation
        // false with a volume of 0.
        entry.SaturationVolume = packet.HasSaturation ? packet.SaturationVolume : null;
        entry.Available = packet.Available;
        // edits live only in memory until Save; a Reload discards them.
        _catalogDirty = true;
        return "belvarex:shiptrading-catalog-msg-updated";
    }

    // the denomination mapping. same privilege gate as the rest of the catalog
    // tool. The result always goes out as a catalog state (staged values, result
    // line in the open screen).
    private void OnCurrencySet(IServerPlayer player, CurrencySetPacket packet)
    {
        if (!player.HasPrivilege(Privilege.controlserver)) return;
        // both inputs are trimmed, so stray spaces from the screen neither fail the resolve check
        // nor get stored.
        var denomination = (packet.Denomination ?? "").Trim();
        var code = (packet.Code ?? "").Trim();
        string messageKey; string messageArg = ""; bool error = false;
        // SetCurrencyCode gets a resolve check; it answers "code" for a code that does not
        // resolve, another non-null string for a bad denomination, and null when the mapping was
        // set.
        switch (_config.Market.SetCurrencyCode(denomination, code, c => Resolve(c) != null))
        {
            case "code":
                messageKey = "belvarex:shiptrading-currency-err-unknown-code";
                messageArg = code;
                error = true;
                break;
            // catches every non-null answer other than "code".
            case var denominationError when denominationError != null:
                messageKey = "belvarex:shiptrading-currency-err-denomination";
                messageArg = denomination;
                error = true;
                break;
            default:
                _catalogDirty = true;
                // denominations that collapse onto the same code are reported.
                var collapsed = _config.Market.CollapsedCurrencyPairs();
                // an empty code clears the denomination; that message wins over a collapse
                // warning.
                if (code.Length == 0)
                {
                    messageKey = "belvarex:shiptrading-currency-msg-cleared";
                    messageArg = denomination;
                }
                else if (collapsed.Count > 0)
                {
                    // Example: with copper and silver mapped to the same code, the argument lists
                    // the collapsed pairs joined by commas, and the mapping is still kept.
                    messageKey = "belvarex:shiptrading-currency-warn-equal";
                    messageArg = string.Join(", ", collapsed);
                }
                else
                {
                    messageKey = "belvarex:shiptrading-currency-msg-set";
                    messageArg = denomination + " = " + code;
                }
                break;
        }
        SendCatalogState(player, false, messageKey, messageArg, error);
    }

    // response channel for the catalog tool: the current catalog with its
    // staged edits.
    internal void SendCatalogState(IServerPlayer player, bool openScreen,
        string messageKey = "", string messageArg = "", bool isError = false)
    {
        // no-op on a client and for players without the privilege, so catalog data never goes out
        // to ordinary players.
        if (_sapi == null || !player.HasPrivilege(Privilege.controlserver)) return;
        var packet = new CatalogAdminStatePacket
        {
            OpenScreen = openScreen,
            GlobalSaturationVolume = _config.Market.SaturationVolume,
            Dirty = _catalogDirty,
            MessageKey = messageKey,
            MessageArg = messageArg,
            MessageIsError = isError
        };
        // ordinal ordering keeps the rows stable from one packet to the next.
        foreach (var (code, entry) in _config.Market.Resources.OrderBy(r => r.Key, StringComparer.Ordinal))
        {
            packet.Entries.Add(new CatalogEntryDto
            {
                Code = code,
                BasePrice = entry.BasePrice,
                HasSaturation = entry.SaturationVolume != null,
                SaturationVolume = entry.SaturationVolume ?? 0,
                Available = entry.Available,
                Resolved = Resolve(code) != null
            });
        }
        // the catalog screen always shows the full three-denomination contract;
        // the collapse set feeds the denomination rows.
        var collapsed = new HashSet<string>(StringComparer.Ordinal);
        // pairs arrive as strings joined by '=', and both sides are marked. Example:
        // "copper=silver" marks copper and silver, while gold stays unmarked.
        foreach (var pair in _config.Market.CollapsedCurrencyPairs())
        {
            var sides = pair.Split('=');
            collapsed.Add(sides[0]);
            collapsed.Add(sides[1]);
        }
        foreach (var (denomination, code) in new[]
            { ("copper", _config.Market.CurrencyCopper),
              ("silver", _config.Market.CurrencySilver),
              ("gold", _config.Market.CurrencyGold) })
        {
            packet.Currencies.Add(new CurrencyDto
            {
                Denomination = denomination,
                Code = code,
                Resolved = code.Length > 0 && Resolve(code) != null,
                Collapsed = collapsed.Contains(denomination)
            });
        }
        _sapi.Network.GetChannel(Channel).SendPacket(packet, player);
    }

    // one pass over the player's inventory: whether it carries a valid trade
    // doc, and the route ids its docs allow ("*" covers every route).
    private (bool Valid, HashSet<string> Routes) ScanTradeDocs(IServerPlayer player)
    {
        var routes = new HashSet<string>();
        bool valid = false;
        foreach (var slot in PlayerSlots(player))
        {
            if (slot.Itemstack?.Collectible is not ItemTradeDoc doc) continue;
            // any carried doc makes Valid true, whatever routes it allows.
            valid = true;
            foreach (var route in doc.GetAllowedRoutes(slot.Itemstack))
                routes.Add(route);
        }
        return (valid, routes);
    }

    // one use off the first doc that allows this lane: every use costs one
    // durability; a doc without durability is not worn.
    private void ConsumeDocUse(IServerPlayer player, string routeId)
    {
        foreach (var slot in PlayerSlots(player))
        {
            if (slot.Itemstack?.Collectible is not ItemTradeDoc doc) continue;
            var routes = doc.GetAllowedRoutes(slot.Itemstack);
            if (!routes.Contains("*") && !routes.Contains(routeId)) continue;
            // only the first matching doc is considered: if it has no durability the loop ends,
            // and later matching docs are not worn either.
            if (doc.GetMaxDurability(slot.Itemstack) <= 0) return;
            // one durability point per successful booking.
            doc.DamageItem(_sapi!.World, player.Entity, slot, 1);
            return;
        }
    }

    // every slot the player carries: hotbar and backpack, never the hotbar alone.
    private static IEnumerable<ItemSlot> PlayerSlots(IServerPlayer player) => ItemGroups.Slots(player);

    // world-API resolution only (Item before Block).
    private CollectibleObject? Resolve(string code)
    {
        // a code without a domain prefix is looked up in the game domain.
        var loc = AssetLocation.Create(code, "game");
        return _sapi!.World.GetItem(loc) ?? (CollectibleObject?)_sapi.World.GetBlock(loc);
    }

    // the catalog tools' "does this code resolve" check.
    internal bool CodeResolves(string code) => code.Length > 0 && Resolve(code) != null;

    /// <summary>
    /// ids are compared together with the item-or-block class, so an item and a block that share a
    /// numeric id do not match each other.
    /// </summary>
    private static bool Matches(ItemSlot slot, CollectibleObject collectible) =>
        slot.Itemstack?.Collectible?.Id == collectible.Id
        && slot.Itemstack.Class == collectible.ItemClass;

    // a requirement resolves to slots holding the item or block itself; a group
    // code to slots whose stack matches the group.
    private List<ItemSlot> SlotsFor(IServerPlayer player, string code)
    {
        // a plain code that does not resolve gives no slots, so counts come to 0 and takes remove
        // nothing.
        if (!ItemGroups.IsGroup(code))
        {
            var collectible = Resolve(code);
            if (collectible == null) return new List<ItemSlot>();
            return PlayerSlots(player).Where(s => Matches(s, collectible)).ToList();
        }
        return PlayerSlots(player)
            .Where(s => ItemGroups.Matches(_sapi!.World, code, s.Itemstack)).ToList();
    }

    /// <summary>
    /// group codes count every matching slot, plain codes only exact matches; an empty slot list
    /// sums to 0.
    /// </summary>
    private int CountOf(IServerPlayer player, string code) =>
        SlotsFor(player, code).Sum(s => s.Itemstack!.StackSize);

    // removes up to max units of a code; returns how many were actually taken.
    // not undoable, so callers only do this once the last check has passed.
    private int TakeFromInventory(IServerPlayer player, string code, int max)
    {
        // a zero or negative max takes nothing and touches no slot.
        if (max <= 0) return 0;
        int remaining = max;
        foreach (var slot in SlotsFor(player, code))
        {
            // Example: max 10 over slots holding 6 and 8 takes 6, then 4, and returns 10; with
            // only 3 units carried it returns 3.
            var take = Math.Min(remaining, slot.Itemstack!.StackSize);
            slot.TakeOut(take);
            slot.MarkDirty();
            remaining -= take;
            if (remaining <= 0) break;
        }
        return max - remaining;
    }

    /// <summary>
    /// all or nothing: quantities are summed per code and every count is checked before anything is
    /// taken. Example: plank 4, plank 6 and rope 2 need 10 planks and 2 rope; with 8 planks it
    /// returns false and takes nothing.
    /// </summary>
    private bool TryTakeAll(IServerPlayer player, List<StackDef> stacks)
    {
        var need = stacks.GroupBy(s => s.Code)
            .Select(g => (g.Key, Qty: g.Sum(s => s.Quantity))).ToList();
        foreach (var (code, qty) in need)
            if (CountOf(player, code) < qty) return false;
        foreach (var (code, qty) in need)
            TakeFromInventory(player, code, qty);
        return true;
    }

    /// <summary>
    /// unknown codes are skipped with a warning while the rest of the payout is still given.
    /// </summary>
    private void GiveStacks(IServerPlayer player, List<StackDef> stacks)
    {
        foreach (var def in stacks)
        {
            var collectible = Resolve(def.Code);
            if (collectible == null)
            {
                _sapi!.Logger.Warning($"ShipTrading: unknown payout code \"{def.Code}\", skipped");
                continue;
            }
            int remaining = def.Quantity;
            // Example: 150 units with a stack size of 64 go out as 64, 64 and 22; the floor of 1
            // keeps the loop ending if a collectible reports 0.
            int max = Math.Max(1, collectible.MaxStackSize);
            while (remaining > 0)
            {
                var amount = Math.Min(remaining, max);
                var itemstack = new ItemStack(collectible, amount);
                // what does not fit is dropped as an item entity at the player's position rather
                // than discarded.
                if (!player.InventoryManager.TryGiveItemstack(itemstack, true))
                    _sapi!.World.SpawnItemEntity(itemstack, player.Entity.Pos.XYZ);
                remaining -= amount;
            }
        }
    }

    private void OnRequestAtlas(IServerPlayer player, RequestAtlasPacket packet)
    {
        // copied to locals so the background task works with the manager and backend this request
        // saw.
        var manager = _manager;
        var backend = _backend;

        // a refresh request, or one that arrives before loading finished, is answered at once from
        // memory; SendState sends nothing while the manager is still null.
        if (!packet.OpenScreen || manager == null || backend == null || _sapi == null)
        {
            SendState(player, packet.OpenScreen);
            return;
        }

        // registration happens before the throttle, so an open that gets throttled still counts as
        // a viewer.
        RegisterAtlasViewer(player, packet);

        string uid = player.PlayerUID;
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        int cooldown = _config.StateReloadCooldownSeconds;
        int maxConcurrent = _config.MaxConcurrentStateReloads;

        // the atlas is presented from memory. The database read exists only
        // once per cooldown window, behind a per-player guard and a bounded
        // global guard. Over either bound one player still sees the memory
        // that is already on the server.
        if (_reloading.Contains(uid)
            || (cooldown > 0
                && _lastReloadUnixTs.TryGetValue(uid, out long last)
                && now - last < cooldown)
            || (maxConcurrent > 0 && _reloadsInFlight >= maxConcurrent))
        {
            // Example: with a cooldown of 30 and a reload started at second 1000, an open at 1020
            // is answered from memory and one at 1030 reloads. A cooldown or concurrency limit of
            // 0 switches that bound off.
            SendState(player, true);
            return;
        }
        // all three guards are set before the task starts; EndReload undoes the flag and the
        // counter on both outcomes.
        _reloading.Add(uid);
        _lastReloadUnixTs[uid] = now;
        _reloadsInFlight++;

        var sapi = _sapi;
        var version = _stateVersion;

        // the reads run off the main thread; the result is applied on it, and
        // only if the manager was not rebuilt meanwhile.
        Task.Run(async () =>
        {
            try
            {
                // the manager's pending writes land before the rows are read back.
                await manager.FlushWritesAsync();
                // the four reads run in sequence after the flush, so the rows include this
                // server's own pending writes.
                var ships = await backend.LoadShipsAsync();
                var orders = await backend.LoadOrdersAsync();
                var logs = await backend.LoadLogsAsync();
                var market = await backend.LoadMarketAsync();
                sapi.Event.EnqueueMainThreadTask(() =>
                {
                    // the guards are released even when the result is then thrown away.
                    EndReload(uid);
                    // a config reload may have rebuilt the manager while the
                    // reads were in flight.
                    if (_manager != manager) return;
                    // the rows read back go through the same Initialize used at load, so the
                    // reload applies to the manager as a whole, not only to the requesting player;
                    // it is skipped when the state changed in memory while the reads ran.
                    if (_stateVersion == version)
                        manager.Initialize(ships, orders, logs, market);
                    // the player may have left while the reads ran; then no packet is sent.
                    if (OnlinePlayer(uid) is IServerPlayer p) SendState(p, true);
                }, "shiptrading-reload-state");
            }
            catch (Exception e)
            {
                sapi.Logger.Error("ShipTrading: state reload failed, answering from memory: " + e.Message);
                sapi.Event.EnqueueMainThreadTask(() =>
                {
                    EndReload(uid);
                    if (OnlinePlayer(uid) is IServerPlayer p) SendState(p, true);
                }, "shiptrading-reload-fallback");
            }
        });
    }

    // records the player as a viewer of the atlas block they opened.
    private void RegisterAtlasViewer(IServerPlayer player, RequestAtlasPacket packet)
    {
        // the position is the one the client sent; when no atlas block entity is there, the open
        // is only logged and the state is still sent.
        var atlasPos = new BlockPos(packet.PosX, packet.PosY, packet.PosZ);
        var be = _sapi?.World.BlockAccessor.GetBlockEntity(atlasPos) as AtlasBlockEntity;
        if (be == null)
        {
            _sapi?.Logger.Warning($"ShipTrading: atlas open from {player.PlayerName} at {atlasPos} found no atlas block");
            return;
        }
        be.AddViewer(player.PlayerUID);
    }

    private void OnCloseAtlas(IServerPlayer player, CloseAtlasPacket packet)
    {
        var atlasPos = new BlockPos(packet.PosX, packet.PosY, packet.PosZ);
        var be = _sapi?.World.BlockAccessor.GetBlockEntity(atlasPos) as AtlasBlockEntity;
        if (be == null)
        {
            _sapi?.Logger.Warning($"ShipTrading: atlas close from {player.PlayerName} at {atlasPos} found no atlas block");
            return;
        }
        // false means the UID was not in that block's viewer set; the close is only logged.
        if (!be.RemoveViewer(player.PlayerUID))
            _sapi?.Logger.Warning($"ShipTrading: atlas close from {player.PlayerName} at {atlasPos} rejected, that player never opened it");
    }

    // drops the player from every atlas viewer set on disconnect.
    private void OnPlayerDisconnect(IServerPlayer player)
    {
        // covers every atlas block entity, so a player who opened several atlases is removed from
        // all of them.
        int cleared = AtlasBlockEntity.PurgeViewerEverywhere(player.PlayerUID);
        if (cleared > 0)
            _sapi?.Logger.Debug($"ShipTrading: dropped {player.PlayerName} from {cleared} atlas viewer set(s) on disconnect");
    }

    /// <summary>
    /// called once per started reload, on the main thread, so the counter goes back to where it was
    /// before the reload began.
    /// </summary>
    private void EndReload(string playerUid)
    {
        _reloading.Remove(playerUid);
        _reloadsInFlight--;
    }

    /// <summary>
    /// built fresh per player and per call by AtlasSnapshotBuilder; nothing is sent before the
    /// manager exists or on a client.
    /// </summary>
    internal void SendState(IServerPlayer player, bool openScreen)
    {
        if (_manager == null || _sapi == null) return;
        // every change made through the packet handlers ends with a refresh send.
        if (!openScreen) _stateVersion++;
        var packet = AtlasSnapshotBuilder.Build(_manager, _config, player, openScreen);
        _sapi.Network.GetChannel(Channel).SendPacket(packet, player);
    }

    private static List<StackDto> Stacks(List<StackDef> defs) =>
        defs.ConvertAll(d => new StackDto { Code = d.Code, Quantity = d.Quantity });

    // the price board of every port the route table names: one row per port and
    // sellable resource, with the trend already computed.
    private List<MarketPriceDto> BuildMarketPrices(ShipTradingManager manager)
    {
        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var ports = _config.Routes.Select(r => r.PortId)
            .Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
        var rows = new List<MarketPriceDto>();
        foreach (var port in ports)
            foreach (var (code, entry) in _config.Market.Resources)
            {
                var record = manager.GetOrCreateMarketEntry(port, code);
                rows.Add(new MarketPriceDto
                {
                    PortId = port, ResourceCode = code,
                    Price = MarketPricing.SellPrice(record, _config.Market, entry, nowMs),
                    Trend = MarketPricing.Trend(record, _config.Market, entry, nowMs)
                });
            }
        return rows;
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        // the client keeps its own API handle; none of the server fields are set on this side.
        _capi = api;
        api.Network.GetChannel(Channel)
            .SetMessageHandler<AtlasStatePacket>(OnAtlasState)
            .SetMessageHandler<CatalogAdminStatePacket>(OnCatalogState);
        api.Logger.Notification("[AtlasDebug] ShipTrading client packet handler registered");
    }

    private void OnCatalogState(CatalogAdminStatePacket packet)
    {
        if (_capi == null) return;
        // the model is updated on every packet, so an open screen sees new results and staged
        // values; a screen is created only when asked for and none is open.
        _catalogModel.Apply(packet);
        if (!packet.OpenScreen || _catalogScreen != null) return;
        // the close callback clears the field, so the next open request builds a new screen.
        _catalogScreen = new CatalogAdminScreen(_capi, _catalogModel, () => _catalogScreen = null);
        _catalogScreen.TryOpen();
    }

    public void RequestOpen(BlockPos pos)
    {
        // an earlier request may have succeeded on the server while its reply is still
        // travelling. A second dialog otherwise makes both receive the same shared
        // view, and its close callback removes the whole shared client view again.
        var atlasGui = ShipWidgets.Atlas.AtlasGuiModSystem.Instance;
        if (atlasGui?.IsOpen == true)
        {
            _capi?.Logger.Notification("[AtlasDebug] Ignored duplicate Atlas open request while the screen is open");
            return;
        }
        // remembered before the request leaves.
        atlasGui?.ArmAtlasBlock(pos);
        _capi?.Logger.Notification("[AtlasDebug] Sending Atlas open request to the server");
        _capi?.Network.GetChannel(Channel).SendPacket(new RequestAtlasPacket
        {
            OpenScreen = true, PosX = pos.X, PosY = pos.Y, PosZ = pos.Z
        });
    }

    private void OnAtlasState(AtlasStatePacket packet)
    {
        // state packets are ignored when the atlas GUI mod system is not loaded.
        if (_capi == null || ShipWidgets.Atlas.AtlasGuiModSystem.Instance == null) return;
        _capi.Logger.Notification($"[AtlasDebug] Received Atlas state; openScreen={packet.OpenScreen}");
        var vm = BuildViewData(packet);
        // an open packet opens the screen with fresh network actions; any other packet only
        // refreshes the view already shown.
        if (packet.OpenScreen)
        {
            ShipWidgets.Atlas.AtlasGuiModSystem.Instance.Open(vm, new NetworkAtlasActions(_capi));
        }
        else
        {
            ShipWidgets.Atlas.AtlasGuiModSystem.Instance.Refresh(vm);
        }
    }

    /// <summary>
    /// turns the packet into view models: null lists become empty, malformed ids become Guid.Empty,
    /// and undefined log category and policy values fall back to Fleet and Balanced. Ship and
    /// order status numbers are cast as they come.
    /// </summary>
    private ShipWidgets.Atlas.AtlasViewData BuildViewData(AtlasStatePacket p)
    {
        return new ShipWidgets.Atlas.AtlasViewData
        {
            MaxActiveOrders = p.MaxActiveOrders,
            ActiveOrderCount = p.ActiveOrderCount,
            HasTradeDoc = p.HasTradeDoc,
            InsuranceCostPercent = p.InsuranceCostPercent,
            Routes = (p.Routes ?? new List<RouteDto>()).Select(r => new ShipWidgets.Atlas.AtlasRouteVm
                {
                    Id = r.Id, Name = r.Name, Destination = r.Destination, PortId = r.PortId,
                    Tier = r.Tier, DurationMinutes = r.DurationMinutes, Inputs = Amounts(r.Inputs),
                    Outputs = Amounts(r.Outputs), Unlocked = r.Unlocked, BaseFailChance = r.BaseFailChance
                }).ToList(),
            Ships = (p.Ships ?? new List<ShipDto>()).Select(s => new ShipWidgets.Atlas.AtlasShipVm
                {
                    Id = Guid.TryParse(s.Id, out var id) ? id : Guid.Empty,
                    Name = s.Name, OwnerName = s.OwnerName, IsMine = s.IsMine, IsImperial = s.IsImperial,
                    Tier = s.Tier, Status = (ShipWidgets.Atlas.AtlasShipStatus)s.Status,
                    Rent = Amounts(s.Rent), Hull = s.Hull, Sails = s.Sails, Crew = s.Crew,
                    CanTakeLot = s.CanTakeLot, Condition = s.Condition, TierPoints = s.TierPoints,
                    PointsForNextTier = s.PointsForNextTier,
                    PurchasedNodes = new List<int>(s.PurchasedNodes), CompletedVoyages = s.CompletedVoyages,
                    Specialization = s.Specialization,
                    TreeResetUsed = s.TreeResetUsed, Earnings = Amounts(s.Earnings),
                    NodeAvailabilities = (s.NodeAvailabilities ?? new List<NodeAvailabilityDto>())
                        .ToDictionary(n => n.NodeId, n => new ShipWidgets.Atlas.NodeAvailabilityVm
                        {
                            NodeId = n.NodeId, IsBought = n.IsBought,
                            IsSpecLocked = n.IsSpecLocked, IsUnlocked = n.IsUnlocked
                        }),
                    RepairCosts = RepairCosts(s.RepairCosts)
                }).ToList(),
            Orders = (p.Orders ?? new List<OrderDto>()).Select(o => new ShipWidgets.Atlas.AtlasOrderVm
                {
                    Id = Guid.TryParse(o.Id, out var id) ? id : Guid.Empty,
                    RouteName = o.RouteName, Tier = o.Tier, ShipName = o.ShipName,
                    Policy = (VoyagePolicy)o.Policy, Status = (ShipWidgets.Atlas.AtlasOrderStatus)o.Status,
                    StartUnixTs = o.StartUnixTs, EndUnixTs = o.EndUnixTs, DepartUnixTs = o.DepartUnixTs,
                    Insured = o.Insured,
                    RouteId = o.RouteId, Cargo = Amounts(o.Cargo), ExtraCargo = Amounts(o.ExtraCargo),
                    LotUnits = o.LotUnits, LoadedUnits = o.LoadedUnits, LoadWindows = o.LoadWindows,
                    WasBumped = o.WasBumped, Arriving = Amounts(o.Arriving)
                }).ToList(),
            Log = (p.Log ?? new List<LogDto>()).Select(l => new ShipWidgets.Atlas.AtlasLogEntryVm
                {
                    UnixTs = l.UnixTs, Category = Enum.IsDefined(typeof(ShipLogCategory), l.Category) ? (ShipLogCategory)l.Category : ShipLogCategory.Fleet,
                    RouteName = l.RouteName, ShipName = l.ShipName, Title = l.Title, Body = l.Body,
                    IsLoss = l.IsLoss, IsWreck = l.IsWreck, LossRatio = l.LossRatio,
                    Insured = l.Insured
                }).ToList(),
            // the full price board: every port the route table names x its
            // sellable resources, prices and trend computed server-side.
            MarketPrices = (p.MarketPrices ?? new List<MarketPriceDto>()).Select(m => new ShipWidgets.Atlas.AtlasMarketPriceVm
                {
                    PortId = m.PortId, ResourceCode = m.ResourceCode, Price = m.Price, Trend = m.Trend
                }).ToList(),
            ImperialTax = p.ImperialTax,
            UpgradeNodes = (p.UpgradeNodes ?? new List<NodeDefDto>())
                .Select(n => ShipStats.CopyStats(n, new ShipWidgets.Atlas.AtlasUpgradeNodeVm
                {
                    Id = n.Id,
                    Codename = n.Codename,
                    IconPath = n.IconPath,
                    SpecializationGroup = n.SpecializationGroup ?? "",
                    TierPoints = n.TierPoints,
                    Cost = Amounts(n.Cost),
                    RequiredVoyages = n.RequiredVoyages,
                    Prerequisites = new List<int>(n.Prerequisites ?? new List<int>()),
                    Connections = new List<int>(n.Connections ?? new List<int>()),
                    Position = n.Position == null
                        ? null
                        : new ShipWidgets.Atlas.NodePositionVm { X = n.Position.X, Y = n.Position.Y },
                    Keystone = n.Keystone,
                    Specialization = n.Specialization,
                    DisableBreakdown = n.DisableBreakdown,
                    DisableCrewFailReduction = n.DisableCrewFailReduction,
                    ExtraParallelOrders = n.ExtraParallelOrders,
                    HoldLots = n.HoldLots
                })).ToList(),
            MaxPurchasedNodes = p.MaxPurchasedNodes,
            MinLoadFraction = p.MinLoadFraction,
            MaxLoadWindows = p.MaxLoadWindows,
            ContractBonusPercent = p.ContractBonusPercent,
            OwnerSharePercent = p.OwnerSharePercent,
            PointsForTier2 = p.PointsForTier2,
            PointsForTier3 = p.PointsForTier3,
            TierUpShipIds = (p.TierUpShipIds ?? new List<string>())
                .Select(s => Guid.TryParse(s, out var id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty)
                .ToList(),
            Policies = (p.Policies ?? new List<PolicyDefDto>())
                .Select(d => new ShipWidgets.Atlas.AtlasPolicyVm
                {
                    Policy = Enum.IsDefined(typeof(VoyagePolicy), d.Policy) ? (VoyagePolicy)d.Policy : VoyagePolicy.Balanced,
                    FailChanceMult = d.FailChanceMult,
                    PayoutMult = d.PayoutMult,
                    BreakdownChanceMult = d.BreakdownChanceMult,
                    DurationMult = d.DurationMult
                }).ToList(),
            BreakdownBaseChance = p.BreakdownBaseChance,
            WearFailScale = p.WearFailScale,
            WearBreakdownScale = p.WearBreakdownScale,
            CurrencyCopper = p.CurrencyCopper
        };
    }
    // game item lookup for a packet line: the name the game itself shows.
    // The code is surfaced only when the game no longer knows it.
    private static string ItemNameOf(ICoreAPI api, string code)
    {
        // items before blocks, with domain-less codes taken from the game domain; the raw code is
        // returned when nothing resolves or the stack has no name.
        var loc = AssetLocation.Create(code, "game");
        var collectible = (CollectibleObject?)api.World.GetItem(loc) ?? api.World.GetBlock(loc);
        return collectible != null ? new ItemStack(collectible, 1).GetName() ?? code : code;
    }

    /// <summary>
    /// the client-side counterpart of ItemNameOf: the name is the game's own, else a group's
    /// translated name, else the raw code; Code is the resolved full code when the collectible is
    /// known.
    /// </summary>
    private List<ShipWidgets.Atlas.AtlasItemAmount> Amounts(List<StackDto> dtos) =>
        (dtos ?? new List<StackDto>()).Select(d =>
        {
            var loc = AssetLocation.Create(d.Code, "game");
            var collectible = _capi!.World.GetItem(loc) ?? (CollectibleObject?)_capi.World.GetBlock(loc);
            var stack = collectible != null ? new ItemStack(collectible, 1) : null;
            return new ShipWidgets.Atlas.AtlasItemAmount
            {
                Stack = stack,
                Name = stack?.GetName() ?? (ItemGroups.IsGroup(d.Code) ? Lang.Get(ItemGroups.NameKey(d.Code)) : d.Code),
                Code = stack?.Collectible?.Code?.ToString() ?? d.Code,
                Quantity = d.Quantity,
                Deposited = d.Deposited
            };
        }).ToList();

    /// <summary>
    /// an undefined part number is shown as Hull, matching how OnRepairShip treats it on the
    /// server.
    /// </summary>
    private List<ShipWidgets.Atlas.AtlasRepairCostVm> RepairCosts(List<RepairCostDto> dtos) =>
        (dtos ?? new List<RepairCostDto>()).Select(d => new ShipWidgets.Atlas.AtlasRepairCostVm
        {
            Part = Enum.IsDefined(typeof(ShipPart), d.Part) ? (ShipPart)d.Part : ShipPart.Hull,
            Cost = Amounts(d.Cost)
        }).ToList();
    public override void Dispose()
    {
        // unhooks the disconnect handler and releases the backend and the
        // catalog screen.
        if (_sapi != null) _sapi.Event.PlayerDisconnect -= OnPlayerDisconnect;
        _backend?.Dispose();
        _backend = null;
        _catalogScreen?.TryClose();
        _catalogScreen = null;
        _catalogModel.Dispose();
        // an instance that has since taken over Instance is left in place.
        if (Instance == this) Instance = null;
        base.Dispose();
    }
}
