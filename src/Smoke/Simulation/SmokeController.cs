/*
 * Forwards parcel queries, emission and transfers to a parcel authority, and drives the physics as
 * steps of five slices. Each call to AdvanceServerSlice first applies the configured capacity,
 * then either clears every parcel while smoke is disabled or runs the current slice. A slice runs
 * through the simulator and then the authority. Slice 2 also processes interactions, and slice 4
 * completes the step and advances the step count.
 */
using RealSmoke.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Server-side facade over the smoke parcels: queries, emission and transfers,
/// and the physics step that advances them one slice at a time.
/// </summary>
public sealed class SmokeController : IDisposable
{
    internal const int PhysicsStepMilliseconds = 100;
    internal const int SlowStepMilliseconds = PhysicsStepMilliseconds * 5;
    /// <summary>
    /// StepSeconds is PhysicsStepMilliseconds in seconds (100 ms = 0.1 s), and it is the duration
    /// passed to every slice's advance.
    /// </summary>
    internal const float StepSeconds = 0.1f;
    private const int InteractionSlice = 2;
    /// <summary>
    /// A step is made of slices 0 through LastSlice, which is five slices.
    /// </summary>
    private const int LastSlice = 4;

    private readonly SmokeParcelAuthority parcelAuthority;
    private readonly SmokeParcelSimulator parcelSimulator;
    /// <summary>
    /// Allocated once with the configured maximum as its capacity, then handed to the authority on
    /// every slice.
    /// </summary>
    private readonly List<SmokeParcelHandle> createdParcels;
    private bool stepOpen;

    public SmokeController(ICoreServerAPI serverApi)
    {
        ArgumentNullException.ThrowIfNull(serverApi);
        // The constructor keeps the limit at least 1. The first AdvanceServerSlice call re-applies
        // the configuration with a floor of 0 instead.
        parcelAuthority = new SmokeParcelAuthority(
            Math.Max(RealSmokeConfig.Instance.MaxSmokeParcels, 1));
        parcelSimulator = new SmokeParcelSimulator(serverApi);
        createdParcels = new List<SmokeParcelHandle>(
            Math.Max(RealSmokeConfig.Instance.MaxSmokeParcels, 1));
    }

    public long PhysicsStepCount { get; private set; }
    /// <summary>
    /// SliceCount increases on every call, including while smoke is disabled. PhysicsStepCount
    /// increases only when slice 4 finishes.
    /// </summary>
    public long SliceCount { get; private set; }
    public int ParcelCount => parcelAuthority.Count;
    public int CapacityLimit => parcelAuthority.CapacityLimit;

    public bool TryFindNearestParcel(
        Vec3d center,
        float horizontalRange,
        float verticalRange,
        SmokeParcelHandle excluded,
        out SmokeParcelHandle nearest)
    {
        return parcelAuthority.TryFindNearest(
            center,
            horizontalRange,
            verticalRange,
            excluded,
            out nearest);
    }

    public bool TryGetParcel(SmokeParcelHandle parcel, out SmokeParcelState state)
    {
        return parcelAuthority.TryGet(parcel, out state);
    }

    public bool TryGetParcelAmount(SmokeParcelHandle parcel, out float amount)
    {
        return parcelAuthority.TryGetAmount(parcel, out amount);
    }

    public void CopyParcelsInRange(
        Vec3d center,
        float horizontalRange,
        float verticalRange,
        List<SmokeParcelHandle> parcels,
        List<SmokeParcelState> states)
    {
        parcelAuthority.CopyStatesInRange(center, horizontalRange, verticalRange, parcels, states);
    }

    public bool TryGetReplicationSource(
        SmokeParcelHandle parcel,
        out SmokeParcelReplicationSource source)
    {
        return parcelAuthority.TryGetReplicationSource(parcel, out source);
    }

    public void QueryParcels(
        Vec3d center,
        float horizontalRange,
        float verticalRange,
        List<SmokeParcelHandle> results)
    {
        parcelAuthority.QueryRange(center, horizontalRange, verticalRange, results);
    }

    public bool TryEmitParcel(SmokeParcelState state, out SmokeParcelHandle parcel)
    {
        return parcelAuthority.TryCreate(state, out parcel);
    }

    public bool TryMoveParcel(
        SmokeParcelHandle source,
        int amount,
        Vec3d position,
        Vec3d velocity)
    {
        // Rejects an unknown parcel, a zero or negative amount, and an amount above what the
        // parcel holds.
        if (!parcelAuthority.TryGetAmount(source, out float available)
            || amount <= 0 || amount > available)
        {
            return false;
        }

        FastVec3d destination = new(position.X, position.Y, position.Z);
        FastVec3d motion = new(velocity.X, velocity.Y, velocity.Z);
        // With 10 available, moving 10 relocates the whole parcel, while moving 4 goes through
        // TrySplit with the same destination and motion.
        if (amount == available)
        {
            return parcelAuthority.TryRelocate(source, destination, motion);
        }

        return parcelAuthority.TrySplit(source, amount, destination, motion, out _);
    }

    public bool TryTransferIntoNearestParcel(
        Vec3d center,
        float horizontalRange,
        float verticalRange,
        int offeredAmount,
        float temperature,
        SmokeContent content,
        out int transferredAmount,
        out int remainingAmount)
    {
        return parcelAuthority.TryTransferIntoNearest(
            center,
            horizontalRange,
            verticalRange,
            offeredAmount,
            temperature,
            content,
            out transferredAmount,
            out remainingAmount);
    }

    public int GetSmokeAmount(Vec3d center, float horizontalRange, float verticalRange)
    {
        return parcelAuthority.GetAmount(center, horizontalRange, verticalRange);
    }

    public bool SmokeAmountExceeds(Vec3d center, float horizontalRange, float verticalRange, int limit)
    {
        // The comparison is strict, so an amount equal to the limit does not exceed it.
        return GetSmokeAmount(center, horizontalRange, verticalRange) > limit;
    }

    public int GetSmokeAmount<TRegion>(in TRegion region)
        where TRegion : struct, ISmokeQueryRegion
    {
        return parcelAuthority.GetAmount(in region);
    }

    public bool SmokeAmountExceeds<TRegion>(in TRegion region, int limit)
        where TRegion : struct, ISmokeQueryRegion
    {
        return GetSmokeAmount(in region) > limit;
    }

    public bool TryTransferIntoNearestParcel<TRegion>(
        in TRegion region,
        int offeredAmount,
        float temperature,
        SmokeContent content,
        out int transferredAmount,
        out int remainingAmount)
        where TRegion : struct, ISmokeQueryRegion
    {
        return parcelAuthority.TryTransferIntoNearest(
            in region,
            offeredAmount,
            temperature,
            content,
            out transferredAmount,
            out remainingAmount);
    }

    public int DespawnAllSmoke()
    {
        return parcelAuthority.Clear();
    }

    public void Dispose()
    {
        parcelSimulator.Dispose();
    }

    public void AdvanceServerSlice()
    {
        ApplyConfiguredCapacityLimit();

        if (!RealSmokeConfig.Instance.Enabled)
        {
            // stepOpen is reset, so re-enabling smoke partway through a step skips the rest of
            // that step.
            if (parcelAuthority.Count > 0)
            {
                parcelAuthority.Clear();
            }

            stepOpen = false;
            SliceCount++;
            return;
        }

        // The slice comes from the running count modulo five. For example, SliceCount 12 gives
        // slice 2.
        int slice = (int)(SliceCount % (LastSlice + 1));
        if (slice == 0)
        {
            stepOpen = true;
        }

        // A step that was not opened at slice 0 runs none of its slices. For example, re-enabling
        // at SliceCount 8 skips slices 3 and 4.
        if (stepOpen)
        {
            AdvanceSlice(slice);
        }

        SliceCount++;
    }

    private void ApplyConfiguredCapacityLimit()
    {
        // Negative configured values become 0. The authority is only called when the value has
        // changed.
        int requested = Math.Max(RealSmokeConfig.Instance.MaxSmokeParcels, 0);
        if (requested != parcelAuthority.CapacityLimit)
        {
            parcelAuthority.SetCapacityLimit(requested);
        }
    }

    private void AdvanceSlice(int slice)
    {
        // The simulator is told the slice before the authority advances parcels with it.
        parcelSimulator.BeginSlice(slice);
        parcelAuthority.AdvanceSlice(
            parcelSimulator,
            StepSeconds,
            PhysicsStepCount,
            slice,
            createdParcels);

        // Interactions run once per step, after the slice-2 advance.
        if (slice == InteractionSlice)
        {
            parcelAuthority.ProcessInteractions(parcelSimulator, PhysicsStepCount);
        }

        if (slice != LastSlice)
        {
            return;
        }

        // The step is completed before the count is incremented, so all five slices and
        // CompleteStep share one PhysicsStepCount.
        parcelAuthority.CompleteStep(parcelSimulator);
        PhysicsStepCount++;

        // A step opens only at slice 0, so a frame resumed mid step waits for the next one.
        stepOpen = false;
    }
}
