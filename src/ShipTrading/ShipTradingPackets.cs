/*
 * Protobuf messages a client sends to the server to book, load, cancel and collect voyages, and to
 * register, repair, upgrade, develop and rent out ships. Each carries only identifiers and a few
 * values; the server looks up the named order or ship.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using ProtoBuf;
using Vintagestory.API.Datastructures;

namespace belvarex.ShipTrading;

/// <summary>Клиент → сервер: заказ плавания.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class BookVoyagePacket
{
    /// <summary>
    /// The empty-string initializers leave these fields non-null after deserialization when the
    /// sender left them unset.
    /// </summary>
    public string RouteId = "";
    public int Policy;
    public string ShipId = "";
    public bool Insured;
}

/// <summary>Клиент → сервер: положить груз в партию. <see cref="CancelOrderPacket"/> — убрать партию.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class DepositCargoPacket
{
    public string OrderId = "";
    /// <summary>Ресурс партии.</summary>
    [ProtoMember(2)]
    public string Code = "";
    /// <summary>Сколько положить.</summary>
    [ProtoMember(3)]
    public int Quantity;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class CancelOrderPacket
{
    public string OrderId = "";
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class CollectOrderPacket
{
    public string OrderId = "";
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class RegisterShipPacket
{
    public string Name = "";
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class RepairShipPacket
{
    public string ShipId = "";
    [ProtoMember(2)]
    public int Part;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class UpgradeShipPacket
{
    public string ShipId = "";
    public string Track = "";
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class BuyUpgradeNodePacket
{
    public string ShipId = "";
    public int NodeId;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class RespecNodePacket
{
    public string ShipId = "";
    public int NodeId;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class ResetTreePacket
{
    public string ShipId = "";
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class CollectEarningsPacket
{
    public string ShipId = "";
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class SetRentPacket
{
    public string ShipId = "";
    /// <summary>
    /// Rent arrives as a single code string, unlike the admin setrent command, which takes an item
    /// code and a quantity separately.
    /// </summary>
    public string RentCode = "";
}
