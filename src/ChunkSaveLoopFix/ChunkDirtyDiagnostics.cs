/*
 * Counts calls into the engine's chunk-dirtying methods so a log line can show which of them marks
 * chunks modified. Apply patches each target with a parameterless Harmony prefix that adds one to
 * a static 64-bit counter and returns true, so the engine method still runs. Peek reads the
 * counters without changing them. TakeSnapshot reads and zeroes them, so each line covers the
 * calls since the previous snapshot. Unapply removes only the patches made under this class's
 * Harmony id.
 */
using System;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.Server;
using ILogger = Vintagestory.API.Common.ILogger;

namespace belvarex.ChunkSaveLoopFix
{
    /// <summary>
    /// Attribution for chunk dirty marks, one counter per chunk dirty mark
    /// entry point. Each entry point gets a prefix that only increments its
    /// counter and lets the original method run.
    /// </summary>
    public static class ChunkDirtyDiagnostics
    {
        /// <summary>
        /// Harmony owner id. Unapply passes it to UnpatchAll, so only these counting prefixes are
        /// removed and the SetModdata fix, patched under a different id, stays in place.
        /// </summary>
        internal const string Id = "belvarex.chunkdirtydiag";

        /// <summary>
        /// Set once Apply's loop finishes, even if some targets were not found. Unapply clears it
        /// so a later Apply patches again.
        /// </summary>
        private static bool _applied;

        /// <summary>
        /// One counter per patched method, changed only through Interlocked so concurrent calls on
        /// different threads don't lose increments.
        /// </summary>
        private static long _markModified;
        private static long _markChunksDirty;
        private static long _markBlockModified;
        private static long _updateForVersion;
        private static long _addEntity;
        private static long _removeEntity;
        private static long _setModdata;

        /// <summary>
        /// Current counter values without resetting them.
        /// </summary>
        public static ChunkDirtyCounters Peek()
        {
            // Each counter is read on its own with Interlocked.Read, which keeps 64-bit reads
            // whole, but the seven values are not taken at one common instant.
            return new ChunkDirtyCounters(
                Interlocked.Read(ref _markModified),
                Interlocked.Read(ref _markChunksDirty),
                Interlocked.Read(ref _markBlockModified),
                Interlocked.Read(ref _updateForVersion),
                Interlocked.Read(ref _addEntity),
                Interlocked.Read(ref _removeEntity),
                Interlocked.Read(ref _setModdata));
        }

        /// <summary>
        /// Builds a table of log name, engine method and counting prefix, then patches every entry
        /// whose engine method was found. If a prefix name has no matching method, Prefix throws
        /// while the table is built, so nothing is patched. A missing engine method only logs an
        /// error and leaves that counter at zero.
        /// </summary>
        internal static void Apply(ILogger log)
        {
            if (_applied)
            {
                return;
            }

            (string name, MethodInfo target, MethodInfo prefix)[] sites =
            {
                ("MarkModified",
                    AccessTools.Method(typeof(ServerChunk), "MarkModified"),
                    Prefix("MarkModifiedPrefix")),
                ("MarkChunksDirty",
                    AccessTools.Method(typeof(ServerWorldMap), "MarkChunksDirty"),
                    Prefix("MarkChunksDirtyPrefix")),
                ("MarkBlockModified",
                    AccessTools.Method(typeof(ServerWorldMap), "MarkBlockModified"),
                    Prefix("MarkBlockModifiedPrefix")),
                ("UpdateForVersion",
                    AccessTools.Method(typeof(ServerChunk), "UpdateForVersion"),
                    Prefix("UpdateForVersionPrefix")),
                ("AddEntity",
                    AccessTools.Method(typeof(ServerChunk), "AddEntity"),
                    Prefix("AddEntityPrefix")),
                ("RemoveEntity",
                    AccessTools.Method(typeof(ServerChunk), "RemoveEntity"),
                    Prefix("RemoveEntityPrefix")),
                ("SetModdata",
                    AccessTools.Method(typeof(WorldChunk), "SetModdata", new Type[] { typeof(string), typeof(byte[]) }),
                    Prefix("SetModdataPrefix")),
            };

            var harmony = new Harmony(Id);
            foreach (var (name, target, prefix) in sites)
            {
                if (target == null)
                {
                    log.Error("[belvarex-chunkdiag] {0} not found; that counter stays at zero.", name);
                    continue;
                }
                harmony.Patch(target, prefix: new HarmonyMethod(prefix));
            }

            _applied = true;
            log.Notification("[belvarex-chunkdiag] counting chunk-dirty entry points; one summary line per minute.");
        }

        internal static void Unapply()
        {
            if (!_applied)
            {
                return;
            }
            new Harmony(Id).UnpatchAll(Id);
            _applied = false;
        }

        /// <summary>
        /// Resets the counters and formats one summary line.
        /// </summary>
        internal static string TakeSnapshot(int loadedChunks)
        {
            // The counters are zeroed here, so each line reports only the calls since the last
            // one. With a once-a-minute caller, 40 SetModdata calls in that minute gives
            // bySetModdata=40.
            ChunkDirtyCounters c = Reset();
            // loadedChunks is printed unchanged, so a caller's -1 shows as loaded=-1.
            return $"loaded={loadedChunks} MarkModified={c.MarkModified} byMarkChunksDirty={c.MarkChunksDirty} byMarkBlockModified={c.MarkBlockModified} byUpdateForVersion={c.UpdateForVersion} byAddEntity={c.AddEntity} byRemoveEntity={c.RemoveEntity} bySetModdata={c.SetModdata}";
        }

        private static ChunkDirtyCounters Reset()
        {
            // The values are read before each counter is zeroed, so the result holds the counts
            // from before the reset.
            ChunkDirtyCounters taken = Peek();
            Interlocked.Exchange(ref _markModified, 0);
            Interlocked.Exchange(ref _markChunksDirty, 0);
            Interlocked.Exchange(ref _markBlockModified, 0);
            Interlocked.Exchange(ref _updateForVersion, 0);
            Interlocked.Exchange(ref _addEntity, 0);
            Interlocked.Exchange(ref _removeEntity, 0);
            Interlocked.Exchange(ref _setModdata, 0);
            return taken;
        }

        private static MethodInfo Prefix(string name)
        {
            return AccessTools.Method(typeof(ChunkDirtyDiagnostics), name)
                   ?? throw new InvalidOperationException(typeof(ChunkDirtyDiagnostics).FullName + "." + name + " is missing");
        }

        /// <summary>
        /// These prefixes take no parameters and return true, so the original always runs
        /// afterwards and every call is counted, whatever its arguments.
        /// </summary>
        private static bool MarkModifiedPrefix() { Interlocked.Increment(ref _markModified); return true; }
        private static bool MarkChunksDirtyPrefix() { Interlocked.Increment(ref _markChunksDirty); return true; }
        private static bool MarkBlockModifiedPrefix() { Interlocked.Increment(ref _markBlockModified); return true; }
        private static bool UpdateForVersionPrefix() { Interlocked.Increment(ref _updateForVersion); return true; }
        private static bool AddEntityPrefix() { Interlocked.Increment(ref _addEntity); return true; }
        private static bool RemoveEntityPrefix() { Interlocked.Increment(ref _removeEntity); return true; }
        private static bool SetModdataPrefix() { Interlocked.Increment(ref _setModdata); return true; }
    }
}
