/*
 * Owns the parcel store and a bucket spatial index, and runs a physics step through them.
 * AdvanceSlice runs the simulator over the parcels due in one slice and queues structural changes
 * in the command buffer. The buffer is drained after the loop, so the dense array does not change
 * while it is iterated. ProcessInteractions visits nearby pairs that are due and merges those
 * SmokeParcelInteraction approves. CompleteStep rebuilds the bucket index, at most once, when
 * something has made it stale. Between rebuilds, new parcels sit in a second index and moved
 * parcels in a set, so range queries still see current positions.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Orchestrates the parcel simulation: parcel births and deaths, the staggered physics passes,
/// parcel interactions, and spatial queries — not where any of them is decided.
/// </summary>
public sealed class SmokeParcelAuthority
{
    /// <summary>
    /// Five cohorts form a ring indexed by step number modulo 5. A parcel counts as recently
    /// interacted while it sits in any of them, which covers the last five interaction steps.
    /// </summary>
    private const int InteractionCohortCount = 5;
    private const double ParcelInteractionRadius = 1d;
    private const float MaximumParcelAmount = 64f;

    private readonly SmokeParcelStore store;
    private readonly SmokeSpatialIndex spatialIndex = new();
    private readonly List<SmokeParcelHandle> queryResults = new();
    private readonly SmokeParcelCommands commands;
    private readonly SmokeParcelCommandBuffer commandBuffer = new();
    /// <summary>
    /// Each set is cleared when its slot comes round again, so the set for step n is emptied at
    /// step n+5.
    /// </summary>
    private readonly HashSet<SmokeParcelHandle>[] interactedParcelsByCohort = new HashSet<SmokeParcelHandle>[InteractionCohortCount];
    /// <summary>
    /// Delegates are built once in the constructor so the per-pair and per-query calls allocate
    /// nothing.
    /// </summary>
    private readonly Action<SmokeParcelHandle, SmokeParcelHandle> interactionVisitor;
    private readonly SmokeSpatialIndex createdSinceRebuild = new();
    private readonly List<SmokeParcelHandle> createdQueryResults = new();
    private readonly HashSet<SmokeParcelHandle> relocatedSinceRebuild = new();
    private readonly Predicate<SmokeParcelHandle> wasRelocated;
    /// <summary>
    /// Set by every change that can leave the bucket index out of date. FlushMaintenance rebuilds
    /// only while it is set.
    /// </summary>
    private bool maintenancePending;
    /// <summary>
    /// Set by ProcessInteractions before pairs are visited, and read by the two lambdas built in
    /// the constructor. It is null until the first interaction pass.
    /// </summary>
    private SmokeParcelSimulator? interactingSimulator;
    private long interactingStepIndex;
    private readonly Func<SmokeParcelState, SmokeParcelState, bool> isPairObstructed;
    private readonly Func<SmokeParcelState, bool> isParcelTrapped;
    private HashSet<SmokeParcelHandle>? interactedThisStep;

    public SmokeParcelAuthority(int capacity)
    {
        store = new SmokeParcelStore(capacity);
        commands = new SmokeParcelCommands(store);
        for (var cohort = 0; cohort < interactedParcelsByCohort.Length; cohort++)
            interactedParcelsByCohort[cohort] = new HashSet<SmokeParcelHandle>();
        interactionVisitor = Interact;
        wasRelocated = relocatedSinceRebuild.Contains;
        // The null-forgiving access relies on ProcessInteractions having stored the simulator
        // before the pair visit calls these.
        isPairObstructed = (first, second) => interactingSimulator!.IsObstructed(first, second);
        isParcelTrapped = state => interactingSimulator!.IsTrapped(state, interactingStepIndex);
    }

    public int Count => store.Count;
    public int CapacityLimit => store.CapacityLimit;

    public void SetCapacityLimit(int capacity)
    {
        if (store.SetCapacityLimit(capacity) > 0) maintenancePending = true;
    }

    /// <summary>Number of index rebuilds performed, for diagnostics.</summary>
    public int MaintenancePassCount { get; private set; }

    public bool TryCreate(SmokeParcelState state, out SmokeParcelHandle parcel)
    {
        parcel = SmokeParcelHandle.Invalid;
        if (!store.TryCreate(state, out parcel)) return false;

        maintenancePending = true;
        // The bucket index changes only on a rebuild, so a new parcel goes into the side index to
        // be found by range queries until then.
        createdSinceRebuild.Add(store, parcel);
        return true;
    }

    public bool TryRemove(SmokeParcelHandle parcel)
    {
        if (!store.Remove(parcel)) return false;

        maintenancePending = true; // absorbed parcels must leave the bucket index too
        // Dropping the handle here keeps AddRelocatedInRange from re-adding a removed parcel.
        relocatedSinceRebuild.Remove(parcel);
        return true;
    }

    public int Clear()
    {
        // Count is read before removal, so the result is the number of parcels cleared.
        var removed = store.Count;
        while (store.Count > 0) store.Remove(store.GetHandleAtDenseIndex(store.Count - 1));
        relocatedSinceRebuild.Clear();
        foreach (var cohort in interactedParcelsByCohort) cohort.Clear();
        maintenancePending = true;
        // Flushing right away empties the bucket and side indexes now, instead of waiting for the
        // next CompleteStep.
        FlushMaintenance();
        return removed;
    }

    public bool TryGet(SmokeParcelHandle parcel, out SmokeParcelState state) => store.TryGet(parcel, out state);
    public bool TryGetAmount(SmokeParcelHandle parcel, out float amount) => store.TryGetAmount(parcel, out amount);
    public bool TryGetReplicationSource(SmokeParcelHandle parcel, out SmokeParcelReplicationSource source) =>
        store.TryGetReplicationSource(parcel, out source);

    public void CopyStatesInRange(
        Vec3d center,
        double horizontalRange,
        double verticalRange,
        List<SmokeParcelHandle> parcels,
        List<SmokeParcelState> states)
    {
        CopyInRange(center, horizontalRange, verticalRange, parcels, states, store.TryGet);
    }

    public void CopyReplicationSourcesInRange(
        Vec3d center,
        double horizontalRange,
        double verticalRange,
        List<SmokeParcelHandle> parcels,
        List<SmokeParcelReplicationSource> sources)
    {
        CopyInRange(center, horizontalRange, verticalRange, parcels, sources, store.TryGetReplicationSource);
    }

    /// <summary>
    /// Lets CopyInRange share one loop for both states and replication sources, reading each
    /// through an out parameter.
    /// </summary>
    private delegate bool ParcelReader<T>(SmokeParcelHandle parcel, out T value);

    /// <summary>The nearest parcel by centre in the horizontal plane among those in the queried range.</summary>
    public bool TryFindNearest(Vec3d center, double horizontalRange, double verticalRange, SmokeParcelHandle excluded, out SmokeParcelHandle nearest)
    {
        nearest = SmokeParcelHandle.Invalid;
        QueryRange(center, horizontalRange, verticalRange, queryResults);
        var nearestDistanceSquared = double.MaxValue;
        for (var index = 0; index < queryResults.Count; index++)
        {
            var candidate = queryResults[index];
            if (candidate.Equals(excluded) || !store.TryGetPosition(
                    candidate, out var otherX, out var _, out var otherZ))
            {
                continue;
            }

            // Only X and Z count toward distance; height is ignored. With the centre at (0,?,0), a
            // parcel at (3,?,4) scores 25 and one at (1,?,1) scores 2, so the second wins. Ties
            // keep the earlier candidate because the comparison is strict.
            var distanceX = center.X - otherX;
            var distanceZ = center.Z - otherZ;
            var distanceSquared = distanceX * distanceX + distanceZ * distanceZ;
            // The Invalid check makes the first readable candidate win even when its distance is
            // not below the starting maximum.
            if (nearest.Equals(SmokeParcelHandle.Invalid) || distanceSquared < nearestDistanceSquared)
            {
                nearest = candidate;
                nearestDistanceSquared = distanceSquared;
            }
        }

        return !nearest.Equals(SmokeParcelHandle.Invalid);
    }

    public int GetAmount(Vec3d center, double horizontalRange, double verticalRange)
    {
        QueryRange(center, horizontalRange, verticalRange, queryResults);
        var amount = 0;
        for (var index = 0; index < queryResults.Count; index++)
        {
            // Each parcel's amount is truncated before it is summed. For example, two parcels of
            // 2.7 add up to 4, not 5.
            if (store.TryGetAmount(queryResults[index], out var parcelAmount)) amount += (int)parcelAmount;
        }

        return amount;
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
        transferredAmount = 0;
        remainingAmount = offeredAmount;
        // If no parcel is found, the short-circuit leaves the outputs at zero transferred and the
        // full offer remaining.
        return TryFindNearest(center, horizontalRange, verticalRange, SmokeParcelHandle.Invalid, out var nearest) &&
               commands.TryTransferInto(
                   nearest,
                   offeredAmount,
                   temperature,
                   arrivingContent,
                   out transferredAmount,
                   out remainingAmount);
    }

    public bool TryRelocate(SmokeParcelHandle parcel, FastVec3d position, FastVec3d velocity)
    {
        if (!store.TryGet(parcel, out var state)) return false;

        state.Position = position;
        state.Velocity = velocity;
        if (!store.TrySet(parcel, state)) return false;

        // The parcel has moved, so its bucket entry is out of date. The relocated set makes range
        // queries test its current position until the next rebuild.
        maintenancePending = true;
        relocatedSinceRebuild.Add(parcel);
        return true;
    }

    public bool TrySplit(SmokeParcelHandle source, int amount, FastVec3d position, FastVec3d velocity, out SmokeParcelHandle created)
    {
        created = SmokeParcelHandle.Invalid;
        if (!commands.TrySplit(source, amount, position, velocity, out created)) return false;

        maintenancePending = true;
        // The parcel split off goes into the side index, just like a parcel made by TryCreate.
        createdSinceRebuild.Add(store, created);
        return true;
    }

    public void ProcessInteractions(SmokeParcelSimulator simulator, long physicsStepIndex)
    {
        interactingSimulator = simulator ?? throw new ArgumentNullException(nameof(simulator));
        interactingStepIndex = physicsStepIndex;
        // Expects a non-negative step index, since a negative remainder would be an invalid array
        // index. For example, step 12 uses cohort 2, which was last filled at step 7 and is
        // cleared here.
        interactedThisStep = interactedParcelsByCohort[physicsStepIndex % InteractionCohortCount];
        interactedThisStep.Clear();
        spatialIndex.ForEachNearbyPairDueAt(
            store,
            ParcelInteractionRadius,
            physicsStepIndex,
            interactionVisitor);
        // Merges rewrite one parcel and remove another, so the index is marked stale even when no
        // pair merged.
        maintenancePending = true;
    }

    private void Interact(SmokeParcelHandle first, SmokeParcelHandle second)
    {
        // An earlier merge in the same pass may already have removed either handle, so a pair that
        // can't be read is skipped.
        if (!store.TryGet(first, out var firstState) || !store.TryGet(second, out var secondState)) return;

        // Both parcels are recorded as interacted even when they don't merge, which later feeds
        // the simulator's recent-interaction flag.
        interactedThisStep!.Add(first);
        interactedThisStep.Add(second);

        if (SmokeParcelInteraction.ShouldMerge(
                firstState,
                secondState,
                MaximumParcelAmount,
                isPairObstructed,
                isParcelTrapped))
        {
            // The result is ignored; a failed merge leaves both parcels as they were.
            commands.TryMerge(first, second, firstState, secondState);
        }
    }

    private bool WasRecentlyInteracted(SmokeParcelHandle parcel)
    {
        foreach (var cohort in interactedParcelsByCohort)
            if (cohort.Contains(parcel)) return true;
        return false;
    }
    public void QueryRange(Vec3d center, double horizontalRange, double verticalRange, List<SmokeParcelHandle> results)
    {
        QueryRange(center, horizontalRange, verticalRange, results, out _);
    }

    /// Results are appended for callers that reuse their buffer.
    public void QueryRange(Vec3d center, double horizontalRange, double verticalRange, List<SmokeParcelHandle> results, out SmokeSpatialQueryMetrics metrics)
    {
        // Results are not cleared first. The metrics' result count is the list's total size,
        // including anything the caller left in it.
        if (results is null) throw new ArgumentNullException(nameof(results));

        spatialIndex.QueryRange(store, center, horizontalRange, verticalRange, results, out var bucketMetrics);
        // Parcels created since the last rebuild are not in the bucket index yet, so they are queried separately.
        createdSinceRebuild.QueryRange(
            store,
            center,
            horizontalRange,
            verticalRange,
            createdQueryResults,
            out var createdMetrics);
        results.AddRange(createdQueryResults);
        // The relocated pass is skipped while no parcel has moved since the last rebuild.
        var relocatedCandidates = relocatedSinceRebuild.Count > 0
            ? AddRelocatedInRange(center, horizontalRange, verticalRange, results)
            : 0;
        // Probes are summed from both indexes. Candidates also count every relocated parcel that
        // was checked, whether or not it matched.
        metrics = new SmokeSpatialQueryMetrics(
            bucketMetrics.BucketProbes + createdMetrics.BucketProbes,
            bucketMetrics.ParcelCandidates + createdMetrics.ParcelCandidates + relocatedCandidates,
            results.Count);
    }

    private int AddRelocatedInRange(Vec3d center, double horizontalRange, double verticalRange, List<SmokeParcelHandle> results)
    {
        // Every relocated handle is removed first, including entries returned at stale positions.
        // Each is then re-added only if its current position lies within the horizontal radius and
        // the vertical band. For example, with horizontalRange 2, a parcel offset by (1,1) in X
        // and Z scores 2, which is within 4, so it is added.
        results.RemoveAll(wasRelocated);
        var horizontalRangeSquared = horizontalRange * horizontalRange;
        foreach (var parcel in relocatedSinceRebuild)
        {
            if (store.TryGetPosition(parcel, out var x, out var y, out var z) &&
                HorizontalDistanceSquared(center.X, center.Z, x, z) <= horizontalRangeSquared &&
                Math.Abs(y - center.Y) <= verticalRange)
            {
                results.Add(parcel);
            }
        }

        // Returns the number of relocated parcels checked, not the number added.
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
        if (parcels is null) throw new ArgumentNullException(nameof(parcels));
        if (values is null) throw new ArgumentNullException(nameof(values));

        values.Clear();
        QueryRange(center, horizontalRange, verticalRange, parcels);
        var retained = 0;
        // Compacts in place so parcels and values stay aligned by index. For example, [a,b,c] with
        // b unreadable becomes [a,c] with two values.
        for (var index = 0; index < parcels.Count; index++)
        {
            if (!read(parcels[index], out var value)) continue;

            parcels[retained++] = parcels[index];
            values.Add(value);
        }

        parcels.RemoveRange(retained, parcels.Count - retained);
    }

    public void RebuildIndex()
    {
        // Forces a rebuild even when nothing has changed.
        maintenancePending = true;
        FlushMaintenance();
    }

    /// <summary>
    /// Runs one timestep slice over the parcels due in it. Queued creations and removals are applied
    /// after the pass so the population stays stable while it runs.
    /// </summary>
    public int AdvanceSlice(
        SmokeParcelSimulator simulator,
        float deltaTime,
        long physicsStepIndex,
        int slice,
        List<SmokeParcelHandle> createdParcels)
    {
        if (simulator is null) throw new ArgumentNullException(nameof(simulator));
        if (createdParcels is null) throw new ArgumentNullException(nameof(createdParcels));

        var evaluated = 0;
        // Creations and removals go to commandBuffer, so store.Count and the dense order stay
        // fixed for the whole loop.
        for (var index = 0; index < store.Count; index++)
        {
            var parcel = store.GetHandleAtDenseIndex(index);
            if (!SmokeStepSlices.IsDue(parcel.SlotId, slice)) continue;

            // Structural work runs on a slower schedule than motion.
            var recomputeStructural = SmokeSlowWorkSchedule.IsDue(parcel, physicsStepIndex);
            simulator.Advance(
                store,
                index,
                deltaTime,
                physicsStepIndex,
                recomputeStructural,
                recomputeStructural && WasRecentlyInteracted(parcel),
                spatialIndex,
                commandBuffer);
            evaluated++;
        }

        createdParcels.Clear();
        // Drain applies removals before creations and fills createdParcels with the handles of
        // creations the store accepted.
        commandBuffer.Drain(store, createdParcels);
        // Drained creations are not in the bucket index yet, so they join the side index.
        foreach (var created in createdParcels) createdSinceRebuild.Add(store, created);
        maintenancePending = true;
        return evaluated;
    }

    public void CompleteStep(SmokeParcelSimulator simulator)
    {
        if (simulator is null) throw new ArgumentNullException(nameof(simulator));

        // The simulator is only checked for null; the work here is the single pending rebuild.
        FlushMaintenance();
    }

    private void FlushMaintenance()
    {
        if (!maintenancePending) return;

        spatialIndex.Rebuild(store);
        // After a full rebuild the bucket index holds every parcel at its current position, so
        // both side structures are emptied.
        createdSinceRebuild.Clear();
        relocatedSinceRebuild.Clear();
        maintenancePending = false;
        MaintenancePassCount++;
    }

    private static double HorizontalDistanceSquared(double firstX, double firstZ, double secondX, double secondZ)
    {
        var distanceX = firstX - secondX;
        var distanceZ = firstZ - secondZ;
        return distanceX * distanceX + distanceZ * distanceZ;
    }
}
