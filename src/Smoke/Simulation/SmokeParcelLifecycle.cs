/*
 * Per-step bookkeeping for one parcel record. The step duration is cleaned, the highest reached
 * block height is raised to the current Y, and the same duration is added to the lifetime,
 * dissipation and spread accumulators.
 */
namespace RealSmoke.Smoke.Simulation;

using System;

/// <summary>
/// Advances a pooled parcel record through recurring lifecycle accounting.
/// </summary>
/// <remarks>
/// Reads and writes only the record exclusively owned by one physics task before resources are resolved.
/// </remarks>
public static class SmokeParcelLifecycle
{
    /// <summary>
    /// Advances per-parcel age and interval timers by one bounded physics step.
    /// </summary>
    /// <param name="store">The parcel store owning the pooled record.</param>
    /// <param name="denseIndex">The dense index pinned for the current slice.</param>
    /// <param name="deltaTime">The step duration in seconds.</param>
    /// <remarks>
    /// Starvation widens elapsed time through <paramref name="deltaTime"/>; finite representable values are retained.
    /// Non-finite input clears the affected advance and never decrements an already valid timer.
    /// </remarks>
    public static void Advance(SmokeParcelStore store, int denseIndex, float deltaTime)
    {
        var safeDeltaTime = SafeDeltaTime(deltaTime);
        store.GetPosition(denseIndex, out _, out var y, out _);
        store.HighestBlockHeightsReached[denseIndex] = HighestBlockHeight(store.HighestBlockHeightsReached[denseIndex], y);
        store.Lifetimes[denseIndex] += safeDeltaTime;
        store.DissipationTimes[denseIndex] += safeDeltaTime;
        store.SpreadTimes[denseIndex] += safeDeltaTime;
    }

    private static float SafeDeltaTime(float deltaTime)
    {
        // Zero, negative, NaN and infinite durations all add nothing, so the timers only grow.
        return float.IsFinite(deltaTime) && deltaTime > 0f ? deltaTime : 0f;
    }

    private static int HighestBlockHeight(int existingHeight, double positionY)
    {
        // Takes the maximum, then truncates: a stored 70 and a Y of 72.8 give 72. A non-finite Y
        // keeps the stored height.
        return double.IsFinite(positionY) ? (int)Math.Max(existingHeight, positionY) : existingHeight;
    }
}
