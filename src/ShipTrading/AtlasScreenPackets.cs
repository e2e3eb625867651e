/*
 * Protobuf packets for the atlas screen: a client request to open it and a close notice. Both
 * carry the atlas block position as three integers.
 */
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace belvarex.ShipTrading;

/// <summary>
/// Клиент → сервер: запрос на открытие экрана атласа.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class RequestAtlasPacket
{
    public bool OpenScreen;
    /// <summary>Позиция атласа.</summary>
    [ProtoMember(2)]
    public int PosX;
    [ProtoMember(3)]
    public int PosY;
    [ProtoMember(4)]
    public int PosZ;
}

/// <summary>
/// Закрытие экрана атласа.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class CloseAtlasPacket
{
    [ProtoMember(1)]
    public int PosX;
    [ProtoMember(2)]
    public int PosY;
    [ProtoMember(3)]
    public int PosZ;
}
