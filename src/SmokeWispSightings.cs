using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace RealSmoke;

/// <summary>
/// Fires seen recently. Sightings may be added and refreshed from other threads; the render
/// thread takes them in on <see cref="Update"/> and forgets each once it has gone unrefreshed for
/// <see cref="ForgottenAfterMilliseconds"/> or another sighting has replaced it at its position.
/// </summary>
public sealed class SmokeWispSightings
{
    public const long ForgottenAfterMilliseconds = 1500;
    /// <summary>
    /// 26 bits for x and z and 12 for y fill 64 bits; coordinates outside these widths wrap and can
    /// share a key.
    /// </summary>
    private const int CoordinateBits = 26;
    private const int HeightBits = 12;
    private const long CoordinateMask = (1L << CoordinateBits) - 1;
    private const long HeightMask = (1L << HeightBits) - 1;

    private readonly ConcurrentDictionary<long, Sighting> sightingByKey = new();
    private readonly ConcurrentQueue<Sighting> newSightings = new();
    private readonly List<Sighting> visible = new();

    public int VisibleCount => visible.Count;

    public static long KeyFor(int x, int y, int z)
    {
        return (x & CoordinateMask) << (CoordinateBits + HeightBits)
             | (y & HeightMask) << CoordinateBits
             | z & CoordinateMask;
    }

    public SmokeWispSource VisibleAt(int index) => visible[index].Source;

    /// <returns>False when there is no live sighting of this block at the key, so the caller has
    /// to add one.</returns>
    public bool Refresh(long key, int blockId, long nowMilliseconds)
    {
        if (!sightingByKey.TryGetValue(key, out Sighting? sighting)
            || sighting.BlockId != blockId || sighting.IsRetired) return false;
        // Written atomically because the render thread reads it in Update.
        Volatile.Write(ref sighting.LastSeenMilliseconds, nowMilliseconds);
        return true;
    }

    public void Add(long key, int blockId, long nowMilliseconds, SmokeWispSource source)
    {
        var sighting = new Sighting(key, blockId, nowMilliseconds, source);
        // The replaced sighting stays in the visible list until Update sees the retired flag and
        // drops it.
        if (sightingByKey.TryGetValue(key, out Sighting? previous)) previous.IsRetired = true;
        // Overwritten after retiring the old one, so the key always points at the newest sighting.
        sightingByKey[key] = sighting;
        newSightings.Enqueue(sighting);
    }

    public void Update(long nowMilliseconds)
    {
        while (newSightings.TryDequeue(out Sighting? added)) {
            visible.Add(added);
        }
        // Walked backwards because removal swaps the last entry into the hole; order is not kept.
        for (int i = visible.Count - 1; i >= 0; i--) {
            Sighting sighting = visible[i];
            bool forgotten = nowMilliseconds - Volatile.Read(ref sighting.LastSeenMilliseconds)
                > ForgottenAfterMilliseconds;
            if (sighting.IsRetired || forgotten) {
                // Removed only if the key still maps to this sighting, so a newer one added under
                // the key survives.
                sightingByKey.TryRemove(new KeyValuePair<long, Sighting>(sighting.Key, sighting));
                visible[i] = visible[visible.Count - 1];
                visible.RemoveAt(visible.Count - 1);
            }
        }
    }

    private sealed class Sighting
    {
        public readonly long Key;
        public readonly int BlockId;
        public readonly SmokeWispSource Source;
        public long LastSeenMilliseconds;
        public volatile bool IsRetired;

        public Sighting(long key, int blockId, long lastSeenMilliseconds, SmokeWispSource source)
        {
            Key = key;
            BlockId = blockId;
            LastSeenMilliseconds = lastSeenMilliseconds;
            Source = source;
        }
    }
}
