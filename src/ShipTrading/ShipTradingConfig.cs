/*
 * Holds the ship trading settings as plain properties with defaults, read and written through
 * Newtonsoft.Json, plus derived values marked JsonIgnore so they are never serialized. Tier
 * thresholds come from the upgrade nodes' TierPoints: TierPointCeiling feeds PointsForTier2, which
 * in turn bounds PointsForTier3. The upgrade list becomes an UpgradeTreeDef on first access to
 * UpgradeTree, and that build throws ArgumentException on a bad graph. Routes, policies and market
 * resources are looked up by string key, and MarketDef checks currency codes before storing them.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace belvarex.ShipTrading;

/// <summary>
/// Tunables for the Ship Trading system.
/// </summary>
public class ShipTradingConfig
{
	/// <summary>
	/// Parallel-order cap per player.
	/// </summary>
	public int MaxActiveOrdersPerPlayer { get; set; } = 2;
	/// <summary>
	/// Ship cap per player.
	/// </summary>
	public int MaxShipsPerPlayer { get; set; } = 1;
	/// <summary>
	/// Hold-lot ceiling.
	/// </summary>
	public int HoldLotsCap { get; set; } = 5;
	public float LoadWindowFraction { get; set; } = 0.5f;
	/// <summary>
	/// Seconds, lower clamp of a load window.
	/// </summary>
	public int MinLoadWindowSeconds { get; set; } = 60;
	/// <summary>
	/// Seconds, upper clamp of a load window.
	/// </summary>
	public int MaxLoadWindowSeconds { get; set; } = 600;
	public float MinLoadFraction { get; set; } = 0.5f;
	/// <summary>
	/// Maximum load windows per order.
	/// </summary>
	public int MaxLoadWindows { get; set; } = 2;
	public float ContractBonusPercent { get; set; } = 25.0f;
	public int StateReloadCooldownSeconds { get; set; } = 5;
	public int MaxConcurrentStateReloads { get; set; } = 2;
	/// <summary>
	/// Soft cap of the upgrade tree.
	/// </summary>
	public int MaxPurchasedNodes { get; set; } = 28;
	/// <summary>
	/// The highest hull tier a player can reach.
	/// </summary>
	public int MaxShipTier { get; set; } = 3;
	/// <summary>
	/// Percent of the purchased tiered ceiling required for tier 2.
	/// </summary>
	public float Tier2Percent { get; set; } = 15.0f;

	/// <summary>
	/// Percent of the purchased tiered ceiling required for tier 3.
	/// </summary>
	public float Tier3Percent { get; set; } = 60.0f;

	/// <summary>
	/// Condition loss per completed voyage.
	/// </summary>
	public float HullWearPerVoyage { get; set; } = 0.06f;
	/// <summary>
	/// As <c>HullWearPerVoyage</c>; same wear semantics.
	/// </summary>
	public float SailsWearPerVoyage { get; set; } = 0.05f;
	/// <summary>
	/// As <c>HullWearPerVoyage</c>; same wear semantics.
	/// </summary>
	public float CrewWearPerVoyage { get; set; } = 0.07f;
	public float HullMinSailable { get; set; } = 0.25f;
	public float BreakdownWearHit { get; set; } = 0.35f;
	public float WearBreakdownScale { get; set; } = 0.6f;
	public float WearWreckScale { get; set; } = 0.15f;
	public float WearLossScale { get; set; } = 0.3f;
	public float WearFailScale { get; set; } = 0.25f;
	public float WearDurationScale { get; set; } = 0.5f;
	public float BreakdownBaseChance { get; set; } = 0.1f;
	/// <summary>
	/// Player-visible voyage rows per player.
	/// </summary>
	public int MaxLogEntriesPerPlayer { get; set; } = 30;
	/// <summary>
	/// Chance of a wreck on failure.
	/// </summary>
	public float WreckChanceOnFail { get; set; } = 0.01f;
	public float InsuranceCostPercent { get; set; } = 0.2f;
	public float OwnerSharePercent { get; set; } = 0.08f;

	public List<RouteDef> Routes { get; set; } = new();
	/// <summary>
	/// Keys are matched exactly against the lowercase names "cautious", "risky" and "balanced" that
	/// PolicyFor builds; any other key is never read through it.
	/// </summary>
	public Dictionary<string, PolicyDef> Policies { get; set; } = new();
	public List<MicroEventDef> Events { get; set; } = new();
	public List<ImperialShipDef> ImperialShips { get; set; } = new();
	public List<UpgradeNodeDef> UpgradeNodeDefs { get; set; } = new();
	public MarketDef Market { get; set; } = new();
	public List<List<StackDef>> HullRepairCostPerTier { get; set; } = new();
	public List<List<StackDef>> SailsRepairCostPerTier { get; set; } = new();
	public List<List<StackDef>> CrewRepairCostPerTier { get; set; } = new();

	/// <summary>Summed TierPoints of the <see cref="MaxPurchasedNodes"/> largest nodes - the tiered progress ceiling.</summary>
	[JsonIgnore]
	public int TierPointCeiling => (MaxPurchasedNodes > 0
		? Math.Min(MaxPurchasedNodes, this.UpgradeNodeDefs.Count)
		: this.UpgradeNodeDefs.Count) is var taken
		? this.UpgradeNodeDefs.Select(n => n.TierPoints).OrderByDescending(p => p).Take(taken).Sum()
		: 0;

	/// <summary>
	/// Max(1, …) keeps tier 2 reachable only with points even when the ceiling is 0. Example: 40
	/// nodes of 1 point and MaxPurchasedNodes 28 give a ceiling of 28, and floor(28 × 15 / 100) =
	/// floor(4.2) = 4.
	/// </summary>
	[JsonIgnore]
	public int PointsForTier2 => Math.Max(1, (int)Math.Floor(this.TierPointCeiling * this.Tier2Percent / 100.0));

	/// <summary>
	/// Tier 3 always needs at least one point more than tier 2, even if Tier3Percent is not larger
	/// than Tier2Percent. With a ceiling of 28: max(5, floor(16.8)) = 16. With an empty tree: tier
	/// 2 = 1, tier 3 = 2.
	/// </summary>
	[JsonIgnore]
	public int PointsForTier3 => Math.Max(this.PointsForTier2 + 1, (int)Math.Floor(this.TierPointCeiling * this.Tier3Percent / 100.0));

	/// <summary>
	/// Filled on the first read of UpgradeTree and then kept, so later edits to UpgradeNodeDefs are
	/// not seen. If FromConfig throws, the field stays null and the next read tries the build
	/// again.
	/// </summary>
	private UpgradeTreeDef _upgradeTreeCache = null!;
	/// <summary>Cached diagram tree; invariants are enforced by <see cref="UpgradeTreeDef.FromConfig"/>.</summary>
	[JsonIgnore]
	public UpgradeTreeDef UpgradeTree => _upgradeTreeCache ??= UpgradeTreeDef.FromConfig(this.UpgradeNodeDefs);

	public PolicyDef PolicyFor(VoyagePolicy policy)
	{
		// Any value besides Cautious and Risky falls to "balanced", including Balanced itself and
		// undefined enum values.
		var key = policy switch
		{
			VoyagePolicy.Cautious => "cautious",
			VoyagePolicy.Risky => "risky",
			_ => "balanced",
		};
		// A missing entry yields a fresh PolicyDef whose multipliers are all 1.0, so the voyage
		// runs unmodified.
		return this.Policies.TryGetValue(key, out var def) ? def : new PolicyDef();
	}

	/// <summary>
	/// Returns null when no route has this Id. The comparison is ordinal and case-sensitive, and
	/// with duplicate Ids the first entry in the list wins.
	/// </summary>
	public RouteDef Route(string id) => this.Routes.Find(r => r.Id == id);

	/// <summary>True if the route pays coin while a consumed market resource is marked unavailable (suspended).</summary>
	public bool IsRouteSuspended(RouteDef route) =>
		route.Outputs.Exists(o => o.Code == "market:coin")
		&& route.Inputs.Exists(i => this.Market.Resources.TryGetValue(i.Code, out var res) && !res.Available);
}

/// <summary>
/// A navigation route. Durations are in-game minutes; failure chance is a 0..1 probability.
/// </summary>
public class RouteDef
{
	public string Id { get; set; } = "";
	public string Name { get; set; } = "";
	public string Destination { get; set; } = "";
	public string PortId { get; set; } = "";
	public int Tier { get; set; }
	public int DurationMinutes { get; set; } = 20;
	public List<StackDef> Inputs { get; set; } = new();
	public List<StackDef> Outputs { get; set; } = new();
	public float BaseFailChance { get; set; } = 0.15f;
}

/// <summary>
/// A voyage policy multiplier set.
/// </summary>
public class PolicyDef
{
	/// <summary>
	/// Every default is 1.0, so a fallback PolicyDef from PolicyFor changes no chance, payout or
	/// duration.
	/// </summary>
	public float FailChanceMult { get; set; } = 1.0f;
	public float PayoutMult { get; set; } = 1.0f;
	public float BreakdownChanceMult { get; set; } = 1.0f;
	public float DurationMult { get; set; } = 1.0f;
}

/// <summary>
/// A configured event with an Id, a Weight that defaults to 1, a title and separate texts for the
/// success and failure outcomes.
/// </summary>
public class MicroEventDef
{
	public string Id { get; set; } = "";
	public float Weight { get; set; } = 1.0f;
	public string Title { get; set; } = "";
	public string SuccessBody { get; set; } = "";
	public string FailBody { get; set; } = "";
}

/// <summary>
/// A rentable imperial vessel.
/// </summary>
public class ImperialShipDef
{
	public string Name { get; set; } = "";
	public int Tier { get; set; } = 2;
	public List<StackDef> Rent { get; set; } = new();
}

/// <summary>
/// Currency codes per denomination, pricing parameters and the per-resource table. In the defaults,
/// silver and gold share one code, so CollapsedCurrencyPairs reports "gold=silver" on an untouched
/// config.
/// </summary>
public class MarketDef
{
	public string CurrencyCopper { get; set; } = "game:gear-rusty";
	public string CurrencySilver { get; set; } = "game:gear-temporal";
	public string CurrencyGold { get; set; } = "game:gear-temporal";
	/// <summary>
	/// Sets one market currency. The denomination is case-insensitive; copper, silver and gold are the only values.
	/// A non-empty code must pass <paramref name="resolves"/>.
	/// </summary>
	/// <returns>Null when accepted; "denomination" or "code" explains the rejection.</returns>
	public string? SetCurrencyCode(string denomination, string code, Func<string, bool>? resolves = null)
	{
		// A null code becomes empty. An empty code skips the resolves check, so clearing a
		// denomination is accepted whenever the denomination is valid.
		code = (code ?? "").Trim();
		// The code is checked before the denomination, so a call where both are bad returns
		// "code".
		if (code.Length > 0 && resolves is not null && !resolves(code))
		{
			return "code";
		}
		// The denomination is trimmed and lowercased, so " Gold " selects gold.
		switch ((denomination ?? "").Trim().ToLowerInvariant())
		{
			case "copper": this.CurrencyCopper = code; return null;
			case "silver": this.CurrencySilver = code; return null;
			case "gold": this.CurrencyGold = code; return null;
		}
		// A rejection leaves all three currency fields unchanged.
		return "denomination";
	}
	/// <summary>
	/// Pairs of non-empty configured currencies sharing the same code. No setting is changed.
	/// </summary>
	public List<string> CollapsedCurrencyPairs()
	{
		var found = new List<string>();
		// The Length check on one side is enough, because equality makes both sides non-empty. If
		// all three codes match, all three pairs are listed.
		if (this.CurrencyGold.Length > 0 && this.CurrencyGold == this.CurrencySilver)
		{
			found.Add("gold=silver");
		}
		if (this.CurrencySilver.Length > 0 && this.CurrencySilver == this.CurrencyCopper)
		{
			found.Add("silver=copper");
		}
		if (this.CurrencyGold.Length > 0 && this.CurrencyGold == this.CurrencyCopper)
		{
			found.Add("gold=copper");
		}
		return found;
	}
	public double HalfLifeHours { get; set; } = 18.0;
	public double SaturationVolume { get; set; } = 512.0;
	public double ImperialTax { get; set; } = 0.15;
	public double DemandBonus { get; set; } = 0.25;
	public double DemandMaxMult { get; set; } = 2.0;
	public int FloorDivisor { get; set; } = 64;
	public Dictionary<string, MarketResourceDef> Resources { get; set; } = new();
}

/// <summary>
/// Per-resource market settings.
/// </summary>
public class MarketResourceDef
{
	public int BasePrice { get; set; }
	public double? SaturationVolume { get; set; }
	/// <summary>
	/// Setting this to false makes IsRouteSuspended true for any route that consumes this resource
	/// and outputs "market:coin".
	/// </summary>
	public bool Available { get; set; } = true;
}

/// <summary>Upgrade diagram node position.</summary>
public class NodePosition
{
	public int X { get; set; }
	public int Y { get; set; }
	public NodePosition() { }
	public NodePosition(int x, int y) => (this.X, this.Y) = (x, y);
}

/// <summary>
/// An upgrade node's effects, diagram geometry, flags and cost.
/// </summary>
public class UpgradeNodeDef
{
	/// <summary>
	/// Must be unique across UpgradeNodeDefs; FromConfig throws on the second node with the same
	/// Id.
	/// </summary>
	public int Id { get; set; }
	public NodePosition Position { get; set; }
	/// <summary>
	/// Diagram edges only. Prerequisite checks and GetDependents ignore them.
	/// </summary>
	public List<int> Connections { get; set; } = new();
	public string IconPath { get; set; }
	public string Codename { get; set; } = "";
	public int RequiredVoyages { get; set; }
	public bool Keystone { get; set; }
	/// <summary>
	/// A specialization node needs a non-blank SpecializationGroup. If it is blank, FromConfig
	/// rejects the node and every node that depends on it.
	/// </summary>
	public bool Specialization { get; set; }
	public string SpecializationGroup { get; set; } = "";
	public float FailChanceDelta { get; set; }
	public float BreakdownChanceDelta { get; set; }
	public float MinFailChanceFloor { get; set; }
	public bool DisableBreakdown { get; set; }
	public bool DisableCrewFailReduction { get; set; }
	/// <summary>Points toward the tiered progress ceiling. Default 1.</summary>
	public int TierPoints { get; set; } = 1;
	public int ExtraParallelOrders { get; set; }
	public int HoldLots { get; set; }
	public List<StackDef> Cost { get; set; } = new();
	/// <summary>
	/// Each Id must exist in the tree, and no node may reach itself through these links, or
	/// FromConfig throws.
	/// </summary>
	public List<int> Prerequisites { get; set; } = new();
	public float DurationMultiplier { get; set; } = 1.0f;
	public float PayoutMultiplier { get; set; } = 1.0f;
	public float RepairCostMultiplier { get; set; } = 1.0f;
	public float ConditionLossMultiplier { get; set; } = 1.0f;
	public float RentIncomeMultiplier { get; set; } = 1.0f;
}

/// <summary>
/// Stores every node by ID. FromConfig validates duplicates/missing prerequisites/cycles, computes ancestors with
/// one DFS pass and rejects an ancestry containing multiple specialization groups.
/// </summary>
public class UpgradeTreeDef
{
	public Dictionary<int, UpgradeNodeDef> Nodes { get; } = new();
	/// <summary>
	/// Builds the tree in two passes. First every node is registered, so prerequisites may refer to
	/// later entries. Then each node's ancestry is resolved, which validates the whole graph.
	/// </summary>
	public static UpgradeTreeDef FromConfig(List<UpgradeNodeDef> nodes)
	{
		var tree = new UpgradeTreeDef();
		foreach (var node in nodes)
		{
			if (!tree.Nodes.TryAdd(node.Id, node))
			{
				throw new ArgumentException($"Duplicate upgrade node {node.Id}.", nameof(nodes));
			}
		}
		// Memo of each node's ancestry, meaning the node itself plus all transitive prerequisites.
		// Each node is resolved once, however many dependents share it.
		var ancestors = new Dictionary<int, HashSet<int>>();
		// The recursion stack. Meeting an Id that is still on it means the chain looped back, for
		// example 1 → 2 → 1.
		var visiting = new HashSet<int>();
		HashSet<int> Ancestry(int id)
		{
			if (ancestors.TryGetValue(id, out var cached))
			{
				return cached;
			}
			// Reached for a prerequisite Id with no node, since every real node was registered
			// earlier.
			if (!tree.Nodes.TryGetValue(id, out var node))
			{
				throw new ArgumentException($"Unknown upgrade prerequisite {id}.", nameof(nodes));
			}
			if (!visiting.Add(id))
			{
				throw new ArgumentException($"Upgrade prerequisite cycle at {id}.", nameof(nodes));
			}
			// The node itself is included, so its own Specialization flag takes part in the group
			// check.
			var result = new HashSet<int> { id };
			foreach (var prerequisite in node.Prerequisites)
			{
				result.UnionWith(Ancestry(prerequisite));
			}
			// Example: node 3 needs 1 and 2, where 1 is in group "a" and 2 is in group "b". The
			// ancestry {3, 1, 2} holds two groups, so node 3 is rejected even though 1 and 2 are
			// each valid.
			var specializations = result.Select(n => tree.Nodes[n]).Where(n => n.Specialization).ToList();
			if (specializations.Any(n => string.IsNullOrWhiteSpace(n.SpecializationGroup))
				|| specializations.Select(n => n.SpecializationGroup).Distinct().Count() > 1)
			{
				throw new ArgumentException($"Incompatible upgrade specializations at {id}.", nameof(nodes));
			}
			// Removed only after the checks pass, so a shared prerequisite reached by two branches
			// is not mistaken for a cycle.
			visiting.Remove(id);
			ancestors[id] = result;
			return result;
		}
		// Every node is resolved, not only leaves, so nodes that nothing depends on are still
		// validated. The recursion goes as deep as the longest prerequisite chain.
		foreach (var id in tree.Nodes.Keys)
		{
			_ = Ancestry(id);
		}
		return tree;
	}
	/// <summary>Returns resolved prerequisite definitions (unknown IDs are skipped) and never fails for absent
	/// nodes.</summary>
	public List<UpgradeNodeDef> GetPrerequisites(int nodeId) =>
		this.Nodes.TryGetValue(nodeId, out var node) is false
			? new List<UpgradeNodeDef>()
			: node.Prerequisites.Select(id => this.Nodes.TryGetValue(id, out var p) ? p : null)
				.Where(n => n is not null).Cast<UpgradeNodeDef>().ToList();
	/// <summary>Inverse prerequisite relation by explicit definition, not connection direction.</summary>
	public List<UpgradeNodeDef> GetDependents(int nodeId) =>
		this.Nodes.Values.Where(n => n.Prerequisites.Contains(nodeId)).ToList();
	/// <summary>
	/// Results follow the Nodes dictionary's enumeration order and are not sorted by Id, which also
	/// holds for GetKeystones.
	/// </summary>
	public List<UpgradeNodeDef> GetSpecializationNodes() => this.Nodes.Values.Where(n => n.Specialization).ToList();
	public List<UpgradeNodeDef> GetKeystones() => this.Nodes.Values.Where(n => n.Keystone).ToList();
}
