/*
 * Throws one smoke grenade and steps game time to check the thrown entity's whole life: it spawns
 * at once, lands within a second, and despawns between 15.5 and 16.5 seconds after the throw.
 */
using Xunit;

namespace belvarex.Tests;

public class GrenadesTests
{
    [Fact]
    public void AThrownSmokeGrenadeLandsSmokesFifteenSecondsAndGoesAway()
    {
        using var h = new HostRun();
        h.Run("give belvarex:smokegrenade");
        Assert.Contains("server: entity belvarex:thrownsmokegrenade appeared at 0, 2, 0", h.Run("useitem"));
        // The second use finds an empty hand, so the throw used up the single grenade that was
        // given.
        Assert.Contains("client: nothing in hand", h.Run("useitem"));
        Assert.Contains(h.Run("wait 1"), l => l.Contains("belvarex:thrownsmokegrenade landed at"));
        Assert.DoesNotContain(h.Run("wait 14.5"), l => l.Contains("despawned"));
        Assert.Contains("server: entity belvarex:thrownsmokegrenade despawned", h.Run("wait 1"));
    }
}
