/*
 * Pure decision helpers for the second-password gate. They decide whether an account counts as
 * staff, which prompt to show, and whether attempts are spaced far enough apart, and they update
 * the account's counters on failure, success or a new password. RegisterFailure counts misses
 * until MaxAttempts, then turns them into a lockout whose length NextLockout doubles for each
 * earlier lockout, up to a cap. RegisterSuccess and ApplyNewPassword clear all of that again.
 * Every time is a Unix millisecond value passed in by the caller, so the class keeps no clock or
 * state of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace belvarex.GmPass
{
    public static class GmPassRules
    {
        public static bool IsGm(int privilegeLevel, IEnumerable<string> privileges, GmPassPolicy policy)
        {
            // A high enough privilege level is decisive on its own. Otherwise any listed privilege
            // string counts, matched ordinally (case-sensitive), and null entries are skipped.
            if (privilegeLevel >= policy.MinPrivilegeLevel) return true;
            if (privileges == null) return false;

            var wanted = new HashSet<string>(policy.GmPrivileges, StringComparer.Ordinal);
            return privileges.Any(p => p != null && wanted.Contains(p));
        }

        public static bool HasPassword(GmPassAccount account)
        {
            // Hash and salt must both be present, so a record holding only one of them reads as
            // having no password, and ModeOf sends it to Enroll.
            return !string.IsNullOrEmpty(account.Hash) && !string.IsNullOrEmpty(account.Salt);
        }

        public static bool IsLockedOut(GmPassAccount account, long nowUnixMs)
        {
            // The comparison is strict, so a lockout ending exactly at nowUnixMs is already over,
            // and a LockedUntilUnixMs of 0 never locks.
            return account.LockedUntilUnixMs > nowUnixMs;
        }

        public static int AttemptsLeft(GmPassAccount account, GmPassPolicy policy)
        {
            return Math.Max(0, policy.MaxAttempts - account.Failures);
        }

        public static int NextLockout(int completedLockouts, GmPassPolicy policy)
        {
            // Worked example with base 5 and max 60: counts 0, 1, 2 and 3 give 5, 10, 20 and 40,
            // and count 4 gives 80, which is capped to 60. A count of zero or less returns the
            // base directly. From 31 upward the value saturates to long.MaxValue, so the shift
            // cannot overflow and the cap applies.
            if (completedLockouts <= 0) return policy.BaseLockoutMinutes;
            long duration = completedLockouts >= 31
                ? long.MaxValue
                : ((long)policy.BaseLockoutMinutes) << completedLockouts;
            return duration < policy.MaxLockoutMinutes
                ? (int)duration
                : policy.MaxLockoutMinutes;
        }

        /// <summary>
        /// Decides which prompt the gate shows for an account.
        /// </summary>
        public static GmPassMode ModeOf(GmPassAccount account, long nowUnixMs)
        {
            // The lockout check comes first, so a locked account sees LockedOut even if it has no
            // password yet.
            if (IsLockedOut(account, nowUnixMs)) return GmPassMode.LockedOut;
            if (!HasPassword(account)) return GmPassMode.Enroll;
            return GmPassMode.Unlock;
        }

        /// <summary>
        /// Minimum spacing between two password attempts.
        /// </summary>
        public static bool IsThrottled(GmPassAccount account, GmPassPolicy policy, long nowUnixMs)
        {
            // An interval of zero or less turns throttling off. A LastAttemptUnixMs of 0 means no
            // attempt has been recorded yet.
            if (policy.MinAttemptIntervalMs <= 0) return false;
            if (account.LastAttemptUnixMs <= 0) return false;
            return (nowUnixMs - account.LastAttemptUnixMs) < policy.MinAttemptIntervalMs;
        }

        /// <summary>
        /// Records a failure. Returns what happened so the gate can phrase its
        /// own message.
        /// </summary>
        public static GmPassFailureOutcome RegisterFailure(GmPassAccount account, GmPassPolicy policy, long nowUnixMs)
        {
            // The time is stamped before anything else, so IsThrottled also spaces out the attempt
            // that follows a failure. With MaxAttempts 5, failures 1 to 4 return 4 down to 1
            // attempts left, and the fifth failure starts a lockout.
            account.LastAttemptUnixMs = nowUnixMs;
            account.Failures++;

            if (account.Failures < policy.MaxAttempts)
            {
                return new GmPassFailureOutcome(AttemptsLeft(account, policy), false, false, 0);
            }

            // The duration is computed before Lockouts is incremented, so the first lockout uses
            // BaseLockoutMinutes. Failures is reset so that a new round of attempts starts once
            // the lockout ends.
            int minutes = NextLockout(account.Lockouts, policy);
            account.Lockouts++;
            account.Failures = 0;
            // Casting to long before multiplying keeps large minute counts from overflowing int.
            account.LockedUntilUnixMs = nowUnixMs + (long)minutes * 60 * 1000;

            return new GmPassFailureOutcome(0, true, true, minutes);
        }

        public static void RegisterSuccess(GmPassAccount account, long nowUnixMs)
        {
            // Clearing Lockouts resets the escalation, so the next lockout after a success starts
            // at the base length again.
            account.Failures = 0;
            account.Lockouts = 0;
            account.LockedUntilUnixMs = 0;
            account.LastAttemptUnixMs = nowUnixMs;
        }

        public static void ApplyNewPassword(GmPassAccount account, string saltBase64, string hashBase64, string playerName, long nowUnixMs)
        {
            account.Salt = saltBase64;
            account.Hash = hashBase64;
            account.PlayerName = playerName;
            account.LastAttemptUnixMs = nowUnixMs;
            RegisterSuccess(account, nowUnixMs);
        }

        public static int LockedMinutesLeft(GmPassAccount account, long nowUnixMs)
        {
            long remaining = account.LockedUntilUnixMs - nowUnixMs;
            if (remaining <= 0) return 0;
            // This is ceiling division into whole minutes. 1 ms left shows as 1, and 61 000 ms
            // shows as 2.
            return (int)((remaining + 60000 - 1) / 60000);
        }

        /// <summary>
        /// Returns a translation key describing why the proposed password is
        /// rejected, or null if it is acceptable.
        /// </summary>
        public static string ValidatePassword(string password, string playerName, string serverName, GmPassPolicy policy)
        {
            // The first failing rule wins. The name checks ignore case, and a match with either
            // the player name or the server name returns the same key.
            if (string.IsNullOrEmpty(password)) return "gmpass-err-empty";
            if (password.Length < policy.MinPasswordLength) return "gmpass-err-short";
            if (password.Length > policy.MaxPasswordLength) return "gmpass-err-long";
            if (!string.IsNullOrEmpty(playerName) && string.Equals(password, playerName, StringComparison.OrdinalIgnoreCase))
            {
                return "gmpass-err-isname";
            }
            if (!string.IsNullOrEmpty(serverName) && string.Equals(password, serverName, StringComparison.OrdinalIgnoreCase))
            {
                return "gmpass-err-isname";
            }
            return null;
        }
    }
}
