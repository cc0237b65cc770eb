/*
 * The plan SphereSmokeParticles.PlanSpheres builds once per parcel and CreateSpawn varies per
 * sphere: how many spheres, their shared size, depths, growth, life, drift and noise layer.
 */
namespace RealSmoke;

public struct SphereParticlePlan
{
    public int Count;
    public float DriftSpread, SpawnSiteSpacing, StartRadius, PersistentDepth, SteamDepth,
        GrowthRate, LifeLength, SteamEvaporationSeconds, Buoyancy,
        VelocityX, VelocityY, VelocityZ, TarShare;
    public byte ContentLayer;
}
