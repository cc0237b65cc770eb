using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Block reads from chunks prepared at most once per step. A position's block is
/// read from its chunk's data by a masked index instead of through the accessor's
/// own chunk lookup.
/// </summary>
public sealed class SmokeChunkReads
{
    private const int ChunkSize = 32;
    private const int ChunkMask = ChunkSize - 1;

    private readonly IBlockAccessor blockLookup;
    private readonly ChunkPreparation<IWorldChunk> preparation;

    public SmokeChunkReads(IWorldAccessor world)
    {
        blockLookup = world.BlockAccessor;
        // Chunk coordinates; the accessor answers null for an unloaded chunk.
        preparation = new ChunkPreparation<IWorldChunk>(
            (chunkX, chunkY, chunkZ) => world.BlockAccessor.GetChunk(chunkX, chunkY, chunkZ),
            UnpackForReading);
    }

    /// <summary>
    /// Clears the chunk memo, so the next read of each chunk prepares it afresh.
    /// </summary>
    public void BeginStep()
    {
        preparation.BeginStep();
    }

    /// <summary>
    /// The chunk containing the position, with its block data unpacked for reading.
    /// Null where no chunk is there.
    /// </summary>
    public IWorldChunk? PrepareChunkAt(int x, int y, int z)
    {
        return preparation.ChunkAt(x, y, z);
    }

    /// <summary>
    /// The block at position from an already-unpacked chunk. The chunk must contain
    /// position, which BlockIdAt masks rather than checks: a position outside it
    /// ids a wrong block.
    /// </summary>
    public Block GetBlock(IWorldChunk? preparedChunk, BlockPos position, int layer = 0)
    {
        return blockLookup.GetBlock(BlockIdAt(preparedChunk, position, layer));
    }

    internal static int BlockIdAt(IWorldChunk? preparedChunk, BlockPos position, int layer)
    {
        // Layout is y, then z, then x within the chunk; masking keeps only the low five bits, so a
        // position in another chunk still yields an index in range.
        int index = ((position.Y & ChunkMask) * ChunkSize + (position.Z & ChunkMask)) * ChunkSize
            + (position.X & ChunkMask);
        // A missing chunk or chunk data reads as block id 0.
        return preparedChunk?.Data?.GetBlockId(index, layer) ?? 0;
    }

    private static void UnpackForReading(IWorldChunk chunk)
    {
        chunk.Unpack_ReadOnly();
    }
}
