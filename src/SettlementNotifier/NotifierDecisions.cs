/*
 * Holds stateless rules that the notifier code uses to make decisions. They map a settlement type
 * to a model tier variant and check reach distance. They also test whether two notifier regions
 * are too close, whether a player stands inside a block's zone, and who may edit permission lists.
 * The last rule checks and normalizes settlement ids. The only shared data is a pair of static
 * read-only lookup tables, so any method can be called in any order.
 */
using System;

namespace belvarex.SettlementNotifier;

/// The placement variants the notifier model carries, keyed by settlement type.
/// A "township" settlement uses the "town" variant.
public static class NotifierTiers
{
    /// The variantgroup code the notifier model declares.
    public const string VariantGroup = "tier";

    /// The stack attribute that remembers which settlement a split-off block belongs to.
    public const string StackSettlementIdKey = "settlement_id";

    /// <summary>
    /// Keys are stored lower-case and matched ordinally. Input is trimmed and lower-cased before
    /// lookup, so " Township " resolves to "town".
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> VariantByType = new(StringComparer.Ordinal)
    {
        ["camp"] = "camp",
        ["village"] = "village",
        ["township"] = "town",
        ["city"] = "city",
        ["province"] = "province",
    };

    /// Variants the mod creates by itself: every variant that a settlement type maps to.
    private static readonly System.Collections.Generic.HashSet<string> Automated = new(VariantByType.Values, StringComparer.Ordinal);

    /// Null for null or unknown types.
    public static string? VariantForSettlementType(string? settlementType)
        => settlementType is not null
            && VariantByType.TryGetValue(settlementType.Trim().ToLowerInvariant(), out var variant)
                ? variant : null;

    /// <summary>
    /// Unlike the type lookup, this check is ordinal and case-sensitive with no trimming, so "town"
    /// is automated but "Town" is not.
    /// </summary>
    public static bool IsAutomatedVariant(string? variant) => variant is not null && Automated.Contains(variant);
}

/// How close a player must be to act on a notifier.
public static class NotifierReach
{
    public const double MaxDistance = 16;

    /// <summary>
    /// The bound is inclusive, so a distance of exactly 16 counts as in reach.
    /// </summary>
    public static bool InReach(double distance) => distance <= MaxDistance;
}

/// Spacing between notifiers: two regions overlap when, on both axes, their centres lie
/// within the sum of their radii.
public static class NotifierSpacing
{
    /// Inclusive: regions that touch on both axes count as overlapping.
    public static bool Overlaps(int existingX, int existingZ, int candidateX, int candidateZ, int existingRadius, int newRadius)
    {
        // Each axis is tested on its own, so the shape is a square, not a circle. For example, an
        // existing radius of 8 at (0,0) and a new radius of 4 at (12,5) give a clearance of 12.
        // Since 12 <= 12 and 5 <= 12, they overlap.
        var clearance = existingRadius + newRadius;
        return Math.Abs(existingX - candidateX) <= clearance
            && Math.Abs(existingZ - candidateZ) <= clearance;
    }

    /// <summary>
    /// Null means placement is allowed. Any overlap turns into the TooClose refusal.
    /// </summary>
    public static PlacementRefusal? Refusal(bool anyOverlap) => anyOverlap ? PlacementRefusal.TooClose : null;
}

/// The zone around a notifier block: a box centred on the block horizontally, rising from
/// the block's level up to the given height.
public static class GuildZone
{
    /// The block's centre is at its coordinates plus half a block on X and Z.
    public static bool Inside(double playerX, double playerY, double playerZ,
        int blockX, int blockY, int blockZ, int extentX, int extentZ, int height)
    {
        var dx = Math.Abs(playerX - (blockX + 0.5));
        var dz = Math.Abs(playerZ - (blockZ + 0.5));
        var dy = playerY - blockY;
        // With extentX 9 and blockX 10, the centre is 10.5 and the half-width 4.5. A player at x
        // 14.9 is inside (dx 4.4), but at 15.0 is outside. Vertically the zone runs from blockY
        // inclusive up to blockY + height exclusive.
        return dx < extentX / 2.0 && dz < extentZ / 2.0 && dy >= 0 && dy < height;
    }

    /// <summary>
    /// Half the larger extent. For example, extents 9 and 12 give 6.
    /// </summary>
    public static float QueryRange(int extentX, int extentZ) => Math.Max(extentX, extentZ) / 2f;
}

/// Admins, creative users and the block's placer may edit the permission lists.
public static class GuildPermissions
{
    public static bool CanEdit(bool isAdmin, bool isCreative, bool isPlacer) => isAdmin || isCreative || isPlacer;
}

/// Settlement ids are 24-character hexadecimal strings.
public static class SettlementIds
{
    /// On success `id` is trimmed and lower-cased.
    public static bool TryNormalize(string? raw, out string id)
    {
        // The out value is always assigned, and it stays empty on every failing path.
        id = "";
        if (raw is null) return false;
        var trimmed = raw.Trim();
        // Length is checked after trimming, so surrounding whitespace is allowed but does not
        // count toward the 24 characters.
        if (trimmed.Length is not 24) return false;
        foreach (var c in trimmed)
        {
            if (c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f') or (>= 'A' and <= 'F')))
            {
                return false;
            }
        }
        // Mixed-case hex is accepted and returned in lower case, so equal ids compare equal as
        // strings.
        id = trimmed.ToLowerInvariant();
        return true;
    }
}
