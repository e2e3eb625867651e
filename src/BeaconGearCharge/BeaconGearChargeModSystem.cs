/*
 * Installs Harmony patches on a temporal gear interaction and, when the beacon mod's server type
 * is loaded, on its slot-claiming and re-placing methods. Start patches the gear method on both
 * sides. StartServerSide finds the server type by full name, checks the shape of TryTakeSlot
 * before patching it, then patches Replace, and it stops with an error log at the first missing
 * piece. All patches share one lazily created Harmony instance, which Dispose unpatches by id.
 */
using HarmonyLib;
using System;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace belvarex.BeaconGearCharge;

// Makes NullCompass beacon slots cost a temporal gear:
//   - ItemTemporalGear.OnHeldInteractStart gets a prefix on both sides.
//   - On the server, BeaconServer.TryTakeSlot gets a prefix and postfix, so claiming a beacon slot costs
//     one temporal gear.
//   - On the server, BeaconServer.Replace gets a prefix, so re-placing a beacon empties its spawn slots.
public class BeaconGearChargeModSystem : ModSystem
{
	private const string HarmonyId = "belvarex-beaconcharge";

	private Harmony? _harmony;

	public override void Start(ICoreAPI api)
	{
		// The type is looked up by full name; if it is missing, this side logs an error and
		// patches nothing here, while StartServerSide still runs on its own.
		Type? gear = AccessTools.TypeByName("Vintagestory.GameContent.ItemTemporalGear");
		MethodInfo? onHeldInteractStart = gear != null ? AccessTools.Method(gear, "OnHeldInteractStart") : null;
		if (onHeldInteractStart == null)
		{
			api.Logger.Error("[BeaconGearCharge] ItemTemporalGear.OnHeldInteractStart not found; the vanilla gear ritual still fires on beacon blocks.");
			return;
		}
		Harmony.Patch(
			onHeldInteractStart,
			prefix: new HarmonyMethod(typeof(Patch), nameof(Patch.Prefix_OnHeldInteractStart))
		);
	}

	public override void StartServerSide(ICoreServerAPI api)
	{
		Type? beaconServer = AccessTools.TypeByName("NullCompass.Server.BeaconServer");
		if (beaconServer == null)
		{
			// NullCompass is not installed; nothing to patch.
			return;
		}

		MethodInfo? tryTakeSlot = AccessTools.Method(
			beaconServer,
			"TryTakeSlot"
		);
		// The patch goes in only when the method takes exactly two parameters and the second
		// parameter's type has a SlotHolders field; otherwise slot claims are left unpatched.
		if (tryTakeSlot is null ||
			tryTakeSlot.GetParameters() is not { Length: 2 } takeParameters ||
			AccessTools.Field(takeParameters[1].ParameterType, "SlotHolders") == null)
		{
			api.Logger.Error(
				"[BeaconGearCharge] nullcompass changed shape; beacon slots stay free. " +
				"Expected BeaconServer.TryTakeSlot(IServerPlayer, record) with a SlotHolders field on the record."
			);
			return;
		}

		Harmony.Patch(
			tryTakeSlot,
			prefix: new HarmonyMethod(typeof(Patch), nameof(Patch.Prefix_TryTakeSlot)),
			postfix: new HarmonyMethod(typeof(Patch), nameof(Patch.Postfix_TryTakeSlot))
		);
		api.Logger.Notification(
			"[BeaconGearCharge] Claiming a beacon slot now costs one temporal gear."
		);

		MethodInfo? replace = AccessTools.Method(
			beaconServer,
			"Replace"
		);
		// A missing Replace leaves the TryTakeSlot patch in place.
		if (replace is null)
		{
			api.Logger.Error(
				"[BeaconGearCharge] BeaconServer.Replace not found; re-placing a lifted beacon still re-binds its old slot holders for free."
			);
			return;
		}

		Harmony.Patch(
			replace,
			prefix: new HarmonyMethod(typeof(Patch), nameof(Patch.Prefix_Replace))
		);
		api.Logger.Notification(
			"[BeaconGearCharge] Re-placing a beacon now empties its spawn slots."
		);
	}

	/// <summary>
	/// Created on the first Patch call and reused by every later one, so all patches carry the same
	/// id.
	/// </summary>
	private Harmony Harmony => _harmony ??= new(HarmonyId);

	public override void Dispose()
	{
		// If nothing was ever patched, _harmony is still null and there is nothing to undo.
		_harmony?.UnpatchAll(HarmonyId);
		_harmony = null;
	}
}
