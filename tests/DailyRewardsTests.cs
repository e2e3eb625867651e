/*
 * These tests read and edit the rewards backend JSON on disk between restarts and checks, so they
 * can set attendance and claims directly. They then assert on what the rewards page shows and on
 * which claims pay out. A claim on an open day gives items and coins, while claimed, locked or
 * disabled days give none.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace belvarex.Tests;

public class DailyRewardsTests
{
    /// <summary>
    /// Returns the stored record for the test player, keyed "uid-player", read fresh from the
    /// backend file on every call.
    /// </summary>
    private static JObject Player(HostRun h) => (JObject)JObject.Parse(File.ReadAllText(h.File("Backends/dailyrewards.json")))["uid-player"]!;

    /// <summary>
    /// The whole file is parsed, changed and written back, so the edit keeps other players' records
    /// as they were.
    /// </summary>
    private static void EditPlayer(HostRun h, Action<JObject> change)
    {
        var state = JObject.Parse(File.ReadAllText(h.File("Backends/dailyrewards.json")));
        change((JObject)state["uid-player"]!);
        File.WriteAllText(h.File("Backends/dailyrewards.json"), state.ToString());
    }

    [Fact]
    public void JoinsCountOncePerDayAndClaimingGivesTheDaysItemsAndCoins()
    {
        using var h = new HostRun();
        Assert.Equal(1, (int)Player(h)["AttendedDays"]!);
        h.Restart();
        Assert.Equal(1, (int)Player(h)["AttendedDays"]!);
        // A plain restart on the same day left AttendedDays at 1. Moving LastDayBucket back by one
        // makes the next join count as a new day, so it becomes 2.
        EditPlayer(h, p => p["LastDayBucket"] = (long)p["LastDayBucket"]! - 1);
        h.Restart();
        Assert.Equal(2, (int)Player(h)["AttendedDays"]!);

        var page = h.Run("click [scroll] 2", "wait 1", "gui");
        Assert.Contains("client gui:   button: Events 2", page);
        Assert.Contains("client gui:   label: RUNNING", page);
        Assert.Contains("client gui:   label: Next day in ", page);
        // Takes the three labels after RUNNING and strips their prefix. The search starts at index
        // 12, which skips the colon after "client gui" at index 10. For "client gui:   label: 2"
        // it finds the colon at 19 and returns the text from 21, "2".
        Assert.Equal(["2", "/", "7"], page.SkipWhile(l => l != "client gui:   label: RUNNING").Skip(1).Take(3).Select(l => l[(l.IndexOf(':', 12) + 2)..]));
        // Day 2's row is open to a tap: 8 flax fibers and 5 coins.
        var claimed = h.Run("click 2 × 8 5", "look");
        Assert.Contains("server log [Notification] DailyRewards: gave Player 8x game:flaxfibers", claimed);
        Assert.Contains("client hud: Flax fibers", claimed);
        // Only day 2 was claimed, and its 5 coins are the whole balance.
        Assert.Equal([2], Player(h)["ClaimedDays"]!.Values<int>());
        Assert.Equal(5, (int)Player(h)["Coins"]!);
        Assert.Contains("client gui:   button: [scroll] 1", h.Run("wait 1", "gui"));
    }

    [Fact]
    public void ClaimsOfClaimedOrLockedDaysAreRefusedWithTheReasonKeptAndAClosedEventOffersNone()
    {
        using var h = new HostRun();
        h.Run("click [scroll] 1", "wait 1");
        // Marking day 1 as claimed in the file before clicking CLAIM makes the page report ALREADY
        // CLAIMED.
        EditPlayer(h, p => p["ClaimedDays"] = new JArray(1));
        Assert.Contains("client gui:   label: ALREADY CLAIMED", h.Run("click CLAIM", "wait 1", "gui"));
        EditPlayer(h, p => p["ClaimedDays"] = new JArray());
        h.Run("close", "click [scroll]", "wait 1");
        // With zero attended days, day 1 is not yet reached, so its claim shows LOCKED.
        EditPlayer(h, p => p["AttendedDays"] = 0);
        Assert.Contains("client gui:   label: LOCKED", h.Run("click CLAIM", "wait 1", "gui"));
        // Neither refused claim paid anything, so the balance stays 0.
        Assert.Equal(0, (int)Player(h)["Coins"]!);

        var config = JObject.Parse(File.ReadAllText(h.File("ModConfig/dailyrewards.json")));
        // Disabling the event in the mod config takes effect after the restart. The page then
        // shows CLOSED, with neither a CLAIM control nor the next-day countdown.
        config["Enabled"] = false;
        File.WriteAllText(h.File("ModConfig/dailyrewards.json"), config.ToString());
        h.Restart();
        var closed = h.Run("click [scroll]", "wait 1", "gui");
        Assert.Contains("client gui:   label: CLOSED", closed);
        Assert.DoesNotContain(closed, l => l.Contains("CLAIM") || l.Contains("Next day in"));
    }
}
