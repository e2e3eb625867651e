/*
 * Withholds privileges from locked players by patching the game's server classes. The two
 * postfixes run after the game's own checks and only turn a granted privilege or a non-empty list
 * into a refusal, never the reverse. A damage prefix makes frozen players take no damage. A prefix
 * on player identification disconnects a join that the server refuses before the game handles it.
 * Every patch looks up GmPassModSystem.Instance.Server at call time and leaves the game's
 * behaviour unchanged when there is none.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.Server;

namespace belvarex.GmPass;

/// <summary>
/// Enforcement by Harmony patch: while the server holds a player locked, the
/// privileges vanilla would give them are withheld, and a locked-out player's
/// join can be refused. All patches share one category, so load applies them
/// together and unload removes exactly these.
/// </summary>
[HarmonyPatch]
[HarmonyPatchCategory(Category)]
internal static class GmPassPatches
{
    internal const string Id = GmPassModSystem.ModId + ".gmpass";

    internal const string Category = "GmPass";

    /// <summary>Every real player is gated; the console never is.</summary>
    private static bool IsGateable(string? playerUid)
        => !(string.IsNullOrEmpty(playerUid) || string.Equals(playerUid, "console", StringComparison.Ordinal));

    private static GmPassServer? Gate => GmPassModSystem.Instance?.Server;

    [HarmonyPatch(typeof(ServerPlayerData), "HasPrivilege")]
    [HarmonyPostfix]
    internal static void HasPrivilegePostfix(ServerPlayerData __instance, ref bool __result)
    {
        // A privilege the game already denies stays denied, and returning early skips the lock
        // lookup on every such call.
        if (!__result)
        {
            return;
        }
        var gate = Gate;
        if (gate == null)
        {
            return;
        }
        if (!IsGateable(__instance.PlayerUID))
        {
            return;
        }
        if (!gate.IsLocked(__instance.PlayerUID))
        {
            return;
        }
        __result = false;
    }

    [HarmonyPatch(typeof(ServerPlayer), "get_Privileges")]
    [HarmonyPostfix]
    internal static void PrivilegesPostfix(ServerPlayer __instance, ref string[] __result)
    {
        // A null or empty list passes through as it is, because there is nothing to withhold.
        if (__result == null || __result.Length == 0)
        {
            return;
        }
        var gate = Gate;
        if (gate == null)
        {
            return;
        }
        if (!IsGateable(__instance.PlayerUID))
        {
            return;
        }
        if (!gate.IsLocked(__instance.PlayerUID))
        {
            return;
        }
        __result = Array.Empty<string>();
    }

    [HarmonyPatch(typeof(EntityPlayer), "ShouldReceiveDamage")]
    [HarmonyPrefix]
    internal static bool ShouldReceiveDamagePrefix(EntityPlayer __instance, ref bool __result)
    {
        var gate = Gate;
        if (gate == null)
        {
            return true;
        }
        if (!IsGateable(__instance.PlayerUID))
        {
            return true;
        }
        if (!gate.IsFrozen(__instance.PlayerUID))
        {
            return true;
        }
        // Returning false skips the game's own ShouldReceiveDamage, so the __result set here is
        // the answer the caller sees.
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(ServerMain), "HandlePlayerIdentification")]
    [HarmonyPrefix]
    internal static bool HandlePlayerIdentificationPrefix(ServerMain __instance, Packet_Client p, ConnectedClient client)
    {
        var gate = Gate;
        if (gate == null)
        {
            return true;
        }
        // Identification may be absent from the packet; a null UID counts as not gateable, and the
        // game handles the join as usual.
        var playerUid = p?.Identification?.PlayerUID;
        if (!IsGateable(playerUid))
        {
            return true;
        }
        if (!gate.TryRefuseJoin(playerUid, out var reason))
        {
            return true;
        }
        __instance.DisconnectPlayer(client, "[GmPass] " + reason, reason);
        return false;
    }

    internal static void Apply()
    {
        new Harmony(Id).PatchCategory(Category);
    }

    internal static void Unapply()
    {
        new Harmony(Id).UnpatchCategory(Category);
    }
}
