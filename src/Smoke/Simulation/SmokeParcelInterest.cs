using System;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// An origin already crossing the boundary remains in interest until it passes
/// an ordinary 10 percent buffer. Once this camera culls it, it must re-enter
/// the wire threshold before replication resumes.
/// </summary>
public static class SmokeParcelInterest
{
    /// <summary>
    /// Exiting interest takes 10 percent more distance than entering: 100 blocks enters, 110 exits.
    /// </summary>
    private const double ExitDistanceMultiplier = 1 + 0.1;

    public static double QueryDistance(double effectiveDistance) =>
        Math.Max(0, effectiveDistance) * ExitDistanceMultiplier;

    public static bool Contains(
        double distanceSquared, double effectiveDistance, bool wasInterested)
    {
        double distance = wasInterested
            ? QueryDistance(effectiveDistance)
            : Math.Max(0, effectiveDistance);
        // Compared squared so no square root is needed; negative distances count as zero.
        return distanceSquared <= distance * distance;
    }
}
