/*
 * Server contract for settlement notifier placements. Synchronous queries for settlements,
 * ownership and existing placements sit beside async calls that register or remove placements. A
 * placement is either bound to a settlement id or unbound with a variant and name. IsReady,
 * Reloaded and SettlementChanged let callers react when the data reloads or a settlement changes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace belvarex.SettlementNotifier;

public interface INotifierBackend
{
    bool IsReady { get; }

    NotifierSettlement? GetSettlement(string settlementId);

    bool IsOwner(IPlayer player, string settlementId);

    IReadOnlyList<NotifierSettlement> GetOwnedSettlements(IPlayer player);

    NotifierPlacement? GetPlacement(string settlementId);

    event Action Reloaded;

    event Action<NotifierSettlement> SettlementChanged;

    Task<NotifierPlacementResult> RegisterPlacementAsync(
        string settlementId,
        BlockPos pos,
        IPlayer placedBy);

    Task RemovePlacementAsync(string settlementId, BlockPos pos);

    Task<bool> RegisterUnboundPlacementAsync(
        BlockPos pos,
        string variant,
        string name,
        IPlayer placedBy);

    Task RemoveUnboundPlacementAsync(BlockPos pos);
}
