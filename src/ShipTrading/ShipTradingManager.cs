/*
 * Keeps the ship-trading state in memory: ships keyed by id, orders, voyage logs and per-port
 * market entries. Booking, deposit, departure and resolution calls change that state, and each
 * change is mirrored to the backend through Persist without waiting for it. Initialize must run
 * once before anything else; it loads the persisted records and rebuilds the imperial ships from
 * config. An order moves from Loading to ReadyToSend as deposits fill it, and to InTransit when
 * DepartDueVoyages sails it with its ship's other lots. ResolveDueOrders then hands each voyage to
 * VoyageResolver, and the order pays out as items or as market coin. Player ships keep a departure
 * window in DepartUnixTs; booking and deposits arm it and the timing pass uses it up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Vintagestory.API.Config;

namespace belvarex.ShipTrading;

/// <summary>
/// ShipTrading domain core: the order book, ship fleet, voyage payout and the periodic
/// departure simulation. Backend writes are fire-and-forget and never block the caller.
/// </summary>
public partial class ShipTradingManager
{
    /// <summary>
    /// Only config and backend are required. By default rolls come from a fresh Random, time is the
    /// wall clock in Unix seconds, logging does nothing, and item names come back as their codes,
    /// so tests can inject fixed rolls and a fixed clock.
    /// </summary>
    public ShipTradingManager(ShipTradingConfig config, IShipTradingBackend backend,
        Func<double>? rng = null, Func<long>? now = null, Action<string>? log = null,
        Func<string, string>? itemName = null)
    {
        _config = config;
        _backend = backend;
        _rng = rng ?? new Random().NextDouble;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        _log = log ?? (_ => { });
        _itemName = itemName ?? (code => code);
    }

    /// <summary>Invoked when a loading lot is bumped off its ship after too many failed
    /// load windows — the caller notifies the owning player.</summary>
    public event Action<TradeShip, TradeOrder>? LotBumped;

    /// <summary>Log tag prefix for the per-purchase aggregated node-unlock log entries.</summary>
    private const string NodeLogTag = "fleet:node:";

    private readonly ShipTradingConfig _config;
    private readonly IShipTradingBackend _backend;
    private readonly Func<double> _rng;
    /// <summary>
    /// Returns Unix seconds; the market code multiplies it by 1000 where MarketPricing works in
    /// milliseconds.
    /// </summary>
    private readonly Func<long> _now;
    private readonly Action<string> _log;
    private readonly Func<string, string> _itemName;

    /// <summary>
    /// Holds both player and imperial ships. Imperial entries are rebuilt from config on every
    /// Initialize and are never taken from the persisted list.
    /// </summary>
    private readonly Dictionary<Guid, TradeShip> _ships = new();
    /// <summary>
    /// An order stays here from booking until it is collected or cancelled; its status changes in
    /// place, and bumped or stranded lots stay as Arrived until collected.
    /// </summary>
    private readonly List<TradeOrder> _orders = new();
    /// <summary>
    /// Shared by voyage and fleet entries; PruneLogs trims it per player after each append.
    /// </summary>
    private readonly List<VoyageLogEntry> _logs = new();

    /// <summary>Mutable market state per (port, resource).</summary>
    private readonly Dictionary<(string PortId, string ResourceCode), MarketEntry> _market = new();

    /// <summary>In-flight fire-and-forget backend writes. Tests <see cref="FlushWritesAsync"/> before
    /// relying on persisted state; production code never awaits them.</summary>
    private readonly List<Task> _writes = new();

    /// <summary>
    /// Loads persisted ships, orders and logs, and seeds the fixed imperial ships. Call exactly once
    /// after construction and before serving requests. Ship ids are whatever the backend keyed them
    /// by, so a restart keeps owner links intact.
    /// </summary>
    public void Initialize(List<TradeShip> ships, List<TradeOrder> orders, List<VoyageLogEntry> logs,
        List<MarketEntry>? market = null)
    {
        // Clearing first makes a repeated call replace the loaded state instead of appending to
        // it.
        _ships.Clear();
        _orders.Clear();
        _logs.Clear();
        _market.Clear();

        // Persisted imperial ships are skipped because the loop below recreates them from the
        // config catalogue.
        foreach (var ship in ships.Where(s => !s.IsImperial)) {
            _ships[ship.Id] = ship;
            // A record without a node list gets an empty one, so the tier and modifier code can
            // always enumerate it.
            ship.PurchasedNodes ??= new List<int>();
            // Tier is re-derived from the bought nodes against the current thresholds; a climb
            // found here also queues a tier-up notice for the owner.
            if (RefreshTier(ship)) Persist(() => _backend.SaveShipAsync(ship));
        }
        for (var i = 0; i < _config.ImperialShips.Count; i++) {
            var def = _config.ImperialShips[i];
            // The same catalogue index yields the same Guid on every start, so orders booked on an
            // imperial ship still find it after a reload.
            var id = ImperialShipId(i);
            var imperial = new TradeShip {
                Id = id,
                Name = def.Name,
                Tier = def.Tier,
                IsImperial = true,
                OwnerUID = "",
                OwnerName = "",
                RentPrice = StackDef.CloneList(def.Rent),
            };
            _ships[id] = imperial;
        }
        _orders.AddRange(orders);
        _logs.AddRange(logs);
        // A later entry with the same port and resource overwrites an earlier one.
        foreach (var entry in market ?? new List<MarketEntry>()) _market[(entry.PortId, entry.ResourceCode)] = entry;
        // Settle wear into the stored status.
        foreach (var ship in _ships.Values.Where(s => !s.IsImperial).ToList()) {
            // Runs only after the orders are loaded, because the derived status depends on
            // VoyagesAtSea, which counts this ship's InTransit orders.
            if (RefreshDamageStatus(ship)) Persist(() => _backend.SaveShipAsync(ship));
        }
    }

    // ---- queries --------------------------------------------------------------------------------

    /// <summary>Deterministic id for the fixed imperial ship at catalogue <paramref name="index"/>, so
    /// a restart keeps tracking the same hull.</summary>
    public static Guid ImperialShipId(int index) =>
        new(MD5.HashData(Encoding.UTF8.GetBytes($"belvarex-imperial-ship-{index}")));

    public IReadOnlyCollection<TradeShip> AllShips => _ships.Values;
    public IReadOnlyList<TradeOrder> AllOrders => _orders;
    public IReadOnlyList<VoyageLogEntry> AllLogs => _logs;
    public IReadOnlyCollection<MarketEntry> AllMarketEntries => _market.Values;
    public ShipTradingConfig Config => _config;

    public TradeShip? GetShip(Guid id) => _ships.GetValueOrDefault(id);

    public List<TradeOrder> OrdersOf(string playerUid) =>
        _orders.Where(o => o.PlayerUID == playerUid).ToList();

    public TradeOrder? GetOrder(Guid orderId) => _orders.FirstOrDefault(o => o.Id == orderId);

    public List<VoyageLogEntry> LogsOf(string playerUid) =>
        _logs.Where(l => l.PlayerUID == playerUid).OrderByDescending(l => l.UnixTs).ToList();

    /// <summary>
    /// BookOrder compares this count against MaxActiveOrdersPerPlayer.
    /// </summary>
    public int ActiveOrderCount(string playerUid) =>
        _orders.Count(o => o.PlayerUID == playerUid && o.IsActive);

    private ShipUpgradeState UpgradeStateOf(TradeShip ship) =>
        ship.GetUpgradeState(_config.UpgradeTree, _config.MaxPurchasedNodes);

    /// <summary>Derived, never persisted: which nodes are bought / spec-locked / unlocked for this
    /// ship right now.</summary>
    public List<NodeAvailabilityDto> ComputeNodeAvailabilities(TradeShip ship)
    {
        var list = new List<NodeAvailabilityDto>();
        // One upgrade state is built once and queried for every node of the tree, so the result
        // covers bought and unbought nodes alike.
        var state = UpgradeStateOf(ship);
        foreach (var node in _config.UpgradeTree.Nodes.Values) {
            list.Add(new NodeAvailabilityDto {
                NodeId = node.Id,
                IsBought = state.IsAllocated(node.Id),
                IsSpecLocked = state.IsSpecLocked(node),
                IsUnlocked = state.CanAllocate(node),
            });
        }
        return list;
    }

    /// <summary>Sum of the TierPoints of the ship's bought nodes.</summary>
    public int GetTierPoints(TradeShip ship)
    {
        var points = 0;
        foreach (var nodeId in ship.PurchasedNodes) {
            // Ids missing from the current tree add nothing, so a node dropped from config stops
            // counting toward tier.
            if (_config.UpgradeTree.Nodes.TryGetValue(nodeId, out var node)) points += node.TierPoints;
        }
        return points;
    }

    /// <summary>The tier a point total entitles (thresholds config-driven, clamped to
    /// <see cref="ShipTradingConfig.MaxShipTier"/>).</summary>
    public int TierForPoints(int points) =>
        Math.Clamp(points >= _config.PointsForTier3 ? 3 : points >= _config.PointsForTier2 ? 2 : 1, 1,
            _config.MaxShipTier);

    /// <summary>Points toward the next tier up, 0 when the ship is at the cap (or imperial).</summary>
    public int PointsForNextTier(TradeShip ship)
    {
        if (ship.IsImperial) return 0; // Imperial ships never change tier.
        var have = GetTierPoints(ship);
        // Returns the threshold total, not the gap: a ship holding 3 points with PointsForTier2 =
        // 5 gets 5. A tier the cap forbids is never offered as a target.
        if (_config.MaxShipTier >= 2 && have < _config.PointsForTier2) return _config.PointsForTier2;
        if (_config.MaxShipTier >= 3 && have < _config.PointsForTier3) return _config.PointsForTier3;
        // The ship already holds every threshold the cap allows.
        return 0;
    }

    // Manager-only state (never persisted): ships that crossed a tier threshold this session,
    // surfaced to their owner exactly once via TakeTierUps.
    private readonly HashSet<Guid> _tierUps = new();

    /// <summary>Re-derives <see cref="TradeShip.Tier"/> from the bought nodes' TierPoints,
    /// recording a one-shot tier-up notice when the ship climbed. Returns true when the tier
    /// changed (the caller persists).</summary>
    public bool RefreshTier(TradeShip ship)
    {
        if (ship.IsImperial) return false; // Imperial ships never change tier.
        // Example: with PointsForTier2 = 5, PointsForTier3 = 12 and MaxShipTier 2, a ship with 14
        // points gets 3 from the thresholds and the clamp returns 2; with no nodes it gets tier 1.
        var next = TierForPoints(GetTierPoints(ship));
        if (ship.Tier == next) return false;
        if (next > ship.Tier) _tierUps.Add(ship.Id); // Only climbs notice; respec-down is silent.
        ship.Tier = next;
        return true;
    }

    /// <summary>Derives the damage status: in transit while a voyage is at sea, damaged when the hull
    /// is below the sailable floor, healthy otherwise. Returns true when the stored status changed
    /// (the caller persists).</summary>
    private bool RefreshDamageStatus(TradeShip ship)
    {
        if (ship.IsImperial) return false;
        // The at-sea check comes first, so a worn hull reads InTransit until its voyages resolve.
        // HullMinSailable is the same floor that CanTakeLot and DepartDueVoyages check.
        var derived = VoyagesAtSea(ship.Id) > 0 ? TradeShipStatus.InTransit
            : ship.Hull < _config.HullMinSailable ? TradeShipStatus.Damaged
            : TradeShipStatus.Available;
        if (ship.Status == derived) return false;
        ship.Status = derived;
        return true;
    }

    /// <summary>Drains the pending tier-up notices of one player: returns the ids of their ships
    /// that climbed since the last call, each exactly once.</summary>
    public List<Guid> TakeTierUps(string playerUid)
    {
        _tierUps.RemoveWhere(id => !_ships.ContainsKey(id)); // forget dead ships
        if (_tierUps.Count == 0) return new List<Guid>();
        // Only the asking player's ships are taken; other owners' notices stay queued until they
        // call.
        var toNotify = _ships.Values
            .Where(s => s.OwnerUID == playerUid && _tierUps.Contains(s.Id))
            .Select(s => s.Id)
            .ToList();
        foreach (var id in toNotify) _tierUps.Remove(id);
        return toNotify;
    }

    /// <summary>Aggregate of the ship's purchased nodes (neutral for imperial ships).
    /// Recomputed on demand, never persisted.</summary>
    public ShipModifiers GetShipModifiers(TradeShip ship)
        => ship.IsImperial ? new ShipModifiers() : ShipModifiers.From(NodesOf(ship.PurchasedNodes));

    /// <summary>Modifiers in force for a voyage's orders: a departed lot uses the departure
    /// loadout snapshot; lots without one fall back to the live loadout.</summary>
    private ShipModifiers ModsAtDeparture(TradeShip? ship, TradeOrder lead)
    {
        if (ship == null || ship.IsImperial) return new ShipModifiers();
        // Depart sets DepartNodes, so an upgrade bought while a voyage is at sea does not change
        // that voyage's outcome.
        return lead.DepartNodes != null
            ? ShipModifiers.From(NodesOf(lead.DepartNodes))
            : GetShipModifiers(ship);
    }

    /// <summary>Modifiers after a hypothetical node purchase — the UI's cost preview.</summary>
    public ShipModifiers PreviewShipModifiers(TradeShip ship, int nodeId)
    {
        if (ship.IsImperial) return new ShipModifiers();
        // If the node is already owned, the current loadout is previewed unchanged; Append builds
        // a new sequence and leaves PurchasedNodes untouched.
        var hypothetical = ship.PurchasedNodes.Contains(nodeId)
            ? ship.PurchasedNodes
            : ship.PurchasedNodes.Append(nodeId);
        return ShipModifiers.From(NodesOf(hypothetical));
    }

    private IEnumerable<UpgradeNodeDef> NodesOf(IEnumerable<int> nodeIds)
        => nodeIds.Select(id => _config.UpgradeTree.Nodes.GetValueOrDefault(id)!);

    // ---- booking --------------------------------------------------------------------------------

    /// <summary>
    /// Books a pickup for <paramref name="playerUid"/>. <paramref name="shipId"/> null books an
    /// imperial barge; a ship id books a lot on that ship, joining its loading hold when the route
    /// matches and a slot is free.
    /// </summary>
    /// <returns>null on success; otherwise a translation key.</returns>
    public string? BookOrder(string playerUid, string routeId, Guid? shipId, VoyagePolicy policy,
        bool routeUnlocked, out TradeOrder? order, bool insured = false,
        Func<List<StackDef>, bool>? tryChargeRent = null, string playerName = "")
    {
        // order stays null on every failure path.
        order = null;
        var route = _config.Route(routeId);
        // The checks run in a fixed order and the first failure decides the key: route, document
        // unlock, order cap, suspension, then the ship checks.
        if (route == null) return "belvarex:shiptrading-err-route-not-found";
        if (!routeUnlocked) return "belvarex:shiptrading-err-doc-missing";
        if (ActiveOrderCount(playerUid) >= _config.MaxActiveOrdersPerPlayer) {
            return "belvarex:shiptrading-err-limit-reached";
        }
        if (_config.IsRouteSuspended(route)) {
            return "belvarex:shiptrading-err-resource-unavailable";
        }

        TradeShip? ship = null;
        // Guid.Empty is treated like null, as a booking without a player-chosen ship.
        if (shipId is { } wanted && wanted != Guid.Empty) {
            ship = GetShip(wanted);
            if (ship == null) return "belvarex:shiptrading-err-ship-not-found";
            // A ship below the route's tier cannot take the lot, whether it is a player ship or an
            // imperial one.
            if (ship.Tier < route.Tier) return "belvarex:shiptrading-err-ship-tier";
            // CanTakeLot returns null for imperial ships, so hull, destination, hold capacity and
            // sea slots are checked only on player ships.
            if (CanTakeLot(ship, routeId) is { } fit) return fit; // joins a matching lot
        } else if (route.Tier > 0) {
            // Only tier-0 routes can be booked without naming a ship.
            return "belvarex:shiptrading-err-ship-required";
        }

        // Booking on a ship: the rent is charged before the order is placed.
        var insurancePaid = false;
        // Rent is charged only after every validation above has passed, so a booking refused
        // earlier takes nothing. A null tryChargeRent lets the charge succeed without payment.
        if (ship != null) {
            var rentError = ChargeRent(ship, insured, tryChargeRent, out insurancePaid);
            if (rentError != null) return rentError;
        }
        // insurancePaid becomes true only when ChargeRent actually charged with insurance, so an
        // insured request that went uncharged is refused here.
        if (insured && !insurancePaid) return "belvarex:shiptrading-err-insurance-unavailable";

        // The booking timestamp set here later orders lots within a hold and within a resolved
        // voyage, and RequiredInputs fixes the lot's target from the route at booking time.
        order = new TradeOrder {
            PlayerUID = playerUid,
            PlayerName = playerName,
            RouteId = routeId,
            ShipId = ship?.Id ?? Guid.Empty,
            Policy = policy,
            Insured = insurancePaid,
            Status = TradeOrderStatus.Loading,
            BookedUnixTs = _now(),
            RequiredInputs = StackDef.CloneList(route.Inputs),
        };
        _orders.Add(order);
        // Copied to a local because C# lambdas cannot capture an out parameter.
        var booked = order;
        Persist(() => _backend.SaveOrderAsync(booked));
        // The first lot on an idle player ship starts the departure window; later lots join the
        // window already running.
        if (ship is { IsImperial: false } && ship.DepartUnixTs == 0) ArmLoadWindow(ship, order);
        _log($"ShipTrading: order {order.Id} booked by {playerUid} route={routeId} " +
             $"ship={order.ShipId} policy={policy} insured={order.Insured}");
        return null;
    }

    // ---- lot/hold mechanics ---------------------------------------------------------------------

    /// <summary>Lots a player ship can load at once — purchased hold lots add on top of the
    /// base hold, capped by config. Imperial barges report the cap alone.</summary>
    public int HoldCapacity(TradeShip ship)
        => ship.IsImperial ? Math.Max(1, _config.HoldLotsCap)
            : Math.Clamp(1 + GetShipModifiers(ship).HoldLots, 1, Math.Max(1, _config.HoldLotsCap));

    /// <summary>The number of active orders booked on the ship.</summary>
    public int LotsInUse(Guid shipId) => _orders.Count(o => o.ShipId == shipId && o.IsActive);

    /// <summary>
    /// Lots still in port, oldest booking first. Index 0 is the lead lot: the others must share its
    /// route, and its route length sets the window.
    /// </summary>
    private List<TradeOrder> LoadingGroup(Guid shipId) =>
        _orders.Where(o => o.ShipId == shipId && o.Status is TradeOrderStatus.Loading
            or TradeOrderStatus.ReadyToSend).OrderBy(o => o.BookedUnixTs).ToList();

    /// <summary>Distinct outbound lots a ship currently has sailing — the parallel-order cap key.</summary>
    private int VoyagesAtSea(Guid shipId) => _orders
        .Where(o => o.ShipId == shipId && o.Status == TradeOrderStatus.InTransit)
        .Select(o => o.EndUnixTs).Distinct().Count();

    /// <summary>Why a lot cannot be placed on this ship right now, or null when it can.</summary>
    private string? CanTakeLot(TradeShip ship, string routeId)
    {
        if (ship.IsImperial) return null;
        if (ship.Hull < _config.HullMinSailable) return "belvarex:shiptrading-err-hull-worn";
        var holding = LoadingGroup(ship.Id);
        // A hold sails as one voyage on the lead lot's route, so every new lot must match that
        // route.
        if (holding.Count > 0 && holding[0].RouteId != routeId) {
            return "belvarex:shiptrading-err-hold-destination";
        }
        // Capacity example: HoldLots 2 with HoldLotsCap 4 gives 1 + 2 = 3, so a fourth lot is
        // refused.
        if (holding.Count >= HoldCapacity(ship)) return "belvarex:shiptrading-err-ship-busy";
        // The sea-slot cap applies only when the hold is empty, that is, when this lot would start
        // a new voyage. VoyagesAtSea counts distinct end times, so lots that sailed together use
        // one slot. With ExtraParallelOrders 1, a second voyage may start while one is at sea.
        if (holding.Count == 0 && VoyagesAtSea(ship.Id) >= 1 + GetShipModifiers(ship).ExtraParallelOrders) {
            return "belvarex:shiptrading-err-ship-busy";
        }
        return null;
    }

    /// <summary>Whether <see cref="BookOrder"/> would place a lot on <paramref name="ship"/> right
    /// now (destination-agnostic mirror of <see cref="CanTakeLot"/>) — the list filter for
    /// the player's own ships.</summary>
    public bool CanAcceptLot(TradeShip ship)
    {
        if (ship.IsImperial) return true;
        if (ship.Hull < _config.HullMinSailable) return false;
        var holding = LoadingGroup(ship.Id);
        // Unlike CanTakeLot, this ignores the route, so a ship listed here can still refuse a
        // booking with another destination.
        return holding.Count > 0
            ? holding.Count < HoldCapacity(ship)
            : VoyagesAtSea(ship.Id) < 1 + GetShipModifiers(ship).ExtraParallelOrders;
    }

    // ---- rent charging --------------------------------------------------------------------------

    /// <summary>Charges the lot's rent (posted rent plus the insurance premium when insured)
    /// through <paramref name="tryChargeRent"/>. Returns null on success.</summary>
    private string? ChargeRent(TradeShip ship, bool insured, Func<List<StackDef>, bool>? tryChargeRent,
        out bool insurancePaid)
    {
        insurancePaid = false;
        if (!ship.IsImperial || ship.RentPrice.Count == 0) return null;
        var total = StackDef.CloneList(ship.RentPrice);
        // The premium is rounded up per stack: a rent of 7 with InsuranceCostPercent 0.1 adds
        // ceil(0.7) = 1, so 8 is charged.
        if (insured) {
            foreach (var stack in ship.RentPrice) {
                MergeStack(total, new StackDef(stack.Code,
                    (int)Math.Ceiling(stack.Quantity * _config.InsuranceCostPercent)));
            }
        }
        if (tryChargeRent != null && !tryChargeRent(total)) return "belvarex:shiptrading-err-rent-unpaid";
        // insurancePaid follows the request only after the charge went through.
        insurancePaid = insured;
        return null;
    }

    /// <summary>Cancels a still-loading order and returns its deposited inputs.</summary>
    /// <returns>null on success; otherwise a translation key.</returns>
    public string? CancelOrder(string playerUid, Guid orderId, out List<StackDef> returned)
    {
        returned = new List<StackDef>();
        var order = GetOrder(orderId);
        if (order == null || order.PlayerUID != playerUid) return "belvarex:shiptrading-err-order-not-found";
        // Only lots still in port can be cancelled; InTransit, Arrived and Returned orders are
        // refused.
        if (order.Status is not (TradeOrderStatus.Loading or TradeOrderStatus.ReadyToSend)) {
            return "belvarex:shiptrading-err-order-sailed";
        }
        // The deposits go back to the caller, who regrants them; any rent charged at booking is
        // not returned here.
        returned = StackDef.CloneList(order.DepositedInputs);
        _orders.Remove(order);
        Persist(() => _backend.DeleteOrderAsync(order.Id));
        // Removing the last lot of a hold clears the ship's window, so it does not fire on an
        // empty hold.
        if (order.ShipId != Guid.Empty && GetShip(order.ShipId) is { IsImperial: false } cancelledShip) {
            ClearWindowIfHoldEmpty(cancelledShip);
        }
        _log($"ShipTrading: order {order.Id} cancelled by {playerUid}");
        return null;
    }

    /// <summary>Empty hold ⇒ no window to defend.</summary>
    private void ClearWindowIfHoldEmpty(TradeShip ship)
    {
        // Runs after the order has left _orders, so LoadingGroup no longer counts it.
        if (ship.DepartUnixTs == 0 || LoadingGroup(ship.Id).Count > 0) return;
        ship.DepartUnixTs = 0;
        Persist(() => _backend.SaveShipAsync(ship));
    }

    // ---- item handling --------------------------------------------------------------------------

    /// <summary>
    /// The still-missing resource inputs for one lot, in required order, capped by the lot's
    /// remaining units. Empty once full.
    /// </summary>
    public Dictionary<string, int> DepositNeeds(TradeOrder order)
    {
        var needs = new Dictionary<string, int>();
        if (order.Status != TradeOrderStatus.Loading) return needs; // Loading only
        // Example: required iron 10 and coal 5, with 4 iron loaded. Remaining is 11, iron needs 6,
        // and the 5 units left go to coal. Because units of any traded code fill the lot,
        // remaining units cap the per-code shortfalls.
        var remaining = RemainingUnits(order);
        foreach (var req in order.RequiredInputs) {
            if (remaining <= 0) break;
            var missing = Math.Min(req.Quantity - order.DepositedOf(req.Code), remaining);
            if (missing <= 0) continue;
            // Summing handles the same code listed twice in RequiredInputs.
            needs[req.Code] = needs.GetValueOrDefault(req.Code) + missing;
            remaining -= missing;
        }
        return needs;
    }

    /// <summary>Target units of a lot (with loaded/remaining units and the fill ratio).</summary>
    public int LotUnits(TradeOrder order) => order.RequiredInputs.Sum(s => s.Quantity);
    public int LoadedUnits(TradeOrder order) => order.DepositedInputs.Sum(s => s.Quantity);
    public int RemainingUnits(TradeOrder order) => Math.Max(0, LotUnits(order) - LoadedUnits(order));
    public float FillRatio(TradeOrder order)
    {
        var total = LotUnits(order);
        // A lot with no required units counts as full.
        return total > 0 ? Math.Min(1f, (float)LoadedUnits(order) / total) : 1f;
    }

    /// <summary>
    /// Validates a deposit into a lot: <paramref name="accepted"/> is how much of
    /// <paramref name="quantity"/> fits the lot's remaining units. Null when acceptable.
    /// </summary>
    public string? CheckDeposit(TradeOrder order, string code, int quantity, out int accepted)
    {
        accepted = 0;
        var space = RemainingUnits(order);
        // accepted stays 0 on every error. The code only has to be a traded market resource, not
        // one of the lot's required inputs.
        if (space <= 0) return "belvarex:shiptrading-err-lot-full";
        if (order.Status != TradeOrderStatus.Loading) return "belvarex:shiptrading-err-order-not-done";
        if (quantity <= 0) return "belvarex:shiptrading-err-no-cargo";
        if (!_config.Market.Resources.ContainsKey(code)) return "belvarex:shiptrading-err-no-cargo";
        // An oversized offer is trimmed, not refused: 30 offered into 12 free units accepts 12,
        // and the caller keeps the rest.
        accepted = Math.Min(quantity, space);
        return null;
    }

    /// <summary>Applies an accepted deposit (caller already took the stacks).
    /// Reaching the target flips the lot ready to send.</summary>
    public void ApplyDeposit(TradeOrder order, string code, int quantity)
    {
        if (quantity <= 0 || order.Status != TradeOrderStatus.Loading) return;
        // Re-clamped against the lot's current remaining units, so an accepted amount from an
        // earlier check cannot overfill it.
        var take = Math.Min(quantity, RemainingUnits(order));
        if (take <= 0) return;
        MergeStack(order.DepositedInputs, new StackDef(code, take));
        // Ready when every required code is met or the total units are reached; the second case
        // covers lots filled with other traded codes.
        if (order.RequiredInputs.All(req => order.DepositedOf(req.Code) >= req.Quantity) ||
            RemainingUnits(order) <= 0) {
            order.Status = TradeOrderStatus.ReadyToSend;
        }
        Persist(() => _backend.SaveOrderAsync(order));
        // Arm the ship's departure window when none stands yet.
        if (order.ShipId != Guid.Empty && GetShip(order.ShipId) is { IsImperial: false } ship
            && ship.DepartUnixTs == 0) {
            ArmLoadWindow(ship, order);
        }
    }

    // ---- simulation -----------------------------------------------------------------------------

    /// <summary>
    /// Advances time: groups due InTransit orders into their per-ship voyages and resolves each
    /// group. Returns one (order, resulting log entry) pair per resolved order to notify players for.
    /// </summary>
    public List<(TradeOrder Order, VoyageLogEntry Log)> ResolveDueOrders()
    {
        var now = _now();
        var notifications = new List<(TradeOrder Order, VoyageLogEntry Log)>();
        // EndUnixTs is inclusive: an order ending exactly now resolves on this pass.
        var due = _orders.Where(o => o.Status == TradeOrderStatus.InTransit && now >= o.EndUnixTs).ToList();
        foreach (var group in GroupVoyages(due)) {
            var ship = group[0].ShipId != Guid.Empty ? GetShip(group[0].ShipId) : null;
            var outcome = ResolveVoyage(ship, group);
            // Outcome.Orders and Outcome.Logs are paired by index, one log entry per resolved
            // order.
            for (var i = 0; i < outcome.Orders.Count; i++) {
                notifications.Add((outcome.Orders[i], outcome.Logs[i]));
            }
        }
        return notifications;
    }

    /// <summary>
    /// Lot-loading timing pass. (1) Every player ship with a free sea slot whose hold is full and
    /// ready, or whose departure window is up, departs its eligible lots (ready, or filled to the
    /// minimum load fraction, on a sailable hull) as one voyage. Lots left behind count a load
    /// window and are bumped after too many; the window is re-armed for what remains.
    /// (2) Ready lots without a player ship depart alone, right away.
    /// </summary>
    public List<TradeOrder> DepartDueVoyages()
    {
        var now = _now();
        var departed = new List<TradeOrder>();

        // 1) Timed departures from the player ships' load windows.
        foreach (var ship in _ships.Values.Where(s =>
                     !s.IsImperial && (s.DepartUnixTs > 0 || HoldReadyToSail(s))).ToList()) {
            // A ship with all sea slots busy skips the whole pass: nothing departs, no window is
            // counted and nothing is bumped.
            if (VoyagesAtSea(ship.Id) >= 1 + GetShipModifiers(ship).ExtraParallelOrders) continue;
            // Sails early when the hold is full and all lots are ready; otherwise it waits until
            // the armed window time has passed.
            if (!HoldReadyToSail(ship) && !(ship.DepartUnixTs > 0 && now >= ship.DepartUnixTs)) continue;
            // A hull below the floor sails nothing, but its lots still count a wasted window below
            // and can be bumped.
            var eligible = ship.Hull >= _config.HullMinSailable
                ? LoadingGroup(ship.Id)
                    .Where(o => o.Status == TradeOrderStatus.ReadyToSend
                             || FillRatio(o) >= _config.MinLoadFraction).ToList()
                : new List<TradeOrder>();
            if (eligible.Count > 0) {
                Depart(ship, eligible);
                departed.AddRange(eligible);
            }
            // Lots still aboard count a wasted window; after MaxLoadWindows they are bumped off the ship.
            foreach (var order in LoadingGroup(ship.Id)) {
                // Depart has already run, so only lots left behind are counted. With
                // MaxLoadWindows 3, a lot is bumped on its third missed window.
                order.LoadWindows++;
                if (order.LoadWindows >= _config.MaxLoadWindows) BumpLot(ship, order);
                else Persist(() => _backend.SaveOrderAsync(order));
            }
            // Re-arm for whatever remains aboard.
            var left = LoadingGroup(ship.Id);
            // The next window is timed from the route of the oldest remaining lot.
            if (left.Count > 0) ArmLoadWindow(ship, left[0]);
            else DisarmLoadWindow(ship);
        }

        // 2) Ready lots without a player ship depart alone, right away.
        foreach (var order in _orders.Where(o => o.Status == TradeOrderStatus.ReadyToSend).ToList()) {
            // Ready lots on imperial ships, or with no known ship, sail at once as single-lot
            // voyages; player-ship lots were handled in the first pass.
            var ship = order.ShipId != Guid.Empty ? GetShip(order.ShipId) : null;
            if (ship != null && !ship.IsImperial) continue;
            Depart(ship, new List<TradeOrder> { order });
            departed.Add(order);
        }
        return departed;
    }

    /// <summary>Sets the ship's departure window from the lead lot's route duration, clamped to
    /// the configured minimum and maximum window.</summary>
    private void ArmLoadWindow(TradeShip ship, TradeOrder lead)
    {
        var route = _config.Route(lead.RouteId);
        // Example: a 120-minute route with LoadWindowFraction 0.25 gives 1800 s before clamping;
        // an unknown route gives 0 and so the minimum window.
        var fractional = (long)((route?.DurationMinutes ?? 0) * 60 * _config.LoadWindowFraction);
        var min = _config.MinLoadWindowSeconds;
        // Max is lifted to min when configured lower, because Math.Clamp throws when min exceeds
        // max.
        var max = Math.Max(min, _config.MaxLoadWindowSeconds);
        ship.DepartUnixTs = _now() + Math.Clamp(fractional, min, max);
        Persist(() => _backend.SaveShipAsync(ship));
    }

    /// <summary>Clears a ship's departure window (nothing left aboard).</summary>
    private void DisarmLoadWindow(TradeShip ship)
    {
        ship.DepartUnixTs = 0;
        Persist(() => _backend.SaveShipAsync(ship));
    }

    /// <summary>True when the hold is at capacity and every lot in it is ready to send.</summary>
    private bool HoldReadyToSail(TradeShip ship)
    {
        var holding = LoadingGroup(ship.Id);
        // HoldCapacity is at least 1, so an empty hold never counts as ready.
        return holding.Count >= HoldCapacity(ship) && holding.All(o => o.Status == TradeOrderStatus.ReadyToSend);
    }

    /// <summary>
    /// Removes a lot from the ship after too many failed load windows: the lot is marked arrived
    /// with its deposited inputs as the items to collect, a fleet log entry is written and
    /// <see cref="LotBumped"/> is raised.
    /// </summary>
    private void BumpLot(TradeShip ship, TradeOrder order)
    {
        // Marking it Arrived with its deposits as ArrivingItems lets the player reclaim the cargo
        // through CollectOrder, like a normal payout.
        order.Status = TradeOrderStatus.Arrived;
        order.ArrivingItems = StackDef.CloneList(order.DepositedInputs);
        Persist(() => _backend.SaveOrderAsync(order));
        AppendFleetLog(
            order.PlayerUID, ship, "bumped",
            Lang.Get("belvarex:shiptrading-log-fleet-bumped-title"),
            Lang.Get("belvarex:shiptrading-log-fleet-bumped-body", ship.Name));
        _log($"ShipTrading: order {order.Id} bumped off ship {ship.Id} after {order.LoadWindows} windows");
        // Raised after the order is saved and logged, so a handler sees the final state.
        LotBumped?.Invoke(ship, order);
    }

    /// <summary>Sails one voyage: every lot departs as one hull crossing on the lead lot's route.</summary>
    private void Depart(TradeShip? ship, List<TradeOrder> orders)
    {
        var lead = orders[0];
        var route = _config.Route(lead.RouteId);
        var policy = _config.PolicyFor(lead.Policy);
        var mods = ship != null ? GetShipModifiers(ship) : new ShipModifiers();
        var isOwn = ship != null && !ship.IsImperial;
        // Imperial barges and lots without a ship take no sail-wear penalty.
        var unmendedPenalty = isOwn ? 1f - ship!.Sails : 0f;
        // Example: a 60-minute route with DurationMult 1, DurationMultiplier 0.8, Sails 0.5 and
        // WearDurationScale 0.4 gives 3600 × 0.8 × 1.2 = 3456 s. The policy-times-loadout factor
        // is floored at 0.1.
        var durationSeconds = (long)((route?.DurationMinutes ?? 0) * 60
            * Math.Max(0.1f, policy.DurationMult * mods.DurationMultiplier)
            * (1f + unmendedPenalty * _config.WearDurationScale));
        // The voyage is dated from the armed window time when the ship has one, otherwise from
        // now; a hold that sails early, before its window, is dated from now.
        var start = ship?.DepartUnixTs > 0 ? Math.Min(ship.DepartUnixTs, _now()) : _now();
        // The payout mode is taken from the lead lot's route: any output coded market:coin turns
        // every lot of the voyage into a market sale.
        var marketPayout = route?.Outputs.Any(o => o.Code == "market:coin") ?? false;
        // Departure loadout snapshot for the whole voyage.
        var departNodes = ship is { IsImperial: false } ? new List<int>(ship.PurchasedNodes) : null;
        foreach (var order in orders) {
            order.StartUnixTs = start;
            // A voyage lasts at least 10 seconds, so even a zero-length route resolves on a later
            // tick.
            order.EndUnixTs = start + Math.Max(10L, durationSeconds);
            order.Status = TradeOrderStatus.InTransit;
            // Payout mode and loadout are fixed at departure.
            order.IsMarketPayout = marketPayout;
            // Every lot of the voyage gets the same list instance; ModsAtDeparture later rebuilds
            // the modifiers from it.
            order.DepartNodes = departNodes;
            Persist(() => _backend.SaveOrderAsync(order));
        }
        _log($"ShipTrading: {orders.Count} lot(s) departed on {ship?.Name ?? "imperial barge"}, " +
             $"eta {orders[0].EndUnixTs}");
        if (isOwn) {
            // The stored status stays InTransit until ResolveVoyage re-derives it.
            ship!.Status = TradeShipStatus.InTransit;
            Persist(() => _backend.SaveShipAsync(ship));
        }
    }

    /// <summary>
    /// Outcome groups of InTransit orders that are due: one group per (ship, endTime) voyage, or a
    /// singleton group for imperial/unknown ships.
    /// </summary>
    private List<List<TradeOrder>> GroupVoyages(List<TradeOrder> due)
    {
        var result = new List<List<TradeOrder>>();
        var buckets = new Dictionary<(Guid Ship, long End), List<TradeOrder>>();
        foreach (var o in due) {
            var ship = o.ShipId != Guid.Empty ? GetShip(o.ShipId) : null;
            // Lots without a known player ship departed alone, so they resolve alone.
            if (ship == null || ship.IsImperial) {
                result.Add(new List<TradeOrder> { o });
                continue;
            }
            // Lots of one voyage share their ship and EndUnixTs, because Depart set them together.
            var key = (ship.Id, o.EndUnixTs);
            if (!buckets.TryGetValue(key, out var bucket)) {
                bucket = new List<TradeOrder>();
                buckets[key] = bucket;
                // Each bucket is added to result once, when it is first seen, and filled in place,
                // so result keeps the order in which the groups first appear.
                result.Add(bucket);
            }
            bucket.Add(o);
        }
        // Outcome order = booking order, not storage enumeration order.
        foreach (var bucket in buckets.Values) {
            bucket.Sort((a, b) => a.BookedUnixTs.CompareTo(b.BookedUnixTs));
        }
        return result;
    }

    private VoyageResult ResolveVoyage(TradeShip? ship, List<TradeOrder> orders)
    {
        // Loadout in force for this voyage's orders: snapshot at departure.
        var mods = ModsAtDeparture(ship, orders[0]);
        // A fresh resolver handles each voyage with the manager's rng and clock, calling back into
        // PayoutOf per order with its delivered ratio and success flag.
        var resolver = new VoyageResolver(_config, _rng, _now);
        var outcome = resolver.Resolve(ship, mods, orders,
            (o, ratio, ok) => PayoutOf(o, ratio, ok, mods));
        // Statuses and payouts were set by the resolver, so every order of the voyage is saved
        // before the ship is handled.
        foreach (var order in outcome.Orders) Persist(() => _backend.SaveOrderAsync(order));
        if (ship is { IsImperial: false }) {
            if (outcome.Wrecked) {
                // The hull is gone for good.
                _ships.Remove(ship.Id);
                Persist(() => _backend.DeleteShipAsync(ship.Id));
                // Lots still loading on the lost ship are held ashore.
                foreach (var stranded in LoadingGroup(ship.Id)) {
                    stranded.Status = TradeOrderStatus.Arrived;
                    stranded.ArrivingItems = StackDef.CloneList(stranded.DepositedInputs);
                    Persist(() => _backend.SaveOrderAsync(stranded));
                }
                // The owner gets an entry even with no lot aboard; Distinct prevents a second
                // entry when they had one.
                foreach (var uid in outcome.Orders.Select(o => o.PlayerUID).Append(ship.OwnerUID).Distinct()) {
                    AppendFleetLog(uid, ship, "wreck",
                        Lang.Get("belvarex:shiptrading-log-fleet-wreck-title"),
                        Lang.Get("belvarex:shiptrading-log-fleet-wreck-body", ship.Name));
                }
            }
            else {
                // The return value is not needed because the ship is saved on the next line either
                // way.
                RefreshDamageStatus(ship);
                Persist(() => _backend.SaveShipAsync(ship));
                // A healthy ship back in port with lots waiting aboard gets a departure window.
                if (ship.Status == TradeShipStatus.Available && ship.DepartUnixTs == 0) {
                    var holding = LoadingGroup(ship.Id);
                    if (holding.Count > 0) ArmLoadWindow(ship, holding[0]);
                }
            }
        }
        // Each player's log is trimmed right after every append, so the cap holds even when one
        // voyage adds several entries.
        foreach (var entry in outcome.Logs) {
            _logs.Add(entry);
            Persist(() => _backend.AppendLogAsync(entry));
            PruneLogs(entry.PlayerUID);
        }
        foreach (var order in outcome.Orders) {
            _log($"ShipTrading: order {order.Id} of {order.PlayerUID} resolved: {order.Status}");
        }
        return outcome;
    }

    private List<StackDef> PayoutOf(TradeOrder order, float deliveredRatio, bool succeeded,
        ShipModifiers mods)
    {
        var route = _config.Route(order.RouteId);
        var policy = _config.PolicyFor(order.Policy);
        // With an unknown ship id, ship is null and OwnerShare takes no cut.
        var ship = order.ShipId != Guid.Empty ? GetShip(order.ShipId) : null;
        // IsMarketPayout was fixed at departure; an unknown route falls back to the item payout,
        // which has no outputs.
        return order.IsMarketPayout && route != null
            ? ResolveMarketPayout(order, route, policy, mods, deliveredRatio, ship, succeeded)
            : ResolveItemPayout(route, policy, mods, deliveredRatio, ship, succeeded);
    }

    /// <summary>Route-fixed item outputs scaled by policy, loadout and delivered ratio; coin
    /// outputs are taxed and split with the ship's owner.</summary>
    private List<StackDef> ResolveItemPayout(RouteDef? route, PolicyDef policy, ShipModifiers mods,
        float deliveredRatio, TradeShip? ship, bool succeeded)
    {
        var mult = policy.PayoutMult * mods.PayoutMultiplier * deliveredRatio;
        var items = new List<StackDef>();
        foreach (var output in route?.Outputs ?? new List<StackDef>()) {
            // Example: output 20 with PayoutMult 1.2, PayoutMultiplier 1 and ratio 0.5 gives
            // round(12) = 12. Every output pays at least 1, even at ratio 0.
            var qty = Math.Max(1, (int)Math.Round(output.Quantity * mult));
            if (!IsCoin(output.Code)) {
                items.Add(new StackDef(output.Code, qty));
                continue;
            }
            // Tax first, then the share: 100 coin with ImperialTax 0.1 leaves 90; with
            // OwnerSharePercent 0.2 the owner gets 18 and the booker 72.
            qty = (int)Math.Floor(qty * (1d - _config.Market.ImperialTax));
            var share = OwnerShare(ship, succeeded, qty);
            if (share > 0) MergeStack(ship!.AccumulatedEarnings, new StackDef(output.Code, share));
            qty -= share;
            if (qty > 0) items.Add(new StackDef(output.Code, qty));
        }
        return items;
    }

    /// <summary>
    /// Sells the lot's deposited resources into the route's port market at the current price, plus
    /// a contract bonus on the base-quantity slice of each sale. The total is scaled by the
    /// departure loadout and policy, taxed, and a player ship's owner takes a share of it.
    /// </summary>
    private List<StackDef> ResolveMarketPayout(TradeOrder order, RouteDef route, PolicyDef policy,
        ShipModifiers mods, float deliveredRatio, TradeShip? ship, bool succeeded)
    {
        // One snapshot instant for the whole sale.
        var nowMs = _now() * 1000L;
        long total = 0;
        foreach (var stack in order.DepositedInputs) {
            // Deposits of codes the market no longer trades earn nothing and move no price.
            if (!_config.Market.Resources.TryGetValue(stack.Code, out _)) continue;
            // Example: 40 deposited at ratio 0.75 sells floor(30) = 30.
            var sold = (int)Math.Floor(stack.Quantity * deliveredRatio);
            if (sold <= 0) continue;
            var price = SellPrice(route.PortId, stack.Code, nowMs);
            total += (long)sold * price; // BEFORE the price moves
            var demand = order.RequiredInputs.Where(r => r.Code == stack.Code).Sum(r => r.Quantity);
            // The bonus covers only the sold units within the lot's required quantity. With demand
            // 20 at ratio 0.75, 15 units earn floor(15 × price × ContractBonusPercent / 100) on
            // top.
            var baseSlice = Math.Min(sold, (int)Math.Floor(demand * deliveredRatio));
            if (baseSlice > 0) total += (long)Math.Floor(baseSlice * price * _config.ContractBonusPercent / 100.0);
            // Each sale is recorded only after its income is added, so this stack is paid the
            // price from before its own sale.
            RecordSale(route.PortId, stack.Code, sold, nowMs);
        }
        // Loadout and policy scale the whole sale, contract bonus included, before tax.
        total = (long)Math.Floor(total * mods.PayoutMultiplier * policy.PayoutMult);
        var postTax = (int)Math.Floor(total * (1d - _config.Market.ImperialTax));
        // The owner's share is taken from the post-tax total, converted separately into coin
        // stacks and merged into the ship's earnings. The booker receives the rest as coins.
        var share = OwnerShare(ship, succeeded, postTax);
        if (share > 0) {
            foreach (var coin in ConvertToCurrency(share)) MergeStack(ship!.AccumulatedEarnings, coin);
        }
        return ConvertToCurrency(postTax - share);
    }

    /// <summary>The owner's cut of a successful voyage's post-tax coin on a player ship.</summary>
    private int OwnerShare(TradeShip? ship, bool succeeded, int postTaxCoin)
    {
        // Only a successful voyage on a player ship pays a share; otherwise the booker keeps the
        // whole post-tax amount.
        if (!succeeded || postTaxCoin <= 0 || ship == null || ship.IsImperial) return 0;
        return (int)Math.Floor((decimal)postTaxCoin * (decimal)_config.OwnerSharePercent);
    }

    /// <summary>Whether the code is one of the configured currency items.</summary>
    private bool IsCoin(string code)
    {
        var m = _config.Market;
        // An unset currency code never matches, so it cannot turn an item output into taxed coin.
        return (!string.IsNullOrEmpty(m.CurrencyCopper) && code == m.CurrencyCopper)
            || (!string.IsNullOrEmpty(m.CurrencySilver) && code == m.CurrencySilver)
            || (!string.IsNullOrEmpty(m.CurrencyGold) && code == m.CurrencyGold);
    }
}
