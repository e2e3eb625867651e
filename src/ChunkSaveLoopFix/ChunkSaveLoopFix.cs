/*
 * Reads the server config, or creates it, then installs a Harmony prefix on
 * WorldChunk.SetModdata(string, byte[]). The prefix skips the call when the bytes already stored
 * under that key match the incoming ones, so the engine's dirty marks in that method are never
 * reached. With Diagnostics also on, it installs the counting prefixes and registers a
 * once-a-minute tick listener that logs a summary with the loaded chunk count. Dispose unregisters
 * the listener and removes both sets of patches. Each Apply and Unapply is guarded by its own
 * flag, so a repeated or unmatched call does nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.Server;
using ILogger = Vintagestory.API.Common.ILogger;

namespace belvarex.ChunkSaveLoopFix
{
    /// <summary>
    /// Server-side config at ModConfig/belvarex-chunksaveloopfix.json (created on
    /// first load). Enabled toggles the WorldChunk.SetModdata patch; Diagnostics
    /// toggles the per-minute dirty-attribution counters and has no effect with
    /// Enabled off.
    /// </summary>
    public class ChunkSaveLoopFixConfig
    {
        public bool Enabled = true;
        public bool Diagnostics = true;
    }

    public class ChunkSaveLoopFixModSystem : ModSystem
    {
        private const string ConfigName = "belvarex-chunksaveloopfix.json";

        public ChunkSaveLoopFixConfig Config;

        private ICoreServerAPI _api;
        /// <summary>
        /// -1 means no listener is registered. Dispose checks this before unregistering.
        /// </summary>
        private long _diagnosticsListenerId = -1;
        /// <summary>
        /// Stays null when diagnostics are off or the engine has no such field.
        /// </summary>
        private FieldInfo _loadedChunksField;

        public override bool ShouldLoad(EnumAppSide forSide)
        {
            return forSide == EnumAppSide.Server;
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            base.StartServerSide(api);
            _api = api;
            Config = LoadConfig(api);

            // With Enabled off, neither the fix nor the diagnostics is applied. That is why
            // Diagnostics has no effect then.
            if (!Config.Enabled)
            {
                api.Logger.Notification("[belvarex-chunksaveloopfix] disabled by ModConfig/" + ConfigName + "; chunks with LiveModData keep the stock re-dirty-on-save behaviour.");
                return;
            }

            ChunkSaveLoopFixPatch.Apply(api.Logger);

            if (Config.Diagnostics)
            {
                ChunkDirtyDiagnostics.Apply(api.Logger);
                _loadedChunksField = AccessTools.Field(typeof(ServerMain), "loadedChunks");
                // The interval is in milliseconds, so 60000 gives one summary line per minute.
                _diagnosticsListenerId = api.Event.RegisterGameTickListener(_ => LogDiagnostics(), 60000);
            }
        }

        private void LogDiagnostics()
        {
            int loaded = -1;
            // If the field is missing or its value is not an ICollection, loaded stays -1 and the
            // line reads loaded=-1.
            if (_loadedChunksField?.GetValue(_api.World) is ICollection loadedChunks)
            {
                loaded = loadedChunks.Count;
            }
            _api.Logger.Notification("[belvarex-chunkdiag] " + ChunkDirtyDiagnostics.TakeSnapshot(loaded));
        }

        private ChunkSaveLoopFixConfig LoadConfig(ICoreServerAPI api)
        {
            ChunkSaveLoopFixConfig config = null;
            try
            {
                config = api.LoadModConfig<ChunkSaveLoopFixConfig>(ConfigName);
            }
            catch (Exception ex)
            {
                // After a parse error, config stays null. The defaults below are then written back
                // under the same name and replace the unreadable file.
                api.Logger.Error("[belvarex-chunksaveloopfix] ModConfig/{0} is not valid JSON ({1}); using defaults.", ConfigName, ex.Message);
            }

            if (config == null)
            {
                config = new ChunkSaveLoopFixConfig();
                api.StoreModConfig(config, ConfigName);
            }
            return config;
        }

        public override void Dispose()
        {
            // Dispose can run after StartServerSide returned early. The -1 check and _api?. keep
            // that path from touching a listener that was never registered.
            if (_diagnosticsListenerId >= 0)
            {
                _api?.Event.UnregisterGameTickListener(_diagnosticsListenerId);
            }
            _diagnosticsListenerId = -1;

            // Each Unapply returns at once if its patches were never applied.
            ChunkDirtyDiagnostics.Unapply();
            ChunkSaveLoopFixPatch.Unapply();
            _api = null;
            Config = null;
            base.Dispose();
        }
    }

    /// <summary>
    /// Prefix on WorldChunk.SetModdata(string, byte[]): when the key is already
    /// present and the incoming bytes match, skip the original method and with
    /// it the engine's dirty marks. A first-time save or a real change behaves
    /// exactly as before.
    /// </summary>
    internal static class ChunkSaveLoopFixPatch
    {
        internal const string Id = "belvarex.chunksaveloopfix";

        private static bool _applied;

        internal static bool Applied => _applied;

        internal static void Apply(ILogger log)
        {
            if (_applied)
            {
                return;
            }

            MethodInfo target = AccessTools.Method(typeof(WorldChunk), "SetModdata", new Type[] { typeof(string), typeof(byte[]) });
            // _applied stays false on this path, so a later Apply tries again.
            if (target == null)
            {
                log.Error("[belvarex-chunksaveloopfix] engine shape changed (WorldChunk.SetModdata(string, byte[])); no patch applied, chunks keep being re-dirtied by unchanged LiveModData copies.");
                return;
            }

            MethodInfo prefix = AccessTools.Method(typeof(ChunkSaveLoopFixPatch), "SetModdataPrefix")
                                ?? throw new InvalidOperationException(typeof(ChunkSaveLoopFixPatch).FullName + ".SetModdataPrefix is missing");

            var harmony = new Harmony(Id);
            harmony.Patch(target, prefix: new HarmonyMethod(prefix));

            log.Notification("[belvarex-chunksaveloopfix] patched WorldChunk.SetModdata: unchanged moddata no longer re-marks the chunk dirty; changed data still does.");
            _applied = true;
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
        /// Harmony binds __instance by its name and key and data by the target's parameter names,
        /// so these names must not change. Returning false skips the original. For example, stored
        /// [1,2,3] with incoming [1,2,3] returns false, while incoming [1,2,4], or a key not yet
        /// present, returns true and the original runs.
        /// </summary>
        internal static bool SetModdataPrefix(WorldChunk __instance, string key, byte[] data)
        {
            Dictionary<string, byte[]> modData = __instance.ModData;
            // A null ModData dictionary counts as having no stored value, so the original runs.
            if (modData != null && modData.TryGetValue(key, out byte[] existing) && BytesEqual(existing, data))
            {
                return false;
            }
            return true;
        }

        private static bool BytesEqual(byte[] a, byte[] b)
        {
            // Two nulls are equal, so writing null over a stored null is skipped. One null and one
            // array are unequal.
            if (a == null || b == null)
            {
                return a == b;
            }
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
