/*
 * Defines three query regions that SmokeSpatialIndex.Query reads through ISmokeQueryRegion. Each
 * region gives a bounding box through its Min and Max properties, which selects buckets, and
 * Contains, which is the exact per-parcel test. The cylinder and the sphere derive their bounds
 * from a centre and ranges and compare squared distances; the box stores its bounds directly.
 * Every boundary is inclusive.
 */
using System;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Restricts the search to a vertical cylinder, as used for a client camera.
/// </summary>
/// <remarks>
/// The center is stored as its three doubles rather than a <see cref="Vec3d"/> and its
/// squared ranges are computed once here, so the per-parcel <see cref="Contains"/>
/// forms no intermediate vector and divides nothing.
/// </remarks>
public readonly struct SmokeQueryCylinder : ISmokeQueryRegion
{
    private readonly double centerY;
    private readonly double horizontalRange;
    private readonly double horizontalRangeSquared;
    private readonly double verticalRange;

    public SmokeQueryCylinder(
        Vec3d center,
        double horizontalRange,
        double verticalRange)
    {
        // Negative ranges are rejected; a zero horizontal range accepts only points directly above
        // or below the centre.
        if (horizontalRange < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(horizontalRange));
        }

        if (verticalRange < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(verticalRange));
        }

        CenterX = center.X;
        centerY = center.Y;
        CenterZ = center.Z;
        this.horizontalRange = horizontalRange;
        horizontalRangeSquared = horizontalRange * horizontalRange;
        this.verticalRange = verticalRange;
    }

    /// <summary>
    /// The bounding box encloses the circle, so its corners lie outside the cylinder and are
    /// removed by Contains.
    /// </summary>
    public double MinX => CenterX - horizontalRange;
    public double MinY => centerY - verticalRange;
    public double MinZ => CenterZ - horizontalRange;
    public double MaxX => CenterX + horizontalRange;
    public double MaxY => centerY + verticalRange;
    public double MaxZ => CenterZ + horizontalRange;
    public double CenterX { get; }
    public double CenterZ { get; }

    public bool Contains(double x, double y, double z)
    {
        double deltaX = x - CenterX;
        double deltaZ = z - CenterZ;

        // Centre (0, 64, 0) with horizontal range 8 and vertical range 4 accepts (5, 67, 6), since
        // 25 + 36 = 61 ≤ 64 and |3| ≤ 4. It rejects (6, 64, 6), since 72 > 64.
        return deltaX * deltaX + deltaZ * deltaZ <= horizontalRangeSquared &&
            Math.Abs(y - centerY) <= verticalRange;
    }
}

/// <summary>
/// Restricts the search to an axis-aligned box, as used for updates near a player.
/// </summary>
public readonly struct SmokeQueryBox : ISmokeQueryRegion
{
    public SmokeQueryBox(
        double minX,
        double minY,
        double minZ,
        double maxX,
        double maxY,
        double maxZ)
    {
        // There is no ordering check: with any minimum above its maximum, Contains is false for
        // every point.
        MinX = minX;
        MinY = minY;
        MinZ = minZ;
        MaxX = maxX;
        MaxY = maxY;
        MaxZ = maxZ;
    }

    public double MinX { get; }
    public double MinY { get; }
    public double MinZ { get; }
    public double MaxX { get; }
    public double MaxY { get; }
    public double MaxZ { get; }
    /// <summary>
    /// Centres are the midpoints of the bounds; no Y centre is exposed.
    /// </summary>
    public double CenterX => (MinX + MaxX) / 2;
    public double CenterZ => (MinZ + MaxZ) / 2;

    public bool Contains(double x, double y, double z)
    {
        return x >= MinX && x <= MaxX &&
            y >= MinY && y <= MaxY &&
            z >= MinZ && z <= MaxZ;
    }
}

/// <summary>
/// Restricts the query to a spherical distance from its center.
/// </summary>
public readonly struct SmokeQuerySphere : ISmokeQueryRegion
{
    private readonly double centerY;
    private readonly double radius;
    private readonly double radiusSquared;

    public SmokeQuerySphere(
        double centerX,
        double centerY,
        double centerZ,
        double radius)
    {
        // A zero radius accepts only the centre itself.
        if (radius < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(radius));
        }

        CenterX = centerX;
        this.centerY = centerY;
        CenterZ = centerZ;
        this.radius = radius;
        radiusSquared = radius * radius;
    }

    public double MinX => CenterX - radius;
    public double MinY => centerY - radius;
    public double MinZ => CenterZ - radius;
    public double MaxX => CenterX + radius;
    public double MaxY => centerY + radius;
    public double MaxZ => CenterZ + radius;
    public double CenterX { get; }
    public double CenterZ { get; }

    public bool Contains(double x, double y, double z)
    {
        double deltaX = x - CenterX;
        double deltaY = y - centerY;
        double deltaZ = z - CenterZ;

        // A radius of 2 centred at the origin accepts (1, 1, 1), at squared distance 3 ≤ 4.
        return deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ <= radiusSquared;
    }
}
