/*
 * Drives a scripted host through the sanctuary block's dialog and checks its effect on the joined
 * player Bob. The first test watches his class change as he enters and leaves, then reads the
 * saved class and death log back after a restart. The second reads his capped health out of the
 * world save.
 */
using Newtonsoft.Json.Linq;
using Vintagestory.API.Datastructures;
using Xunit;

namespace belvarex.Tests;

public class SanctuaryTests
{
    [Fact]
    public void SanctuaryAppliesItsClassAndKeepsItsDeathLogAcrossRestart()
    {
        using var h = new HostRun();
        // Tab moves to the next field; the third field holds 30 here and is the one the second
        // test fills with 12.
        h.Run("role Player admin", "join Bob", "tp Player 15 0 0", "place belvarex:sanctuary 0 0 0", "use 0 0 0",
            "type 5", "key Tab", "type hunter", "key Tab", "type 30", "click Сохранить");
        Assert.Contains("server log [Notification] Bob is now of class hunter", h.Run("tp Bob 2 0 0", "wait 1"));
        Assert.Contains("server log [Notification] Bob is now of class commoner", h.Run("tp Bob 50 0 0", "wait 1"));
        h.Run("tp Bob 2 0 0", "kill Bob", "save");
        h.Restart();
        var gui = h.Run("use 0 0 0", "gui");
        Assert.Contains("client gui:   field: hunter", gui);
        // Only the start of the entry is checked: a bullet, Bob's name and a dash.
        Assert.Contains(gui, l => l.StartsWith("client gui:   label: • Bob — "));
        h.Run("click Очистить лог смертей", "use 0 0 0");
        Assert.DoesNotContain(h.Run("gui"), l => l.Contains("• Bob"));
    }

    [Fact]
    public void MaxHealthCapLowersMaxHealthAndHealthInside()
    {
        using var h = new HostRun();
        h.Run("role Player admin", "join Bob", "tp Player 15 0 0", "place belvarex:sanctuary 0 0 0", "use 0 0 0",
            "key Tab", "key Tab", "type 12", "click Сохранить", "tp Bob 2 0 0", "wait 1", "save");
        var save = JObject.Parse(File.ReadAllText(h.File("Saves/world.json")));
        var bob = save["Players"]!.First(p => (string)p["PlayerUID"]! == "uid-bob");
        // The player's watched attributes are saved as base64 of a serialized tree, and decoding
        // it gives the health subtree.
        var health = TreeAttribute.CreateFromBytes(Convert.FromBase64String((string)bob["Watched"]!)).GetTreeAttribute("health");
        Assert.Equal(12f, health.GetFloat("maxhealth"));
        Assert.Equal(12f, health.GetFloat("currenthealth"));
    }
}
