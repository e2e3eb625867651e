/*
 * Plain mutable data carriers that hand routes, voyage policy modifiers, item amounts and market
 * prices to the window. Strings default to empty and lists to new instances, so pages can read
 * them without null checks. Only Stack may be null.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace belvarex.ShipWidgets.Atlas;

public class AtlasRouteVm
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Destination { get; set; } = "";
    public string PortId { get; set; } = "";
    public int Tier { get; set; }
    public int DurationMinutes { get; set; }
    public List<AtlasItemAmount> Inputs { get; set; } = new();
    public List<AtlasItemAmount> Outputs { get; set; } = new();
    public bool Unlocked { get; set; }
    public float BaseFailChance { get; set; }
}

public class AtlasPolicyVm
{
    public ShipTrading.VoyagePolicy Policy { get; set; }
    /// <summary>
    /// Each multiplier defaults to 1, the value that leaves whatever it scales unchanged.
    /// </summary>
    public float FailChanceMult { get; set; } = 1f;
    public float PayoutMult { get; set; } = 1f;
    public float BreakdownChanceMult { get; set; } = 1f;
    public float DurationMult { get; set; } = 1f;
}

public class AtlasItemAmount
{
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public int Quantity { get; set; }
    public int Deposited { get; set; }
    public ItemStack? Stack { get; set; }
}

public class AtlasMarketPriceVm
{
    public string PortId { get; set; } = "";
    public string ResourceCode { get; set; } = "";
    public int Price { get; set; }
    public string Trend { get; set; } = "";
}
