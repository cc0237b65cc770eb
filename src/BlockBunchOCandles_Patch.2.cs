/*
 * After the game's candle block runs its own particle tick, the same arguments are passed on to
 * the block's smoke wisps behavior, so candles add or refresh their wisp sighting each tick.
 */
namespace RealSmoke;

using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

/// <summary>
/// Forwards the candle block's particle tick to its smoke wisps behavior.
/// </summary>
[HarmonyPatch(typeof(Vintagestory.GameContent.BlockBunchOCandles), nameof(Vintagestory.GameContent.BlockBunchOCandles.OnAsyncClientParticleTick))]
public static class BlockBunchOCandles_Patch
{
    public static void Postfix(Vintagestory.GameContent.BlockBunchOCandles __instance, IAsyncParticleManager manager, BlockPos pos, float windAffectednessAtPos, float secondsTicking)
    {
        // Candle blocks that carry no smoke wisps behavior are skipped by the null-conditional
        // call.
        __instance.GetBehavior<BlockBehaviorSmokeWisps>()?.OnAsyncClientParticleTick(manager, pos, windAffectednessAtPos, secondsTicking);
    }
}
