/*
 * Bakes a seamless 3D gradient-noise volume with one float per layer per texel. Bake walks every
 * texel centre in parallel by z slice and calls SampleLayer for each layer. SampleLayer blends the
 * eight lattice corners' gradient contributions with smoothstep weights. Each corner hashes its
 * period-wrapped lattice coordinates plus a per-layer salt through a small permutation, so corners
 * at the far edge equal those at zero and the volume tiles.
 */
using System;
using System.Threading.Tasks;

namespace RealSmoke;

/// <summary>
/// Layers of procedural gradient noise (~±1.2 amplitude), baked from integer hashes into a
/// volume that wraps at its edges, one float per layer per texel.
/// </summary>
public static class SmokeNoiseVolume
{
    /// <summary>Noise cells along each axis.</summary>
    public const int CellsPerSide = 16;

    /// <summary>Texels along each axis of one noise cell.</summary>
    public const int TexelsPerCell = 8;

    /// <summary>Float components per texel, one per noise layer.</summary>
    public static readonly int LayerCount = System.Enum.GetValues<SmokeNoiseLayer>().Length;

    /// <summary>
    /// The scale applied to each sample at the end of SampleLayer.
    /// </summary>
    private const float NoiseAmplitude = 1.2f;

    /// <summary>The permutation polynomial's modulus.</summary>
    private const int HashPeriod = 289;

    /// <summary>The permutation polynomial's multiplier.</summary>
    private const int HashMultiplier = 34;

    /// <summary>Spread primes for the cell gradient's two further components.</summary>
    private const int SecondGradientSpread = 179;
    private const int ThirdGradientSpread = 251;

    /// <summary>Per-layer offsets added to the lattice hash, so the layers differ.</summary>
    static readonly int[,] LayerHashSalts = { { 0, 0, 0 }, { 89, 157, 43 }, { 181, 67, 211 } };

    /// <summary>Texel centres sit half a texel in.</summary>
    private const float TexelCenter = 0.5f;

    /// <summary>
    /// Bakes the volume at the given resolution, <paramref name="cellsPerSide"/> × <paramref name="texelsPerCell"/>
    /// texels on a side.
    /// </summary>
    public static float[] Bake(int cellsPerSide, int texelsPerCell)
    {
        // Zero or negative sizes throw before anything is allocated.
        if (cellsPerSide <= 0) throw new ArgumentOutOfRangeException(nameof(cellsPerSide), cellsPerSide, "a volume needs at least one noise cell");
        if (texelsPerCell <= 0) throw new ArgumentOutOfRangeException(nameof(texelsPerCell), texelsPerCell, "a noise cell needs at least one texel");

        int edge = cellsPerSide * texelsPerCell;
        // Layers are interleaved per texel; 128³ texels with 3 layers would be about 6.3 million
        // floats.
        var texels = new float[edge * edge * edge * LayerCount];
        // Each z slice writes only its own range of the array, so the parallel iterations never
        // touch the same elements.
        Parallel.For(0, edge, z =>
        {
            // Samples sit at texel centres in cell units: texel 0 with 8 texels per cell samples
            // at 0.0625.
            float sampleZ = (z + TexelCenter) / texelsPerCell;
            for (int y = 0; y < edge; y++)
            {
                float sampleY = (y + TexelCenter) / texelsPerCell;
                for (int x = 0; x < edge; x++)
                {
                    float sampleX = (x + TexelCenter) / texelsPerCell;
                    // x varies fastest, then y, then z; texel (1,0,0) starts at index LayerCount.
                    int texel = (x + edge * (y + edge * z)) * LayerCount;
                    for (int layer = 0; layer < LayerCount; layer++)
                    {
                        texels[texel + layer] = SampleLayer(sampleX, sampleY, sampleZ, cellsPerSide, layer);
                    }
                }
            }
        });
        return texels;
    }

    /// <summary>
    /// Samples layer 0 at a position in units of noise cells, wrapping at the volume's period.
    /// </summary>
    public static float Sample(float x, float y, float z, int periodInCells)
        => SampleLayer(x, y, z, periodInCells, 0);

    /// <summary>One layer's value at a position in units of noise cells, wrapping at the volume's period.</summary>
    public static float SampleLayer(float x, float y, float z, int periodInCells, int layer)
    {
        // Any layer number is wrapped into range, so −1 maps to the last layer.
        int layerIndex = ((layer % LayerCount) + LayerCount) % LayerCount;

        // Floor keeps negative positions on the correct lattice cell: −0.25 lies in cell −1 with a
        // local offset of 0.75.
        int latticeX = (int)MathF.Floor(x), latticeY = (int)MathF.Floor(y), latticeZ = (int)MathF.Floor(z);
        float localX = x - latticeX, localY = y - latticeY, localZ = z - latticeZ;

        // Each corner's contribution is blended first along z, then along y and finally along x.
        float bottomFront = Lerp(
            CornerContribution(latticeX, latticeY, latticeZ, localX, localY, localZ, periodInCells, layerIndex),
            CornerContribution(latticeX, latticeY, latticeZ + 1, localX, localY, localZ - 1, periodInCells, layerIndex),
            SmoothBlend(localZ));
        float bottomBack = Lerp(
            CornerContribution(latticeX + 1, latticeY, latticeZ, localX - 1, localY, localZ, periodInCells, layerIndex),
            CornerContribution(latticeX + 1, latticeY, latticeZ + 1, localX - 1, localY, localZ - 1, periodInCells, layerIndex),
            SmoothBlend(localZ));
        float topFront = Lerp(
            CornerContribution(latticeX, latticeY + 1, latticeZ, localX, localY - 1, localZ, periodInCells, layerIndex),
            CornerContribution(latticeX, latticeY + 1, latticeZ + 1, localX, localY - 1, localZ - 1, periodInCells, layerIndex),
            SmoothBlend(localZ));
        float topBack = Lerp(
            CornerContribution(latticeX + 1, latticeY + 1, latticeZ, localX - 1, localY - 1, localZ, periodInCells, layerIndex),
            CornerContribution(latticeX + 1, latticeY + 1, latticeZ + 1, localX - 1, localY - 1, localZ - 1, periodInCells, layerIndex),
            SmoothBlend(localZ));

        float front = Lerp(bottomFront, topFront, SmoothBlend(localY));
        float back = Lerp(bottomBack, topBack, SmoothBlend(localY));
        return NoiseAmplitude * Lerp(front, back, SmoothBlend(localX));
    }

    private static float CornerContribution(int latticeX, int latticeY, int latticeZ, float fromX, float fromY, float fromZ, int periodInCells, int layerIndex)
    {
        // Each lattice coordinate is wrapped before hashing, so with period 16, lattice 16 hashes
        // the same as 0 and the volume repeats.
        int hash = Permute(Permute(Permute(
            Wrap(latticeX, periodInCells) + LayerHashSalts[layerIndex, 0]) +
            Wrap(latticeY, periodInCells) + LayerHashSalts[layerIndex, 1]) +
            Wrap(latticeZ, periodInCells) + LayerHashSalts[layerIndex, 2]);
        // Dot product of the corner's gradient and the offset from the corner; the inputs are
        // non-negative and small, so the products here stay far from int overflow.
        return GradientComponent(hash) * fromX + GradientComponent(hash * SecondGradientSpread) * fromY + GradientComponent(hash * ThirdGradientSpread) * fromZ;
    }

    /// <summary>The noise generator's own modular permutation, x -> (34x + 1)·x mod 289.</summary>
    private static int Permute(int value) => (HashMultiplier * value + 1) * value % HashPeriod;

    /// <summary>
    /// Wraps negatives too: −1 with period 16 gives 15.
    /// </summary>
    private static int Wrap(int lattice, int periodInCells) => (lattice % periodInCells + periodInCells) % periodInCells;

    /// <summary>Maps a hash to a gradient component in [−1, 1).</summary>
    private static float GradientComponent(int spreadHash) => ((float)(spreadHash % HashPeriod) / HashPeriod) * 2f - 1f;

    /// <summary>Smoothstep fade between lattice corners.</summary>
    private static float SmoothBlend(float within) => within * within * (3f - 2f * within);

    private static float Lerp(float from, float to, float amount) => from + (to - from) * amount;
}
