/*
 * Persistence contract for ship trading. It offers bulk async loads of ships, orders, voyage logs
 * and market entries, plus per-record saves and deletes keyed by Guid. Log deletion is scoped to
 * one player uid. The backend is disposable, so its owner must dispose it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace belvarex.ShipTrading;

public interface IShipTradingBackend : IDisposable
{
    Task<List<TradeShip>> LoadShipsAsync();

    Task<List<TradeOrder>> LoadOrdersAsync();

    Task<List<VoyageLogEntry>> LoadLogsAsync();

    Task<List<MarketEntry>> LoadMarketAsync();

    Task SaveShipAsync(TradeShip ship);

    Task DeleteShipAsync(Guid shipId);

    Task SaveOrderAsync(TradeOrder order);

    Task DeleteOrderAsync(Guid orderId);

    Task AppendLogAsync(VoyageLogEntry entry);

    Task DeleteLogsAsync(string playerUid, IEnumerable<Guid> entryIds);

    Task SaveMarketEntryAsync(MarketEntry entry);
}
