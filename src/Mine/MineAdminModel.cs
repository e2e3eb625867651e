/*
 * Client-side holder of the latest admin state and the selected mine. It notifies listeners on
 * each change so the admin window rebuilds. A received packet replaces the whole state, and the
 * selection falls back to the first mine when it no longer exists.
 */
using System.Linq;
using Gui.Widgets.Framework;

namespace belvarex.Mine;

public class MineAdminModel : ChangeNotifier
{
    public MineAdminStatePacket State { get; private set; } = new MineAdminStatePacket();
    public string SelectedMineId { get; private set; } = "";

    public void Apply(MineAdminStatePacket packet)
    {
        State = packet;
        if (!string.IsNullOrEmpty(packet.SelectedMineId)) { SelectedMineId = packet.SelectedMineId; }
        // With an empty mine list All is true and the selection becomes empty, so SelectedMine
        // returns null.
        if (packet.Mines.All(m => m.MineId != SelectedMineId))
        {
            SelectedMineId = packet.Mines.FirstOrDefault()?.MineId ?? "";
        }
        NotifyListeners();
    }

    public void Select(string mineId)
    {
        if (SelectedMineId == mineId) { return; }
        SelectedMineId = mineId;
        NotifyListeners();
    }

    public MineAdminMineDto SelectedMine()
    {
        return State.Mines.FirstOrDefault(m => m.MineId == SelectedMineId);
    }
}
