/*
 * Mutable value type grouping puff settings: a count, radius, depth, growth and timing values,
 * buoyancy, a velocity as three floats, and a tar share.
 */
using System.Collections.Concurrent;
using RealSmoke.Smoke;

namespace RealSmoke;

public struct SpherePuffPlan
{
    public int Count;
    public float StartRadius;
    public float PersistentDepth;
    public float SteamDepth;
    public float GrowthRate;
    public float LifeLength;
    public float SteamEvaporationSeconds;
    public float Buoyancy;
    public float VelocityX;
    public float VelocityY;
    public float VelocityZ;
    public float TarShare;
}
