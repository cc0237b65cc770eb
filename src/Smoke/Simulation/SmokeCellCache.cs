using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Caches the smoke-relevant composition of loaded blocks and drops entries in
/// reported regions.
/// </summary>
public sealed class SmokeCellCache
{
    private const int MultiblockHorizontalReach = 1;
    private const int MultiblockVerticalReach = 3;

    private readonly Func<int, int, int, SmokeCell> readCell;
    private readonly BlockCohortCache<SmokeCell> cells;
    private readonly ConcurrentQueue<BlockBox> reportedBoxes = new();
    private readonly HashSet<BlockBox> boxesThisStep = new();

    /// <param name="readCell">Read used to refresh a cached cell.</param>
    /// <param name="lifetimeSteps">Ordinals a cached cell survives between its refreshes.</param>
    /// <param name="phaseOffset">
    /// Ordinal offset applied to the recheck cadence of the cached cells.
    /// </param>
    public SmokeCellCache(Func<int, int, int, SmokeCell> readCell, int lifetimeSteps = 10,
        int phaseOffset = 0)
    {
        this.readCell = readCell ?? throw new ArgumentNullException(nameof(readCell));
        cells = new BlockCohortCache<SmokeCell>(null, lifetimeSteps, phaseOffset: phaseOffset);
        Changes = new SmokeBlockChanges(lifetimeSteps);
    }

    /// <summary>Registry of recent changes, for derived caches sharing the boundary.</summary>
    public SmokeBlockChanges Changes { get; }

    /// <summary>Number of retained cells, for diagnostics.</summary>
    public int Count => cells.Count;

    /// <summary>Marks a block region for recapture.</summary>
    /// <param name="box">Region whose retained cells should be discarded.</param>
    public void Report(BlockBox box) => reportedBoxes.Enqueue(box);

    /// <summary>Invalidates regions and advances one simulation ordinal.</summary>
    public void BeginStep()
    {
        Changes.BeginStep();

        // Reports may arrive from other threads; duplicates within one step are applied only once.
        while (reportedBoxes.TryDequeue(out BlockBox box))
        {
            if (boxesThisStep.Add(box))
            {
                Apply(box);
            }
        }

        boxesThisStep.Clear();
        // Invalidation runs before the cache advances, so this step's reads already miss the
        // removed cells.
        cells.BeginStep();
    }

    /// <summary>
    /// Composition of a block, cached for the block's recheck interval.
    /// </summary>
    public SmokeCell CellAt(int x, int y, int z)
    {
        if (cells.TryGet(x, y, z, out SmokeCell cell))
        {
            return cell;
        }

        cell = readCell(x, y, z);
        cells.Add(x, y, z, cell);
        return cell;
    }

    private void Apply(BlockBox box)
    {
        if (!box.IsSingleBlock)
        {
            // Gameplay can bulk-change a whole chunk without reporting each block.
            cells.RemoveWithin(box);
            Changes.Add(box);
            return;
        }

        // An edit that leaves the cell's composition unchanged needs no invalidation.
        if (cells.TryPeek(box.MinX, box.MinY, box.MinZ, out SmokeCell observed) &&
            observed.ReadsSameAs(readCell(box.MinX, box.MinY, box.MinZ)))
        {
            return;
        }

        // The grown area covers neighbors that may be parts of a multiblock reaching up to 3
        // blocks vertically.
        BlockBox observedArea = box.Grown(MultiblockHorizontalReach, MultiblockVerticalReach);
        cells.RemoveWithin(observedArea);
        Changes.Add(observedArea);
    }
}
