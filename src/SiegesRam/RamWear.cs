namespace belvarex.SiegesRam;

using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

internal static class RamWear
{
    internal const int BaseCost = 1;
    internal const int BronzeTallGateCost = 10;
    internal const int TallGateHeight = 3;

    internal static int PerHit(string itemCode, int gateHeight) =>
        itemCode is not null && itemCode.Contains("bronze") && gateHeight >= TallGateHeight
            ? BronzeTallGateCost
            : BaseCost;
}
