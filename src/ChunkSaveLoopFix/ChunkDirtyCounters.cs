using System.Collections.Frozen;

namespace belvarex.ChunkSaveLoopFix
{
    /// <summary>A snapshot of <see cref="ChunkDirtyTracker"/>'s counters.</summary>
    public readonly record struct ChunkDirtyCounters(
        long MarkModified,
        long MarkChunksDirty,
        long MarkBlockModified,
        long UpdateForVersion,
        long AddEntity,
        long RemoveEntity,
        long SetModdata);
}
