/*
 * Rewrites the IL of the kiln's client tick so that, at the first comparison against 9 that uses a
 * branch-if-not-equal, control always jumps to that branch's target and skips the code that ran
 * only on equality.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using Vintagestory.GameContent;

namespace RealSmoke
{
    [HarmonyPatch(typeof(BlockEntityBeeHiveKiln), "OnClientTick50ms")]
    public class BlockEntityBeeHiveKiln_Patch
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);
            for (int i = 0; i < codes.Count - 1; i++)
            {
                if (codes[i].opcode == OpCodes.Ldc_I4_S && codes[i].operand is sbyte && (sbyte)codes[i].operand == 9 &&
                    codes[i + 1].opcode == OpCodes.Bne_Un)
                {
                    object target = codes[i + 1].operand;
                    // The new Br sits on the equal path, so both outcomes reach the same label;
                    // with no match the IL is unchanged.
                    codes.Insert(i + 2, new CodeInstruction(OpCodes.Br, target));
                    break;
                }
            }

            return codes;
        }
    }
}
