/*
 * Checks heralds and guild blocks end to end through a scripted host. Each test seeds a fresh data
 * folder with a directory document built by S, P and Dir, then starts the host on it. Between
 * steps the test rewrites that file with Edit and follows with a wait. Stored reads back what the
 * server itself wrote, and Dialog cuts one dialog's lines out of the gui dump so HUD and banner
 * labels can be told apart.
 */
using Xunit;

namespace belvarex.Tests;

/// <summary>Heralds and guild blocks against the settlement directory in Backends/settlements.json.</summary>
public class SettlementNotifierTests
{
    /// <summary>
    /// Three 24-character hexadecimal ids, the form /notifier bind insists on; they differ only in
    /// the last digit.
    /// </summary>
    const string Riverford = "5f0c1a2b3c4d5e6f70819201", Oakmoor = "5f0c1a2b3c4d5e6f70819202", Highgate = "5f0c1a2b3c4d5e6f70819203";

    /// <summary>
    /// One settlement entry; the default owner uid-player is the player who runs the commands, so
    /// passing uid-bob makes a settlement the player does not own.
    /// </summary>
    static string S(string id, string name, string type, string owner = "uid-player") =>
        $"{{\"Id\":\"{id}\",\"Name\":\"{name}\",\"Type\":\"{type}\",\"Owner\":\"{owner}\"}}";
    /// <summary>
    /// One herald placement with Y fixed at 2, so P(Oakmoor, 300, 300) is reported as a herald at
    /// 300, 2, 300.
    /// </summary>
    static string P(string id, int x, int z) => $"{{\"SettlementId\":\"{id}\",\"X\":{x},\"Y\":2,\"Z\":{z}}}";
    static string Dir(string[] settlements, params string[] placements) =>
        $"{{\"Settlements\":[{string.Join(",", settlements)}],\"Placements\":[{string.Join(",", placements)}]}}";
    static readonly string Usual = Dir([S(Riverford, "Riverford", "village"), S(Oakmoor, "Oakmoor", "township", "uid-bob")]);

    static HostRun Start(string directory)
    {
        // A unique folder per test keeps directories and saves apart, and the file is written
        // before the host starts so its first load sees it.
        var data = Path.Combine(Path.GetTempPath(), "belvarex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(data, "Backends"));
        File.WriteAllText(Path.Combine(data, "Backends/settlements.json"), directory);
        return new HostRun(data);
    }

    static void Edit(HostRun h, string directory) => File.WriteAllText(h.File("Backends/settlements.json"), directory);
    /// <summary>
    /// Returns the file as the server last wrote it, including placements it added, which lets
    /// later edits run Replace on the live text.
    /// </summary>
    static string Stored(HostRun h) => File.ReadAllText(h.File("Backends/settlements.json"));

    /// <summary>The lines `gui` printed for one open dialog.</summary>
    static List<string> Dialog(List<string> gui, string name) =>
        gui.SkipWhile(l => l != $"client gui: [{name}]").Skip(1).TakeWhile(l => l.StartsWith("client gui:   ")).ToList();

    [Fact]
    public void HeraldBindsToTheFirstOwnedSettlementInItsTypesVariant()
    {
        using var h = Start(Usual);
        // Oakmoor belongs to Bob, so Riverford is the only settlement the camp herald can serve,
        // and its placement is written back with Riverford's id.
        h.Run("give belvarex:notifier-camp", "place belvarex:notifier-camp 100 2 100", "wait 1");
        Assert.Contains("client hud: Herald of a village", h.Run("look 100 2 100"));
        Assert.Contains($"\"SettlementId\": \"{Riverford}\"", Stored(h));
    }

    [Fact]
    public void HeraldPlacementRefusalsAndUnboundPlacements()
    {
        using var h = Start(Dir([S(Riverford, "Riverford", "village"), S(Highgate, "Highgate", "hamlet", "uid-bob")], P(Riverford, 300, 300)));
        Assert.Contains("error to Player: notifier-refused: This settlement already has a herald.", h.Run("place belvarex:notifier-camp 100 2 100"));
        h.Run("place belvarex:notifier-khutor 200 2 200");
        // The khutor herald at 200, 2, 200 stands; a second one 10 blocks away on both x and z
        // trips the spacing rule.
        Assert.Contains("error to Player: notifier-refused: Another herald is too close.", h.Run("place belvarex:notifier-khutor 210 2 210"));
        Assert.Contains("\"Variant\": \"khutor\"", Stored(h));
        // Creative mode lifts the refusal seen earlier at 100, 2, 100; the mode is put back so the
        // following steps run in survival.
        Assert.Contains("server: placed belvarex:notifier-camp at 100, 2, 100", h.Run("mode Player creative", "place belvarex:notifier-camp 100 2 100", "mode Player survival"));
        Edit(h, Dir([S(Highgate, "Highgate", "hamlet")]));
        // Only Highgate, a hamlet now owned by the player, is left, and the refusal is about its
        // type having no herald.
        Assert.Contains("error to Player: notifier-refused: This settlement's type has no herald.", h.Run("wait 1", "place belvarex:notifier-camp 500 2 500"));
        Assert.Contains("server: placed belvarex:notifier-camp at 500, 2, 500", h.Run("role Player admin", "place belvarex:notifier-camp 500 2 500", "role Player suplayer"));
        Edit(h, "{ not json");
        Assert.Contains("error to Player: notifier-refused: The settlement directory is not ready yet.", h.Run("wait 1", "place belvarex:notifier-camp 700 2 700"));
    }

    [Fact]
    public void RefusedRegistrationTakesTheBlockBackAndTheReturnedItemNamesItsSettlement()
    {
        var both = new[] { S(Riverford, "Riverford", "village"), S(Highgate, "Highgate", "city") };
        using var h = Start(Dir(both, P(Riverford, 300, 300)));
        h.Run("give belvarex:notifier-camp");
        // The directory changes after the item is given: with a herald listed for both
        // settlements, the placement below has nowhere to go.
        Edit(h, Dir(both, P(Riverford, 300, 300), P(Highgate, 400, 400)));
        var refused = h.Run("place belvarex:notifier-camp 100 2 100");
        Assert.Contains("error to Player: notifier-refused: This settlement already has a herald.", refused);
        Assert.Contains("client hud: (nothing)", h.Run("look 100 2 100"));
        Edit(h, Dir([S(Riverford, "Riverford", "village"), S(Highgate, "Highgate", "city", "uid-bob")], P(Riverford, 300, 300)));
        // Riverford is free again, yet the refusal is about ownership, which fits only Highgate,
        // now Bob's; the item handed back by the first refusal is tied to Highgate.
        Assert.Contains("error to Player: notifier-refused: You do not own this settlement.", h.Run("wait 1", "place belvarex:notifier-camp 100 2 100"));
        Edit(h, Dir(both));
        h.Run("wait 1", "place belvarex:notifier-camp 100 2 100", "wait 1");
        // With no placements listed, the herald becomes Highgate's city herald rather than
        // Riverford's, though Riverford is listed first.
        Assert.Contains("client hud: Herald of a city", h.Run("look 100 2 100"));
    }

    [Fact]
    public void BreakRulesAndTheSettlementIdOfTheDrop()
    {
        using var h = Start(Usual);
        h.Run("place belvarex:notifier-camp 100 2 100", "place belvarex:guild-notifier 200 2 200", "wait 1");
        // Riverford now belongs to Bob and lists the camp herald at 100, 2, 100 as its placement.
        Edit(h, Dir([S(Riverford, "Riverford", "village", "uid-bob")], P(Riverford, 100, 100)));
        Assert.Contains("error to Player: notifier-refused: You may not break this herald.", h.Run("wait 1", "break 100 2 100"));
        Edit(h, Dir([S(Riverford, "Riverford", "village")], P(Riverford, 100, 100)));
        // Once the player owns it again, breaking drops the village variant rather than the camp
        // item that was placed, and the drop carries the settlement id.
        Assert.Contains($"server: dropped 1x belvarex:notifier-village at 100, 2, 100 (settlement_id {Riverford})", h.Run("wait 1", "break 100 2 100"));
        Assert.Contains("server: broke belvarex:guild-notifier at 200, 2, 200", h.Run("break 200 2 200"));
        // Splitting at the Placements key checks only the text after it, since the settlement
        // entry itself still holds the id.
        Assert.DoesNotContain(Riverford, Stored(h).Split("\"Placements\"")[1]);
    }

    [Fact]
    public void RenameAndSuzerainThroughTheDialogAreCheckedOnTheServer()
    {
        using var h = Start(Usual);
        h.Run("place belvarex:notifier-camp 100 2 100", "wait 1", "tp Player 101 2 101", "use 100 2 100");
        Assert.DoesNotContain(h.Run("gui"), l => l.Contains("Сюзерен"));
        // The rename is saved in survival; the flag is then toggled through a dialog reopened in
        // creative mode.
        h.Run("type Old Mill", "click Сохранить", "mode Player creative", "use 100 2 100", "click Сюзерен", "close");
        // Leaving to 300, 2, 300 and coming back re-enters the zone, so the banner is drawn again
        // with the new name and the full suzerain image.
        h.Run("tp Player 300 2 300", "wait 1.3", "tp Player 101 2 101", "wait 1.3");
        var gui = h.Run("gui");
        Assert.Contains("client gui:   label: Old Mill", gui);
        Assert.Contains("client gui:   image: belvarex:textures/settlement/suz_full.png", gui);
        // The dialog opens in creative so the control exists, then the player drops to survival
        // before clicking, which leaves the check to the server.
        h.Run("use 100 2 100", "mode Player survival");
        Assert.Contains("error to Player: notifier-refused: Only a player in creative mode may set the suzerain flag.", h.Run("click Сюзерен"));
    }

    [Fact]
    public void GuildBlockIsNamedRenamedAndAnnouncedInsideItsZoneBox()
    {
        using var h = Start(Usual);
        h.Run("place belvarex:guild-notifier 200 2 200", "tp Player 201 2 201", "use 200 2 200", "type Smiths", "click Сохранить", "tp Player 209 2 200", "wait 1");
        Assert.Contains("client gui:   label: Smiths", h.Run("gui"));
        Assert.Contains("client gui:   label: Smiths", Dialog(h.Run("gui"), "HotbarHud"));
        // Nine blocks off along z is outside the box while nine along x was inside, so the box
        // reaches farther on x than on z.
        Assert.DoesNotContain("client gui:   label: Smiths", Dialog(h.Run("tp Player 200 2 209", "wait 1", "gui"), "HotbarHud"));
    }

    [Fact]
    public void EntryBannerHidesAfterThreeAndAHalfSecondsAndTheHudLabelOnLeaving()
    {
        using var h = Start(Usual);
        h.Run("place belvarex:notifier-camp 100 2 100", "wait 1", "tp Player 105 2 105", "wait 1.3");
        var shown = h.Run("gui");
        Assert.Contains("client gui:   label: Riverford", Dialog(shown, "SettlementNotifGui"));
        Assert.Contains("client gui:   label: Riverford", Dialog(shown, "HotbarHud"));
        // A real 3.7 second sleep, 0.2 seconds past the banner lifetime in the test name, rather
        // than a host wait.
        Thread.Sleep(3700);
        var later = h.Run("wait 0.1", "gui");
        Assert.Empty(Dialog(later, "SettlementNotifGui"));
        Assert.Contains("client gui:   label: Riverford", Dialog(later, "HotbarHud"));
        Assert.Empty(Dialog(h.Run("tp Player 300 2 300", "wait 1.3", "gui"), "HotbarHud"));
    }

    [Fact]
    public void BorderCommandsToggleReloadAndSetTheRevealDistanceTheRendererUses()
    {
        using var h = Start(Usual);
        h.Run("place belvarex:notifier-camp 100 2 100");
        Assert.Contains("client chat: Границы поселений ВЫКЛЮЧЕНЫ", h.Run(".sborders"));
        Assert.Contains("\"ShowBorders\": false", File.ReadAllText(h.File("ModConfig/belvarex-client.json")));
        Assert.DoesNotContain(h.Run("wait 2.5"), l => l.Contains("aurora"));
        Assert.Contains("client chat: Settlement borders appear within 40 blocks.", h.Run(".sborders", ".sbreveal 40"));
        Assert.Contains(h.Run("wait 2.5"), l => l.Contains("draws 1x aurora mesh") && l.Contains("visibleDistance 40"));
        // 1000 is clamped to 512, and with no argument the command reports the same 512.
        Assert.Contains("client chat: Settlement borders appear within 512 blocks.", h.Run(".sbreveal 1000"));
        Assert.Contains("client chat: Settlement borders appear within 512 blocks.", h.Run(".sbreveal"));
        Assert.Contains("client log [Notification] [belvarex] Shader compiled successfully.", h.Run(".sbreload"));
    }

    [Fact]
    public void NotifierCommandShowsBindsAndUnbindsTheHeraldLookedAt()
    {
        using var h = Start(Usual);
        h.Run("role Player admin", "place belvarex:notifier-khutor 100 2 100", "tp Player 101 2 101", "look 100 2 100");
        Assert.Contains(h.Run("/notifier info"), l => l.Contains("Herald at 100, 2, 100: variant khutor") && l.EndsWith("Not bound to a settlement."));
        Assert.Contains("chat to Player: error: A settlement id is 24 hexadecimal characters.", h.Run("/notifier bind xyz"));
        // An upper-case id is accepted, and info later quotes it in lower case, so ids are
        // compared without regard to case.
        var bound = h.Run($"/notifier bind {Riverford.ToUpperInvariant()}");
        Assert.Contains("chat to Player: Binding to Riverford requested.", bound);
        Assert.Contains("chat to Player: Herald bound to Riverford.", bound);
        Assert.Contains("client hud: Herald of a village", h.Run("wait 1", "look 100 2 100"));
        Assert.Contains(h.Run("/notifier info"), l => l.EndsWith($"Bound to {Riverford}: Riverford (village), registered at 100, 2, 100"));
        Assert.Contains($"chat to Player: Herald unbound from {Riverford}.", h.Run("/notifier unbind"));
        Assert.Contains("chat to Player: error: This herald is not bound to a settlement.", h.Run("/notifier unbind"));
    }

    [Fact]
    public void DirectoryChangesRenameAndRetypeBoundHeraldsAsTheReconcilePlanSays()
    {
        using var h = Start(Usual);
        h.Run("role Player admin", "place belvarex:notifier-camp 100 2 100", "tp Player 101 2 101", "wait 1", "look 100 2 100");
        // Editing the stored text keeps the placement the server wrote; both replacements are
        // quoted, so only whole values change.
        Edit(h, Stored(h).Replace("\"Riverford\"", "\"Riverford Town\"").Replace("\"village\"", "\"township\""));
        Assert.Contains("client hud: Herald of a town", h.Run("wait 1", "look 100 2 100"));
        Assert.Contains(h.Run("/notifier info"), l => l.Contains("name \"Riverford Town\" (follows the settlement)"));
        h.Run("use 100 2 100", "type Old Mill", "click Сохранить");
        Edit(h, Stored(h).Replace("\"Oakmoor\"", "\"Oakmoor Vale\""));
        Assert.Contains(h.Run("wait 1", "/notifier info"), l => l.Contains("name \"Old Mill\" (set by hand)"));
        // Renaming Riverford itself replaces the hand-set name, and the herald follows the
        // settlement again.
        Edit(h, Stored(h).Replace("\"Riverford Town\"", "\"Riverford City\""));
        Assert.Contains(h.Run("wait 1", "/notifier info"), l => l.Contains("name \"Riverford City\" (follows the settlement)"));
    }

    [Fact]
    public void BindingStatesWhenTheDirectoryIsNotReadyOrForgetsTheSettlement()
    {
        using var h = Start(Usual);
        h.Run("place belvarex:notifier-camp 100 2 100", "tp Player 101 2 101", "look 100 2 100");
        Edit(h, "{ not json");
        Assert.Contains("error to Player: notifier-refused: You may not break this herald.", h.Run("wait 1", "break 100 2 100"));
        Assert.Contains(h.Run("role Player admin", "/notifier info"), l => l.EndsWith($"Bound to {Riverford}; the settlement directory is not ready."));
        Edit(h, Dir([S(Oakmoor, "Oakmoor", "township", "uid-bob")], P(Oakmoor, 300, 300)));
        // With only Oakmoor left, the herald stays bound to an id the directory no longer lists,
        // and Oakmoor cannot be taken because its herald stands at 300, 2, 300.
        Assert.Contains(h.Run("wait 1", "/notifier info"), l => l.EndsWith($"Bound to {Riverford}, which the settlement directory no longer knows."));
        Assert.Contains("chat to Player: error: That settlement's herald stands at 300, 2, 300.", h.Run($"/notifier bind {Oakmoor}"));
        // Back at suplayer the break succeeds and, as the exact line match shows, the drop carries
        // no settlement_id.
        Assert.Contains("server: dropped 1x belvarex:notifier-village at 100, 2, 100", h.Run("role Player suplayer", "break 100 2 100"));
    }
}
