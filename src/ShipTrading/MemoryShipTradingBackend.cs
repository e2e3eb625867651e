/*
 * Keeps ship-trading records in process memory behind IShipTradingBackend: ships and orders keyed
 * by Id, voyage logs in append order, and market entries keyed by port and resource code. Every
 * save stores a copy built by the matching Copy overload, and every load returns fresh copies, so
 * objects passed in or out are never the instances held here. All methods finish synchronously and
 * return completed tasks, and nothing is written elsewhere, so the data lasts only as long as this
 * instance.
 */
using belvarex.ShipTrading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace belvarex.ShipTrading {
    public class MemoryShipTradingBackend : IShipTradingBackend {
        private readonly Dictionary<Guid, TradeShip> _ships = [];

        private readonly Dictionary<Guid, TradeOrder> _orders = [];

        private readonly List<VoyageLogEntry> _logs = [];

        /// <summary>
        /// A later save with the same PortId and ResourceCode pair replaces the earlier entry, so
        /// there is at most one entry per port and resource.
        /// </summary>
        private readonly Dictionary<(string PortId, string ResourceCode), MarketEntry> _market = [];

        public Task<List<TradeShip>> LoadShipsAsync() => Task.FromResult(_ships.Values.Select(Copy).ToList());

        public Task<List<TradeOrder>> LoadOrdersAsync() => Task.FromResult(_orders.Values.Select(Copy).ToList());

        /// <summary>
        /// Entries come back in the order they were appended, because _logs is a list and RemoveAll
        /// keeps the order of what remains.
        /// </summary>
        public Task<List<VoyageLogEntry>> LoadLogsAsync() => Task.FromResult(_logs.Select(Copy).ToList());

        public Task<List<MarketEntry>> LoadMarketAsync() => Task.FromResult(_market.Values.Select(Copy).ToList());

        public Task SaveShipAsync(TradeShip ship) {
            // Upsert: saving a ship whose Id is already stored overwrites that record instead of
            // adding a second one.
            _ships[ship.Id] = Copy(ship);
            return Task.CompletedTask;
        }

        public Task DeleteShipAsync(Guid shipId) {
            _ships.Remove(shipId);
            return Task.CompletedTask;
        }

        public Task SaveOrderAsync(TradeOrder order) {
            _orders[order.Id] = Copy(order);
            return Task.CompletedTask;
        }

        public Task DeleteOrderAsync(Guid orderId) {
            _orders.Remove(orderId);
            return Task.CompletedTask;
        }

        public Task AppendLogAsync(VoyageLogEntry entry) {
            _logs.Add(Copy(entry));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Removes an entry only when its id is listed and its PlayerUID matches, so ids belonging
        /// to another player are left alone. An empty id list removes nothing, and duplicate ids
        /// count once.
        /// </summary>
        public Task DeleteLogsAsync(string playerUid, IEnumerable<Guid> entryIds) {
            var ids = entryIds.ToHashSet();
            _logs.RemoveAll(l => l.PlayerUID == playerUid && ids.Contains(l.Id));
            return Task.CompletedTask;
        }

        public Task SaveMarketEntryAsync(MarketEntry entry) {
            _market[(entry.PortId, entry.ResourceCode)] = Copy(entry);
            return Task.CompletedTask;
        }

        public void Dispose() { }

        /// <summary>
        /// Builds a new ship with every field assigned. List fields go through StackDef.CloneList,
        /// and PurchasedNodes is spread into a new collection instead of sharing the source's.
        /// </summary>
        private static TradeShip Copy(TradeShip s) => new() {
            Id = s.Id,
            OwnerUID = s.OwnerUID,
            OwnerName = s.OwnerName,
            Name = s.Name,
            Tier = s.Tier,
            Status = s.Status,
            IsImperial = s.IsImperial,
            RentPrice = StackDef.CloneList(s.RentPrice),
            AccumulatedEarnings = StackDef.CloneList(s.AccumulatedEarnings),
            Hull = s.Hull,
            Sails = s.Sails,
            Crew = s.Crew,
            PurchasedNodes = [.. s.PurchasedNodes],
            CompletedVoyages = s.CompletedVoyages,
            Specialization = s.Specialization,
            TreeResetUsed = s.TreeResetUsed,
            DepartUnixTs = s.DepartUnixTs
        };

        /// <summary>
        /// DepartNodes stays null when the source's is null; otherwise it is spread into a new
        /// collection like the ship's PurchasedNodes.
        /// </summary>
        private static TradeOrder Copy(TradeOrder o) => new() {
            Id = o.Id,
            PlayerUID = o.PlayerUID,
            PlayerName = o.PlayerName,
            RouteId = o.RouteId,
            ShipId = o.ShipId,
            Policy = o.Policy,
            Status = o.Status,
            BookedUnixTs = o.BookedUnixTs,
            StartUnixTs = o.StartUnixTs,
            EndUnixTs = o.EndUnixTs,
            RequiredInputs = StackDef.CloneList(o.RequiredInputs),
            DepositedInputs = StackDef.CloneList(o.DepositedInputs),
            ArrivingItems = StackDef.CloneList(o.ArrivingItems),
            IsMarketPayout = o.IsMarketPayout,
            Insured = o.Insured,
            IsWrecked = o.IsWrecked,
            LossRatio = o.LossRatio,
            LoadWindows = o.LoadWindows,
            DepartNodes = o.DepartNodes == null ? null : [.. o.DepartNodes]
        };

        private static VoyageLogEntry Copy(VoyageLogEntry l) => new() {
            Id = l.Id,
            PlayerUID = l.PlayerUID,
            UnixTs = l.UnixTs,
            Category = l.Category,
            RouteName = l.RouteName,
            ShipName = l.ShipName,
            Title = l.Title,
            Body = l.Body,
            IsLoss = l.IsLoss,
            IsWreck = l.IsWreck,
            LossRatio = l.LossRatio,
            Insured = l.Insured
        };

        private static MarketEntry Copy(MarketEntry e) => new() {
            PortId = e.PortId,
            ResourceCode = e.ResourceCode,
            SoldVolume = e.SoldVolume,
            LastTickUnixMs = e.LastTickUnixMs
        };
    }
}
