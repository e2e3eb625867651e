/*
 * Gathers everything the trading screen shows for one player into a single AtlasStatePacket on the
 * server. Build first scans the player's hotbar and backpack for trade documents to decide which
 * routes are unlocked. It then fills the packet from the config (routes, policies, upgrade nodes,
 * tuning numbers) and from the manager (ships, orders, log, market prices, tier-ups). Along the
 * way Guids become strings, enums become ints, and config stack lists become StackDto lists. Ship
 * cards are shaped per viewer: only the viewer's own ships carry earnings and repair costs.
 * Nothing is cached, so each call reads the current state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.Config;

namespace belvarex.ShipTrading;

public static class AtlasSnapshotBuilder
{
    /// <summary>
    /// openScreen is only copied into the packet. Every other field is computed from config,
    /// manager and inventory at the moment of the call, including the manager's TakeTierUps for
    /// this player.
    /// </summary>
    public static AtlasStatePacket Build(ShipTradingManager manager, ShipTradingConfig config, IServerPlayer player,
        bool openScreen)
    {
        (bool hasTradeDoc, HashSet<string> allowedRoutes) = ScanTradeDocs(player);
        // One "*" entry from any document unlocks every route, whatever other ids are listed.
        bool all = allowedRoutes.Contains("*");

        return new AtlasStatePacket
        {
            OpenScreen = openScreen,
            MaxActiveOrders = config.MaxActiveOrdersPerPlayer,
            ActiveOrderCount = manager.ActiveOrderCount(player.PlayerUID),
            HasTradeDoc = hasTradeDoc,
            InsuranceCostPercent = config.InsuranceCostPercent,
            Routes = BuildRoutes(config, all, allowedRoutes),
            Ships = BuildShips(manager, config, player),
            Orders = BuildOrders(manager, config, player),
            Log = BuildLog(manager, player),
            MarketPrices = BuildMarketPrices(manager, config),
            ImperialTax = (float)config.Market.ImperialTax,
            UpgradeNodes = BuildUpgradeNodes(config),
            MaxPurchasedNodes = config.MaxPurchasedNodes,
            Policies = BuildPolicies(config),
            BreakdownBaseChance = config.BreakdownBaseChance,
            MinLoadFraction = config.MinLoadFraction,
            MaxLoadWindows = config.MaxLoadWindows,
            ContractBonusPercent = config.ContractBonusPercent,
            OwnerSharePercent = config.OwnerSharePercent,
            PointsForTier2 = config.PointsForTier2,
            PointsForTier3 = config.PointsForTier3,
            WearFailScale = config.WearFailScale,
            WearBreakdownScale = config.WearBreakdownScale,
            CurrencyCopper = config.Market.CurrencyCopper,
            TierUpShipIds = manager.TakeTierUps(player.PlayerUID).Select(id => id.ToString()).ToList()
        };
    }

    /// <summary>
    /// Always returns exactly three entries, in Cautious, Balanced, Risky order, each keyed by its
    /// enum int value.
    /// </summary>
    private static List<PolicyDefDto> BuildPolicies(ShipTradingConfig config)
    {
        //Resolving abstract VoyagePolicy codes to concrete configuration values to pass to client.
        //This allows client to stay agnostic of enum values or policy codes and simply handle
        //whatever was sent from server.
        return
        [
            ToPolicyDto((int)VoyagePolicy.Cautious, config.PolicyFor(VoyagePolicy.Cautious)),
            ToPolicyDto((int)VoyagePolicy.Balanced, config.PolicyFor(VoyagePolicy.Balanced)),
            ToPolicyDto((int)VoyagePolicy.Risky, config.PolicyFor(VoyagePolicy.Risky))
        ];
    }

    /// <summary>
    /// Copies the four multipliers unchanged; no scaling happens here.
    /// </summary>
    private static PolicyDefDto ToPolicyDto(int policy, PolicyDef def)
    {
        return new PolicyDefDto
        {
            Policy = policy,
            FailChanceMult = def.FailChanceMult,
            PayoutMult = def.PayoutMult,
            BreakdownChanceMult = def.BreakdownChanceMult,
            DurationMult = def.DurationMult
        };
    }

    /// <summary>
    /// Every configured route is listed whether locked or not. Example: documents allowing only {A}
    /// with configured routes A and B give A unlocked and B listed but locked.
    /// </summary>
    private static List<RouteDto> BuildRoutes(ShipTradingConfig config, bool all, HashSet<string> unlocked)
    {
        return config.Routes.Select(r => new RouteDto
            {
                Id = r.Id,
                Name = r.Name,
                Destination = r.Destination,
                PortId = r.PortId,
                Tier = r.Tier,
                DurationMinutes = r.DurationMinutes,
                Inputs = Stacks(r.Inputs),
                Outputs = Stacks(r.Outputs),
                Unlocked = all || unlocked.Contains(r.Id),
                BaseFailChance = r.BaseFailChance
            })
            .ToList();
    }

    /// <summary>
    /// Lists every ship the manager knows, not only the viewer's. IsMine compares owner and viewer
    /// UIDs. Imperial ships show the localized empire name instead of an owner name and get an
    /// empty node-availability list.
    /// </summary>
    private static List<ShipDto> BuildShips(ShipTradingManager manager, ShipTradingConfig config, IServerPlayer player)
    {
        return manager.AllShips.Select(s => new ShipDto
            {
                Id = s.Id.ToString(),
                Name = s.Name,
                OwnerName = s.IsImperial ? Lang.Get("belvarex:shiptrading-empire") : s.OwnerName,
                IsMine = s.OwnerUID == player.PlayerUID,
                IsImperial = s.IsImperial,
                Tier = s.Tier,
                Status = (int)s.Status,
                Rent = Stacks(s.RentPrice),
                Hull = s.Hull,
                Sails = s.Sails,
                Crew = s.Crew,
                CanTakeLot = manager.CanAcceptLot(s),
                PurchasedNodes = new List<int>(s.PurchasedNodes),
                CompletedVoyages = s.CompletedVoyages,
                Specialization = s.Specialization,
                TreeResetUsed = s.TreeResetUsed,
                Condition = s.Condition,
                TierPoints = manager.GetTierPoints(s),
                PointsForNextTier = manager.PointsForNextTier(s),
                // Another player's earnings are private to their owner.
                Earnings = s.OwnerUID == player.PlayerUID ? Stacks(s.AccumulatedEarnings) : new List<StackDto>(),
                NodeAvailabilities = s.IsImperial ? new List<NodeAvailabilityDto>() : manager.ComputeNodeAvailabilities(s),
            
                // Only the viewer's own non-Imperial ships accept a repair at all, so every other
                // card ships an empty list.
                RepairCosts = BuildRepairCosts(manager, s, player)
            })
            .ToList();
    }

    /// <summary>
    /// For the viewer's own non-Imperial ship, the cost of each part comes from the manager's
    /// RepairCostOf and is converted to StackDtos.
    /// </summary>
    private static List<RepairCostDto> BuildRepairCosts(ShipTradingManager manager, TradeShip s, IServerPlayer player)
    {
        if (s.IsImperial || s.OwnerUID != player.PlayerUID)
            return new List<RepairCostDto>();

        // Part order is fixed as Hull, Sails, Crew, with each part sent as its enum int.
        return new[] { ShipPart.Hull, ShipPart.Sails, ShipPart.Crew }
            .Select(part => new RepairCostDto
            {
                Part = (int)part,
                Cost = Stacks(manager.RepairCostOf(s, part))
            })
            .ToList();
    }

    /// <summary>
    /// Only the viewer's own orders are included.
    /// </summary>
    private static List<OrderDto> BuildOrders(ShipTradingManager manager, ShipTradingConfig config, IServerPlayer player)
    {
        return manager.OrdersOf(player.PlayerUID).Select(o =>
            {
                // A route id no longer present in config still produces an order: the name falls
                // back to the raw route id and the tier to 0.
                RouteDef? route = config.Route(o.RouteId);
                // With no ship (Guid.Empty) or an unknown ship, the ship name is empty and
                // DepartUnixTs is 0. Cargo lists each required input with its deposited amount.
                // ExtraCargo holds deposits whose code is not required, with Quantity equal to
                // Deposited. Example: required plank 10 with deposits of plank 4 and food 3 gives
                // Cargo [plank 10/4] and ExtraCargo [food 3/3]. WasBumped is set only for an
                // arrived, unwrecked order whose StartUnixTs is 0.
                return new OrderDto
                {
                    Id = o.Id.ToString(),
                    RouteName = route?.Name ?? o.RouteId,
                    Tier = route?.Tier ?? 0,
                    ShipName = o.ShipId != Guid.Empty ? manager.GetShip(o.ShipId)?.Name ?? "" : "",
                    Policy = (int)o.Policy,
                    Status = (int)o.Status,
                    StartUnixTs = o.StartUnixTs,
                    EndUnixTs = o.EndUnixTs,
                    DepartUnixTs = o.ShipId != Guid.Empty ? manager.GetShip(o.ShipId)?.DepartUnixTs ?? 0 : 0,
                    Insured = o.Insured,
                    IsWrecked = o.IsWrecked,
                    LossRatio = o.LossRatio,
                    RouteId = o.RouteId,
                    Cargo = o.RequiredInputs
                        .Select(req => new StackDto
                        {
                            Code = req.Code,
                            Quantity = req.Quantity,
                            Deposited = o.DepositedOf(req.Code)
                        })
                        .ToList(),
                    ExtraCargo = o.DepositedInputs
                        .Where(d => o.RequiredInputs.All(r => r.Code != d.Code))
                        .Select(d => new StackDto
                        {
                            Code = d.Code,
                            Quantity = d.Quantity,
                            Deposited = d.Quantity
                        })
                        .ToList(),
                    LotUnits = manager.LotUnits(o),
                    LoadedUnits = manager.LoadedUnits(o),
                    LoadWindows = o.LoadWindows,
                    WasBumped = o.Status == TradeOrderStatus.Arrived && o.StartUnixTs == 0 && !o.IsWrecked,
                    Arriving = Stacks(o.ArrivingItems)
                };
            })
            .ToList();
    }

    /// <summary>
    /// Each log entry is copied field by field, with Category sent as its enum int.
    /// </summary>
    private static List<LogDto> BuildLog(ShipTradingManager manager, IServerPlayer player)
    {
        return manager.LogsOf(player.PlayerUID).Select(l => new LogDto
            {
                UnixTs = l.UnixTs,
                Category = (int)l.Category,
                RouteName = l.RouteName,
                ShipName = l.ShipName,
                Title = l.Title,
                Body = l.Body,
                IsLoss = l.IsLoss,
                IsWreck = l.IsWreck,
                LossRatio = l.LossRatio,
                Insured = l.Insured
            })
            .ToList();
    }

    /// <summary>
    /// The port-by-resource market grid: one <see cref="MarketPriceDto"/> per port that at
    /// least one route serves, per available market resource, priced for a sale right now.
    /// </summary>
    private static List<MarketPriceDto> BuildMarketPrices(ShipTradingManager manager, ShipTradingConfig config)
    {
        // One timestamp is shared by the whole grid, so every price and trend in a snapshot is
        // computed for the same instant.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Port ids are deduplicated and empty ones dropped, so several routes to one port add a
        // single row, and routes without a port add none.
        List<String> ports = config.Routes.Select(static r => r.PortId).Where(static id => !string.IsNullOrEmpty(id)).Distinct().ToList();
        List<MarketPriceDto> prices = new();
        foreach (string portId in ports)
        {
            foreach ((string code, MarketResourceDef resource) in config.Market.Resources)
            {
                // Skips a resource only when Available is false.
                if (resource.Available == false) continue;

                // Sell price and trend are both computed from this same port-and-code entry.
                MarketEntry entry = manager.GetOrCreateMarketEntry(portId, code);
                // The grid size is ports times available resources; for example, 2 ports and 3
                // available resources give 6 entries.
                prices.Add(new MarketPriceDto
                {
                    PortId = portId,
                    ResourceCode = code,
                    Price = MarketPricing.SellPrice(entry, config.Market, resource, now),
                    Trend = MarketPricing.Trend(entry, config.Market, resource, now)
                });
            }
        }

        return prices;
    }

    /// <summary>
    /// Each node's filled DTO goes through ShipStats.CopyStats, and its result is what ends up in
    /// the list. Null icon paths and groups become empty strings, a missing position stays null,
    /// and the prerequisite and connection lists are copied into new lists.
    /// </summary>
    private static List<NodeDefDto> BuildUpgradeNodes(ShipTradingConfig config)
    {
        return config.UpgradeNodeDefs.Select(n => ShipStats.CopyStats(n, new NodeDefDto
        {
            Id = n.Id,
            Codename = n.Codename,
            IconPath = n.IconPath ?? "",
            SpecializationGroup = n.SpecializationGroup ?? "",
            TierPoints = n.TierPoints,
            Cost = Stacks(n.Cost),
            RequiredVoyages = n.RequiredVoyages,
            Prerequisites = new List<int>(n.Prerequisites),
            Connections = new List<int>(n.Connections),
            Position = n.Position == null ? null : new NodePositionDto { X = n.Position.X, Y = n.Position.Y },
            Keystone = n.Keystone,
            Specialization = n.Specialization,
            DisableBreakdown = n.DisableBreakdown,
            DisableCrewFailReduction = n.DisableCrewFailReduction,
            ExtraParallelOrders = n.ExtraParallelOrders,
            HoldLots = n.HoldLots
        })).ToList();
    }

    /// <summary>
    /// Leaves Deposited at its default; only order cargo sets it.
    /// </summary>
    private static List<StackDto> Stacks(List<StackDef> defs)
    {
        return defs.Select(d => new StackDto { Code = d.Code, Quantity = d.Quantity }).ToList();
    }

    /// <summary>Union of allowed routes across all ItemTradeDocs in the player's inventory.</summary>
    private static (bool HasTradeDoc, HashSet<string> AllowedRoutes) ScanTradeDocs(IServerPlayer player)
    {
        // Union of routes across all documents found, so two documents allowing {A} and {B} yield
        // {A, B}.
        HashSet<string> routes = new();
        bool hasDoc = false;
        foreach (ItemSlot slot in PlayerSlots(player))
        {
            // Stacks whose collectible is not an ItemTradeDoc are skipped; a single document sets
            // hasDoc even when it allows no routes.
            if (slot.Itemstack?.Collectible is not ItemTradeDoc doc) continue;
            hasDoc = true;
            foreach (string route in doc.GetAllowedRoutes(slot.Itemstack))
            {
                routes.Add(route);
            }
        }

        return (hasDoc, routes);
    }

    private static IEnumerable<ItemSlot> PlayerSlots(IServerPlayer player)
    {
        IInventory?[] ownInventories = [player.InventoryManager.GetHotbarInventory(), player.InventoryManager.GetOwnInventory("backpack")];
        foreach (IInventory? inventory in ownInventories)
        {
            if (inventory == null) continue;
            foreach (ItemSlot? slot in inventory)
            {
                if (slot?.Itemstack != null) yield return slot;
            }
        }
    }
}
