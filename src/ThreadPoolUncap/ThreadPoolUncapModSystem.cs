/*
 * Raises the .NET thread pool's worker limits on the server to values from a JSON config and logs
 * the limits before and after. The config is loaded first, and a missing or unreadable file is
 * replaced with defaults. The current limits are then captured for the log, the maximum is set
 * before the minimum, and both are read back to check that the pool really took them.
 */
using System;
using System.Threading;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace belvarex.ThreadPoolUncap
{
    /// <summary>
    /// Config file ModConfig/belvarex-threadpooluncap.json (created with defaults on first run).
    /// </summary>
    public class ThreadPoolUncapConfig
    {
        /// <summary>Set false to leave the engine's thread-pool cap in place.</summary>
        public bool Enabled = true;

        /// <summary>Worker-thread ceiling handed to the .NET pool (at least 1).</summary>
        public int MaxWorkerThreads = 256;

        /// <summary>Worker-thread floor handed to SetMinThreads, clamped to 1..MaxWorkerThreads.</summary>
        public int MinWorkerThreads = 16;
    }

    /// <summary>
    /// Raises the server's .NET thread pool limits above the engine's 10-worker-thread cap.
    /// </summary>
    public class ThreadPoolUncapModSystem : ModSystem
    {
        private const string ConfigName = "belvarex-threadpooluncap.json";

        public override bool ShouldLoad(EnumAppSide forSide)
        {
            return forSide == EnumAppSide.Server;
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            base.StartServerSide(api);

            var config = LoadConfig(api);

            // The old limits are read before any change so that the log lines can report old and
            // new values, and the I/O completion thread counts are discarded.
            ThreadPool.GetMaxThreads(out int previousMaxWorkers, out _);
            ThreadPool.GetMinThreads(out int previousMinWorkers, out _);

            api.Logger.Notification(
                "[belvarex-threadpooluncap] .NET ThreadPool as booted: worker min {0}, max {1}, processors {2}.",
                previousMinWorkers, previousMaxWorkers, Environment.ProcessorCount);

            if (!config.Enabled)
            {
                api.Logger.Notification(
                    "[belvarex-threadpooluncap] disabled by ModConfig/{0}; the 10-thread engine cap stays in place.",
                    ConfigName);
                return;
            }

            // Example: MaxWorkerThreads 0 becomes 1, and MinWorkerThreads 16 with a maximum of 8
            // clamps to 8 while -3 clamps to 1, so the minimum never exceeds the maximum.
            int maxWorkers = Math.Max(config.MaxWorkerThreads, 1);
            int minWorkers = Math.Clamp(config.MinWorkerThreads, 1, maxWorkers);

            // The maximum goes first because SetMinThreads returns false for a value above the
            // current maximum, and SetMaxThreads returns false below the current minimum or the
            // processor count. Completion port limits get the same numbers as the worker limits.
            bool maxApplied = ThreadPool.SetMaxThreads(maxWorkers, maxWorkers);
            // If the maximum was refused, SetMinThreads is never attempted and minApplied stays
            // false.
            bool minApplied = maxApplied && ThreadPool.SetMinThreads(minWorkers, minWorkers);

            // The limits are read back so that success means the pool actually reports the
            // requested values, not just that both calls returned true.
            ThreadPool.GetMaxThreads(out int maxWorkersNow, out _);
            ThreadPool.GetMinThreads(out int minWorkersNow, out _);

            if (maxApplied && minApplied && maxWorkersNow == maxWorkers && minWorkersNow == minWorkers)
            {
                api.Logger.Notification(
                    "[belvarex-threadpooluncap] worker threads raised: min {0} -> {1}, max {2} -> {3}.",
                    previousMinWorkers, minWorkersNow, previousMaxWorkers, maxWorkersNow);
            }
            else
            {
                api.Logger.Error(
                    "[belvarex-threadpooluncap] could not raise the pool (SetMaxThreads({0}) ok={1}, SetMinThreads({2}) ok={3}); " +
                    "effective worker min {4}, max {5}.",
                    maxWorkers, maxApplied, minWorkers, minApplied, minWorkersNow, maxWorkersNow);
            }
        }

        // A malformed file falls back to defaults with an error logged, never a failed mod load.
        private ThreadPoolUncapConfig LoadConfig(ICoreServerAPI api)
        {
            // Starting from null lets a thrown exception and a missing file both reach the default
            // branch below.
            ThreadPoolUncapConfig config = null;
            try
            {
                config = api.LoadModConfig<ThreadPoolUncapConfig>(ConfigName);
            }
            catch (Exception ex)
            {
                api.Logger.Error(
                    "[belvarex-threadpooluncap] ModConfig/{0} is not valid JSON ({1}); using defaults.",
                    ConfigName, ex.Message);
            }

            if (config == null)
            {
                // First run, or a file that did not yield an object: write the defaults.
                config = new ThreadPoolUncapConfig();
                // Saving the defaults also overwrites a file that failed to parse.
                api.StoreModConfig(config, ConfigName);
            }

            return config;
        }
    }
}
