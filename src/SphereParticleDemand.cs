using System;

namespace RealSmoke;

/// <summary>
/// What the builders asked for, summed before release — the loops' Little's-law demand as one <see cref="LimitedAlive"/>
/// that <see cref="SphereParticleBudget.ShareOfDemand"/> arbitrates against the pool.
/// </summary>
public sealed class SphereParticleDemand {
    /// <summary>
    /// Sphere batches a loop of the given spawn rate wants per second: the reciprocal of its spawn interval.
    /// </summary>
    public static float UnlimitedBatchesPerSecond(float spawnRate) {
        if (!float.IsFinite(spawnRate) || spawnRate <= 0f) {
            return 0f;
        }
        // Non-positive or non-finite rates are caught above, so the division only runs on a rate
        // that passed that check.
        return 1f / SphereSmokeParticles.SpawnIntervalFor(spawnRate);
    }

    /// <summary>
    /// The same, capped at one batch per cycle of the loop.
    /// </summary>
    public static float LimitedBatchesPerSecond(float spawnRate, float cycleSeconds) {
        float unlimited = UnlimitedBatchesPerSecond(spawnRate);
        // A non-positive or non-finite cycle puts no cap on the rate.
        if (!float.IsFinite(cycleSeconds) || cycleSeconds <= 0f) {
            return unlimited;
        }
        return Math.Min(unlimited, 1f / cycleSeconds);
    }

    private readonly float limitedBatchesPerSecond;

    public double LimitedAlive { get; private set; }

    public SphereParticleDemand(float spawnRate, float cycleSeconds) {
        limitedBatchesPerSecond = LimitedBatchesPerSecond(spawnRate, cycleSeconds);
    }

    /// <summary>
    /// Little's law: alive = count × batches per second × mean life; 4 puffs, 2 batches a second
    /// and 3 s give 24.
    /// </summary>
    public void Add(in SpherePuffPlan plan)
        => LimitedAlive += plan.Count * limitedBatchesPerSecond * SphereSmokeParticles.MeanLifeLength(plan.LifeLength);
}
