/*
 * Estimates a spawner's live sphere count as the sum over plans of count × batches per second ×
 * mean life. Batch rate is the spawn-interval rate, capped at one per cycle when the cycle is
 * positive and finite.
 */
using System;

namespace RealSmoke;

public sealed class SphereParticleEstimate
{
    private readonly float limitedBatchesPerSecond;
    public double LimitedAlive { get; private set; }

    public SphereParticleEstimate(float spawnRate, float cycleSeconds)
    {
        limitedBatchesPerSecond = LimitedBatchesPerSecond(spawnRate, cycleSeconds);
    }

    public static float UnlimitedBatchesPerSecond(float spawnRate)
    {
        if (!float.IsFinite(spawnRate) || spawnRate <= 0f) return 0f;
        return 1f / SphereSmokeParticles.SpawnIntervalFor(spawnRate);
    }

    public static float LimitedBatchesPerSecond(float spawnRate, float cycleSeconds)
    {
        var unlimited = UnlimitedBatchesPerSecond(spawnRate);
        return !float.IsFinite(cycleSeconds) || cycleSeconds <= 0f
            ? unlimited
            : Math.Min(unlimited, 1f / cycleSeconds);
    }

    public void Add(in SphereParticlePlan plan)
    {
        LimitedAlive += plan.Count * limitedBatchesPerSecond *
                        SphereSmokeParticles.MeanLifeLength(plan.LifeLength);
    }
}
