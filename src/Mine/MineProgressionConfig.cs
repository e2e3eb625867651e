/*
 * Data shapes for mine configuration and admin traffic. The plain classes are a mine's JSON
 * config. Tiers are keyed by id, and each has a cooldown, a drop table and the ids of the tiers it
 * can upgrade to. Add-ons are also keyed by id and change cooldown, quantity and drops. The
 * ProtoContract classes are the packets and read-only summaries exchanged between the server and
 * the admin window.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using ProtoBuf;

namespace belvarex.Mine;

public class MineDrop
{
    public string Code { get; set; }
    public string Type { get; set; } = "item";
    /// <summary>
    /// Weight is relative to the other entries in the combined drop table; Min and Max bound the
    /// base amount before multipliers.
    /// </summary>
    public int Weight { get; set; }
    public int Min { get; set; }
    public int Max { get; set; }
    public JToken Attributes { get; set; }
}

public class MineTierConfig
{
    public string Name { get; set; }
    public double CooldownSeconds { get; set; }
    public List<MineDrop> Drops { get; set; } = new List<MineDrop>();
    public List<string> NextUpgrades { get; set; } = new List<string>();
}

public class MineAddonConfig
{
    public string Name { get; set; }
    /// <summary>
    /// Defaults of 1 and 0 leave an add-on neutral for any value its JSON omits.
    /// </summary>
    public float CooldownMultiplier { get; set; } = 1.0f;
    public double CooldownSecondsDelta { get; set; } = 0.0;
    public float QuantityMultiplier { get; set; } = 1.0f;
    public string OreGrade { get; set; }
    public List<MineDrop> ExtraDrops { get; set; } = new List<MineDrop>();
}

public class MineProgressionConfig
{
    public bool IsEnable;
    public string DisplayName { get; set; }
    public string StartTierId { get; set; }
    public Dictionary<string, MineTierConfig> Tiers { get; set; } = new Dictionary<string, MineTierConfig>();
    public Dictionary<string, MineAddonConfig> Addons { get; set; } = new Dictionary<string, MineAddonConfig>();
}

/// <summary>
/// With ImplicitFields.AllPublic, protobuf-net numbers public fields by name, so the client and
/// server need identical field sets. The empty-string defaults keep strings non-null when a value
/// is never sent.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class MineAdminCommandPacket
{
    public MineAdminAction Action;
    public string MineId = "";
    public string Id = "";
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class MineTierDto
{
    public string Id = "";
    public string Name = "";
    public double CooldownSeconds;
    public int DropCount;
    public bool IsNext;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class MineAddonDto
{
    public string Id = "";
    public string Name = "";
    public bool Active;
    public float CooldownMultiplier;
    public double CooldownSecondsDelta;
    public float QuantityMultiplier;
    public int ExtraDrops;
    public string OreGrade = "";
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class MineAdminMineDto
{
    public string MineId = "";
    public string DisplayName = "";
    public string CurrentGradeId = "";
    public string CurrentGradeName = "";
    public bool Enabled;
    public string OreGrade = "";
    public int OreBlocks = 0;
    public double EffectiveCooldownSeconds = 0;
    public float QuantityMultiplier;
    public List<MineTierDto> Tiers = new List<MineTierDto>();
    public List<MineAddonDto> Addons = new List<MineAddonDto>();
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class MineAdminStatePacket
{
    public bool OpenScreen;
    public string SelectedMineId = "";
    public List<MineAdminMineDto> Mines = new List<MineAdminMineDto>();
}
