/*
 * Harmony transpilers that rewrite two game block entities' client ticks so that one conditional
 * branch in each is always taken. Each one scans the IL for a constant load followed by a branch,
 * inserts an unconditional jump to the same label right after it, and stops at the first match.
 * Without a match, the method is returned unchanged.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using Vintagestory.GameContent;

namespace RealSmoke;

/// <summary>
/// In the bee hive kiln's client tick, the comparison against 9 is made to
/// always take its not-equal branch, so the block it guards never runs.
/// </summary>
[HarmonyPatch(typeof(BlockEntityBeeHiveKiln), "OnClientTick50ms")]
public class BlockEntityBeeHiveKiln_Patch
{
    public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        // Stops one short of the end so that code[i + 1] is valid.
        for (int i = 0; i < code.Count - 1; i++)
        {
            if (code[i].opcode != OpCodes.Ldc_I4_S) continue;
            if (code[i].operand is not sbyte sbyteOperand) continue;
            if (sbyteOperand != 9) continue;
            if (code[i + 1].opcode != OpCodes.Bne_Un) continue;
            var bneLabel = code[i + 1].operand;
            // The new Br runs only where Bne_Un did not jump, so both paths reach the label.
            code.Insert(i + 2, new CodeInstruction(OpCodes.Br, bneLabel));
            break;
        }
        return code;
    }
}

/// <summary>
/// In the stone coffin's client tick, the comparison against 6 is made to
/// always take its less-than branch, so the block it guards never runs.
/// </summary>
[HarmonyPatch(typeof(BlockEntityStoneCoffin))]
[HarmonyPatch("onClientTick50ms", MethodType.Normal)]
public class BlockEntityStoneCoffin_Patch
{
    public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        // Find the Ldc_I4_6 immediately followed by Blt and branch to the
        // Blt's target unconditionally.
        for (int i = 0; i < code.Count - 1; i++)
        {
            if (code[i].opcode != OpCodes.Ldc_I4_6) continue;
            if (code[i + 1].opcode != OpCodes.Blt) continue;
            var bltLabel = code[i + 1].operand;
            code.Insert(i + 2, new CodeInstruction(OpCodes.Br, bltLabel));
            break;
        }
        return code;
    }
}
