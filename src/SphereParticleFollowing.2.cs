/*
 * Ties a puff to a smoke parcel so it rides the parcel's flow. AttachSource rewrites a spawn
 * relative to the parcel, and the constructor turns that spawn into follow state. Each step,
 * Advance sets the puff's velocity to transport plus a decaying drift plus a correction toward its
 * held offset from the parcel. Only puffs in the step's update group read the snapshot. A stale
 * snapshot or a missing parcel switches the puff to coasting, while too great a separation or
 * being held back by terrain, as reported through RecordCollisionSquared, starts retirement, which
 * zeroes motion and fades OpacityMultiplier to zero.
 */
using System;
using RealSmoke.Smoke.Simulation;
using Vintagestory.API.MathTools;

namespace RealSmoke;

public readonly struct SphereParticleFollowStep {
    public const int UpdateGroupCount = 4;
    internal const float TransportResponseSeconds = 3.5f;
    internal const float DriftDecaySeconds = 2f;
    public readonly int UpdateGroup;
    public readonly float Seconds;
    public readonly float TransportBlend;
    public readonly float DriftDecay;

    /// <summary>
    /// The blend factors are fixed for a given step length. For example, a 0.05 s step gives a
    /// transport blend of about 0.0142 and a drift decay of about 0.975.
    /// </summary>
    public SphereParticleFollowStep(float seconds, int updateGroup = 0) {
        UpdateGroup = updateGroup;
        Seconds = SphereParticleMotion.NonNegativeFinite(seconds);
        TransportBlend = 1f - MathF.Exp(-Seconds / TransportResponseSeconds);
        DriftDecay = MathF.Exp(-Seconds / DriftDecaySeconds);
    }
}

public struct SphereParticleFollowing {
    internal const float MinimumSlackBlocks = 2f;
    private const float CorrectionResponseSeconds = 2f;
    internal const float MaximumCorrectionSpeed = 0.3f;
    internal const float MaximumExtrapolationSeconds = 0.2f;
    internal const float MaximumSnapshotAgeSeconds = 1f;
    internal const float MaximumExcessSeparationBlocks = 3.5f;
    internal const float BlockedExcessSeparationBlocks = 1f;
    internal const float BlockedMotionShare = 0.5f;
    internal const float MaximumBlockedSeconds = 0.3f;
    internal const float RetirementSeconds = 0.4f;

    private SmokeParcelHandle sourceHandle;
    private int updateGroup;
    private float targetVelocityX;
    private float targetVelocityY;
    private float targetVelocityZ;
    private double correctionX;
    private double correctionY;
    private double correctionZ;
    private double offsetX;
    private double offsetY;
    private double offsetZ;
    private float transportX;
    private float transportY;
    private float transportZ;
    private float driftX;
    private float driftY;
    private float driftZ;
    private double excessSeparation;
    private float blockedSeconds;
    private float retirementElapsed;

    public bool IsAttached { get; private set; }
    public bool IsRetiring { get; private set; }
    public bool IsCoasting { get; private set; }

    public float OpacityMultiplier
        => IsRetiring ? Math.Max(0f, 1f - retirementElapsed / RetirementSeconds) : 1f;

    public SphereParticleFollowing(in SphereParticleSpawn spawn, long spawnOrdinal = 0) {
        this = default;
        IsAttached = spawn.HasSource;
        sourceHandle = spawn.SourceHandle;
        // Wraps negative ordinals into 0..3: ordinal -1 gives (-1 + 4) % 4 = 3.
        updateGroup = (int)((spawnOrdinal % SphereParticleFollowStep.UpdateGroupCount + SphereParticleFollowStep.UpdateGroupCount) % SphereParticleFollowStep.UpdateGroupCount);
        // The offset the puff keeps from its parcel for its whole life.
        offsetX = spawn.PositionX - spawn.SourcePositionX;
        offsetY = spawn.PositionY - spawn.SourcePositionY;
        offsetZ = spawn.PositionZ - spawn.SourcePositionZ;
        driftX = FiniteVelocity(spawn.LocalDriftX);
        driftY = FiniteVelocity(spawn.LocalDriftY);
        driftZ = FiniteVelocity(spawn.LocalDriftZ);
        // Transport is the spawn velocity minus the local drift. The target starts equal to it, so
        // the first blends do not jump.
        transportX = FiniteVelocity((double)spawn.VelocityX - driftX);
        transportY = FiniteVelocity((double)spawn.VelocityY - driftY);
        transportZ = FiniteVelocity((double)spawn.VelocityZ - driftZ);
        targetVelocityX = transportX;
        targetVelocityY = transportY;
        targetVelocityZ = transportZ;
    }

    /// <summary>
    /// The constructor reads HasSource, SourceHandle and the source position from the spawn. A
    /// spawn not passed through here therefore yields a detached puff.
    /// </summary>
    public static void AttachSource(ref SphereParticleSpawn spawn, in SpherePuffPlan plan,
        in SmokeParcelReplica source) {
        spawn.HasSource = true;
        spawn.SourceHandle = source.Handle;
        spawn.SourcePositionX = source.PositionX;
        spawn.SourcePositionY = source.PositionY;
        spawn.SourcePositionZ = source.PositionZ;
        double radialX = spawn.PositionX - source.PositionX;
        double radialZ = spawn.PositionZ - source.PositionZ;
        // The roll axis is horizontal and perpendicular to the puff's direction from the parcel:
        // radial (1, 0) gives axis (0, 0, -1). A puff straight above or below the parcel gets the
        // upright axis.
        double radialLength = Math.Sqrt(radialX * radialX + radialZ * radialZ);
        bool hasRadialAxis = double.IsFinite(radialLength) && radialLength > 0;
        spawn.RollAxisX = hasRadialAxis ? (float)(radialZ / radialLength) : 0f;
        spawn.RollAxisY = hasRadialAxis ? 0f : 1f;
        spawn.RollAxisZ = hasRadialAxis ? (float)(-radialX / radialLength) : 0f;
        // Local drift is the puff's deviation from the plan velocity, carried over onto the
        // parcel's velocity. For example, plan (0, 1, 0), spawn (0.2, 1, 0) and parcel (0.5, 0.8,
        // 0) give drift (0.2, 0, 0) and velocity (0.7, 0.8, 0).
        spawn.LocalDriftX = FiniteVelocity((double)spawn.VelocityX - plan.VelocityX);
        spawn.LocalDriftY = FiniteVelocity((double)spawn.VelocityY - plan.VelocityY);
        spawn.LocalDriftZ = FiniteVelocity((double)spawn.VelocityZ - plan.VelocityZ);
        spawn.VelocityX = FiniteVelocity(source.VelocityX + spawn.LocalDriftX);
        spawn.VelocityY = FiniteVelocity(source.VelocityY + spawn.LocalDriftY);
        spawn.VelocityZ = FiniteVelocity(source.VelocityZ + spawn.LocalDriftZ);
    }

    public void Advance(SphereParcelSnapshot snapshot, float snapshotAge, Vec3d position,
        float radius, in SphereParticleFollowStep step, Vec3f velocity) {
        // Detached puffs keep their current velocity. Attached ones have it cleared, even for a
        // zero-length step.
        if (!IsAttached) {
            return;
        }
        velocity.Set(0f, 0f, 0f);
        if (step.Seconds <= 0f) {
            return;
        }
        if (!IsRetiring && !IsCoasting) {
            if (!float.IsFinite(snapshotAge) || snapshotAge > MaximumSnapshotAgeSeconds) {
                StartCoasting();
            } else if (step.UpdateGroup == updateGroup) {
                if (snapshot is null || !snapshot.TryGet(sourceHandle, out SmokeParcelReplica source)) {
                    StartCoasting();
                } else {
                    // The parcel is extrapolated forward by the snapshot's age, capped at 0.2 s.
                    RefreshTarget(in source, Math.Clamp(snapshotAge, 0f, MaximumExtrapolationSeconds),
                        position, radius);
                }
            }
        }
        // Retirement can start inside RefreshTarget above, so this check has to follow it.
        if (IsRetiring) {
            velocity.Set(0f, 0f, 0f);
            // The fade clock stops at RetirementSeconds, where OpacityMultiplier reaches zero.
            retirementElapsed = Math.Min(RetirementSeconds, retirementElapsed + step.Seconds);
            return;
        }
        transportX = Blend(transportX, targetVelocityX, step.TransportBlend);
        transportY = Blend(transportY, targetVelocityY, step.TransportBlend);
        transportZ = Blend(transportZ, targetVelocityZ, step.TransportBlend);
        driftX *= step.DriftDecay;
        driftY *= step.DriftDecay;
        driftZ *= step.DriftDecay;
        velocity.Set(FiniteVelocity((double)transportX + driftX + correctionX),
            FiniteVelocity((double)transportY + driftY + correctionY),
            FiniteVelocity((double)transportZ + driftZ + correctionZ));
    }

    public void RecordCollisionSquared(double requestedLengthSquared, double removedLengthSquared,
        bool collided, float seconds) {
        if (!IsAttached || IsRetiring || IsCoasting) {
            return;
        }
        // A step counts as blocked when the collision removed more than half the requested length
        // (a squared share of 0.25) while the puff already lags more than one block beyond its
        // slack.
        bool blockedByTerrain = collided
            && excessSeparation > BlockedExcessSeparationBlocks
            && requestedLengthSquared > 0
            && removedLengthSquared > requestedLengthSquared
                * BlockedMotionShare * BlockedMotionShare;
        // Any unblocked step resets the timer, so retirement needs 0.3 s of consecutive blocked
        // steps.
        blockedSeconds = blockedByTerrain ? blockedSeconds + SphereParticleMotion.NonNegativeFinite(seconds) : 0f;
        if (blockedSeconds >= MaximumBlockedSeconds) {
            IsRetiring = true;
        }
    }

    /// <summary>
    /// Folds the current correction into a fixed velocity. After this, snapshot reads, collision
    /// tracking and retirement checks all stop.
    /// </summary>
    private void StartCoasting() {
        IsCoasting = true;
        targetVelocityX = transportX = FiniteVelocity(transportX + correctionX);
        targetVelocityY = transportY = FiniteVelocity(transportY + correctionY);
        targetVelocityZ = transportZ = FiniteVelocity(transportZ + correctionZ);
        correctionX = correctionY = correctionZ = 0;
        excessSeparation = 0;
        blockedSeconds = 0;
    }

    private void RefreshTarget(in SmokeParcelReplica source, float extrapolationSeconds,
        Vec3d position, float radius) {
        double sourceX = source.PositionX + offsetX + source.VelocityX * extrapolationSeconds;
        double sourceY = source.PositionY + offsetY + source.VelocityY * extrapolationSeconds;
        double sourceZ = source.PositionZ + offsetZ + source.VelocityZ * extrapolationSeconds;
        double differenceX = sourceX - position.X;
        double differenceY = sourceY - position.Y;
        double differenceZ = sourceZ - position.Z;
        double separation = differenceX * differenceX
            + differenceY * differenceY
            + differenceZ * differenceZ;
        // The slack is the radius, but at least two blocks. Beyond slack plus 3.5 blocks, or at a
        // non-finite distance, the puff retires.
        double width = Math.Max(MinimumSlackBlocks, SphereParticleMotion.NonNegativeFinite(radius));
        double maximumSeparation = width + MaximumExcessSeparationBlocks;
        // Cleared before the checks so that a retiring or in-slack puff reports no excess to the
        // blocked test.
        excessSeparation = 0;
        if (!double.IsFinite(separation) || separation > maximumSeparation * maximumSeparation) {
            IsRetiring = true;
            return;
        }
        double correctionScale = 0;
        // For example, radius 0.5 gives slack 2. At distance 3 the excess is 1, the correction
        // speed is min(0.3, 1/2) = 0.3, and the scale is 0.1, giving a pull of 0.3 per second
        // toward the held offset.
        if (separation > width * width) {
            double separationLength = Math.Sqrt(separation);
            excessSeparation = separationLength - width;
            double correctionLength = Math.Min(
                MaximumCorrectionSpeed,
                excessSeparation / CorrectionResponseSeconds);
            correctionScale = correctionLength / separationLength;
        }
        targetVelocityX = FiniteVelocity(source.VelocityX);
        targetVelocityY = FiniteVelocity(source.VelocityY);
        targetVelocityZ = FiniteVelocity(source.VelocityZ);
        correctionX = differenceX * correctionScale;
        correctionY = differenceY * correctionScale;
        correctionZ = differenceZ * correctionScale;
    }

    /// <summary>
    /// A linear mix computed in double: share 0 keeps the current value and share 1 gives the
    /// target.
    /// </summary>
    private static float Blend(float current, float target, float share)
        => (float)(current * (1.0 - share) + (double)target * share);

    /// <summary>
    /// Non-finite values and values outside float range become zero instead of being passed on.
    /// </summary>
    private static float FiniteVelocity(double value)
        => double.IsFinite(value) && Math.Abs(value) <= float.MaxValue ? (float)value : 0f;
}
