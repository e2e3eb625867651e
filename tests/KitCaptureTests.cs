/*
 * Drives the kit capture block through its screen. Items put into its grid are saved as a named
 * kit with a category in Backends/kits.json, with a PNG icon. The grid contents survive a restart.
 * The .kiticon command renders an icon for an item code into KitIcons, and the screen and the
 * command are both refused to a player without enough privilege.
 */
using Xunit;

namespace belvarex.Tests;

public class KitCaptureTests
{
    [Fact]
    public void SavedKitReachesTheStoreAndTheScreenCloses()
    {
        using var h = new HostRun();
        // click empty slot moves the held stack of five gears into the grid and leaves the hand
        // empty. The typed text becomes the kit code, and Privilege picks the category.
        h.Run("role Player admin", "place belvarex:kitcapture 0 0 0", "give game:gear-rusty 5", "use 0 0 0", "click empty slot", "type starter-2", "click Privilege");
        var saved = h.Run("click Save kit", "wait 1");
        Assert.Contains("client log [Notification] dialog closed: KitCaptureScreen", saved);
        // The five gears form one stack, hence 1 items.
        Assert.Contains("client chat: Kit starter-2 (privilege) saved with 1 items.", saved);
        var kit = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(h.File("Backends/kits.json")))["starter-2"]!;
        Assert.Equal("privilege", (string)kit["Category"]!);
        Assert.Equal("game:gear-rusty", (string)kit["Items"]![0]!["Code"]!);
        // The icon path is stored relative to Backends; 0x89 is the first byte of the PNG file
        // signature.
        Assert.Equal(0x89, File.ReadAllBytes(h.File("Backends/" + (string)kit["Items"]![0]!["Icon"]!))[0]);
    }

    [Fact]
    public void GridItemsStayInTheBlockAcrossARestart()
    {
        using var h = new HostRun();
        h.Run("role Player admin", "place belvarex:kitcapture 0 0 0", "give game:gear-rusty 5", "use 0 0 0", "click empty slot");
        Assert.Contains("client hud: (nothing in hand)", h.Run("look"));
        // Clicking the grid stack while holding two more gears merges them into it: 5 + 2 = 7.
        h.Run("give game:gear-rusty 2", "click Rusty gear", "save");
        h.Restart();
        Assert.Contains("client gui:   button: Rusty gear x7", h.Run("use 0 0 0", "wait 1", "gui"));
        h.Run("click Rusty gear");
        // Taking the seven back out and then adding one leaves eight in hand.
        Assert.Contains("server: Player holds 8x game:gear-rusty", h.Run("give game:gear-rusty 1"));
    }

    [Fact]
    public void KitIconWritesAPngAndRefusesUnknownCodes()
    {
        using var h = new HostRun();
        h.Run("role Player admin");
        Assert.Contains("client chat: error: Unknown code 'game:nonesuch'.", h.Run(".kiticon game:nonesuch 64"));
        var wrote = h.Run(".kiticon belvarex:kitcapture 64", "wait 1");
        // The file name replaces the colon in the code with a hyphen and appends the size.
        Assert.Contains("client chat: kiticon: wrote " + h.File("KitIcons/belvarex-kitcapture-64.png"), wrote);
        Assert.Equal(0x89, File.ReadAllBytes(h.File("KitIcons/belvarex-kitcapture-64.png"))[0]);
    }

    [Fact]
    public void InvalidCodesAndPlayersWithoutControlServerAreRefused()
    {
        using var h = new HostRun();
        // Bad Code has upper-case letters and a space, so the code check rejects it and nothing is
        // written to disk.
        h.Run("role Player admin", "place belvarex:kitcapture 0 0 0", "use 0 0 0", "wait 1", "type Bad Code");
        Assert.Contains("client gui:   label: Invalid code: use only lowercase letters, digits and hyphens.", h.Run("click Save kit", "gui"));
        Assert.False(File.Exists(h.File("Backends/kits.json")));
        h.Run("close", "role Player suplayer");
        Assert.DoesNotContain(h.Run("use 0 0 0"), l => l.Contains("dialog opened: KitCaptureScreen"));
        Assert.Contains("client chat: error: Sorry, you don't have the privilege to use this command", h.Run(".kiticon belvarex:kitcapture 64"));
    }
}
