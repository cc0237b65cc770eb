using System;

namespace RealSmoke.Smoke.Simulation
{
    // Maps each pass onto an upkeep slice: the latest passes take the last
    // slices in order, and any surplus earlier passes share slice 0.
    public static class SmokeCacheUpkeepSlices
    {
        public static int SliceOfPass(int passCount, int pass, int sliceCount)
        {
            if (sliceCount < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(sliceCount));
            }
            if (pass < 0 || pass >= passCount)
            {
                throw new ArgumentOutOfRangeException(nameof(pass));
            }
            // Passes that would map below slice 0 all fall on slice 0.
            var firstSlice = Math.Max(0, passCount - sliceCount);
            // Example: 7 passes and 5 slices give firstSlice 2, so passes 0 to 2 map to slice 0
            // and passes 3 to 6 map to slices 1 to 4.
            return Math.Min(Math.Max(0, pass - firstSlice), sliceCount - 1);
        }
    }
}
