/*
 * Spreads the emitters' once-per-second callbacks over 50 slices, so each call to Advance runs
 * only one slice. Add places a callback in the emptiest slice and records it in sliceByTick, which
 * Remove uses to find it again. Advance takes the slices in turn and hands each callback all the
 * time banked since its slice last ran. A removal made while a slice is running is deferred with a
 * null and cleaned up when that slice finishes.
 */
using System;
using System.Collections.Generic;

namespace RealSmoke
{
    /// <summary>
    ///     Splits the shared once-per-second emitter tick into slices that run 20 ms apart.
    /// </summary>
    public sealed class EmitterTickSchedule
    {
        public const int SliceMilliseconds = 20;
        const int TickIntervalMilliseconds = 1000;

        /// <summary>
        ///     1000 / 20: the number of slices in one second's lap.
        /// </summary>
        public const int SliceCount = TickIntervalMilliseconds / SliceMilliseconds;

        /// <summary>
        /// Parallel arrays indexed by slice: each slice's callbacks, and the seconds banked for it
        /// since it last ran.
        /// </summary>
        readonly List<Action<float>>[] slices = new List<Action<float>>[SliceCount];
        readonly float[] sliceElapsedSeconds = new float[SliceCount];
        readonly Dictionary<Action<float>, int> sliceByTick = new Dictionary<Action<float>, int>();

        int nextSliceIndex;
        const int NotVisiting = -1;

        /// <summary>
        ///     The slice whose callbacks are running now, so a callback removing itself is
        ///     recognised rather than deleted out from under the loop walking the slice.
        /// </summary>
        int visitingSliceIndex = NotVisiting;

        bool visitingSliceHasRemovals;

        public EmitterTickSchedule()
        {
            for (int index = 0; index < SliceCount; index++)
            {
                slices[index] = new List<Action<float>>();
            }
        }

        /// <summary>
        ///     Puts a tick in the slice holding the fewest ticks, keeping the slices balanced.
        /// </summary>
        public void Add(Action<float> tick)
        {
            // Ties go to the lowest index, so an empty schedule fills slice 0, then 1, and so on.
            int slice = SmallestSliceIndex();
            slices[slice].Add(tick);
            sliceByTick[tick] = slice;
        }

        /// <summary>
        ///     Finds the tick's slice through the dictionary and takes the tick out of it.
        /// </summary>
        public void Remove(Action<float> tick)
        {
            // A tick that was never added, or was already removed, is ignored.
            if (!sliceByTick.Remove(tick, out int slice))
            {
                return;
            }

            List<Action<float>> ticks = slices[slice];
            int index = ticks.IndexOf(tick);

            // Nulled, not removed, while the slice is being walked: moving ticks around would
            // make the walk skip or repeat one. The nulls are dropped when the walk ends.
            if (slice == visitingSliceIndex)
            {
                ticks[index] = null;
                visitingSliceHasRemovals = true;
                return;
            }

            // The last tick takes the removed one's place, so removal takes constant time but
            // reorders the slice.
            ticks[index] = ticks[ticks.Count - 1];
            ticks.RemoveAt(ticks.Count - 1);
        }

        /// <summary>
        ///     Banks this frame's elapsed time against every slice, then runs the one whose turn it
        ///     is with everything banked for it.
        /// </summary>
        /// <remarks>
        ///     Banking against all of them rather than only the one that runs keeps each emitter's
        ///     tick on its own period even though a slice's turn comes round only every
        ///     SliceCount calls.
        /// </remarks>
        public void Advance(float elapsedSeconds)
        {
            for (int index = 0; index < SliceCount; index++)
            {
                sliceElapsedSeconds[index] += elapsedSeconds;
            }

            // Each call runs one slice and moves the turn on, wrapping after slice 49.
            int sliceIndex = nextSliceIndex;
            nextSliceIndex = (nextSliceIndex + 1) % SliceCount;

            // With calls 0.02 s apart, a slice banks 50 × 0.02 = 1 s before its turn; during the
            // first lap, slice k gets (k + 1) × 0.02 s.
            float sliceSeconds = sliceElapsedSeconds[sliceIndex];
            sliceElapsedSeconds[sliceIndex] = 0f;

            List<Action<float>> ticks = slices[sliceIndex];

            // The count is taken before the callbacks run, so a tick added by a callback
            // waits for the slice's next turn.
            int ticksToRun = ticks.Count;

            visitingSliceIndex = sliceIndex;
            try
            {
                for (int index = 0; index < ticksToRun; index++)
                {
                    // Null when removed during the walk above; see Remove.
                    ticks[index]?.Invoke(sliceSeconds);
                }
            }
            finally
            {
                // This runs even if a callback throws, so the slice is never left marked as
                // visiting and its nulls are still cleared. Callbacks after the one that threw
                // wait for the slice's next turn.
                visitingSliceIndex = NotVisiting;
                if (visitingSliceHasRemovals)
                {
                    ticks.RemoveAll(tick => tick == null);
                    visitingSliceHasRemovals = false;
                }
            }
        }

        int SmallestSliceIndex()
        {
            int smallest = 0;
            for (int index = 1; index < SliceCount; index++)
            {
                if (slices[index].Count < slices[smallest].Count)
                {
                    smallest = index;
                }
            }

            return smallest;
        }
    }
}
