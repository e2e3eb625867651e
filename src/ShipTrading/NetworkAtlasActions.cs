/*
 * Turns each action on the trading screen into a packet and sends it to the server over one named
 * client network channel. Each method copies its arguments into a packet object and sends it at
 * once, without waiting for a reply. Guids become strings, enums become ints and missing optional
 * values become empty strings. The client API passed in at construction is the only state kept.
 */
using System;
using Vintagestory.API.Client;
using belvarex.ShipWidgets.Atlas;

namespace belvarex.ShipTrading;

public class NetworkAtlasActions : IAtlasActions
{
    private readonly ICoreClientAPI _capi;

    public NetworkAtlasActions(ICoreClientAPI capi)
    {
        _capi = capi;
    }

    /// <summary>
    /// All actions share this one channel name, so every packet type sent here must be registered
    /// on that channel before the first call.
    /// </summary>
    private void Send<T>(T packet)
    {
        _capi.Network.GetChannel("belvarex-shiptrading").SendPacket(packet);
    }

    /// <summary>
    /// Returns as soon as the packet is sent; any booking result can only come back as a later
    /// message from the server.
    /// </summary>
    public void BookVoyage(string routeId, Guid? shipId, VoyagePolicy policy, bool insured)
    {
        // A null ship id is sent as an empty string, and the policy is sent as its enum int value.
        Send(new BookVoyagePacket
        {
            RouteId = routeId,
            ShipId = shipId?.ToString() ?? "",
            Policy = (int)policy,
            Insured = insured
        });
    }

    public void DepositCargo(Guid orderId, string? code = null, int quantity = 0)
    {
        // A null code is sent as an empty string, and the quantity defaults to 0 when the caller
        // gives none.
        Send(new DepositCargoPacket
        {
            OrderId = orderId.ToString(),
            Code = code ?? "",
            Quantity = quantity
        });
    }

    public void CancelOrder(Guid orderId)
    {
        Send(new CancelOrderPacket
        {
            OrderId = orderId.ToString()
        });
    }

    public void CollectOrder(Guid orderId)
    {
        Send(new CollectOrderPacket
        {
            OrderId = orderId.ToString()
        });
    }

    public void RegisterShip(string name)
    {
        Send(new RegisterShipPacket { Name = name });
    }

    public void RepairShip(Guid shipId, ShipPart part)
    {
        // The part is sent as its enum int value.
        Send(new RepairShipPacket
        {
            ShipId = shipId.ToString(),
            Part = (int)part
        });
    }

    public void UpgradeShip(Guid shipId, string track)
    {
        Send(new UpgradeShipPacket
        {
            ShipId = shipId.ToString(),
            Track = track
        });
    }

    public void BuyUpgradeNode(Guid shipId, int nodeId)
    {
        Send(new BuyUpgradeNodePacket
        {
            ShipId = shipId.ToString(),
            NodeId = nodeId
        });
    }

    public void RespecNode(Guid shipId, int nodeId)
    {
        Send(new RespecNodePacket
        {
            ShipId = shipId.ToString(),
            NodeId = nodeId
        });
    }

    public void ResetTree(Guid shipId)
    {
        Send(new ResetTreePacket
        {
            ShipId = shipId.ToString()
        });
    }

    public void CollectEarnings(Guid shipId)
    {
        Send(new CollectEarningsPacket
        {
            ShipId = shipId.ToString()
        });
    }
}
