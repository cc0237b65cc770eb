/*
 * Steers one smoke particle so it rides along with a simulated smoke parcel, and decides when it
 * stops following. AttachSource prepares a spawn record against the parcel. The constructor splits
 * the spawn velocity into a transport part that tracks the parcel and a local drift that decays.
 * Advance is called each step to write the velocity to move by, and refreshes the target only on
 * steps whose update group matches the particle's own, one of four groups. On a stale snapshot it
 * passes to extrapolating, on a lost parcel to drifting, and on straying or being blocked
 * (reported through RecordCollisionSquared) to stopped; the last two fade out.
 */
using System;
using RealSmoke.Smoke.Simulation;
using Vintagestory.API.MathTools;

namespace RealSmoke;

/// <summary>
/// A mutable value type: Advance and RecordCollisionSquared change it in place, so calls made on a
/// copy lose their state.
/// </summary>
public struct SphereParticleFollowing
{
    /// <summary>
    /// Distances are in blocks and times in seconds. The slack is MinimumSlackBlocks or the radius,
    /// if larger; the pull is capped at MaximumCorrectionSpeed; a gap past slack plus
    /// MaximumExcessSeparationBlocks gives the particle up.
    /// </summary>
    internal const float MinimumSlackBlocks = 2f,
        MaximumCorrectionSpeed = 0.3f,
        MaximumExtrapolationSeconds = 0.2f, MaximumSnapshotAgeSeconds = 1f,
        MaximumExcessSeparationBlocks = 3.5f, BlockedExcessSeparationBlocks = 1f,
        BlockedMotionShare = 0.5f, MaximumBlockedSeconds = 0.3f,
        FadeOutSeconds = 0.4f;
    /// <summary>
    /// The pull's speed is the excess divided by this, before MaximumCorrectionSpeed caps it.
    /// </summary>
    private const float CorrectionResponseSeconds = 2f;

    public bool IsAttached { get; private set; }
    public bool IsFadingOut { get; private set; }
    /// <summary>
    /// Set once the snapshot is too old or the parcel is lost; from then on the target is never
    /// refreshed and the correction stays zero.
    /// </summary>
    public bool IsExtrapolating { get; private set; }
    /// <summary>
    /// Fading while not extrapolating means the particle was given up for straying or being
    /// blocked; Advance then leaves its velocity at zero.
    /// </summary>
    public bool IsStopped => IsFadingOut && !IsExtrapolating;
    /// <summary>
    /// Fading while extrapolating means the parcel was lost; the particle coasts on its frozen
    /// velocity, braked and buoyed.
    /// </summary>
    public bool IsDrifting => IsFadingOut && IsExtrapolating;

    /// <summary>The multiplier on this particle's opacity: 1 until it starts
    /// fading out, then falling to 0 over its fade-out.</summary>
    public float OpacityMultiplier => IsFadingOut
        ? Math.Max(0f, 1f - fadeOutElapsed / fadeOutDuration) : 1f;
    private SmokeParcelHandle sourceHandle;
    /// <summary>
    /// Which of four step groups refreshes this particle's target, so that snapshot lookups are
    /// spread over steps.
    /// </summary>
    private int updateGroup;
    private float targetVelocityX, targetVelocityY, targetVelocityZ;
    /// <summary>
    /// The velocity that pulls the particle back towards its place beside the parcel; zero within
    /// slack and after extrapolation starts.
    /// </summary>
    private double correctionX, correctionY, correctionZ;
    /// <summary>
    /// The particle's place relative to the parcel, fixed at spawn; the target is always the parcel
    /// position plus this offset.
    /// </summary>
    private double offsetX, offsetY, offsetZ;
    /// <summary>
    /// Transport follows the parcel's velocity; drift is the particle's own motion relative to it,
    /// decayed each step.
    /// </summary>
    private float transportX, transportY, transportZ, driftX, driftY, driftZ;
    /// <summary>
    /// The gap beyond slack at the last refresh; RecordCollisionSquared uses it to tell blocked
    /// motion from ordinary contact.
    /// </summary>
    private double excessSeparation;
    private float blockedSeconds, fadeOutElapsed, fadeOutDuration, sourceLossFadeOutSeconds, buoyancy;
    /// <summary>
    /// The parcel's outside flag at the last refresh; a drifting particle skips horizontal braking
    /// while it is set.
    /// </summary>
    private bool isOutside;

    public SphereParticleFollowing(in SphereParticleSpawn spawn, long spawnOrdinal = 0)
    {
        IsAttached = spawn.HasSource;
        sourceHandle = spawn.SourceHandle;
        // The modulo is made non-negative so a negative ordinal still lands in 0-3, e.g. -5 gives
        // (-1 + 4) % 4 = 3.
        updateGroup = (int)((spawnOrdinal % SphereParticleFollowStep.UpdateGroupCount
            + SphereParticleFollowStep.UpdateGroupCount) % SphereParticleFollowStep.UpdateGroupCount);
        offsetX = spawn.PositionX - spawn.SourcePositionX;
        offsetY = spawn.PositionY - spawn.SourcePositionY;
        offsetZ = spawn.PositionZ - spawn.SourcePositionZ;
        driftX = FiniteVelocity(spawn.LocalDriftX);
        driftY = FiniteVelocity(spawn.LocalDriftY);
        driftZ = FiniteVelocity(spawn.LocalDriftZ);
        // Transport plus drift reproduces the spawn velocity. Starting the target at that
        // transport means the first steps add no jolt.
        transportX = FiniteVelocity((double)spawn.VelocityX - driftX);
        transportY = FiniteVelocity((double)spawn.VelocityY - driftY);
        transportZ = FiniteVelocity((double)spawn.VelocityZ - driftZ);
        targetVelocityX = transportX;
        targetVelocityY = transportY;
        targetVelocityZ = transportZ;
        sourceLossFadeOutSeconds = spawn.SourceLossFadeOutSeconds;
        buoyancy = FiniteVelocity(spawn.Buoyancy);
    }

    /// <summary>
    /// Ties a spawn to a parcel before the constructor reads it. It records the handle and the
    /// parcel position, sets a roll axis tangent to the spawn's horizontal ring around the parcel,
    /// and rebases the velocity onto the parcel's.
    /// </summary>
    public static void AttachSource(
        ref SphereParticleSpawn spawn,
        in SphereParticlePlan plan,
        in SmokeParcelReplica source)
    {
        spawn.HasSource = true;
        spawn.SourceHandle = source.Handle;
        spawn.SourcePositionX = source.PositionX;
        spawn.SourcePositionY = source.PositionY;
        spawn.SourcePositionZ = source.PositionZ;
        double ringX = spawn.PositionX - source.PositionX;
        double ringZ = spawn.PositionZ - source.PositionZ;
        double ringLength = Math.Sqrt(ringX * ringX + ringZ * ringZ);
        // A spawn straight above or below the parcel has no horizontal offset, so it rolls about
        // the vertical axis rather than dividing by zero.
        bool hasRing = double.IsFinite(ringLength) && ringLength > 0.0;
        // (ringZ, 0, -ringX) is the horizontal offset turned a quarter turn, e.g. an offset of (1,
        // 0) gives the axis (0, 0, -1).
        spawn.RollAxisX = hasRing ? (float)(ringZ / ringLength) : 0f;
        spawn.RollAxisY = hasRing ? 0f : 1f;
        spawn.RollAxisZ = hasRing ? (float)(-ringX / ringLength) : 0f;
        // Local drift is the spawn's velocity beyond the plan's, and the spawn then moves with the
        // parcel plus that drift. E.g. spawn (1, 2, 0), plan (0.5, 2, 0) and parcel (0.2, 1, 0)
        // give drift (0.5, 0, 0) and velocity (0.7, 1, 0).
        spawn.LocalDriftX = FiniteVelocity(spawn.VelocityX - (double)plan.VelocityX);
        spawn.LocalDriftY = FiniteVelocity(spawn.VelocityY - (double)plan.VelocityY);
        spawn.LocalDriftZ = FiniteVelocity(spawn.VelocityZ - (double)plan.VelocityZ);
        spawn.VelocityX = FiniteVelocity(source.VelocityX + spawn.LocalDriftX);
        spawn.VelocityY = FiniteVelocity(source.VelocityY + spawn.LocalDriftY);
        spawn.VelocityZ = FiniteVelocity(source.VelocityZ + spawn.LocalDriftZ);
    }

    /// <summary>
    /// Unattached particles return before velocity is touched. Every attached call zeroes it first,
    /// so a zero-length step or a stopped particle yields no motion.
    /// </summary>
    public void Advance(SphereParcelSnapshot? snapshot, float snapshotAge, Vec3d position,
        float radius, in SphereParticleFollowStep step, Vec3f velocity)
    {
        if (!IsAttached)
        {
            return;
        }
        velocity.Set(0f, 0f, 0f);
        if (step.Seconds <= 0f)
        {
            return;
        }
        if (!IsFadingOut && !IsExtrapolating)
        {
            // The age check comes before the group check, so a snapshot older than a second ends
            // following on any step. The particle then coasts without fading, so it does not stop.
            if (!float.IsFinite(snapshotAge) || snapshotAge > MaximumSnapshotAgeSeconds)
            {
                StartExtrapolating();
            }
            else if (step.UpdateGroup == updateGroup)
            {
                // A parcel missing from the snapshot counts as lost: the particle drifts and fades
                // over its source-loss fade.
                if (snapshot == null || !snapshot.TryGet(sourceHandle, out var source))
                {
                    StartDrifting();
                }
                else
                {
                    // The snapshot's age, capped at 0.2 s, projects the parcel forward to where it
                    // should be now.
                    RefreshTarget(in source,
                        Math.Clamp(snapshotAge, 0f, MaximumExtrapolationSeconds), position, radius);
                }
            }
        }
        if (IsFadingOut)
        {
            // Capped at the duration so that OpacityMultiplier bottoms out at exactly zero.
            fadeOutElapsed = Math.Min(fadeOutDuration, fadeOutElapsed + step.Seconds);
        }
        if (IsStopped)
        {
            return;
        }
        if (IsDrifting)
        {
            Drift(in step, velocity);
            return;
        }
        // TransportBlend is the share of the gap to the target closed this step. The correction is
        // added after blending, unblended.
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

    /// <summary>
    /// Takes the squared lengths of the requested move and of the part collision removed. It counts
    /// the seconds of consecutive blocked steps, and any unblocked step resets the count.
    /// </summary>
    public void RecordCollisionSquared(double requestedLengthSquared,
        double removedLengthSquared, bool collided, float seconds)
    {
        if (!IsAttached || IsFadingOut || IsExtrapolating)
        {
            return;
        }
        // Comparing squares avoids a root: removed² > requested² × 0.25 means over half the length
        // was removed. E.g. requesting 0.4 and losing 0.3 counts; losing 0.2 does not.
        bool blockedMotion = collided && excessSeparation > BlockedExcessSeparationBlocks
            && requestedLengthSquared > 0.0
            && removedLengthSquared > requestedLengthSquared * BlockedMotionShare * BlockedMotionShare;
        blockedSeconds = blockedMotion
            ? blockedSeconds + SphereParticleMotion.NonNegativeFinite(seconds) : 0f;
        if (blockedSeconds >= MaximumBlockedSeconds)
        {
            StartFadingOut(FadeOutSeconds);
        }
    }

    private void StartFadingOut(float seconds)
    {
        IsFadingOut = true;
        // A zero or non-finite duration falls back to FadeOutSeconds, so OpacityMultiplier never
        // divides by zero.
        fadeOutDuration = float.IsFinite(seconds) && seconds > 0f ? seconds : FadeOutSeconds;
    }

    /// <summary>
    /// Drift is folded into transport first, so a particle whose parcel is lost keeps its full
    /// current velocity. StartExtrapolating then folds in the correction too.
    /// </summary>
    private void StartDrifting()
    {
        transportX = FiniteVelocity((double)transportX + driftX);
        transportY = FiniteVelocity((double)transportY + driftY);
        transportZ = FiniteVelocity((double)transportZ + driftZ);
        driftX = driftY = driftZ = 0f;
        StartExtrapolating();
        StartFadingOut(sourceLossFadeOutSeconds);
    }

    /// <summary>
    /// Indoors, horizontal speed decays by BrakeDecay each step. Buoyancy acts as an acceleration,
    /// adding buoyancy × seconds to the vertical speed.
    /// </summary>
    private void Drift(in SphereParticleFollowStep step, Vec3f velocity)
    {
        if (!isOutside)
        {
            transportX *= step.BrakeDecay;
            transportZ *= step.BrakeDecay;
        }
        transportY = FiniteVelocity(transportY + (double)buoyancy * step.Seconds);
        velocity.Set(transportX, transportY, transportZ);
    }

    private void StartExtrapolating()
    {
        IsExtrapolating = true;
        // Freeze the remaining correction into the worldline it was still
        // following; never jump or accelerate to catch a stale source.
        targetVelocityX = transportX = FiniteVelocity(transportX + correctionX);
        targetVelocityY = transportY = FiniteVelocity(transportY + correctionY);
        targetVelocityZ = transportZ = FiniteVelocity(transportZ + correctionZ);
        correctionX = correctionY = correctionZ = 0.0;
        // Excess and blocked time matter only while following, and RecordCollisionSquared ignores
        // extrapolating particles.
        excessSeparation = 0.0;
        blockedSeconds = 0f;
    }

    /// <summary>
    /// Sets desired to the vector from the particle to its place beside the parcel. Within max(2,
    /// radius) there is no pull; beyond that the pull is min(0.3, excess / 2); beyond a further
    /// 3.5, or for a non-finite gap, the particle stops. E.g. radius 1: a gap of 2.4 pulls at 0.2,
    /// 4 pulls at 0.3, 6 stops.
    /// </summary>
    private void RefreshTarget(in SmokeParcelReplica source, float extrapolationSeconds,
        Vec3d position, float radius)
    {
        double desiredX = source.PositionX + offsetX + source.VelocityX * extrapolationSeconds - position.X;
        double desiredY = source.PositionY + offsetY + source.VelocityY * extrapolationSeconds - position.Y;
        double desiredZ = source.PositionZ + offsetZ + source.VelocityZ * extrapolationSeconds - position.Z;
        double desiredSquared = desiredX * desiredX + desiredY * desiredY + desiredZ * desiredZ;
        double allowedSeparation = Math.Max(MinimumSlackBlocks, SphereParticleMotion.NonNegativeFinite(radius));
        double maximumSeparation = allowedSeparation + MaximumExcessSeparationBlocks;
        // Reset before the checks so that a particle back within slack, or given up here, carries
        // no stale excess into collision checks.
        excessSeparation = 0.0;
        if (!double.IsFinite(desiredSquared) || desiredSquared > maximumSeparation * maximumSeparation)
        {
            StartFadingOut(FadeOutSeconds);
            return;
        }
        double speed = 0.0;
        if (desiredSquared > allowedSeparation * allowedSeparation)
        {
            double desired = Math.Sqrt(desiredSquared);
            excessSeparation = desired - allowedSeparation;
            // Dividing by the distance makes desired a unit direction, so the correction's length
            // is the capped speed itself.
            speed = Math.Min(MaximumCorrectionSpeed, excessSeparation / CorrectionResponseSeconds) / desired;
        }
        isOutside = source.IsOutside;
        targetVelocityX = FiniteVelocity(source.VelocityX);
        targetVelocityY = FiniteVelocity(source.VelocityY);
        targetVelocityZ = FiniteVelocity(source.VelocityZ);
        correctionX = desiredX * speed;
        correctionY = desiredY * speed;
        correctionZ = desiredZ * speed;
    }

    /// <summary>
    /// A linear step from current towards target: share 0 keeps current and 1 lands on target, e.g.
    /// 2 towards 4 by 0.25 gives 2.5.
    /// </summary>
    private static float Blend(float current, float target, float share)
    {
        return (float)(current * (1d - share) + (double)target * share);
    }

    /// <summary>
    /// Values that are NaN, infinite or beyond float range become zero rather than flowing into
    /// positions.
    /// </summary>
    private static float FiniteVelocity(double value)
    {
        return double.IsFinite(value) && Math.Abs(value) <= float.MaxValue ? (float)value : 0f;
    }
}
