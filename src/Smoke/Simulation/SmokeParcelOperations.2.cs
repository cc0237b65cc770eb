/*
 * Provides the arithmetic for smoke parcels: building new parcel states, merging, splitting and
 * topping them up, and applying per-step cooling and carbon loss directly to a SmokeParcelStore's
 * dense arrays. Merge, split and transfer take and return SmokeParcelState values through
 * with-expressions, so nothing is written back until the caller stores the result. Energy travels
 * with amount: it is scaled in proportion when amount is removed or split, and summed when parcels
 * merge. Each method checks for non-finite values and then refuses, clamps or substitutes zero, so
 * NaN does not reach stored state.
 */
using System;
using RealSmoke.Smoke.Smoke;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Outcome of TransferInto: the updated target state, how many whole units the target took, and how
/// many of the offered units were left over.
/// </summary>
public readonly struct SmokeParcelTransferResult
{
    public SmokeParcelTransferResult(SmokeParcelState state, int transferredAmount, int remainingAmount)
    {
        State = state;
        TransferredAmount = transferredAmount;
        RemainingAmount = remainingAmount;
    }

    public SmokeParcelState State { get; }
    public int TransferredAmount { get; }
    public int RemainingAmount { get; }
}

public static class SmokeParcelOperations
{
    /// <summary>
    /// Per-second rate at which the gap between parcel and environment temperature shrinks, applied
    /// as exp(-rate * seconds).
    /// </summary>
    private const float EnvironmentalTemperatureRate = 0.07f;
    /// <summary>
    /// Carbon is divided by (1 + 0.15 * T / 350)^seconds, where T is clamped between the two
    /// temperature limits below.
    /// </summary>
    private const float CarbonLossRate = 0.15f;
    private const float MinimumCarbonLossTemperature = 70f;
    private const float MaximumCarbonLossTemperature = 350f;
    /// <summary>
    /// Share of unburnt content kept on each LoseCarbon call, independent of the time step.
    /// </summary>
    private const float UnburntRetention = 0.95f;
    private const float MaximumUnburntConversion = 0.7f;
    private const float UnburntTemperatureDivisor = 600f;
    /// <summary>
    /// Amounts below this count as empty in the cooling and carbon-loss helpers.
    /// </summary>
    private const float MinimumAmount = 0.0001f;
    /// <summary>
    /// Upper bound on a parcel's amount when merging or transferring.
    /// </summary>
    private const int MaximumAmount = 64;

    /// <summary>
    /// Builds a fresh parcel whose previous position equals its position and whose energy comes
    /// from temperature and amount via SmokeThermodynamics.Energy. The two block heights are taken
    /// as given, and the remaining values start at 0 or false.
    /// </summary>
    public static SmokeParcelState Create(
        FastVec3d position,
        FastVec3d velocity,
        int amount,
        float temperature,
        SmokeContent content,
        float sourceBlockHeight,
        int highestBlockHeight)
    {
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
    /// Relaxes the stored energy toward the parcel's recorded environment temperature over
    /// deltaTime seconds and writes the result back into the store's energy array.
    /// </summary>
    public static void ApplyEnvironmentalHeatOrCold(
        SmokeParcelStore store,
        int denseIndex,
        float deltaTime)
    {
        store.Energies[denseIndex] = CooledEnergy(
            store.Amounts[denseIndex],
            store.Energies[denseIndex],
            store.EnvironmentTemperatures[denseIndex],
            deltaTime);
    }

    /// <summary>
    /// Runs CarbonLoss on the parcel's stored values and writes back both carbon and unburnt
    /// content, because part of the carbon lost here is turned into unburnt content.
    /// </summary>
    public static void LoseCarbon(
        SmokeParcelStore store,
        int denseIndex,
        float deltaTime)
    {
        (float carbon, float unburnt) = CarbonLoss(
            store.Amounts[denseIndex],
            store.Energies[denseIndex],
            store.EnvironmentTemperatures[denseIndex],
            store.CarbonContents[denseIndex],
            store.UnburntContents[denseIndex],
            deltaTime);

        store.CarbonContents[denseIndex] = carbon;
        store.UnburntContents[denseIndex] = unburnt;
    }

    /// <summary>
    /// Converts energy to a temperature, moves that temperature exponentially toward the
    /// environment, and converts back. Example: 100 degrees in a 20 degree environment with
    /// deltaTime 1 gives a remaining factor exp(-0.07), about 0.932, so the result is 20 + 80 *
    /// 0.932, about 94.6. A zero, negative or non-finite deltaTime gives a factor of 1 and leaves
    /// the temperature as it was.
    /// </summary>
    private static float CooledEnergy(
        float rawAmount,
        float rawEnergy,
        float rawEnvironmentTemperature,
        float deltaTime)
    {
        float amount = SafeAmount(rawAmount);
        float environmentTemperature = SafeEnvironmentTemperature(rawEnvironmentTemperature);
        // An amount that is non-finite or below MinimumAmount holds no energy, so the parcel's
        // energy becomes 0.
        if (amount == 0f)
        {
            return 0f;
        }

        float temperature = SmokeThermodynamics.Temperature(amount, rawEnergy, environmentTemperature);
        float cappedDeltaTime = float.IsFinite(deltaTime) && deltaTime > 0f ? deltaTime : 0f;
        float remainingDifference = MathF.Exp(
            -EnvironmentalTemperatureRate
                * cappedDeltaTime);
        float cooledTemperature = environmentTemperature
            + (temperature - environmentTemperature) * remainingDifference;
        float cooledEnergy = SmokeThermodynamics.Energy(cooledTemperature, amount);
        // A non-finite result is replaced by 0 rather than stored.
        return float.IsFinite(cooledEnergy) ? cooledEnergy : 0f;
    }

    /// <summary>
    /// Returns carbon and unburnt content after deltaTime seconds, both clamped to 0..1. Example at
    /// 350 degrees or hotter with deltaTime 1: lossFactor is 1.15, so carbon 0.5 becomes about
    /// 0.435, and the lost 0.065 feeds the unburnt update.
    /// </summary>
    private static (float Carbon, float Unburnt) CarbonLoss(
        float rawAmount,
        float rawEnergy,
        float rawEnvironmentTemperature,
        float rawCarbon,
        float rawUnburnt,
        float deltaTime)
    {
        float carbon = UnitInterval(rawCarbon);
        float unburnt = UnitInterval(rawUnburnt);
        float amount = SafeAmount(rawAmount);
        float environmentTemperature = SafeEnvironmentTemperature(rawEnvironmentTemperature);
        float temperature = SmokeThermodynamics.Temperature(
            amount,
            rawEnergy,
            environmentTemperature);
        float cappedDeltaTime = float.IsFinite(deltaTime) && deltaTime > 0f ? deltaTime : 0f;

        // The loss rate uses a clamped temperature: parcels below 70 degrees still lose carbon at
        // the 70 degree rate, and parcels hotter than 350 lose it no faster than at 350.
        float clampedTemperature = Math.Clamp(
            temperature,
            MinimumCarbonLossTemperature,
            MaximumCarbonLossTemperature);
        float lossFactor = MathF.Pow(
            1f + CarbonLossRate
                * clampedTemperature
                / MaximumCarbonLossTemperature,
            cappedDeltaTime);
        // A non-finite or non-positive factor leaves carbon unchanged.
        float conservedCarbon = lossFactor > 0f && float.IsFinite(lossFactor)
            ? carbon / lossFactor
            : carbon;
        conservedCarbon = UnitInterval(conservedCarbon);

        // This uses the unclamped temperature. At 350 degrees the fraction is 0.7 - 350/600, about
        // 0.117. Above 420 degrees it turns negative, so the lost carbon reduces unburnt content
        // instead. At or below 0 degrees, Min caps it at 0.7.
        float conversionFraction = Math.Min(
            MaximumUnburntConversion,
            MaximumUnburntConversion
                - temperature / UnburntTemperatureDivisor);
        // Continuing the 350 degree example, unburnt becomes 0.95 * unburnt plus 0.065 * 0.117,
        // which adds about 0.0076.
        float convertedUnburnt = UnburntRetention * unburnt
            + (carbon - conservedCarbon) * conversionFraction;
        return (conservedCarbon, UnitInterval(convertedUnburnt));
    }

    /// <summary>
    /// Treats non-finite amounts and anything below MinimumAmount, including negatives, as 0.
    /// </summary>
    private static float SafeAmount(float amount)
    {
        return float.IsFinite(amount)
                && amount >= MinimumAmount
            ? amount
            : 0f;
    }

    /// <summary>
    /// Non-finite environment temperatures fall back to 0.
    /// </summary>
    private static float SafeEnvironmentTemperature(float environmentTemperature)
    {
        return float.IsFinite(environmentTemperature) ? environmentTemperature : 0f;
    }

    /// <summary>
    /// Removes up to amountToRemove and scales energy by the share of amount that is left. Example:
    /// amount 10, energy 500, remove 4 gives 6 and 300. Returns false, with the outputs equal to
    /// the inputs, when amount is non-finite or non-positive or the request is not positive.
    /// Removing the whole amount or more yields zero amount and zero energy.
    /// </summary>
    public static bool TryReduceAmount(
        float amount,
        float energy,
        float amountToRemove,
        out float remainingAmount,
        out float remainingEnergy)
    {
        remainingAmount = amount;
        remainingEnergy = energy;
        if (!float.IsFinite(amount) || amount <= 0f || amountToRemove <= 0f)
        {
            return false;
        }

        float removedAmount = Math.Min(amountToRemove, amount);
        if (removedAmount >= amount)
        {
            remainingAmount = 0f;
            remainingEnergy = 0f;
            return true;
        }

        remainingAmount = amount - removedAmount;
        // Non-finite energy is reset to 0 instead of being scaled.
        remainingEnergy = float.IsFinite(energy)
            ? energy * remainingAmount / amount
            : 0f;
        return true;
    }

    /// <summary>
    /// Combines two parcels into one state built from target. Position, velocity, previous position
    /// and content are amount-weighted means; energy is the sum; source height is the lower of the
    /// two, and highest height reached is the higher. Example: 10 units at x 0 and 30 units at x 4
    /// merge to 40 units at x 3. Other fields, such as flags, come from target. When CanMerge
    /// rejects the pair, it returns false with target unchanged.
    /// </summary>
    public static bool TryMerge(
        SmokeParcelState target,
        SmokeParcelState incoming,
        out SmokeParcelState result)
    {
        result = target;
        if (!CanMerge(target, incoming, out float totalAmount))
        {
            return false;
        }

        var targetContent = new SmokeContent(
            target.CarbonContent,
            target.MoistureContent,
            target.UnburntContent);
        var incomingContent = new SmokeContent(
            incoming.CarbonContent,
            incoming.MoistureContent,
            incoming.UnburntContent);
        SmokeContent mixedContent = MixContent(
            targetContent,
            incomingContent,
            target.Amount,
            incoming.Amount,
            totalAmount);
        result = target with
        {
            Position = WeightedVector(
                target.Position,
                incoming.Position,
                target.Amount,
                incoming.Amount,
                totalAmount),
            Velocity = WeightedVector(
                target.Velocity,
                incoming.Velocity,
                target.Amount,
                incoming.Amount,
                totalAmount),
            PreviousPosition = WeightedVector(
                target.PreviousPosition,
                incoming.PreviousPosition,
                target.Amount,
                incoming.Amount,
                totalAmount),
            Amount = totalAmount,
            Energy = target.Energy + incoming.Energy,
            CarbonContent = mixedContent.Carbon,
            MoistureContent = mixedContent.Moisture,
            UnburntContent = mixedContent.Unburnt,
            SourceBlockHeight = Math.Min(target.SourceBlockHeight, incoming.SourceBlockHeight),
            HighestBlockHeightReached = Math.Max(
                target.HighestBlockHeightReached,
                incoming.HighestBlockHeightReached),
        };
        return true;
    }

    /// <summary>
    /// Takes requestedAmount out of source with a matching share of energy and places it as a new
    /// state at destination, with destinationVelocity and HasCollided cleared; everything else is
    /// copied from source. Example: 12 units with energy 600 split by 3 leaves 9 and 450 behind and
    /// creates 3 and 150. Requesting the full amount is allowed and leaves a remaining state of
    /// amount 0.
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

        float splitAmount = requestedAmount;
        float splitEnergy = source.Energy * splitAmount / source.Amount;
        remaining = source with
        {
            Amount = source.Amount - splitAmount,
            Energy = source.Energy - splitEnergy,
        };
        created = source with
        {
            Position = destination,
            Velocity = destinationVelocity,
            PreviousPosition = destination,
            Amount = splitAmount,
            Energy = splitEnergy,
            HasCollided = false,
        };
        return true;
    }

    /// <summary>
    /// Adds up to offeredAmount whole units at the given temperature to target, limited by the room
    /// left under MaximumAmount. Example: a target of 10.5 has room for (int)53.5 = 53, so an offer
    /// of 60 transfers 53, leaves the target at 63.5 and reports 7 remaining. A negative offer
    /// transfers 0 and is reported back unchanged as the remainder.
    /// </summary>
    public static SmokeParcelTransferResult TransferInto(
        SmokeParcelState target,
        int offeredAmount,
        float temperature,
        SmokeContent arrivingContent)
    {
        // The target amount keeps its fraction; only whole units fit into the room left.
        float targetAmount = Math.Clamp(target.Amount, 0f, MaximumAmount);
        int remainingCapacity = (int)(MaximumAmount - targetAmount);
        int transferredAmount = Math.Min(Math.Max(offeredAmount, 0), remainingCapacity);
        float resultingAmount = targetAmount + transferredAmount;
        // Content is mixed with whole-unit weights, because the resulting amount is truncated
        // before being passed to Mix.
        SmokeContent resultingContent = new SmokeContent(
            target.CarbonContent,
            target.MoistureContent,
            target.UnburntContent)
            .Mix(arrivingContent, transferredAmount, (int)resultingAmount);
        // Arriving energy comes only from the given temperature and the transferred units; a
        // non-finite temperature adds no energy. The target's existing energy is kept as is, even
        // if its amount was clamped above.
        float transferredEnergy = float.IsFinite(temperature)
            ? SmokeThermodynamics.Energy(temperature, transferredAmount)
            : 0f;
        SmokeParcelState targetState = target with
        {
            Amount = resultingAmount,
            Energy = target.Energy + transferredEnergy,
            CarbonContent = resultingContent.Carbon,
            MoistureContent = resultingContent.Moisture,
            UnburntContent = resultingContent.Unburnt,
        };
        return new SmokeParcelTransferResult(
            targetState,
            transferredAmount,
            offeredAmount - transferredAmount);
    }

    /// <summary>
    /// A merge needs both amounts positive and finite, a finite total no greater than
    /// MaximumAmount, finite energies, and finite positions, velocities and previous positions on
    /// both sides. totalAmount is set whether or not the check passes.
    /// </summary>
    private static bool CanMerge(
        SmokeParcelState target,
        SmokeParcelState incoming,
        out float totalAmount)
    {
        totalAmount = target.Amount + incoming.Amount;
        return float.IsFinite(target.Amount)
                && float.IsFinite(incoming.Amount)
                && target.Amount > 0f
                && incoming.Amount > 0f
                && float.IsFinite(totalAmount)
                && totalAmount <= MaximumAmount
                && float.IsFinite(target.Energy)
                && float.IsFinite(incoming.Energy)
                && IsFinite(target.Position)
                && IsFinite(incoming.Position)
                && IsFinite(target.Velocity)
                && IsFinite(incoming.Velocity)
                && IsFinite(target.PreviousPosition)
                && IsFinite(incoming.PreviousPosition);
    }

    /// <summary>
    /// Requires a positive request no larger than the source amount, a finite source amount and
    /// energy, and a finite destination and velocity. A positive source amount follows from the
    /// request check.
    /// </summary>
    private static bool CanSplit(
        SmokeParcelState source,
        int requestedAmount,
        FastVec3d destination,
        FastVec3d destinationVelocity)
    {
        return requestedAmount > 0
                && float.IsFinite(source.Amount)
                && source.Amount >= requestedAmount
                && float.IsFinite(source.Energy)
                && IsFinite(destination)
                && IsFinite(destinationVelocity);
    }

    /// <summary>
    /// Takes the amount-weighted mean of each content channel. totalAmount is positive here because
    /// CanMerge has already required both amounts to be positive.
    /// </summary>
    private static SmokeContent MixContent(
        SmokeContent target,
        SmokeContent incoming,
        float targetAmount,
        float incomingAmount,
        float totalAmount)
    {
        return new SmokeContent(
            WeightedValue(target.Carbon, incoming.Carbon, targetAmount, incomingAmount, totalAmount),
            WeightedValue(target.Moisture, incoming.Moisture, targetAmount, incomingAmount, totalAmount),
            WeightedValue(target.Unburnt, incoming.Unburnt, targetAmount, incomingAmount, totalAmount));
    }

    private static FastVec3d WeightedVector(
        FastVec3d target,
        FastVec3d incoming,
        float targetAmount,
        float incomingAmount,
        float totalAmount)
    {
        // Components are averaged in double precision, so large world coordinates keep it.
        return new FastVec3d(
            (target.X * targetAmount + incoming.X * incomingAmount) / totalAmount,
            (target.Y * targetAmount + incoming.Y * incomingAmount) / totalAmount,
            (target.Z * targetAmount + incoming.Z * incomingAmount) / totalAmount);
    }

    /// <summary>
    /// Returns (target * targetAmount + incoming * incomingAmount) / totalAmount. For example, 0.2
    /// weighted 10 and 0.6 weighted 30 over 40 gives 0.5.
    /// </summary>
    private static float WeightedValue(
        float target,
        float incoming,
        float targetAmount,
        float incomingAmount,
        float totalAmount)
    {
        return (target * targetAmount + incoming * incomingAmount) / totalAmount;
    }

    private static bool IsFinite(FastVec3d vector)
    {
        return double.IsFinite(vector.X) && double.IsFinite(vector.Y) && double.IsFinite(vector.Z);
    }

    /// <summary>
    /// Clamps to 0..1 and maps NaN and infinities to 0.
    /// </summary>
    private static float UnitInterval(float value)
    {
        return float.IsFinite(value) ? Math.Clamp(value, 0f, 1f) : 0f;
    }
}
