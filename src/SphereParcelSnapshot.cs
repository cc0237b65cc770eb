/*
 * Keeps a main-thread map from parcel handle to replica, and Exchange rotates three such maps. The
 * producer fills the writable map through BeginPublish, Append and CommitPublish. A commit swaps
 * that map into pending under a lock, and Consume swaps pending into Current. The three instances
 * are cleared and reused, so no snapshot is allocated per publish.
 */
using RealSmoke.Smoke.Simulation;
using System;
using System.Collections.Generic;

namespace RealSmoke;

// A main-thread replica view of host parcels. It owns no parcel state and permits no mutation.
public sealed class SphereParcelSnapshot
{
    private readonly Dictionary<SmokeParcelHandle, SmokeParcelReplica> parcels = new();

    public SphereParcelSnapshot(IReadOnlyList<SmokeParcelReplica> sources)
    {
        Replace(sources);
    }

    /// <summary>
    /// Misses for handles never published, or dropped because a position or velocity was
    /// non-finite.
    /// </summary>
    public bool TryGet(SmokeParcelHandle handle, out SmokeParcelReplica source)
    {
        return parcels.TryGetValue(handle, out source);
    }

    // Deliberately mutable only for Exchange's exclusive write buffer. The published snapshot
    // remains immutable because Exchange never grants read access to that writable instance.
    private SphereParcelSnapshot()
    {
    }

    private void Replace(IReadOnlyList<SmokeParcelReplica> sources)
    {
        // Clears before refilling, so handles missing from the new sources disappear.
        Begin(sources.Count);
        for (var index = 0; index < sources.Count; index++)
        {
            var source = sources[index];
            Append(in source);
        }
    }

    private void Begin(int capacity)
    {
        parcels.Clear();
        parcels.EnsureCapacity(capacity);
    }

    // A non-finite replica drops its parcel instead of replacing it.
    private void Append(in SmokeParcelReplica source)
    {
        // A later entry for the same handle overrides an earlier one, and a later non-finite entry
        // removes it.
        if (IsFinite(in source)) parcels[source.Handle] = source;
        else parcels.Remove(source.Handle);
    }

    private static bool IsFinite(in SmokeParcelReplica source)
    {
        return double.IsFinite(source.PositionX) &&
               double.IsFinite(source.PositionY) &&
               double.IsFinite(source.PositionZ) &&
               double.IsFinite(source.VelocityX) &&
               double.IsFinite(source.VelocityY) &&
               double.IsFinite(source.VelocityZ);
    }

    public sealed class Exchange
    {
        private readonly object swapLock = new();
        private SphereParcelSnapshot writable = new();
        private SphereParcelSnapshot pending = new();
        private bool hasPending;
        public SphereParcelSnapshot Current { get; private set; } = new();

        public void Publish(IReadOnlyList<SmokeParcelReplica> sources)
        {
            // Runs the whole begin, append, commit sequence; BeginPublish must come first so stale
            // entries are cleared.
            BeginPublish(sources.Count);
            for (var index = 0; index < sources.Count; index++)
            {
                var source = sources[index];
                Append(in source);
            }
            CommitPublish();
        }

        public void BeginPublish(int capacity = 0) => writable.Begin(capacity);

        public void Append(in SmokeParcelReplica source) => writable.Append(in source);

        public void CommitPublish()
        {
            lock (swapLock)
            {
                (pending, writable) = (writable, pending);
                hasPending = true;
            }
        }

        public bool Consume()
        {
            lock (swapLock)
            {
                // Returns false and leaves Current unchanged when nothing was committed since the
                // last call.
                if (!hasPending) return false;
                (Current, pending) = (pending, Current);
                hasPending = false;
                return true;
            }
        }
    }
}
