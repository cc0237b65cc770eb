/*
 * Rewrites the IL of the stone coffin's client tick so that, at the first constant 6 feeding a
 * branch-if-less-than, an unconditional branch to the same target follows it, so control goes
 * there whether or not the comparison holds.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace RealSmoke
{
    [HarmonyPatch(typeof(BlockEntityStoneCoffin), "onClientTick50ms")]
    public class BlockEntityStoneCoffin_Patch
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);

            // Find the loop count of 6.
            for (int i = 0; i < codes.Count - 1; i++)
            {
                if (codes[i].opcode == OpCodes.Ldc_I4_6 && // Looking for 6
                    codes[i + 1].opcode == OpCodes.Blt) // Followed by a branch instruction
                {
                    object target = codes[i + 1].operand;
                    // Only the first match is changed; if no such pair exists the IL is returned
                    // unchanged.
                    codes.Insert(i + 2, new CodeInstruction(OpCodes.Br, target));
                    break;
                }
            }

            return codes;
        }

    }
}
