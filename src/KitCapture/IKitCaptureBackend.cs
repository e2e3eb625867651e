/*
 * Server contract that captures a kit for a player at a block position under a code and category,
 * with PNG icon bytes per slot group, and returns success plus feedback text.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace belvarex.KitCapture;

public interface IKitCaptureBackend
{
    Task<(bool ok, string feedback)> CaptureAsync(
        IServerPlayer player,
        BlockPos pos,
        string code,
        string category,
        IReadOnlyList<(int[] slots, byte[] png)> icons
    );
}
