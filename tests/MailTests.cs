/*
 * Reads and edits Backends/mail.json directly while the mail screen is open. This checks what the
 * server writes when a letter is opened or claimed, and which claims it turns down. Box parses the
 * file, Entry finds one letter by Id in the local player's mailbox, and EditEntry writes a change
 * back to disk so the next claim sees it.
 */
using Newtonsoft.Json.Linq;
using Xunit;
using static belvarex.Tests.GuideTests;

namespace belvarex.Tests;

public class MailTests
{
    private static JObject Box(HostRun h) => JObject.Parse(File.ReadAllText(h.File("Backends/mail.json")));

    private static JObject Entry(JObject box, string id) =>
        (JObject)((JArray)box["Mailboxes"]!["uid-player"]!).First(m => (string)m["Id"]! == id);

    private static void EditEntry(HostRun h, string id, Action<JObject> change)
    {
        var box = Box(h);
        change(Entry(box, id));
        File.WriteAllText(h.File("Backends/mail.json"), box.ToString());
    }

    [Fact]
    public void MailboxArrivesOnJoinAndOpeningMarksReadAndClaimingGivesOnce()
    {
        // m2 starts in state 1, already read, so only m1 counts as unread.
        using var h = new HostRun(DataWithMail(Letter("m1", "Welcome aboard"), Letter("m2", "Harbor dues", state: 1)));
        var list = h.Run("click [scroll] 2", "click Mail", "wait 1", "gui");
        Assert.Contains("client gui:   label: Unread: 1", list);
        // The row shows the sender, the time left from the default lifetime, and the attachment's
        // 5 coins and 3 items.
        Assert.Contains(list, l => l.StartsWith("client gui:   button: Welcome aboard UNREAD Harbor master ") && l.Contains("⏳ 3 d left 5 ×3"));

        var detail = h.Run("click Welcome aboard", "wait 1", "gui");
        // Opening the detail view is enough to move m1 from state 0 to state 1.
        Assert.Equal(1, (int)Entry(Box(h), "m1")["State"]!);
        Assert.Contains("client gui:   label: Body of Welcome aboard", detail);
        Assert.Contains("client gui:   label: Flax twine", detail);
        Assert.Contains("client gui:   button: CLAIM ATTACHMENTS", detail);

        var claimed = h.Run("click Claim attachments", "wait 1", "gui", "look");
        Assert.Contains("client gui:   label: CLAIMED", claimed);
        Assert.DoesNotContain("client gui:   button: CLAIM ATTACHMENTS", claimed);
        Assert.Contains("client hud: Flax twine", claimed);
        // After the claim the letter is in state 2, and the 5 coins are credited in a Coins map
        // keyed by the same uid.
        Assert.Equal(2, (int)Entry(Box(h), "m1")["State"]!);
        Assert.Equal(5, (int)Box(h)["Coins"]!["uid-player"]!);
    }

    [Fact]
    public void ClaimsOfClaimedExpiredOrRevokedMailAreRefusedWithTheReasonKept()
    {
        using var h = new HostRun(DataWithMail(Letter("m1", "First parcel"), Letter("m2", "Second parcel"), Letter("m3", "Third parcel")));
        // Three unread letters plus the claimable daily reward make the button read 4.
        h.Run("click [scroll] 4", "click Mail", "wait 1");
        (string id, string title, Action<JObject> change, string reason)[] cases =
        [
            ("m1", "First parcel", m => m["State"] = 2, "These attachments were already claimed."),
            ("m2", "Second parcel", m => m["ExpiresAtUnix"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 10, "This mail has expired."),
            ("m3", "Third parcel", m => m["State"] = 4, "This mail was revoked."),
        ];
        foreach (var (id, title, change, reason) in cases)
        {
            h.Run("click " + title, "wait 1");
            // The file is changed after the letter's detail has been shown, so the claim is judged
            // by the stored state and not by what the screen displayed.
            EditEntry(h, id, change);
            Assert.Contains("client gui:   label: " + reason, h.Run("click Claim attachments", "click Back to the inbox", "wait 1", "gui"));
        }
        // None of the refused claims put an item in hand or credited any coins.
        Assert.Contains("client hud: (nothing in hand)", h.Run("look"));
        Assert.Null(Box(h)["Coins"]!["uid-player"]);
    }
}
