/*
 * Drives a HostRun session with text commands to check the siege ram against reinforced gates.
 * Each test places blocks, reinforces them through Reinforce, breaks them and then asserts on
 * output lines. The tests cover ram durability, the strength left after a hit, the large door,
 * breaking without a ram, walking fatigue and a hit damage read from ModConfig.
 */
using Xunit;

namespace belvarex.Tests;

public class SiegesRamTests
{
    /// <summary>The plumb and square reinforces by one a use.</summary>
    private static string[] Reinforce(string pos, int times) => ["give game:plumbandsquare", .. Enumerable.Repeat("useitem " + pos, times)];

    [Fact]
    public void TheRamWearsDownAReinforcedGateByTheConfigAndLosesDurabilityAsRamWearSays()
    {
        using var h = new HostRun();
        h.Run(["place portcullis:portcullis 5 1 5", .. Reinforce("5 1 5", 12), "give belvarex:siegesram-bronze"]);
        var hit = h.Run("break 5 1 5");
        // Assert.Contains with a string and a collection needs a whole-line match, so these
        // strings must equal the host's output exactly.
        Assert.Contains("server: Player holds 1x belvarex:siegesram-bronze (durability 390/400)", hit);
        Assert.Contains("server: portcullis:portcullis at 5, 1, 5 holds", hit);
        Assert.Contains("client hud: Strength: 2", h.Run("look 5 1 5"));
        // Same 12 reinforcements on a plain door with a fresh ram: 399/400 here against 390/400
        // above ties the wear per hit to the block struck.
        h.Run(["place game:door 1 1 1", .. Reinforce("1 1 1", 12), "give belvarex:siegesram-bronze"]);
        Assert.Contains("server: Player holds 1x belvarex:siegesram-bronze (durability 399/400)", h.Run("break 1 1 1"));
    }

    [Fact]
    public void OneRamHitWearsBothLeavesOfALargeDoor()
    {
        using var h = new HostRun();
        h.Run(["place portcullis:largedoor-1x2 8 1 8", "place portcullis:largedoor-1x2 10 1 8", .. Reinforce("8 1 8", 12), .. Reinforce("10 1 8", 12)]);
        // Only the left leaf is broken, so the right leaf's strength 2 can only come from that
        // same hit.
        h.Run("give belvarex:siegesram-wood", "break 8 1 8");
        Assert.Contains("client hud: Strength: 2", h.Run("look 8 1 8"));
        Assert.Contains("client hud: Strength: 2", h.Run("look 10 1 8"));
    }

    [Fact]
    public void WithoutARamReinforcementHoldsAndWideGatesLoseNothing()
    {
        using var h = new HostRun();
        h.Run(["place game:door 1 1 1", "place portcullis:portcullis 5 1 5", .. Reinforce("1 1 1", 3), .. Reinforce("5 1 5", 3)]);
        // No ram is given, so the door falls from 3 to 2 while the portcullis keeps 3.
        h.Run("break 1 1 1", "break 5 1 5");
        Assert.Contains("client hud: Strength: 2", h.Run("look 1 1 1"));
        Assert.Contains("client hud: Strength: 3", h.Run("look 5 1 5"));
    }

    [Fact]
    public void SwingingTheRamSlowsWalkingUntilTheFatigueDecays()
    {
        using var h = new HostRun();
        h.Run("give belvarex:siegesram-wood", "place game:door 1 1 1");
        // The ram strikes once an animation loop (30 frames), at frame 15: resistance 3 falls at the second strike.
        Assert.Contains("server: Player mined game:door for 1.55 s", h.Run("break 1 1 1"));
        // The short wait lets the slowdown set in before the screen opened by key C is read; close
        // hides it so the later key C reopens it.
        Assert.Contains("client gui:   Walk speed: 53%", h.Run("wait 0.1", "key C", "gui", "close"));
        Assert.Contains("client gui:   Walk speed: 100%", h.Run("wait 10", "key C", "gui"));
    }

    [Fact]
    public void TheConfigSetsTheDamagePerRamHit()
    {
        var data = Path.Combine(Path.GetTempPath(), "belvarex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
        File.WriteAllText(Path.Combine(data, "ModConfig/belvarex-siegesram.json"), "{ \"RamReinforcmentDamage\": 4 }");
        using var h = new HostRun(data);
        // Six reinforcements, less the configured damage of 4, leave the expected strength 2.
        h.Run(["place game:door 1 1 1", .. Reinforce("1 1 1", 6), "give belvarex:siegesram-wood", "break 1 1 1"]);
        Assert.Contains("client hud: Strength: 2", h.Run("look 1 1 1"));
    }
}
