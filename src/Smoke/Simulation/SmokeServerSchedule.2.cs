/*
 * Runs the server's smoke work in fixed 20 ms slices driven by variable frame times. Advance adds
 * the elapsed time to a pending balance, caps that balance at half a second and records the excess
 * as dropped. It then runs at most two slices, each calling physics, emission and replication in
 * that order with a 0.02 s step.
 */
using System;

namespace RealSmoke.Smoke.Simulation
{
    public sealed class SmokeServerSchedule
    {
        public const int SliceMilliseconds = 20;

        private const double SliceSeconds = SliceMilliseconds / 1000.0;
        private const double TimingToleranceSeconds = 0.0000001;
        private const double MaximumPendingSeconds = 0.5;
        private const int MaximumSlicesPerCallback = 2;
        private const float SliceElapsedSeconds = SliceMilliseconds / 1000.0f;

        public double PendingSeconds { get; private set; }
        public double DroppedSeconds { get; private set; }
        public int LastCatchUpSlices { get; private set; }
        public double LastDroppedSeconds { get; private set; }

        public void Advance(float elapsedSeconds, Action physics, Action<float> replication, Action<float> emission)
        {
            LastCatchUpSlices = 0;
            LastDroppedSeconds = 0;
            if (!float.IsFinite(elapsedSeconds) || elapsedSeconds <= 0)
            {
                return;
            }

            PendingSeconds += elapsedSeconds;
            if (PendingSeconds > MaximumPendingSeconds)
            {
                LastDroppedSeconds = PendingSeconds - MaximumPendingSeconds;
                DroppedSeconds += LastDroppedSeconds;
                PendingSeconds = MaximumPendingSeconds;
            }

            int appliedSlices = 0;
            // The tolerance lets a balance just under 20 ms, short only by rounding, still run a
            // slice. For example, 0.1 s pending runs two slices and leaves 0.06 s for later calls.
            // The counter then reads 3, which the Min below clamps, giving LastCatchUpSlices 1.
            while (PendingSeconds + TimingToleranceSeconds >= SliceSeconds && appliedSlices++ < MaximumSlicesPerCallback)
            {
                physics();
                emission(SliceElapsedSeconds);
                replication(SliceElapsedSeconds);
                PendingSeconds = Math.Max(0, PendingSeconds - SliceSeconds);
            }
            LastCatchUpSlices = Math.Max(0, Math.Min(appliedSlices, MaximumSlicesPerCallback) - 1);
        }
    }
}
