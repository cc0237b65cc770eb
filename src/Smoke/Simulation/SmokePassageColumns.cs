/*
 * Turns the boxes of a block near one entry face into a 16 by 16 raster of depth levels, and
 * answers where a sample blocked at its depth should move across that face. Build rasterizes the
 * boxes and appends the face index and closed side bits to form a 258-byte shape. It returns one
 * shared instance per shape from a capped table guarded by a lock. TryFindDetour maps a sample to
 * a depth level and a column. For a blocked column it fetches that level's DetourLevel, which is
 * built on first use with a chessboard distance transform and then caches each column's nearest
 * target.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Records which columns of one entry face of a voxel chamber are open to the flow.
/// </summary>
/// <remarks>
/// <para>
/// Each voxel column across the face gets the depth level, counted in sixteenths
/// of a block from the face, from which the block's boxes no longer fill it.
/// A sample in a column that is still filled at its depth is moved to the centre
/// of the nearest column that is clear enough there.
/// </para>
/// <para>
/// Instances with the same rasterized shape, face and closed sides are shared.
/// </para>
/// </remarks>
public sealed class SmokePassageColumns
{
    /// <summary>A column is one voxel wide.</summary>
    private const int VoxelsPerBlock = 16;

    /// <summary>The index of the last voxel in each direction.</summary>
    private const int HighestVoxel = VoxelsPerBlock - 1;

    /// <summary>One column per voxel of the face a sample moves across.</summary>
    private const int ColumnCount = VoxelsPerBlock * VoxelsPerBlock;

    /// <summary>The depth levels 0 through <see cref="VoxelsPerBlock"/>.</summary>
    private const int DepthLevelCount = VoxelsPerBlock + 1;

    /// <summary>The depth level of a column that is never clear.</summary>
    private const byte NeverClear = byte.MaxValue;

    /// <summary>
    /// A distance no search radius reaches, and whose doubling cannot overflow.
    /// </summary>
    /// <remarks>
    /// Starts every clear column of the distance sweep, and is what a column past
    /// a side that is open reads as.
    /// </remarks>
    private const int FarFromEveryObstruction = int.MaxValue / 2;

    /// <summary>The three axes of a block.</summary>
    private const int AxisCount = 3;

    /// <summary>The closed low <c>U</c> bit of <see cref="closedPlaneSides"/>.</summary>
    private const int PastLowU = 1;

    /// <summary>The closed high <c>U</c> bit of <see cref="closedPlaneSides"/>.</summary>
    private const int PastHighU = 1 << 1;

    /// <summary>The closed low <c>V</c> bit of <see cref="closedPlaneSides"/>.</summary>
    private const int PastLowV = 1 << 2;

    /// <summary>The closed high <c>V</c> bit of <see cref="closedPlaneSides"/>.</summary>
    private const int PastHighV = 1 << 3;

    /// <summary>The byte of the shape holding the face's index.</summary>
    private const int ShapeFaceByte = ColumnCount;

    /// <summary>The closed side bits, stored in the shape so identical shapes compare equal.</summary>
    private const int ShapeClosedSidesByte = ShapeFaceByte + 1;

    /// <summary>The full shape: the rasterized face followed by its identity and closed sides.</summary>
    private const int ShapeLength = ShapeClosedSidesByte + 1;

    /// <summary>Past this many distinct shapes, the shared table is cleared.</summary>
    private const int MaximumSharedShapes = 4096;

    /// <summary>The instance with no blocked column, which never finds a detour.</summary>
    public static readonly SmokePassageColumns AllClear = new();

    /// <summary>
    /// Guards the table from a shape to the one instance that searches it, so the
    /// chambers of blocks with the same shape share a single search.
    /// </summary>
    private static readonly object sharedShapesLock = new();
    /// <summary>
    /// Keys are whole shapes, so the comparer must compare contents; a key array is allocated only
    /// when a new shape is added.
    /// </summary>
    private static readonly Dictionary<byte[], SmokePassageColumns> sharedByShape =
        new(ShapeComparer.Instance);
    /// <summary>
    /// Lets Build look up the stack-allocated shape span without first copying it into an array.
    /// </summary>
    private static readonly Dictionary<byte[], SmokePassageColumns>.AlternateLookup<
        ReadOnlySpan<byte>> sharedByShapeSpan = sharedByShape.GetAlternateLookup<ReadOnlySpan<byte>>();

    /// <summary>
    /// Left at its default for AllClear, which returns before reading it.
    /// </summary>
    private readonly FaceAxes axes;

    /// <summary>
    /// The side bits of every side across the face that is not open.
    /// </summary>
    private readonly int closedPlaneSides;

    /// <summary>
    /// The depth level from which each column is clear, or <see cref="NeverClear"/>;
    /// <see langword="null"/> for <see cref="AllClear"/>.
    /// </summary>
    private readonly byte[]? clearFromDepthLevel;

    /// <summary>
    /// The depth levels at which <see cref="clearFromDepthLevel"/> makes any column
    /// passable, so the search picks its level from the set bits instead of trying
    /// every level.
    /// </summary>
    private readonly int depthLevelsWhereColumnsClear;

    /// <summary>
    /// The search result of each depth level, built when first needed and shared by
    /// every level that has the same clear columns.
    /// </summary>
    private readonly DetourLevel?[] detourLevels;

    /// <summary>
    /// How many columns a target column must lie from every blocked one, unless no
    /// column lies that far.
    /// </summary>
    private static readonly int DetourMarginColumns = (int)Math.Ceiling(2.0) + 1;

    /// <summary>Creates <see cref="AllClear"/>.</summary>
    private SmokePassageColumns()
    {
    }

    private SmokePassageColumns(
        FaceAxes axes, int closedPlaneSides, byte[] clearFromDepthLevel)
    {
        this.axes = axes;
        this.closedPlaneSides = closedPlaneSides;
        this.clearFromDepthLevel = clearFromDepthLevel;

        // One slot per depth level 0 through 16; slots are filled lazily by ShareDetourLevel.
        detourLevels = new DetourLevel[DepthLevelCount];

        foreach (byte clearDepthLevel in clearFromDepthLevel)
        {
            // Sets bit L when some column becomes clear exactly at level L; NeverClear (255) lies
            // past level 16 and sets nothing. For column values 0, 4, 4 and 255 the mask is binary
            // 10001.
            if (clearDepthLevel < DepthLevelCount)
            {
                depthLevelsWhereColumnsClear |= 1 << clearDepthLevel;
            }
        }
    }

    /// <param name="face">Which plane the chamber's flow enters through.</param>
    /// <param name="nearBoxes">The blocking boxes near that plane.</param>
    /// <param name="openFaces">
    /// The open bit of each face, indexed as <see cref="BlockFacing.ALLFACES"/>;
    /// only the four sides across the face are read.
    /// </param>
    /// <remarks>
    /// Returns <see cref="AllClear"/> when no box covers any column.
    /// </remarks>
    public static SmokePassageColumns Build(
        int face, Cuboidf[] nearBoxes, int openFaces)
    {
        var axes = new FaceAxes(face);

        // 256 raster bytes, then the face byte and the closed side byte.
        Span<byte> shape = stackalloc byte[ShapeLength];
        // Returns AllClear without touching the shared table when no box covers any column.
        if (!Rasterize(axes, nearBoxes, shape[..ColumnCount]))
        {
            return AllClear;
        }

        // Each bit marks a side across the face whose neighbouring face is not open; DistanceAt
        // treats cells past such a side as blocked.
        int closedPlaneSides =
            ClosedSideBit(openFaces, axes.U, -1, PastLowU) |
            ClosedSideBit(openFaces, axes.U, 1, PastHighU) |
            ClosedSideBit(openFaces, axes.V, -1, PastLowV) |
            ClosedSideBit(openFaces, axes.V, 1, PastHighV);

        // The face is part of the key because the same raster on another face maps to different
        // axes and sides.
        shape[ShapeFaceByte] = (byte)face;
        shape[ShapeClosedSidesByte] = (byte)closedPlaneSides;

        lock (sharedShapesLock)
        {
            // A known shape returns the existing instance, so its depth-level caches are shared
            // too.
            if (sharedByShapeSpan.TryGetValue(shape, out SmokePassageColumns? shared))
            {
                return shared;
            }

            // Clearing drops only the table; instances already returned stay valid and keep their
            // caches, but the next identical shape gets a new instance.
            if (sharedByShape.Count >= MaximumSharedShapes)
            {
                sharedByShape.Clear();
            }

            // The raster is copied to the heap because the span lives on the stack.
            var searched = new SmokePassageColumns(
                axes, closedPlaneSides, shape[..ColumnCount].ToArray());
            sharedByShape.Add(shape.ToArray(), searched);
            return searched;
        }
    }

    /// <summary>
    /// Moves a sample whose column is still blocked at its depth to the centre of
    /// the nearest column clear enough at that depth.
    /// </summary>
    /// <remarks>
    /// Only the two coordinates across the face change; the depth coordinate is
    /// kept. Returns <see langword="false"/> and the sample unchanged when its
    /// column is clear or no target column exists.
    /// </remarks>
    public bool TryFindDetour(
        double localX, double localY, double localZ,
        out double targetX, out double targetY, out double targetZ)
    {
        targetX = localX;
        targetY = localY;
        targetZ = localZ;

        // Only AllClear has no raster, so its other fields are never read.
        if (clearFromDepthLevel is null)
        {
            return false;
        }

        double depth = Component(axes.Depth, localX, localY, localZ);
        // For a face whose normal points negative the coordinate is flipped, so both directions
        // use the same level scale as Rasterize. Levels run 0 through 16, and a depth of exactly 1
        // gives 16.
        int depthLevel = VoxelIndex(
            axes.DepthRunsAlongAxis ? depth : 1 - depth, VoxelsPerBlock);
        // The column index is 16 × U + V, with each part clamped to 0..15. For a face with depth
        // along Y, U is Z and V is X, so the local sample (0.3, 0.2, 0.7) on a positive face gets
        // level floor(3.2) = 3 and column 11 × 16 + 4 = 180.
        int column = VoxelIndex(Component(
            axes.U, localX, localY, localZ), HighestVoxel) * VoxelsPerBlock +
            VoxelIndex(Component(axes.V, localX, localY, localZ), HighestVoxel);

        // A column is clear once its level is reached; an uncovered column holds 0 and is clear at
        // every level.
        if (clearFromDepthLevel[column] <= depthLevel)
        {
            return false;
        }

        // The slot stays empty until a sample at this level, or at a level with the same clear
        // columns, asks for it.
        int target = (detourLevels[depthLevel]
            ?? ShareDetourLevel(depthLevel)).DetourFor(column);
        // The result is negative only from NoPassage, where every column is blocked at this level.
        if (target < 0)
        {
            return false;
        }

        // The sample moves to the target column's centre: column 183 gives U = (11 + 0.5) / 16 =
        // 0.71875 and V = (7 + 0.5) / 16 = 0.46875.
        SetComponent(
            axes.U, ref targetX, ref targetY, ref targetZ, ColumnCenter(target / VoxelsPerBlock));
        SetComponent(
            axes.V, ref targetX, ref targetY, ref targetZ, ColumnCenter(target % VoxelsPerBlock));
        return true;
    }

    /// <summary>
    /// Marks every column the boxes cover with the depth level from which the
    /// column is clear, counted from the chamber's face.
    /// </summary>
    /// <remarks>
    /// A box lying wholly behind the face is skipped, and one starting a whole
    /// block or more from the face marks its columns never clear.
    /// </remarks>
    private static bool Rasterize(
        FaceAxes axes, Cuboidf[] boxes, Span<byte> clearFromDepthLevel)
    {
        bool hasAnyObstruction = false;

        foreach (Cuboidf? box in boxes)
        {
            if (box is null)
            {
                continue;
            }

            // The box corners are read along the depth axis; with a negative normal the distances
            // are flipped and the low and high ends swap, as in TryFindDetour.
            double depthLow = Component(axes.Depth, box.X1, box.Y1, box.Z1);
            double depthHigh = Component(axes.Depth, box.X2, box.Y2, box.Z2);

            double distanceLow = axes.DepthRunsAlongAxis ? depthLow : 1 - depthHigh;
            double distanceHigh = axes.DepthRunsAlongAxis ? depthHigh : 1 - depthLow;

            // A box ending at or before the face blocks nothing.
            if (distanceHigh <= 0)
            {
                continue;
            }

            // The column counts as blocked up to where the box ends, even if the box starts deeper
            // in. For a positive face and a box from 0 to 0.5 along depth, ceil(0.5 × 16) = 8, so
            // the column clears from level 8. The clamp keeps a sliver thinner than a sixteenth
            // blocking level 0.
            byte depthLevel = distanceLow >= 1
                ? NeverClear
                : (byte)Math.Clamp(
                    (int)Math.Ceiling(distanceHigh * VoxelsPerBlock), 1, VoxelsPerBlock);

            // First uses floor and End uses ceiling, both clamped to 0..16, so the range is
            // half-open. A box from 0.25 to 0.5 covers columns 4 through 7, and a box of zero
            // width covers none and does not count as an obstruction.
            int firstU = FirstColumn(
                Component(axes.U, box.X1, box.Y1, box.Z1));
            int endU = EndColumn(
                Component(axes.U, box.X2, box.Y2, box.Z2));
            int firstV = FirstColumn(
                Component(axes.V, box.X1, box.Y1, box.Z1));
            int endV = EndColumn(
                Component(axes.V, box.X2, box.Y2, box.Z2));

            for (int columnU = firstU; columnU < endU; columnU++)
            {
                for (int columnV = firstV; columnV < endV; columnV++)
                {
                    ref byte shallowest = ref clearFromDepthLevel[
                        columnU * VoxelsPerBlock + columnV];
                    // Where boxes overlap, a column keeps its deepest level, and NeverClear
                    // outranks every level.
                    shallowest = Math.Max(shallowest, depthLevel);
                    hasAnyObstruction = true;
                }
            }
        }

        return hasAnyObstruction;
    }

    /// <summary>
    /// Finds which other depth levels of this chamber clear the same columns, and
    /// builds one shared result for that run of levels.
    /// </summary>
    private DetourLevel ShareDetourLevel(int depthLevel)
    {
        // Keeps bits 0 through depthLevel; using 2 << depthLevel keeps the mask valid even at
        // level 16.
        int atOrDeeper = depthLevelsWhereColumnsClear & ((2 << depthLevel) - 1);
        int shallower = depthLevelsWhereColumnsClear & ~((2 << depthLevel) - 1);

        // lowestLevel is the highest set bit at or below the level, and aboveHighestLevel is the
        // lowest set bit above it. No column changes state between them, so those levels share one
        // result. With bits 0, 4 and 9 set and level 6, levels 4 through 8 share.
        int lowestLevel = atOrDeeper == 0
            ? 0
            : BitOperations.Log2((uint)atOrDeeper);
        int aboveHighestLevel = shallower == 0
            ? DepthLevelCount
            : BitOperations.TrailingZeroCount(shallower);

        DetourLevel searched = BuildDetourLevel(depthLevel);

        // Fills every slot of the run, so later samples at those levels skip this method.
        for (int level = lowestLevel; level < aboveHighestLevel; level++)
        {
            detourLevels[level] = searched;
        }

        return searched;
    }

    /// <summary>
    /// Collects the columns that lie at least <see cref="DetourMarginColumns"/> from
    /// every blocked column and closed side at this depth level, or as far as the
    /// farthest column lies when none lies that far.
    /// </summary>
    /// <remarks>
    /// When every column is blocked, the level has no target at all.
    /// </remarks>
    private DetourLevel BuildDetourLevel(int depthLevel)
    {
        Span<int> distance = stackalloc int[ColumnCount];
        for (int column = 0; column < ColumnCount; column++)
        {
            // Clear columns start far away and blocked columns start at 0; these are the seeds of
            // the transform.
            distance[column] = clearFromDepthLevel![column] <= depthLevel
                ? FarFromEveryObstruction
                : 0;
        }

        MeasureDistanceToObstructions(distance);

        // This stays 0 only when no column is clear at this level.
        int farthestBlocked = 0;
        foreach (int passableFor in distance)
        {
            farthestBlocked = Math.Max(farthestBlocked, passableFor);
        }

        if (farthestBlocked == 0)
        {
            return DetourLevel.NoPassage;
        }

        // With the usual margin of 3, targets are the columns at least three steps from every
        // blocked column and closed side. A narrower opening lowers the margin to its own widest
        // distance: a one-column-wide strip between blocked columns has distance 1 throughout, so
        // the margin becomes 1 and the whole strip qualifies.
        int requiredMargin = Math.Min(
            DetourMarginColumns, farthestBlocked);

        // Counting first sizes the array exactly; the fill then lists targets in ascending column
        // order, which NearestTarget's tie-breaking follows.
        int targetCount = 0;

        foreach (int passableFor in distance)
        {
            targetCount += passableFor >= requiredMargin ? 1 : 0;
        }

        var targetColumns = new byte[targetCount];
        targetCount = 0;
        for (int distanceIndex = 0; distanceIndex < ColumnCount; distanceIndex++)
        {
            if (distance[distanceIndex] >= requiredMargin)
            {
                // Column indices 0..255 fit in a byte.
                targetColumns[targetCount++] = (byte)distanceIndex;
            }
        }

        return new DetourLevel(targetColumns);
    }

    /// <summary>
    /// The two raster passes of a chessboard distance transform, after which each
    /// column holds its step count to the nearest blocked column or closed side.
    /// </summary>
    /// <remarks>
    /// The first pass reads the four neighbours already visited before a column, and
    /// the second pass the four visited after it.
    /// </remarks>
    private void MeasureDistanceToObstructions(Span<int> distance)
    {
        // Every neighbour step, diagonal included, adds 1: a column beside a blocked one gets 1,
        // and a column two diagonal steps away gets 2. A column on a closed edge gets 1 because
        // the cell past that side reads 0.
        for (int columnU = 0; columnU < VoxelsPerBlock; columnU++)
        {
            for (int columnV = 0; columnV < VoxelsPerBlock; columnV++)
            {
                ref int column = ref distance[columnU * VoxelsPerBlock + columnV];

                column = Math.Min(column, 1 + Math.Min(Math.Min(
                    DistanceAt(distance, columnU - 1, columnV - 1),
                    DistanceAt(distance, columnU - 1, columnV)),
                    Math.Min(
                        DistanceAt(distance, columnU - 1, columnV + 1),
                        DistanceAt(distance, columnU, columnV - 1))));
            }
        }

        for (int columnU = HighestVoxel; columnU >= 0; columnU--)
        {
            for (int columnV = HighestVoxel; columnV >= 0; columnV--)
            {
                ref int column = ref distance[columnU * VoxelsPerBlock + columnV];

                column = Math.Min(column, 1 + Math.Min(Math.Min(
                    DistanceAt(distance, columnU + 1, columnV + 1),
                    DistanceAt(distance, columnU + 1, columnV)),
                    Math.Min(
                        DistanceAt(distance, columnU + 1, columnV - 1),
                        DistanceAt(distance, columnU, columnV + 1))));
            }
        }
    }

    /// <summary>
    /// Reads a column's distance for the sweep, where a column past this chamber's
    /// edge reads as blocked past a closed side and as far from everything past an
    /// open one.
    /// </summary>
    private int DistanceAt(Span<int> distance, int columnU, int columnV)
    {
        bool pastLowU = columnU < 0;
        bool pastHighU = columnU > HighestVoxel;
        bool pastLowV = columnV < 0;
        bool pastHighV = columnV > HighestVoxel;

        if (!pastLowU && !pastHighU && !pastLowV && !pastHighV)
        {
            return distance[columnU * VoxelsPerBlock + columnV];
        }

        // Collects the bits of every side this cell lies past; a corner lies past two sides and
        // counts as closed if either of them is.
        int pastSides =
            (pastLowU ? PastLowU : 0) | (pastHighU ? PastHighU : 0) |
            (pastLowV ? PastLowV : 0) | (pastHighV ? PastHighV : 0);

        // A closed side reads 0, like a blocked column; an open side reads far away, so it never
        // narrows the margin.
        return (pastSides & closedPlaneSides) == 0
            ? FarFromEveryObstruction
            : 0;
    }

    /// <summary>
    /// Returns <paramref name="sideBit"/> when the face on the given side of the axis
    /// is not open, and 0 when it is.
    /// </summary>
    private static int ClosedSideBit(
        int openFaces, int axis, int sign, int sideBit)
    {
        // Finds the face whose normal points to the given side of the axis, then reads the open
        // bit at that face's index in ALLFACES.
        for (int neighbor = 0; neighbor < BlockFacing.NumberOfFaces; neighbor++)
        {
            Vec3i direction = BlockFacing.ALLFACES[neighbor].Normali;
            if (Component(axis, direction.X, direction.Y, direction.Z) == sign)
            {
                return (openFaces & (1 << neighbor)) != 0 ? 0 : sideBit;
            }
        }

        // If no face matches, the side counts as closed.
        return sideBit;
    }

    /// <summary>Converts a local coordinate to its voxel axis index, clamped inside the block.</summary>
    private static int VoxelIndex(double local, int highest)
    {
        // Columns pass 15 as the highest index and depth passes 16, so a coordinate of exactly 1
        // maps to the last column but to level 16.
        return Math.Clamp((int)Math.Floor(local * VoxelsPerBlock), 0, highest);
    }

    /// <summary>Converts a local coordinate to its first covered column, clamped inside the block.</summary>
    private static int FirstColumn(double local)
    {
        return Math.Clamp((int)Math.Floor(local * VoxelsPerBlock), 0, VoxelsPerBlock);
    }

    /// <summary>Converts a coordinate to the column after its last covered one, clamped inside the block.</summary>
    private static int EndColumn(double local)
    {
        return Math.Clamp((int)Math.Ceiling(local * VoxelsPerBlock), 0, VoxelsPerBlock);
    }

    /// <summary>The local coordinate of a column's center.</summary>
    private static double ColumnCenter(int column)
    {
        // Column 0 has its centre at 0.03125 and column 15 at 0.96875.
        return (column + 0.5) / VoxelsPerBlock;
    }

    /// <summary>
    /// Axis 0 is X, 1 is Y, and any other value is Z.
    /// </summary>
    private static double Component(
        int axis, double x, double y, double z) => axis switch
    {
        0 => x,
        1 => y,
        _ => z
    };

    private static void SetComponent(
        int axis, ref double x, ref double y, ref double z, double value)
    {
        if (axis == 0)
        {
            x = value;
        }
        else if (axis == 1)
        {
            y = value;
        }
        else
        {
            z = value;
        }
    }

    /// <summary>The depth axis of a face and the two axes across it.</summary>
    private readonly struct FaceAxes
    {
        public readonly int Depth;
        public readonly int U;
        public readonly int V;

        /// <summary>Whether the face's normal points toward the positive end of its axis.</summary>
        public readonly bool DepthRunsAlongAxis;

        public FaceAxes(int face)
        {
            Vec3i normal = BlockFacing.ALLFACES[face].Normali;
            // Depth is the axis on which the face normal is nonzero.
            Depth = normal.X != 0 ? 0 : normal.Y != 0 ? 1 : 2;
            DepthRunsAlongAxis = normal.X + normal.Y + normal.Z > 0;
            // U and V are the next two axes in cyclic order: depth X gives U = Y and V = Z; depth
            // Y gives U = Z and V = X; depth Z gives U = X and V = Y.
            U = (Depth + 1) % AxisCount;
            V = (Depth + 2) % AxisCount;
        }
    }

    /// <summary>The span equality that a <c>byte[]</c> dictionary key lacks by default.</summary>
    private sealed class ShapeComparer : IEqualityComparer<byte[]>,
        IAlternateEqualityComparer<ReadOnlySpan<byte>, byte[]>
    {
        public static readonly ShapeComparer Instance = new();

        public bool Equals(byte[]? shape, byte[]? other) =>
            shape.AsSpan().SequenceEqual(other);

        /// <summary>
        /// The array hash goes through the span overload, so an array key and a span probe with the
        /// same bytes hash alike, which the span lookup needs.
        /// </summary>
        public int GetHashCode(byte[] shape) => GetHashCode((ReadOnlySpan<byte>)shape);

        public bool Equals(ReadOnlySpan<byte> shape, byte[]? other) =>
            shape.SequenceEqual(other);

        /// <summary>
        /// Builds the stored key when an entry is added through the span lookup.
        /// </summary>
        public byte[] Create(ReadOnlySpan<byte> shape) => shape.ToArray();

        public int GetHashCode(ReadOnlySpan<byte> shape)
        {
            var code = new HashCode();
            code.AddBytes(shape);
            return code.ToHashCode();
        }
    }

    /// <summary>
    /// One depth level's search, shared by every level with the same clear columns.
    /// </summary>
    /// <remarks>
    /// Each blocked column's nearest target is looked up once and kept.
    /// </remarks>
    private sealed class DetourLevel
    {
        /// <summary>A column with no answer yet.</summary>
        private const short NotYetFound = -1;

        /// <summary>Returned when this level has no target column.</summary>
        private const int NoDetour = -1;

        /// <summary>
        /// The level without any target column, where every column is blocked.
        /// </summary>
        public static readonly DetourLevel NoPassage = new([]);

        /// <summary>
        /// The chamber-local column index (<c>16 × U + V</c>) of every target column
        /// at this depth level.
        /// </summary>
        private readonly byte[] targetColumns;

        /// <summary>The nearest target of each column, <see cref="NotYetFound"/> until asked.</summary>
        private readonly short[] detourByColumn;

        public DetourLevel(byte[] targetColumns)
        {
            this.targetColumns = targetColumns;
            // NoPassage gets an empty cache because DetourFor returns before indexing it. Short
            // holds 0..255 plus the -1 sentinel, which a byte cannot.
            detourByColumn = new short[targetColumns.Length == 0 ? 0 : ColumnCount];
            Array.Fill(detourByColumn, NotYetFound);
        }

        /// <summary>The chamber-local column index of the nearest target, or <see cref="NoDetour"/>.</summary>
        public int DetourFor(int column)
        {
            if (targetColumns.Length == 0)
            {
                return NoDetour;
            }

            // Each column is searched at most once per level; later calls read the cached answer.
            ref short nearest = ref detourByColumn[column];
            if (nearest == NotYetFound)
            {
                nearest = (short)NearestTarget(column);
            }

            return nearest;
        }

        private int NearestTarget(int column)
        {
            int blockedU = column / VoxelsPerBlock;
            int blockedV = column % VoxelsPerBlock;

            // Starting from the first target is valid because DetourFor never calls this with an
            // empty list.
            int nearestColumn = targetColumns[0];
            int nearestSquared = int.MaxValue;

            foreach (byte targetColumn in targetColumns)
            {
                int deltaU = targetColumn / VoxelsPerBlock - blockedU;
                int deltaV = targetColumn % VoxelsPerBlock - blockedV;
                // Squared Euclidean distance in columns; comparing squares needs no square root.
                int squared = deltaU * deltaU + deltaV * deltaV;

                // The strict comparison keeps the lowest column index among equally near targets.
                // From blocked column (5, 5), target (5, 9) at 16 beats (8, 8) at 18.
                if (squared < nearestSquared)
                {
                    nearestColumn = targetColumn;
                    nearestSquared = squared;
                }
            }

            return nearestColumn;
        }
    }
}
