using Xunit;

namespace belvarex.Tests;

public class AdminMessageTests
{
    [Fact]
    public void AdminMessageShowsTheCardOnThePlayersScreen()
    {
        using var h = new HostRun();
        var sent = h.Run("role Player admin", "/adminmsg Player Server restarts soon", "wait 1", "gui");
        Assert.Contains("chat to Player: Message sent to Player.", sent);
        Assert.Contains("client gui:   label: Message from the administration", sent);
        Assert.Contains("client gui:   label: Server restarts soon", sent);
    }

    [Fact]
    public void AdminMessageRefusesBlankMessagesAbsentPlayersAndNonAdmins()
    {
        using var h = new HostRun();
        h.Run("role Player admin");
        Assert.Contains(h.Run("/adminmsg Player"), l => l.StartsWith("chat to Player: error:"));
        Assert.Contains("chat to Player: error: Online player 'Nobody' was not found.", h.Run("/adminmsg Nobody hi"));
        h.Run("role Player suplayer");
        var refused = h.Run("/adminmsg Player hi", "gui");
        Assert.Contains(refused, l => l.StartsWith("chat to Player: error:"));
        Assert.DoesNotContain(refused, l => l.Contains("label: hi"));
    }

    [Fact]
    public void CloseButtonAppearsAfterFiveSecondsAndHidesTheCard()
    {
        using var h = new HostRun();
        h.Run("role Player admin", "/adminmsg Player first", "wait 3", "/adminmsg Player second", "wait 3");
        // Five seconds after the first message, but the second came since: no button yet.
        Assert.DoesNotContain(h.Run("gui"), l => l.Contains("button: Close"));
        Assert.Contains(h.Run("click Close"), l => l.Contains("no control shows 'Close'"));
        h.Run("key escape");
        Assert.Contains("client gui:   label: second", h.Run("gui"));
        h.Run("wait 2.5");
        Assert.Contains("client gui:   button: Close", h.Run("gui"));
        Assert.DoesNotContain(h.Run("click Close", "gui"), l => l.Contains("label: second"));
        h.Run("/adminmsg Player third", "wait 5.5");
        Assert.DoesNotContain(h.Run("key escape", "gui"), l => l.Contains("label: third"));
    }
}
