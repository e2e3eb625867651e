/*
 * Defines the two protobuf messages on the skin channel. The member numbers fix the wire layout,
 * so client and server builds must use the same numbers.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace belvarex.Skins
{
    /// <summary>Client -> server: equip one skin in the sender's loadout. The server checks it against the catalog and the backend's entitlement.</summary>
    [ProtoContract]
    public class SetSkinPacket
    {
        /// <summary>
        /// EntryId and SkinId are the pair the server checks with GetSkin before saving.
        /// </summary>
        [ProtoMember(1)] public string EntryId { get; set; }
        [ProtoMember(2)] public string SkinId { get; set; }
    }

    /// <summary>Server -> client: full authoritative loadout for one player (sent on join and on every change).</summary>
    [ProtoContract]
    public class SyncLoadoutPacket
    {
        [ProtoMember(1)] public string PlayerUid { get; set; }
        /// <summary>
        /// A sync holds the whole loadout, so clients replace their stored map rather than merging
        /// into it.
        /// </summary>
        [ProtoMember(2)] public Dictionary<string, string> Loadout { get; set; } = new Dictionary<string, string>();
    }
}
