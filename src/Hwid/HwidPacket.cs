/*
 * Declares a protobuf message, with public fields serialized implicitly, carrying one hash string.
 */
namespace belvarex.Hwid;

/// <summary>
/// Packet carrying a hashed hardware identifier.
/// </summary>
[ProtoBuf.ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
public class HwidPacket
{
    public string HwidHash;
}
