/*
 * Defines the daily reset boundary as fixed-length day buckets shifted by a configured UTC hour,
 * and counts a player's attendance by comparing those buckets. DayBucket and BucketStartUtc are
 * inverses, and UntilNextBoundary is built from both. DailyAttendance.Visit takes a bucket from
 * DayBucket to decide whether a visit falls on a new day.
 */
using System;

namespace belvarex.DailyRewards;

/// <summary>
/// The daily reset boundary and attendance counting, kept out of any storage backend.
/// </summary>
/// <remarks>
/// A day is named by the whole-day bucket it falls in: <c>floor((utcNow - resetOffset) / 1 day)</c>, where
/// <c>resetOffset</c> is the configured boundary hour. Flooring, not dividing toward zero, keeps the bucket
/// constant across the whole day.
/// </remarks>
public static class DailyRewardClock
{
    private const long TicksPerHour = TimeSpan.TicksPerHour;
    private const long TicksPerDay = TimeSpan.TicksPerDay;

    /// <summary>The bucket a moment falls in, counted from the epoch in units of the boundary clock.</summary>
    public static long DayBucket(DateTime utcNow, int dayResetUtcHour)
    {
        long offset = dayResetUtcHour * TicksPerHour;
        // Example: with reset hour 6, a moment at 03:00 UTC is shifted back to 21:00 of the
        // previous calendar day. It therefore stays in the previous bucket until 06:00.
        return FloorDiv(utcNow.Ticks - offset, TicksPerDay);
    }

    /// <summary>When the given <paramref name="bucket"/> begins, in UTC.</summary>
    public static DateTime BucketStartUtc(long bucket, int dayResetUtcHour)
    {
        long offset = dayResetUtcHour * TicksPerHour;
        // Returns the exact moment at which DayBucket starts mapping to this bucket, so
        // DayBucket(BucketStartUtc(b, h), h) equals b.
        return new DateTime(bucket * TicksPerDay + offset, DateTimeKind.Utc);
    }

    /// <summary>How long until the next boundary, counting down from <paramref name="utcNow"/>.</summary>
    public static TimeSpan UntilNextBoundary(DateTime utcNow, int dayResetUtcHour)
    {
        long next = DayBucket(utcNow, dayResetUtcHour) + 1;
        // Example: with reset hour 0 at 22:30 UTC, the next bucket starts at midnight, leaving
        // 1:30. The result is always greater than zero and at most one day.
        return BucketStartUtc(next, dayResetUtcHour) - utcNow;
    }

    /// <summary>
    /// Floor division. With a zero or negative divisor the result is meaningless; every caller passes a
    /// positive constant.
    /// </summary>
    private static long FloorDiv(long a, long b)
    {
        long q = a / b;
        // C# division truncates toward zero, so when the remainder is nonzero and the signs differ
        // the quotient is one too high and is lowered. Example: -5 / 3 gives -1 with remainder -2,
        // which is corrected to -2.
        if (a % b != 0 && ((a < 0) != (b < 0))) q--;
        return q;
    }
}

/// <summary>
/// One player's attendance in one event: how many days have been seen, and the bucket of the last of them.
/// </summary>
public readonly struct DailyAttendance
{
    public DailyAttendance(int attendedDays, long lastDayBucket)
    {
        AttendedDays = attendedDays;
        LastDayBucket = lastDayBucket;
    }

    /// <summary>Days seen so far, from 1 up to the event's day count once a visit counts.</summary>
    public int AttendedDays { get; }

    /// <summary>The <see cref="DailyRewardClock.DayBucket"/> of the most recent counted visit.</summary>
    public long LastDayBucket { get; }

    /// <summary>
    /// Applies a visit in <paramref name="currentBucket"/> and returns the updated attendance.
    /// </summary>
    /// <param name="currentBucket">The bucket of the present visit, from <see cref="DailyRewardClock.DayBucket"/>.</param>
    /// <param name="dayCount">How many days the event has, above which attendance stops counting.</param>
    /// <remarks>
    /// In the same bucket the attendance is unchanged, so relogging the same day counts once. A new bucket
    /// counts one more day, capped at <paramref name="dayCount"/>.
    /// </remarks>
    public DailyAttendance Visit(long currentBucket, int dayCount)
    {
        // The AttendedDays check lets a default-initialised value, whose bucket is 0, still count
        // its first visit.
        if (AttendedDays > 0 && currentBucket == LastDayBucket)
        {
            return this;
        }

        if (AttendedDays >= dayCount)
        {
            // At the cap the count and the last bucket both stay as they were, so later visits
            // change nothing.
            return new DailyAttendance(AttendedDays, LastDayBucket);
        }

        // Any different bucket, even one many days later, adds exactly one day; gaps between
        // visits are neither counted nor penalised.
        return new DailyAttendance(AttendedDays + 1, currentBucket);
    }

    /// <summary>Attendance for a player's very first visit to an event.</summary>
    public static DailyAttendance FirstVisit(long currentBucket) => new DailyAttendance(1, currentBucket);
}
