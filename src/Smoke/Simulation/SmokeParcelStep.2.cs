/*
 * Holds the per-parcel stages the simulator calls: Prepare before movement, Complete after it, and
 * the slower dissipation and spreading work. Each stage reads and writes the parcel's slot in the
 * store's dense arrays. Anything that removes or creates a parcel is queued on the command buffer
 * rather than applied at once.
 */
using System;

namespace RealSmoke.Smoke.Simulation;

public static class SmokeParcelStep
{
    /// <summary>
    /// Horizontal speed added, in a random direction, to a parcel split off by spreading.
    /// </summary>
    private const double SpreadSeparationSpeed = 0.1d;

    /// <summary>
    /// Returns true only when the parcel is queued for removal, either because the dissipation
    /// decision deactivates it or because the amount removed leaves nothing. Otherwise the reduced
    /// amount and energy are written back, and false lets the caller go on to spreading.
    /// </summary>
    public static bool ApplyDissipation(
        SmokeParcelStore store,
        int denseIndex,
        int smokeCount,
        int maximumSmokeCount,
        int rainfallDistance,
        bool hasRecentInteraction,
        float dissipationRate,
        Func<double> nextRandom,
        SmokeParcelCommandBuffer commandBuffer)
    {
        store.GetVelocity(denseIndex, out double velocityX, out double velocityY, out double velocityZ);
        SmokeParcelDissipationDecision decision = SmokeParcelDissipation.Decide(
            store.Amounts[denseIndex],
            velocityX,
            velocityY,
            velocityZ,
            store.DissipationTimes[denseIndex],
            smokeCount,
            maximumSmokeCount,
            rainfallDistance,
            hasRecentInteraction,
            dissipationRate,
            nextRandom);
        if (decision.ShouldDeactivate)
        {
            commandBuffer.QueueRemove(store.GetHandleAtDenseIndex(denseIndex));
            return true;
        }

        // The timer reset applies even when no amount is removed in the same call.
        if (decision.ResetDissipationTimer)
        {
            store.DissipationTimes[denseIndex] = 0f;
        }

        if (decision.AmountToRemove <= 0
            || !SmokeParcelOperations.TryReduceAmount(
                store.Amounts[denseIndex],
                store.Energies[denseIndex],
                decision.AmountToRemove,
                out float remainingAmount,
                out float remainingEnergy))
        {
            return false;
        }

        // Removing the whole amount ends the parcel instead of storing an empty one.
        if (remainingAmount <= 0f)
        {
            commandBuffer.QueueRemove(store.GetHandleAtDenseIndex(denseIndex));
            return true;
        }

        store.Amounts[denseIndex] = remainingAmount;
        store.Energies[denseIndex] = remainingEnergy;
        return false;
    }

    public static bool RemoveIfUnloaded(
        SmokeParcelStore store,
        int denseIndex,
        SmokeEnvironmentSample environment,
        SmokeParcelCommandBuffer commandBuffer)
    {
        if (environment.IsInLoadedChunk)
        {
            return false;
        }

        commandBuffer.QueueRemove(store.GetHandleAtDenseIndex(denseIndex));
        return true;
    }

    /// <summary>
    /// A recent interaction suppresses spreading and restarts the spread timer. Otherwise the
    /// parcel keeps splitting while each try succeeds, drawing a new roll each time, and the timer
    /// is reset once at the end. Example: if every roll clears the threshold, 20 units split off 6
    /// leaving 14, then 4 leaving 10, then 3 leaving 7, where the 9 unit floor stops it.
    /// </summary>
    public static void ApplySpread(
        SmokeParcelStore store,
        int denseIndex,
        bool hasRecentInteraction,
        Func<double> nextRandom,
        SmokeParcelCommandBuffer commandBuffer)
    {
        if (hasRecentInteraction)
        {
            store.SpreadTimes[denseIndex] = 0f;
            return;
        }

        bool spread = false;
        while (TrySpreadOnce(store, denseIndex, nextRandom(), nextRandom, commandBuffer))
        {
            spread = true;
        }

        if (spread)
        {
            store.SpreadTimes[denseIndex] = 0f;
        }
    }

    /// <summary>
    /// splitAmount and splitEnergy hold what this parcel keeps, and the new parcel gets the
    /// difference. Example: with 20 units, energy 1000 and a request of 6, the parcel keeps 14 and
    /// 700, and the new parcel gets 6 and 300.
    /// </summary>
    private static bool TrySpreadOnce(
        SmokeParcelStore store,
        int denseIndex,
        double randomValue,
        Func<double> nextRandom,
        SmokeParcelCommandBuffer commandBuffer)
    {
        if (!SmokeParcelSpread.TryGetSplitAmount(
                store.Amounts[denseIndex],
                store.SpreadTimes[denseIndex],
                store.SemiporousStates[denseIndex],
                store.OutsideStates[denseIndex],
                randomValue,
                out int requestedAmount)
            || !SmokeParcelOperations.TryReduceAmount(
                store.Amounts[denseIndex],
                store.Energies[denseIndex],
                requestedAmount,
                out float splitAmount,
                out float splitEnergy))
        {
            return false;
        }

        float remainingAmount = store.Amounts[denseIndex] - splitAmount;
        float remainingEnergy = store.Energies[denseIndex] - splitEnergy;
        store.Amounts[denseIndex] = splitAmount;
        store.Energies[denseIndex] = splitEnergy;

        store.GetPosition(denseIndex, out double x, out double y, out double z);
        store.GetVelocity(denseIndex, out double velocityX, out double velocityY, out double velocityZ);
        // The new parcel keeps the vertical velocity, and its horizontal velocity is shifted by
        // 0.1 against a random angle so the two parcels drift apart.
        double direction = nextRandom() * 2d * Math.PI;
        double separationVelocityX = velocityX - Math.Cos(direction) * SpreadSeparationSpeed;
        double separationVelocityZ = velocityZ - Math.Sin(direction) * SpreadSeparationSpeed;
        // The new parcel copies the rest of this parcel's state at the same position, with
        // HasCollided cleared, and is created later from the command buffer.
        SmokeParcelState created = store.ReadDense(
            denseIndex,
            new global::Vintagestory.API.MathTools.FastVec3d(x, y, z),
            new global::Vintagestory.API.MathTools.FastVec3d(separationVelocityX, velocityY, separationVelocityZ),
            new global::Vintagestory.API.MathTools.FastVec3d(x, y, z)) with
        {
            Amount = remainingAmount,
            Energy = remainingEnergy,
            HasCollided = false,
        };
        commandBuffer.QueueCreate(created);
        return true;
    }

    /// <summary>
    /// Stores the outside flag and refreshes the environment temperature only when the sample
    /// carries one; otherwise the last value stays. It then applies the non-wind forces using the
    /// three random values.
    /// </summary>
    public static void Prepare(
        SmokeParcelStore store,
        int denseIndex,
        float deltaTime,
        SmokeEnvironmentSample environment,
        double randomX,
        double randomY,
        double randomZ)
    {
        store.OutsideStates[denseIndex] = environment.IsOutside;
        if (environment.HasTemperature)
        {
            store.EnvironmentTemperatures[denseIndex] = environment.Temperature;
        }

        store.GetVelocity(denseIndex, out double velocityX, out double velocityY, out double velocityZ);
        SmokeMotion.ApplyNonWindForces(
            deltaTime,
            store.EnvironmentTemperatures[denseIndex],
            store.Amounts[denseIndex],
            store.Energies[denseIndex],
            randomX,
            randomY,
            randomZ,
            ref velocityX,
            ref velocityY,
            ref velocityZ);
        store.SetVelocity(denseIndex, velocityX, velocityY, velocityZ);
    }

    /// <summary>
    /// Adds wind to the horizontal velocity and advances the lifecycle. It then cools or warms the
    /// parcel before carbon loss, so carbon loss sees the updated energy.
    /// </summary>
    public static void Complete(
        SmokeParcelStore store,
        int denseIndex,
        float deltaTime,
        SmokeEnvironmentSample environment)
    {
        store.GetVelocity(denseIndex, out double velocityX, out double velocityY, out double velocityZ);
        SmokeMotion.ApplyWind(deltaTime, environment.WindSpeedX, environment.WindSpeedZ, ref velocityX, ref velocityZ);
        store.SetVelocity(denseIndex, velocityX, velocityY, velocityZ);

        SmokeParcelLifecycle.Advance(store, denseIndex, deltaTime);
        SmokeParcelOperations.ApplyEnvironmentalHeatOrCold(store, denseIndex, deltaTime);
        // Carbon loss runs for twice the step time inside semiporous blocks.
        float carbonLossSeconds = store.SemiporousStates[denseIndex] ? deltaTime * 2f : deltaTime;
        SmokeParcelOperations.LoseCarbon(store, denseIndex, carbonLossSeconds);
    }
}
