using System;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// The staged parcel changes a physics step requests, applied through the store as one commit per
/// operation. A split reuses the source parcel slot and writes the new parcel into a new slot, so
/// neither half exists without its counterpart: a failed store update restores what it overwrote.
/// </summary>
public sealed class SmokeParcelCommands
{
    private readonly SmokeParcelStore store;

    public SmokeParcelCommands(SmokeParcelStore store)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
    }

    // The caller has already read both sides' states and decided the merge; the incoming parcel
    // disappears only when the target's combined state was actually written.
    internal bool TryMerge(
        SmokeParcelHandle target,
        SmokeParcelHandle incoming,
        SmokeParcelState targetState,
        SmokeParcelState incomingState)
    {
        // A parcel never merges with itself; the merged state is written before the incoming
        // parcel is removed.
        if (target.Equals(incoming) ||
            !SmokeParcelOperations.TryMerge(targetState, incomingState, out var mergedState) ||
            !store.TrySet(target, mergedState))
        {
            return false;
        }

        if (store.Remove(incoming)) return true;

        // The incoming parcel was already gone, so the target gets its pre-merge state back and no
        // amount is counted twice.
        store.TrySet(target, targetState);
        return false;
    }

    public bool TrySplit(
        SmokeParcelHandle source,
        int requestedAmount,
        FastVec3d destination,
        FastVec3d destinationVelocity,
        out SmokeParcelHandle created)
    {
        created = SmokeParcelHandle.Invalid;
        return store.TryGet(source, out var sourceState) &&
               SmokeParcelOperations.TrySplit(
                   sourceState,
                   requestedAmount,
                   destination,
                   destinationVelocity,
                   out var remainingState,
                   out var createdState) &&
               TryCommitSplit(source, sourceState, remainingState, createdState, out created);
    }

    private bool TryCommitSplit(
        SmokeParcelHandle source,
        SmokeParcelState sourceState,
        SmokeParcelState remainingState,
        SmokeParcelState createdState,
        out SmokeParcelHandle created)
    {
        created = SmokeParcelHandle.Invalid;
        // The source shrinks first; if the new parcel cannot be created, the source's full state
        // is written back so no amount is lost.
        if (!store.TrySet(source, remainingState)) return false;

        if (store.TryCreate(createdState, out created)) return true;

        store.TrySet(source, sourceState);
        return false;
    }

    public bool TryTransferInto(
        SmokeParcelHandle target,
        int offeredAmount,
        float temperature,
        SmokeContent arrivingContent,
        out int transferredAmount,
        out int remainingAmount)
    {
        transferredAmount = 0;
        remainingAmount = offeredAmount;
        if (!store.TryGet(target, out var state))
        {
            return false;
        }

        var result = SmokeParcelOperations.TransferInto(state, offeredAmount, temperature, arrivingContent);
        // The outputs are set only after the write succeeds, so a failed write reports nothing
        // transferred.
        if (!store.TrySet(target, result.State)) return false;

        transferredAmount = result.TransferredAmount;
        remainingAmount = result.RemainingAmount;
        return true;
    }
}
