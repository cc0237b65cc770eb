using System;

namespace RealSmoke;

/// <summary>
/// Decides how the sphere particle pool is shared between what the emitters ask for.
/// </summary>
public static class SphereParticleBudget {
    /// <summary>
    /// The client setting holding the particle quality level, 0–100.
    /// </summary>
    public const string ParticleLevelSetting = "particleLevel";
    /// <summary>
    /// The level is divided by this, so 50 gives half the maximum pool.
    /// </summary>
    public const int FullParticleLevel = 100;
    /// <summary>
    /// The pool size at full particle quality.
    /// </summary>
    public const int DefaultMaximumPoolSize = 60_000;
    /// <summary>
    /// The share of the pool that the emitters' combined demand is scaled to once it exceeds the pool.
    /// </summary>
    public const double SharedPoolFraction = 0.9;

    /// <summary>
    /// The fraction of its demand a loop may spawn: all of it while the demand fits within
    /// <see cref="SharedPoolFraction"/> of the pool, otherwise the share that keeps the demand at that limit.
    /// </summary>
    public static float ShareOfDemand(int poolLimit, double demandedAlive) {
        // No demand, or an undefined one, is given its full share.
        if (double.IsNaN(demandedAlive) || demandedAlive <= 0) {
            return 1f;
        }
        if (poolLimit <= 0) {
            return 0f;
        }
        // Example: a pool of 60,000 and a demand of 108,000 give 60,000 × 0.9 / 108,000 = 0.5.
        return (float)Math.Min(1, poolLimit * SharedPoolFraction / demandedAlive);
    }

    /// <summary>
    /// Whether queueing one more batch of puffs stays within the queue's limit.
    /// </summary>
    public static bool HasQueueRoomFor(int queuedCount, int puffCount, int queueLimit)
        => (long)queuedCount + puffCount <= queueLimit;

    /// <summary>
    /// The pool size for the client's 0–100 particle quality level at a given maximum pool size. Zero when the
    /// maximum is non-positive.
    /// </summary>
    public static int PoolSizeFor(int particleLevelPercent, int maximumPoolSize) {
        if (maximumPoolSize <= 0) {
            return 0;
        }
        int level = Math.Clamp(particleLevelPercent, 0, FullParticleLevel);
        // The product is taken as long so it cannot overflow; at level 37 and 60,000 it gives
        // 22,200.
        return (int)((long)maximumPoolSize * level / FullParticleLevel);
    }
}
