using System;
using System.Collections.Generic;
using Vintagestory.API.Client;

namespace RealSmoke;

/// <summary>
/// Spreads emitter ticks over time slices rather than running them all at once. Each advance visits the
/// next cohort in a fixed order and hands it the time accrued since it was last visited. A new emitter
/// joins the emptiest cohort. The accumulator each emitter spends here must outlive its object, since
/// nothing else persists between ticks.
/// </summary>
public sealed class EmitterTickSchedule
{
    /// <summary>
    /// Wall-clock milliseconds one slice runs before the next cohort takes over.
    /// </summary>
    public const int SliceMilliseconds = 20;
    private const int TickIntervalMilliseconds = 1000;

    /// <summary>
    /// Slice positions per second; each cohort is visited once per full round.
    /// </summary>
    public const int CohortCount = 50;

    private const int NotVisiting = -1;

    private readonly List<Action<float>>[] cohorts = new List<Action<float>>[CohortCount];
    private readonly float[] cohortElapsedSeconds = new float[CohortCount];
    private readonly Dictionary<Action<float>, int> cohortByTick = new Dictionary<Action<float>, int>();

    private int nextCohortIndex;
    private int visitingCohortIndex = NotVisiting;
    private bool visitingCohortHasRemovals;

    public EmitterTickSchedule()
    {
        for (var index = 0; index < CohortCount; index++) cohorts[index] = new List<Action<float>>();
    }

    public void Add(Action<float> tick)
    {
        int smallest = SmallestCohortIndex();

        cohorts[smallest].Add(tick);
        // A delegate must be added only once; a second Add overwrites its cohort entry but leaves
        // the first list entry behind.
        cohortByTick[tick] = smallest;
    }

    public void Remove(Action<float> tick)
    {
        // A tick that was never added, or already removed, is ignored.
        if (!cohortByTick.Remove(tick, out int cohortIndex)) return;

        var cohort = cohorts[cohortIndex];
        int position = cohort.IndexOf(tick);
        // An emitter unloading during its own tick would reorder and skip another emitter mid-iteration,
        // so a visited cohort only marks the slot; Advance compacts once the pass completes.
        if (cohortIndex == visitingCohortIndex)
        {
            // Nulling the slot keeps the positions of the others; the Invoke loop skips nulls.
            cohort[position] = null;
            visitingCohortHasRemovals = true;
            return;
        }

        // Swapping the last entry into the gap removes in constant time; order inside a cohort
        // does not matter.
        cohort[position] = cohort[cohort.Count - 1];
        cohort.RemoveAt(cohort.Count - 1);
    }

    public void Advance(float elapsedSeconds)
    {
        // Every cohort accrues the elapsed time, and the visited one spends all it has gathered since its
        // last visit.
        for (var index = 0; index < CohortCount; index++)
            cohortElapsedSeconds[index] += elapsedSeconds;

        int slot = nextCohortIndex;
        // Advance must be called once per slice; cohorts are visited round robin.
        nextCohortIndex = (nextCohortIndex + 1) % CohortCount;
        // A cohort is visited every 50 advances, so at 20 ms per advance it receives about one
        // second.
        float due = cohortElapsedSeconds[slot];
        cohortElapsedSeconds[slot] = 0f;

        var cohort = cohorts[slot];
        visitingCohortIndex = slot;
        try
        {
            // Appends run during the pass and are beyond this frozen end.
            for (int index = 0, count = cohort.Count; index < count; index++) cohort[index]?.Invoke(due);
        }
        finally
        {
            // Reset in finally so a throwing tick does not leave later removals only marking
            // slots.
            visitingCohortIndex = NotVisiting;
            // Removals during the pass leave blank slots behind. A tick that fails still leaves the cohort
            // compacted, at the cost of skipping the emitters behind it.
            if (visitingCohortHasRemovals)
            {
                cohort.RemoveAll(tick => tick == null);
                visitingCohortHasRemovals = false;
            }
        }
    }

    private int SmallestCohortIndex()
    {
        // Ties go to the earliest in the slice order.
        int smallest = 0;
        for (var index = 1; index < CohortCount; index++)
            if (cohorts[index].Count < cohorts[smallest].Count) smallest = index;
        return smallest;
    }
}
