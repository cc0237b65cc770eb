/*
 * Works out where a parcel should slide sideways so that it passes beside a block's collision
 * boxes rather than through them. Build projects the boxes onto a 16×16 grid of columns across one
 * face and records, for each column, the depth level from which it is clear. It adds the face and
 * which sides of the face plane are closed, then looks the 258-byte result up in a process-wide
 * cache so that equal shapes reuse one instance. TryFindDetour turns a local position into a
 * column and depth level, and if that column is blocked there it moves the position to the centre
 * of the nearest column with enough room. Per-level detour tables are built on first use and
 * shared among depth levels that see the same obstruction.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation
{
    // Detours move a parcel to the nearest column with room, at 1/16-block
    // resolution. Identical face shapes share one instance.
    public sealed class SmokePassageColumns
    {
        private const int VoxelsPerBlock = 16;
        private const int HighestVoxel = VoxelsPerBlock - 1;
        private const int ColumnCount = VoxelsPerBlock * VoxelsPerBlock;
        /// <summary>
        /// Depth levels run from 0 to 16 inclusive, because level 16 is reached once the depth
        /// measure is 1 or more, so there are 17 entries.
        /// </summary>
        private const int DepthLevelCount = VoxelsPerBlock + 1;
        /// <summary>
        /// Stored for columns blocked at every depth level. It exceeds every depth level, so the
        /// "clear at this level" test never passes for them.
        /// </summary>
        private const byte NeverClear = byte.MaxValue;
        /// <summary>
        /// Half of int.MaxValue, so adding one step in the distance transform cannot overflow.
        /// </summary>
        private const int FarFromEveryObstruction = int.MaxValue / 2;
        private const int AxisCount = 3;
        /// <summary>
        /// Bits of closedPlaneSides, one for each edge of the 16×16 grid that a neighbour lookup
        /// can step past.
        /// </summary>
        private const int PastLowU = 1;
        private const int PastHighU = 2;
        private const int PastLowV = 4;
        private const int PastHighV = 8;
        /// <summary>
        /// Cache key layout: bytes 0 to 255 hold the per-column levels, followed by the face index
        /// and the closed-side bits.
        /// </summary>
        private const int ShapeFaceByte = 256;
        private const int ShapeClosedSidesByte = 257;
        private const int ShapeLength = 258;
        /// <summary>
        /// When the cache holds this many shapes it is emptied all at once. Instances already
        /// handed out keep working.
        /// </summary>
        private const int MaximumSharedShapes = 4096;

        /// <summary>
        /// Minimum chessboard distance, in columns, that a target column should keep from every
        /// obstruction: the ceiling of BodyRadius plus one.
        /// </summary>
        private static readonly int DetourMarginColumns = (int)Math.Ceiling(SmokeParcelStore.BodyRadius) + 1;
        /// <summary>
        /// Returned when no box touches any column. Its clear-level array is null, so TryFindDetour
        /// reports no detour for it.
        /// </summary>
        public static readonly SmokePassageColumns AllClear = new();

        private static readonly object sharedShapesLock = new();
        private static readonly Dictionary<byte[], SmokePassageColumns> sharedByShape = new(ShapeComparer.Instance);
        /// <summary>
        /// Lets Build probe the cache with the stack-allocated span, so key arrays are allocated
        /// only on a miss.
        /// </summary>
        private static readonly Dictionary<byte[], SmokePassageColumns>.AlternateLookup<ReadOnlySpan<byte>> sharedByShapeSpan =
            sharedByShape.GetAlternateLookup<ReadOnlySpan<byte>>();

        private readonly FaceAxes axes;
        private readonly int closedPlaneSides;
        /// <summary>
        /// Indexed u * 16 + v. A column is clear at depth level L when its entry is at most L, and
        /// an entry of zero means clear at every level.
        /// </summary>
        private readonly byte[] clearFromDepthLevel;

        // One bit per depth level at which some column becomes clear. Levels
        // between two such bits see the same obstruction and share one result.
        private readonly int depthLevelsWhereColumnsClear;

        // Each level is built the first time a detour is asked for at it.
        private readonly DetourLevel[] detourLevels;

        /// <summary>
        /// Used only for AllClear, so all fields stay at their defaults.
        /// </summary>
        private SmokePassageColumns()
        {
        }

        private SmokePassageColumns(FaceAxes axes, int closedPlaneSides, byte[] clearFromDepthLevel)
        {
            this.axes = axes;
            this.closedPlaneSides = closedPlaneSides;
            this.clearFromDepthLevel = clearFromDepthLevel;
            detourLevels = new DetourLevel[DepthLevelCount];
            // NeverClear entries are skipped, so only the reachable levels 0 to 16 get a bit. A
            // zero entry sets bit 0.
            foreach (var level in clearFromDepthLevel)
            {
                if (level < DepthLevelCount)
                {
                    depthLevelsWhereColumnsClear |= 1 << level;
                }
            }
        }

        public static SmokePassageColumns Build(int face, Cuboidf[] nearBoxes, int openFaces)
        {
            var axes = new FaceAxes(face);
            Span<byte> shape = stackalloc byte[256 + 2];
            if (!Rasterize(axes, nearBoxes, shape[..256]))
            {
                return AllClear;
            }

            // A bit is set for each side of the face plane whose neighbouring block face is
            // missing from openFaces. DistanceAt then treats that side as a wall.
            var closedPlaneSides = ClosedSideBit(openFaces, axes.U, -1, PastLowU)
                | ClosedSideBit(openFaces, axes.U, 1, PastHighU)
                | ClosedSideBit(openFaces, axes.V, -1, PastLowV)
                | ClosedSideBit(openFaces, axes.V, 1, PastHighV);
            shape[256] = (byte)face;
            shape[257] = (byte)closedPlaneSides;
            lock (sharedShapesLock)
            {
                if (sharedByShapeSpan.TryGetValue(shape, out var shared))
                {
                    return shared;
                }
                if (sharedByShape.Count >= MaximumSharedShapes)
                {
                    sharedByShape.Clear();
                }
                // Built inside the lock so concurrent callers share one
                // instance per shape.
                var built = new SmokePassageColumns(axes, closedPlaneSides, shape[..256].ToArray());
                // Both key and column array are heap copies, because the span lives on the stack
                // and does not outlive this call.
                sharedByShape.Add(shape.ToArray(), built);
                return built;
            }
        }

        public bool TryFindDetour(
            double localX, double localY, double localZ,
            out double targetX, out double targetY, out double targetZ)
        {
            targetX = localX;
            targetY = localY;
            targetZ = localZ;
            if (clearFromDepthLevel == null)
            {
                return false;
            }

            // With a positive normal, a local depth of 0.3 gives floor(4.8) = level 4. With a
            // negative normal, 1 - 0.3 = 0.7 gives level 11. The U and V indexes are clamped to 0
            // to 15, and depth to 0 to 16.
            var depth = Component(axes.Depth, localX, localY, localZ);
            var depthLevel = VoxelIndex(axes.DepthRunsAlongAxis ? depth : 1 - depth, VoxelsPerBlock);
            var column = VoxelIndex(Component(axes.U, localX, localY, localZ), HighestVoxel) * VoxelsPerBlock
                + VoxelIndex(Component(axes.V, localX, localY, localZ), HighestVoxel);

            // A column already clear at this depth needs no detour.
            if (clearFromDepthLevel[column] <= depthLevel)
            {
                return false;
            }

            // A null slot means nothing in this level's shared run has been built yet.
            var detourLevel = detourLevels[depthLevel] ?? ShareDetourLevel(depthLevel);
            var target = detourLevel.DetourFor(column);
            if (target < 0)
            {
                return false;
            }
            // Only U and V move, to the target column's centre. For example, target 37 is u 2, v
            // 5, giving 2.5/16 = 0.15625 and 5.5/16 = 0.34375. Depth is left unchanged.
            SetComponent(axes.U, ref targetX, ref targetY, ref targetZ, ColumnCenter(target / VoxelsPerBlock));
            SetComponent(axes.V, ref targetX, ref targetY, ref targetZ, ColumnCenter(target % VoxelsPerBlock));
            return true;
        }

        private static bool Rasterize(FaceAxes axes, Cuboidf[] boxes, Span<byte> clearFromDepthLevel)
        {
            // Each column records the depth level from which it is clear. A box
            // that reaches through to the far side blocks its columns at every level.
            bool any = false;
            foreach (var box in boxes)
            {
                if (box is null)
                {
                    continue;
                }
                var deepAlongDepth = Component(axes.Depth, box.X1, box.Y1, box.Z1);
                var shallowAlongDepth = Component(axes.Depth, box.X2, box.Y2, box.Z2);
                // The depth measure is mirrored for a negative normal, so the box's bounds are
                // swapped as well. Shallow is always the box's lowest depth measure and deep its
                // highest.
                var shallow = axes.DepthRunsAlongAxis ? deepAlongDepth : 1.0 - shallowAlongDepth;
                var deep = axes.DepthRunsAlongAxis ? shallowAlongDepth : 1.0 - deepAlongDepth;
                // A box lying entirely at depth measure 0 or below blocks nothing.
                if (deep <= 0.0)
                {
                    continue;
                }
                // Otherwise the column is blocked below ceil(deep × 16), kept within 1 to 16. For
                // example, deep 0.3 gives ceil(4.8) = 5, so the column clears from level 5.
                var blockedDepthLevel = shallow >= 1.0
                    ? NeverClear
                    : (byte)Math.Clamp((int)Math.Ceiling(deep * VoxelsPerBlock), 1, VoxelsPerBlock);
                // Half-open column range: a box spanning 0.25 to 0.5 along U covers columns 4 to
                // 7.
                var firstU = FirstColumn(Component(axes.U, box.X1, box.Y1, box.Z1));
                var endU = EndColumn(Component(axes.U, box.X2, box.Y2, box.Z2));
                var firstV = FirstColumn(Component(axes.V, box.X1, box.Y1, box.Z1));
                var endV = EndColumn(Component(axes.V, box.X2, box.Y2, box.Z2));
                for (int u = firstU; u < endU; u++)
                {
                    for (int v = firstV; v < endV; v++)
                    {
                        ref var level = ref clearFromDepthLevel[u * VoxelsPerBlock + v];
                        // Where boxes overlap, a column keeps the largest level, that is, the
                        // deepest blocking.
                        level = Math.Max(level, blockedDepthLevel);
                        any = true;
                    }
                }
            }
            return any;
        }

        private DetourLevel ShareDetourLevel(int depthLevel)
        {
            // Levels with no column clearing between them see the same
            // obstruction, so they all get this result.
            var deeper = depthLevelsWhereColumnsClear & ((2 << depthLevel) - 1);
            var shallower = depthLevelsWhereColumnsClear & ~((2 << depthLevel) - 1);
            var lowestSharedLevel = deeper == 0 ? 0 : System.Numerics.BitOperations.Log2((uint)deeper);
            // With nothing clearing above L, the run extends through level 16.
            var highestSharedLevel = shallower == 0 ? DepthLevelCount : System.Numerics.BitOperations.TrailingZeroCount(shallower);
            var shared = BuildDetourLevel(depthLevel);
            for (int level = lowestSharedLevel; level < highestSharedLevel; level++)
            {
                detourLevels[level] = shared;
            }
            return shared;
        }

        private DetourLevel BuildDetourLevel(int depthLevel)
        {
            // Clear columns start far away and blocked ones at 0. After the transform, each entry
            // is the chessboard distance to the nearest blocked column or closed edge.
            Span<int> distance = stackalloc int[ColumnCount];
            for (int voxel = 0; voxel < ColumnCount; voxel++)
            {
                distance[voxel] = clearFromDepthLevel[voxel] <= depthLevel ? FarFromEveryObstruction : 0;
            }
            MeasureDistanceToObstructions(distance);

            var widestOpening = 0;
            foreach (var distanceToObstruction in distance)
            {
                widestOpening = Math.Max(widestOpening, distanceToObstruction);
            }
            // Every column is blocked at this level, so no detour exists.
            if (widestOpening == 0)
            {
                return DetourLevel.NoPassage;
            }

            // Targets are the columns at least the body margin away from any
            // obstruction, or the widest ones when no opening is that wide.
            var requiredDistance = Math.Min(DetourMarginColumns, widestOpening);
            // Targets are counted first so the array can be allocated at its exact size. Column
            // indexes fit in a byte because there are 256 columns.
            var targets = 0;
            foreach (var distanceToObstruction in distance)
            {
                targets += distanceToObstruction >= requiredDistance ? 1 : 0;
            }
            var targetColumns = new byte[targets];
            targets = 0;
            for (int voxel = 0; voxel < ColumnCount; voxel++)
            {
                if (distance[voxel] >= requiredDistance)
                {
                    targetColumns[targets++] = (byte)voxel;
                }
            }
            return new DetourLevel(targetColumns);
        }

        private void MeasureDistanceToObstructions(Span<int> distance)
        {
            // Two-pass chessboard distance transform: a forward and a backward
            // sweep over the eight neighbours, each step costing one column.
            for (int u = 0; u < VoxelsPerBlock; u++)
            {
                for (int v = 0; v < VoxelsPerBlock; v++)
                {
                    ref var here = ref distance[u * VoxelsPerBlock + v];
                    // Reads only row u-1 and (u, v-1), which the row-major order has already
                    // settled in this sweep. The backward sweep mirrors this.
                    here = Math.Min(here, 1 + Math.Min(Math.Min(
                        DistanceAt(distance, u - 1, v - 1), DistanceAt(distance, u - 1, v)), Math.Min(
                        DistanceAt(distance, u - 1, v + 1), DistanceAt(distance, u, v - 1))));
                }
            }
            for (int u = HighestVoxel; u >= 0; u--)
            {
                for (int v = HighestVoxel; v >= 0; v--)
                {
                    ref var here = ref distance[u * VoxelsPerBlock + v];
                    here = Math.Min(here, 1 + Math.Min(Math.Min(
                        DistanceAt(distance, u + 1, v + 1), DistanceAt(distance, u + 1, v)), Math.Min(
                        DistanceAt(distance, u + 1, v - 1), DistanceAt(distance, u, v + 1))));
                }
            }
        }

        private int DistanceAt(Span<int> distance, int u, int v)
        {
            var pastLowU = u < 0;
            var pastHighU = u > HighestVoxel;
            var pastLowV = v < 0;
            var pastHighV = v > HighestVoxel;
            if (!pastLowU && !pastHighU && !pastLowV && !pastHighV)
            {
                return distance[u * VoxelsPerBlock + v];
            }

            // Beyond the block edge a closed side counts as an obstruction and
            // an open side as clear.
            var pastAnEdge = (pastLowU ? PastLowU : 0) | (pastHighU ? PastHighU : 0)
                | (pastLowV ? PastLowV : 0) | (pastHighV ? PastHighV : 0);
            // A diagonal step past a corner crosses two edges and counts as an obstruction if
            // either edge is closed.
            return (pastAnEdge & closedPlaneSides) == 0
                ? FarFromEveryObstruction
                : 0;
        }

        /// <summary>
        /// Finds the block face whose normal points along the axis with the given sign. Returns
        /// sideBit if that face's bit, indexed by position in BlockFacing.ALLFACES, is not set in
        /// openFaces, and returns closed when no face matches.
        /// </summary>
        private static int ClosedSideBit(int openFaces, int axis, int sign, int sideBit)
        {
            for (int face = 0; face < 6; face++)
            {
                var normal = BlockFacing.ALLFACES[face].Normali;
                if (Component(axis, normal.X, normal.Y, normal.Z) == sign)
                {
                    return (openFaces & (1 << face)) == 0 ? sideBit : 0;
                }
            }
            return sideBit;
        }

        /// <summary>
        /// Floors to 1/16 steps and clamps to 0..highest, so positions outside the block fall on
        /// edge voxels.
        /// </summary>
        private static int VoxelIndex(double local, int highest)
            => Math.Clamp((int)Math.Floor(local * VoxelsPerBlock), 0, highest);

        /// <summary>
        /// FirstColumn and EndColumn bound a half-open range within 0 to 16.
        /// </summary>
        private static int FirstColumn(double local)
            => Math.Clamp((int)Math.Floor(local * VoxelsPerBlock), 0, VoxelsPerBlock);

        private static int EndColumn(double local)
            => Math.Clamp((int)Math.Ceiling(local * VoxelsPerBlock), 0, VoxelsPerBlock);

        private static double ColumnCenter(int column) => (column + 0.5) / VoxelsPerBlock;

        private static double Component(int axis, double x, double y, double z)
            => axis == 0 ? x : axis == 1 ? y : z;

        private static void SetComponent(int axis, ref double x, ref double y, ref double z, double value)
        {
            if (axis == 0) x = value;
            else if (axis == 1) y = value;
            else z = value;
        }

        /// <summary>
        /// For a face normal along Y, Depth is 1, U is 2 (Z) and V is 0 (X). DepthRunsAlongAxis is
        /// true for a positive normal.
        /// </summary>
        private readonly struct FaceAxes
        {
            public readonly int Depth;
            public readonly int U;
            public readonly int V;
            public readonly bool DepthRunsAlongAxis;

            public FaceAxes(int face)
            {
                var normal = BlockFacing.ALLFACES[face].Normali;
                Depth = normal.X != 0 ? 0 : normal.Y != 0 ? 1 : 2;
                DepthRunsAlongAxis = normal.X + normal.Y + normal.Z > 0;
                // The two remaining axes, in cyclic order after the depth axis.
                U = (Depth + 1) % AxisCount;
                V = (Depth + 2) % AxisCount;
            }
        }

        /// <summary>
        /// Holds the target columns of one depth level, plus a memo from each column to its nearest
        /// target that is filled as columns are asked for.
        /// </summary>
        private sealed class DetourLevel
        {
            // The detour of a column is a fixed function of the level, so it
            // is computed once and remembered.
            private const short NotYetFound = -1;
            private const int NoDetour = -1;
            public static readonly DetourLevel NoPassage = new(Array.Empty<byte>());

            private readonly byte[] targetColumns;
            private readonly short[] detourByColumn;

            public DetourLevel(byte[] targetColumns)
            {
                this.targetColumns = targetColumns;
                // A level without targets never has a detour and needs no memo.
                detourByColumn = targetColumns.Length == 0
                    ? Array.Empty<short>()
                    : new short[ColumnCount];
                Array.Fill(detourByColumn, NotYetFound);
            }

            public int DetourFor(int column)
            {
                if (targetColumns.Length == 0)
                {
                    return NoDetour;
                }
                ref var memo = ref detourByColumn[column];
                if (memo == NotYetFound)
                {
                    // The result is below 256, so it fits the short memo.
                    memo = (short)NearestTarget(column);
                }
                return memo;
            }

            /// <summary>
            /// Uses squared Euclidean distance in column units. Only a strictly smaller score
            /// replaces the current best, so ties keep the lower-numbered target. For example, from
            /// column 0, targets 18 (u 1, v 2) and 33 (u 2, v 1) both score 5, and 18 wins. The
            /// target list must not be empty, which DetourFor checks.
            /// </summary>
            private int NearestTarget(int column)
            {
                int nearest = targetColumns[0];
                int nearestScore = int.MaxValue;
                foreach (var target in targetColumns)
                {
                    var du = target / VoxelsPerBlock - column / VoxelsPerBlock;
                    var dv = target % VoxelsPerBlock - column % VoxelsPerBlock;
                    var score = du * du + dv * dv;
                    if (score < nearestScore)
                    {
                        nearest = target;
                        nearestScore = score;
                    }
                }
                return nearest;
            }
        }

        /// <summary>
        /// Compares and hashes shapes by content. The array hash delegates to the span hash, so
        /// span lookups find keys stored as arrays.
        /// </summary>
        private sealed class ShapeComparer
            : IEqualityComparer<byte[]>, IAlternateEqualityComparer<ReadOnlySpan<byte>, byte[]>
        {
            public static readonly ShapeComparer Instance = new();

            public bool Equals(byte[]? shape, byte[]? other) => shape.AsSpan().SequenceEqual(other);

            public int GetHashCode(byte[]? shape) => GetHashCode((ReadOnlySpan<byte>)shape);

            public bool Equals(ReadOnlySpan<byte> shape, byte[]? other) => shape.SequenceEqual(other);

            /// <summary>
            /// Used by the alternate lookup when an entry is added through a span key; it copies
            /// the bytes.
            /// </summary>
            public byte[] Create(ReadOnlySpan<byte> shape) => shape.ToArray();

            public int GetHashCode(ReadOnlySpan<byte> shape)
            {
                var hash = new HashCode();
                hash.AddBytes(shape);
                return hash.ToHashCode();
            }
        }
    }
}
