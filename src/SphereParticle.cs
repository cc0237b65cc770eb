/*
 * Simulates one smoke sphere per pooled particle. Reset seeds it, OnSpawned runs an immediate slow
 * pass and staggers the later ones, and each frame TickNow or TickFollowing advances its age,
 * radius, opacity, motion and roll. UpdateBuffers then packs the sphere into per-instance floats
 * and bytes for the shader. The periodic slow pass samples light and kills the sphere in liquid or
 * when its centre lies inside a solid collision box. It also builds a bit mask of fully solid
 * neighbour blocks. An exception during spawn or advance kills only that sphere.
 */
using RealSmoke.Smoke.Simulation;
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RealSmoke;

public class SphereParticle : ParticleBase
{
    public readonly Vec3f SpinAxis = new(0f, 1f, 0f);
    public float Radius = 0.5f;
    // Radius at spawn; the growth law scales off this rather than Radius.
    public float StartRadius = 0.5f;
    public float SpinAngle;
    // Multiplies the sphere's surface speed into its spin.
    public float RollMultiplier;
    public float GrowthRate;
    public float PersistentDepth;
    public float SteamDepth;
    public float SteamEvaporationSeconds;
    public byte HighlightRed;
    public byte HighlightGreen;
    public byte HighlightBlue;
    public byte HighlightShare;
    public float Buoyancy;
    public float NoiseSeed;
    public byte ContentLayer;
    /// <summary>
    /// One bit per fully solid neighbour from SphereParticleOcclusion.WithSolid. It stays zero
    /// until the sphere reaches a neighbouring cell, and is encoded into one float for the shader.
    /// </summary>
    public int OcclusionMask;
    // Hysteresis latch fed back into each tick's draw decision.
    public bool IsDrawn;
    public SphereParticleFollowing Following;
    /// <summary>
    /// hasMaskedBlock says maskedBlock holds a real cell; hasOcclusionMask stops the mask being
    /// rebuilt again while the sphere stays in the same block.
    /// </summary>
    private bool hasMaskedBlock;
    private bool hasOcclusionMask;
    /// <summary>
    /// Float attributes split 3 + 4 + 4 = FloatsPerInstance, with byte offsets 0, 12 (3 × 4) and 28
    /// (12 + 16). They follow the write order in UpdateBuffers: position; diameter, seed, mask,
    /// layer; axis and angle.
    /// </summary>
    public static readonly int[] FloatInterleaveSizes = { 3, 4, 4 };
    public static readonly int[] FloatInterleaveOffsets = { 0, 12, 28 };
    /// <summary>
    /// Bytes split into light (4), colour B, G, R, A (4) and highlight B, G, R plus share (4),
    /// giving BytesPerInstance.
    /// </summary>
    public static readonly int[] ByteInterleaveSizes = { 4, 4, 4 };
    public static readonly int[] ByteInterleaveOffsets = { 0, 4, 8 };

    public const int FloatsPerInstance = 11;
    public const int BytesPerInstance = 12;
    private const byte SlowTickInterval = 2;
    // Travel slightly short of the clipped motion so the sphere stays clear of the face it hit.
    private const double CollisionTravelShare = 0.999;
    private static readonly Vec3f UprightAxis = new(0f, 1f, 0f);

    /// <summary>
    /// Clears every per-life field so a pooled sphere keeps nothing from its previous life; growth,
    /// buoyancy, depths, highlight, seed and layer all restart at zero.
    /// </summary>
    public void Reset(
        double positionX,
        double positionY,
        double positionZ,
        float velocityX,
        float velocityY,
        float velocityZ,
        float radius,
        float lifeLength)
    {
        Position.Set(positionX, positionY, positionZ);
        Velocity.Set(velocityX, velocityY, velocityZ);
        Radius = radius;
        StartRadius = radius;
        GrowthRate = 0f;
        Buoyancy = 0f;
        PersistentDepth = 0f;
        SteamDepth = 0f;
        SteamEvaporationSeconds = 0f;
        HighlightShare = 0;
        HighlightRed = HighlightGreen = HighlightBlue = 0;
        LifeLength = lifeLength;
        SecondsAlive = 0f;
        SpinAngle = 0f;
        SpinAxis.Set(UprightAxis);
        NoiseSeed = 0f;
        ContentLayer = 0;
        OcclusionMask = 0;
        IsDrawn = false;
        Following = default;

        hasMaskedBlock = false;
        hasOcclusionMask = false;
        // Zero interpolation deltas make UpdateBuffers draw the new spawn point with no blend from
        // where the previous life ended.
        prevPosDeltaX = prevPosDeltaY = prevPosDeltaZ = 0f;
        prevPosAdvance = 0f;
        accum = 0f;

        tickCount = 0;
        Alive = true;
    }

    public void OnSpawned(ParticlePhysics physicsSim, long spawnOrdinal)
    {
        try
        {
            // Runs the slow pass at once so light and occlusion are ready before the first draw,
            // and a sphere spawned in liquid or inside terrain dies immediately.
            SlowTick(physicsSim);
        }
        catch (Exception)
        {
            Alive = false;
        }
        // Assigned after SlowTick because SlowTick zeroes the counter; for example, spawn ordinal
        // 4 starts at 1.
        tickCount = SphereParticleSlowSchedule.InitialCounter(spawnOrdinal);
    }

    public void TickFollowing(
        in SphereParticleFollowStep step,
        SphereParcelSnapshot parcels,
        float snapshotAge,
        ICoreClientAPI api,
        ParticlePhysics physicsSim)
    {
        // Radius the sphere will have at the end of this step.
        float shownRadius = SphereParticleMotion.RadiusAt(
            StartRadius,
            GrowthRate,
            SecondsAlive + step.Seconds);
        // Runs before TickNow, so the integration below works on whatever Following leaves in
        // Position and Velocity.
        Following.Advance(
            parcels,
            snapshotAge,
            Position,
            shownRadius,
            step,
            Velocity);
        // The step length serves as both dt and physics dt.
        TickNow(step.Seconds, step.Seconds, api, physicsSim);
    }

    public override void TickNow(float dt, float physicsdt, ICoreClientAPI api, ParticlePhysics physicsSim)
    {
        try
        {
            Advance(dt, api, physicsSim);
        }
        catch (Exception)
        {
            // One failing integration step must cost one sphere, not the whole client particle tick.
            Alive = false;
        }
    }

    private readonly BlockPos maskedBlock = new(0);
    private readonly BlockPos neighborBlock = new(0);

    public override void UpdateBuffers(MeshData buffer, Vec3d cameraPos, ref int posPosition, ref int rgbaPosition, ref int flagPosition)
    {
        // Blend back toward the last tick's position.
        var blendLastTick = 1f - prevPosAdvance;

        var instanceFloats = buffer.CustomFloats.Values;
        // Subtracts the camera in double before narrowing to float. With prevPosAdvance 0.25 and a
        // delta of 0.4, the drawn X sits 0.4 × 0.75 = 0.3 behind Position.X.
        instanceFloats[posPosition++] = (float)(Position.X - prevPosDeltaX * blendLastTick - cameraPos.X);
        instanceFloats[posPosition++] = (float)(Position.Y - prevPosDeltaY * blendLastTick - cameraPos.Y);
        instanceFloats[posPosition++] = (float)(Position.Z - prevPosDeltaZ * blendLastTick - cameraPos.Z);
        // The growth law's linear radius enters the shader only as a drawn diameter.
        instanceFloats[posPosition++] = SphereParticleMotion.RenderDiameter(Radius);
        instanceFloats[posPosition++] = NoiseSeed;
        instanceFloats[posPosition++] = SphereParticleOcclusion.EncodeMask(OcclusionMask);
        instanceFloats[posPosition++] = ContentLayer;
        WriteSpinAxis(instanceFloats, ref posPosition);
        instanceFloats[posPosition++] = SpinAngle;

        var instanceBytes = buffer.CustomBytes.Values;
        // Packed light is written low byte first.
        instanceBytes[rgbaPosition++] = (byte)lightrgbs;
        instanceBytes[rgbaPosition++] = (byte)(lightrgbs >> 0x8);
        instanceBytes[rgbaPosition++] = (byte)(lightrgbs >> 0x10);
        instanceBytes[rgbaPosition++] = (byte)(lightrgbs >> 0x18);
        // Colour goes out as B, G, R, A, and the highlight uses the same B, G, R order with its
        // share last.
        instanceBytes[rgbaPosition++] = ColorBlue;
        instanceBytes[rgbaPosition++] = ColorGreen;
        instanceBytes[rgbaPosition++] = ColorRed;
        instanceBytes[rgbaPosition++] = ColorAlpha;
        instanceBytes[rgbaPosition++] = HighlightBlue;
        instanceBytes[rgbaPosition++] = HighlightGreen;
        instanceBytes[rgbaPosition++] = HighlightRed;
        instanceBytes[rgbaPosition++] = HighlightShare;

        buffer.Flags[flagPosition++] = VertexFlags;
    }

    // Writes the spin axis as three packed floats. A vanished or non-finite axis falls back to
    // upright.
    private void WriteSpinAxis(float[] instanceFloats, ref int posPosition)
    {
        var axisLength = SpinAxis.Length();
        var axis = float.IsFinite(axisLength) && axisLength > float.Epsilon
            ? SpinAxis
            : UprightAxis;
        instanceFloats[posPosition++] = axis.X;
        instanceFloats[posPosition++] = axis.Y;
        instanceFloats[posPosition++] = axis.Z;
    }
    private void Advance(float dt, ICoreClientAPI api, ParticlePhysics physicsSim)
    {
        SecondsAlive += dt;
        // Life ends at LifeLength or once the follower's opacity multiplier is zero or below,
        // before any motion or roll is applied.
        if (SecondsAlive >= LifeLength || Following.OpacityMultiplier <= 0f)
        {
            Alive = false;
            return;
        }

        var ageFraction = SphereParticleMotion.AgeFraction(SecondsAlive, LifeLength);

        // Radius is recomputed from StartRadius and total age each tick rather than accumulated,
        // so rounding does not build up.
        Radius = SphereParticleMotion.RadiusAt(StartRadius, GrowthRate, SecondsAlive);

        // Steam depth is taken after its age-based evaporation, while the persistent depth is used
        // unchanged.
        var opticalDepth = SphereParticleMotion.OpticalDepth(
            PersistentDepth,
            RemainingSteamDepth(),
            StartRadius,
            Radius);
        var lifeAlpha = SphereParticleMotion.OpacityAt(opticalDepth, ageFraction);
        var opacity = lifeAlpha * Following.OpacityMultiplier;
        IsDrawn = SphereParticleMotion.ShouldDraw(IsDrawn, opacity);
        // The written alpha comes from the latched draw state, not straight from opacity.
        ColorAlpha = SphereParticleMotion.DrawnAlpha(IsDrawn, opacity);

        // An attached sphere gets no buoyancy impulse.
        if (!Following.IsAttached) Velocity.Y += Buoyancy * dt;
        var previousPositionX = Position.X;
        var previousPositionY = Position.Y;
        var previousPositionZ = Position.Z;
        // motion holds the intended displacement; the collision calls below clip it in place.
        motion.Set(Velocity.X * dt, Velocity.Y * dt, Velocity.Z * dt);
        if (Following.IsAttached)
        {
            // A stopped attached sphere does not move, but it still ages, fades, rolls by zero
            // distance and runs slow passes.
            if (!Following.IsStopped)
            {
                MoveWithParcelCollision(physicsSim, dt);
            }
        }
        else
        {
            // Free spheres go through the base particle collision update.
            updatePositionWithCollision(dt, api, physicsSim, SphereParticleMotion.CollisionSize);
        }
        // Roll by the distance actually travelled after collision.
        motion.Set(
            (float)(Position.X - previousPositionX),
            (float)(Position.Y - previousPositionY),
            (float)(Position.Z - previousPositionZ));

        SpinAngle = SphereParticleMotion.AdvanceRoll(
            SpinAngle,
            motion.Length(),
            Radius,
            RollMultiplier,
            dt);

        // The counter reaching 3 triggers SlowTick, which resets it to 0; a sphere starting at 1
        // slow-ticks on its second tick.
        tickCount++;
        if (tickCount > SlowTickInterval) SlowTick(physicsSim);
    }

    private void MoveWithParcelCollision(ParticlePhysics physicsSim, float dt)
    {
        var intendedX = motion.X;
        var intendedY = motion.Y;
        var intendedZ = motion.Z;
        // UpdateMotion clips motion against blocks in place and returns collision flags, which is
        // why the intended components are saved first.
        flags = physicsSim.UpdateMotion(Position, motion, SphereParticleMotion.CollisionSize);
        Position.X += motion.X * CollisionTravelShare;
        Position.Y += motion.Y * CollisionTravelShare;
        Position.Z += motion.Z * CollisionTravelShare;

        // With no collision, zeros are recorded.
        if (flags == 0)
        {
            Following.RecordCollisionSquared(0d, 0d, collided: false, dt);
            return;
        }

        var intendedMagnitudeSquared =
            (double)intendedX * intendedX +
            (double)intendedY * intendedY +
            (double)intendedZ * intendedZ;
        // The blocked part is intended minus allowed. Intended (0.1, 0, 0) clipped to (0.04, 0, 0)
        // records 0.01 intended and 0.0036 blocked, both squared.
        double blockedX = intendedX - motion.X;
        double blockedY = intendedY - motion.Y;
        double blockedZ = intendedZ - motion.Z;
        var blockedMagnitudeSquared = blockedX * blockedX + blockedY * blockedY + blockedZ * blockedZ;
        Following.RecordCollisionSquared(intendedMagnitudeSquared, blockedMagnitudeSquared, true, dt);
    }

    // Every third tick, like the bundled particles: light sample, liquid check and terrain
    // occlusion.
    private void SlowTick(ParticlePhysics physicsSim)
    {
        tickCount = 0;

        // Floor rather than truncation, so -0.5 lands in block -1.
        var blockX = (int)Math.Floor(Position.X);
        var blockY = (int)Math.Floor(Position.Y);
        var blockZ = (int)Math.Floor(Position.Z);
        lightrgbs = physicsSim.BlockAccess.GetLightRGBsAsInt(blockX, blockY, blockZ);

        // Only the fluid layer is checked here, so any liquid block kills the sphere regardless of
        // solids.
        if (physicsSim.BlockAccess.GetBlock(neighborBlock.Set(blockX, blockY, blockZ), BlockLayersAccess.Fluid).IsLiquid())
        {
            Alive = false;
            return;
        }

        // The neighbour mask is reset whenever the sphere enters a new block, and rebuilt once its
        // radius reaches a neighbouring cell.
        if (!hasMaskedBlock || maskedBlock.X != blockX || maskedBlock.Y != blockY || maskedBlock.Z != blockZ)
        {
            maskedBlock.Set(blockX, blockY, blockZ);
            hasMaskedBlock = true;
            hasOcclusionMask = false;
            OcclusionMask = 0;
            // Tested only on entering a new block, so a sphere drifting into a solid part of its
            // current block is not re-tested until it changes block.
            if (CenterHasSunkIntoTerrain(physicsSim))
            {
                Alive = false;
                return;
            }
        }

        if (hasOcclusionMask || !SphereParticleOcclusion.ReachesNeighboringCell(
                Radius,
                SphereParticleOcclusion.OffsetWithinBlock(Position.X),
                SphereParticleOcclusion.OffsetWithinBlock(Position.Y),
                SphereParticleOcclusion.OffsetWithinBlock(Position.Z)))
        {
            return;
        }

        RebuildOcclusionMask(physicsSim);
        hasOcclusionMask = true;
    }

    private bool CenterHasSunkIntoTerrain(ParticlePhysics physicsSim)
    {
        var centerBlock = physicsSim.BlockAccess.GetBlock(maskedBlock, BlockLayersAccess.MostSolid);
        // Compares the centre's offset inside its block with that block's particle collision
        // boxes.
        return SphereParticleOcclusion.ContainsPoint(
            centerBlock?.GetParticleCollisionBoxes(physicsSim.BlockAccess, maskedBlock),
            SphereParticleOcclusion.OffsetWithinBlock(Position.X),
            SphereParticleOcclusion.OffsetWithinBlock(Position.Y),
            SphereParticleOcclusion.OffsetWithinBlock(Position.Z));
    }

    private void RebuildOcclusionMask(ParticlePhysics physicsSim)
    {
        var mask = 0;
        // Walks the 3×3×3 blocks around maskedBlock, skipping any offset that BitFor maps to -1.
        for (var offsetX = -1; offsetX <= 1; offsetX++)
        {
            for (var offsetY = -1; offsetY <= 1; offsetY++)
            {
                for (var offsetZ = -1; offsetZ <= 1; offsetZ++)
                {
                    if (SphereParticleOcclusion.BitFor(offsetX, offsetY, offsetZ) == -1) continue;
                    neighborBlock.Set(
                        maskedBlock.X + offsetX,
                        maskedBlock.Y + offsetY,
                        maskedBlock.Z + offsetZ);
                    var neighbor = physicsSim.BlockAccess.GetBlock(
                        neighborBlock,
                        BlockLayersAccess.MostSolid);
                    // Only neighbours whose collision boxes fill the whole cell set a bit; partial
                    // blocks leave it clear.
                    if (!SphereParticleOcclusion.FillsWholeCell(
                            neighbor?.GetParticleCollisionBoxes(
                                physicsSim.BlockAccess,
                                neighborBlock))) continue;
                    mask = SphereParticleOcclusion.WithSolid(mask, offsetX, offsetY, offsetZ);
                }
            }
        }

        OcclusionMask = mask;
    }

    private float RemainingSteamDepth()
    {
        // SteamRemaining scales SteamDepth by age measured against SteamEvaporationSeconds.
        return SteamDepth * SphereParticleMotion.SteamRemaining(
            SecondsAlive,
            SteamEvaporationSeconds);
    }
}
