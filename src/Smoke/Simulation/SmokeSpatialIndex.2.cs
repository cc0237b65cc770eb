/*
 * Files smoke parcels into one-block cells so that range queries and pair searches look only at
 * nearby parcels. Rebuild and Add place handles into pooled buckets keyed by cell, and each bucket
 * also sums the parcel amounts read at insertion. Clear returns all buckets to the pool.
 * QueryRange gathers parcels within a horizontal radius and a vertical band around a point, and
 * ForEachNearbyPairDueAt hands close pairs to a visitor, spread over steps by cell. Positions are
 * read from the store at query time, but a parcel stays filed under the cell it had when inserted.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation
{
    /// <summary>
    /// Work counters for one QueryRange call: cells or buckets probed, handles examined, and
    /// matches found.
    /// </summary>
    public readonly struct SmokeSpatialQueryMetrics
    {
        public SmokeSpatialQueryMetrics(long bucketProbes, long parcelCandidates, int results)
        {
            BucketProbes = bucketProbes;
            ParcelCandidates = parcelCandidates;
            Results = results;
        }

        public long BucketProbes { get; }
        public long ParcelCandidates { get; }
        public int Results { get; }
    }

    public sealed class SmokeSpatialIndex
    {
        private const double BucketEdge = 1.0;
        private readonly Dictionary<long, Bucket> buckets = new();
        private readonly List<Bucket> bucketPool = new();
        /// <summary>
        /// Number of pooled buckets handed out since the last Clear. Pool entries at or beyond this
        /// index are free.
        /// </summary>
        private int rentedBucketCount;

        public void Rebuild(SmokeParcelStore store)
        {
            Clear();
            for (int i = 0; i < store.Count; i++)
            {
                Insert(store, i, store.GetHandleAtDenseIndex(i));
            }
        }

        public void Clear()
        {
            // The buckets stay in the pool and are rented again, so a rebuild
            // allocates nothing once the pool is warm.
            buckets.Clear();
            rentedBucketCount = 0;
        }

        /// <summary>
        /// Handles the store cannot resolve are skipped. The index has no single-parcel removal, so
        /// stale entries go only with Clear or Rebuild.
        /// </summary>
        public void Add(SmokeParcelStore store, SmokeParcelHandle handle)
        {
            if (store.TryGetDenseIndex(handle, out var denseIndex))
            {
                Insert(store, denseIndex, handle);
            }
        }

        // Total smoke amount filed in one block cell's bucket.
        public float AmountInCell(int x, int y, int z)
        {
            // The sum uses amounts read when each parcel was inserted, and is 0 for a cell with no
            // bucket.
            return buckets.TryGetValue(BlockKey.Of(x, y, z), out var bucket) ? bucket.Amount : 0f;
        }

        public void QueryRange(SmokeParcelStore store, Vec3d center, double horizontalRange, double verticalRange, List<SmokeParcelHandle> results)
        {
            QueryRange(store, center, horizontalRange, verticalRange, results, out _);
        }

        public void QueryRange(SmokeParcelStore store, Vec3d center, double horizontalRange, double verticalRange, List<SmokeParcelHandle> results, out SmokeSpatialQueryMetrics metrics)
        {
            if (horizontalRange < 0)
                throw new ArgumentOutOfRangeException(nameof(horizontalRange));
            if (verticalRange < 0)
                throw new ArgumentOutOfRangeException(nameof(verticalRange));

            results.Clear();
            double horizontalRangeSquared = horizontalRange * horizontalRange;
            // Finds the bucket box that covers the query. For example, centre (10.5, 5.5, 10.5)
            // with ranges 2 and 1 gives cells 8 to 12, 4 to 6 and 8 to 12, which is 75 cells.
            BucketPosition minimumBucket = GetBucketPosition(center.X - horizontalRange, center.Y - verticalRange, center.Z - horizontalRange);
            BucketPosition maximumBucket = GetBucketPosition(center.X + horizontalRange, center.Y + verticalRange, center.Z + horizontalRange);
            long bucketProbes = 0;
            long parcelCandidates = 0;
            // Probes each cell when the box has no more cells than there are occupied buckets;
            // otherwise scans the occupied buckets and keeps those inside the box. The volume is
            // computed in double so large ranges cannot overflow int.
            if (CoordinateVolume(minimumBucket, maximumBucket) <= buckets.Count)
            {
                for (int x = minimumBucket.X; x <= maximumBucket.X; x++)
                    for (int y = minimumBucket.Y; y <= maximumBucket.Y; y++)
                        for (int z = minimumBucket.Z; z <= maximumBucket.Z; z++)
                        {
                            bucketProbes++;
                            if (buckets.TryGetValue(BlockKey.Of(x, y, z), out var bucket))
                                AddRangeMatches(store, bucket.Parcels, center, horizontalRangeSquared, verticalRange, results, ref parcelCandidates);
                        }
            }
            else
            {
                foreach (var bucket in buckets.Values)
                {
                    bucketProbes++;
                    if (bucket.Position.IsWithin(minimumBucket, maximumBucket))
                        AddRangeMatches(store, bucket.Parcels, center, horizontalRangeSquared, verticalRange, results, ref parcelCandidates);
                }
            }
            metrics = new SmokeSpatialQueryMetrics(bucketProbes, parcelCandidates, results.Count);
        }

        public void ForEachNearbyPairDueAt(SmokeParcelStore store, double radius, long stepIndex, Action<SmokeParcelHandle, SmokeParcelHandle> visitor)
        {
            // A radius no larger than one cell means any close pair lies in the same cell or an
            // adjacent one.
            if (radius < 0 || radius > BucketEdge)
                throw new ArgumentOutOfRangeException(nameof(radius));

            double radiusSquared = radius * radius;
            foreach (var bucket in buckets.Values)
            {
                BucketPosition position = bucket.Position;
                // Only cells due on this step act as origins. Each cell is due once in any five
                // consecutive step indices, so while the buckets stay unchanged each candidate
                // pair is checked once over that span.
                if (!SmokeSlowWorkSchedule.IsDue(position.X, position.Y, position.Z, stepIndex))
                    continue;
                VisitPairsWithinBucket(store, bucket.Parcels, radiusSquared, visitor);
                VisitPairsInNeighboringBuckets(store, position, bucket.Parcels, radiusSquared, visitor);
            }
        }

        private void Insert(SmokeParcelStore store, int denseIndex, SmokeParcelHandle handle)
        {
            store.GetPosition(denseIndex, out double x, out double y, out double z);
            BucketPosition position = GetBucketPosition(x, y, z);
            // Gets a ref into the dictionary slot, so the bucket is found or added with one hash
            // lookup. The dictionary must not change before the slot is assigned.
            ref Bucket? bucket = ref System.Runtime.InteropServices.CollectionsMarshal.GetValueRefOrAddDefault(buckets, position.Key, out bool existed);
            if (!existed)
                bucket = RentBucket(position);
            bucket.Parcels.Add(handle);
            bucket.Amount += store.Amounts[denseIndex];
        }

        /// <summary>
        /// Reuses the next free pooled bucket, grows the pool only when all buckets are in use, and
        /// resets the bucket's contents.
        /// </summary>
        private Bucket RentBucket(BucketPosition position)
        {
            if (rentedBucketCount == bucketPool.Count)
                bucketPool.Add(new Bucket());
            var bucket = bucketPool[rentedBucketCount++];
            bucket.Parcels.Clear();
            bucket.Amount = 0;
            bucket.Position = position;
            return bucket;
        }

        private sealed class Bucket
        {
            public BucketPosition Position;
            public float Amount;
            public readonly List<SmokeParcelHandle> Parcels = new();
        }

        private static void AddRangeMatches(SmokeParcelStore store, List<SmokeParcelHandle> bucket, Vec3d center, double horizontalRangeSquared, double verticalRange, List<SmokeParcelHandle> results, ref long parcelCandidates)
        {
            // Counts every handle in the bucket, whether or not it matches.
            parcelCandidates += bucket.Count;
            foreach (var handle in bucket)
            {
                // Handles whose position the store no longer has are skipped.
                if (store.TryGetPosition(handle, out double x, out double y, out double z)
                    && HorizontalDistanceSquared(center.X, center.Z, x, z) <= horizontalRangeSquared
                    && Math.Abs(y - center.Y) <= verticalRange)
                    results.Add(handle);
            }
        }

        private static double CoordinateVolume(BucketPosition minimum, BucketPosition maximum)
            => ((double)maximum.X - minimum.X + 1) * ((double)maximum.Y - minimum.Y + 1) * ((double)maximum.Z - minimum.Z + 1);

        private void VisitPairsWithinBucket(SmokeParcelStore store, List<SmokeParcelHandle> bucket, double radiusSquared, Action<SmokeParcelHandle, SmokeParcelHandle> visitor)
        {
            for (int first = 0; first < bucket.Count; first++)
                for (int second = first + 1; second < bucket.Count; second++)
                    VisitPairIfNearby(store, bucket[first], bucket[second], radiusSquared, visitor);
        }

        /// <summary>
        /// Visits 13 of the 26 neighbour offsets: all with x = 1, plus those with x = 0 and either
        /// y = 1, or y = 0 and z = 1. The skipped offsets mirror these, so each pair of adjacent
        /// cells is compared from one side only.
        /// </summary>
        private void VisitPairsInNeighboringBuckets(SmokeParcelStore store, BucketPosition origin, List<SmokeParcelHandle> originBucket, double radiusSquared, Action<SmokeParcelHandle, SmokeParcelHandle> visitor)
        {
            for (int x = 0; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    for (int z = -1; z <= 1; z++)
                    {
                        if (x == 0 && (y < 0 || (y == 0 && z <= 0)))
                            continue;
                        long key = BlockKey.Of(origin.X + x, origin.Y + y, origin.Z + z);
                        if (!buckets.TryGetValue(key, out var neighbor))
                            continue;
                        foreach (var first in originBucket)
                            foreach (var second in neighbor.Parcels)
                                VisitPairIfNearby(store, first, second, radiusSquared, visitor);
                    }
        }

        /// <summary>
        /// Uses full 3D distance, and a pair exactly at the radius counts as close.
        /// </summary>
        private static void VisitPairIfNearby(SmokeParcelStore store, SmokeParcelHandle first, SmokeParcelHandle second, double radiusSquared, Action<SmokeParcelHandle, SmokeParcelHandle> visitor)
        {
            if (store.TryGetPosition(first, out double firstX, out double firstY, out double firstZ)
                && store.TryGetPosition(second, out double secondX, out double secondY, out double secondZ)
                && DistanceSquared(firstX, firstY, firstZ, secondX, secondY, secondZ) <= radiusSquared)
                visitor(first, second);
        }

        /// <summary>
        /// Floor places negative coordinates in the lower cell, so x = -0.2 falls in cell -1.
        /// </summary>
        private static BucketPosition GetBucketPosition(double x, double y, double z)
            => new((int)Math.Floor(x / BucketEdge), (int)Math.Floor(y / BucketEdge), (int)Math.Floor(z / BucketEdge));

        private readonly struct BucketPosition
        {
            public int X { get; }
            public int Y { get; }
            public int Z { get; }
            public long Key => BlockKey.Of(X, Y, Z);

            public BucketPosition(int x, int y, int z)
            {
                X = x;
                Y = y;
                Z = z;
            }

            public bool IsWithin(BucketPosition minimum, BucketPosition maximum)
                => X >= minimum.X && X <= maximum.X && Y >= minimum.Y && Y <= maximum.Y && Z >= minimum.Z && Z <= maximum.Z;
        }

        private static double DistanceSquared(double firstX, double firstY, double firstZ, double secondX, double secondY, double secondZ)
        {
            double dx = firstX - secondX;
            double dy = firstY - secondY;
            double dz = firstZ - secondZ;
            return dx * dx + dy * dy + dz * dz;
        }

        private static double HorizontalDistanceSquared(double firstX, double firstZ, double secondX, double secondZ)
        {
            double dx = firstX - secondX;
            double dz = firstZ - secondZ;
            return dx * dx + dz * dz;
        }
    }
}
