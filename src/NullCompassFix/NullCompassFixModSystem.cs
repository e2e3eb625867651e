/*
 * Guards a method of NullCompass, found by name at server start, with a Harmony finalizer that
 * logs its exceptions and swallows them. The mod system applies the patch on server start and
 * removes it on dispose. The static patch class keeps the logger, an applied flag and the throttle
 * counters, which Apply, the finalizer and Unapply all share. Exceptions are counted every time
 * but logged at most once per interval, and each log line reports how many occurred since the
 * previous one.
 */
namespace belvarex.NullCompassFix
{
    using System;
    using System.Reflection;
    using HarmonyX = global::HarmonyLib.Harmony;
    using global::HarmonyLib;
    using global::Vintagestory.API.Common;
    using global::Vintagestory.API.Server;

    /// <summary>
    /// Keeps an exception in NullCompass's <c>CompassServer.OnPush</c> from
    /// taking down the server tick: the exception is logged, throttled, and
    /// swallowed.
    /// </summary>
    public class NullCompassFixModSystem : ModSystem
    {
        /// <inheritdoc />
        public override void StartServerSide(ICoreServerAPI api)
        {
            base.StartServerSide(api);
            NullCompassPatches.Apply(api.Logger);
        }

        /// <inheritdoc />
        /// <remarks>
        /// Only this mod's patches are removed.
        /// </remarks>
        public override void Dispose()
        {
            NullCompassPatches.Unapply();
            base.Dispose();
        }
    }

    /// <summary>
    /// The patch itself, resolved by reflection rather than by referencing the
    /// target, so nothing fails where NullCompass is absent.
    /// </summary>
    internal static class NullCompassPatches
    {
        internal const string Id = "belvarex.nullcompassfix";
        private const string TargetType = "NullCompass.Server.CompassServer";
        private const string TargetMethod = "OnPush";

        /// <summary>
        /// Minimum time between two log lines.
        /// </summary>
        private const int LogIntervalMs = 30000;

        private static ILogger _logger;
        private static bool _applied;
        private static bool _loggedOnce;
        private static long _lastLogMs;
        private static int _suppressed;

        internal static void Apply(ILogger logger)
        {
            _logger = logger;

            Type target = AccessTools.TypeByName(TargetType);
            if (target == null)
            {
                // NullCompass is not installed; nothing to guard.
                return;
            }

            // Looks up OnPush by its single float parameter, so an overload with any other
            // signature is not matched.
            MethodInfo original = AccessTools.Method(target, TargetMethod, new[] { typeof(float) });
            if (original == null)
            {
                // Present but a different shape: the guard must not be assumed
                // to still apply.
                logger.Warning(
                    "[nullcompassfix] {0}.{1}(float) is gone; NullCompass changed shape and the guard stays off.",
                    TargetType,
                    TargetMethod);
                return;
            }

            HarmonyMethod finalizer = new HarmonyMethod(
                AccessTools.Method(typeof(NullCompassPatches), nameof(OnPushFinalizer)));

            // Only a finalizer is attached, so OnPush itself still runs unchanged. The patch is
            // owned by Id, which Unapply uses to remove it again.
            new HarmonyX(Id).Patch(original, finalizer: finalizer);
            _applied = true;
            logger.Notification(
                "[nullcompassfix] {0}.{1} is guarded; bearing-push exceptions are logged instead of crashing the tick.",
                TargetType,
                TargetMethod);
        }

        internal static void Unapply()
        {
            if (_applied)
            {
                // UnpatchAll with an owner id removes only patches registered under that id,
                // leaving other patches on the same method in place.
                new HarmonyX(Id).UnpatchAll(Id);
            }

            _applied = false;
            _logger = null;
            // Clearing _loggedOnce makes the first exception after a re-apply log at once,
            // whatever value _lastLogMs still holds.
            _loggedOnce = false;
            _suppressed = 0;
        }

        /// <summary>
        /// Harmony finalizer: counts the exception in flight and logs it at most
        /// once per <see cref="LogIntervalMs"/>, together with how many were
        /// suppressed since the last line.
        /// </summary>
        /// <param name="__exception">The exception in flight, or <see langword="null"/>.</param>
        /// <returns>Always <see langword="null"/>, so the exception is swallowed.</returns>
        private static Exception OnPushFinalizer(Exception __exception)
        {
            if (__exception == null)
            {
                // Harmony calls the finalizer on success too.
                return null;
            }

            // Counted before the throttle check, so exceptions that are not logged still show up
            // in the next line's total.
            _suppressed++;
            ILogger logger = _logger;
            long now = Environment.TickCount64;

            // With no logger, as after Unapply, exceptions are only counted. Example: one is
            // logged at 0 ms, and four more throw by 20 s and are only counted. One at 31 s passes
            // this check and reports 5 time(s).
            if (logger == null || (_loggedOnce && now - _lastLogMs < LogIntervalMs))
            {
                return null;
            }

            int caught = _suppressed;
            _suppressed = 0;
            _loggedOnce = true;
            _lastLogMs = now;

            logger.Error(
                "[nullcompassfix] {0}.{1} threw {2} time(s); suppressed to keep the server tick alive. Last exception: {3}",
                TargetType,
                TargetMethod,
                caught,
                __exception.ToString());
            // A Harmony finalizer that returns null replaces the exception with none, so the
            // caller of OnPush carries on as if the call had returned normally.
            return null;
        }
    }
}
