/*
 * Runs one parcel through a physics step and provides the structural checks merging needs. Advance
 * samples the environment and stops with a queued removal when the chunk is unloaded. Otherwise it
 * judges trappedness from the flow field of the starting cell, applies forces, moves the parcel,
 * updates the anchor and shelter counters and runs lifecycle accounting. Only when slow work is
 * due does it try dissipation and then spread. Removals and new parcels are queued on the command
 * buffer rather than applied to the store. Cache upkeep for chunk reads, the flow field and the
 * environment sampler is split over five slices run through BeginSlice.
 */
namespace RealSmoke.Smoke.Simulation;

using System;
using System.Collections.Generic;
using RealSmoke.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

/// <summary>
/// Advances parcels through a fixed sequence that preserves ownership and uses frozen neighborhood flow.
/// </summary>
public sealed class SmokeParcelSimulator : IDisposable
{
    private readonly SmokeChunkReads chunkReads;
    private readonly EnvironmentSampler environmentSampler;
    private readonly SmokeFlowField flowField;
    private readonly Random random;
    /// <summary>
    /// Cached once because converting an instance method group allocates a new delegate each time;
    /// it draws from the same Random as the force jitter.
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
        var upkeepPasses = new List<Action>
        {
            chunkReads.BeginStep
        };
        flowField.AddUpkeepPasses(upkeepPasses);
        environmentSampler.AddUpkeepPasses(upkeepPasses);
        // SliceOfPass assigns each pass to one of five slices from its index and the pass count.
        // Within a slice, passes keep list order, so chunkReads.BeginStep runs first within its
        // own slice.
        upkeepPassesBySlice = new List<Action>[SmokeStepSlices.SliceCount];
        for (var slice = 0; slice < upkeepPassesBySlice.Length; slice++)
        {
            upkeepPassesBySlice[slice] = [];
        }
        for (var i = 0; i < upkeepPasses.Count; i++)
        {
            upkeepPassesBySlice[SmokeCacheUpkeepSlices.SliceOfPass(upkeepPasses.Count, i, SmokeStepSlices.SliceCount)].Add(upkeepPasses[i]);
        }
    }

    /// <summary>
    /// The slice must be 0 to 4; any other value throws from the array access.
    /// </summary>
    public void BeginSlice(int slice)
    {
        var passes = upkeepPassesBySlice[slice];
        for (var i = 0; i < passes.Count; i++)
        {
            passes[i]();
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
        store.GetPosition(denseIndex, out var x, out var y, out var z);
        var environment = environmentSampler.Sample(x, y, z);
        // Returning here leaves the record untouched; the removal is only queued.
        if (SmokeParcelStep.RemoveIfUnloaded(store, denseIndex, environment, commandBuffer)) return;
        var cellX = (int)Math.Floor(x);
        var cellY = (int)Math.Floor(y);
        var cellZ = (int)Math.Floor(z);
        // Fetched once at the starting cell and shared by the trap check and Move. Prepare changes
        // only velocity, so the position is still in this cell.
        var currentField = flowField.FieldAt(cellX, cellY, cellZ);
        var isTrapped = HasNoWayOut(
            currentField,
            x,
            y,
            z,
            store.Amounts[denseIndex],
            store.Energies[denseIndex],
            store.EnvironmentTemperatures[denseIndex]);
        SmokeParcelStep.Prepare(
            store,
            denseIndex,
            deltaTime,
            environment,
            random.NextDouble(),
            random.NextDouble(),
            random.NextDouble(),
            isTrapped);
        var moved = Move(store, denseIndex, currentField, deltaTime, spatialIndex);
        // Runs after moving, with the current step index that IsTrapped later compares against
        // AnchoredAtStep.
        store.UpdateAnchor(denseIndex, physicsStepIndex);
        store.WindShelteredSteps[denseIndex] = SmokeWindShelter.NextShelteredSteps(
            store.WindShelteredSteps[denseIndex],
            store.StepsSincePinned[denseIndex],
            moved,
            SmokeController.StepSeconds);
        // Lifecycle timers, cooling and carbon loss run on the post-move record every step,
        // whether slow work is due or not.
        SmokeParcelStep.Complete(store, denseIndex, deltaTime);
        if (!slowWorkDue)
        {
            return;
        }

        var dissipated = SmokeParcelStep.ApplyDissipation(
            store,
            denseIndex,
            store.Count,
            store.CapacityLimit,
            environment.RainfallDistance,
            hasRecentInteraction,
            RealSmokeConfig.Instance.DissipationRate,
            nextRandom,
            commandBuffer);
        // Dissipation returns true only after queuing the parcel's removal, so a parcel about to
        // be removed is never split.
        if (!dissipated)
        {
            SmokeParcelStep.ApplySpread(store, denseIndex, hasRecentInteraction, nextRandom, commandBuffer);
        }
    }

    public void Dispose()
    {
        flowField.Dispose();
    }

    /// <summary>
    /// Tests travel from the first parcel's position along the offset to the second through the
    /// flow field. Its signature fits the isObstructed callback of ShouldMerge.
    /// </summary>
    public bool IsObstructed(SmokeParcelState first, SmokeParcelState second)
    {
        return SmokeDisplacement.IsTravelBlocked(
            first.Position.X,
            first.Position.Y,
            first.Position.Z,
            second.Position.X - first.Position.X,
            second.Position.Y - first.Position.Y,
            second.Position.Z - first.Position.Z,
            flowField.FieldAtLookup);
    }

    public bool IsTrapped(SmokeParcelState state, long physicsStepIndex)
    {
        // With 0.1 as the step duration, 50 steps since the anchor reach the five-second
        // stagnation period and count as trapped without consulting the flow field.
        if (SmokeParcelStagnation.IsStagnant(state.AnchoredAtStep, physicsStepIndex, SmokeController.StepSeconds))
        {
            return true;
        }

        var cellX = (int)Math.Floor(state.Position.X);
        var cellY = (int)Math.Floor(state.Position.Y);
        var cellZ = (int)Math.Floor(state.Position.Z);
        var field = flowField.FieldAt(cellX, cellY, cellZ);
        return HasNoWayOut(
            field,
            state.Position.X,
            state.Position.Y,
            state.Position.Z,
            state.Amount,
            state.Energy,
            state.EnvironmentTemperature);
    }

    private bool HasNoWayOut(
        SmokeBlockField field,
        double positionX,
        double positionY,
        double positionZ,
        float amount,
        float energy,
        float environmentTemperature)
    {
        var buoyancySign = SmokeMotion.BuoyancySign(SmokeThermodynamics.Buoyancy(amount, energy, environmentTemperature));
        // Neutral buoyancy has no direction to escape in, so it is never trapped here and no flow
        // lookup is made.
        if (buoyancySign == 0)
        {
            return false;
        }

        // The fractional offset inside the cell selects the region whose flow is read.
        var regionIndex = field.RegionAt(
            positionX - Math.Floor(positionX),
            positionY - Math.Floor(positionY),
            positionZ - Math.Floor(positionZ));
        var flowFace = flowField.FlowOf(field, buoyancySign, regionIndex).Face;
        // Stagnation is not considered here: IsTrapped checks it first, while Advance relies only
        // on this geometric test.
        return SmokeParcelInteraction.IsTrapped(buoyancySign, flowFace, isStagnant: false);
    }

    private bool Move(
        SmokeParcelStore store,
        int denseIndex,
        SmokeBlockField field,
        float deltaTime,
        SmokeSpatialIndex spatialIndex)
    {
        store.GetPosition(denseIndex, out var x, out var y, out var z);
        var cellX = (int)Math.Floor(x);
        var cellY = (int)Math.Floor(y);
        var cellZ = (int)Math.Floor(z);
        // Refreshed from the current cell on each move; Complete and the spread rules read it
        // later in the same step.
        store.SemiporousStates[denseIndex] = field.Cell.IsSemiporous;
        store.GetVelocity(denseIndex, out var vx, out var vy, out var vz);
        // Neighbor amounts are indexed in BlockFacing.ALLFACES order, one per face.
        Span<float> neighborAmounts = stackalloc float[BlockFacing.NumberOfFaces];
        for (var face = 0; face < BlockFacing.NumberOfFaces; face++)
        {
            var n = BlockFacing.ALLFACES[face].Normali;
            neighborAmounts[face] = spatialIndex.AmountInCell(cellX + n.X, cellY + n.Y, cellZ + n.Z);
        }
        var ownAmount = spatialIndex.AmountInCell(cellX, cellY, cellZ);
        // The amounts in this cell and its six neighbors push the velocity, limited to the field's
        // open faces.
        SmokeMotion.ApplyDensityPush(deltaTime, neighborAmounts, field.OpenFaces, ownAmount, ref vx, ref vy, ref vz);
        if (field.Cell.IsSemiporous)
        {
            SmokeCollisionRules.ClampSemiporousVelocity(ref vx, ref vy, ref vz);
        }
        // Written back before displacement, so the store holds the pushed and clamped velocity.
        store.SetVelocity(denseIndex, vx, vy, vz);
        var buoyancy = SmokeThermodynamics.Buoyancy(
            store.Amounts[denseIndex],
            store.Energies[denseIndex],
            store.EnvironmentTemperatures[denseIndex]);
        // The sign picks the rising or sinking flow for the region. The raw buoyancy, together
        // with this cell's amount, feeds SmokeCeilingLayer.RestingDepth.
        var buoyancySign = SmokeMotion.BuoyancySign(buoyancy);
        var regionIndex = field.RegionAt(x - cellX, y - cellY, z - cellZ);
        return SmokeDisplacement.Advance(
            store,
            denseIndex,
            deltaTime,
            buoyancySign,
            flowField.FlowOf(field, buoyancySign, regionIndex),
            field,
            flowField.FieldAtLookup,
            SmokeCeilingLayer.RestingDepth(ownAmount, buoyancy),
            0.16);
    }
}
