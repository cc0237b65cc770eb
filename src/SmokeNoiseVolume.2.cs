namespace RealSmoke;

using System;
using System.Threading.Tasks;

using Vintagestory.API.Common;
using Vintagestory.API.Util;

/// <summary>
/// Bakes the smoke's periodic gradient noise volume, sampled at texel centres.
/// </summary>
public static class SmokeNoiseVolume
{
    /// <summary>Noise cells per side of the volume — also its period in cells.</summary>
    public const int CellsPerSide = 16;

    /// <summary>Baked texels per cell along each side.</summary>
    public const int TexelsPerCell = 8;

    /// <summary>The scale applied to the interpolated noise.</summary>
    private const float NoiseAmplitude = 1.2f;

    /// <summary>The hash permutation's period.</summary>
    private const int HashPeriod = 289;

    /// <summary>The permutation polynomial's multiplier.</summary>
    private const int HashMultiplier = 34;

    /// <summary>The hash multiplier for the second gradient component.</summary>
    private const int SecondGradientSpread = 179;

    /// <summary>The hash multiplier for the third gradient component.</summary>
    private const int ThirdGradientSpread = 251;

    /// <summary>Samples are taken at texel centres.</summary>
    private const float TexelCenter = 0.5f;

    /// <summary>
    /// Bakes row-major texels, x fastest, periodic over <paramref name="cellsPerSide"/> cells with
    /// <paramref name="texelsPerCell"/> texels per cell along each side.
    /// </summary>
    public static float[] Bake(int cellsPerSide, int texelsPerCell)
    {
        // Both counts must be positive, or the volume would have no texels.
        if (cellsPerSide <= 0) throw new ArgumentOutOfRangeException(nameof(cellsPerSide), cellsPerSide, "a volume needs at least one noise cell");
        if (texelsPerCell <= 0) throw new ArgumentOutOfRangeException(nameof(texelsPerCell), texelsPerCell, "a noise cell needs at least one texel");
        int side = cellsPerSide * texelsPerCell;

        var texels = new float[side * side * side];

        // Each z-slice is written once and reads nothing shared.
        Parallel.For(0, side, z => {
            // Samples are taken at texel centres: texel 0 sits at 0.5 / 8 = 0.0625 cells.
            float baseZ = (z + TexelCenter) / texelsPerCell;

            for (int y = 0; y < side; y++)
            {
                float baseY = (y + TexelCenter) / texelsPerCell;

                for (int x = 0; x < side; x++)
                {
                    float baseX = (x + TexelCenter) / texelsPerCell;

                    texels[x + side * (y + side * z)] = Sample(baseX, baseY, baseZ, cellsPerSide);
                }
            }
        });

        return texels;
    }

    /// <summary>
    /// Samples the periodic noise at a position given in cells.
    /// </summary>
    public static float Sample(float x, float y, float z, int periodInCells)
    {
        // Floor rather than a cast, so a negative position such as −0.25 falls in cell −1 with a
        // fraction of 0.75.
        int cellX = (int)MathF.Floor(x), cellY = (int)MathF.Floor(y), cellZ = (int)MathF.Floor(z);
        float fromX = x - cellX, fromY = y - cellY, fromZ = z - cellZ;

        // Smoothed trilinear blend of the eight corner contributions, z first.
        float lowlow = Lerp(
            CornerContribution(cellX, cellY, cellZ, fromX, fromY, fromZ, periodInCells),
            CornerContribution(cellX, cellY, cellZ + 1, fromX, fromY, fromZ - 1, periodInCells),
            SmoothBlend(fromZ)),
        highlow = Lerp(
            CornerContribution(cellX + 1, cellY, cellZ, fromX - 1, fromY, fromZ, periodInCells),
            CornerContribution(cellX + 1, cellY, cellZ + 1, fromX - 1, fromY, fromZ - 1, periodInCells),
            SmoothBlend(fromZ)),
        lowHigh = Lerp(
            CornerContribution(cellX, cellY + 1, cellZ, fromX, fromY - 1, fromZ, periodInCells),
            CornerContribution(cellX, cellY + 1, cellZ + 1, fromX, fromY - 1, fromZ - 1, periodInCells),
            SmoothBlend(fromZ)),
        highHigh = Lerp(
            CornerContribution(cellX + 1, cellY + 1, cellZ, fromX - 1, fromY - 1, fromZ, periodInCells),
            CornerContribution(cellX + 1, cellY + 1, cellZ + 1, fromX - 1, fromY - 1, fromZ - 1, periodInCells),
            SmoothBlend(fromZ));

        float lowEnveloping = Lerp(lowlow, lowHigh, SmoothBlend(fromY)),
            highEnveloping = Lerp(highlow, highHigh, SmoothBlend(fromY));

        // The amplitude scales only the final value; the eight corner blends are left unscaled.
        return NoiseAmplitude * Lerp(lowEnveloping, highEnveloping, SmoothBlend(fromX));
    }

    /// <summary>
    /// One lattice corner's hashed gradient dotted with the offset from it. Lattice coordinates wrap into the period.
    /// </summary>
    private static float CornerContribution(
        int latticeX, int latticeY, int latticeZ,
        float fromX, float fromY, float fromZ, int periodInCells)
    {
        // Corners are wrapped before hashing, so cell 16 hashes like cell 0 and the volume tiles
        // seamlessly. Each Permute gives 0 to 288, and for non-negative input the sums stay small
        // enough to avoid int overflow.
        int spreadHash = Permute(Permute(Permute(
            Wrap(latticeX, periodInCells)) + Wrap(latticeY, periodInCells)) + Wrap(latticeZ, periodInCells));

        // The three components come from one hash times 1, 179 and 251, reduced modulo 289 to [−1,
        // 1): a hash of 0 gives −1 and 288 gives ≈ 0.993. SmoothBlend has zero slope at 0 and 1,
        // so cell edges show no crease.
        return GradientComponent(spreadHash) * fromX
            + GradientComponent(spreadHash * SecondGradientSpread) * fromY
            + GradientComponent(spreadHash * ThirdGradientSpread) * fromZ;
    }

    /// <summary>The permutation polynomial modulo <see cref="HashPeriod"/>.</summary>
    private static int Permute(int value) => (HashMultiplier * value + 1) * value % HashPeriod;

    /// <summary>Wraps a lattice coordinate into the period.</summary>
    private static int Wrap(int lattice, int periodInCells) => ((lattice % periodInCells) + periodInCells) % periodInCells;

    /// <summary>Maps a hash to a gradient component in [-1, 1).</summary>
    private static float GradientComponent(int spreadHash) => spreadHash % HashPeriod / (float)HashPeriod * 2 - 1;

    /// <summary>Smoothstep's blend curve.</summary>
    private static float SmoothBlend(float within) => within * within * (3 - 2 * within);

    /// <summary>Linear interpolation.</summary>
    private static float Lerp(float from, float to, float amount) => from + (to - from) * amount;
}
