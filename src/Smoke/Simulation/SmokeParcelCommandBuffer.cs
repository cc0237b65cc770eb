/*
 * Holds parcel creations and removals requested during a pass over the dense parcel tables, and
 * applies them all at once when Drain is called.
 */
using System.Collections.Generic;

namespace RealSmoke.Smoke.Simulation
{
    /// <summary>Queues creation and explicit removal while the dense parcel tables are being read.</summary>
    public sealed class SmokeParcelCommandBuffer
    {
        private readonly List<SmokeParcelState> pendingCreations = new();
        private readonly List<SmokeParcelHandle> pendingRemovals = new();

        public int PendingCreationCount => pendingCreations.Count;
        public int PendingRemovalCount => pendingRemovals.Count;

        public void QueueCreate(SmokeParcelState state)
        {
            pendingCreations.Add(state);
        }

        public void QueueRemove(SmokeParcelHandle handle)
        {
            pendingRemovals.Add(handle);
        }

        /// <summary>Applies removals first so later creations may reuse their slots.</summary>
        public void Drain(
            SmokeParcelStore store,
            List<SmokeParcelHandle> createdHandles)
        {
            // Removals run before creations, in queue order, and each handle is passed to the
            // store as it was queued.
            for (int removalIndex = 0; removalIndex < pendingRemovals.Count; removalIndex++)
            {
                store.Remove(pendingRemovals[removalIndex]);
            }
            pendingRemovals.Clear();

            for (int creationIndex = 0; creationIndex < pendingCreations.Count; creationIndex++)
            {
                if (store.TryCreate(
                    pendingCreations[creationIndex],
                    out SmokeParcelHandle handle))
                {
                    // The handle list may be null. A creation the store refuses is dropped and
                    // gets no handle.
                    createdHandles?.Add(handle);
                }
            }
            // Both queues are empty after Drain, so each queued command is applied at most once.
            pendingCreations.Clear();
        }
    }
}
