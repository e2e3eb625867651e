/*
 * Defines the protobuf messages for the save round trip and the category names. The client sends a
 * KitCaptureSavePacket holding the block position, code, category and one KitIconPacket per
 * rendered icon, where each icon names the grid slots it covers. The server answers with a
 * KitCaptureResultPacket. The ProtoMember numbers identify the fields on the wire, so changing
 * them breaks messages between builds that differ.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using Vintagestory.API.MathTools;

namespace belvarex.KitCapture;

/// <summary>One rendered icon and the grid slots it covers.</summary>
[ProtoContract]
public class KitIconPacket
{
  [ProtoMember(1)] public List<int> SlotIndices = new();
  [ProtoMember(2)] public byte[] Png = Array.Empty<byte>();
}

/// <summary>
/// Pure save input: the block to capture FROM, the code, and pre-rendered icons.
/// <see cref="Category"/> selects how the kit surfaces afterward; the mod
/// forwards it to whichever IKitCaptureBackend is active.
/// </summary>
[ProtoContract]
public class KitCaptureSavePacket
{
  [ProtoMember(1)] public BlockPos Pos;
  [ProtoMember(2)] public string Code = "";
  [ProtoMember(3)] public List<KitIconPacket> Icons = new();
  /// <summary>"kit" | "privilege" | "special". See <see cref="KitCategory"/>.</summary>
  [ProtoMember(4)] public string Category = KitCategory.Kit;
}

/// <summary>The grid's choices for what a capture becomes.</summary>
public static class KitCategory
{
  public const string Kit = "kit";
  public const string Privilege = "privilege";
  public const string Special = "special";

  public const string Default = Kit;

  public static readonly string[] All = { Kit, Privilege, Special };

  public static string Normalize(string category)
  {
    string normalized = (category ?? "").Trim().ToLowerInvariant();
    // Input is trimmed and lowercased first, so " Privilege " becomes "privilege". Any other
    // value, including null or empty, becomes kit.
    return normalized is Kit or Privilege or Special ? normalized : Kit;
  }

  /// <summary>The per-category button label under the icon.</summary>
  public static string LabelKey(string category) => "belvarex:kitcapture-category-" + Normalize(category);
}

/// <summary>Server -> client outcome, drives the client toast.</summary>
[ProtoContract]
public class KitCaptureResultPacket
{
  [ProtoMember(1)] public bool Ok;
  [ProtoMember(2)] public string Message = "";
}
