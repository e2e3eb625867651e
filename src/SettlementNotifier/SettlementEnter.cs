/*
 * Protobuf message carrying what a client needs to show a settlement entry; the ProtoMember
 * numbers identify each field on the wire.
 */
using ProtoBuf;

namespace belvarex.SettlementNotifier
{
    [ProtoContract]
    public class SettlementEnter
    {
        [ProtoMember(1)] public bool IsSuz;
        [ProtoMember(2)] public string Name;
        [ProtoMember(3)] public string TexturePath;
        [ProtoMember(4)] public SettlementTier Tier;
        [ProtoMember(5)] public Vintagestory.API.MathTools.BlockPos Pos;
    }

}
