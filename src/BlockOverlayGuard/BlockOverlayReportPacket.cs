/*
 * Carries one detection report from client to server over the guard's channel.
 */
using ProtoBuf;

namespace belvarex.BlockOverlayGuard;

// One cheat module detected on one client. Three plain strings: the client's player name, the modid the
// cheat declares in its own metadata, and the name of the assembly it was loaded as. None of them is secret.
// The server cleans the fields before they are logged.
[ProtoContract]
public class BlockOverlayReportPacket
{
    /// <summary>
    /// The ProtoMember numbers define the wire layout, so both sides must agree on them.
    /// </summary>
    [ProtoMember(1)]
    public string PlayerName = "";

    [ProtoMember(2)]
    public string ModId = "";

    [ProtoMember(3)]
    public string AssemblyName = "";
}
