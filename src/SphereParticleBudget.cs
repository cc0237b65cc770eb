/*
 * Turns the particle-level percentage into a pool size, scales spawning so the demanded live count
 * fits 90% of the pool, and admits queue batches only while they fit.
 */
using System;

namespace RealSmoke;

public static class SphereParticleBudget
{
    public const string ParticleLevelSetting = "particleLevel";
    public const int FullParticleLevel = 100;
    public const int DefaultMaximumPoolSize = 60_000;
    public const double SharedPoolFraction = 0.90;

    public static float ShareOfDemand(int poolLimit, double demandedAlive)
    {
        // No valid demand means no pressure; an empty pool admits nothing.
        if (double.IsNaN(demandedAlive) || demandedAlive <= 0d) return 1f;
        if (poolLimit <= 0) return 0f;
        // A pool of 10,000 against a demand of 18,000 gives 9,000 / 18,000 = 0.5.
        return (float)Math.Min(1d, poolLimit * SharedPoolFraction / demandedAlive);
    }

    public static bool HasQueueRoomFor(int queuedCount, int particleCount, int queueLimit)
    {
        // Compare in 64-bit arithmetic so large counts cannot wrap the admission sum.
        return (long)queuedCount + particleCount <= queueLimit;
    }

    // Converts the player's quality percentage into a pool limit against the pool's maximum.
    public static int PoolSizeFor(int particleLevelPercent, int maximumPoolSize)
    {
        if (maximumPoolSize <= 0) return 0;
        var clamped = Math.Clamp(particleLevelPercent, 0, FullParticleLevel);
        // The long product avoids overflow. Level 150 clamps to 100 and returns the full maximum;
        // level 25 of 60,000 gives 15,000.
        return (int)((long)maximumPoolSize * clamped / FullParticleLevel);
    }
}
