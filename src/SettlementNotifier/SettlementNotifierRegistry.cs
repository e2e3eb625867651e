/*
 * Defines protobuf-serializable messages that carry block positions, names, a status flag and
 * owner details between client and server, plus two in-memory lists of placed block entities. Each
 * list adds an entity only if absent and hands out copies.
 */
using ProtoBuf;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.MathTools;

namespace belvarex.SettlementNotifier;

/// <summary>
/// Explicit tags 1 and 2 keep this wire format fixed even if fields are renamed or reordered.
/// </summary>
[ProtoContract]
public class SettlementExit
{
    [ProtoMember(1)] public string Name;
    [ProtoMember(2)] public BlockPos Pos;
}

/// <summary>
/// AllPublic makes protobuf-net tag every public field automatically, so sender and receiver need
/// identical class definitions.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class SetSettlementName
{
    public BlockPos Pos;
    public string Name;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class SetSettlementIsSuz
{
    public BlockPos Pos;
    public bool IsSuz;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class AllNotifiersUpdate
{
    /// <summary>
    /// The initializer means a message with no positions still holds an empty, non-null list.
    /// </summary>
    public List<BlockPos> Positions = new List<BlockPos>();
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class OpenNotifierDialog
{
    public BlockPos Pos;
    public string Name;
    public bool IsSuz;
    public string OwnerUid;
    public bool CanToggleSuz;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class OpenGuildNotifierDialog
{
    public BlockPos Pos;
    public string Name;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class SetGuildNotifierName
{
    public BlockPos Pos;
    public string Name;
}

public class NotifierRegistry
{
    private readonly List<NotifierBlockEntity> _allNotifiers = new List<NotifierBlockEntity>();

    public void RegisterNotifier(NotifierBlockEntity be)
    {
        // The linear Contains check makes registering the same entity twice harmless.
        if (!_allNotifiers.Contains(be))
        {
            _allNotifiers.Add(be);
        }
    }

    public void UnregisterNotifier(NotifierBlockEntity be)
    {
        // Remove does nothing when the entity is absent.
        _allNotifiers.Remove(be);
    }

    /// <summary>
    /// Returns a copy, so callers may iterate while entities register or unregister.
    /// </summary>
    public List<NotifierBlockEntity> GetAll() => _allNotifiers.ToList();
}

/// <summary>
/// Mirrors NotifierRegistry for the second block kind.
/// </summary>
public class GuildNotifierRegistry
{
    private readonly List<GuildNotifierBlockEntity> _all = new List<GuildNotifierBlockEntity>();

    public void Register(GuildNotifierBlockEntity be)
    {
        if (!_all.Contains(be))
        {
            _all.Add(be);
        }
    }

    public void Unregister(GuildNotifierBlockEntity be)
    {
        _all.Remove(be);
    }

    public List<GuildNotifierBlockEntity> GetAll() => _all.ToList();
}
