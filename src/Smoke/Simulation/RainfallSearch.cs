using System;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Breadth-first search for a rainy column reachable through adjacent air cells.
/// </summary>
public sealed class RainfallSearch
{
    /// <summary>
    /// Distance returned when no rainy column is reachable inside the search volume.
    /// </summary>
    public const int NotFoundDistance = 99;

    private readonly Func<int, int, int, int, bool> isPassableThroughFace;
    private readonly Func<int, int, int> rainHeightAtColumn;

    // Repeated searches stamp a small visited array instead of clearing or
    // allocating a hash set for the whole search volume.
    private int searchStamp;
    private int searchSpan;
    private int horizontalReach;
    private int verticalReach;
    private int[] visitedStampByCell = Array.Empty<int>();
    private int[] queuedCells = Array.Empty<int>();

    /// <summary>
    /// Creates a reusable rainfall search.
    /// </summary>
    /// <param name="isPassableThroughFace">
    /// Returns whether coordinates <c>x</c>, <c>y</c>, and <c>z</c> can transmit
    /// rainfall through block face <c>face</c>.
    /// </param>
    /// <param name="rainHeightAtColumn">
    /// Returns the rain-map border separating blocks where rain is present from
    /// blocks where rain is not.
    /// </param>
    /// <exception cref="ArgumentNullException">A required query delegate is <c>null</c>.</exception>
    public RainfallSearch(
        Func<int, int, int, int, bool> isPassableThroughFace,
        Func<int, int, int> rainHeightAtColumn)
    {
        this.isPassableThroughFace = isPassableThroughFace
            ?? throw new ArgumentNullException(nameof(isPassableThroughFace));

        this.rainHeightAtColumn = rainHeightAtColumn
            ?? throw new ArgumentNullException(nameof(rainHeightAtColumn));
    }

    /// <summary>
    /// Distance from a starting cell to the nearest cardinal rain hit.
    /// </summary>
    /// <param name="startX">World X coordinate of the starting cell.</param>
    /// <param name="startY">World Y coordinate of the starting cell.</param>
    /// <param name="startZ">World Z coordinate of the starting cell.</param>
    /// <param name="horizontalWidth">
    /// X/Z reach in blocks: cells whose summed X and Z offsets from
    /// <paramref name="startX"/> and <paramref name="startZ"/> are smaller in
    /// magnitude than this width are searched.
    /// </param>
    /// <param name="verticalWidth">
    /// Y reach in blocks: cells whose Y offset from <paramref name="startY"/> is
    /// smaller in magnitude than this width are searched.
    /// </param>
    /// <returns>
    /// Zero when the start cell already has rain. Otherwise, the Manhattan
    /// distance to the first passable rainy cell found, or
    /// <see cref="NotFoundDistance"/> when the volume is too small or no rainy
    /// cell is reachable.
    /// </returns>
    public int DistanceToRainfall(
        int startX,
        int startY,
        int startZ,
        int horizontalWidth,
        int verticalWidth)
    {
        // Rain height is the first Y where rain is present, so a start at or above it is already
        // rained on and needs no search.
        int firstRainyY = rainHeightAtColumn(startX, startZ);
        if (firstRainyY <= startY)
        {
            return 0;
        }

        // With a width of zero or less no neighbor can pass the strict less-than limits below, so
        // the search is skipped outright.
        if (horizontalWidth <= 0 || verticalWidth <= 0)
        {
            return NotFoundDistance;
        }

        PrepareSearch(horizontalWidth, verticalWidth);

        int queueStart = 0;
        int queueEnd = 0;
        // Offsets are relative to the start, so the start cell is always encoded as the centre of
        // the visited array.
        queuedCells[queueEnd++] = EncodeCell(0, 0, 0);

        while (queueStart < queueEnd)
        {
            DecodeCell(queuedCells[queueStart++], out int offsetX, out int offsetY, out int offsetZ);

            for (int face = 0; face < BlockFacing.ALLFACES.Length; face++)
            {
                Vec3i normal = BlockFacing.ALLFACES[face].Normali;
                int neighborOffsetX = offsetX + normal.X;
                int neighborOffsetY = offsetY + normal.Y;
                int neighborOffsetZ = offsetZ + normal.Z;

                // The configured width is a Manhattan distance limit in X and Z;
                // Y uses its own limit.
                int horizontalDistance = Math.Abs(neighborOffsetX) + Math.Abs(neighborOffsetZ);
                int verticalDistance = Math.Abs(neighborOffsetY);
                // A cell is stamped before its passability is tested, so a blocked cell is
                // rejected once and never retested from another side.
                if (horizontalDistance >= horizontalWidth || verticalDistance >= verticalWidth ||
                    !TryVisit(EncodeCell(neighborOffsetX, neighborOffsetY, neighborOffsetZ)))
                {
                    continue;
                }

                int x = startX + neighborOffsetX;
                int y = startY + neighborOffsetY;
                int z = startZ + neighborOffsetZ;

                // Passability is asked for the face through which the neighbor was entered, so the
                // same cell can be open from one side and closed from another.
                if (!isPassableThroughFace(x, y, z, face))
                {
                    continue;
                }

                if (rainHeightAtColumn(x, z) <= y)
                {
                    // Breadth-first order only approximates the shortest reachable distance; the
                    // Manhattan offset is returned, not the path length walked.
                    return horizontalDistance + verticalDistance;
                }

                queuedCells[queueEnd++] = EncodeCell(
                    neighborOffsetX,
                    neighborOffsetY,
                    neighborOffsetZ);
            }
        }

        return NotFoundDistance;
    }

    private void PrepareSearch(int horizontalWidth, int verticalWidth)
    {
        // Offsets strictly below the width reach at most width minus one, e.g. width 4 gives
        // offsets -3..3 and a span of 7.
        horizontalReach = horizontalWidth - 1;
        verticalReach = verticalWidth - 1;
        searchSpan = 2 * horizontalReach + 1;

        // Width 4 and vertical width 2 give 7 * 7 * 3 = 147 cells.
        int cellCount = searchSpan * searchSpan * (2 * verticalReach + 1);
        if (visitedStampByCell.Length < cellCount)
        {
            // When the configured search volume changes, keep the enlarged arrays.
            // The queue can contain every reachable cell once because visits are deduped.
            visitedStampByCell = new int[cellCount];
            // Each cell is queued at most once, so the cell count bounds the queue; the arrays are
            // only grown, never shrunk.
            queuedCells = new int[cellCount + 1];
            searchStamp = 0;
        }

        // Before the stamp would overflow, clearing resets every slot so stale stamps cannot match
        // a new search.
        if (searchStamp == int.MaxValue)
        {
            Array.Clear(visitedStampByCell);
            searchStamp = 0;
        }

        searchStamp++;
    }

    private bool TryVisit(int cell)
    {
        if (visitedStampByCell[cell] == searchStamp)
        {
            return false;
        }

        visitedStampByCell[cell] = searchStamp;
        return true;
    }

    private int EncodeCell(int offsetX, int offsetY, int offsetZ)
    {
        // Row-major index with X fastest, then Z, then Y; offsets are shifted by the reach so
        // every index is non-negative.
        return (((offsetY + verticalReach) * searchSpan) + offsetZ + horizontalReach) * searchSpan
            + offsetX + horizontalReach;
    }

    private void DecodeCell(int cell, out int offsetX, out int offsetY, out int offsetZ)
    {
        // Inverse of EncodeCell; only valid with the reach and span set by the same PrepareSearch
        // call.
        offsetX = cell % searchSpan - horizontalReach;

        int zAndY = cell / searchSpan;
        offsetZ = zAndY % searchSpan - horizontalReach;
        offsetY = zAndY / searchSpan - verticalReach;
    }
}
