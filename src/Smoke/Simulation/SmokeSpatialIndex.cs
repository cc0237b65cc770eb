/*
 * Indexes smoke parcels in one-block buckets keyed by floored coordinates, with each bucket
 * holding its handles and their summed amount. Rebuild clears the table and reinserts every parcel
 * of the store; Add inserts one more handle at its current position. Query returns the handles
 * inside a region, either by probing every cell of its bounding box or by walking the occupied
 * buckets, whichever is smaller, and reports the work done. ForEachNearbyPairDueAt visits pairs of
 * parcels within a radius of at most one block, using only the buckets due at that step as
 * origins. Bucket objects are pooled and reused across rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// A uniform grid from one-block cells to parcel handles.
/// </summary>
/// <remarks>
/// Handles remain the exposed identity; the grid stores no VintageStory values.
/// </remarks>
public sealed class SmokeSpatialIndex
{
    /// <summary>
    /// A one-block edge makes bucket coordinates equal block coordinates, which AmountInCell relies
    /// on.
    /// </summary>
    private const double BucketEdge = 1;
    private readonly Dictionary<long, Bucket> buckets = new();
    private readonly List<Bucket> bucketPool = [];
    /// <summary>
    /// Pool entries below this count are in use; Clear resets only the count, so later rentals
    /// reuse the objects.
    /// </summary>
    private int rentedBucketCount;

    public void Rebuild(SmokeParcelStore store)
    {
        Clear();

        for (int index = 0; index < store.Count; index++)
        {
            // Dense indices run from 0 to Count - 1, so every stored parcel is inserted once.
            Insert(store, index, store.GetHandleAtDenseIndex(index));
        }
    }

    public void Clear()
    {
        buckets.Clear();
        rentedBucketCount = 0;
    }

    public void Add(SmokeParcelStore store, SmokeParcelHandle handle)
    {
        // A handle the store does not resolve is ignored.
        if (store.TryGetDenseIndex(handle, out int index))
        {
            Insert(store, index, handle);
        }
    }

    public float AmountInCell(int x, int y, int z)
    {
        // The result is the summed amount of the parcels inserted into that block since the last
        // clear; an empty block reads 0.
        return buckets.TryGetValue(BlockKey.Of(x, y, z), out Bucket? bucket)
            ? bucket.Amount
            : 0;
    }

    public void Query<TRegion>(
        SmokeParcelStore store,
        in TRegion region,
        List<SmokeParcelHandle> results,
        out SmokeSpatialQueryMetrics metrics)
        where TRegion : struct, ISmokeQueryRegion
    {
        // Results are replaced, not appended to.
        results.Clear();

        // Bounds become bucket coordinates by flooring, so a region from -7.5 to 8.5 in X spans
        // buckets -8 through 8.
        var minimum = GetBucketPosition(
            region.MinX,
            region.MinY,
            region.MinZ);
        var maximum = GetBucketPosition(
            region.MaxX,
            region.MaxY,
            region.MaxZ);
        long bucketProbes = 0;
        long parcelCandidates = 0;

        // When the region outweighs the population, walking the occupied buckets and
        // testing each position beats probing every cell of the box.
        if (CoordinateVolume(minimum, maximum) <= buckets.Count)
        {
            for (int x = minimum.X; x <= maximum.X; x++)
            {
                for (int y = minimum.Y; y <= maximum.Y; y++)
                {
                    for (int z = minimum.Z; z <= maximum.Z; z++)
                    {
                        // Every probed cell counts, occupied or not.
                        bucketProbes++;

                        if (!buckets.TryGetValue(BlockKey.Of(x, y, z), out Bucket? bucket))
                        {
                            continue;
                        }

                        AddRegionMatches(
                            store,
                            bucket.Parcels,
                            region,
                            results,
                            ref parcelCandidates);
                    }
                }
            }
        }
        else
        {
            foreach (Bucket bucket in buckets.Values)
            {
                bucketProbes++;

                // Buckets outside the bounding box are skipped; Contains then filters the parcels
                // in the buckets inside it.
                if (!bucket.Position.IsWithin(minimum, maximum))
                {
                    continue;
                }

                AddRegionMatches(
                    store,
                    bucket.Parcels,
                    region,
                    results,
                    ref parcelCandidates);
            }
        }

        // Probes count cells under the first strategy and buckets under the second.
        metrics = new SmokeSpatialQueryMetrics(
            bucketProbes,
            parcelCandidates,
            results.Count);
    }

    public void ForEachNearbyPairDueAt(
        SmokeParcelStore store,
        double radius,
        long stepIndex,
        Action<SmokeParcelHandle, SmokeParcelHandle> visitor)
    {
        // The radius may not exceed the bucket edge, so any two parcels within it lie in the same
        // bucket or in adjacent ones.
        if (radius < 0 || radius > BucketEdge)
        {
            throw new ArgumentOutOfRangeException(nameof(radius));
        }

        double radiusSquared = radius * radius;

        foreach (Bucket bucket in buckets.Values)
        {
            var position = bucket.Position;

            // Only due buckets act as origins, which spreads the pair work over
            // SmokeSlowWorkSchedule.SliceCount steps.
            if (!SmokeSlowWorkSchedule.IsDue(position.X, position.Y, position.Z, stepIndex))
            {
                continue;
            }

            VisitPairsWithinBucket(
                store,
                bucket.Parcels,
                radiusSquared,
                visitor);
            // Each pair of neighbouring buckets is checked from only one side, so two due
            // neighbours do not report the same pair twice.
            VisitPairsInNeighboringBuckets(
                store,
                position,
                bucket.Parcels,
                radiusSquared,
                visitor);
        }
    }

    private void Insert(
        SmokeParcelStore store,
        int denseIndex,
        SmokeParcelHandle handle)
    {
        store.GetPosition(denseIndex, out double x, out double y, out double z);
        var bucketPosition = GetBucketPosition(x, y, z);
        // Gets a reference to the dictionary slot, so a new bucket is added with a single hash
        // lookup.
        ref Bucket? bucket = ref CollectionsMarshal.GetValueRefOrAddDefault(
            buckets,
            bucketPosition.Key,
            out bool existed);

        if (!existed)
        {
            // A new key rents a pooled bucket and stores it through that reference.
            bucket = RentBucket(bucketPosition);
        }

        bucket!.Parcels.Add(handle);
        bucket.Amount += store.Amounts[denseIndex];
    }

    /// <summary>
    /// Reuses a previously rented bucket, clearing its members and amount.
    /// </summary>
    private Bucket RentBucket(BucketPosition position)
    {
        // The pool grows only when every pooled bucket is already in use.
        if (rentedBucketCount == bucketPool.Count)
        {
            bucketPool.Add(new Bucket());
        }

        Bucket bucket = bucketPool[rentedBucketCount++];
        bucket.Parcels.Clear();
        bucket.Amount = 0;
        bucket.Position = position;
        return bucket;
    }

    private static void AddRegionMatches<TRegion>(
        SmokeParcelStore store,
        List<SmokeParcelHandle> bucket,
        in TRegion region,
        List<SmokeParcelHandle> results,
        ref long parcelCandidates)
        where TRegion : struct, ISmokeQueryRegion
    {
        // Candidates count every handle in a bucket that is tested, before the exact test.
        parcelCandidates += bucket.Count;

        foreach (SmokeParcelHandle handle in bucket)
        {
            // Handles the store can no longer resolve are skipped.
            if (!store.TryGetPosition(
                    handle,
                    out double x,
                    out double y,
                    out double z))
            {
                continue;
            }

            if (region.Contains(x, y, z))
            {
                results.Add(handle);
            }
        }
    }

    private static double CoordinateVolume(
        BucketPosition minimum,
        BucketPosition maximum)
    {
        // Computed in double so a huge region cannot overflow int. Buckets -8..8, 60..68 and -8..8
        // give 17 × 9 × 17 = 2601, so cells are probed only when at least 2601 buckets are
        // occupied.
        return (maximum.X - (double)minimum.X + 1) *
               (maximum.Y - (double)minimum.Y + 1) *
               (maximum.Z - (double)minimum.Z + 1);
    }

    private void VisitPairsWithinBucket(
        SmokeParcelStore store,
        List<SmokeParcelHandle> bucket,
        double radiusSquared,
        Action<SmokeParcelHandle, SmokeParcelHandle> visitor)
    {
        // Each unordered pair inside the bucket is visited once, with the earlier-inserted handle
        // first.
        for (int firstIndex = 0; firstIndex < bucket.Count; firstIndex++)
        {
            for (int secondIndex = firstIndex + 1;
                 secondIndex < bucket.Count;
                 secondIndex++)
            {
                VisitPairIfNearby(
                    store,
                    bucket[firstIndex],
                    bucket[secondIndex],
                    radiusSquared,
                    visitor);
            }
        }
    }

    private void VisitPairsInNeighboringBuckets(
        SmokeParcelStore store,
        BucketPosition origin,
        List<SmokeParcelHandle> originBucket,
        double radiusSquared,
        Action<SmokeParcelHandle, SmokeParcelHandle> visitor)
    {
        // With the two skips this covers 13 of the 26 neighbours: all nine at x + 1, the three at
        // (x, y + 1), and the one at (x, y, z + 1). The other 13 are their mirror images, so each
        // adjacent bucket pair is handled by only one origin.
        for (int x = 0; x <= 1; x++)
        {
            for (int y = -1; y <= 1; y++)
            {
                for (int z = -1; z <= 1; z++)
                {
                    if (x == 0 && y < 0)
                    {
                        continue;
                    }

                    if (x == 0 && y == 0 && z <= 0)
                    {
                        continue;
                    }

                    long neighborKey = BlockKey.Of(
                        origin.X + x,
                        origin.Y + y,
                        origin.Z + z);

                    if (!buckets.TryGetValue(neighborKey, out Bucket? neighbor))
                    {
                        continue;
                    }

                    // The origin bucket's parcel is always passed first.
                    foreach (SmokeParcelHandle first in originBucket)
                    {
                        foreach (SmokeParcelHandle second in neighbor.Parcels)
                        {
                            VisitPairIfNearby(
                                store,
                                first,
                                second,
                                radiusSquared,
                                visitor);
                        }
                    }
                }
            }
        }
    }

    private static void VisitPairIfNearby(
        SmokeParcelStore store,
        SmokeParcelHandle first,
        SmokeParcelHandle second,
        double radiusSquared,
        Action<SmokeParcelHandle, SmokeParcelHandle> visitor)
    {
        // A pair is visited only when both handles still resolve; the distance test is inclusive.
        if (store.TryGetPosition(first, out double firstX, out double firstY, out double firstZ) &&
            store.TryGetPosition(second, out double secondX, out double secondY, out double secondZ) &&
            DistanceSquared(
                firstX,
                firstY,
                firstZ,
                secondX,
                secondY,
                secondZ) <= radiusSquared)
        {
            visitor(first, second);
        }
    }

    /// <summary>
    /// Floor rather than truncation, so -0.5 maps to bucket -1, not 0.
    /// </summary>
    private static BucketPosition GetBucketPosition(double x, double y, double z)
    {
        return new BucketPosition(
            (int)Math.Floor(x / BucketEdge),
            (int)Math.Floor(y / BucketEdge),
            (int)Math.Floor(z / BucketEdge));
    }

    private static double DistanceSquared(
        double firstX,
        double firstY,
        double firstZ,
        double secondX,
        double secondY,
        double secondZ)
    {
        double deltaX = firstX - secondX;
        double deltaY = firstY - secondY;
        double deltaZ = firstZ - secondZ;

        return deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ;
    }

    private sealed class Bucket
    {
        public BucketPosition Position;

        public float Amount;

        /// <summary>
        /// The list object is kept for the bucket's whole life and only cleared on rental.
        /// </summary>
        public readonly List<SmokeParcelHandle> Parcels = [];
    }

    private readonly struct BucketPosition
    {
        public int X { get; }
        public int Y { get; }
        public int Z { get; }
        /// <summary>
        /// Uses the same BlockKey as AmountInCell and the cell probes, so a bucket is found from
        /// integer block coordinates.
        /// </summary>
        public long Key => BlockKey.Of(X, Y, Z);

        public BucketPosition(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Inclusive at both ends, matching the &lt;= bounds of the cell loops in Query.
        /// </summary>
        public bool IsWithin(BucketPosition minimum, BucketPosition maximum)
        {
            return X >= minimum.X &&
                   X <= maximum.X &&
                   Y >= minimum.Y &&
                   Y <= maximum.Y &&
                   Z >= minimum.Z &&
                   Z <= maximum.Z;
        }
    }
}

/// <summary>
/// Reports the spatial work performed by one query, independent of its region type.
/// </summary>
public readonly struct SmokeSpatialQueryMetrics
{
    public SmokeSpatialQueryMetrics(
        long bucketProbes,
        long parcelCandidates,
        int results)
    {
        BucketProbes = bucketProbes;
        ParcelCandidates = parcelCandidates;
        Results = results;
    }

    public long BucketProbes { get; }
    public long ParcelCandidates { get; }
    public int Results { get; }
}
