/*
 * Block-cell geometry for sphere particles. A sphere records which of its block's face and edge
 * neighbours are fully solid in an 18-bit mask: faces take bits 0-5 (axis × 2 + positive side),
 * edges bits 6-17 (6 + free axis × 4 + the two other axes' positive sides); the centre and the
 * corners have no bit. The mask travels to the shader as one float, exact below 2^24, and the
 * shader discards fragments that fall into a masked cell. SpawnRoom tells spawn sites how much
 * room a collision box leaves them.
 */
using System;
using Vintagestory.API.MathTools;

namespace RealSmoke;

public static class SphereParticleOcclusion
{
    const int MaskBits = 18;
    const float FullCellSlack = 0.001f;

    /// <summary>Where a coordinate lies within its block, [0, 1).</summary>
    public static float OffsetWithinBlock(double coordinate) => (float)(coordinate - Math.Floor(coordinate));

    /// <summary>Whether a sphere at this offset within its block pokes into a neighbouring cell.</summary>
    public static bool ReachesNeighboringCell(float radius, float x, float y, float z) =>
        radius > Math.Min(x, 1f - x) || radius > Math.Min(y, 1f - y) || radius > Math.Min(z, 1f - z);

    /// <summary>Whether a block-local point lies inside any box, faces included; false without boxes.</summary>
    public static bool ContainsPoint(Cuboidf[]? boxes, float x, float y, float z)
    {
        if (boxes == null) return false;
        foreach (var box in boxes)
        {
            if (x >= box.X1 && x <= box.X2 && y >= box.Y1 && y <= box.Y2 && z >= box.Z1 && z <= box.Z2)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The mask bit of a face or edge neighbour; -1 for the cell itself, the corners and offsets
    /// beyond one block.
    /// </summary>
    public static int BitFor(int dx, int dy, int dz)
    {
        if (Math.Abs(dx) > 1 || Math.Abs(dy) > 1 || Math.Abs(dz) > 1) return -1;
        switch (Math.Abs(dx) + Math.Abs(dy) + Math.Abs(dz))
        {
            case 1:
                // E.g. (0, -1, 0) is axis 1, negative side: bit 2.
                return dx != 0 ? (dx > 0 ? 1 : 0) : dy != 0 ? (dy > 0 ? 3 : 2) : (dz > 0 ? 5 : 4);
            case 2:
                // The axis left at zero picks the group of four; the other two signs pick within it.
                if (dx == 0) return 6 + (dy > 0 ? 2 : 0) + (dz > 0 ? 1 : 0);
                if (dy == 0) return 10 + (dx > 0 ? 2 : 0) + (dz > 0 ? 1 : 0);
                return 14 + (dx > 0 ? 2 : 0) + (dy > 0 ? 1 : 0);
            default:
                return -1;
        }
    }

    public static int WithSolid(int mask, int dx, int dy, int dz)
    {
        int bit = BitFor(dx, dy, dz);
        return bit < 0 ? mask : mask | 1 << bit;
    }

    /// <summary>Whether one box covers the whole unit cell; false without boxes.</summary>
    public static bool FillsWholeCell(Cuboidf[]? boxes)
    {
        if (boxes == null) return false;
        foreach (var box in boxes)
        {
            if (box.X1 <= FullCellSlack && box.Y1 <= FullCellSlack && box.Z1 <= FullCellSlack &&
                box.X2 >= 1f - FullCellSlack && box.Y2 >= 1f - FullCellSlack && box.Z2 >= 1f - FullCellSlack)
                return true;
        }
        return false;
    }

    /// <summary>The mask as the instance float the shader reads back with int(m + 0.5).</summary>
    public static float EncodeMask(int mask) => mask & ((1 << MaskBits) - 1);

    /// <summary>
    /// How far a site is from a box: zero inside it, and zero when the way from the parcel to the
    /// site passes through it, so no sphere is placed behind a wall.
    /// </summary>
    public static double SpawnRoom(double minX, double minY, double minZ, double maxX, double maxY, double maxZ,
        Vec3d parcel, Vec3d site)
    {
        double enter = 0, exit = 1;
        if (Clip(parcel.X, site.X - parcel.X, minX, maxX, ref enter, ref exit) &&
            Clip(parcel.Y, site.Y - parcel.Y, minY, maxY, ref enter, ref exit) &&
            Clip(parcel.Z, site.Z - parcel.Z, minZ, maxZ, ref enter, ref exit))
            return 0;
        double dx = Math.Max(Math.Max(minX - site.X, 0), site.X - maxX);
        double dy = Math.Max(Math.Max(minY - site.Y, 0), site.Y - maxY);
        double dz = Math.Max(Math.Max(minZ - site.Z, 0), site.Z - maxZ);
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Narrows the segment's [enter, exit] share to one axis's slab; false once nothing is left. A
    /// segment that only grazes a face does not cross.
    /// </summary>
    static bool Clip(double start, double delta, double min, double max, ref double enter, ref double exit)
    {
        if (delta == 0) return start > min && start < max && enter < exit;
        double near = (min - start) / delta, far = (max - start) / delta;
        if (near > far) (near, far) = (far, near);
        enter = Math.Max(enter, near);
        exit = Math.Min(exit, far);
        return enter < exit;
    }
}
