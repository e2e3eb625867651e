/*
 * Defines the server owner's settings for the lock and turns them into the policy the server
 * enforces. ToPolicy copies each value across and clamps out-of-range ones, so an edited file
 * cannot produce zero attempts, a zero-minute lockout or a maximum below its minimum.
 */
namespace belvarex.GmPass;

/// <summary>
/// The server owner's view of GmPass: one JSON file in `ModConfig`, readable and
/// hand-editable. Plain properties rather than records, because Json.NET
/// deserialization needs a setter.
/// </summary>
public class GmPassConfig
{
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Privilege level a player needs to fall under the lock (standard privilege
    /// levels: 1-50 player, 51-99 builder, 100 GM).
    /// </summary>
    public int MinPrivilegeLevel { get; set; } = 100;

    /// <summary>
    /// Privileges that make a player a GM for the lock. Empty: the defaults of
    /// <see cref="GmPassPolicy.DefaultGmPrivileges"/> apply.
    /// </summary>
    public string[] GmPrivileges { get; set; } =
    [
        "controlserver", "root", "grantrevoke", "ban", "kick", "worldedit", "give", "tp",
    ];

    /// <summary>Wrong passwords before the lock goes in.</summary>
    public int MaxAttempts { get; set; } = 5;

    /// <summary>The first lockout once the limit is reached, in minutes.</summary>
    public int BaseLockoutMinutes { get; set; } = 15;

    /// <summary>Upper bound for the lockout, in minutes.</summary>
    public int MaxLockoutMinutes { get; set; } = 120;

    /// <summary>Both bounds are echoed to the UI.</summary>
    public int MinPasswordLength { get; set; } = 8;
    public int MaxPasswordLength { get; set; } = 128;

    /// <summary>Milliseconds between any two attempts for one player.</summary>
    public int MinAttemptIntervalMs { get; set; } = 300;

    public bool NotifyRootOnFailure { get; set; } = true;

    /// <summary>
    /// On by default: a single-player world skips the lock. Operators of a solo
    /// save who want the lock there can turn this off.
    /// </summary>
    public bool SkipInSinglePlayer { get; set; } = true;

    /// <summary>Seconds a joiner gets to say HELLO.</summary>
    public int HelloTimeoutSeconds { get; set; } = 20;

    /// <summary>
    /// Every property initializer is the default, so this is the config that gets written when no
    /// file exists yet.
    /// </summary>
    public static GmPassConfig CreateDefault() => new();

    /// <summary>
    /// The config as the server applies it: non-positive and inverted values are
    /// clamped rather than disabling the lock or trapping it below its own first rung.
    /// </summary>
    public GmPassPolicy ToPolicy()
    {
        // The base lockout is clamped first because the maximum is compared against the clamped
        // value: BaseLockoutMinutes 0 with MaxLockoutMinutes -5 gives a base of 1 and a maximum of
        // 1.
        var baseMinutes = BaseLockoutMinutes < 1 ? 1 : BaseLockoutMinutes;
        // The minimum length is likewise clamped before the maximum: MinPasswordLength 10 with
        // MaxPasswordLength 6 gives 10 and 10.
        var minLength = MinPasswordLength < 1 ? 1 : MinPasswordLength;
        // MinPrivilegeLevel passes through unclamped, a null or empty GmPrivileges array falls
        // back to the policy defaults, and a negative attempt interval becomes 0.
        return new GmPassPolicy
        {
            MinPrivilegeLevel = MinPrivilegeLevel,
            GmPrivileges = GmPrivileges is { Length: > 0 } ? GmPrivileges : GmPassPolicy.DefaultGmPrivileges,
            MaxAttempts = MaxAttempts < 1 ? 1 : MaxAttempts,
            BaseLockoutMinutes = baseMinutes,
            MaxLockoutMinutes = MaxLockoutMinutes < baseMinutes ? baseMinutes : MaxLockoutMinutes,
            MinPasswordLength = minLength,
            MaxPasswordLength = MaxPasswordLength < minLength ? minLength : MaxPasswordLength,
            MinAttemptIntervalMs = MinAttemptIntervalMs < 0 ? 0 : MinAttemptIntervalMs,
        };
    }
}
