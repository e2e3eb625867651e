/*
 * Defines the protobuf-net message that carries a chosen class code. ImplicitFields.AllPublic
 * serializes ClassCode without a member attribute.
 */
using System;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.Server;

namespace belvarex.CharSelSplit
{
    [ProtoBuf.ProtoContractAttribute(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
    public class ClassSelPacket
    {
        public String ClassCode;
    }
}
