/*
 * Protobuf data the client needs to draw the ship upgrade tree: each node's cost, unlock
 * requirements, links, screen position and the modifiers it grants.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace belvarex.ShipTrading;

/// <summary>
/// Позиция узла дерева улучшений на экране.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class NodePositionDto
{
    public int X;
    public int Y;
}

/// <summary>
/// Определение узла дерева улучшений для клиента: цена, условия, связи, позиция и модификаторы.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class NodeDefDto
{
    public int Id;
    public string Codename = "";
    public int RequiredVoyages;
    public List<StackDto> Cost = new();
    public List<int> Prerequisites = new();
    public List<int> Connections = new();
    public NodePositionDto? Position;
    public string IconPath = "";
    public bool Keystone;
    public bool Specialization;
    public string SpecializationGroup = "";
    /// <summary>
    /// Multipliers default to 1 and deltas to 0, so a node that sets nothing leaves voyage numbers
    /// unchanged. The modifier names match the ShipModifiers fields that VoyageResolver reads.
    /// </summary>
    [System.ComponentModel.DefaultValue(1)]
    public int TierPoints = 1;
    [System.ComponentModel.DefaultValue(1f)]
    public float DurationMultiplier = 1f;
    [System.ComponentModel.DefaultValue(1f)]
    public float PayoutMultiplier = 1f;
    public float FailChanceDelta;
    public float BreakdownChanceDelta;
    public float MinFailChanceFloor;
    public bool DisableBreakdown;
    public bool DisableCrewFailReduction;
    public int ExtraParallelOrders;
    public int HoldLots;
    [System.ComponentModel.DefaultValue(1f)]
    public float RepairCostMultiplier = 1f;
    [System.ComponentModel.DefaultValue(1f)]
    public float ConditionLossMultiplier = 1f;
    [System.ComponentModel.DefaultValue(1f)]
    public float RentIncomeMultiplier = 1f;
}
