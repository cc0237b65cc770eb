using System;

namespace RealSmoke.Smoke.Simulation
{
    // Reuses one expensive block-space sample across its lifetime, then draws
    // a new sample at the position on the next read after the entry expires.
    //
    // Every entry is evicted at its cohort's visit, so the lifetime equals
    // the visit interval.
    public sealed class ResampledBlockCache<T>
    {
        private readonly Func<int, int, int, T> sampleBlock;
        private readonly BlockCohortCache<T> samples;

        public ResampledBlockCache(
            Func<int, int, int, T> sampleBlock,
            int lifetimeSteps,
            int phaseOffset = 0)
        {
            this.sampleBlock = sampleBlock ?? throw new ArgumentNullException(nameof(sampleBlock));
            // Returning false from the keep test evicts every entry at its first visit, so no
            // sample outlives one interval whether it was read or not.
            samples = new BlockCohortCache<T>(ResampledEveryLifetime, lifetimeSteps, phaseOffset: phaseOffset);
        }

        public int Hits { get; private set; }
        public int Misses { get; private set; }
        public int CachedBlockCount => samples.Count;

        public void BeginStep()
        {
            samples.BeginStep();
            // The counters reset every step, so they report only the reads since the last sweep.
            Hits = 0;
            Misses = 0;
        }

        public T Sample(int x, int y, int z)
        {
            if (samples.TryGet(x, y, z, out T? sample))
            {
                Hits++;
                return sample;
            }

            Misses++;
            sample = sampleBlock(x, y, z);
            samples.Add(x, y, z, sample);
            return sample;
        }

        private static bool ResampledEveryLifetime(int x, int y, int z, T sample)
        {
            return false;
        }
    }
}
