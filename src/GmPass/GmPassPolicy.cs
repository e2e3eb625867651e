/*
 * Holds the lock's rules as init-only values that ToPolicy fills once from the config; each
 * default here matches the config's own default.
 */
using System.Collections.Generic;

namespace belvarex.GmPass;

/// <summary>
/// The lock's rules as the server applies them, built from the config by
/// <see cref="GmPassConfig.ToPolicy"/>.
/// </summary>
public sealed class GmPassPolicy
{
    public int MinPrivilegeLevel { get; init; } = 100;
    public IReadOnlyCollection<string> GmPrivileges { get; init; } = DefaultGmPrivileges;
    public int MaxAttempts { get; init; } = 5;
    public int BaseLockoutMinutes { get; init; } = 15;
    public int MaxLockoutMinutes { get; init; } = 120;
    public int MaxPasswordLength { get; init; } = 128;
    public int MinPasswordLength { get; init; } = 8;
    public int MinAttemptIntervalMs { get; init; } = 300;

    /// <summary>
    /// The config's own GmPrivileges default lists the same eight names; these apply when the
    /// configured array is null or empty.
    /// </summary>
    public static readonly string[] DefaultGmPrivileges =
    [
        "controlserver", "root", "grantrevoke", "ban", "kick", "worldedit", "give", "tp",
    ];
}
