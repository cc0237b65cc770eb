using System.Runtime.CompilerServices;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// The six faces of a voxel cell, and a sealed face as a six bit mask.
/// The order matches BlockFacing.ALLFACES, so a face index and the block's
/// SideSolid index are the same number.
/// </summary>
public static class SmokeCellFaces
{
    public const int FaceCount = 6;
    // Face indices in BlockFacing.ALLFACES order: north, east, south, west, up, down.
    public const int NegativeZ = 0, PositiveX = 1, PositiveZ = 2, NegativeX = 3, PositiveY = 4, NegativeY = 5;
    /// <summary>
    /// Six low bits, one per face: 0b111111, which is 63.
    /// </summary>
    public const int AllFaces = (1 << FaceCount) - 1;
    internal const int VoxelsPerBlock = 16;
    private const float FlushTolerance = 0.0001f;

    public static int SealedBit(int face)
    {
        return 1 << face;
    }

    // A shared face flows only while neither cell seals it.
    public static bool IsOpen(int sealedFacesHere, int sealedFacesOfNeighbor, int face)
    {
        return (sealedFacesHere & SealedBit(face)) == 0 &&
            (sealedFacesOfNeighbor & SealedBit(Opposite(face))) == 0;
    }

    // Smoke may enter a fully sealed below-drawing cell from below. It still cannot
    // pass horizontally through it, and a cell that seals its own upper face keeps
    // the matching outside-in transition closed.
    public static bool IsOpenToFlow(SmokeCell here, SmokeCell neighbor, int face)
    {
        if (IsOpen(here.SealedFaces, neighbor.SealedFaces, face))
        {
            return true;
        }

        // Only the upward move into a below-drawing neighbor gets past that neighbor's own seal;
        // this cell must still leave its upper face open.
        return face == BlockFacing.UP.Index &&
            neighbor.DrawsFromBelow &&
            (here.SealedFaces & SealedBit(face)) == 0;
    }

    public static int Opposite(int face)
    {
        return BlockFacing.ALLFACES[face].Opposite.Index;
    }

    // Each face is a 16x16 grid that a semiporous block rasterizes its collision
    // boxes onto. A face is sealed only when its boxes leave no voxel of that grid empty.
    public static int SealedByVoxels(Cuboidf[]? boxes)
    {
        if (boxes == null)
        {
            return 0;
        }

        int sealedFaces = 0;
        // One bool per voxel of a face, indexed bar * 16 + run; it is cleared for every face so no
        // coverage leaks from the previous one.
        Span<bool> coveredVoxels = stackalloc bool[VoxelsPerBlock * VoxelsPerBlock];
        for (int face = 0; face < FaceCount; face++)
        {
            coveredVoxels.Clear();

            Vec3i normal = BlockFacing.ALLFACES[face].Normali;
            for (int i = 0; i < boxes.Length; i++)
            {
                Cuboidf box = boxes[i];
                if (box != null && IsFlushWith(box, normal))
                {
                    Cover(coveredVoxels, box, normal);
                }
            }

            // A face seals only when every one of its 256 voxels is covered by some flush box; an
            // empty box array seals nothing.
            if (!coveredVoxels.Contains(false))
            {
                sealedFaces |= SealedBit(face);
            }
        }

        return sealedFaces;
    }

    // The vertical face smoke leaves through: up when it is lighter than the air
    // around it, down when it is heavier.
    public static int AlongBuoyancy(int buoyancySign)
    {
        return buoyancySign > 0 ? BlockFacing.UP.Index : BlockFacing.DOWN.Index;
    }

    // A box seals a face only when it touches that face from inside the block, so a
    // floating slab seals neither.
    private static bool IsFlushWith(Cuboidf box, Vec3i normal)
    {
        int axis = AxisOf(normal);
        // A face whose normal points negative is touched at the box's low corner, near 0; a
        // positive face at its high corner, near 1.
        if (normal.X + normal.Y + normal.Z <= 0)
        {
            return Component(axis, box.X1, box.Y1, box.Z1) <= FlushTolerance;
        }

        return Component(axis, box.X2, box.Y2, box.Z2) >= 1 - FlushTolerance;
    }

    // A box narrower than one voxel crosses no whole voxel and covers nothing.
    private static void Cover(Span<bool> coveredVoxels, Cuboidf box, Vec3i normal)
    {
        // The two axes across the face, taken cyclically after the normal's axis, so each face
        // maps onto one fixed 16x16 grid.
        int barAxis = (AxisOf(normal) + 1) % 3;
        int runAxis = (AxisOf(normal) + 2) % 3;

        int barFrom = FirstWholeVoxel(Component(barAxis, box.X1, box.Y1, box.Z1));
        int barTo = EndOfWholeVoxels(Component(barAxis, box.X2, box.Y2, box.Z2));
        int runFrom = FirstWholeVoxel(Component(runAxis, box.X1, box.Y1, box.Z1));
        int runTo = EndOfWholeVoxels(Component(runAxis, box.X2, box.Y2, box.Z2));

        for (int bar = barFrom; bar < barTo; bar++)
        {
            for (int run = runFrom; run < runTo; run++)
            {
                coveredVoxels[bar * VoxelsPerBlock + run] = true;
            }
        }
    }

    // The first voxel that box crosses, from the side it starts on. The tolerance
    // stops float noise from widening a box by a voxel at either end.
    internal static int FirstWholeVoxel(float local)
    {
        // A box starting at 0.25 starts at voxel 4, and one starting at 0.26 starts at voxel 5,
        // since voxel 4 is only partly crossed.
        return Math.Clamp((int)Math.Ceiling(local * VoxelsPerBlock - FlushTolerance), 0, VoxelsPerBlock);
    }

    // One past the last voxel box crosses, from the side it ends on.
    internal static int EndOfWholeVoxels(float local)
    {
        // A box ending at 0.75 ends before voxel 12; at 0.74 it ends before voxel 11. When From is
        // not below To, the loops cover nothing.
        return Math.Clamp((int)Math.Floor(local * VoxelsPerBlock + FlushTolerance), 0, VoxelsPerBlock);
    }

    private static int AxisOf(Vec3i normal)
    {
        // A face normal has exactly one nonzero component.
        return normal.X != 0 ? 0 : normal.Y != 0 ? 1 : 2;
    }

    private static float Component(int axis, float x, float y, float z)
    {
        return axis switch
        {
            0 => x,
            1 => y,
            _ => z,
        };
    }
}
