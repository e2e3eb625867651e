/*
 * Protobuf message types for the sanctuary channel: four commands and a state request, each keyed
 * by a block position, and a state reply carrying the zone settings and its death log.
 * ImplicitFields.AllPublic numbers public fields implicitly, so renaming, adding or removing a
 * field can change the wire format on both sides.
 */
using System.Collections.Generic;
using ProtoBuf;
using Vintagestory.API.MathTools;

namespace belvarex.HungerGamesBlock;

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class SetSanctuaryRadius
{
    public BlockPos Pos;
    public float Radius;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class SetSanctuaryClass
{
    public BlockPos Pos;
    public string ClassCode;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class SetSanctuaryEffects
{
    public BlockPos Pos;
    public bool FoodEnabled;
    public bool WaterEnabled;
    public bool ClassChangeEnabled;
    public bool HealthEnabled;
    public float MaxHealth;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class ClearSanctuaryDeaths
{
    public BlockPos Pos;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class RequestSanctuaryState
{
    public BlockPos Pos;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class SanctuaryDeathDto
{
    public string Name = "";
    /// <summary>
    /// Unix seconds; the dialog turns it into local time.
    /// </summary>
    public long Ts;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class SanctuaryStatePacket
{
    public BlockPos Pos;
    public float Radius;
    public bool FoodEnabled;
    public bool WaterEnabled;
    public bool ClassChangeEnabled;
    public bool HealthEnabled;
    public float MaxHealth;
    public string BaseClassCode = "";
    /// <summary>
    /// Starts as an empty list, which the dialog iterates directly.
    /// </summary>
    public List<SanctuaryDeathDto> Deaths = new();
}
