/*
 * Holds the latest catalogue admin state packet and notifies listeners whenever a new one is
 * applied.
 */
using Gui.Widgets.Framework;

namespace belvarex.ShipTrading;

public class CatalogAdminModel : ChangeNotifier
{
    public CatalogAdminStatePacket State { get; private set; } = new();

    public void Apply(CatalogAdminStatePacket packet)
    {
        State = packet;
        NotifyListeners();
    }
}
