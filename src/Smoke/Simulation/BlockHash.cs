namespace RealSmoke.Smoke.Simulation
{
    // A fixed, engine-independent hash of a block position. Anything that has to
    // agree across bakes and across runs — such as which cohort a cached entry
    // sweeps on — must be derivable from the position alone. String.GetHashCode
    // is salted per process, so it does not qualify.
    public static class BlockHash
    {
        // Large primes from Teschner et al.'s voxel hash, chosen to decorrelate the
        // axes.
        private const int PrimeX = 73856093;
        private const int PrimeY = 19349663;
        private const int PrimeZ = 83492791;

        public static uint Of(int x, int y, int z)
        {
            unchecked
            {
                // Wrapping multiplication is intended; the result depends only on the three
                // coordinates.
                return (uint)((x * PrimeX) ^ (y * PrimeY) ^ (z * PrimeZ));
            }
        }
    }
}
