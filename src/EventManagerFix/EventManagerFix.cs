/*
 * Harmony transpiler for EventManager.TriggerGameTick. It swaps the first GetType call made
 * directly on the result of a method named Origin for SafeGetType, so a null value gives a type
 * instead of throwing.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using Vintagestory.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Common;

namespace belvarex.EventManagerFix;

public class EventManagerFixModSystem : ModSystem { public override void Start(ICoreAPI api) => new Harmony(Mod.Info.ModID).CreateClassProcessor(typeof(EventManagerFix)).Patch(); }

[HarmonyPatch(typeof(EventManager), nameof(EventManager.TriggerGameTick))]
public static class EventManagerFix
{
    /// <summary>
    /// A null instance yields this class's own type as a placeholder; the static call takes the
    /// same single stack value as GetType, which keeps the IL stack balanced.
    /// </summary>
    public static object? SafeGetType(object? instance)
    {
        if (instance is null)
        {
            return typeof(EventManagerFix);
        }
        return instance.GetType();
    }

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);

        // Ищем паттерн вызова GetType() через Origin
        string sourceMethod = "Origin";
        var getTypeMethod = AccessTools.Method(typeof(object), nameof(object.GetType));
        var safeGetTypeMethod = AccessTools.Method(typeof(EventManagerFix), nameof(SafeGetType));

        // Паттерн в IL коде: 
        // ldarg... (Origin)
        // callvirt instance class [mscorlib]System.Type [mscorlib]System.Object::GetType()
        bool patched = false;

        // Stops one short of the end because each match also inspects the next instruction.
        for (int i = 0; i < code.Count - 1; i++)
        {
            if (code[i].opcode == OpCodes.Callvirt && code[i].operand is System.Reflection.MethodInfo mi && mi.Name == sourceMethod)
            {
                if (code[i + 1].Calls(getTypeMethod))
                {
                    // Заменяем callvirt на call SafeGetType, который обработает null без вылета
                    code[i + 1] = new CodeInstruction(OpCodes.Call, safeGetTypeMethod);
                    patched = true;
                    break; // Заменяется только первое совпадение
                }
            }
        }

        // With no match the method body is returned unchanged, and only the console line reports
        // it.
        if (!patched)
        {
            System.Console.WriteLine("[EventManagerFix] Failed to apply transpiler patch: Target instructions not found.");
        }

        return code;
    }
}
