/*
 * Server contract for daily rewards: record a player visit, fetch their state packet, and claim a
 * day by index.
 */
using System.Threading.Tasks;
using Vintagestory.API.Server;

namespace belvarex.DailyRewards;

public interface IDailyRewardBackend
{
    Task NotePlayerVisitAsync(IServerPlayer player);

    Task<DailyStatePacket> GetStateAsync(IServerPlayer player);

    Task<DailyClaimStatus> ClaimAsync(IServerPlayer player, int dayIndex);
}
