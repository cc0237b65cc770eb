namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Inclusive block-coordinate bounds used by the smoke simulation.
/// </summary>
/// <param name="MinX">Inclusive lower X bound.</param>
/// <param name="MinY">Inclusive lower Y bound.</param>
/// <param name="MinZ">Inclusive lower Z bound.</param>
/// <param name="MaxX">Inclusive upper X bound.</param>
/// <param name="MaxY">Inclusive upper Y bound.</param>
/// <param name="MaxZ">Inclusive upper Z bound.</param>
public readonly record struct BlockBox(int MinX, int MinY, int MinZ, int MaxX, int MaxY, int MaxZ)
{
    private const int ChunkSize = 32;

    /// <summary>Box containing one block position.</summary>
    /// <param name="x">Block X.</param>
    /// <param name="y">Block Y.</param>
    /// <param name="z">Block Z.</param>
    /// <returns>Degenerate box at the supplied position.</returns>
    public static BlockBox OfBlock(int x, int y, int z) => new(x, y, z, x, y, z);

    /// <summary>Box covering an engine chunk declared by integer chunk coordinates.</summary>
    /// <param name="chunkX">Chunk X coordinate.</param>
    /// <param name="chunkY">Chunk Y coordinate.</param>
    /// <param name="chunkZ">Chunk Z coordinate.</param>
    /// <returns>Box covering the entire chunk volume.</returns>
    public static BlockBox OfChunk(int chunkX, int chunkY, int chunkZ)
    {
        // Chunk coordinates multiply by 32, e.g. chunk X of -1 covers blocks -32 to -1.
        int min = chunkX * ChunkSize;
        int max = min + ChunkSize - 1;
        int minY = chunkY * ChunkSize;
        int maxY = minY + ChunkSize - 1;

        // Each axis spans exactly 32 blocks, from chunk times 32 to that plus 31.
        return new BlockBox(min, minY, chunkZ * ChunkSize, max, maxY, chunkZ * ChunkSize + ChunkSize - 1);
    }

    /// <summary>Box covering a vertical column of chunks.</summary>
    /// <param name="chunkX">Chunk X coordinate of the column.</param>
    /// <param name="chunkZ">Chunk Z coordinate of the column.</param>
    /// <returns>Box spanning all Y values in the selected chunk column footprint.</returns>
    public static BlockBox OfChunkColumn(int chunkX, int chunkZ) => new(
        chunkX * ChunkSize, int.MinValue,
        chunkZ * ChunkSize,
        chunkX * ChunkSize + ChunkSize - 1, int.MaxValue,
        chunkZ * ChunkSize + ChunkSize - 1);

    /// <summary>Whether this box describes one block.</summary>
    public bool IsSingleBlock => MinX == MaxX && MinY == MaxY && MinZ == MaxZ;

    /// <summary>Number of block positions contained by this box.</summary>
    public long Volume => ((long)MaxX - MinX + 1) * ((long)MaxY - MinY + 1) * ((long)MaxZ - MinZ + 1);

    /// <summary>Returns a box expanded horizontally and vertically.</summary>
    /// <param name="horizontalMargin">Blocks removed from the X and Z lower bounds and added to the upper bounds.</param>
    /// <param name="verticalMargin">Blocks removed from the Y lower bound and added to the upper bound.</param>
    /// <returns>A larger box containing the original block footprint.</returns>
    public BlockBox Grown(int horizontalMargin, int verticalMargin) => new(
        MinX - horizontalMargin, MinY - verticalMargin, MinZ - horizontalMargin,
        MaxX + horizontalMargin, MaxY + verticalMargin, MaxZ + horizontalMargin);

    /// <summary>Whether a block is inside this box grown by block-integer margins.</summary>
    /// <param name="x">Block X to test.</param>
    /// <param name="y">Block Y to test.</param>
    /// <param name="z">Block Z to test.</param>
    /// <param name="horizontalMargin">Blocks outside X and Z extents included by the test.</param>
    /// <param name="verticalMargin">Blocks outside Y extents included by the test.</param>
    /// <returns><see langword="true"/> when the block is on or inside the grown bounds.</returns>
    public bool IsNear(int x, int y, int z, int horizontalMargin, int verticalMargin)
    {
        // Widen to long before applying the margin so int.MinValue/int.MaxValue
        // bounds cannot overflow.
        static bool IsWithin(int value, int min, int max, int margin) =>
            value >= (long)min - margin && value <= (long)max + margin;

        // The horizontal margin widens X and Z alike, while Y takes its own margin.
        return IsWithin(x, MinX, MaxX, horizontalMargin) &&
            IsWithin(y, MinY, MaxY, verticalMargin) &&
            IsWithin(z, MinZ, MaxZ, horizontalMargin);
    }
}
