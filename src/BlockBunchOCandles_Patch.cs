/*
 * Adds a postfix to the bunch-o-candles particle tick that passes the same arguments on to the
 * block's BlockBehaviorSmokeWisps, so that behaviour keeps its wisp source refreshed.
 */
using HarmonyLib;

using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RealSmoke;

/// <summary>
/// Forwards the bunch-o-candles block's own particle tick to its <see cref="BlockBehaviorSmokeWisps"/>.
/// </summary>
[HarmonyPatch(typeof(BlockBunchOCandles), "OnAsyncClientParticleTick")]
public static class BlockBunchOCandles_Patch
{
    /// <summary>
    /// The behaviour lookup returns null on blocks that lack it, and then the null-conditional call
    /// does nothing.
    /// </summary>
    public static void Postfix(BlockBunchOCandles __instance, IAsyncParticleManager manager, BlockPos pos, float windAffectednessAtPos, float secondsTicking)
    {
        __instance.GetBehavior<BlockBehaviorSmokeWisps>()?.OnAsyncClientParticleTick(manager, pos, windAffectednessAtPos, secondsTicking);
    }
}
