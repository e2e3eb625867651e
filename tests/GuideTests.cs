/*
 * Builds throwaway data folders that hold a prepared mailbox, then checks that the server menu
 * opens both from the HUD button and from the guidebook item. DataWithMail and Letter are shared
 * with the mail tests, which import them statically.
 */
using Xunit;

namespace belvarex.Tests;

public class GuideTests
{
    /// <summary>
    /// Writes Backends/mail.json under a fresh temp folder with every given letter in the mailbox
    /// of uid-player, the key the tests read back for the local player. The returned folder is
    /// meant to be passed to HostRun.
    /// </summary>
    internal static string DataWithMail(params object[] mails)
    {
        var data = Path.Combine(Path.GetTempPath(), "belvarex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(data, "Backends"));
        File.WriteAllText(Path.Combine(data, "Backends/mail.json"),
            Newtonsoft.Json.JsonConvert.SerializeObject(new { Mailboxes = new Dictionary<string, object[]> { ["uid-player"] = mails } }));
        return data;
    }

    /// <summary>
    /// State follows the codes the mail tests use: 0 unread, 1 read, 2 claimed and 4 revoked. The
    /// default lifetime is 86400*3+3600 = 262800 seconds, three days and an hour, so the inbox
    /// still shows 3 d left after the test has run for a while.
    /// </summary>
    internal static object Letter(string id, string title, int state = 0, long expiresIn = 86400 * 3 + 3600, int coins = 5, string item = "game:flaxtwine")
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return new
        {
            Id = id, Title = title, Body = "Body of " + title, Sender = "Harbor master", CreatedAtUnix = now - 60,
            ExpiresAtUnix = now + expiresIn, State = state,
            Attachment = new { Coins = coins, Items = new[] { new { Code = item, Type = "item", Quantity = 3 } } },
        };
    }

    [Fact]
    public void HudButtonAndGuidebookOpenTheServerMenu()
    {
        using var h = new HostRun(DataWithMail(Letter("m1", "Welcome aboard")));
        Assert.Contains("client log [Notification] dialog opened: ServerMenuHudGui", h.StartOutput);
        Assert.Contains("server log [Notification] Mail: backend set to MailBackend", h.StartOutput);
        Assert.Contains("server log [Notification] DailyRewards: backend set to DailyRewardFileBackend", h.StartOutput);
        // One claimable day and one unread mail.
        Assert.Contains("client gui:   button: [scroll] 2", h.Run("gui"));

        // The button's count is the same 2 as above, so clicking it by that label opens the menu,
        // and the same click closes it again further down.
        var menu = h.Run("click [scroll] 2", "wait 1", "gui");
        Assert.Contains("client log [Notification] dialog opened: GuideScreen", menu);
        Assert.Contains("client gui:   button: Events 1", menu);
        Assert.Contains("client gui:   button: Mail 1", menu);
        Assert.Contains("client gui:   label: Daily rewards", menu);
        Assert.Contains("client: open link https://guidebook.example/wiki", h.Run("click Wiki"));
        Assert.Contains("client log [Notification] dialog closed: GuideScreen", h.Run("click [scroll] 2"));

        // look reports the hover hint of the guidebook that is now held.
        Assert.Contains("client hud: Right-click to open the server menu.", h.Run("give belvarex:guidebook", "look"));
        Assert.Contains("client log [Notification] dialog opened: GuideScreen", h.Run("useitem"));
    }
}
