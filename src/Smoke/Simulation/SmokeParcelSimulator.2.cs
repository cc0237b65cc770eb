/*
 * Steps smoke parcels one at a time through the server-side simulation. The constructor connects a
 * chunk reader, an environment sampler and a flow field, collects their cache upkeep passes with
 * the chunk reader's BeginStep first, and spreads them over five slices that the caller runs
 * through BeginSlice. Advance samples the environment at the parcel and removes the parcel if its
 * chunk is not loaded. It then applies forces, movement, the anchor update and the end-of-step
 * heat and carbon changes. Dissipation and spreading run only when slowWorkDue is set, and
 * removals and new parcels go through the command buffer rather than changing the store directly.
 */
using System;
using System.Collections.Generic;
using RealSmoke.Config;
using RealSmoke.Smoke.Smoke;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RealSmoke.Smoke.Simulation;

public sealed class SmokeParcelSimulator : IDisposable
{
    /// <summary>
    /// Number of groups the cache upkeep passes are divided among; BeginSlice accepts 0 up to this
    /// value minus one.
    /// </summary>
    private const int UpkeepSliceCount = 5;
    /// <summary>
    /// Seconds per physics step, used to turn step counts into elapsed time for the stagnation
    /// check.
    /// </summary>
    private const float PhysicsStepSeconds = 0.1f;

    private readonly SmokeChunkReads chunkReads;
    private readonly EnvironmentSampler environmentSampler;
    private readonly SmokeFlowField flowField;
    private readonly Random random;
    /// <summary>
    /// Stored once so each Advance passes the same delegate to dissipation and spreading instead of
    /// creating a new one from the method group.
    /// </summary>
    private readonly Func<double> nextRandom;
    private readonly List<Action>[] upkeepPassesBySlice;

    public SmokeParcelSimulator(ICoreServerAPI serverApi)
    {
        ArgumentNullException.ThrowIfNull(serverApi);

        chunkReads = new SmokeChunkReads(serverApi.World);
        environmentSampler = new EnvironmentSampler(serverApi.World.BlockAccessor, chunkReads);
        flowField = new SmokeFlowField(serverApi, chunkReads);
        random = new Random();
        nextRandom = random.NextDouble;

        // BeginStep is added first, so it keeps pass index 0 when the passes are assigned to
        // slices.
        var passes = new List<Action>() { chunkReads.BeginStep };
        flowField.AddUpkeepPasses(passes);
        environmentSampler.AddUpkeepPasses(passes);

        upkeepPassesBySlice = new List<Action>[UpkeepSliceCount];
        for (int slice = 0; slice < upkeepPassesBySlice.Length; slice++)
        {
            upkeepPassesBySlice[slice] = new List<Action>();
        }

        // SmokeCacheUpkeepSlices.SliceOfPass picks the slice for each pass, and each pass is added
        // to exactly one slice list.
        for (int pass = 0; pass < passes.Count; pass++)
        {
            upkeepPassesBySlice[SmokeCacheUpkeepSlices.SliceOfPass(
                passes.Count,
                pass,
                UpkeepSliceCount)].Add(passes[pass]);
        }
    }

    /// <summary>
    /// Runs every upkeep pass assigned to this slice in the order it was added; a slice outside 0
    /// to 4 throws from the array access.
    /// </summary>
    public void BeginSlice(int slice)
    {
        List<Action> passes = upkeepPassesBySlice[slice];
        for (int index = 0; index < passes.Count; index++)
        {
            passes[index]();
        }
    }

    public void Advance(
        SmokeParcelStore store,
        int denseIndex,
        float deltaTime,
        long physicsStepIndex,
        bool slowWorkDue,
        bool hasRecentInteraction,
        SmokeSpatialIndex spatialIndex,
        SmokeParcelCommandBuffer commandBuffer)
    {
        store.GetPosition(denseIndex, out double x, out double y, out double z);
        SmokeEnvironmentSample environment = environmentSampler.Sample(x, y, z);
        // An unloaded parcel is queued for removal and skips the rest of the step.
        if (SmokeParcelStep.RemoveIfUnloaded(store, denseIndex, environment, commandBuffer))
        {
            return;
        }

        // Three fresh random values drive the random part of the non-wind forces. UpdateAnchor
        // runs after Move and before Complete, which adds wind and the thermal and carbon changes.
        SmokeParcelStep.Prepare(store, denseIndex, deltaTime, environment, random.NextDouble(), random.NextDouble(), random.NextDouble());
        Move(store, denseIndex, deltaTime, spatialIndex);
        store.UpdateAnchor(denseIndex, physicsStepIndex);
        SmokeParcelStep.Complete(store, denseIndex, deltaTime, environment);

        if (!slowWorkDue)
        {
            return;
        }

        // Spreading is only tried when dissipation did not queue the parcel for removal.
        if (!SmokeParcelStep.ApplyDissipation(
                store,
                denseIndex,
                store.Count,
                store.CapacityLimit,
                environment.RainfallDistance,
                hasRecentInteraction,
                RealSmokeConfig.Instance.DissipationRate,
                nextRandom,
                commandBuffer))
        {
            SmokeParcelStep.ApplySpread(store, denseIndex, hasRecentInteraction, nextRandom, commandBuffer);
        }
    }

    public void Dispose()
    {
        flowField.Dispose();
    }

    /// <summary>
    /// Returns whether motion between two parcels' positions is blocked by solid terrain.
    /// </summary>
    public bool IsObstructed(SmokeParcelState first, SmokeParcelState second)
    {
        // The second position is passed as an offset from the first, together with the flow
        // field's block lookup.
        return SmokeDisplacement.IsTravelBlocked(
            first.Position.X,
            first.Position.Y,
            first.Position.Z,
            second.Position.X - first.Position.X,
            second.Position.Y - first.Position.Y,
            second.Position.Z - first.Position.Z,
            flowField.FieldAtLookup);
    }

    /// <summary>
    /// Counts a parcel as trapped once it has stayed anchored for the stagnation time, which is 5
    /// seconds or 50 steps of 0.1 s. Otherwise, a neutrally buoyant parcel is never trapped, and a
    /// rising or sinking one is judged by the exit faces of the flow for its region of the block.
    /// </summary>
    public bool IsTrapped(SmokeParcelState state, long physicsStepIndex)
    {
        if (SmokeParcelStagnation.IsStagnant(
                state.AnchoredAtStep,
                physicsStepIndex,
                PhysicsStepSeconds))
        {
            return true;
        }

        FastVec3d position = state.Position;
        int x = (int)Math.Floor(position.X);
        int y = (int)Math.Floor(position.Y);
        int z = (int)Math.Floor(position.Z);
        SmokeBlockField field = flowField.FieldAt(x, y, z);
        int buoyancySign = SmokeMotion.BuoyancySign(SmokeThermodynamics.Buoyancy(
            state.Amount,
            state.Energy,
            state.EnvironmentTemperature));
        if (buoyancySign == 0)
        {
            return false;
        }

        // The region is looked up from the position within the block, which is the fractional part
        // left after flooring.
        int index = field.RegionAt(position.X - x, position.Y - y, position.Z - z);
        BlockFacingFlags exitFaces = flowField.FlowOf(field, buoyancySign, index).Face;
        return SmokeParcelInteraction.IsTrapped(buoyancySign, exitFaces, false);
    }

    /// <summary>
    /// Updates velocity from the smoke density around the parcel's block, then moves the parcel
    /// with a displacement driven by buoyancy and the block's flow.
    /// </summary>
    private void Move(SmokeParcelStore store, int denseIndex, float deltaTime, SmokeSpatialIndex spatialIndex)
    {
        store.GetPosition(denseIndex, out double x, out double y, out double z);
        int cellX = (int)Math.Floor(x);
        int cellY = (int)Math.Floor(y);
        int cellZ = (int)Math.Floor(z);

        SmokeBlockField field = flowField.FieldAt(cellX, cellY, cellZ);
        // Records whether the current block is semiporous. Complete uses this to double the carbon
        // loss time, and spreading uses it to bypass the settle requirement.
        store.SemiporousStates[denseIndex] = field.Cell.IsSemiporous;
        store.GetVelocity(denseIndex, out double velocityX, out double velocityY, out double velocityZ);

        // Collects the smoke amount in each of the six face-adjacent cells, in
        // BlockFacing.ALLFACES order, for the density push.
        Span<float> neighbourAmounts = stackalloc float[6];
        BlockFacing[] faces = BlockFacing.ALLFACES;
        for (int index = 0; index < 6; index++)
        {
            Vec3i neighbour = faces[index].Normali;
            neighbourAmounts[index] = spatialIndex.AmountInCell(
                cellX + neighbour.X,
                cellY + neighbour.Y,
                cellZ + neighbour.Z);
        }

        float fluidAmount = spatialIndex.AmountInCell(cellX, cellY, cellZ);
        SmokeMotion.ApplyDensityPush(
            deltaTime,
            neighbourAmounts,
            field.OpenFaces,
            fluidAmount,
            ref velocityX,
            ref velocityY,
            ref velocityZ);
        // In semiporous cells, velocity is clamped after the density push and before it is stored.
        if (field.Cell.IsSemiporous)
        {
            SmokeCollisionRules.ClampSemiporousVelocity(ref velocityX, ref velocityY, ref velocityZ);
        }
        store.SetVelocity(denseIndex, velocityX, velocityY, velocityZ);

        float fluidBuoyancy = SmokeThermodynamics.Buoyancy(
            store.Amounts[denseIndex],
            store.Energies[denseIndex],
            store.EnvironmentTemperatures[denseIndex]);
        int buoyancySign = SmokeMotion.BuoyancySign(fluidBuoyancy);
        int regionIndex = field.RegionAt(x - cellX, y - cellY, z - cellZ);
        // The resting depth is derived from the amount in this cell and the parcel's buoyancy.
        SmokeDisplacement.Advance(
            store,
            denseIndex,
            deltaTime,
            buoyancySign,
            flowField.FlowOf(field, buoyancySign, regionIndex),
            field,
            flowField.FieldAtLookup,
            SmokeCeilingLayer.RestingDepth(fluidAmount, fluidBuoyancy),
            RealSmokeConfig.Instance.BuoyancyToFlowConversion);
    }
}
