/*
 * Per-parcel phases the simulator calls around motion. Prepare refreshes environment state and
 * applies forces, and Complete runs lifecycle timers, cooling and carbon loss. The slow work
 * either queues removal through dissipation or splits children off through spread. Only the record
 * at the given dense index is written. Removals and new children go to the command buffer, so the
 * store's membership does not change during the pass.
 */
namespace RealSmoke.Smoke.Simulation;

using System;
using Vintagestory.API.MathTools;

/// <summary>
/// Applies pooled-record work after optional motion and upkeep without enumerating unrelated records.
/// </summary>
public static class SmokeParcelStep
{
    /// <summary>
    /// Horizontal speed offset each child gets in a random direction relative to its parent.
    /// </summary>
    private const double SpreadSeparationSpeed = 0.1;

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
        var decision = SmokeParcelDissipation.Decide(
            store.Amounts[denseIndex],
            store.DissipationTimes[denseIndex],
            smokeCount,
            maximumSmokeCount,
            rainfallDistance,
            hasRecentInteraction,
            dissipationRate,
            nextRandom);
        // Deactivation queues the removal without reducing the amount first.
        if (decision.ShouldDeactivate)
        {
            commandBuffer.QueueRemove(store.GetHandleAtDenseIndex(denseIndex));
            return true;
        }

        if (decision.ResetDissipationTimer)
        {
            store.DissipationTimes[denseIndex] = 0f;
        }

        // If there is nothing to remove or the reduction fails, the parcel is left as it is, apart
        // from any timer reset above.
        if (decision.AmountToRemove <= 0 || !SmokeParcelOperations.TryReduceAmount(
                store.Amounts[denseIndex],
                store.Energies[denseIndex],
                decision.AmountToRemove,
                out var remainingAmount,
                out var remainingEnergy))
        {
            return false;
        }

        // A reduction that empties the parcel queues its removal instead of storing zero.
        if (remainingAmount <= 0f)
        {
            commandBuffer.QueueRemove(store.GetHandleAtDenseIndex(denseIndex));
            return true;
        }

        store.Amounts[denseIndex] = remainingAmount;
        store.Energies[denseIndex] = remainingEnergy;
        return false;
    }

    public static bool RemoveIfUnloaded(SmokeParcelStore store, int denseIndex, SmokeEnvironmentSample environment, SmokeParcelCommandBuffer commandBuffer)
    {
        if (environment.IsInLoadedChunk)
        {
            return false;
        }

        commandBuffer.QueueRemove(store.GetHandleAtDenseIndex(denseIndex));
        return true;
    }

    public static void ApplySpread(
        SmokeParcelStore store,
        int denseIndex,
        bool hasRecentInteraction,
        Func<double> nextRandom,
        SmokeParcelCommandBuffer commandBuffer)
    {
        if (hasRecentInteraction)
        {
            // Caps the settle timer without resetting it: a parcel at 10 seconds drops to 3. It
            // stays settled while interactions last, but its spread chance cannot grow past the
            // three-second level.
            store.SpreadTimes[denseIndex] = Math.Min(store.SpreadTimes[denseIndex], SmokeParcelSpread.SettleSeconds);
            return;
        }

        var didSpread = false;
        // The first draw drives every eligibility test, and each success draws one more for
        // direction. The timer stays the same throughout, so the loop ends once the shrinking
        // amount fails the test or falls to 9 or less.
        while (TrySpreadOnce(store, denseIndex, nextRandom(), nextRandom, commandBuffer))
        {
            didSpread = true;
        }

        if (didSpread)
        {
            // Only a successful split restarts the settle interval; failed settled checks remain
            // ready so interactions or changed probabilities can split without new elapsed time.
            store.SpreadTimes[denseIndex] = 0f;
        }
    }

    /// <summary>
    /// Attempts one routine settle split and queues a fresh replacement on success.
    /// </summary>
    /// <remarks>
    /// Consumes one queued direction sample. Callers stop on the first failed attempt.
    /// </remarks>
    private static bool TrySpreadOnce(SmokeParcelStore store, int denseIndex, double randomValue, Func<double> nextRandom, SmokeParcelCommandBuffer commandBuffer)
    {
        if (!SmokeParcelSpread.TryGetSplitAmount(
                store.Amounts[denseIndex],
                store.SpreadTimes[denseIndex],
                store.SemiporousStates[denseIndex],
                store.OutsideStates[denseIndex],
                randomValue,
                out var splitAmount)
            || !SmokeParcelOperations.TryReduceAmount(
                store.Amounts[denseIndex],
                store.Energies[denseIndex],
                splitAmount,
                out var remainingAmount,
                out var remainingEnergy))
        {
            return false;
        }

        // Taken from the actual reduction rather than the request, so the child receives what the
        // parent actually lost.
        var movedAmount = store.Amounts[denseIndex] - remainingAmount;
        var splitEnergy = store.Energies[denseIndex] - remainingEnergy;
        store.Amounts[denseIndex] = remainingAmount;
        store.Energies[denseIndex] = remainingEnergy;
        store.GetPosition(denseIndex, out var x, out var y, out var z);
        store.GetVelocity(denseIndex, out var parentVelocityX, out var parentVelocityY, out var parentVelocityZ);
        // A uniform angle in [0, 2π) shifts the child's horizontal velocity by 0.1 from the
        // parent's. Vertical velocity is copied, and the child starts at the parent's exact
        // position.
        var angle = nextRandom() * 2d * Math.PI;
        var velocityX = parentVelocityX - Math.Cos(angle) * SpreadSeparationSpeed;
        var velocityZ = parentVelocityZ - Math.Sin(angle) * SpreadSeparationSpeed;
        var destination = new FastVec3d(x, y, z);
        var destinationVelocity = new FastVec3d(velocityX, parentVelocityY, velocityZ);
        // Built from the parent's record as read after the reduction; amount and energy are
        // replaced with the moved share, and collision is cleared.
        var created = store.ReadDense(denseIndex, destination, destinationVelocity, destination) with
        {
            Amount = movedAmount,
            Energy = splitEnergy,
            HasCollided = false
        };
        // Queued rather than inserted, so the child is not part of the store during this call.
        commandBuffer.QueueCreate(created);
        return true;
    }

    public static void Prepare(
        SmokeParcelStore store,
        int denseIndex,
        float deltaTime,
        SmokeEnvironmentSample environment,
        double randomX,
        double randomY,
        double randomZ,
        bool isSettling)
    {
        // The outside flag is refreshed every step, while the temperature keeps its last value
        // when the sample has none.
        store.OutsideStates[denseIndex] = environment.IsOutside;
        if (environment.HasTemperature)
        {
            store.EnvironmentTemperatures[denseIndex] = environment.Temperature;
        }

        // Sheltered parcels feel no wind but still pass their jitter and settling flag to the
        // force step.
        var sheltered = SmokeWindShelter.IsSheltered(store.WindShelteredSteps[denseIndex]);
        store.GetVelocity(denseIndex, out var velocityX, out var velocityY, out var velocityZ);
        SmokeMotion.ApplyForces(
            deltaTime,
            store.EnvironmentTemperatures[denseIndex],
            store.Amounts[denseIndex],
            store.Energies[denseIndex],
            sheltered ? 0d : environment.WindSpeedX,
            sheltered ? 0d : environment.WindSpeedZ,
            randomX,
            randomY,
            randomZ,
            isSettling,
            ref velocityX,
            ref velocityY,
            ref velocityZ);
        store.SetVelocity(denseIndex, velocityX, velocityY, velocityZ);
    }

    /// <summary>
    /// Order matters: cooling runs before carbon loss, so burning uses the temperature after this
    /// step's cooling.
    /// </summary>
    public static void Complete(SmokeParcelStore store, int denseIndex, float deltaTime)
    {
        SmokeParcelLifecycle.Advance(store, denseIndex, deltaTime);
        SmokeParcelOperations.ApplyEnvironmentalHeatOrCold(store, denseIndex, deltaTime);
        // Semiporous cells burn carbon as if twice the time had passed: a 0.1 step burns like 0.2.
        var carbonDuration = store.SemiporousStates[denseIndex] ? deltaTime * 2f : deltaTime;
        SmokeParcelOperations.LoseCarbon(store, denseIndex, carbonDuration);
    }
}
