/*
 * A class change through .classsel is refused until an admin arms a one-time flag with /classonce,
 * and the flag is spent by a single confirmed pick. In creative mode the dialog works without the
 * flag. The flag can also be armed for a player who is offline and known only from the saved game.
 */
using Xunit;

namespace belvarex.Tests;

public class CharSelSplitTests
{
    [Fact]
    public void AGrantedPlayerPicksAClassOnceThroughTheDialog()
    {
        using var h = new HostRun();
        Assert.Contains("client chat: You may not change your class. Ask an admin for a one-time class change.", h.Run(".classsel"));
        Assert.Contains("chat to Player: error: Sorry, you don't have the privilege to use this command", h.Run("/classonce Player"));
        h.Run("role Player admin");
        Assert.Contains("chat to Player: Player 'Player' can now change class once via .classsel", h.Run("/classonce Player"));
        var picker = h.Run(".classsel", "gui");
        Assert.Contains("client gui:   button: Hunter", picker);
        Assert.Contains("client gui:   button: Commoner (current)", picker);
        Assert.Contains("server log [Notification] Player is now of class hunter", h.Run("click Hunter", "click Confirm"));
        // The confirmed pick has used up the flag, so the same refusal as before the grant comes
        // back.
        Assert.Contains("client chat: You may not change your class. Ask an admin for a one-time class change.", h.Run(".classsel"));
        // The character dialog opened with C reflects the new class.
        Assert.Contains("client gui:   Class: Hunter", h.Run("key C", "gui"));
    }

    [Fact]
    public void CreativeModeNeedsNoFlag()
    {
        using var h = new HostRun();
        h.Run("mode Player creative", ".classsel", "click Blackguard");
        Assert.Contains("server log [Notification] Player is now of class blackguard", h.Run("click Confirm"));
    }

    [Fact]
    public void TheFlagCanBeArmedForAnOfflinePlayerKnownOnlyFromTheSave()
    {
        using var h = new HostRun();
        // Bob joins and leaves before the save, so after the restart he exists only in the server
        // database and not among online players.
        h.Run("join Bob", "leave Bob", "save");
        h.Restart();
        h.Run("role Player admin");
        Assert.Contains("chat to Player: Player 'Bob' can now change class once via .classsel", h.Run("/classonce Bob"));
        // A name that is in neither the online players nor the database gets a not-found error
        // instead of a grant.
        Assert.Contains("chat to Player: error: Player 'Nobody' not found in server database.", h.Run("/classonce Nobody"));
    }
}
