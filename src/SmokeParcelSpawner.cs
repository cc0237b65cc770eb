/*
 * Plain data types used when spawning and drawing smoke parcels as particles. SphereParticleSpawn
 * holds an optional source parcel handle and position with local drift, along with the particle's
 * motion, size, content and colour values. SmokeParcelAppearance groups the amount, temperature
 * and matter values behind a parcel's look, and SmokeParcelSpawnerPass names the spawner's passes.
 */
using System.Numerics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace RealSmoke;

#region Sphere particles

/// <summary>Deterministic local motion for an externally replicated parcel.</summary>
public struct SphereParticleSpawn
{
    public bool HasSource;
    public Smoke.Simulation.SmokeParcelHandle SourceHandle;
    public double SourcePositionX, SourcePositionY, SourcePositionZ;
    public float LocalDriftX, LocalDriftY, LocalDriftZ;
    public double PositionX, PositionY, PositionZ;
    public float VelocityX, VelocityY, VelocityZ;
    public float RollAxisX, RollAxisY, RollAxisZ, RollMultiplier;
    public float Radius, GrowthRate, PersistentDepth, SteamDepth, SteamEvaporationSeconds, TarShare, Buoyancy, Bounciness;
    public float LifeLength, SourceLossFadeOutSeconds;
    public byte ColorRed, ColorGreen, ColorBlue, ColorAlpha;
    public byte HighlightRed, HighlightGreen, HighlightBlue, HighlightShare, ContentLayer;
    public int VertexFlags;
}

#endregion

public struct SmokeParcelAppearance
{
    public float Amount, Temperature;
    public float Buoyancy, Volume, PersistentMatter, SteamMatter,
        SteamEvaporationSeconds, TarShare;
}

public enum SmokeParcelSpawnerPass { None, Decode, Preparation }
