/*
 * Trade ship statuses, mirrored member for member by AtlasShipStatus.
 */
namespace belvarex.ShipTrading;

public enum TradeShipStatus
{
    Available,
    InTransit,
    Damaged
}
