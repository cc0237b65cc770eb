/*
 * A pooled smoke puff drawn as an instanced sphere. Reset readies it for reuse and OnSpawned runs
 * its first slow tick. Each frame, TickNow advances it, either directly or through TickFollowing,
 * which first lets the Following state set Velocity from the parcel snapshot. TickNow ages the
 * puff, derives its radius, opacity and roll, and moves it with or without the parcel collision
 * handling. Every third tick, SlowTick rereads light, kills the puff in liquid or when sunk into
 * terrain, and builds the occlusion mask of solid neighbours. UpdateBuffers writes ten floats and
 * twelve bytes per instance, laid out as the interleave tables describe.
 */
using System;
using System.Runtime.CompilerServices;
using RealSmoke.Smoke.Simulation;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RealSmoke;

public class SphereParticle : ParticleBase {
    /// <summary>
    /// Position (3), render diameter, noise seed, encoded occlusion mask, spin axis (3) and spin
    /// angle, in the order UpdateBuffers writes them.
    /// </summary>
    public const int FloatsPerInstance = 10;
    /// <summary>
    /// Four light bytes, the base colour as blue, green, red, alpha, and the highlight as blue,
    /// green, red, share.
    /// </summary>
    public const int BytesPerInstance = 12;
    /// <summary>
    /// SlowTick runs once the counter exceeds this, so once per three ticks: after a reset to 0 the
    /// counter climbs to 1, 2, 3, and the third tick triggers it.
    /// </summary>
    private const byte SlowTickInterval = 2;
    /// <summary>
    /// The puff advances this share of the motion the collision test allowed, stopping just short
    /// of it.
    /// </summary>
    private const double CollisionTravelShare = 0.999;
    public readonly Vec3f SpinAxis = new Vec3f(0f, 1f, 0f);
    public float Radius = 0.5f;
    public float StartRadius = 0.5f;
    public float SpinAngle;
    public float RollMultiplier;
    public float GrowthRate;
    public float PersistentDepth;
    public float SteamDepth;
    public float SteamEvaporationSeconds;
    public float TarShare;
    public byte HighlightRed;
    public byte HighlightGreen;
    public byte HighlightBlue;
    public byte HighlightShare;
    public float Buoyancy;
    public float NoiseSeed;
    /// <summary>
    /// The neighbouring cells, one bit per <see cref="SphereParticleOcclusion"/> offset in -1..+1 around the puff's
    /// block, whose collision boxes fill the whole cell.
    /// </summary>
    public int OcclusionMask;
    public SphereParticleFollowing Following;
    /// <summary>
    /// These positions are reused so the slow tick does not create one per call. neighborBlock also
    /// serves as the scratch position for the liquid check.
    /// </summary>
    private readonly BlockPos maskedBlock = new BlockPos(0);
    private readonly BlockPos neighborBlock = new BlockPos(0);
    /// <summary>
    /// False forces the first slow tick after Reset to read the block and test whether the puff has
    /// sunk into terrain.
    /// </summary>
    private bool hasMaskedBlock;
    /// <summary>
    /// Cleared whenever the puff changes block, so the mask is built at most once per block
    /// entered.
    /// </summary>
    private bool hasOcclusionMask;

    /// <summary>
    /// Clears every per-puff field, including the interpolation and tick state inherited from
    /// ParticleBase, because pooled puffs are reused. Following becomes default, so the puff starts
    /// detached.
    /// </summary>
    public void Reset(double positionX, double positionY, double positionZ, float velocityX, float velocityY,
        float velocityZ, float radius, float lifeLength) {
        Position.Set(positionX, positionY, positionZ);
        Velocity.Set(velocityX, velocityY, velocityZ);
        Radius = radius;
        StartRadius = radius;
        GrowthRate = 0f;
        Buoyancy = 0f;
        PersistentDepth = 0f;
        SteamDepth = 0f;
        SteamEvaporationSeconds = 0f;
        TarShare = 0f;
        HighlightRed = HighlightGreen = HighlightBlue = HighlightShare = 0;
        LifeLength = lifeLength;
        SecondsAlive = 0f;
        SpinAngle = 0f;
        SpinAxis.Set(UprightAxis);
        NoiseSeed = 0f;
        OcclusionMask = 0;
        Following = default;
        hasMaskedBlock = false;
        hasOcclusionMask = false;
        prevPosDeltaX = prevPosDeltaY = prevPosDeltaZ = 0f;
        prevPosAdvance = 0f;
        accum = 0f;
        tickCount = 0;
        Alive = true;
    }

    /// <summary>
    /// Runs once when the puff is released. The first slow tick runs immediately; the slow-tick phase is then taken
    /// from the spawn ordinal so puffs released together spread their slow work across ticks.
    /// </summary>
    public void OnSpawned(ParticlePhysics physicsSim, long spawnOrdinal) {
        // SlowTick resets tickCount to 0, so the staggered counter must be assigned after it. For
        // example, ordinal 2 gives counter 2, and the next tick lifts it to 3 and runs a slow tick
        // at once, while ordinal 0 waits three ticks.
        SlowTick(physicsSim);
        tickCount = SphereParticleSlowSchedule.InitialCounter(spawnOrdinal);
    }

    public void TickFollowing(in SphereParticleFollowStep step, SphereParcelSnapshot parcels,
        float snapshotAge, ICoreClientAPI api, ParticlePhysics physicsSim) {
        // The radius is taken at the age the puff will have after this step, because TickNow adds
        // step.Seconds before its own radius update.
        float radius = SphereParticleMotion.RadiusAt(StartRadius, GrowthRate, SecondsAlive + step.Seconds);
        // Advance overwrites Velocity for an attached puff, and TickNow then turns that velocity
        // into motion over the same step.
        Following.Advance(parcels, snapshotAge, Position, radius, in step, Velocity);
        TickNow(step.Seconds, step.Seconds, api, physicsSim);
    }

    public override void TickNow(float dt, float physicsdt, ICoreClientAPI api, ParticlePhysics physicsSim) {
        SecondsAlive += dt;
        // A retiring puff dies once its fade reaches zero, even if it has life remaining.
        if (SecondsAlive >= LifeLength || Following.OpacityMultiplier <= 0f) {
            Alive = false;
            return;
        }
        float age = SphereParticleMotion.AgeFraction(SecondsAlive, LifeLength);
        Radius = SphereParticleMotion.RadiusAt(StartRadius, GrowthRate, SecondsAlive);
        float depth = SphereParticleMotion.OpticalDepth(PersistentDepth, RemainingSteamDepth(), StartRadius, Radius);
        // The Following multiplier is 1 except while retiring, when it fades the puff out.
        ColorAlpha = (byte)(SphereParticleMotion.OpacityAt(depth, age) * Following.OpacityMultiplier);
        // Buoyancy applies only to detached puffs, because an attached puff's velocity is
        // rewritten from the parcel each step.
        if (!Following.IsAttached) {
            Velocity.Y += Buoyancy * dt;
        }
        double previousX = Position.X;
        double previousY = Position.Y;
        double previousZ = Position.Z;
        motion.Set(Velocity.X * dt, Velocity.Y * dt, Velocity.Z * dt);
        // A retiring attached puff does not move: its velocity is zero and no collision pass runs.
        if (Following.IsAttached) {
            if (!Following.IsRetiring) {
                MoveWithParcelCollision(physicsSim, dt);
            }
        } else {
            updatePositionWithCollision(dt, api, physicsSim, 0.02f);
        }
        // motion is replaced by the distance actually travelled after collisions, so the roll
        // follows real movement rather than the requested velocity.
        motion.Set((float)(Position.X - previousX), (float)(Position.Y - previousY), (float)(Position.Z - previousZ));
        SpinAngle = SphereParticleMotion.AdvanceRoll(SpinAngle, motion.Length(), Radius, RollMultiplier, dt);
        if (++tickCount > SlowTickInterval) {
            SlowTick(physicsSim);
        }
    }

    public override void UpdateBuffers(MeshData buffer, Vec3d cameraPos,
        ref int posPosition, ref int rgbaPosition, ref int flagPosition) {
        // Draws the puff back along its last position step by the part not yet advanced. For
        // example, with prevPosAdvance 0.25 it is drawn 0.75 of prevPosDelta behind Position. All
        // three coordinates are written relative to the camera.
        float predictionStart = 1f - prevPosAdvance;
        float[] instanceFloats = buffer.CustomFloats.Values;
        instanceFloats[posPosition++] = (float)(Position.X - prevPosDeltaX * predictionStart - cameraPos.X);
        instanceFloats[posPosition++] = (float)(Position.Y - prevPosDeltaY * predictionStart - cameraPos.Y);
        instanceFloats[posPosition++] = (float)(Position.Z - prevPosDeltaZ * predictionStart - cameraPos.Z);
        instanceFloats[posPosition++] = SphereParticleMotion.RenderDiameter(Radius);
        instanceFloats[posPosition++] = NoiseSeed;
        instanceFloats[posPosition++] = SphereParticleOcclusion.EncodeMask(OcclusionMask);
        WriteSpinAxis(instanceFloats, ref posPosition);
        instanceFloats[posPosition++] = SpinAngle;

        byte[] instanceBytes = buffer.CustomBytes.Values;
        // The packed light value is written low byte first.
        instanceBytes[rgbaPosition++] = (byte)lightrgbs;
        instanceBytes[rgbaPosition++] = (byte)(lightrgbs >> 8);
        instanceBytes[rgbaPosition++] = (byte)(lightrgbs >> 16);
        instanceBytes[rgbaPosition++] = (byte)(lightrgbs >> 24);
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

    private void MoveWithParcelCollision(ParticlePhysics physicsSim, float dt) {
        float requestedX = motion.X;
        float requestedY = motion.Y;
        float requestedZ = motion.Z;
        // UpdateMotion shortens motion in place to what the terrain allows. The requested values
        // were saved above so the removed part can be measured.
        flags = physicsSim.UpdateMotion(Position, motion, 0.02f);
        Position.X += motion.X * CollisionTravelShare;
        Position.Y += motion.Y * CollisionTravelShare;
        Position.Z += motion.Z * CollisionTravelShare;
        if (flags == 0) {
            // A free step reports no collision, which clears the blocked timer.
            Following.RecordCollisionSquared(0d, 0d, false, dt);
            return;
        }
        // Squared lengths avoid square roots. For example, a request of (1,0,0) cut to (0.3,0,0)
        // gives requested 1 and removed 0.49, which exceeds the quarter share that
        // RecordCollisionSquared treats as blocked.
        double requestedLengthSquared = (double)requestedX * requestedX + (double)requestedY * requestedY
            + (double)requestedZ * requestedZ;
        double deltaX = requestedX - motion.X;
        double deltaY = requestedY - motion.Y;
        double deltaZ = requestedZ - motion.Z;
        double removedLengthSquared = deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ;
        Following.RecordCollisionSquared(requestedLengthSquared, removedLengthSquared, true, dt);
    }

    private void SlowTick(ParticlePhysics physicsSim) {
        // Reset first so the next slow tick comes three ticks later, even if this one returns
        // early.
        tickCount = 0;
        UpdateHighlight();
        int blockX = (int)Math.Floor(Position.X);
        int blockY = (int)Math.Floor(Position.Y);
        int blockZ = (int)Math.Floor(Position.Z);
        // Light is sampled at the block containing the centre.
        lightrgbs = physicsSim.BlockAccess.GetLightRGBsAsInt(blockX, blockY, blockZ);

        if (physicsSim.BlockAccess.GetBlock(neighborBlock.Set(blockX, blockY, blockZ), BlockLayersAccess.Fluid).IsLiquid()) {
            // A puff that enters a liquid is extinguished.
            Alive = false;
            return;
        }

        // The block's contents are read again only when the puff enters a new block, since the read allocates
        // collision boxes.
        if (!hasMaskedBlock || maskedBlock.X != blockX || maskedBlock.Y != blockY || maskedBlock.Z != blockZ) {
            maskedBlock.Set(blockX, blockY, blockZ);
            hasMaskedBlock = true;
            hasOcclusionMask = false;
            OcclusionMask = 0;
            if (CenterHasSunkIntoTerrain(physicsSim)) {
                // A puff whose centre lies inside the block's collision boxes is removed.
                Alive = false;
                return;
            }
        }

        // The neighbour test uses the centre's offset inside its block and the current radius. A
        // growing puff is therefore retested each slow tick until its sphere reaches past the
        // block.
        if (hasOcclusionMask || !SphereParticleOcclusion.ReachesNeighboringCell(
            Radius, SphereParticleOcclusion.OffsetWithinBlock(Position.X),
            SphereParticleOcclusion.OffsetWithinBlock(Position.Y),
            SphereParticleOcclusion.OffsetWithinBlock(Position.Z))) {
            // Either the mask for this block is already built, or the sphere does not reach past its own block and
            // the mask stays at zero.
            return;
        }
        RebuildOcclusionMask(physicsSim);
        hasOcclusionMask = true;
    }

    /// <summary>
    /// Whether the puff's centre lies inside the collision boxes of the block it currently occupies.
    /// </summary>
    private bool CenterHasSunkIntoTerrain(ParticlePhysics physicsSim) {
        // Reads the MostSolid layer, the same layer the occlusion mask uses.
        var collisionBoxes = physicsSim.BlockAccess.GetBlock(maskedBlock, BlockLayersAccess.MostSolid)?.GetParticleCollisionBoxes(physicsSim.BlockAccess, maskedBlock);
        return SphereParticleOcclusion.ContainsPoint(collisionBoxes, SphereParticleOcclusion.OffsetWithinBlock(Position.X),
            SphereParticleOcclusion.OffsetWithinBlock(Position.Y), SphereParticleOcclusion.OffsetWithinBlock(Position.Z));
    }

    /// <summary>
    /// Visits the 27 offsets around the masked block, skipping those for which BitFor returns -1.
    /// It sets a bit for each neighbour whose particle collision boxes FillsWholeCell accepts.
    /// </summary>
    private void RebuildOcclusionMask(ParticlePhysics physicsSim) {
        int mask = 0;
        for (int dx = -1; dx <= 1; dx++) {
            for (int dy = -1; dy <= 1; dy++) {
                for (int dz = -1; dz <= 1; dz++) {
                    if (SphereParticleOcclusion.BitFor(dx, dy, dz) == -1) {
                        continue;
                    }
                    neighborBlock.Set(maskedBlock.X + dx, maskedBlock.Y + dy, maskedBlock.Z + dz);
                    if (SphereParticleOcclusion.FillsWholeCell(physicsSim.BlockAccess
                        .GetBlock(neighborBlock, BlockLayersAccess.MostSolid)
                        ?.GetParticleCollisionBoxes(physicsSim.BlockAccess, neighborBlock))) {
                        mask = SphereParticleOcclusion.WithSolid(mask, dx, dy, dz);
                    }
                }
            }
        }
        OcclusionMask = mask;
    }

    /// <summary>
    /// Called only from SlowTick, so the highlight follows steam evaporation in steps of up to
    /// three ticks.
    /// </summary>
    private void UpdateHighlight() {
        float remainingSteam = RemainingSteamDepth();
        float steamShare = SphereParticleMotion.SteamShareOfPale(PersistentDepth, TarShare, remainingSteam);
        // Each channel is mixed between its first value and 215 by the steam share of the pale
        // part.
        HighlightRed = SphereParticleMotion.MixChannel(162, 215, steamShare);
        HighlightGreen = SphereParticleMotion.MixChannel(164, 215, steamShare);
        HighlightBlue = SphereParticleMotion.MixChannel(170, 215, steamShare);
        // Rounded to the nearest byte: a pale share of 0.5 gives 128.
        HighlightShare = (byte)(SphereParticleMotion.PaleShare(PersistentDepth, TarShare, remainingSteam) * 255f + 0.5f);
    }

    /// <summary>
    /// The steam depth still present, scaled by how much of the steam remains after
    /// <see cref="SteamEvaporationSeconds"/>.
    /// </summary>
    private float RemainingSteamDepth() {
        return SteamDepth * SphereParticleMotion.SteamRemaining(SecondsAlive, SteamEvaporationSeconds);
    }

    private void WriteSpinAxis(float[] instanceFloats, ref int posPosition) {
        float axisLength = SpinAxis.Length();
        // Falls back to the upright axis when SpinAxis has zero or non-finite length.
        Vec3f shaderAxis = float.IsFinite(axisLength) && axisLength > float.Epsilon ? SpinAxis : UprightAxis;
        instanceFloats[posPosition++] = shaderAxis.X;
        instanceFloats[posPosition++] = shaderAxis.Y;
        instanceFloats[posPosition++] = shaderAxis.Z;
    }

    /// <summary>
    /// Three floats at offset 0, three at 12 and four at 24, which adds up to the ten floats
    /// written per instance.
    /// </summary>
    public static readonly int[] FloatInterleaveSizes = { 3, 3, 4 };
    public static readonly int[] FloatInterleaveOffsets = { 0, 12, 24 };
    /// <summary>
    /// Three groups of four bytes at offsets 0, 4 and 8: light, base colour and highlight.
    /// </summary>
    public static readonly int[] ByteInterleaveSizes = { 4, 4, 4 };
    public static readonly int[] ByteInterleaveOffsets = { 0, 4, 8 };
    private static readonly Vec3f UprightAxis = new Vec3f(0f, 1f, 0f);
}
