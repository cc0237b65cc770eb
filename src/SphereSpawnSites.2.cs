using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;
using RealSmoke.Smoke;

namespace RealSmoke;

/// <summary>
/// Places one emitter batch's spawns in free air around its parcel. A grid of candidate sites around the
/// parcel is measured against the nearby collision boxes, and each spawn goes to a site with room enough
/// for its radius, or to the roomiest site with its radius shrunk to fit.
/// </summary>
public sealed class SphereSpawnSites
{
    /// <summary>
    /// Metres between neighbouring candidate spawn sites.
    /// </summary>
    public const double SiteSpacing = 0.25;

    /// <summary>
    /// Metres the spawns are nudged off their site at most; sites with less room than this are not used.
    /// </summary>
    public const double MaximumNudge = 0.125;

    private const int SitesPerAxis = 3;
    /// <summary>
    /// Three sites on each of three axes: a 3x3x3 grid whose index is x + 3y + 9z.
    /// </summary>
    private const int SiteCount = 27;
    /// <summary>
    /// Offset index 1 is the parcel itself, so offsets are -1, 0 and +1 site spacings.
    /// </summary>
    private const int CenterSiteOffset = 1;
    /// <summary>
    /// Each obstacle is stored flat as min x, y, z then max x, y, z; RoomAt walks them in steps of
    /// six.
    /// </summary>
    private const int BoundsPerObstacle = 6;

    private double roomCap;
    private readonly List<double> obstacleBounds = new List<double>();
    private readonly double[] siteRooms = new double[27];
    private readonly Vec3d parcelPosition = new Vec3d();
    private readonly Vec3d siteScratch = new Vec3d();

    /// <summary>
    /// How far from the parcel a spawn can reach: the site spacing plus the largest room measured.
    /// </summary>
    public double Reach => SiteSpacing + roomCap;

    /// <summary>
    /// Call Begin, then AddObstacle for every nearby box, then Measure before any TryPlace; the
    /// room cap comes from the largest radius planned.
    /// </summary>
    public void Begin(Vec3d parcel, float largestRadius)
    {
        parcelPosition.Set(parcel);
        // A non-finite radius leaves a zero cap, so every site measures no room and nothing is
        // placed.
        roomCap = float.IsFinite(largestRadius) ? Math.Max(largestRadius, 0f) + MaximumNudge : 0;
        obstacleBounds.Clear();
    }

    public void AddObstacle(Cuboidf box, int blockX, int blockY, int blockZ)
    {
        // Box corners are block-relative, so the block coordinates move them into world space.
        obstacleBounds.Add(box.X1 + blockX);
        obstacleBounds.Add(box.Y1 + blockY);
        obstacleBounds.Add(box.Z1 + blockZ);
        obstacleBounds.Add(box.X2 + blockX);
        obstacleBounds.Add(box.Y2 + blockY);
        obstacleBounds.Add(box.Z2 + blockZ);
    }

    public void Measure()
    {
        for (int site = 0; site < SiteCount; site += 1)
        {
            var measured = RoomAt(SitePosition(site, siteScratch));
            // A site with less room than the largest nudge is marked empty (zero) so it is never
            // picked.
            siteRooms[site] = measured >= MaximumNudge ? measured : 0;
        }
    }

    public bool TryPlace(ref SphereParticleSpawn request, Random random)
    {
        float requestedRadius = request.Radius;
        if (!TryTake(requestedRadius, random,
                out request.PositionX, out request.PositionY, out request.PositionZ, out request.Radius))
            return false;

        // Strictly smaller means the room cut the radius.
        if (request.Radius < requestedRadius)
        {
            // The room cannot hold the requested radius, so the sphere keeps the smaller radius without
            // growing, and its depths are rescaled so it carries the same matter.
            request.GrowthRate = 0f;
            request.PersistentDepth = SphereParticleMotion.ConservedDepth(request.PersistentDepth, requestedRadius, request.Radius);
            request.SteamDepth = SphereParticleMotion.ConservedDepth(request.SteamDepth, requestedRadius, request.Radius);
        }
        return true;
    }

    public bool TryTake(float requestedRadius, Random random,
        out double positionX, out double positionY, out double positionZ, out float radius)
    {
        positionX = positionY = positionZ = 0;
        radius = 0;
        // A zero, negative or non-finite radius finds no site.
        int site = requestedRadius > 0f && float.IsFinite(requestedRadius) ? PickSite(requestedRadius, random) : -1;
        if (site < 0) return false;

        double room = siteRooms[site];
        // The radius never exceeds the room, so the remaining nudge limit is never negative.
        radius = RadiusWithin(Math.Min(requestedRadius, room));
        // The nudge stays within the room left after the sphere's radius.
        double limit = Math.Min(room - radius, MaximumNudge);
        var grid = SitePosition(site, siteScratch);
        positionX = grid.X + Nudge(random, limit);
        positionY = grid.Y + Nudge(random, limit);
        positionZ = grid.Z + Nudge(random, limit);
        return true;
    }

    private int PickSite(float requestedRadius, Random random)
    {
        int large = 0;
        int largest = -1;
        for (int site = 0; site < SiteCount; site += 1)
        {
            if (siteRooms[site] >= requestedRadius) large += 1;
            if (siteRooms[site] > 0 && (largest < 0 || siteRooms[site] > siteRooms[largest])) largest = site;
        }
        // When no site fits, the roomiest nonzero site is used, or -1 when every site is empty.
        if (large == 0) return largest;

        // Picks uniformly among the sites that fit the full radius; the second pass finds the
        // chosen one in index order.
        int chosen = random.Next(large);
        for (int site = 0; site < SiteCount; site += 1)
        {
            if (siteRooms[site] >= requestedRadius && chosen-- == 0) return site;
        }
        return largest;
    }

    private double RoomAt(Vec3d site)
    {
        double room = roomCap;
        // Stops early once the room is zero, since it can only shrink.
        for (int index = 0; index < obstacleBounds.Count && room > 0; index += 6)
        {
            room = Math.Min(room, SphereParticleOcclusion.SpawnRoom(
                obstacleBounds[index], obstacleBounds[index + 1], obstacleBounds[index + 2],
                obstacleBounds[index + 3], obstacleBounds[index + 4], obstacleBounds[index + 5],
                parcelPosition, site));
        }
        return room;
    }

    private Vec3d SitePosition(int site, Vec3d into)
    {
        return into.Set(parcelPosition.X + SiteOffset(site % 3), parcelPosition.Y + SiteOffset((site / 3) % 3),
            parcelPosition.Z + SiteOffset(site / 9));
    }

    private static float RadiusWithin(double room)
    {
        float radius = (float)room;
        // Rounding the double room to float can round upward; stepping down one float keeps the
        // radius within the room.
        return radius > room ? MathF.BitDecrement(radius) : radius;
    }

    private static double SiteOffset(int index)
    {
        return (index - 1) * SiteSpacing;
    }

    private static double Nudge(Random random, double limit)
    {
        return (random.NextDouble() * 2.0 - 1.0) * limit;
    }
}
