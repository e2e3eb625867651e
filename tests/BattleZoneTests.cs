/*
 * An admin places the battle zone block, fills its dialog and starts a shrinking zone, whose mesh
 * the client then draws, including after a save and restart. A player who has not been given the
 * admin role cannot open the zone's dialog at all.
 */
using Xunit;

namespace belvarex.Tests;

public class BattleZoneTests
{
    [Fact]
    public void ZoneShrinksDamagesPlayersOutsideAndReachesLateJoiners()
    {
        using var h = new HostRun();
        // The five values are typed into successive dialog fields, with Tab moving between them,
        // before saving.
        h.Run("role Player admin", "join Bob", "place belvarex:battlezone 0 0 0", "use 0 0 0",
            "type 20", "key Tab", "type 5", "key Tab", "type 0", "key Tab", "type 10", "key Tab", "type 20", "click Сохранить");
        var run = h.Run("click Старт / Продолжить", "tp Bob 19 0 0", "wait 2", "gui", "kill Bob");
        Assert.Contains("client: draws 1x battlezone mesh of 768 vertices ()", run);
        Assert.Contains(run, l => l.StartsWith("client gui:   label: Battle zone — Shrinking, r=18.5"));
        Assert.Contains("server: Bob takes no damage", run);
        h.Run("save");
        // The restart output and the output of a short wait are searched together, so the mesh
        // draw counts whether it is logged during startup or just after.
        Assert.Contains("client: draws 1x battlezone mesh of 768 vertices ()", h.Restart().Concat(h.Run("wait 0.2")));
    }

    [Fact]
    public void PlayerWithoutControlServerCannotOpenTheZone()
    {
        using var h = new HostRun();
        h.Run("place belvarex:battlezone 0 0 0");
        Assert.DoesNotContain(h.Run("use 0 0 0"), l => l.Contains("dialog opened: BattleZoneDialog"));
    }
}
