/*
 * Same members and values as TradeShipStatus, so integer casts line up.
 */
namespace belvarex.ShipWidgets.Atlas;

public enum AtlasShipStatus
{
    Available,
    InTransit,
    Damaged
}
