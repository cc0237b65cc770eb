/*
 * Pure arithmetic for parcel records: creating one from a temperature, cooling it toward the
 * environment, burning carbon into unburnt content, and reducing, merging, splitting and topping
 * up amounts. Energy is treated as a total that scales with amount, so every split or reduction
 * divides it proportionally and every merge adds it. The two store methods read one dense index,
 * compute with the private helpers and write the result back. The rest take and return
 * SmokeParcelState values and leave storage to the caller. Merging and transfer both cap a cell at
 * 64.
 */
namespace RealSmoke.Smoke.Simulation;

using System;
using Vintagestory.API.MathTools;

/// <summary>
/// Result of TransferInto: the updated target, the part of the offer it accepted and the part left
/// over.
/// </summary>
public readonly struct SmokeParcelTransferResult(SmokeParcelState state, int transferredAmount, int remainingAmount)
{
    public SmokeParcelState State { get; } = state;
    public int TransferredAmount { get; } = transferredAmount;
    public int RemainingAmount { get; } = remainingAmount;
}

/// <summary>
/// Derives safe parcel amount, energy, thermal transition, and split results without changing stored smoke.
/// </summary>
/// <remarks>
/// Protects valid physics targets by rejecting unusable amounts and non-finite energy wherever the transition can be represented.
/// </remarks>
public static class SmokeParcelOperations
{
    /// <summary>
    /// Exponential cooling rate per second used by CooledEnergy.
    /// </summary>
    private const float EnvironmentalTemperatureRate = 0.07f;
    private const float CarbonLossRate = 0.15f;
    /// <summary>
    /// Temperatures outside these bounds burn carbon at the rate of the nearer bound.
    /// </summary>
    private const float MinimumCarbonLossTemperature = 70f;
    private const float MaximumCarbonLossTemperature = 350f;
    /// <summary>
    /// Fraction of unburnt content kept on each LoseCarbon call, independent of the step duration.
    /// </summary>
    private const float UnburntRetention = 0.95f;
    private const float MaximumUnburntConversion = 0.7f;
    private const float UnburntTemperatureDivisor = 600f;

    public static SmokeParcelState Create(
        FastVec3d position,
        FastVec3d velocity,
        int amount,
        float temperature,
        SmokeContent content,
        float sourceBlockHeight,
        int highestBlockHeight)
    {
        // PreviousPosition starts equal to position, so the new parcel has no travel history, and
        // energy comes from temperature and amount. The remaining timers, flags and counters start
        // at zero or false.
        return new SmokeParcelState(
            position,
            velocity,
            position,
            amount,
            SmokeThermodynamics.Energy(temperature, amount),
            content.Carbon,
            content.Moisture,
            content.Unburnt,
            0f,
            sourceBlockHeight,
            highestBlockHeight,
            false,
            false,
            0f,
            false,
            0f,
            0f);
    }

    /// <summary>
    /// Moves stored parcel energy toward its environmental temperature without changing finite non-negative amounts.
    /// </summary>
    public static void ApplyEnvironmentalHeatOrCold(SmokeParcelStore store, int denseIndex, float deltaTime)
    {
        store.Energies[denseIndex] = CooledEnergy(
            store.Amounts[denseIndex],
            store.Energies[denseIndex],
            store.EnvironmentTemperatures[denseIndex],
            deltaTime);
    }

    /// <summary>
    /// Burns carbon while converting part of its loss to unburnt content.
    /// </summary>
    /// <remarks>
    /// Keeps both content values in <c>[0, 1]</c> and stops work when amount, thermal state, duration, or temperature is unusable.
    /// </remarks>
    public static void LoseCarbon(SmokeParcelStore store, int denseIndex, float deltaTime)
    {
        (var carbon, var unburnt) = CarbonLoss(
            store.Amounts[denseIndex],
            store.Energies[denseIndex],
            store.EnvironmentTemperatures[denseIndex],
            store.CarbonContents[denseIndex],
            store.UnburntContents[denseIndex],
            deltaTime);
        store.CarbonContents[denseIndex] = carbon;
        store.UnburntContents[denseIndex] = unburnt;
    }

    private static float CooledEnergy(
        float rawAmount,
        float rawEnergy,
        float rawEnvironmentTemperature,
        float deltaTime)
    {
        var amount = SafeAmount(rawAmount);
        var environmentTemperature = SafeEnvironmentTemperature(rawEnvironmentTemperature);
        // Non-finite amounts and amounts below 0.0001 count as empty and lose all energy instead
        // of being cooled.
        if (amount == 0f)
        {
            return 0f;
        }

        var currentTemperature = SmokeThermodynamics.Temperature(amount, rawEnergy, environmentTemperature);
        var safeStepDuration = float.IsFinite(deltaTime) && deltaTime > 0f ? deltaTime : 0f;
        // Exponential approach toward the environment: at temperature 100 in an environment of 20,
        // one second keeps exp(-0.07) ≈ 0.932 of the 80 difference, giving about 94.6.
        var retainedFraction = MathF.Exp(-EnvironmentalTemperatureRate * safeStepDuration);
        var cooledTemperature = environmentTemperature + (currentTemperature - environmentTemperature) * retainedFraction;
        var energy = SmokeThermodynamics.Energy(cooledTemperature, amount);
        // An overflowing or undefined energy is replaced by zero rather than stored.
        return float.IsFinite(energy) ? energy : 0f;
    }

    private static (float, float) CarbonLoss(
        float rawAmount,
        float rawEnergy,
        float rawEnvironmentTemperature,
        float rawCarbon,
        float rawUnburnt,
        float deltaTime)
    {
        var carbon = UnitInterval(rawCarbon);
        var unburnt = UnitInterval(rawUnburnt);
        var amount = SafeAmount(rawAmount);
        var environmentTemperature = SafeEnvironmentTemperature(rawEnvironmentTemperature);
        var temperature = SmokeThermodynamics.Temperature(amount, rawEnergy, environmentTemperature);
        var safeStepDuration = float.IsFinite(deltaTime) && deltaTime > 0f ? deltaTime : 0f;
        // Because of the clamp, cool smoke still burns at the rate for 70, and anything hotter
        // than 350 burns at the 350 rate.
        var burnTemperature = Math.Clamp(temperature, MinimumCarbonLossTemperature, MaximumCarbonLossTemperature);
        // For any usable duration this divisor is at least 1, so carbon never grows. At 350 for
        // one second, carbon 0.5 becomes 0.5 / 1.15 ≈ 0.435. A zero duration gives 1 and leaves
        // carbon unchanged.
        var burnFraction = MathF.Pow(1f + CarbonLossRate * burnTemperature / MaximumCarbonLossTemperature, safeStepDuration);
        var nextCarbon = burnFraction > 0f && float.IsFinite(burnFraction) ? carbon / burnFraction : carbon;
        nextCarbon = UnitInterval(nextCarbon);
        // Uses the unclamped temperature. At 350 the share is 0.7 - 0.583 ≈ 0.117; below zero it
        // caps at 0.7. Above 420 it turns negative, so burning then lowers unburnt content.
        var burnableCarbon = Math.Min(
            MaximumUnburntConversion,
            MaximumUnburntConversion - temperature / UnburntTemperatureDivisor);
        // Continuing the example, unburnt becomes 0.95 of its old value plus 0.065 × 0.117 ≈
        // 0.008, then is clamped to [0, 1].
        var nextUnburnt = UnburntRetention * unburnt + (carbon - nextCarbon) * burnableCarbon;
        return (nextCarbon, UnitInterval(nextUnburnt));
    }

    private static float SafeAmount(float amount)
    {
        return float.IsFinite(amount) && amount >= 0.0001f ? amount : 0f;
    }

    private static float SafeEnvironmentTemperature(float environmentTemperature)
    {
        return float.IsFinite(environmentTemperature) ? environmentTemperature : 0f;
    }

    /// <summary>
    /// Computes the amount and energy left after removing non-negative amount from a finite parcel.
    /// </summary>
    /// <param name="amount">The source amount.</param>
    /// <param name="energy">The source thermal energy.</param>
    /// <param name="amountToRemove">The requested removal.</param>
    /// <param name="remainingAmount">The retained amount on success or the original amount on failure.</param>
    /// <param name="remainingEnergy">The retained energy on success or the original energy on failure.</param>
    /// <returns><see langword="true"/> when a non-negative quantity remains and its energy is finite.</returns>
    public static bool TryReduceAmount(float amount, float energy, float amountToRemove, out float remainingAmount, out float remainingEnergy)
    {
        remainingAmount = amount;
        remainingEnergy = energy;
        // Removing nothing, or removing from an empty or non-finite parcel, reports failure with
        // the inputs untouched.
        if (!float.IsFinite(amount) || amount <= 0f || amountToRemove <= 0f)
        {
            return false;
        }

        var clampedAmount = Math.Min(amountToRemove, amount);
        // A request at or above the whole amount empties the parcel completely, including its
        // energy, and still succeeds.
        if (clampedAmount >= amount)
        {
            remainingAmount = 0f;
            remainingEnergy = 0f;
            return true;
        }

        remainingAmount = amount - clampedAmount;
        // Energy shrinks in proportion: 30 with energy 600 minus 10 leaves 20 with 400. Non-finite
        // energy becomes zero.
        remainingEnergy = float.IsFinite(energy) ? energy * remainingAmount / amount : 0f;
        return true;
    }

    /// <summary>
    /// Combines two finite parcels when their total amount fits within the cell capacity.
    /// </summary>
    public static bool TryMerge(SmokeParcelState target, SmokeParcelState incoming, out SmokeParcelState result)
    {
        // On failure, result stays equal to target.
        result = target;
        if (!CanMerge(target, incoming, out var totalAmount))
        {
            return false;
        }

        var targetContent = new SmokeContent(target.CarbonContent, target.MoistureContent, target.UnburntContent);
        var incomingContent = new SmokeContent(incoming.CarbonContent, incoming.MoistureContent, incoming.UnburntContent);
        var mergedContent = MergeContent(targetContent, incomingContent, target.Amount, incoming.Amount, totalAmount);
        // Positions and velocities are amount-weighted averages: 30 at x 10 merged with 10 at x 14
        // lands at (300 + 140) / 40 = 11, computed in double precision. Energy adds. The source
        // height takes the lower value, and the reached height and shelter count take the higher.
        // Every other field, such as timers and flags, is kept from target.
        result = target with
        {
            Position = WeightedVector(target.Position, incoming.Position, target.Amount, incoming.Amount, totalAmount),
            Velocity = WeightedVector(target.Velocity, incoming.Velocity, target.Amount, incoming.Amount, totalAmount),
            PreviousPosition = WeightedVector(target.PreviousPosition, incoming.PreviousPosition, target.Amount, incoming.Amount, totalAmount),
            Amount = totalAmount,
            Energy = target.Energy + incoming.Energy,
            CarbonContent = mergedContent.Carbon,
            MoistureContent = mergedContent.Moisture,
            UnburntContent = mergedContent.Unburnt,
            SourceBlockHeight = Math.Min(target.SourceBlockHeight, incoming.SourceBlockHeight),
            HighestBlockHeightReached = Math.Max(target.HighestBlockHeightReached, incoming.HighestBlockHeightReached),
            WindShelteredSteps = Math.Max(target.WindShelteredSteps, incoming.WindShelteredSteps)
        };
        return true;
    }

    /// <summary>
    /// Splits a finite amount from a finite parcel into a remainder and a fresh created parcel at a safe destination.
    /// </summary>
    public static bool TrySplit(
        SmokeParcelState source,
        int requestedAmount,
        FastVec3d destination,
        FastVec3d destinationVelocity,
        out SmokeParcelState remaining,
        out SmokeParcelState created)
    {
        remaining = source;
        created = default;
        if (!CanSplit(source, requestedAmount, destination, destinationVelocity))
        {
            return false;
        }

        var splitAmount = (float)requestedAmount;
        // Energy follows the amount share: splitting 10 from 30 with energy 900 moves 300 and
        // leaves 600. The division is defined because CanSplit demands a source amount at least as
        // large as the positive request.
        var splitEnergy = source.Energy * splitAmount / source.Amount;
        remaining = source with
        {
            Amount = source.Amount - splitAmount,
            Energy = source.Energy - splitEnergy
        };
        // The child copies the source's content and timers, starts at its destination with no
        // travel, and has no collision.
        created = source with
        {
            Position = destination,
            Velocity = destinationVelocity,
            PreviousPosition = destination,
            Amount = splitAmount,
            Energy = splitEnergy,
            HasCollided = false
        };
        return true;
    }

    /// <summary>
    /// Transfers up to the canonical smoke-cell limit into a target and stores the total merged amount with accepted content and energy.
    /// </summary>
    public static SmokeParcelTransferResult TransferInto(
        SmokeParcelState target,
        int offeredAmount,
        float temperature,
        SmokeContent arrivingContent)
    {
        // The stored amount is clamped and keeps its fraction; only whole units fit into the room
        // left, so a target of 50.7 has room for 13.
        var targetAmount = Math.Clamp(target.Amount, 0f, SmokeParcelLimits.MaximumAmount);
        var remainingCapacity = (int)(SmokeParcelLimits.MaximumAmount - targetAmount);
        // A target at 50.7 offered 20 accepts 13 and reports 7 as remaining; a negative offer
        // accepts nothing.
        var transferredAmount = Math.Min(Math.Max(offeredAmount, 0), remainingCapacity);
        var mergedAmount = targetAmount + transferredAmount;
        var targetContent = new SmokeContent(target.CarbonContent, target.MoistureContent, target.UnburntContent);
        var mergedContent = targetContent.Mix(arrivingContent, transferredAmount, (int)mergedAmount);
        // Only the accepted part brings energy, at the arriving temperature; the target's existing
        // energy is kept unchanged.
        var transferredEnergy = float.IsFinite(temperature) ? SmokeThermodynamics.Energy(temperature, transferredAmount) : 0f;
        var transferredTarget = target with
        {
            Amount = mergedAmount,
            Energy = target.Energy + transferredEnergy,
            CarbonContent = mergedContent.Carbon,
            MoistureContent = mergedContent.Moisture,
            UnburntContent = mergedContent.Unburnt
        };

        return new SmokeParcelTransferResult(transferredTarget, transferredAmount, offeredAmount - transferredAmount);
    }

    private static bool CanMerge(SmokeParcelState target, SmokeParcelState incoming, out float totalAmount)
    {
        // Uses a fixed cap of 64 regardless of any limit ShouldMerge was given. Positive finite
        // amounts and finite energies and vectors are all required so that the weighted averages
        // stay finite.
        totalAmount = target.Amount + incoming.Amount;
        return float.IsFinite(target.Amount)
            && float.IsFinite(incoming.Amount)
            && target.Amount > 0f
            && incoming.Amount > 0f
            && float.IsFinite(totalAmount)
            && totalAmount <= SmokeParcelLimits.MaximumAmount
            && float.IsFinite(target.Energy)
            && float.IsFinite(incoming.Energy)
            && IsFinite(target.Position)
            && IsFinite(incoming.Position)
            && IsFinite(target.Velocity)
            && IsFinite(incoming.Velocity)
            && IsFinite(target.PreviousPosition)
            && IsFinite(incoming.PreviousPosition);
    }

    private static bool CanSplit(SmokeParcelState source, int requestedAmount, FastVec3d destination, FastVec3d destinationVelocity)
    {
        // Requires a positive integer request no larger than the source, a finite source energy,
        // and a finite destination and velocity.
        return requestedAmount > 0
            && float.IsFinite(source.Amount)
            && source.Amount >= requestedAmount
            && float.IsFinite(source.Energy)
            && IsFinite(destination)
            && IsFinite(destinationVelocity);
    }

    private static SmokeContent MergeContent(SmokeContent target, SmokeContent incoming, float targetAmount, float incomingAmount, float totalAmount)
    {
        return new SmokeContent(
            WeightedValue(target.Carbon, incoming.Carbon, targetAmount, incomingAmount, totalAmount),
            WeightedValue(target.Moisture, incoming.Moisture, targetAmount, incomingAmount, totalAmount),
            WeightedValue(target.Unburnt, incoming.Unburnt, targetAmount, incomingAmount, totalAmount));
    }

    private static FastVec3d WeightedVector(FastVec3d target, FastVec3d incoming, float targetAmount, float incomingAmount, float totalAmount)
    {
        return new FastVec3d(
            (target.X * targetAmount + incoming.X * incomingAmount) / totalAmount,
            (target.Y * targetAmount + incoming.Y * incomingAmount) / totalAmount,
            (target.Z * targetAmount + incoming.Z * incomingAmount) / totalAmount);
    }

    /// <summary>
    /// Callers reach this only with a positive total, so the division is defined.
    /// </summary>
    private static float WeightedValue(float target, float incoming, float targetAmount, float incomingAmount, float totalAmount)
    {
        return (target * targetAmount + incoming * incomingAmount) / totalAmount;
    }

    private static bool IsFinite(FastVec3d vector)
    {
        return double.IsFinite(vector.X) && double.IsFinite(vector.Y) && double.IsFinite(vector.Z);
    }

    private static float UnitInterval(float value)
    {
        // NaN and infinities map to 0, not to the nearer bound.
        return float.IsFinite(value) ? Math.Clamp(value, 0f, 1f) : 0f;
    }
}
