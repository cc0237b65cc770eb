/*
 * Places a parcel's spheres in free air around nearby collision boxes. Calls must come in order.
 * Begin sets the centre, spacing and room cap and clears old boxes. AddObstacle records each box,
 * and Measure fills every site's room once. After that, TryPlace or TryTake may run for as many
 * spheres as needed, reading those rooms without measuring again. The instance keeps its buffers
 * between parcels, and siteScratch is shared by every site position it works out.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace RealSmoke;

/// <summary>
/// Where a parcel's spheres start: a 3x3x3 grid of sites around the parcel
/// position. Collision boxes of nearby blocks are recorded, each site's free
/// room is measured once, and every sphere is then placed at a random site
/// with enough room, shrunk to fit when no site has room for its full size.
/// </summary>
public sealed class SphereSpawnSites
{
    private const int SitesPerAxis = 3;
    private const int SiteCount = SitesPerAxis * SitesPerAxis * SitesPerAxis;
    /// <summary>
    /// The centre index is 1, so each axis is offset by −1, 0 or +1 spacing, and site 13 is the
    /// parcel centre.
    /// </summary>
    private const int CenterSiteOffset = (SitesPerAxis - 1) / 2;
    private const int BoundsPerObstacle = 6;
    public const double MinimumSiteSpacing = 0.0625;

    /// <summary>
    /// Six doubles per box, minimum corner then maximum corner, in world space.
    /// </summary>
    private readonly List<double> obstacleBounds = new List<double>();
    /// <summary>
    /// Valid only after Measure. Begin does not clear it, but Measure overwrites all 27 entries.
    /// </summary>
    private readonly double[] siteRooms = new double[SiteCount];
    private readonly Vec3d parcelPosition = new Vec3d();
    private readonly Vec3d siteScratch = new Vec3d();

    /// <summary>
    /// With spacing 0.4 and a largest radius of 0.5, roomCap is 0.5 + 0.2 = 0.7 and Reach is 0.4 +
    /// 0.7 = 1.1.
    /// </summary>
    private double roomCap;
    private double siteSpacing;

    /// <summary>
    /// How far from the parcel centre a site's room can reach: the outer
    /// sites' offset plus the largest room.
    /// </summary>
    public double Reach => siteSpacing * CenterSiteOffset + roomCap;

    /// <summary>
    /// The farthest a sphere's centre may sit from its site: half the site
    /// spacing.
    /// </summary>
    private double MaximumSpawnOffset => siteSpacing / 2;

    /// <param name="parcel">The parcel position, world space.</param>
    /// <param name="largestRadius">The biggest radius a sphere may need.</param>
    /// <param name="siteSpacing">The grid spacing; <see cref="MinimumSiteSpacing"/>
    /// when not a positive finite number.</param>
    public void Begin(Vec3d parcel, float largestRadius, double siteSpacing)
    {
        parcelPosition.Set(parcel);
        // Spacing must be set before roomCap, because MaximumSpawnOffset reads it.
        this.siteSpacing = double.IsFinite(siteSpacing) && siteSpacing > 0
            ? siteSpacing
            : MinimumSiteSpacing;
        // A non-finite radius gives zero room at every site, so every later placement fails.
        roomCap = float.IsFinite(largestRadius)
            ? Math.Max(largestRadius, 0f) + MaximumSpawnOffset
            : 0;
        obstacleBounds.Clear();
    }

    /// <summary>
    /// Records one collision box at its block's world position.
    /// </summary>
    public void AddObstacle(Cuboidf box, int blockX, int blockY, int blockZ)
    {
        // Shifts the block-local box into world space, in the order RoomAt reads the bounds.
        obstacleBounds.Add(box.X1 + blockX);
        obstacleBounds.Add(box.Y1 + blockY);
        obstacleBounds.Add(box.Z1 + blockZ);
        obstacleBounds.Add(box.X2 + blockX);
        obstacleBounds.Add(box.Y2 + blockY);
        obstacleBounds.Add(box.Z2 + blockZ);
    }

    /// <summary>
    /// Each site's free room against the recorded obstacles; rooms too small
    /// to hold a visible sphere count as none. <see cref="TryPlace"/> and
    /// <see cref="TryTake"/> pick from these.
    /// </summary>
    public void Measure()
    {
        for (int site = 0; site < SiteCount; site++)
        {
            double room = RoomAt(SitePosition(site, siteScratch));
            // Rooms under 0.125 become zero, so PickSite never chooses them.
            siteRooms[site] = room >= 0.125 ? room : 0d;
        }
    }

    /// <summary>
    /// Positions the spawn at a site. A spawn shrunk to fit its site stops
    /// growing and keeps its optical depths conserved at the smaller radius.
    /// </summary>
    public bool TryPlace(ref SphereParticleSpawn request, Random random)
    {
        float requestedRadius = request.Radius;
        // The out arguments write the position and trimmed radius straight into the request, so
        // after a failure the request holds zeros there.
        if (!TryTake(requestedRadius, random, out request.PositionX, out request.PositionY, out request.PositionZ, out request.Radius))
            return false;
        if (request.Radius < requestedRadius)
        {
            // A trimmed sphere stops growing so it stays within its room, and its depths are
            // rescaled to the smaller radius.
            request.GrowthRate = 0;
            request.PersistentDepth = SphereParticleMotion.ConservedDepth(request.PersistentDepth, requestedRadius, request.Radius);
            request.SteamDepth = SphereParticleMotion.ConservedDepth(request.SteamDepth, requestedRadius, request.Radius);
        }
        return true;
    }

    /// <summary>
    /// Chooses where a sphere of the requested radius sits: a random site
    /// whose room holds the radius, or else the roomiest site, with the
    /// radius trimmed to its room. The centre is offset at random within the
    /// room left over, at most <see cref="MaximumSpawnOffset"/> per axis.
    /// </summary>
    public bool TryTake(float requestedRadius, Random random, out double positionX, out double positionY, out double positionZ, out float radius)
    {
        positionX = positionY = positionZ = 0;
        radius = 0;
        // A zero, negative or non-finite radius places nothing.
        int site = float.IsFinite(requestedRadius) && requestedRadius > 0
            ? PickSite(requestedRadius, random)
            : -1;
        if (site < 0) return false;

        double spawnRoom = siteRooms[site];
        // A request of 0.5 at a site with room 0.3 yields radius 0.3.
        radius = RadiusWithin(Math.Min(requestedRadius, spawnRoom));
        // The sphere's centre must keep its whole radius inside the room
        // found here.
        double offset = Math.Min(spawnRoom - radius, MaximumSpawnOffset);
        // siteCenter is siteScratch and stays valid only until the next SitePosition call.
        Vec3d siteCenter = SitePosition(site, siteScratch);
        positionX = siteCenter.X + SpawnOffset(random, offset);
        positionY = siteCenter.Y + SpawnOffset(random, offset);
        positionZ = siteCenter.Z + SpawnOffset(random, offset);
        return true;
    }

    /// <summary>
    /// A uniformly random site among those with room for the radius; the
    /// roomiest site when none has, -1 when no site has any room.
    /// </summary>
    private int PickSite(float requestedRadius, Random random)
    {
        int candidates = 0;
        int widest = -1;
        // One pass counts the sites that fit and tracks the roomiest; ties keep the lowest index.
        for (int index = 0; index < SiteCount; index++)
        {
            if (siteRooms[index] >= requestedRadius) candidates++;
            if (siteRooms[index] > 0 && (widest < 0 || siteRooms[index] > siteRooms[widest]))
                widest = index;
        }
        if (candidates == 0) return widest;

        // Picks the rank-th fitting site in index order, so each fitting site is equally likely.
        int rank = random.Next(candidates);
        for (int index = 0; index < SiteCount; index++)
        {
            if (siteRooms[index] < requestedRadius) continue;
            if (rank-- == 0) return index;
        }
        return widest;
    }

    private double RoomAt(Vec3d site)
    {
        double room = roomCap;
        // Room starts at roomCap and shrinks to each box's limit, and the loop stops once it
        // reaches zero.
        for (int index = 0; index < obstacleBounds.Count && room > 0; index += BoundsPerObstacle)
            room = Math.Min(room, SphereParticleOcclusion.SpawnRoom(
                obstacleBounds[index],
                obstacleBounds[index + 1],
                obstacleBounds[index + 2],
                obstacleBounds[index + 3],
                obstacleBounds[index + 4],
                obstacleBounds[index + 5],
                parcelPosition,
                site));
        return room;
    }

    /// <summary>
    /// Site positions at the spacing, indexed x-fastest.
    /// </summary>
    private Vec3d SitePosition(int site, Vec3d into) => into.Set(
        parcelPosition.X + SiteOffset(site % SitesPerAxis),
        parcelPosition.Y + SiteOffset(site / SitesPerAxis % SitesPerAxis),
        parcelPosition.Z + SiteOffset(site / (SitesPerAxis * SitesPerAxis)));

    private static float RadiusWithin(double room)
    {
        float radius = (float)room;
        // Narrowing to float can round above the room, so stepping down one float keeps the radius
        // inside it.
        return radius <= room ? radius : MathF.BitDecrement(radius);
    }

    /// <summary>Each axis's offset from the parcel centre, centre being zero.</summary>
    private double SiteOffset(int index) => (index - CenterSiteOffset) * siteSpacing;

    /// <summary>
    /// A uniform offset within ± limit along one axis.
    /// </summary>
    private static double SpawnOffset(Random random, double limit) =>
        (random.NextDouble() * 2d - 1d) * limit;
}
