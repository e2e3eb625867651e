/*
 * A client is started with an extra mod assembly loaded. The test then checks three things: the
 * client logs a warning with the patch count, the server logs exactly one report naming the player
 * and the assembly, and pressing O afterwards opens no overlay dialog and prints no overlay
 * output.
 */
using Xunit;

namespace belvarex.Tests;

public class BlockOverlayGuardTests
{
    [Fact]
    public void ACheatingClientIsPatchedAndReportedOnceAndACleanOneReportsNothing()
    {
        // The clean client first: once loaded, the cheat's assembly stays in the process.
        using (var clean = new HostRun())
            Assert.DoesNotContain(clean.StartOutput, l => l.Contains("BlockOverlay detected"));

        using var h = new HostRun(extraClientMods: ["BlockOverlay.dll"]);
        Assert.Contains(h.StartOutput, l => l.StartsWith("client log [Warning]") && l.Contains("reported modid blockoverlay") && l.Contains("patched 13/13"));
        // Assert.Single fails on a duplicate as well as a missing line, so the report must reach
        // the server log exactly once.
        Assert.Single(h.StartOutput, l => l == "server log [Warning] [belvarex] BlockOverlay detected: Player reported modid blockoverlay, assembly BlockOverlay");
        var pressed = h.Run("key O", "gui");
        Assert.DoesNotContain(pressed, l => l.Contains("GuiBlockOverlay"));
        // Startup output and key-press output are checked together, so overlay text is ruled out
        // at every point of the run.
        Assert.DoesNotContain(h.StartOutput.Concat(pressed), l => l.Contains("Block overlay:"));
    }
}
