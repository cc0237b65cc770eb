using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation;

internal sealed class SearchWindowCells
{
    private readonly Func<int, int, int, SmokeCell> cellAt;
    private readonly int horizontalRadius;
    private readonly int verticalRadius;
    private readonly int horizontalSpan;
    private readonly SmokeCell[] cells;

    // Each search advances the stamp instead of clearing the cached cells.
    private readonly int[] readStamps;
    private int searchStamp;
    private int originX;
    private int originY;
    private int originZ;

    public SearchWindowCells(Func<int, int, int, SmokeCell> cellAt, int horizontalRadius, int verticalRadius)
    {
        this.cellAt = cellAt;
        this.horizontalRadius = horizontalRadius;
        this.verticalRadius = verticalRadius;
        horizontalSpan = 2 * horizontalRadius + 1;
        // Radius 3 and vertical radius 2 give a 7 * 7 * 5 window of cached reads.
        int cellCount = horizontalSpan * horizontalSpan * (2 * verticalRadius + 1);
        cells = new SmokeCell[cellCount];
        readStamps = new int[cellCount];
    }

    public void BeginSearch(int x, int y, int z)
    {
        // Clearing before overflow keeps old stamps from matching a new search.
        if (searchStamp == int.MaxValue)
        {
            Array.Clear(readStamps);
            searchStamp = 0;
        }

        searchStamp++;
        originX = x;
        originY = y;
        originZ = z;
    }

    public SmokeCell CellAt(int x, int y, int z)
    {
        int deltaX = x - originX;
        int deltaY = y - originY;
        int deltaZ = z - originZ;
        if (Math.Abs(deltaX) > horizontalRadius || Math.Abs(deltaZ) > horizontalRadius ||
            Math.Abs(deltaY) > verticalRadius)
        {
            // Reads outside the window bypass the cache and are read fresh every time.
            return cellAt(x, y, z);
        }

        int index = ((deltaY + verticalRadius) * horizontalSpan + deltaZ +
                horizontalRadius) * horizontalSpan + deltaX + horizontalRadius;
        if (readStamps[index] == searchStamp)
        {
            return cells[index];
        }

        cells[index] = cellAt(x, y, z);
        readStamps[index] = searchStamp;
        return cells[index];
    }
}

/// <summary>
/// Supplies evacuation maps per block, building each once and keeping it until
/// a nearby change invalidates it.
/// </summary>
public sealed class SmokeBlockFields
{
    private readonly Func<int, int, int, SmokeCell> cellAt;
    private readonly SmokeBlockChanges changes;
    private readonly SmokeEscapeSearch escapeSearch;
    private readonly SearchWindowCells searchCells;
    private readonly BlockCohortCache<SmokeBlockField> fields;
    private readonly int horizontalChangeReach;
    private readonly int verticalChangeReach;
    private readonly List<Cuboidf> nearBoxScratch = new();

    /// <param name="cellAt">Composition read for any block position.</param>
    /// <param name="changes">Change registry deciding when built fields remain valid.</param>
    /// <param name="horizontalReach">Horizontal map reach in blocks from a source.</param>
    /// <param name="climbGoal">Vertical map reach in blocks toward an exit.</param>
    /// <param name="phaseOffset">
    /// Ordinal offset applied to the recheck cadence of the cached fields.
    /// </param>
    public SmokeBlockFields(
        Func<int, int, int, SmokeCell> cellAt,
        SmokeBlockChanges changes,
        int horizontalReach,
        int climbGoal,
        int phaseOffset = 0)
    {
        this.cellAt = cellAt ?? throw new ArgumentNullException(nameof(cellAt));
        this.changes = changes ?? throw new ArgumentNullException(nameof(changes));
        escapeSearch = new SmokeEscapeSearch(
            IsFaceOpenToFlow,
            RegionsOnFace,
            horizontalReach,
            climbGoal);
        // The window is one block wider than the search reach because face checks also read the
        // neighbor just beyond it.
        searchCells = new SearchWindowCells(cellAt, horizontalReach + 1, climbGoal + 1);
        fields = new BlockCohortCache<SmokeBlockField>(KeepUnlessChanged, changes.LifetimeSteps,
            phaseOffset: phaseOffset);

        // A field also reads the cells touching its cell, so changes one block
        // beyond the map reach count too.
        horizontalChangeReach = horizontalReach + 1;
        verticalChangeReach = climbGoal + 1;
    }

    /// <summary>
    /// Advances the cached fields one simulation ordinal.
    /// </summary>
    public void BeginStep() => fields.BeginStep();

    /// <summary>Memoized field for a block position, built on a miss.</summary>
    public SmokeBlockField FieldAt(int x, int y, int z)
    {
        if (fields.TryGet(x, y, z, out SmokeBlockField field))
        {
            return field;
        }

        field = Build(x, y, z);
        fields.Add(x, y, z, field);
        return field;
    }

    /// <summary>Evacuation map of a buoyancy sign, shared by every smoke in the field.</summary>
    /// <param name="field">Block field whose map is requested.</param>
    /// <param name="buoyancySign">Positive upward, negative downward, zero for none.</param>
    /// <param name="region">Confinement region; 0 for an unconstrained map.</param>
    /// <returns>Cached or newly computed flow adjacent to the field.</returns>
    public SmokeFlow FlowOf(SmokeBlockField field, int buoyancySign, int region = 0)
    {
        if (buoyancySign == 0)
        {
            return SmokeFlow.None;
        }

        // Unconfined fields keep the dedicated field slots.
        if (field.Cell.Regions != null)
        {
            // Confined cells keep a flow per region instead of the two unconfined slots.
            return FlowOfRegion(field, Math.Sign(buoyancySign), region);
        }

        if (buoyancySign > 0)
        {
            return field.RisingFlow ??= FindFlow(field, 1);
        }

        return field.SinkingFlow ??= FindFlow(field, -1);
    }

    private SmokeFlow FlowOfRegion(SmokeBlockField field, int buoyancySign, int region)
    {
        // Only regions 0 to 7 have slots; any other region gets no flow.
        if (region < 0 || region >= SmokeVoxelRegions.MaximumRegions)
        {
            return SmokeFlow.None;
        }

        field.FlowByRegion ??= new SmokeFlow?[2 * SmokeVoxelRegions.MaximumRegions];
        // Even slots hold sinking flows and odd slots rising ones, e.g. region 3 rising lands in
        // slot 7.
        int slot = 2 * region + (buoyancySign > 0 ? 1 : 0);
        return field.FlowByRegion[slot] ??= FindFlow(field, buoyancySign, region);
    }

    private SmokeFlow FindFlow(SmokeBlockField field, int buoyancySign, int region = 0)
    {
        // The window must be recentred on this field before the search reads cells through it.
        searchCells.BeginSearch(field.X, field.Y, field.Z);
        return escapeSearch.FindFlow(field.X, field.Y, field.Z, buoyancySign, region);
    }

    private SmokeBlockField Build(int x, int y, int z)
    {
        SmokeCell cell = cellAt(x, y, z);

        // Collects the qualifying neighbor boxes shifted into this cell's local space.
        nearBoxScratch.Clear();

        int openFaces = 0;
        Cuboidf[][] neighborBoxesByFace = null;
        for (int face = 0; face < BlockFacing.ALLFACES.Length; face++)
        {
            Vec3i normal = BlockFacing.ALLFACES[face].Normali;
            SmokeCell neighbor = NeighborOf(x, y, z, face);
            // A closed face adds no bit and none of the neighbor's boxes.
            if (!SmokeCellFaces.IsOpen(cell.SealedFaces, neighbor.SealedFaces, face))
            {
                continue;
            }

            openFaces |= 1 << face;

            if (neighbor.CollisionBoxes == null)
            {
                continue;
            }

            (neighborBoxesByFace ??= new Cuboidf[SmokeCellFaces.FaceCount][])[face] = neighbor.CollisionBoxes;
            AddBoxesNearSharedFace(neighbor.CollisionBoxes, normal);
        }

        // Neighbor boxes collected during the loop must precede the own boxes merged in
        // NearBoxesOf.
        return new SmokeBlockField(x, y, z, cell, openFaces, NearBoxesOf(cell.CollisionBoxes), neighborBoxesByFace);
    }

    private Cuboidf[] NearBoxesOf(Cuboidf[] ownBoxes)
    {
        // The own array can be returned as is only if it holds no null entries.
        bool ownArrayIsPure = ownBoxes == null || Array.IndexOf(ownBoxes, null) < 0;
        if (nearBoxScratch.Count == 0 && ownArrayIsPure)
        {
            // With no neighbor boxes the own array is shared directly, so its reference identity
            // is kept.
            return ownBoxes;
        }

        if (ownBoxes != null)
        {
            foreach (Cuboidf box in ownBoxes)
            {
                if (box != null)
                {
                    nearBoxScratch.Add(box);
                }
            }
        }

        // Null means no boxes at all and is what marks the field as having clear passage columns.
        return nearBoxScratch.Count > 0 ? nearBoxScratch.ToArray() : null;
    }

    private bool KeepUnlessChanged(int x, int y, int z, SmokeBlockField field)
    {
        // Fields far from every recent change are kept without reading any cells.
        if (!changes.IsNear(x, y, z, horizontalChangeReach, verticalChangeReach))
        {
            return true;
        }

        if (!IsUnchanged(field))
        {
            return false;
        }

        // Cells farther away may have changed, so the cached flows are rebuilt.
        field.RisingFlow = null;
        field.SinkingFlow = null;
        field.FlowByRegion = null;
        return true;
    }

    private bool IsUnchanged(SmokeBlockField field)
    {
        // One fresh read of the containing cell proves the block unchanged:
        // everything a build read of it is a function of that composition and
        // of the six neighbor compositions checked below.
        SmokeCell fresh = cellAt(field.X, field.Y, field.Z);
        if (!fresh.ReadsSameAs(field.Cell))
        {
            return false;
        }

        for (int face = 0; face < BlockFacing.ALLFACES.Length; face++)
        {
            SmokeCell neighbor = NeighborOf(field.X, field.Y, field.Z, face);
            bool open = SmokeCellFaces.IsOpen(fresh.SealedFaces, neighbor.SealedFaces, face);
            // Neighbor boxes are compared by reference, which relies on cell readings reusing the
            // same arrays when unchanged.
            if (open != field.IsOpen(face) || (open && neighbor.CollisionBoxes != field.NeighborBoxes(face)))
            {
                return false;
            }
        }

        return true;
    }

    private SmokeCell NeighborOf(int x, int y, int z, int face)
    {
        Vec3i normal = BlockFacing.ALLFACES[face].Normali;
        return cellAt(x + normal.X, y + normal.Y, z + normal.Z);
    }

    private void AddBoxesNearSharedFace(Cuboidf[] neighborBoxes, Vec3i normal)
    {
        if (neighborBoxes == null)
        {
            return;
        }

        foreach (Cuboidf box in neighborBoxes)
        {
            if (box == null)
            {
                continue;
            }

            // Only boxes reaching within an eighth of a block of the shared face count.
            float distanceToFace = normal.X + normal.Y + normal.Z > 0
                ? AlongNormal(normal, box.X1, box.Y1, box.Z1)
                : 1f - AlongNormal(normal, box.X2, box.Y2, box.Z2);
            // The negated test also admits NaN distances; a box with its near edge 0.1 from the
            // face counts, one at 0.125 does not.
            if (!(distanceToFace >= 0.125f))
            {
                // Shifting by the normal moves the box from the neighbor's local space into this
                // cell's.
                nearBoxScratch.Add(new Cuboidf(
                    box.X1 + normal.X, box.Y1 + normal.Y, box.Z1 + normal.Z,
                    box.X2 + normal.X, box.Y2 + normal.Y, box.Z2 + normal.Z));
            }
        }
    }

    private int RegionsOnFace(int x, int y, int z, int face) => searchCells.CellAt(x, y, z).RegionsOnFace(face);

    private bool IsFaceOpenToFlow(int x, int y, int z, int face)
    {
        Vec3i normal = BlockFacing.ALLFACES[face].Normali;
        return SmokeCellFaces.IsOpenToFlow(
            searchCells.CellAt(x, y, z),
            searchCells.CellAt(x + normal.X, y + normal.Y, z + normal.Z),
            face);
    }

    // Coordinate along the axis of the normal.
    private static float AlongNormal(Vec3i normal, float x, float y, float z) =>
        normal.X != 0 ? x : normal.Y != 0 ? y : z;
}
