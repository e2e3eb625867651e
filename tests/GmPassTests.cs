/*
 * These tests run hosts with the GM password gate on and follow a GM through its whole life cycle:
 * enrolling, unlocking after a restart, lockout after wrong passwords and the freeze while locked.
 * They also cover password rotation, the status, clear and repair commands, and recovery of the
 * store file. Each test asserts on chat lines, logs, gui dumps and the stored JSON.
 */
using Xunit;

namespace belvarex.Tests;

public class GmPassTests
{
    /// <summary>A host with the GM gate on; the config names only what differs from the defaults.</summary>
    private static HostRun Gate(string config = "\"MinAttemptIntervalMs\": 0")
    {
        // Each host gets its own fresh temp data folder, and the config file is written there
        // before the host starts. The default sets MinAttemptIntervalMs to 0, so quick retries in
        // a test are not throttled.
        var data = Path.Combine(Path.GetTempPath(), "belvarex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
        File.WriteAllText(Path.Combine(data, "ModConfig/gmpass.json"), "{ " + config + " }");
        return new HostRun(data, gmGate: true);
    }

    /// <summary>
    /// Makes Player an admin, then types the same new password into both fields, with Tab between
    /// them, and submits.
    /// </summary>
    private static List<string> Enrol(HostRun h, string password) =>
        h.Run("role Player admin", "wait 1.2", "type " + password, "key Tab", "type " + password, "click Set password");

    /// <summary>
    /// Returns the gate store's raw JSON, so tests can check what is, and is not, written to disk.
    /// </summary>
    private static string Store(HostRun h) => File.ReadAllText(h.File("gmpass/gm_pass.json"));

    [Fact]
    public void GmEnrolsThenUnlocksAfterARestart()
    {
        using var h = Gate();
        var enrol = Enrol(h, "secretpw1");
        Assert.Contains(enrol, l => l.Contains("Player set a GM password."));
        Assert.Contains(enrol, l => l == "client log [Notification] dialog closed: GmPassScreen");
        // The store keeps a hash field and never the typed password itself.
        Assert.Contains("\"Hash\"", Store(h));
        Assert.DoesNotContain("secretpw1", Store(h));
        h.Run("save");
        h.Restart();
        // After a restart the enrolled GM is asked for the password again, and the correct one
        // unlocks them.
        Assert.Contains(h.Run("gui"), l => l.Contains("label: Enter your GM password"));
        var unlock = h.Run("type secretpw1", "click Unlock", "/gmpass status");
        Assert.Contains(unlock, l => l.Contains("Answer to Player: Accepted"));
        Assert.Contains(unlock, l => l.Contains("\n  Player: unlocked"));
    }

    [Fact]
    public void WrongPasswordsCountDownThenLockOutKickAndRefuseTheJoin()
    {
        // With MaxAttempts 2, the first wrong password leaves 1 attempt. The second wrong one
        // locks the GM out for 15 minutes, disconnects them and refuses a rejoin.
        using var h = Gate("\"MinAttemptIntervalMs\": 0, \"MaxAttempts\": 2");
        Enrol(h, "secretpw1");
        h.Run("save");
        h.Restart();
        h.Run("type wrongpass1", "click Unlock");
        Assert.Contains(h.Run("gui"), l => l.Contains("label: 1 attempt(s) left"));
        var locked = h.Run("type wrongpass2", "click Unlock", "gui", "wait 2");
        Assert.Contains(locked, l => l.Contains("label: Locked for 15 more minute(s)"));
        Assert.Contains(locked, l => l == "client: disconnected: Too many wrong GM passwords. Locked out for 15 minute(s).");
        Assert.Contains("client log [Notification] dialog closed: GmPassScreen", locked);
        Assert.Contains(h.Run("join Player"), l => l.StartsWith("server: Player was refused: Too many wrong GM passwords."));
    }

    [Fact]
    public void AFrozenGmHasNoPrivilegesTakesNoDamageAndCannotChat()
    {
        using var h = Gate();
        h.Run("role Player admin", "wait 1.2");
        // Before enrolling, the GM is frozen: chat, building and commands are refused, and damage
        // is ignored.
        var frozen = h.Run("say hello", "place game:bloomery 1 2 3", "kill Player", "/gmpass status");
        Assert.Contains("error to Player: noprivilege: No privilege to chat", frozen);
        Assert.Contains("error to Player: noprivilege: No privilege to build", frozen);
        Assert.Contains("server: Player takes no damage", frozen);
        Assert.Contains(frozen, l => l.StartsWith("chat to Player: error: Sorry, you don't have the privilege"));
        // Setting a password on the already open screen lifts the freeze, so the same kill command
        // now kills.
        h.Run("type secretpw1", "key Tab", "type secretpw1", "click Set password");
        Assert.Contains("server: Player died", h.Run("kill Player"));
    }

    [Fact]
    public void AGmWhoseClientNeverAnswersIsKicked()
    {
        using var h = Gate("\"HelloTimeoutSeconds\": 1");
        h.Run("join Bob", "role Bob admin", "leave Bob", "join Bob");
        // Real time and the scripted wait each pass 1.1 s, beyond the configured one-second
        // timeout, before the kick is expected.
        Thread.Sleep(1100);
        Assert.Contains("server: Bob left: Your client did not answer the GM password gate in time.", h.Run("wait 1.1"));
    }

    [Fact]
    public void GainingGmRightsFreezesAndLosingThemReleasesAnUnlockedGm()
    {
        using var h = Gate();
        // Gaining admin rights freezes Bob and lists him as waiting to enrol.
        var gained = h.Run("join Bob", "role Bob admin", "wait 1.1", "/gmpass status");
        Assert.Contains(gained, l => l.Contains("Bob (uid-bob) is locked until they enter the GM password."));
        Assert.Contains(gained, l => l.Contains("\n  Bob: waiting to enrol"));
        Enrol(h, "secretpw1");
        var released = h.Run("role Player suplayer", "wait 1.1", "/gmpass status");
        // After Player drops to suplayer, the status lists Bob alone, so Player no longer counts
        // as a GM.
        Assert.Contains(released, l => l == "chat to Player: GmPass:\n  Bob: waiting to enrol");
    }

    [Fact]
    public void RotateChecksTheCurrentPasswordAndCancelDropsIt()
    {
        using var h = Gate();
        Enrol(h, "secretpw1");
        var hash = Store(h);
        // Cancel closes the change screen and leaves the store as it was.
        var cancel = h.Run("/gmpass rotate", "click Cancel");
        Assert.Contains("chat to Player: The password change screen is open.", cancel);
        Assert.Contains("client log [Notification] dialog closed: GmPassScreen", cancel);
        var wrong = h.Run("/gmpass rotate", "type notmypass", "key Tab", "type secretpw2", "key Tab", "type secretpw2", "click Change password");
        Assert.Contains(wrong, l => l.Contains("Wrong GM password from Player"));
        // Compares the first 50 characters after the first hash key. They are unchanged after a
        // wrong current password and differ once the correct one is given.
        Assert.Equal(hash.Split("\"Hash\"")[1][..50], Store(h).Split("\"Hash\"")[1][..50]);
        var done = h.Run("key Tab", "type secretpw1", "key Tab", "type secretpw2", "key Tab", "type secretpw2", "click Change password");
        Assert.Contains(done, l => l.Contains("Player set a GM password."));
        Assert.NotEqual(hash.Split("\"Hash\"")[1][..50], Store(h).Split("\"Hash\"")[1][..50]);
    }

    [Fact]
    public void TheDisconnectButtonLeavesWithItsKickMessage()
    {
        using var h = Gate();
        h.Run("role Player admin", "wait 1.2");
        Assert.Contains("client: disconnected: You left at the GM password gate.", h.Run("click Disconnect"));
    }

    [Fact]
    public void StatusListsGmsAndClearMakesAGmEnrolAgain()
    {
        using var h = Gate();
        Enrol(h, "secretpw1");
        var status = h.Run("join Bob", "role Bob admin", "wait 1.1", "/gmpass status");
        // Status lists each GM on its own line in the order shown, with its state.
        Assert.Contains(status, l => l.Contains("\n  Player: unlocked\n  Bob: waiting to enrol"));
        // Clearing a GM with no record is reported as such and changes nothing.
        Assert.Contains("chat to Player: 'Bob' had no GM password on record.", h.Run("/gmpass clear Bob"));
        // Clearing Player removes their record from the store and shows the enrol screen again.
        var cleared = h.Run("/gmpass clear Player", "gui");
        Assert.Contains("chat to Player: Cleared 'Player'. They enrol again on next join.", cleared);
        Assert.Contains(cleared, l => l.Contains("label: Set your GM password"));
        Assert.DoesNotContain("uid-player", Store(h));
    }

    [Fact]
    public void TheStoreIsRecoveredFromItsBackupAndRepairedWhenBothAreBroken()
    {
        using var h = Gate();
        Enrol(h, "secretpw1");
        h.Run("save");
        h.Restart();
        h.Run("type secretpw1", "click Unlock");
        // With only the main file broken, the next start restores the store from its backup, and
        // the GM is asked for the password as before.
        File.WriteAllText(h.File("gmpass/gm_pass.json"), "{ broken");
        var recovered = h.Restart();
        Assert.Contains(recovered, l => l.Contains("[Warning] [GmPass] Restored the gate store from"));
        Assert.Contains(h.Run("gui"), l => l.Contains("label: Enter your GM password"));
        // With both the file and its backup broken, startup logs a fatal error, and status refuses
        // until /gmpass repair resets the store.
        File.WriteAllText(h.File("gmpass/gm_pass.json"), "{ broken");
        File.WriteAllText(h.File("gmpass/gm_pass.json.bak"), "{ broken");
        File.WriteAllText(h.File("ModConfig/gmpass.json"), "{ \"MinPrivilegeLevel\": 1000000, \"GmPrivileges\": [\"gmgate\"] }");
        Assert.Contains(h.Restart(), l => l.Contains("[Fatal] [GmPass] Both"));
        Assert.Contains("chat to Player: error: GmPass: store unreadable. Run /gmpass repair.", h.Run("/gmpass status"));
        Assert.Contains("chat to Player: Repaired. Every GM enrols again.", h.Run("/gmpass repair"));
        Assert.Contains("chat to Player: GmPass: no GM is online.", h.Run("/gmpass status"));
    }

    [Fact]
    public void DefaultsAreWrittenWhenTheConfigIsMissing()
    {
        // Without Gate, no config file exists, so the host writes the defaults, including a
        // minimum privilege level of 100.
        using var h = new HostRun(gmGate: true);
        Assert.Contains("\"MinPrivilegeLevel\": 100", File.ReadAllText(h.File("ModConfig/gmpass.json")));
    }

    [Fact]
    public void AFreezeLeftInTheSaveIsHealedOnTheNextJoin()
    {
        using var h = Gate();
        // Saving while the GM is frozen leaves the freeze in the savegame, and the next join
        // clears it.
        h.Run("role Player admin", "wait 1.2", "save");
        Assert.Contains(h.Restart(), l => l.Contains("Cleared a freeze left in the savegame by an earlier session for Player."));
    }

    [Fact]
    public void NewPasswordsAreCheckedOnTheScreenAndQuickRetriesAreThrottled()
    {
        using var h = Gate("\"MaxAttempts\": 5");
        h.Run("role Player admin", "wait 1.2");
        // The length and mismatch errors show on the screen without any attempt reaching the
        // server.
        var screen = h.Run("type abc", "key Tab", "type abc", "click Set password", "gui",
            "type secretpw1", "key Tab", "type secretpw2", "click Set password", "gui");
        Assert.Contains(screen, l => l.Contains("label: The password needs at least 8 characters."));
        Assert.Contains(screen, l => l.Contains("label: The two new passwords differ."));
        Assert.DoesNotContain(screen, l => l.Contains("Attempt from Player"));
        h.Run("type secretpw1", "key Tab", "type secretpw1", "click Set password", "save");
        h.Restart();
        // Two wrong passwords in quick succession, with the interval left at its default: the
        // second is throttled and not counted. With MaxAttempts 5, one counted failure leaves 4
        // attempts.
        var quick = h.Run("type wrongpass1", "click Unlock", "type wrongpass2", "click Unlock", "gui");
        Assert.Contains(quick, l => l.Contains("Answer to Player: Throttled"));
        Assert.Contains(quick, l => l.Contains("label: 4 attempt(s) left"));
    }
}
