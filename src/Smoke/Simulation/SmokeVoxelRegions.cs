/*
 * Divides a block's 16×16×16 voxel grid into connected open regions around its collision boxes.
 * Each region is a number used as a bit position. Every voxel stores its region, or a marker for
 * none, and every face stores a bitmask of the regions that touch it. Results are cached per box
 * array through a ConditionalWeakTable, so an entry lasts only as long as that array. At maps a
 * point inside the block to its region. For a point in a solid voxel it falls back to the
 * lowest-numbered region on the nearest face that has any regions.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation;

public sealed partial class SmokeVoxelRegions
{
    public const int MaximumRegions = 8;
    public const int UndividedRegions = 1;
    private const int VoxelsPerBlock = 16;
    private const int VoxelCount = VoxelsPerBlock * VoxelsPerBlock * VoxelsPerBlock;
    private const int LastVoxel = VoxelsPerBlock - 1;
    /// <summary>
    /// Marks voxels that belong to no region, such as solid voxels or voxels the flood fill never
    /// reached.
    /// </summary>
    private const byte OutsideAnyRegion = byte.MaxValue;

    /// <summary>
    /// Keyed by array identity, not contents. Two arrays with equal boxes each get their own entry.
    /// </summary>
    private static readonly ConditionalWeakTable<Cuboidf[], SmokeVoxelRegions> regionsByBoxes =
        new ConditionalWeakTable<Cuboidf[], SmokeVoxelRegions>();
    private readonly byte[] regionByVoxel;
    private readonly int[] regionsByFace;

    private SmokeVoxelRegions(byte[] regionByVoxel, int[] regionsByFace)
    {
        this.regionByVoxel = regionByVoxel;
        this.regionsByFace = regionsByFace;
    }

    /// <summary>
    /// A null or empty box array has no regions, so this returns null.
    /// </summary>
    public static SmokeVoxelRegions? Of(Cuboidf[]? boxes)
    {
        return boxes == null || boxes.Length == 0
            ? null
            : regionsByBoxes.GetValue(boxes, Divide);
    }

    /// <summary>
    /// Returns a bitmask in which bit n is set when region n reaches that face.
    /// </summary>
    public int OnFace(int face) => regionsByFace[face];

    public int At(double localX, double localY, double localZ)
    {
        // Example: local (0.1, 0.5, 0.9) maps to voxel (1, 8, 14).
        byte region = regionByVoxel[
            VoxelIndex(VoxelOf(localX), VoxelOf(localY), VoxelOf(localZ))];
        return region != OutsideAnyRegion
            ? region
            : BitOperations.TrailingZeroCount(regionsByFace[
                NearestFaceWithRegions(localX, localY, localZ)]);
    }

    private int NearestFaceWithRegions(double localX, double localY, double localZ)
    {
        int nearestFace = -1;
        double nearestDistance = double.PositiveInfinity;
        for (int face = 0; face < BlockFacing.NumberOfFaces; face++)
        {
            if (regionsByFace[face] == 0) continue;
            double distance = DistanceToFace(face, localX, localY, localZ);
            // Only a strictly closer face replaces the current choice, so ties keep the face that
            // comes first in face order.
            if (nearestFace >= 0 && distance >= nearestDistance) continue;
            nearestFace = face;
            nearestDistance = distance;
        }
        return nearestFace;
    }

    private static double DistanceToFace(
        int face, double localX, double localY, double localZ)
    {
        Vec3i normal = BlockFacing.ALLFACES[face].Normali;
        // Measures along the face normal's axis. For localX = 0.2, the positive-X face is 0.8 away
        // and the negative-X face is 0.2 away.
        double axisOffset = normal.X != 0 ? localX : normal.Y != 0 ? localY : localZ;
        int sign = normal.X + normal.Y + normal.Z;
        return sign > 0 ? 1 - axisOffset : axisOffset;
    }

    private static void FillWholeVoxels(Span<bool> solid, Cuboidf box)
    {
        // Marks voxels from the first index up to, but not including, the end index on each axis.
        int firstX = SmokeCellFaces.FirstWholeVoxel(box.X1);
        int afterX = SmokeCellFaces.EndOfWholeVoxels(box.X2);
        int firstY = SmokeCellFaces.FirstWholeVoxel(box.Y1);
        int afterY = SmokeCellFaces.EndOfWholeVoxels(box.Y2);
        int firstZ = SmokeCellFaces.FirstWholeVoxel(box.Z1);
        int afterZ = SmokeCellFaces.EndOfWholeVoxels(box.Z2);
        for (int y = firstY; y < afterY; y++)
        {
            for (int z = firstZ; z < afterZ; z++)
            for (int x = firstX; x < afterX; x++)
            {
                solid[VoxelIndex(x, y, z)] = true;
            }
        }
    }

    /// <summary>
    /// Flood fill driven by an explicit stack. A voxel is labelled before it is pushed, so each
    /// voxel is pushed at most once. pendingVoxels therefore never needs more than VoxelCount
    /// (4096) entries, and every index fits in a short.
    /// </summary>
    private static void FloodFill(
        int firstVoxel, byte region, Span<bool> solid, Span<byte> regionByVoxel,
        Span<short> pendingVoxels)
    {
        int pendingVoxelCount = 0;
        regionByVoxel[firstVoxel] = region;
        pendingVoxels[pendingVoxelCount++] = (short)firstVoxel;

        while (pendingVoxelCount > 0)
        {
            // Pops from the top, so the fill explores depth first. Only coverage matters, not the
            // visiting order.
            DecodeVoxel(pendingVoxels[--pendingVoxelCount], out int x, out int y, out int z);
            foreach (BlockFacing face in BlockFacing.ALLFACES)
            {
                Vec3i direction = face.Normali;
                int nextX = x + direction.X;
                int nextY = y + direction.Y;
                int nextZ = z + direction.Z;
                // Neighbours outside the 0 to 15 grid are skipped, so regions never wrap across
                // the edges of the block.
                if (!IsInBlock(nextX) || !IsInBlock(nextY) || !IsInBlock(nextZ)) continue;

                int nextVoxel = VoxelIndex(nextX, nextY, nextZ);
                // Solid voxels and voxels that already carry a region stop the fill.
                if (solid[nextVoxel] || regionByVoxel[nextVoxel] != OutsideAnyRegion) continue;
                regionByVoxel[nextVoxel] = region;
                pendingVoxels[pendingVoxelCount++] = (short)nextVoxel;
            }
        }
    }

    private static int[] RegionsByFace(ReadOnlySpan<byte> regionByVoxel)
    {
        int[] regionsByFace = new int[BlockFacing.NumberOfFaces];
        for (int face = 0; face < BlockFacing.NumberOfFaces; face++)
        {
            Vec3i direction = BlockFacing.ALLFACES[face].Normali;
            // A positive normal uses layer 15 of its axis, and a negative normal uses layer 0.
            int faceLayer = direction.X + direction.Y + direction.Z > 0
                ? LastVoxel : 0;
            for (int b = 0; b < VoxelsPerBlock; b++)
            for (int a = 0; a < VoxelsPerBlock; a++)
            {
                int x = direction.X != 0 ? faceLayer : b;
                // The two loop counters cover the two axes lying in the face plane. For X faces
                // they are (y=b, z=a), for Y faces (x=b, z=a), and for Z faces (x=b, y=a).
                int y = direction.Y != 0 ? faceLayer : direction.X != 0 ? b : a;
                int z = direction.Z != 0 ? faceLayer : a;
                byte region = regionByVoxel[VoxelIndex(x, y, z)];
                if (region != OutsideAnyRegion) regionsByFace[face] |= 1 << region;
            }
        }
        return regionsByFace;
    }

    /// <summary>
    /// True for any voxel in the outer shell of the grid, meaning it has a coordinate of 0 or 15.
    /// </summary>
    private static bool IsOnBlockFace(int voxel)
    {
        DecodeVoxel(voxel, out int x, out int y, out int z);
        return x == 0 || x == LastVoxel ||
            y == 0 || y == LastVoxel ||
            z == 0 || z == LastVoxel;
    }

    private static bool IsInBlock(int voxelCoordinate) =>
        voxelCoordinate >= 0 && voxelCoordinate < VoxelsPerBlock;

    private static int VoxelOf(double local)
    {
        // Example: 0.5 gives voxel 8, 1.0 gives 16 and is clamped to 15, and a negative value is
        // clamped to 0. NaN and infinity give 0.
        return double.IsFinite(local)
            ? (int)Math.Clamp(Math.Floor(local * VoxelsPerBlock), 0, LastVoxel)
            : 0;
    }

    /// <summary>
    /// Y-major layout, x fastest: index = (y*16 + z)*16 + x, so (1,2,3) gives (2*16+3)*16+1
    /// = 561.
    /// </summary>
    private static int VoxelIndex(int x, int y, int z) =>
        (y * VoxelsPerBlock + z) * VoxelsPerBlock + x;

    /// <summary>
    /// The inverse of VoxelIndex. Index 561 gives x = 1, z = 35 % 16 = 3 and y = 2.
    /// </summary>
    private static void DecodeVoxel(int voxel, out int x, out int y, out int z)
    {
        x = voxel % VoxelsPerBlock;
        z = voxel / VoxelsPerBlock % VoxelsPerBlock;
        y = voxel / (VoxelsPerBlock * VoxelsPerBlock);
    }
}
