/*
 * Holds a handle-keyed copy of smoke parcels and passes it from a producer to a reader through
 * three rotating snapshots. The producer calls BeginPublish, then Append for each parcel, then
 * CommitPublish, or calls Publish to do all three. Only CommitPublish and Consume take the lock.
 * The reader calls Consume to swap the newest committed snapshot into Current, then looks parcels
 * up with TryGet.
 */
using System;
using System.Collections.Generic;
using RealSmoke.Smoke.Simulation;

namespace RealSmoke;

/// <summary>
/// A copy of the smoke parcels keyed by handle, so puffs can look up the parcel they follow without touching the
/// simulation itself.
/// </summary>
public sealed class SphereParcelSnapshot {
    /// <summary>
    /// Current starts empty, so every lookup misses until the first Consume that follows a commit.
    /// </summary>
    public sealed class Exchange {
        private readonly object swapLock = new();
        private SphereParcelSnapshot writable = new();
        private SphereParcelSnapshot pending = new();
        private bool hasPending;

        public SphereParcelSnapshot Current { get; private set; } = new();

        public void Publish(IReadOnlyList<SmokeParcelReplica> sources) {
            BeginPublish(sources.Count);
            for (int index = 0; index < sources.Count; index++) {
                SmokeParcelReplica source = sources[index];
                Append(in source);
            }
            CommitPublish();
        }

        // The writable buffer is refilled in place so its capacity is reused between publications.
        public void BeginPublish(int capacity = 0) => writable.Begin(capacity);

        public void Append(in SmokeParcelReplica source) => writable.Append(in source);

        /// <summary>
        /// If two commits happen before a Consume, the unread snapshot is swapped back into the
        /// writable slot. Only the newest publication reaches the reader, and the older one is
        /// refilled next.
        /// </summary>
        public void CommitPublish() {
            lock (swapLock) {
                (writable, pending) = (pending, writable);
                hasPending = true;
            }
        }

        /// <summary>
        /// Returns false and leaves Current unchanged when nothing was committed since the last
        /// call. Otherwise the replaced Current becomes the pending buffer.
        /// </summary>
        public bool Consume() {
            lock (swapLock) {
                if (!hasPending) {
                    return false;
                }
                (Current, pending) = (pending, Current);
                hasPending = false;
                return true;
            }
        }
    }

    private readonly Dictionary<SmokeParcelHandle, SmokeParcelReplica> parcels = new();

    public SphereParcelSnapshot(IReadOnlyList<SmokeParcelReplica> sources) => Replace(sources);

    public bool TryGet(SmokeParcelHandle handle, out SmokeParcelReplica source)
        => parcels.TryGetValue(handle, out source);

    private SphereParcelSnapshot() { }

    private void Replace(IReadOnlyList<SmokeParcelReplica> sources) {
        Begin(sources.Count);
        for (int index = 0; index < sources.Count; index++) {
            SmokeParcelReplica source = sources[index];
            Append(in source);
        }
    }

    private void Begin(int capacity) {
        parcels.Clear();
        // Sized to the incoming count so the appends that follow do not regrow the table.
        parcels.EnsureCapacity(capacity);
    }

    /// <summary>
    /// A parcel with a non-finite position or velocity is dropped, and this also removes any
    /// earlier entry with the same handle. Among finite duplicates, the last one appended wins.
    /// </summary>
    private void Append(in SmokeParcelReplica source) {
        if (IsFinite(in source)) {
            parcels[source.Handle] = source;
        } else {
            parcels.Remove(source.Handle);
        }
    }

    private static bool IsFinite(in SmokeParcelReplica source)
        => double.IsFinite(source.PositionX) && double.IsFinite(source.PositionY) && double.IsFinite(source.PositionZ)
        && double.IsFinite(source.VelocityX) && double.IsFinite(source.VelocityY) && double.IsFinite(source.VelocityZ);
}
