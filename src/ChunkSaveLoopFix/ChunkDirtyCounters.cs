using System.Collections.Frozen;

namespace belvarex.ChunkSaveLoopFix
{
    /// <summary>A snapshot of <see cref="ChunkDirtyDiagnostics"/>'s counters.</summary>
    public readonly record struct ChunkDirtyCounters(
        long MarkModified,
        long MarkChunksDirty,
        long MarkBlockModified,
        long UpdateForVersion,
        long AddEntity,
        long RemoveEntity,
        long SetModdata);
}
