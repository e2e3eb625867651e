/*
 * Seeds hwid_history.json with a recorded hash for Bob before the host starts, then runs the ban
 * and unban commands and inspects the files they write. The ban list persists across a restart. A
 * ban list that cannot be parsed is copied to a backup before the first ban rewrites it.
 */
using Xunit;

namespace belvarex.Tests;

public class HwidTests
{
    [Fact]
    public void BanAndUnbanWorkOnTheRecordedHashAndPersistAcrossARestart()
    {
        var data = Path.Combine(Path.GetTempPath(), "belvarex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(data, "hwid"));
        File.WriteAllText(Path.Combine(data, "hwid/hwid_history.json"), "{ \"uid-bob\": \"ABC123\" }");
        using var h = new HostRun(data);
        h.Run("join Bob", "join Carl");
        // Without a role the command is refused; granting sumod below is what allows it.
        Assert.Contains("chat to Player: error: Sorry, you don't have the privilege to use this command", h.Run("/banhwid Bob"));
        h.Run("role Player sumod");
        var ban = h.Run("/banhwid Bob");
        Assert.Contains("server: Bob left: HWID Ban applied by admin.", ban);
        Assert.Contains("chat to Player: Successfully banned HWID for offline/online player 'Bob'.", ban);
        // Carl has joined but has no entry in the seeded history, so there is no hash to ban.
        Assert.Contains("chat to Player: error: No HWID record found for 'Carl'. Maybe they joined before this mod was installed?", h.Run("/banhwid Carl"));
        Assert.Contains("ABC123", File.ReadAllText(h.File("hwid/banned_hwids.json")));

        h.Restart();
        // The local player's joins leave no entry in the history file.
        Assert.DoesNotContain("uid-player", File.ReadAllText(h.File("hwid/hwid_history.json")));
        h.Run("role Player sumod");
        Assert.Contains("chat to Player: Removed HWID ban for 'Bob' (1 record(s)). They can reconnect now.", h.Run("/unbanhwid Bob"));
        // A second unban finds nothing, so the first one removed the only matching record.
        Assert.Contains("chat to Player: No HWID ban found for 'Bob'.", h.Run("/unbanhwid Bob"));
        Assert.DoesNotContain("ABC123", File.ReadAllText(h.File("hwid/banned_hwids.json")));
    }

    [Fact]
    public void AnUnreadableBanListIsKeptBeforeItIsWrittenOver()
    {
        var data = Path.Combine(Path.GetTempPath(), "belvarex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(data, "hwid"));
        File.WriteAllText(Path.Combine(data, "hwid/hwid_history.json"), "{ \"uid-bob\": \"ABC123\" }");
        File.WriteAllText(Path.Combine(data, "hwid/banned_hwids.json"), "{ \"DEF456\": \"Dan\", ");
        using var h = new HostRun(data);
        h.Run("join Bob", "role Player sumod", "/banhwid Bob");
        // The pattern matches backups named after the list with a part inserted before .bak.
        // Single requires exactly one such file, and its text must equal the malformed content.
        var kept = Directory.GetFiles(h.File("hwid"), "banned_hwids.json.*.bak");
        Assert.Equal("{ \"DEF456\": \"Dan\", ", File.ReadAllText(Assert.Single(kept)));
    }
}
