/*
 * Places copper ore generator blocks and checks what breaking them drops and how their cooldown
 * runs on wall-clock time. It also checks how admin commands and the admin window change the tier,
 * the addons and the on/off state. Command changes are written to
 * ModConfig/mine-progression-copper.json and read back on reload or restart, and the listing
 * reports the count of loaded blocks. Messages and some button labels are in Russian and are
 * matched exactly.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace belvarex.Tests;

public class MineTests
{
    /// <summary>
    /// Block code of a source that is ready to be mined; every test places it at 1, 1, 1.
    /// </summary>
    private const string Ready = "belvarex:generatorore-copper-ready";

    [Fact]
    public void BreakingAReadySourceGivesOreAndItRegrowsWithTime()
    {
        using var h = new HostRun();
        h.Run($"place {Ready} 1 1 1");
        // At the default tier t1 with no addons, one break yields two poor copper ore.
        Assert.Contains(h.Run("break 1 1 1"), l => l == "server: dropped 2x game:ore-poor-copper-granite at 1, 1, 1");
        var again = h.Run("break 1 1 1");
        // Breaking again before the cooldown ends is refused with an error and drops nothing.
        Assert.Contains(again, l => l.StartsWith("error to Player: minecooldown:"));
        Assert.DoesNotContain(again, l => l.Contains("dropped"));
        Assert.Contains(h.Run("look 1 1 1"), l => l == "client hud: Copper ore source (empty)");
        // The source's clock is the wall clock; the block's tick (game time) shows the state.
        Thread.Sleep(2100);
        Assert.Contains(h.Run("wait 1", "look 1 1 1"), l => l == "client hud: Copper ore source (growing)");
        Thread.Sleep(2100);
        Assert.Contains(h.Run("wait 1", "look 1 1 1"), l => l == "client hud: Copper ore source (ready)");
    }

    [Fact]
    public void GeneratorBlocksMayBeBrokenInsideSomeoneElsesClaim()
    {
        using var h = new HostRun();
        h.Run($"place {Ready} 1 1 1", "place game:bloomery 2 1 1", "save");
        var save = JObject.Parse(File.ReadAllText(h.File("Saves/world.json")));
        // Writes into the save a land claim owned by Bob that covers 0 to 5 on every axis, so both
        // placed blocks fall inside it. The claim is only loaded by the restart that follows.
        save["Game"]!["LandClaims"] = JArray.Parse("[{ Areas: [{ X1: 0, Y1: 0, Z1: 0, X2: 5, Y2: 5, Z2: 5 }], OwnedByPlayerUid: 'uid-bob', LastKnownOwnerName: 'Bob' }]");
        File.WriteAllText(h.File("Saves/world.json"), save.ToString());
        h.Restart();
        Assert.Contains(h.Run("break 1 1 1"), l => l.Contains("dropped 2x game:ore-poor-copper-granite"));
        // The bloomery in the same claim stays protected, while the generator block above could be
        // broken.
        Assert.Contains(h.Run("break 2 1 1"), l => l == "error to Player: claimed: Claimed by Bob");
    }

    [Fact]
    public void AdminCommandsChangeTheMineAndPersistToModConfig()
    {
        using var h = new HostRun();
        h.Run("role Player admin", $"place {Ready} 1 1 1");
        Assert.Contains(h.Run("/minegrade list"), l => l.Contains("copper · Copper mine · включена · грейд t1 · блоков 1"));
        // Tier t2 with the rich addon gives three rich ore, and the double addon raises that to
        // six.
        h.Run("/minegrade set copper t2", "/mineaddon add copper rich", "/mineaddon add copper double");
        Assert.Contains(h.Run("break 1 1 1"), l => l.Contains("dropped 6x game:ore-rich-copper-granite"));
        // reset clears the cooldown of the one loaded block, so the next break drops again without
        // waiting.
        Assert.Contains(h.Run("/minegrade reset copper"), l => l.Contains("сброшено загруженных блоков — 1"));
        h.Run("/mineaddon remove copper double");
        Assert.Contains(h.Run("break 1 1 1"), l => l.Contains("dropped 3x game:ore-rich-copper-granite"));
        // enable toggles the state: the mine was on, so this turns it off, and the flag is saved
        // as IsEnable false.
        Assert.Contains(h.Run("/minegrade enable copper"), l => l.EndsWith("Шахта Copper mine выключена."));
        Assert.False(JObject.Parse(File.ReadAllText(h.File("ModConfig/mine-progression-copper.json")))["IsEnable"]!.Value<bool>());
        h.Run("/minegrade reset copper");
        // A disabled mine drops nothing, even after its timers are reset.
        Assert.DoesNotContain(h.Run("break 1 1 1"), l => l.Contains("dropped"));
        // A config edited on disk comes in with reload.
        var config = JObject.Parse(File.ReadAllText(h.File("ModConfig/mine-progression-copper.json")));
        config["DisplayName"] = "Old copper";
        File.WriteAllText(h.File("ModConfig/mine-progression-copper.json"), config.ToString());
        // reload reports one mine. The listing then shows the edited name, and tier t2 from
        // earlier is kept.
        Assert.Contains(h.Run("/minegrade reload"), l => l.EndsWith("шахт: 1."));
        Assert.Contains(h.Run("/minegrade list"), l => l.Contains("copper · Old copper · выключена · грейд t2 · блоков 1"));
    }

    [Fact]
    public void MineStateSurvivesSaveAndRestart()
    {
        using var h = new HostRun();
        // Tier t2 and the rich addon survive the save and restart, so one break afterwards gives
        // three rich ore.
        h.Run("role Player admin", $"place {Ready} 1 1 1", "/minegrade set copper t2", "/mineaddon add copper rich", "save");
        h.Restart();
        Assert.Contains(h.Run("/minegrade list"), l => l.Contains("copper · Copper mine · включена · грейд t2 · блоков 1"));
        Assert.Contains(h.Run("break 1 1 1"), l => l.Contains("dropped 3x game:ore-rich-copper-granite"));
    }

    [Fact]
    public void TheAdminWindowSetsTheTierTogglesTheMineResetsItsTimersAndItsAddons()
    {
        using var h = new HostRun();
        h.Run("role Player admin", $"place {Ready} 1 1 1");
        Assert.Contains(h.Run("/minegrade gui copper"), l => l == "client log [Notification] dialog opened: MineAdminScreen");
        var window = h.Run("wait 1", "gui");
        // At first t2 is marked as the next tier and shows its two-second cooldown and one drop.
        Assert.Contains("client gui:   button: Deep vein t2   ·   откат 2 сек   ·   дропов: 1 СЛЕДУЮЩИЙ", window);
        Assert.Contains("client gui:   button: Rich seam руда: богатая", window);
        // The lists fade in again after each refresh.
        h.Run("click Deep vein", "click Rich seam", "click ВЫКЛЮЧИТЬ", "wait 1");
        window = h.Run("gui");
        Assert.Contains("client gui:   button: Rich seam АКТИВЕН руда: богатая", window);
        Assert.Contains("client gui:   button: ВКЛЮЧИТЬ", window);
        Assert.Contains(h.Run("/minegrade list"), l => l.Contains("copper · Copper mine · выключена · грейд t2 · блоков 1"));
        // ВКЛЮЧИТЬ turns the mine back on. The next break drops 3x rich ore, and the break after
        // it is on cooldown.
        h.Run("click ВКЛЮЧИТЬ");
        Assert.Contains(h.Run("break 1 1 1"), l => l.Contains("dropped 3x game:ore-rich-copper-granite"));
        Assert.DoesNotContain(h.Run("break 1 1 1"), l => l.Contains("dropped"));
        // The reset is a press-and-hold control.
        h.Run("click СБРОСИТЬ ТАЙМЕРЫ");
        // After the timer reset the block drops again at once.
        Assert.Contains(h.Run("break 1 1 1"), l => l.Contains("dropped 3x game:ore-rich-copper-granite"));
    }

    [Fact]
    public void UnknownIdsAndPlayersWithoutThePrivilegeAreRefused()
    {
        using var h = new HostRun();
        // Before any role is granted, even list is refused.
        Assert.Contains(h.Run("/minegrade list"), l => l.StartsWith("chat to Player: error:"));
        h.Run("role Player admin");
        Assert.Contains(h.Run("/minegrade set nope t1"), l => l == "chat to Player: error: Шахта \"nope\" не найдена.");
        Assert.Contains(h.Run("/minegrade set copper t9"), l => l == "chat to Player: error: Грейд \"t9\" не найден в шахте copper.");
        Assert.Contains(h.Run("/mineaddon add copper nope"), l => l == "chat to Player: error: Аддон \"nope\" не найден в шахте copper.");
        // Removing an addon that is not active changes nothing, and the reply says so.
        Assert.Contains(h.Run("/mineaddon remove copper rich"), l => l == "chat to Player: Ничего не изменилось.");
        // The refused set to t9 left the tier at t1.
        Assert.Contains(h.Run("/minegrade list"), l => l.Contains("грейд t1"));
    }
}
