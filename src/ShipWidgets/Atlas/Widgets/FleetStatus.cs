using OpenTK.Mathematics;

namespace belvarex.ShipWidgets.Atlas.Widgets;

//A ship's condition as stated on the fleet rail.
internal static class FleetStatus
{
    //The lang key for a status.
    internal static string Key(AtlasShipStatus status)
        => status switch
        {
            AtlasShipStatus.Available => "belvarex:shiptrading-gui-ship-status-available",
            AtlasShipStatus.InTransit => "belvarex:shiptrading-gui-ship-status-intransit",
            _ => "belvarex:shiptrading-gui-ship-status-damaged"
        };

    //Gold for a ship who can put to sea, vellum for one in transit, red for a wreck awaiting repair.
    internal static Vector4 Tone(AtlasShipStatus status)
        => status switch
        {
            AtlasShipStatus.Available => AtlasPalette.GoldBright,
            AtlasShipStatus.InTransit => AtlasPalette.VellumMuted,
            _ => AtlasPalette.SignalRed
        };
}
