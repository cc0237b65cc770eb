/*
 * Turns irregular elapsed time into whole fixed-length step callbacks, carrying any fraction of a
 * step to the next call and discarding backlog that exceeds the catch-up cap.
 */
using System;

namespace RealSmoke.Smoke.Simulation
{
    public sealed class FixedStepAccumulator
    {
        public FixedStepAccumulator(double stepSeconds, int maximumCatchUpSteps)
        {
            if (double.IsNaN(stepSeconds) || double.IsInfinity(stepSeconds) || stepSeconds <= 0)
                throw new ArgumentOutOfRangeException(nameof(stepSeconds));
            if (maximumCatchUpSteps <= 0)
                throw new ArgumentOutOfRangeException(nameof(maximumCatchUpSteps));

            StepSeconds = stepSeconds;
            MaximumCatchUpSteps = maximumCatchUpSteps;
        }

        public double StepSeconds { get; }
        public int MaximumCatchUpSteps { get; }
        /// <summary>
        /// After each accepted Advance this is below StepSeconds: leftover time, or zero after a
        /// drop.
        /// </summary>
        public double PendingSeconds { get; private set; }
        public double DroppedSeconds { get; private set; }

        /// <summary>
        /// Invalid elapsed time returns zero before the null check, so a null step then passes
        /// without throwing.
        /// </summary>
        public int Advance(double elapsedSeconds, Action<double> step)
        {
            if (double.IsNaN(elapsedSeconds) || double.IsInfinity(elapsedSeconds) || elapsedSeconds <= 0)
                return 0;
            if (step is null)
                throw new ArgumentNullException(nameof(step));

            PendingSeconds += elapsedSeconds;

            int steps = 0;
            while (PendingSeconds >= StepSeconds && steps < MaximumCatchUpSteps)
            {
                step(StepSeconds);
                PendingSeconds -= StepSeconds;
                steps++;
            }

            // A caller that falls catastrophically behind forfeits the simulation delay
            // rather than accumulating an unbounded burst or hiding the lost time forever.
            if (steps == MaximumCatchUpSteps && PendingSeconds >= StepSeconds)
            {
                // With 0.1 s steps and a cap of 3, elapsed 0.45 runs three steps and leaves 0.15,
                // which is dropped whole.
                DroppedSeconds += PendingSeconds;
                PendingSeconds = 0;
            }

            return steps;
        }
    }
}
