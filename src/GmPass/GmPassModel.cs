/*
 * Holds the GM-password dialog's state on the client. ApplyChallenge replaces every field from a
 * server challenge, ApplyResult updates the counters, the message key and sometimes the mode from
 * an attempt's outcome, and Hide switches the dialog off locally. Each of the three ends with
 * NotifyListeners, so listeners see the fields only after all of them are updated. Visible and
 * Dismissible are derived from Mode alone.
 */
using Gui.Widgets.Framework;

namespace belvarex.GmPass;

/// <summary>
/// UI-side model. *Decides nothing*: the server owns the trigger, the policy and the
/// key. This only holds what is on screen and the crypto done at the edge of it.
///
/// The nonce in hand is always the exchange's live one: every server reply that
/// carries a nonce replaces it.
/// </summary>
public class GmPassModel : ChangeNotifier
{
    public GmPassMode Mode { get; private set; } = GmPassMode.Off;
    public int AttemptsLeft { get; private set; }
    public int LockedMinutesLeft { get; private set; }
    public bool StoreUnavailable { get; private set; }

    /// <summary>Server's config bounds, echoed so the UI can stop at the right limit.</summary>
    public int MinPasswordLength { get; private set; } = 8;
    public int MaxPasswordLength { get; private set; } = 128;

    /// <summary>Live nonce: replaced by every server reply that carries one.</summary>
    public string Nonce { get; private set; } = "";

    public string PublicKey { get; private set; } = "";

    /// <summary>Message key for the last refusal, empty when there is none.</summary>
    public string ErrorKey { get; private set; } = "";

    public bool Visible => Mode != GmPassMode.Off;
    /// <summary>
    /// Only Rotate counts as dismissible; every other visible mode does not.
    /// </summary>
    public bool Dismissible => Mode == GmPassMode.Rotate;

    public void ApplyChallenge(GmPassChallengePacket packet)
    {
        Mode = packet.Mode;
        AttemptsLeft = packet.AttemptsLeft;
        LockedMinutesLeft = packet.LockedMinutesLeft;
        MinPasswordLength = packet.MinPasswordLength;
        MaxPasswordLength = packet.MaxPasswordLength;
        StoreUnavailable = packet.StoreUnavailable;
        Nonce = packet.Nonce;
        PublicKey = packet.PublicKey;
        // A fresh challenge clears any earlier refusal, so an old error key does not carry over
        // into the new state.
        ErrorKey = "";
        NotifyListeners();
    }

    public void ApplyResult(GmPassResultPacket packet)
    {
        AttemptsLeft = packet.AttemptsLeft;
        LockedMinutesLeft = packet.LockedMinutesLeft;
        ErrorKey = packet.MessageKey;
        // Outcomes other than Accepted and LockedOut leave Mode as the last challenge set it, so
        // only ErrorKey and the counters change.
        if (packet.Outcome == GmPassOutcome.Accepted)
        {
            Mode = GmPassMode.Off;
        }
        else if (packet.Outcome == GmPassOutcome.LockedOut)
        {
            Mode = GmPassMode.LockedOut;
        }

        // A reply without a nonce leaves the current one as it was.
        if (!string.IsNullOrEmpty(packet.Nonce))
        {
            Nonce = packet.Nonce;
        }

        NotifyListeners();
    }

    /// <summary>Closes the dialog locally, e.g. the server side went away.</summary>
    public void Hide()
    {
        Mode = GmPassMode.Off;
        ErrorKey = "";
        NotifyListeners();
    }
}
