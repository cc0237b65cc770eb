using System.Runtime.InteropServices;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// One chunk prepared at most once per step. A chunk is prepared again when the
/// chunk found at its coordinates is no longer the one prepared before.
/// </summary>
public sealed class ChunkPreparation<TChunk>
    where TChunk : class
{
    // Chunks are 32 blocks on a side.
    private const int ChunkSizeBits = 5;

    private readonly Func<int, int, int, TChunk?> chunkAt;
    private readonly Action<TChunk> prepare;

    /// <summary>
    /// Keyed by chunk coordinates, so one entry stands for a whole 32-block chunk.
    /// </summary>
    private readonly Dictionary<long, TChunk> preparedByChunkKey = [];

    public ChunkPreparation(Func<int, int, int, TChunk?> chunkAtChunkCoordinates, Action<TChunk> prepare)
    {
        this.chunkAt = chunkAtChunkCoordinates ?? throw new ArgumentNullException(nameof(chunkAtChunkCoordinates));
        this.prepare = prepare ?? throw new ArgumentNullException(nameof(prepare));
    }

    /// <summary>Forgets every prepared chunk so the next read prepares it afresh.</summary>
    public void BeginStep()
    {
        preparedByChunkKey.Clear();
    }

    /// <summary>
    /// The prepared chunk containing the block at (x, y, z), or null where no chunk
    /// is there. The chunk is looked up by its chunk coordinates.
    /// </summary>
    public TChunk? ChunkAt(int x, int y, int z)
    {
        // An arithmetic shift floors negative coordinates too: block -1 lies in chunk -1, not
        // chunk 0.
        int chunkX = x >> ChunkSizeBits;
        int chunkY = y >> ChunkSizeBits;
        int chunkZ = z >> ChunkSizeBits;
        // The chunk is fetched on every call, even when memoized, so an unloaded or replaced chunk
        // is noticed within the step.
        TChunk? chunk = chunkAt(chunkX, chunkY, chunkZ);
        if (chunk == null)
        {
            return null;
        }

        // The ref writes straight into the dictionary slot, so a chunk seen first is added and
        // prepared with one lookup.
        ref TChunk? prepared = ref CollectionsMarshal.GetValueRefOrAddDefault(
            preparedByChunkKey, BlockKey.Of(chunkX, chunkY, chunkZ), out _);
        // A chunk reloaded at the same coordinates is a different object and is prepared again,
        // even within one step.
        if (!ReferenceEquals(prepared, chunk))
        {
            prepare(chunk);
            prepared = chunk;
        }

        return chunk;
    }
}
