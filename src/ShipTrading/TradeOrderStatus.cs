/*
 * Trade order statuses, mirrored member for member by AtlasOrderStatus.
 */
namespace belvarex.ShipTrading;

public enum TradeOrderStatus
{
    Loading,
    ReadyToSend,
    InTransit,
    Arrived,
    Failed
}
