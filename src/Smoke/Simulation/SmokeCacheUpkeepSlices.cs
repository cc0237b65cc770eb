/*
 * Maps each pass of an upkeep cycle to the physics slice it runs in. Surplus early passes are
 * packed into slice 0, so the final passes spread one per slice.
 */
using System;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Spreads the passes of one full upkeep cycle over <c>sliceCount</c>
/// physics steps.
/// </summary>
/// <remarks>
/// The last <c>sliceCount</c> passes of the cycle get one slice each, and every
/// earlier pass shares the first slice.
/// </remarks>
public static class SmokeCacheUpkeepSlices
{
    /// <param name="passCount">The cycle's full pass count, at least 1.</param>
    /// <param name="pass">Which pass of that cycle, in <c>[0, passCount)</c>.</param>
    /// <param name="sliceCount">The full cycle's slice count, at least 1.</param>
    public static int SliceOfPass(int passCount, int pass, int sliceCount)
    {
        if (sliceCount < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(sliceCount));
        }

        // A pass count below 1 rejects every pass.
        if (pass < 0 || pass >= passCount)
        {
            throw new ArgumentOutOfRangeException(nameof(pass));
        }

        // With 8 passes over 3 slices there are 5 shared passes, so passes 0 to 5 run in slice 0,
        // pass 6 in slice 1 and pass 7 in slice 2. With no more passes than slices, pass p runs in
        // slice p and the later slices stay empty.
        int sharedPasses = Math.Max(0, passCount - sliceCount);

        return Math.Min(Math.Max(0, pass - sharedPasses), sliceCount - 1);
    }
}
