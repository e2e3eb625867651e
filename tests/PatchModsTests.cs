/*
 * Checks, through the host, how patched mods and game systems behave. It covers a temporal
 * beacon's spawn slot and its error logging, searching another player, names hidden on
 * reinforcements, corpses and player info, oil use when quenching, a brightness floor, naming of
 * chiseled blocks, skipped chunk saves, and the regional chart size read from config. Several
 * tests reopen the same data folder as another player or after a restart, to see what persisted or
 * what a different viewer sees.
 */
using Xunit;

namespace belvarex.Tests;

public class PatchModsTests
{
    [Fact]
    public void BeaconSlotCostsOneTemporalGear()
    {
        using var h = new HostRun();
        // Using the beacon with an empty hand only prompts for a temporal gear.
        Assert.Contains(h.Run("place nullcompass:temporalbeacon 2 1 2", "use 2 1 2"), l => l.Contains("Hold a temporal gear"));
        // With two gears in hand, a single use takes the slot and spends exactly one gear.
        var claim = h.Run("give game:gear-temporal 2", "use 2 1 2");
        Assert.Contains(claim, l => l.Contains("You took a spawn slot"));
        Assert.Contains(claim, l => l.Contains("One temporal gear was spent"));
        var again = h.Run("use 2 1 2");
        // A second use by the same player keeps the slot and spends nothing.
        Assert.Contains(again, l => l.Contains("You already hold a spawn slot"));
        Assert.DoesNotContain(again, l => l.Contains("spent"));
        // Using an item on the beacon does not set a spawn point.
        Assert.DoesNotContain(h.Run("useitem 2 1 2"), l => l.Contains("Spawn point set"));
        // Breaking the beacon and placing a new one elsewhere starts it with no slot holders.
        Assert.Contains(h.Run("break 2 1 2", "place nullcompass:temporalbeacon 3 1 3"), l => l.Contains("re-placed at 3, 1, 3 with 0 slot holder(s)"));
    }

    [Fact]
    public void PushErrorsOfALiftedBeaconAreLoggedOnceAndTheTickGoesOn()
    {
        using var h = new HostRun();
        // Two idle seconds first show that a plain world logs no exceptions.
        var quiet = h.Run("wait 2");
        Assert.DoesNotContain(quiet, l => l.Contains("Exception"));
        // The beacon is broken after a slot was taken, so its periodic push fails. The output then
        // holds a single line with the throw count and no tick exception.
        var output = h.Run("place nullcompass:temporalbeacon 2 1 2", "give game:gear-temporal 1", "use 2 1 2", "break 2 1 2", "wait 3");
        Assert.Single(output, l => l.Contains("[nullcompassfix]") && l.Contains("threw 1 time(s)"));
        Assert.DoesNotContain(output, l => l.Contains("Exception in a tick"));
    }

    [Fact]
    public void SearchShowsNoNamesAndOnlyTheHotbarCanBeTouched()
    {
        using var h = new HostRun();
        // Bob is moved beside the player before the search. Both the request and the consent refer
        // to him only as Someone.
        var search = h.Run("join Bob", "tp Bob 0 1 1", ".search Bob");
        Assert.Contains(search, l => l == "client chat: Asking Someone to let you search them");
        Assert.Contains(search, l => l == "client chat: Someone lets you search them");
        Assert.Contains(h.Run("gui"), l => l.Contains("Inventory of Someone"));
        // Slots outside the hotbar refuse a take.
        Assert.Contains(h.Run("click slot backpack 0"), l => l.Contains("You cannot take from that slot"));
    }

    [Fact]
    public void TakeAllTakesOnlyTheHotbar()
    {
        var data = Path.Combine(Path.GetTempPath(), "belvarex-test-" + Guid.NewGuid().ToString("N"));
        // Bob's own host on the shared folder gives him 170 iron ingots and saves. The using block
        // disposes that host before the player's host opens the same folder.
        using (var bob = new HostRun(data, playerName: "Bob"))
            bob.Run("give game:ingot-iron 170", ".search Bob", "click Take all", "save");
        using var h = new HostRun(data);
        var taken = h.Run("join Bob", "tp Bob 0 1 1", ".search Bob", "click Take all");
        // 170 ingots fill ten hotbar slots of 16 each, 10 × 16 = 160, and Take all moves only
        // those. The other 10 stay in backpack slot 0.
        Assert.Equal(10, taken.Count(l => l == "chat to Player: You took 16x game:ingot-iron"));
        Assert.DoesNotContain(taken, l => l.Contains("You took 10x"));
        var left = h.Run("gui");
        Assert.Contains(left, l => l.Contains("slot backpack 0: 10x game:ingot-iron"));
        Assert.DoesNotContain(left, l => l.Contains("slot hotbar"));
    }

    [Fact]
    public void ReinforcerNameIsHiddenFromStrangers()
    {
        using var h = new HostRun();
        // The plumb and square reinforces the placed granite, and the save keeps it for the next
        // host on this folder.
        h.Run("place game:rock-granite 1 1 1", "give game:plumbandsquare", "useitem 1 1 1", "save");
        Assert.Contains(h.Run("look 1 1 1"), l => l == "client hud: Has been reinforced by Player.");
        // The first host is disposed by hand so a second one can open the same data folder.
        h.Host.Dispose();
        using var stranger = new HostRun(h.Data, playerName: "Bob");
        var look = stranger.Run("look 1 1 1");
        // Bob is not the reinforcer, so the hint leaves out the name but still shows the strength.
        Assert.Contains(look, l => l == "client hud: Has been reinforced.");
        Assert.Contains(look, l => l == "client hud: Strength: 1");
    }

    [Fact]
    public void QuenchingDrainsTheBarrelOncePerCall()
    {
        using var h = new HostRun();
        // The barrel is filled with 1000 oil and an iron ingot goes through the forge; then one
        // use on the barrel quenches it.
        h.Run("place game:forge 5 1 5", "place game:barrel 6 1 6", "give game:liquid-oil 1000", "use 6 1 6", "give game:ingot-iron 1", "use 5 1 5", "use 6 1 6");
        // One quench takes 50 units: 1000 - 50 = 950.
        Assert.Contains(h.Run("look 6 1 6"), l => l == "client hud: Contents: 950x game:liquid-oil");
    }

    [Fact]
    public void PlayerInfoHasNoClassLine()
    {
        using var h = new HostRun();
        // Bob stands at 0, 1, 2, so the look there hits him.
        var look = h.Run("join Bob", "tp Bob 0 1 2", "look 0 1 2");
        Assert.Contains(look, l => l == "client hud: Bob");
        Assert.DoesNotContain(look, l => l.Contains("Class"));
    }

    [Fact]
    public void MinBrightnessIsUndoneUnlessPrivilegedCreative()
    {
        var data = Path.Combine(Path.GetTempPath(), "belvarex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        // The stored floor of 1 is already lowered to 0 when the host starts.
        File.WriteAllText(Path.Combine(data, "clientsettings.json"), "{ \"minbrightness\": 1 }");
        using var h = new HostRun(data);
        Assert.Contains(h.Run(".setting minbrightness"), l => l == "client chat: minbrightness is 0");
        h.Run(".setting minbrightness 5");
        // Without a privileged role in creative mode, a requested 5 is written back as 0.
        Assert.Contains("\"minbrightness\": 0", File.ReadAllText(h.File("clientsettings.json")));
        h.Run("role Player admin", "mode Player creative", ".setting minbrightness 5");
        Assert.Contains("\"minbrightness\": 5", File.ReadAllText(h.File("clientsettings.json")));
    }

    [Fact]
    public void CorpseShowsNoNames()
    {
        using var h = new HostRun();
        // Player kills Bob, and Bob is then moved away so only the corpse is left at 0, 1, 2. Only
        // HUD lines are kept.
        var look = h.Run("join Bob", "tp Bob 0 1 2", "kill Bob Player", "tp Bob 20 1 20", "look 0 1 2").Where(l => l.StartsWith("client hud")).ToList();
        Assert.Contains(look, l => l == "client hud: Someone's corpse");
        Assert.Contains(look, l => l == "client hud: Looks like it was killed by someone");
        Assert.Contains(look, l => l == "client hud: Owned");
        // Neither the dead player's name nor the killer's name appears.
        Assert.DoesNotContain(look, l => l.Contains("Bob") || l.Contains("Player:"));
    }

    [Fact]
    public void MicroBlockMajorityIsItsFirstMaterial()
    {
        using var h = new HostRun();
        // The granite is chiseled and then andesite is added, which mixes two materials in one
        // block. The name follows the first material, granite.
        h.Run("place game:rock-granite 8 1 8", "give game:chisel", "useitem 8 1 8", "give game:rock-andesite 1", "use 8 1 8", "use 8 1 8");
        Assert.Contains(h.Run("look 8 1 8"), l => l == "client hud: Chiseled Granite");
    }

    [Fact]
    public void UnchangedReinforcementsAreNotSavedAgain()
    {
        using var h = new HostRun();
        h.Run("place game:rock-granite 1 1 1", "give game:plumbandsquare", "useitem 1 1 1");
        // The first save writes the chunk with the new reinforcement; the second finds it
        // unchanged and writes none.
        Assert.Contains(h.Run("save"), l => l.Contains("(1 chunks written)"));
        Assert.Contains(h.Run("save"), l => l.Contains("(0 chunks written)"));
        // Over 61 seconds of game time, the chunk diagnostic line appears exactly once.
        Assert.Single(h.Run("wait 61"), l => l.Contains("[belvarex-chunkdiag] loaded="));
    }

    [Fact]
    public void RegionalChartSizeComesFromTheConfig()
    {
        using var h = new HostRun();
        // Starting the host creates the cartography config.
        Assert.True(File.Exists(h.File("ModConfig/belvarex-cartography.json")));
        var chart = h.Run("place game:rock-granite 300 1 -40", "give nullcartography:chart", "useitem 300 1 -40");
        // With the default 2048 blocks per side over 256 pixels, each pixel covers 2048 / 256 = 8
        // blocks.
        Assert.Contains(chart, l => l.Contains("Local chart 1,0 bound into regional chart 0,0 of 2048 blocks at 8 blocks per pixel: 1 pixel(s) inked, 1 marker(s) carried, marker at pixel 53,11"));
        h.Run("save");
        File.WriteAllText(h.File("ModConfig/belvarex-cartography.json"), "{ \"RegionalBlocksPerSide\": 1500 }");
        var snapped = h.Restart();
        // 1500 is not 256 times a power of two, so 1024 is used instead, giving 1024 / 256 = 4
        // blocks per pixel.
        Assert.Contains(snapped, l => l.Contains("RegionalBlocksPerSide 1500 is not 256 * a power of two") && l.Contains("using 1024"));
        // At half as many blocks per pixel, the same point lands at about twice the pixel
        // coordinates.
        Assert.Contains(h.Run("useitem 300 1 -40"), l => l.Contains("of 1024 blocks at 4 blocks per pixel") && l.Contains("marker at pixel 107,22"));
    }

    [Fact]
    public void ChangedReinforcementsAreStillSavedAndTheFixCanBeTurnedOff()
    {
        using var h = new HostRun();
        // The second use changes the reinforcement after the first save, so the next save has
        // something new to write.
        h.Run("place game:rock-granite 1 1 1", "give game:plumbandsquare", "useitem 1 1 1", "save", "useitem 1 1 1");
        Assert.Contains(h.Run("save"), l => l.Contains("(1 chunks written)"));
        // Turning the fix off in ModConfig takes effect at the restart, which logs that it is
        // disabled.
        File.WriteAllText(h.File("ModConfig/belvarex-chunksaveloopfix.json"), "{ \"Enabled\": false }");
        Assert.Contains(h.Restart(), l => l.Contains("[belvarex-chunksaveloopfix] disabled by ModConfig"));
        h.Run("save");
        // With the fix off, the unchanged chunk is written again on every save.
        Assert.Contains(h.Run("save"), l => l.Contains("(1 chunks written)"));
    }

    [Fact]
    public void ReinforcerNameShowsToPrivilegedCreativeViewers()
    {
        using var h = new HostRun();
        h.Run("place game:rock-granite 1 1 1", "give game:plumbandsquare", "useitem 1 1 1", "save");
        h.Host.Dispose();
        using var admin = new HostRun(h.Data, playerName: "Bob");
        // The admin role alone still keeps the name hidden.
        Assert.Contains(admin.Run("role Bob admin", "look 1 1 1"), l => l == "client hud: Has been reinforced.");
        // Creative mode on top of the admin role reveals the reinforcer's name.
        Assert.Contains(admin.Run("mode Bob creative", "look 1 1 1"), l => l == "client hud: Has been reinforced by Player.");
    }

    [Fact]
    public void MalformedCartographyConfigFallsBackToTheDefault()
    {
        var data = Path.Combine(Path.GetTempPath(), "belvarex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
        File.WriteAllText(Path.Combine(data, "ModConfig/belvarex-cartography.json"), "{ not json");
        using var h = new HostRun(data);
        // Invalid JSON is logged as an error, and the default side of 2048 blocks is used.
        Assert.Contains(h.StartOutput, l => l.Contains("[Error]") && l.Contains("belvarex-cartography.json is not valid JSON"));
        Assert.Contains(h.StartOutput, l => l.Contains("regional chart: 2048 blocks a side"));
    }
}
