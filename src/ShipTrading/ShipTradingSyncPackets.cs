/*
 * Protobuf snapshots the server sends to clients for display: routes, policies, ships, orders,
 * journal entries, market prices and upgrade-node availability. Item amounts travel as StackDto,
 * and values such as Status, Policy and Category travel as plain ints. Some fields carry explicit
 * tags alongside the implicitly tagged ones. The ship condition tracks and the policy multipliers use
 * DefaultValue so that an unset value reads back as 1.
 */
using System.Collections.Generic;
using System.ComponentModel;
using ProtoBuf;

namespace belvarex.ShipTrading;

/// <summary>
/// Пакеты синхронизации торговли: сервер отправляет клиенту снимки реестра, клиент только отображает их.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class StackDto
{
    public string Code = "";
    public int Quantity;
    public int Deposited;
}

/// <summary>
/// Маршрут для клиента. Текущие цены рынка приходят отдельно — <see cref="MarketPriceDto"/>.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class RouteDto
{
    public string Id = "";
    public string Name = "";
    public string Destination = "";
    public string PortId = "";
    public List<StackDto> Inputs = new();
    public List<StackDto> Outputs = new();
    public int Tier;
    public int DurationMinutes;
    [ProtoMember(10)]
    public float BaseFailChance;
    public bool Unlocked;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class PolicyDefDto
{
    public int Policy;
    /// <summary>
    /// The multipliers default to 1, so a policy that sets none of them changes nothing.
    /// </summary>
    [DefaultValue(1f)]
    public float FailChanceMult = 1f;
    [DefaultValue(1f)]
    public float PayoutMult = 1f;
    [DefaultValue(1f)]
    public float BreakdownChanceMult = 1f;
    [DefaultValue(1f)]
    public float DurationMult = 1f;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class RepairCostDto
{
    [ProtoMember(1)]
    public int Part;
    [ProtoMember(2)]
    public List<StackDto> Cost = new();
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class ShipDto
{
    public string Id = "";
    public string Name = "";
    public string OwnerName = "";
    public bool IsMine;
    public bool IsImperial;
    public int Tier;
    public int Status;
    public int CompletedVoyages;
    public List<StackDto> Rent = new();
    public List<int> PurchasedNodes = new();
    public string? Specialization;
    public bool TreeResetUsed;
    public int TierPoints;
    public int PointsForNextTier;
    /// <summary>
    /// With DefaultValue(1f), protobuf-net does not write a value of exactly 1, and the reader
    /// keeps the initializer. The attribute and the initializer must stay equal, or a full track
    /// reads back wrong.
    /// </summary>
    [ProtoMember(21)]
    [DefaultValue(1f)]
    public float Hull = 1f;
    [ProtoMember(22)]
    [DefaultValue(1f)]
    public float Sails = 1f;
    [ProtoMember(23)]
    [DefaultValue(1f)]
    public float Crew = 1f;
    /// <summary>
    /// Condition has no explicit tag, unlike the three tracks above, so it is numbered with the
    /// implicitly tagged fields.
    /// </summary>
    [DefaultValue(1f)]
    public float Condition = 1f;
    [ProtoMember(24)]
    public bool CanTakeLot;
    public List<StackDto> Earnings = new();
    public List<NodeAvailabilityDto> NodeAvailabilities = new();
    [ProtoMember(25)]
    public List<RepairCostDto> RepairCosts = new();
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class OrderDto
{
    public string Id = "";
    public string RouteName = "";
    public string ShipName = "";
    public int Tier;
    public int Policy;
    public int Status;
    public long StartUnixTs;
    public long EndUnixTs;
    public long DepartUnixTs;
    public bool Insured;
    public bool IsWrecked;
    public float LossRatio;
    public List<StackDto> Cargo = new();
    public List<StackDto> Arriving = new();
    [ProtoMember(15)]
    public string RouteId = "";
    [ProtoMember(16)]
    public int LotUnits;
    [ProtoMember(17)]
    public int LoadedUnits;
    [ProtoMember(18)]
    public int LoadWindows;
    [ProtoMember(19)]
    public bool WasBumped;
    [ProtoMember(20)]
    public List<StackDto> ExtraCargo = new();
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class LogDto
{
    public long UnixTs;
    public int Category;
    public string RouteName = "";
    public string ShipName = "";
    public string Title = "";
    public string Body = "";
    public bool IsLoss;
    public bool IsWreck;
    public float LossRatio;
    public bool Insured;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class MarketPriceDto
{
    public string PortId = "";
    public string ResourceCode = "";
    public int Price;
    public string Trend = "";
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class NodeAvailabilityDto
{
    public int NodeId;
    public bool IsBought;
    public bool IsSpecLocked;
    public bool IsUnlocked;
}
