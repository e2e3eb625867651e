/*
 * Checks the skin feature through HostRun: catalog loading on server and client, the picker dialog
 * toggled by key k, the rebuilt meshes of a skinned held or worn item, and the loadouts sent to a
 * joining player.
 */
using Xunit;

namespace belvarex.Tests;

public class SkinTests
{
    [Fact]
    public void CatalogLoadsOnBothSidesAndSkipsEntriesWithoutIdOrMatch()
    {
        var extra = Path.Combine(AppContext.BaseDirectory, "assets/belvarex/config/skins/zz-broken.json");
        // Placed among the shipped assets so both sides load it; the first entry lacks Match and
        // the second lacks Id, so each gives one warning.
        File.WriteAllText(extra, "{ Entries: [ { Id: 'nomatch', Skins: [] }, { Match: 'game:cloth-*' } ] }");
        try
        {
            using var h = new HostRun();
            foreach (var side in new[] { "server", "client" })
            {
                // The count stays 1 on each side, so neither broken entry is counted.
                Assert.Contains(h.StartOutput, l => l == $"{side} log [Notification] [belvarex skins] loaded 1 skin catalog entries");
                Assert.Equal(2, h.StartOutput.Count(l => l.StartsWith($"{side} log [Warning] [belvarex skins] skipping catalog entry with missing id/match in belvarex:config/skins/zz-broken.json")));
            }
        }
        finally { File.Delete(extra); }
    }

    [Fact]
    public void KeyKTogglesThePickerWhichListsWhatIsHeldOrWorn()
    {
        using var h = new HostRun();
        Assert.Contains(h.Run("key k"), l => l == "client log [Notification] dialog opened: SkinScreen");
        Assert.Contains(h.Run("gui"), l => l == "client gui:   label: Nothing you wear or hold has skins.");
        Assert.Contains(h.Run("key k"), l => l == "client log [Notification] dialog closed: SkinScreen");
        h.Run("give game:cloak-plain", "key k");
        var shown = h.Run("gui");
        Assert.Contains("client gui:   label: cloak", shown);
        Assert.Contains("client gui:   button: royal", shown);
        Assert.Contains("client gui:   button: ember", shown);
        // Closing, wearing the cloak with useitem and reopening still offers royal, so worn items
        // are listed as well as held ones.
        h.Run("key k", "useitem", "key k");
        Assert.Contains("client gui:   button: royal", h.Run("gui"));
    }

    [Fact]
    public void AChosenSkinRendersTheHeldAndTheWornItemWithItsShape()
    {
        using var h = new HostRun();
        h.Run("give game:cloak-plain", "key k", "click royal");
        // The 0.3 s wait gives the client time to rebuild and upload the mesh before its output is
        // read.
        var held = h.Run("wait 0.3");
        Assert.Contains("client: tesselated game:cloak-plain: elements Cape; textures cape=belvarex:skins/cloak-royal", held);
        Assert.Contains("client: uploaded mesh #1", held);
        h.Run("click ember");
        Assert.Contains("client: tesselated game:cloak-plain: elements Cape; textures cape=belvarex:skins/cloak-ember", h.Run("wait 0.3"));
        // Once worn, the chosen skin reaches the player's own shape through its Cape element.
        h.Run("useitem");
        Assert.Contains("client: tesselated game:player of Player: elements Body, Body/Head, Body/Cape; textures body=game:entity/player/body, cape=belvarex:skins/cloak-ember", h.Run("wait 0.3"));
    }

    [Fact]
    public void AJoiningPlayerReceivesEveryonesLoadouts()
    {
        using var h = new HostRun();
        h.Run("give game:cloak-plain", "key k", "click royal");
        var joined = h.Run("join Bob");
        // Bob receives the earlier player's royal cloak and his own empty loadout, both on the
        // lhguiskins channel.
        Assert.Contains("server: to Bob on lhguiskins: SyncLoadoutPacket {\"PlayerUid\":\"uid-player\",\"Loadout\":{\"cloak\":\"royal\"}}", joined);
        Assert.Contains("server: to Bob on lhguiskins: SyncLoadoutPacket {\"PlayerUid\":\"uid-bob\",\"Loadout\":{}}", joined);
    }
}
