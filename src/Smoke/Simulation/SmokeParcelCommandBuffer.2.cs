using System.Collections.Generic;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Defers structural parcel changes until the end of the current timestep. The cohort pass can
/// keep iterating the store's dense array while a parcel is created or retired; Drain applies
/// every queued change between passes, so no handle an iterator is currently holding goes stale
/// mid-pass.
/// </summary>
/// <remarks>
/// Queuing a create returns nothing on purpose: the handle does not exist until Drain runs,
/// and a caller that needs one after the pass can read the list Drain fills.
/// </remarks>
public sealed class SmokeParcelCommandBuffer
{
    /// <summary>
    /// Creations are stored as states, not handles, because a handle exists only once Drain runs.
    /// </summary>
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

    /// <summary>
    /// Applies all queued removals, then all queued creations, in the order they were queued.
    /// Removals whose handle has already gone stale are skipped by the store. createdHandles
    /// is filled with the handle created for each creation that fits; a creation the store
    /// rejects is dropped.
    /// </summary>
    public void Drain(SmokeParcelStore store, List<SmokeParcelHandle>? createdHandles)
    {
        // Removals run before creations so the slots they free can be taken by this step's
        // creations, even under a full capacity.
        for (var index = 0; index < pendingRemovals.Count; index++)
        {
            store.Remove(pendingRemovals[index]);
        }

        pendingRemovals.Clear();

        for (var index = 0; index < pendingCreations.Count; index++)
        {
            if (store.TryCreate(pendingCreations[index], out var handle))
            {
                // A null list is allowed; creations still happen, but their handles are not
                // reported.
                createdHandles?.Add(handle);
            }
        }

        pendingCreations.Clear();
    }
}
