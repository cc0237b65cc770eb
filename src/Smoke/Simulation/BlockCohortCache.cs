using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation
{
    // A block-keyed map whose entries are revisited on a fixed cohort schedule
    // instead of being swept in full.
    //
    // Spreading a per-block cost over a fixed period removes the periodic
    // spike, but visiting every entry in one pass still pays the whole cost
    // inside a single tick.
    //
    // Here an entry is owned by one cohort, chosen by a hash of its position,
    // revisited every visitIntervalSteps steps, and a step walks a single
    // cohort. The work is therefore both spread over the period and bounded
    // by the cohort rather than by the map's size.
    //
    // A read records the current step. At its cohort's visit an entry
    // survives only if it was read within idleStepsBeforeEviction steps and,
    // when keepWhileUsed is supplied, keepWhileUsed also returns true for it.
    public sealed class BlockCohortCache<T>
    {
        /// <summary>
        /// The step counts assume 100 ms steps: 1000 ms / 100 = 10 and 5000 ms / 100 = 50.
        /// </summary>
        private const int VisitIntervalMilliseconds = 1000;
        private const int IdleLifetimeMilliseconds = 5000;
        internal const int VisitIntervalSteps = 10;
        internal const int IdleStepsBeforeEviction = 50;

        // phaseOffset lets caches that step together sweep different cohorts
        // on the same step.
        public BlockCohortCache(
            Func<int, int, int, T, bool>? keepWhileUsed = null,
            int visitIntervalSteps = VisitIntervalSteps,
            int idleStepsBeforeEviction = IdleStepsBeforeEviction,
            int phaseOffset = 0)
        {
            if (visitIntervalSteps < 1) throw new ArgumentOutOfRangeException(nameof(visitIntervalSteps));
            if (idleStepsBeforeEviction < 1) throw new ArgumentOutOfRangeException(nameof(idleStepsBeforeEviction));

            this.keepWhileUsed = keepWhileUsed;
            this.visitIntervalSteps = visitIntervalSteps;
            this.idleStepsBeforeEviction = idleStepsBeforeEviction;
            // The offset is normalized into [0, visitIntervalSteps), so a negative or oversized
            // offset still picks a valid cohort. For example, -1 with 10 cohorts becomes 9.
            this.phaseOffset = phaseOffset % visitIntervalSteps;
            if (this.phaseOffset < 0) this.phaseOffset += visitIntervalSteps;

            entriesByCohort = new List<Entry>[visitIntervalSteps];
            for (int index = 0; index < visitIntervalSteps; index++)
                entriesByCohort[index] = new List<Entry>();
        }

        private readonly List<Entry>[] entriesByCohort;
        private readonly Dictionary<long, Entry> entriesByBlock = new Dictionary<long, Entry>();
        private readonly Stack<Entry> freeEntries = new Stack<Entry>();
        private readonly List<long> leavingBlocks = new List<long>();
        private readonly Func<int, int, int, T, bool>? keepWhileUsed;
        private readonly int visitIntervalSteps;
        private readonly int idleStepsBeforeEviction;
        private readonly int phaseOffset;
        /// <summary>
        /// Starts at -1 so the first BeginStep runs step 0. Entries added before any step record -1
        /// as their read step.
        /// </summary>
        private long stepIndex = -1;

        public int Count => entriesByBlock.Count;

        public void BeginStep()
        {
            stepIndex++;
            // Each cohort is walked once every visitIntervalSteps steps, so an entry can outlive
            // its idle limit by up to one interval before eviction.
            List<Entry> entries = entriesByCohort[(stepIndex + phaseOffset) % visitIntervalSteps];

            int kept = 0;
            for (int index = 0; index < entries.Count; index++)
            {
                Entry entry = entries[index];
                // Entries removed through Remove or RemoveWithin stay in their cohort list until
                // its visit. They are recycled here, never earlier, so the cohort lists never hold
                // a pooled entry.
                if (!entry.IsRemoved && IsStillWanted(entry))
                {
                    entries[kept++] = entry;
                    continue;
                }

                // A removed entry is already gone from the map. Removing by key again could delete
                // a newer entry added at the same block.
                if (!entry.IsRemoved)
                    entriesByBlock.Remove(entry.Block);

                // Value is cleared before pooling, so a pooled entry does not keep a sample
                // reachable.
                Release(entry);
            }

            entries.RemoveRange(kept, entries.Count - kept);
        }

        public bool TryGet(int x, int y, int z, out T value)
        {
            if (!entriesByBlock.TryGetValue(BlockKey.Of(x, y, z), out Entry? entry))
            {
                value = default!;
                return false;
            }

            entry.LastReadStep = stepIndex;
            value = entry.Value;
            return true;
        }

        // Like TryGet, but leaves eviction untouched. TryGet renews an entry on
        // the read; this probe reads whatever the cohort has already decided to
        // keep. Neither moves the entry between cohorts, so a presence probe
        // cannot change when anything is revisited — it only observes.
        public bool TryPeek(int x, int y, int z, out T value)
        {
            bool found = entriesByBlock.TryGetValue(BlockKey.Of(x, y, z), out Entry? entry);
            value = found ? entry!.Value : default!;
            return found;
        }

        public void Add(int x, int y, int z, T value)
        {
            long block = BlockKey.Of(x, y, z);
            // A single lookup both checks and reserves the key. An existing entry keeps its value
            // and its read step, so Add never refreshes.
            ref Entry? slot = ref CollectionsMarshal.GetValueRefOrAddDefault(entriesByBlock, block, out bool exists);
            if (exists)
                return;

            Entry entry = Rent(block, x, y, z, value);
            slot = entry;
            entriesByCohort[CohortOf(x, y, z)].Add(entry);
        }

        public void Remove(int x, int y, int z)
        {
            // Removal is lazy: only the flag is set, and the cohort sweep later reclaims the
            // object.
            if (entriesByBlock.Remove(BlockKey.Of(x, y, z), out Entry? entry))
                entry.IsRemoved = true;
        }

        // Removes every cached entry whose position lies within the box.
        // Called when the box's contents changed shape — a dissolve, a
        // fill — so readers re-derive rather than act on a snapshot of
        // content that no longer resembles the world.
        //
        // Iterates whichever side is smaller rather than always the box, so
        // the cost is bounded by the smaller of the box's volume and the
        // number of entries.
        public void RemoveWithin(BlockBox box)
        {
            // For example, a 3×3×3 box (volume 27) against 1000 entries probes 27 keys, not 1000.
            if (box.Volume <= entriesByBlock.Count)
            {
                RemoveEachBlockOf(box);
                return;
            }

            // Enumerate first: iterating the dictionary while Remove mutates
            // it would throw. Reusing the buffer keeps the common
            // nothing-removed bake allocation-free. IsNear with zero margin
            // is the inclusive box containment test.
            foreach (KeyValuePair<long, Entry> pair in entriesByBlock)
            {
                Entry entry = pair.Value;
                if (box.IsNear(entry.X, entry.Y, entry.Z, 0, 0))
                    leavingBlocks.Add(pair.Key);
            }

            for (int index = 0; index < leavingBlocks.Count; index++)
            {
                if (entriesByBlock.Remove(leavingBlocks[index], out Entry? entry))
                    entry.IsRemoved = true;
            }

            leavingBlocks.Clear();
        }

        private bool IsStillWanted(Entry entry)
        {
            // The idle test is inclusive: an entry read exactly idleStepsBeforeEviction steps ago
            // survives. keepWhileUsed is consulted only once the entry is fresh enough.
            return stepIndex - entry.LastReadStep <= idleStepsBeforeEviction
                && (keepWhileUsed is null || keepWhileUsed(entry.X, entry.Y, entry.Z, entry.Value));
        }

        private Entry Rent(long block, int x, int y, int z, T value)
        {
            Entry entry = freeEntries.Count > 0
                ? freeEntries.Pop()
                : new Entry();

            entry.Value = value;
            entry.Block = block;
            entry.X = x;
            entry.Y = y;
            entry.Z = z;
            // A new entry counts as read on the step it was added, so it is not evicted before its
            // idle limit.
            entry.LastReadStep = stepIndex;
            entry.IsRemoved = false;
            return entry;
        }

        private void Release(Entry entry)
        {
            entry.Value = default!;
            freeEntries.Push(entry);
        }

        private void RemoveEachBlockOf(BlockBox box)
        {
            // Mirrors BlockBox.IsNear at zero margin: inclusive on every face.
            for (int y = box.MinY; y <= box.MaxY; y++)
                for (int z = box.MinZ; z <= box.MaxZ; z++)
                    for (int x = box.MinX; x <= box.MaxX; x++)
                        Remove(x, y, z);
        }

        private sealed class Entry
        {
            public long Block;

            // Position carried alongside the packed key: the key is lossy (12 vertical
            // bits hold only heights 0..4095).
            public int X;
            public int Y;
            public int Z;

            public T Value = default!;
            public long LastReadStep;
            public bool IsRemoved;
        }

        // The cohort is fixed by the position alone.
        private int CohortOf(int x, int y, int z)
        {
            // The cast to uint keeps the modulo non-negative for any hash.
            return (int)(BlockHash.Of(x, y, z) % (uint)visitIntervalSteps);
        }
    }
}
