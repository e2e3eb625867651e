/*
 * Client-only patches to the Searchable mod, found by type name so nothing happens when that mod
 * is absent. A transpiler replaces every GetName call in four of its methods with
 * GetAnonymousName, so names show as "Someone". Two prefixes block slot interaction packets and
 * dialog clicks for any inventory but the hotbar. Each target method is patched only if found, and
 * Dispose removes every patch under this mod's id.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace belvarex.DownedSearchablePatch;

public class DownedSearchableModSystem : ModSystem
{
    private Harmony? _harmony;

    public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Client;

    public override void Start(ICoreAPI api)
    {
        // Both the namespaced and the bare name are tried; if neither resolves, no Harmony
        // instance is created and Dispose does nothing.
        var type = AccessTools.TypeByName("Searchable.SearchableModSystem")
                   ?? AccessTools.TypeByName("SearchableModSystem");
        if (type is null) return;

        _harmony = new Harmony(Mod.Info.ModID);

        var transpiler = new HarmonyMethod(
            AccessTools.Method(typeof(Patch), nameof(Patch.AnonymizeNamesTranspiler))
        );

        string[] methodsToPatch =
        {
            "BuildPlayerData",
            "OnSearchPlayerCommand",
            "OnSearchConsented",
            "OnSearchRejected"
        };

        foreach (var methodName in methodsToPatch)
        {
            MethodInfo method = AccessTools.Method(type, methodName);
            if (method != null)
            {
                _harmony.Patch(method, transpiler: transpiler);
            }
        }

        // Intercept inventory hotbar packet
        MethodInfo onSlotInteractPacketMethod = AccessTools.Method(type, "OnSlotInteractPacket");
        if (onSlotInteractPacketMethod != null)
        {
            _harmony.Patch(
                onSlotInteractPacketMethod,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(Patch), nameof(Patch.Prefix_OnSlotInteractPacket)))
            );
        }

        // Intercept inventory interaction in search dialog (allow hotbar only)
        var dialogType = AccessTools.TypeByName("Searchable.GuiDialogPlayerInventoryContents")
                         ?? AccessTools.TypeByName("GuiDialogPlayerInventoryContents");
        MethodInfo? clickMethod = dialogType != null ? AccessTools.Method(dialogType, "ClickHandler") : null;
        if (clickMethod != null)
        {
            _harmony.Patch(
                clickMethod,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(Patch), nameof(Patch.Prefix_ClickHandler)))
            );
        }
    }

    public override void Dispose()
    {
        _harmony?.UnpatchAll(Mod.Info.ModID);
        _harmony = null;
    }
}

public static class Patch
{
    /// <summary>
    /// Returning false makes Harmony skip the original handler, so a packet for any inventory type
    /// other than "hotbar" is ignored.
    /// </summary>
    public static bool Prefix_OnSlotInteractPacket(Searchable.SlotInteractPacket packet)
    {
        // Only allow inspecting hotbar
        if (packet.InventoryType != "hotbar")
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// For non-hotbar inventories the original is skipped, and the result is a delegate that
    /// refuses every slot.
    /// </summary>
    public static bool Prefix_ClickHandler(string invType, ref CanClickSlotDelegate __result)
    {
        if (invType != "hotbar")
        {
            __result = _ => false;
            return false;
        }

        return true;
    }

    public static IEnumerable<CodeInstruction> AnonymizeNamesTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo getAnonNameMethod = AccessTools.Method(typeof(Patch), nameof(GetAnonymousName));

        foreach (var instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call)
            {
                // Matches by name alone; it fits an instance GetName with no arguments, whose one
                // stack value, the entity, becomes the static call's argument.
                if (instruction.operand is MethodInfo mi && mi.Name == "GetName")
                {
                    // The entity on the stack is passed to GetAnonymousName instead of GetName.
                    yield return new CodeInstruction(OpCodes.Call, getAnonNameMethod);
                    continue;
                }
            }

            yield return instruction;
        }
    }

    /// <summary>
    /// The entity is ignored, and every name becomes the same fixed string.
    /// </summary>
    public static string GetAnonymousName(Entity entity)
    {
        return "Someone";
    }
}
