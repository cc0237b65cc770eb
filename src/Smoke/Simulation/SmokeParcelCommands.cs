/*
 * Wraps SmokeParcelStore with merge, split and transfer operations. Each one computes new states
 * with SmokeParcelOperations, writes them back, and undoes the first write when a later one fails.
 * Merge writes the target before removing the incoming parcel, split shrinks the source before
 * creating the destination, and transfer rewrites one target. Each reports failure through its
 * bool result.
 */
using System;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation
{
    /// <summary>
    /// Applies validated state operations to stable storage. A stale handle always fails atomically:
    /// no second slot becomes live and no caller-visible amount is half updated.
    /// </summary>
    public sealed class SmokeParcelCommands
    {
        private readonly SmokeParcelStore store;

        public SmokeParcelCommands(SmokeParcelStore store)
        {
            this.store = store ?? throw new ArgumentNullException(nameof(store));
        }

        internal bool TryMerge(
            SmokeParcelHandle target,
            SmokeParcelHandle incoming,
            SmokeParcelState targetState,
            SmokeParcelState incomingState)
        {
            // A parcel cannot merge into itself. A failed computation or a rejected write returns
            // before anything is changed.
            if (target.Equals(incoming)
                || !SmokeParcelOperations.TryMerge(
                    targetState,
                    incomingState,
                    out SmokeParcelState mergedTarget)
                || !store.TrySet(target, mergedTarget))
            {
                return false;
            }

            // Removing the incoming parcel finishes the merge. If that removal fails, the target
            // gets back its old state, so the incoming amount is not counted twice.
            if (store.Remove(incoming)) return true;

            store.TrySet(target, targetState);
            return false;
        }

        /// <summary>
        /// Commits the source reduction before creating the destination. If creation fails
        /// the source is restored.
        /// </summary>
        public bool TrySplit(
            SmokeParcelHandle source,
            int requestedAmount,
            FastVec3d destination,
            FastVec3d destinationVelocity,
            out SmokeParcelHandle created)
        {
            created = SmokeParcelHandle.Invalid;
            // A stale source, or a split the operations reject, returns false with created still
            // Invalid.
            if (!store.TryGet(source, out SmokeParcelState sourceState)
                || !SmokeParcelOperations.TrySplit(
                    sourceState,
                    requestedAmount,
                    destination,
                    destinationVelocity,
                    out SmokeParcelState remainingSource,
                    out SmokeParcelState createdState))
            {
                return false;
            }

            return TryCommitSplit(source, sourceState, remainingSource, createdState, out created);
        }

        private bool TryCommitSplit(
            SmokeParcelHandle source,
            SmokeParcelState sourceState,
            SmokeParcelState remainingState,
            SmokeParcelState createdState,
            out SmokeParcelHandle created)
        {
            created = SmokeParcelHandle.Invalid;
            if (!store.TrySet(source, remainingState)) return false;

            // If the store cannot create the destination, the source gets back its original state.
            if (store.TryCreate(createdState, out created)) return true;

            store.TrySet(source, sourceState);
            return false;
        }

        /// <summary>Transfers an offered amount into one existing parcel.</summary>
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
            // When the target is missing or the write fails, transferredAmount stays 0 and
            // remainingAmount stays the full offer.
            if (!store.TryGet(target, out SmokeParcelState targetState)) return false;

            SmokeParcelTransferResult result = SmokeParcelOperations.TransferInto(
                targetState,
                offeredAmount,
                temperature,
                arrivingContent);
            if (!store.TrySet(target, result.State)) return false;

            transferredAmount = result.TransferredAmount;
            remainingAmount = result.RemainingAmount;
            return true;
        }
    }
}
