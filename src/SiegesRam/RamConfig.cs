/*
 * Configuration with a single integer setting, RamReinforcmentDamage, which defaults to 10.
 */
using System.Text.Json.Serialization;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace belvarex.SiegesRam;

public class RamConfig
{
    public int RamReinforcmentDamage { get; set; } = 10;
}
