/*
 * Advances one parcel's timers by the step and raises its recorded peak block height, reading and
 * writing the store's parallel arrays at one dense index. A non-finite or non-positive step adds
 * nothing, and a non-finite height leaves the peak unchanged.
 */
using System;

namespace RealSmoke.Smoke.Simulation;

public static class SmokeParcelLifecycle
{
    /// <summary>
    /// Timers and peak height for one parcel, addressed by dense index.
    /// </summary>
    public static void Advance(SmokeParcelStore store, int denseIndex, float deltaTime)
    {
        var safeDeltaTime = SafeDeltaTime(deltaTime);
        store.GetPosition(denseIndex, out _, out var positionY, out _);
        store.HighestBlockHeightsReached[denseIndex] = HighestBlockHeight(store.HighestBlockHeightsReached[denseIndex], positionY);
        store.Lifetimes[denseIndex] += safeDeltaTime;
        store.DissipationTimes[denseIndex] += safeDeltaTime;
        store.SpreadTimes[denseIndex] += safeDeltaTime;
    }

    private static float SafeDeltaTime(float deltaTime)
    {
        return float.IsFinite(deltaTime) && deltaTime > 0f ? deltaTime : 0f;
    }

    private static int HighestBlockHeight(int existingHeight, double positionY)
    {
        // The cast truncates toward zero, so a parcel at height 12.9 records 12.
        return !double.IsFinite(positionY) ? existingHeight : (int)Math.Max(existingHeight, positionY);
    }
}
