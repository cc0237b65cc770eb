/*
 * Keeps the authoritative set of live smoke parcels and answers every spatial question about them
 * for physics, merging, rendering and upkeep. Each mutation goes through the store and records the
 * handle as created or relocated since the last index rebuild. Queries therefore combine the
 * rebuilt spatial index, a side index of new parcels and a full scan of moved ones. A caller
 * drives a step with AdvanceSlice, ProcessInteractions, and CompleteStep or RebuildIndex; the last
 * two flush maintenance, which rebuilds the index and empties both side collections. Shared query
 * buffers and the interacting-simulator fields mean calls must not overlap.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation
{
    /// <summary>
    /// Owns live parcel references, the next handle identity, the shared spatial index, and
    /// whether that index needs to catch up. Holders — rendering, upkeep, diagnostics —
    /// keep handles and ask here.
    /// </summary>
    public sealed class SmokeParcelAuthority
    {
        private readonly SmokeParcelCommands commands;
        private readonly SmokeParcelStore store;
        /// <summary>
        /// The visitor and reader delegates are built once in the constructor, so the per-step
        /// visits and queries allocate no delegates.
        /// </summary>
        private readonly Action<SmokeParcelHandle, SmokeParcelHandle> interactionVisitor;
        private readonly Predicate<SmokeParcelHandle> wasRelocated;
        /// <summary>
        /// Every mutation sets this flag. FlushMaintenance rebuilds the index only while it is
        /// true, and then clears it.
        /// </summary>
        private bool maintenancePending;
        /// <summary>
        /// The obstruction and trapping callbacks read these, and ProcessInteractions sets them
        /// before any pair is visited.
        /// </summary>
        private SmokeParcelSimulator interactingSimulator;
        private long interactingStepIndex;
        private readonly Func<SmokeParcelState, SmokeParcelState, bool> isPairObstructed;
        private readonly Func<SmokeParcelState, bool> isParcelTrapped;
        /// <summary>
        /// Points at the ring slot for the current step, which ProcessInteractions chooses.
        /// </summary>
        private HashSet<SmokeParcelHandle> interactedThisStep;
        private readonly SmokeSpatialIndex spatialIndex = new();
        /// <summary>
        /// GetAmount and TryFindNearest share this result buffer, so neither is reentrant.
        /// </summary>
        private readonly List<SmokeParcelHandle> queryResults = new();
        private readonly SmokeParcelCommandBuffer commandBuffer = new();
        /// <summary>Parcels interacted in each recent physics step, ring-buffered.</summary>
        private readonly HashSet<SmokeParcelHandle>[] interactedParcelsBySlice = new HashSet<SmokeParcelHandle>[5];

        /// <summary>Parcels created since the index was last rebuilt.</summary>
        private readonly SmokeSpatialIndex createdSinceRebuild = new();
        /// <summary>
        /// Scratch list for the side-index query, whose hits are appended to the caller's results.
        /// </summary>
        private readonly List<SmokeParcelHandle> createdQueryResults = new();

        /// <summary>Parcels relocated since the last rebuild: small, fully scanned
        /// by queries so nothing waits on the next rebuild.</summary>
        private readonly HashSet<SmokeParcelHandle> relocatedSinceRebuild = new();

        public SmokeParcelAuthority(int capacity)
        {
            store = new SmokeParcelStore(capacity);
            commands = new SmokeParcelCommands(store);
            for (int groupIndex = 0; groupIndex < interactedParcelsBySlice.Length; groupIndex++)
            {
                interactedParcelsBySlice[groupIndex] = new HashSet<SmokeParcelHandle>();
            }
            interactionVisitor = Interact;
            wasRelocated = relocatedSinceRebuild.Contains;
            // The lambdas read the simulator and step stored by ProcessInteractions, so their
            // answers belong to that call.
            isPairObstructed = (first, second) => interactingSimulator.IsObstructed(first, second);
            isParcelTrapped = state => interactingSimulator.IsTrapped(state, interactingStepIndex);
        }

        public int Count => store.Count;
        public int CapacityLimit => store.CapacityLimit;
        public void SetCapacityLimit(int capacity)
        {
            // A positive return from the store forces the next flush to rebuild the index.
            if (store.SetCapacityLimit(capacity) > 0) maintenancePending = true;
        }
        public int MaintenancePassCount { get; private set; }

        public bool TryCreate(SmokeParcelState state, out SmokeParcelHandle parcel)
        {
            // The handle starts as Invalid, so a caller sees Invalid on any failure.
            parcel = SmokeParcelHandle.Invalid;
            if (!store.TryCreate(state, out parcel)) return false;
            maintenancePending = true;
            // New parcels enter a small side index, so queries find them before the main index is
            // rebuilt.
            createdSinceRebuild.Add(store, parcel);
            return true;
        }

        public bool TryRemove(SmokeParcelHandle parcel)
        {
            if (!store.Remove(parcel)) return false;
            maintenancePending = true;
            // Dropping the handle from the relocated set keeps AddRelocatedIn from scanning it.
            relocatedSinceRebuild.Remove(parcel);
            return true;
        }

        /// <summary>Removes every smoke parcel through the ordinary removal path.</summary>
        public int Clear()
        {
            int beforeCount = store.Count;
            // Repeatedly removing the last dense parcel is stable even as removal swaps entries.
            while (store.Count > 0)
            {
                store.Remove(store.GetHandleAtDenseIndex(store.Count - 1));
            }
            // The relocated set and the ring slots are emptied along with the store, so no stale
            // handle survives in them.
            relocatedSinceRebuild.Clear();
            foreach (HashSet<SmokeParcelHandle> interactions in interactedParcelsBySlice)
            {
                interactions.Clear();
            }
            // The flush is forced, so the index is rebuilt empty before Clear returns.
            maintenancePending = true;
            FlushMaintenance();
            return beforeCount;
        }

        public bool TryGet(SmokeParcelHandle parcel, out SmokeParcelState state)
        {
            return store.TryGet(parcel, out state);
        }

        public bool TryGetAmount(SmokeParcelHandle parcel, out float amount)
        {
            return store.TryGetAmount(parcel, out amount);
        }

        public bool TryGetReplicationSource(
            SmokeParcelHandle parcel,
            out SmokeParcelReplicationSource source)
        {
            return store.TryGetReplicationSource(parcel, out source);
        }

        /// <summary>
        /// Replaces the caller's lists with one parcel and value per entry, indexed-query order.
        /// </summary>
        public void CopyStatesInRange(
            Vec3d center,
            double horizontalRange,
            double verticalRange,
            List<SmokeParcelHandle> parcels,
            List<SmokeParcelState> states)
        {
            CopyInRange(center, horizontalRange, verticalRange, parcels, states, store.TryGet);
        }

        /// <summary>
        /// Like CopyStatesInRange but reads replication sources for presentation backends.
        /// </summary>
        public void CopyReplicationSourcesInRange(
            Vec3d center,
            double horizontalRange,
            double verticalRange,
            List<SmokeParcelHandle> parcels,
            List<SmokeParcelReplicationSource> sources)
        {
            CopyInRange(
                center,
                horizontalRange,
                verticalRange,
                parcels,
                sources,
                store.TryGetReplicationSource);
        }

        /// <summary>
        /// A custom delegate is needed because Func cannot declare an out parameter. It matches
        /// store.TryGet and store.TryGetReplicationSource.
        /// </summary>
        private delegate bool ParcelReader<T>(SmokeParcelHandle parcel, out T value);

        /// <summary>
        /// Finds the horizontally nearest parcel in a cylinder, skipping <paramref name="excluded"/>.
        /// </summary>
        public bool TryFindNearest(
            Vec3d center,
            double horizontalRange,
            double verticalRange,
            SmokeParcelHandle excluded,
            out SmokeParcelHandle nearest)
        {
            // Builds a cylinder region and reuses the generic nearest search.
            SmokeQueryCylinder region = new(center, horizontalRange, verticalRange);
            return TryFindNearest(region, excluded, out nearest);
        }

        public int GetAmount(Vec3d center, double horizontalRange, double verticalRange)
        {
            // Builds a cylinder region and reuses the generic sum.
            return GetAmount(new SmokeQueryCylinder(center, horizontalRange, verticalRange));
        }

        public bool TryTransferIntoNearest(
            Vec3d center,
            double horizontalRange,
            double verticalRange,
            int offeredAmount,
            float temperature,
            SmokeContent arrivingContent,
            out int transferredAmount,
            out int remainingAmount)
        {
            // Builds a cylinder region and reuses the generic transfer.
            return TryTransferIntoNearest(
                new SmokeQueryCylinder(center, horizontalRange, verticalRange),
                offeredAmount,
                temperature,
                arrivingContent,
                out transferredAmount,
                out remainingAmount);
        }

        /// <summary>Sums current finite amounts within a zero-allocation query region.</summary>
        public int GetAmount<TRegion>(in TRegion region)
            where TRegion : struct, ISmokeQueryRegion
        {
            Query(region, queryResults, out _);
            int total = 0;
            for (int queryIndex = 0; queryIndex < queryResults.Count; queryIndex++)
            {
                if (store.TryGetAmount(queryResults[queryIndex], out float amount))
                {
                    // Each amount is truncated before summing, so two parcels of 2.9 total 4, not
                    // 5.
                    total += (int)amount;
                }
            }
            return total;
        }

        /// <summary>Transfers into the nearest parcel within the region.</summary>
        public bool TryTransferIntoNearest<TRegion>(
            in TRegion region,
            int offeredAmount,
            float temperature,
            SmokeContent arrivingContent,
            out int transferredAmount,
            out int remainingAmount)
            where TRegion : struct, ISmokeQueryRegion
        {
            transferredAmount = 0;
            remainingAmount = offeredAmount;
            // With no parcel in the region nothing is transferred, false is returned, and the full
            // offer stays in remainingAmount.
            return TryFindNearest(region, SmokeParcelHandle.Invalid, out SmokeParcelHandle target)
                && commands.TryTransferInto(
                    target,
                    offeredAmount,
                    temperature,
                    arrivingContent,
                    out transferredAmount,
                    out remainingAmount);
        }

        private bool TryFindNearest<TRegion>(
            in TRegion region,
            SmokeParcelHandle excluded,
            out SmokeParcelHandle nearest)
            where TRegion : struct, ISmokeQueryRegion
        {
            nearest = SmokeParcelHandle.Invalid;
            Query(region, queryResults, out _);
            double nearestDistanceSquared = double.MaxValue;
            for (int queryIndex = 0; queryIndex < queryResults.Count; queryIndex++)
            {
                SmokeParcelHandle candidate = queryResults[queryIndex];
                if (candidate.Equals(excluded)
                    || !store.TryGetPosition(candidate, out double x, out double y, out double z))
                {
                    continue;
                }

                // Distance is horizontal only, and height matters only through the region's own
                // bounds. Example: between parcels 3 and 1 blocks away sideways, the 1-block one
                // wins even if it sits higher.
                double deltaX = region.CenterX - x;
                double deltaZ = region.CenterZ - z;
                double distanceSquared = deltaX * deltaX + deltaZ * deltaZ;
                // A later candidate at exactly the same distance does not replace the current one,
                // so ties go to the first in query order.
                if (!nearest.Equals(SmokeParcelHandle.Invalid)
                    && distanceSquared >= nearestDistanceSquared)
                {
                    continue;
                }

                nearest = candidate;
                nearestDistanceSquared = distanceSquared;
            }
            return !nearest.Equals(SmokeParcelHandle.Invalid);
        }

        public bool TryRelocate(SmokeParcelHandle parcel, FastVec3d position, FastVec3d velocity)
        {
            // The state is read, changed and written back, and a stale handle fails before
            // anything is recorded.
            if (!store.TryGet(parcel, out SmokeParcelState state)) return false;
            state = state with { Position = position, Velocity = velocity };
            if (!store.TrySet(parcel, state)) return false;
            maintenancePending = true;
            // Recording the move makes every query scan this parcel at its live position until the
            // next rebuild.
            relocatedSinceRebuild.Add(parcel);
            return true;
        }

        public bool TrySplit(
            SmokeParcelHandle source,
            int amount,
            FastVec3d position,
            FastVec3d velocity,
            out SmokeParcelHandle created)
        {
            created = SmokeParcelHandle.Invalid;
            // The split commits through SmokeParcelCommands, which restores the source when
            // creation fails, so only a success reaches the side index.
            if (!commands.TrySplit(source, amount, position, velocity, out created)) return false;
            maintenancePending = true;
            createdSinceRebuild.Add(store, created);
            return true;
        }

        /// <summary>Visits nearby parcel pairs due this step and merges those that should merge.</summary>
        public void ProcessInteractions(
            SmokeParcelSimulator simulator,
            long physicsStepIndex)
        {
            interactingSimulator = simulator
                ?? throw new ArgumentNullException(nameof(simulator));
            interactingStepIndex = physicsStepIndex;
            // The reused slot last held the set from five steps earlier, and clearing it ages
            // those interactions out. Example: step 12 uses slot 2 and replaces step 7's set.
            interactedThisStep = interactedParcelsBySlice[physicsStepIndex % 5L];
            interactedThisStep.Clear();
            // Pairs come from the main spatial index, with 1.0 passed as its distance argument.
            spatialIndex.ForEachNearbyPairDueAt(
                store,
                1.0,
                physicsStepIndex,
                interactionVisitor);
            // Merges remove parcels, so the index is marked for rebuild every time.
            maintenancePending = true;
        }

        private void Interact(SmokeParcelHandle first, SmokeParcelHandle second)
        {
            // Either handle may already be gone, for example merged away earlier in this same
            // visit, and such a pair is skipped.
            if (!store.TryGet(first, out SmokeParcelState firstState)
                || !store.TryGet(second, out SmokeParcelState secondState))
            {
                return;
            }
            // Both parcels count as interacted even when they do not merge.
            interactedThisStep.Add(first);
            interactedThisStep.Add(second);
            if (SmokeParcelInteraction.ShouldMerge(
                firstState,
                secondState,
                SmokeParcelLimits.MaximumAmount,
                isPairObstructed,
                isParcelTrapped))
            {
                // The merge result is ignored, and a failed merge leaves both parcels as they
                // were.
                commands.TryMerge(first, second, firstState, secondState);
            }
        }

        private bool WasRecentlyInteracted(SmokeParcelHandle parcel)
        {
            foreach (HashSet<SmokeParcelHandle> interactions
                in interactedParcelsBySlice)
            {
                if (interactions.Contains(parcel)) return true;
            }
            return false;
        }

        /// <summary>Physics has moved parcels; this restores indexed queries. Call once per step.</summary>
        public void RebuildIndex()
        {
            // Forcing the flag makes the rebuild happen even when no mutation was recorded.
            maintenancePending = true;
            FlushMaintenance();
        }

        /// <summary>
        /// Advances one offset slice through the parcel list in dense slot order. Separate
        /// slices are separate real physics steps; no state ever advances twice in a step.
        /// Returns how many parcels this slice touched.
        /// </summary>
        public int AdvanceSlice(
            SmokeParcelSimulator simulator,
            float deltaTime,
            long physicsStepIndex,
            int slice,
            List<SmokeParcelHandle> createdParcels)
        {
            if (simulator == null) throw new ArgumentNullException(nameof(simulator));
            if (createdParcels == null) throw new ArgumentNullException(nameof(createdParcels));
            int processed = 0;
            // The simulator receives commandBuffer for creations and removals, and these are
            // applied only after the loop.
            for (int denseIndex = 0; denseIndex < store.Count; denseIndex++)
            {
                SmokeParcelHandle parcel = store.GetHandleAtDenseIndex(denseIndex);
                // Only parcels whose slot id falls in this slice advance, and the others wait for
                // their own slice.
                if (!SmokeStepSlices.IsDue(
                    parcel.SlotId,
                    slice))
                {
                    continue;
                }

                // Recent interaction is looked up only for parcels that are idle at the start,
                // which skips the five-set scan for the rest.
                bool isIdleAtStart = SmokeSlowWorkSchedule.IsDue(parcel, physicsStepIndex);
                simulator.Advance(
                    store,
                    denseIndex,
                    deltaTime,
                    physicsStepIndex,
                    isIdleAtStart,
                    isIdleAtStart && WasRecentlyInteracted(parcel),
                    spatialIndex,
                    commandBuffer);
                processed++;
            }
            // The caller's list is cleared and then filled with the handles the buffer actually
            // created, after its removals have been applied.
            createdParcels.Clear();
            commandBuffer.Drain(store, createdParcels);
            foreach (SmokeParcelHandle createdParcel in createdParcels)
            {
                createdSinceRebuild.Add(
                    store,
                    createdParcel);
            }
            // The flag is set even when no parcel was due, so the next flush always rebuilds.
            maintenancePending = true;
            return processed;
        }

        public void CompleteStep(SmokeParcelSimulator simulator)
        {
            // The simulator is only null-checked here.
            if (simulator == null) throw new ArgumentNullException(nameof(simulator));
            FlushMaintenance();
        }

        public void QueryRange(
            Vec3d center,
            double horizontalRange,
            double verticalRange,
            List<SmokeParcelHandle> results)
        {
            QueryRange(
                center,
                horizontalRange,
                verticalRange,
                results,
                out _);
        }

        /// <summary>
        /// Parcels anywhere in a horizontal cylinder. Consumers read live positions themselves;
        /// nothing returned here enters upkeep.
        /// </summary>
        public void QueryRange(
            Vec3d center,
            double horizontalRange,
            double verticalRange,
            List<SmokeParcelHandle> results,
            out SmokeSpatialQueryMetrics metrics)
        {
            SmokeQueryCylinder region = new(center, horizontalRange, verticalRange);
            Query(region, results, out metrics);
        }

        /// <summary>
        /// Queries a region through the shared spatial index, including parcels created or
        /// relocated since the last rebuild.
        /// </summary>
        public void Query<TRegion>(
            in TRegion region,
            List<SmokeParcelHandle> results,
            out SmokeSpatialQueryMetrics metrics)
            where TRegion : struct, ISmokeQueryRegion
        {
            if (results == null) throw new ArgumentNullException(nameof(results));

            // Main-index hits come first, followed by parcels from the created side index.
            spatialIndex.Query(store, region, results, out SmokeSpatialQueryMetrics indexedMetrics);
            createdSinceRebuild.Query(
                store,
                region,
                createdQueryResults,
                out SmokeSpatialQueryMetrics createdMetrics);
            results.AddRange(createdQueryResults);
            // Relocations are scanned only when some exist, and their count is added to the
            // candidate metric.
            long scannedRelocations = relocatedSinceRebuild.Count > 0
                ? AddRelocatedIn(region, results)
                : 0;
            metrics = new SmokeSpatialQueryMetrics(
                indexedMetrics.BucketProbes + createdMetrics.BucketProbes,
                indexedMetrics.ParcelCandidates
                + createdMetrics.ParcelCandidates
                + scannedRelocations,
                results.Count);
        }

        /// <summary>
        /// Relocated handles are first stripped from the results, because the index holds their old
        /// positions, then added back once each if their live position lies in the region. Example:
        /// a parcel moved from inside to outside is dropped, and one moved in is added although the
        /// index never saw it there.
        /// </summary>
        private int AddRelocatedIn<TRegion>(in TRegion region, List<SmokeParcelHandle> results)
            where TRegion : struct, ISmokeQueryRegion
        {
            results.RemoveAll(wasRelocated);
            foreach (SmokeParcelHandle relocated in relocatedSinceRebuild)
            {
                if (store.TryGetPosition(
                        relocated,
                        out double x,
                        out double y,
                        out double z)
                    && region.Contains(x, y, z))
                {
                    results.Add(relocated);
                }
            }
            // Every relocated handle is checked, so the whole set size is reported as scanned.
            return relocatedSinceRebuild.Count;
        }

        private void CopyInRange<T>(
            Vec3d center,
            double horizontalRange,
            double verticalRange,
            List<SmokeParcelHandle> parcels,
            List<T> values,
            ParcelReader<T> read)
        {
            if (parcels == null) throw new ArgumentNullException(nameof(parcels));
            if (values == null) throw new ArgumentNullException(nameof(values));
            // The values list is always cleared here, even when the query finds nothing.
            values.Clear();

            QueryRange(center, horizontalRange, verticalRange, parcels);
            int resultCount = 0;
            for (int queryIndex = 0; queryIndex < parcels.Count; queryIndex++)
            {
                if (!read(parcels[queryIndex], out T value))
                {
                    continue;
                }

                // Handles whose read fails are compacted out in place, which keeps parcels and
                // values aligned. Example: [a, b, c] with b gone gives parcels [a, c] and values
                // [va, vc].
                parcels[resultCount++] = parcels[queryIndex];
                values.Add(value);
            }
            parcels.RemoveRange(resultCount, parcels.Count - resultCount);
        }

        private void FlushMaintenance()
        {
            // With no pending change the flush does nothing, and the pass count stays the same.
            if (!maintenancePending) return;
            spatialIndex.Rebuild(store);
            // The rebuilt index takes over from both side collections, which are emptied.
            createdSinceRebuild.Clear();
            relocatedSinceRebuild.Clear();
            maintenancePending = false;
            MaintenancePassCount++;
        }
    }
}
