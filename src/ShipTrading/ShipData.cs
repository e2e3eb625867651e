/*
 * Holds protobuf-net records for ships, voyage orders, market volume and journal entries, plus the
 * state object for a ship's upgrade tree. TradeShip stores upgrade data as plain fields.
 * GetUpgradeState wraps them in a ShipUpgradeState, which enforces the allocation rules, and
 * ApplyUpgradeState copies the results back. Wear is kept per part in 0..1, and Condition is the
 * weakest part. ProtoMember numbers are wire tags, so changing or reusing one breaks reading data
 * saved earlier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;

namespace belvarex.ShipTrading;

[ProtoContract]
public class StackDef
{
    [ProtoMember(1)]
    public string Code { get; set; } = "";
    [ProtoMember(2)]
    public int Quantity { get; set; }
    public StackDef() { }

    public StackDef(string code, int quantity)
    {
        Code = code;
        Quantity = quantity;
    }

    public StackDef Clone()
    {
        return new StackDef(Code, Quantity);
    }

    /// <summary>
    /// A deep copy; null input yields a new empty list rather than null.
    /// </summary>
    public static List<StackDef> CloneList(IEnumerable<StackDef> list)
    {
        return list?.Select(s => s.Clone()).ToList() ?? new List<StackDef>();
    }
}

// A named, registerable, condition-bearing vessel.
[ProtoContract]
public class TradeShip
{
    [ProtoMember(1)]
    public Guid Id { get; set; } = Guid.NewGuid();
    [ProtoMember(2)]
    public string OwnerUID { get; set; } = "";
    [ProtoMember(3)]
    public string OwnerName { get; set; } = "";
    [ProtoMember(4)]
    public string Name { get; set; } = "";
    [ProtoMember(5)]
    public int Tier { get; set; } = 1;
    [ProtoMember(6)]
    public List<StackDef> RentPrice { get; set; } = new();
    [ProtoMember(7)]
    public List<StackDef> AccumulatedEarnings { get; set; } = new();
    // 0..1 per-part wear.
    [ProtoMember(8)]
    public float Hull { get; set; } = 1f;
    [ProtoMember(9)]
    public float Sails { get; set; } = 1f;
    [ProtoMember(10)]
    public float Crew { get; set; } = 1f;
    // Purchased upgrade node ids.
    [ProtoMember(11)]
    public List<int> PurchasedNodes { get; set; } = new();
    [ProtoMember(12)]
    public int CompletedVoyages { get; set; }
    [ProtoMember(13)]
    public string Specialization { get; set; }
    [ProtoMember(14)]
    public bool TreeResetUsed { get; set; }
    [ProtoMember(15)]
    public long DepartUnixTs { get; set; }
    [ProtoMember(16)]
    public bool IsImperial { get; set; }
    [ProtoMember(17)]
    public TradeShipStatus Status { get; set; }
    /// <summary>
    /// A cap of 0 means unlimited. The state copies the node ids into its own set, so the ship is
    /// unchanged until ApplyUpgradeState.
    /// </summary>
    public ShipUpgradeState GetUpgradeState(UpgradeTreeDef tree, int maxPurchasedNodes = 0)
    {
        return new ShipUpgradeState(
            tree,
            PurchasedNodes,
            Specialization,
            TreeResetUsed,
            CompletedVoyages,
            maxPurchasedNodes);
    }

    public void ApplyUpgradeState(ShipUpgradeState state)
    {
        // Builds a new list from the set, so duplicate ids are already collapsed.
        PurchasedNodes = state.AllocatedNodes.ToList();
        Specialization = state.Specialization;
        TreeResetUsed = state.TreeResetUsed;
        CompletedVoyages = state.CompletedVoyages;
    }

    public float WearOf(ShipPart part)
    {
        // Any part other than Sails or Crew, including undefined enum values, reads Hull; SetWear
        // maps parts the same way.
        return part switch
        {
            ShipPart.Sails => Sails,
            ShipPart.Crew => Crew,
            _ => Hull
        };
    }

    public void SetWear(ShipPart part, float value)
    {
        // Out-of-range values are clamped: 1.3 becomes 1 and -0.2 becomes 0.
        value = Math.Clamp(value, 0f, 1f);
        switch (part)
        {
            case ShipPart.Sails:
                Sails = value;
                break;
            case ShipPart.Crew:
                Crew = value;
                break;
            default:
                Hull = value;
                break;
        }
    }
    /// <summary>
    /// Hull 0.8, sails 0.4 and crew 0.9 give a condition of 0.4.
    /// </summary>
    public float Condition => Math.Min(Hull, Math.Min(Sails, Crew));
}

// A voyage: RequiredInputs is the recipe, DepositedInputs accumulates, ArrivingItems is the payload.
[ProtoContract]
public class TradeOrder
{
    [ProtoMember(1)]
    public Guid Id { get; set; } = Guid.NewGuid();
    [ProtoMember(2)]
    public string PlayerUID { get; set; } = "";
    [ProtoMember(3)]
    public string PlayerName { get; set; } = "";
    [ProtoMember(4)]
    public string RouteId { get; set; } = "";
    [ProtoMember(5)]
    public Guid ShipId { get; set; } = Guid.Empty;
    [ProtoMember(6)]
    public VoyagePolicy Policy { get; set; } = VoyagePolicy.Balanced;
    [ProtoMember(7)]
    public TradeOrderStatus Status { get; set; } = TradeOrderStatus.Loading;
    [ProtoMember(8)]
    public long BookedUnixTs { get; set; }
    [ProtoMember(9)]
    public long StartUnixTs { get; set; }
    [ProtoMember(10)]
    public long EndUnixTs { get; set; }
    // 0..1: fraction of the arriving payload lost.
    [ProtoMember(11)]
    public float LossRatio { get; set; }
    [ProtoMember(12)]
    public bool IsMarketPayout { get; set; }
    [ProtoMember(20)]
    public bool Insured { get; set; }
    [ProtoMember(21)]
    public bool IsWrecked { get; set; }
    /// <summary>
    /// Tags follow no field order; each field is matched by its number, not its position.
    /// </summary>
    [ProtoMember(23)]
    public int LoadWindows { get; set; }
    [ProtoMember(13)]
    public List<StackDef> RequiredInputs { get; set; } = new();
    [ProtoMember(14)]
    public List<StackDef> DepositedInputs { get; set; } = new();
    [ProtoMember(15)]
    public List<StackDef> ArrivingItems { get; set; } = new();
    [ProtoMember(22)]
    public List<int> DepartNodes { get; set; }

    public bool IsActive => Status is TradeOrderStatus.InTransit or TradeOrderStatus.Loading or TradeOrderStatus.ReadyToSend;

    public int DepositedOf(string code)
    {
        // Sums every matching entry, so entries of 5 and 3 for one code give 8, and an absent code
        // gives 0.
        return DepositedInputs.Where(d => d.Code == code).Sum(d => d.Quantity);
    }
}

// Aggregate, server-only: supply/demand by port and resource.
[ProtoContract]
public class MarketEntry
{
    [ProtoMember(1)]
    public string PortId { get; set; } = "";
    [ProtoMember(2)]
    public string ResourceCode { get; set; } = "";
    [ProtoMember(3)]
    public double SoldVolume { get; set; }
    [ProtoMember(4)]
    public long LastTickUnixMs { get; set; }
}

[ProtoContract]
public class VoyageLogEntry
{
    [ProtoMember(1)]
    public Guid Id { get; set; } = Guid.NewGuid();
    [ProtoMember(2)]
    public string PlayerUID { get; set; } = "";
    [ProtoMember(3)]
    public long UnixTs { get; set; }
    [ProtoMember(4)]
    public string RouteName { get; set; } = "";
    [ProtoMember(5)]
    public string ShipName { get; set; } = "";
    [ProtoMember(6)]
    public ShipLogCategory Category { get; set; }
    [ProtoMember(7)]
    public bool IsLoss { get; set; }
    [ProtoMember(8)]
    public bool IsWreck { get; set; }
    [ProtoMember(9)]
    public float LossRatio { get; set; }
    [ProtoMember(10)]
    public bool Insured { get; set; }
    [ProtoMember(11)]
    public string Title { get; set; } = "";
    [ProtoMember(12)]
    public string Body { get; set; } = "";
}

// A ship's allocated upgrade nodes and specialization, folded into modifiers on request.
public class ShipUpgradeState
{
    readonly UpgradeTreeDef _tree;
    readonly HashSet<int> _allocated = new();
    readonly int[] _startNodes = Array.Empty<int>();
    readonly int _maxPurchasedNodes;

    public string Specialization { get; private set; }
    public bool TreeResetUsed { get; private set; }
    public int CompletedVoyages { get; private set; }
    public IReadOnlyCollection<int> AllocatedNodes => _allocated;
    /// <summary>
    /// With a cap of 5 and 5 nodes allocated this is true; with a cap of 0 it is never true.
    /// </summary>
    public bool AtNodeCap => _maxPurchasedNodes > 0 && _allocated.Count >= _maxPurchasedNodes;

    public ShipUpgradeState(
        UpgradeTreeDef tree,
        IEnumerable<int> allocatedNodes = null,
        string specialization = null,
        bool treeResetUsed = false,
        int completedVoyages = 0,
        int maxPurchasedNodes = 0)
    {
        _tree = tree;
        // Null input means no nodes, and duplicate ids collapse into one.
        foreach (int id in allocatedNodes ?? Array.Empty<int>())
        {
            _allocated.Add(id);
        }

        Specialization = specialization;
        TreeResetUsed = treeResetUsed;
        CompletedVoyages = completedVoyages;
        _maxPurchasedNodes = maxPurchasedNodes;
    }

    public bool IsAllocated(int nodeId)
    {
        return _allocated.Contains(nodeId);
    }

    // A different specialization forecloses the node.
    public bool IsSpecLocked(UpgradeNodeDef node)
        => node.Specialization && !string.IsNullOrEmpty(Specialization) && Specialization != node.SpecializationGroup;

    // A keystone excludes every other keystone.
    public bool IsKeystoneLocked(UpgradeNodeDef node)
        => node.Keystone && _allocated.Any(id => _tree.Nodes.GetValueOrDefault(id)?.Keystone == true);

    /// <summary>
    /// Any failed check returns false before the prerequisite walk runs.
    /// </summary>
    public bool CanAllocate(UpgradeNodeDef node)
    {
        if (IsAllocated(node.Id))
        {
            return false;
        }

        if (AtNodeCap)
        {
            return false;
        }

        if (IsSpecLocked(node))
        {
            return false;
        }

        if (IsKeystoneLocked(node))
        {
            return false;
        }

        // A node that needs 3 voyages is refused for a ship with 2.
        if (CompletedVoyages < node.RequiredVoyages)
        {
            return false;
        }

        // Every prerequisite must be allocated, and so must its own prerequisites.
        var visited = new HashSet<int>();
        // The node itself need not be allocated, only its prerequisites, and an id missing from
        // the tree fails. The visited set makes a revisited node count as satisfied, so cycles
        // end. If C needs B and B needs A, then allocated {A, B} passes, but {B} fails.
        bool Reaches(UpgradeNodeDef current)
        {
            if (!visited.Add(current.Id))
            {
                return true;
            }

            return current.Prerequisites.All(id =>
                _allocated.Contains(id)
                && _tree.Nodes.TryGetValue(id, out var pre)
                && Reaches(pre));
        }

        return Reaches(node);
    }

    // Returns false when the node cannot be allocated.
    public bool Allocate(UpgradeNodeDef node)
    {
        // A refused node leaves the state unchanged.
        if (!CanAllocate(node))
        {
            return false;
        }

        _allocated.Add(node.Id);
        // Sets the group, which then locks nodes of other groups through IsSpecLocked.
        if (node.Specialization)
        {
            Specialization = node.SpecializationGroup;
        }

        return true;
    }

    // Once per hull: clear every allocated node and the specialization.
    public bool ResetTree()
    {
        if (TreeResetUsed)
        {
            return false;
        }

        // With nothing to clear, the reset is refused and not used up; completed voyages are never
        // cleared.
        if (_allocated.Count == 0 && Specialization == null)
        {
            return false;
        }

        _allocated.Clear();
        Specialization = null;
        TreeResetUsed = true;
        return true;
    }

    public void RecordVoyageCompleted()
    {
        CompletedVoyages++;
    }

    public ShipModifiers ComputeModifiers(UpgradeTreeDef tree)
    {
        // Uses the tree passed in, not the one given at construction; ids missing from it are
        // passed on as null entries.
        return ShipModifiers.From(_allocated.Select(id => tree.Nodes.GetValueOrDefault(id)));
    }

    public (List<int> Allocated, string Specialization, bool TreeResetUsed, int CompletedVoyages) Export()
    {
        // The node list is a fresh copy, so changing it does not touch this state.
        return (_allocated.ToList(), Specialization, TreeResetUsed, CompletedVoyages);
    }
}
