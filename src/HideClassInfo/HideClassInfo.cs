/*
 * Rewrites EntityPlayer.GetInfoText with a Harmony transpiler that makes every Lang.HasTranslation
 * check in it read false.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Vintagestory.GameContent;

namespace belvarex.HideClassInfo;

public class HideClassInfoModSystem : ModSystem
{
    public override void Start(ICoreAPI api)
    {
        var harmony = new Harmony(Mod.Info.ModID);
        harmony.Patch(AccessTools.Method(typeof(EntityPlayer), nameof(EntityPlayer.GetInfoText)),
            transpiler: new HarmonyMethod(AccessTools.Method(typeof(PatchEntityPlayerGetInfoTextNoCharacterClassLine), "Transpiler")));
    }
}

/// <summary>
/// Stops showing the player's character class line in GetInfoText while keeping the expression stack balanced.
/// Calls to Lang.HasTranslation are replaced with Pops of their operands plus a constant 0 (false).
/// </summary>
[HarmonyPatch(typeof(EntityPlayer), nameof(EntityPlayer.GetInfoText))]
public static class PatchEntityPlayerGetInfoTextNoCharacterClassLine
{
    /// <summary>
    /// Each call matched below is replaced in place. One Pop is emitted per parameter, plus one for
    /// an instance call, then a constant 0 is pushed, which leaves the stack depth the same as the
    /// call's bool result. For example, a static call with two parameters becomes pop, pop,
    /// ldc.i4.0.
    /// </summary>
    public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (CodeInstruction ins in instructions)
        {
            // Matches Call or Callvirt whose target is declared on Lang, is named HasTranslation
            // and returns bool. Overloads with any parameter count are covered because the pop
            // count is computed.
            if ((ins.opcode == System.Reflection.Emit.OpCodes.Call || ins.opcode == System.Reflection.Emit.OpCodes.Callvirt) &&
                ins.operand is System.Reflection.MethodInfo mi &&
                mi.DeclaringType == typeof(Lang) &&
                string.Equals(mi.Name, nameof(Lang.HasTranslation), StringComparison.Ordinal) &&
                mi.ReturnType == typeof(bool))
            {
                int pops = mi.GetParameters().Length + (mi.IsStatic ? 0 : 1);
                for (int i = 0; i < pops; i++)
                {
                    CodeInstruction pop = new CodeInstruction(System.Reflection.Emit.OpCodes.Pop);
                    // Labels from the call move to the first Pop, so branches that targeted the
                    // call land on the replacement sequence.
                    if (i == 0)
                        pop.labels.AddRange(ins.labels);
                    yield return pop;
                }
                CodeInstruction push0 = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldc_I4_0);
                // The call's exception-block markers are carried over onto the pushed constant.
                push0.blocks.AddRange(ins.blocks);
                yield return push0;
                continue;
            }

            // All other instructions are passed through unchanged and in order.
            yield return ins;
        }
    }
}
