/*
 * Covers the end of an order's life and the creation and pricing of player ships. Collecting
 * removes a finished order from memory and the backend and hands its ArrivingItems to the caller,
 * who grants them. Registering a ship and setting rent check ownership and limits, change the
 * in-memory ship and persist it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Vintagestory.API.Config;

namespace belvarex.ShipTrading;

public partial class ShipTradingManager
{
    // ---- order collection -----------------------------------------------------------------------

    /// <summary>
    /// Collects a finished order: arrived → the returned item stacks (caller grants them); failed
    /// → empty list. Removes the order.
    /// </summary>
    /// <returns>null on success; otherwise a translation key.</returns>
    public string? CollectOrder(string playerUid, Guid orderId, out List<StackDef> payout)
    {
        payout = new List<StackDef>();
        var order = GetOrder(orderId);
        if (order == null || order.PlayerUID != playerUid) return "belvarex:shiptrading-err-order-not-found";
        if (order.Status is not (TradeOrderStatus.Arrived or TradeOrderStatus.Failed)) {
            return "belvarex:shiptrading-err-order-not-done";
        }
        // Failed orders pay nothing. Only Arrived orders hand out items, including bumped or
        // stranded lots, whose ArrivingItems are their own deposits.
        if (order.Status == TradeOrderStatus.Arrived) payout = StackDef.CloneList(order.ArrivingItems);
        _orders.Remove(order);
        Persist(() => _backend.DeleteOrderAsync(order.Id));
        _log($"ShipTrading: order {order.Id} collected by {playerUid} ({order.Status})");
        return null;
    }

    // ---- ship registration ----------------------------------------------------------------------

    /// <summary>Builds and registers a player-owned ship.</summary>
    /// <returns>null on success; otherwise a translation key.</returns>
    public string? RegisterShip(string playerUid, string playerName, string name, out TradeShip? ship)
    {
        ship = null;
        name = name.Trim();
        // The name is trimmed first, so whitespace alone counts as empty; 1 to 40 characters pass.
        if (name.Length is > 40 or 0) return "belvarex:shiptrading-err-ship-name";
        // Counts every ship the player owns in _ships; a wrecked ship was removed from _ships and
        // no longer counts.
        if (_ships.Values.Count(s => s.OwnerUID == playerUid) >= _config.MaxShipsPerPlayer) {
            return "belvarex:shiptrading-err-ship-limit";
        }
        ship = new TradeShip { OwnerUID = playerUid, OwnerName = playerName,
            Name = name, Tier = TierForPoints(0) };
        _ships[ship.Id] = ship;
        // Copied to a local because the lambda cannot capture the out parameter.
        var registered = ship;
        Persist(() => _backend.SaveShipAsync(registered));
        _log($"ShipTrading: ship {ship.Id} \"{name}\" registered by {playerUid}");
        AppendFleetLog(playerUid, ship, "register",
            Lang.Get("belvarex:shiptrading-log-fleet-register-title"),
            Lang.Get("belvarex:shiptrading-log-fleet-register-body", name, ship.Tier.ToString()));
        return null;
    }

    /// <summary>Sets an owned ship's rent price.</summary>
    /// <returns>null on success; otherwise a translation key.</returns>
    public string? SetRent(string playerUid, Guid shipId, List<StackDef> rent)
    {
        var ship = GetShip(shipId);
        if (ship == null || ship.IsImperial || ship.OwnerUID != playerUid) return "belvarex:shiptrading-err-ship-not-found";
        // Any stack list is stored, an empty one included.
        ship.RentPrice = StackDef.CloneList(rent);
        Persist(() => _backend.SaveShipAsync(ship));
        return null;
    }
}
