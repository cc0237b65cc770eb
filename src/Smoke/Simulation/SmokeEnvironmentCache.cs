using System;

namespace RealSmoke.Smoke.Simulation
{
    // One environment read per lifetime per block.
    //
    // Positions are floored to whole blocks, so every position inside a block
    // shares one sample until the block's entry is resampled.
    public sealed class SmokeEnvironmentCache
    {
        internal const int LifetimeSteps = 10;

        private readonly ResampledBlockCache<SmokeEnvironmentSample> samples;

        public SmokeEnvironmentCache(Func<int, int, int, SmokeEnvironmentSample> sampleBlock, int phaseOffset = 0)
        {
            samples = new ResampledBlockCache<SmokeEnvironmentSample>(
                sampleBlock,
                LifetimeSteps,
                phaseOffset);
        }

        public int Hits => samples.Hits;
        public int Misses => samples.Misses;
        public int CachedBlockCount => samples.CachedBlockCount;

        public void BeginStep()
        {
            samples.BeginStep();
        }

        public SmokeEnvironmentSample Sample(double x, double y, double z)
        {
            // Non-finite positions all share the block (0, 0, 0) sample rather than casting NaN to
            // an int.
            if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
                return samples.Sample(0, 0, 0);

            return samples.Sample(
                (int)Math.Floor(x),
                (int)Math.Floor(y),
                (int)Math.Floor(z));
        }
    }
}
