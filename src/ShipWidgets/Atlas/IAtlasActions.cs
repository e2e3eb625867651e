/*
 * Commands the Atlas ship widgets issue: booking voyages, handling cargo orders, and registering,
 * repairing, upgrading and editing the upgrade trees of ships. Every call returns void.
 * DepositCargo's code and quantity default to null and zero.
 */
using System;
using belvarex.ShipTrading;

namespace belvarex.ShipWidgets.Atlas;

public interface IAtlasActions
{
    void BookVoyage(string routeId, Guid? shipId, VoyagePolicy policy, bool insured);

    void DepositCargo(Guid orderId, string? code = null, int quantity = 0);

    void CancelOrder(Guid orderId);

    void CollectOrder(Guid orderId);

    void RegisterShip(string name);

    void RepairShip(Guid shipId, ShipPart part);

    void UpgradeShip(Guid shipId, string track);

    void BuyUpgradeNode(Guid shipId, int nodeId);

    void RespecNode(Guid shipId, int nodeId);

    void ResetTree(Guid shipId);

    void CollectEarnings(Guid shipId);
}
