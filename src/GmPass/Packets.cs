/*
 * Defines the protobuf messages on the GmPass channel: the server's challenge and result, and the
 * client's hello, attempt and leave. ImplicitFields.AllPublic makes protobuf-net number the public
 * fields in alphabetical order, so renaming, adding or removing a field changes that message's
 * wire layout and both ends must match.
 */
using ProtoBuf;

namespace belvarex.GmPass;

/// <summary>Server to client: the resolved mode plus this session's live nonce and public RSA key.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class GmPassChallengePacket
{
    /// <summary>
    /// Off makes the client close its dialog instead of opening one.
    /// </summary>
    public GmPassMode Mode;
    public string Nonce = "";
    public string PublicKey = "";
    public int AttemptsLeft;
    public int LockedMinutesLeft;
    /// <summary>
    /// The bounds the UI enforces while typing. Server-owned: a stale UI build
    /// cannot diverge from the policy it is validated against.
    /// </summary>
    public int MinPasswordLength;
    public int MaxPasswordLength;
    /// <summary>True when the server's store cannot persist passwords.</summary>
    public bool StoreUnavailable;
}

/// <summary>
/// Client to server: seals whatever the player typed. An empty attempt means Cancel.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class GmPassAttemptPacket
{
    /// <summary>
    /// Each sealed password fills four base64 fields, the parts of one envelope; when all eight are
    /// left empty, the attempt means Cancel.
    /// </summary>
    public string CurrentEncryptedKey = "";
    public string CurrentNonce = "";
    public string CurrentCiphertext = "";
    public string CurrentTag = "";
    public string ProposedEncryptedKey = "";
    public string ProposedNonce = "";
    public string ProposedCiphertext = "";
    public string ProposedTag = "";
}

/// <summary>The client's handshake opener, sent once the level is loaded.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class GmPassHelloPacket
{
    /// <summary>The client mod's version.</summary>
    public string ClientVersion = "";
}

/// <summary>Server to client: the outcome of an attempt.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class GmPassResultPacket
{
    public GmPassOutcome Outcome;
    /// <summary>Message key for the client's own translator.</summary>
    public string MessageKey = "";
    /// <summary>Live nonce; empty when there is none, which tells the client to keep the one it has.</summary>
    public string Nonce = "";
    public int AttemptsLeft;
    public int LockedMinutesLeft;
}

/// <summary>Client to server: GM access was given up while still connected.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class GmPassLeavePacket
{
}
