/*
 * Checks several small mods through HostRun's start log and command output. The tests cover the
 * thread pool config, the /feed command's privilege check, the removal of listed grid recipes and
 * giant boar trader offers, and the bloomery that drops nothing when broken.
 */
using Xunit;

namespace belvarex.Tests;

public class SmallModsTests
{
    [Fact]
    public void ThreadPoolUncapAppliesTheConfiguredLimitsAndWritesDefaults()
    {
        using var h = new HostRun();
        Assert.Contains(h.StartOutput, l => l.Contains("[belvarex-threadpooluncap] worker threads raised"));
        // No config was written beforehand, so the file's presence after start shows the mod
        // writes its defaults.
        Assert.True(File.Exists(h.File("ModConfig/belvarex-threadpooluncap.json")));
    }

    [Fact]
    public void ThreadPoolUncapDisabledOrMalformedConfig()
    {
        var data = Path.Combine(Path.GetTempPath(), "belvarex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
        File.WriteAllText(Path.Combine(data, "ModConfig/belvarex-threadpooluncap.json"), "{ \"Enabled\": false }");
        // Each host is disposed before the file is rewritten, so the second start reads the
        // malformed text.
        using (var h = new HostRun(data))
            Assert.Contains(h.StartOutput, l => l.Contains("disabled by ModConfig/belvarex-threadpooluncap.json"));
        File.WriteAllText(Path.Combine(data, "ModConfig/belvarex-threadpooluncap.json"), "{ not json");
        using (var h = new HostRun(data))
        {
            Assert.Contains(h.StartOutput, l => l.Contains("[Error]") && l.Contains("is not valid JSON"));
            // The error is logged yet the threads are still raised, so a malformed file does not
            // stop the mod.
            Assert.Contains(h.StartOutput, l => l.Contains("worker threads raised"));
        }
    }

    [Fact]
    public void FeedFillsSaturationForAnAdminOnly()
    {
        using var h = new HostRun();
        // Player has no privilege yet; the role command grants admin before the second call.
        Assert.Contains(h.Run("/feed Player"), l => l.Contains("error") && l.Contains("privilege"));
        h.Run("join Bob", "role Player admin");
        var fed = h.Run("/feed Bob");
        Assert.Contains(fed, l => l == "chat to Player: Голод и жажда восстановлены: Bob");
        // An unknown player name also ends in an error line.
        Assert.Contains(h.Run("/feed Nobody"), l => l.Contains("error"));
    }

    [Fact]
    public void DisableGridCraftingRemovesOnlyTheListedRecipes()
    {
        using var h = new HostRun();
        var removed = h.StartOutput.Where(l => l.Contains("[DisableGridCrafting] Removed grid recipe")).ToList();
        // Exactly two recipes are removed and none is for flaxfibers, so only the listed ones are
        // touched.
        Assert.Equal(2, removed.Count);
        Assert.DoesNotContain(removed, l => l.Contains("flaxfibers"));
        Assert.Contains(h.StartOutput, l => l.Contains("Disabled 2 grid recipes"));
    }

    [Fact]
    public void DisableGiantBoarDropsItsTraderOffers()
    {
        using var h = new HostRun();
        Assert.Contains(h.StartOutput, l => l.Contains("[DisableGiantBoar] Removed 3 trader offers"));
    }

    [Fact]
    public void UndroppedBloomeryDropsNothingForSurvivalPlayers()
    {
        using var h = new HostRun();
        var survival = h.Run("place game:bloomery 1 2 3", "break 1 2 3");
        Assert.Contains(survival, l => l.Contains("broke"));
        Assert.DoesNotContain(survival, l => l.Contains("dropped"));
        // A granite rock broken the same way still drops, so drops work in general and only the
        // bloomery is held back.
        Assert.Contains(h.Run("place game:rock-granite 5 2 3", "break 5 2 3"), l => l.Contains("dropped"));
        // Creative mode gives no drop either.
        var creative = h.Run("mode Player creative", "place game:bloomery 4 2 3", "break 4 2 3");
        Assert.Contains(creative, l => l.Contains("broke"));
        Assert.DoesNotContain(creative, l => l.Contains("dropped"));
    }
}
