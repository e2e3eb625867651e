/*
 * Same members and values as TradeOrderStatus, so integer casts line up.
 */
namespace belvarex.ShipWidgets.Atlas;

public enum AtlasOrderStatus
{
    Loading,
    ReadyToSend,
    InTransit,
    Arrived,
    Failed
}
