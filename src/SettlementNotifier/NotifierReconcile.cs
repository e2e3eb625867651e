/*
 * Keeps a notifier's shown name and variant in step with its settlement. NameState carries the
 * shown name, whether the player pinned it, and the last site name seen. OnBind starts that state
 * from the site, OnSiteName follows real site renames, OnManualEdit pins or unpins a typed name,
 * and Sanitize normalises names for comparison. NotifierReconcile.Plan pairs a variant change, if
 * any, with the resulting name update.
 */
using System;

namespace belvarex.SettlementNotifier;

/// <summary>
/// How a notifier's displayed name follows the name of its settlement.
/// </summary>
public static class NameSync
{
    /// <summary>A player opening the block names it after the place around the block.</summary>
    public static NameState OnBind(string siteName)
    {
        string clean = Sanitize(siteName);
        return new NameState(clean, Manual: false, LastSiteName: clean);
    }

    /// <summary>A site rename reaches the notifier.</summary>
    public static NameState OnSiteName(NameState current, string siteName)
    {
        string clean = Sanitize(siteName);
        // A blank site name never overwrites the current state.
        if (clean.Length == 0)
        {
            return current;
        }

        // The check is against the last site name seen, not the shown name. An unchanged site name
        // therefore leaves a pinned manual name alone, while a real rename replaces it and clears
        // the pin.
        if (string.Equals(Sanitize(current.LastSiteName), clean, StringComparison.Ordinal))
        {
            return current;
        }

        return new NameState(clean, Manual: false, LastSiteName: clean);
    }

    /// <summary>A name the player typed is pinned unless it matches the settlement's own name.</summary>
    public static NameState OnManualEdit(NameState current, string newName)
    {
        // Typing the name back to the settlement's own is an instruction to stop pinning.
        bool pin = current.LastSiteName == null
                   || !string.Equals(Sanitize(newName), Sanitize(current.LastSiteName), StringComparison.Ordinal);
        return current with { Name = newName, Manual = pin };
    }

    /// <summary>The form a name leaves a screen in: control characters gone, blanks blank, the
    /// form's own limit enforced.</summary>
    public static string Sanitize(string? raw, int maxLength = 64)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }

        var kept = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(raw, c => !char.IsControl(c))))
            .Trim();
        // Example: a 70-character name keeps its first 64 characters, then drops any spaces left
        // at the cut.
        return kept.Length <= maxLength ? kept : kept[..maxLength].TrimEnd();
    }
}

public readonly record struct NameState(string Name, bool Manual, string? LastSiteName);

public readonly record struct ReconcilePlan(string? TargetVariant, NameState Name);

public static class NotifierReconcile
{
    public static ReconcilePlan Plan(string currentVariant, NameState name, NotifierSettlement settlement)
    {
        string? variant = NotifierTiers.VariantForSettlementType(settlement.Type);
        // TargetVariant is null when the type has no variant or already matches the current one,
        // so null means no variant change.
        string? target = variant != null && !string.Equals(variant, currentVariant, StringComparison.Ordinal)
            ? variant
            : null;
        return new ReconcilePlan(target, NameSync.OnSiteName(name, settlement.Name));
    }
}
