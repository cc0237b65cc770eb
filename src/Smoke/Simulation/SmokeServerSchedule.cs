/*
 * Accumulates server frame time and, for each whole 20 ms slice, runs physics, emission and
 * replication in that order. Both the slices per call and the pending backlog are capped, and the
 * properties report what the last call did and the total time dropped.
 */
using System;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Converts irregular server frame time into fixed authority slices.
/// </summary>
/// <remarks>
/// <para>
/// Physics, emission, and replication always see one 20 ms slice, and at most two
/// slices run per callback; the rest of the time stays pending. Pending time above
/// 25 slices becomes explicit drop metrics instead of hidden future catch-up work.
/// </para>
/// <para>
/// A non-finite or non-positive delta never advances the clock.</para>
/// </remarks>
public sealed class SmokeServerSchedule
{
    public const int SliceMilliseconds = 20;
    private const double SliceSeconds = SliceMilliseconds / 1000.0;
    /// <summary>
    /// Lets a slice run when float accumulation leaves the pending time a hair under 20 ms.
    /// </summary>
    private const double TimingToleranceSeconds = 0.0000001;
    private const double MaximumPendingSeconds = SliceSeconds * 25;
    private const int MaximumSlicesPerCallback = 2;

    /// <summary>The slice length handed to emission and replication.</summary>
    private const float SliceElapsedSeconds = SliceMilliseconds / 1000.0f;

    private double pendingSeconds;

    public double DroppedSeconds { get; private set; }
    public int LastCatchUpSlices { get; private set; }
    public double LastDroppedSeconds { get; private set; }
    public double PendingSeconds => pendingSeconds;

    public void Advance(
        float elapsedSeconds,
        Action physics,
        Action<float> replication,
        Action<float> emission)
    {
        // Reset first, so a rejected delta reports no work.
        LastCatchUpSlices = 0;
        LastDroppedSeconds = 0;

        if (!float.IsFinite(elapsedSeconds) || elapsedSeconds <= 0)
        {
            return;
        }

        pendingSeconds += elapsedSeconds;

        // 0.45 s pending plus a 0.15 s delta gives 0.6 s, so 0.1 s is dropped and 0.5 s is kept.
        if (pendingSeconds > MaximumPendingSeconds)
        {
            LastDroppedSeconds = pendingSeconds - MaximumPendingSeconds;
            DroppedSeconds += LastDroppedSeconds;
            pendingSeconds = MaximumPendingSeconds;
        }

        int slicesThisCallback = 0;
        // The counter is bumped inside the condition, so it can end at 3 after two slices;
        // LastCatchUpSlices clamps it back.
        while (pendingSeconds + TimingToleranceSeconds >= SliceSeconds &&
               slicesThisCallback++ < MaximumSlicesPerCallback)
        {
            physics();
            emission(SliceElapsedSeconds);
            replication(SliceElapsedSeconds);
            // Math.Max absorbs the small negative remainder that the tolerance allows.
            pendingSeconds = Math.Max(0, pendingSeconds - SliceSeconds);
        }

        // This is the slices run minus one: 0 for zero or one slice, 1 for two. A 0.05 s delta
        // from empty runs two slices, leaves 0.01 s pending and reports 1.
        LastCatchUpSlices = Math.Max(0, Math.Min(slicesThisCallback, MaximumSlicesPerCallback) - 1);
    }
}
