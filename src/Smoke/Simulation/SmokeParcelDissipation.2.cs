/*
 * Decides, per step, whether a parcel vanishes outright or loses some amount; the store applies
 * the decision. An amount below 3, or a non-finite one, deactivates the parcel at once. Below 80%
 * of the population maximum, rain and recent interaction each keep the parcel unchanged with a 70%
 * chance, and otherwise a random motion score must reach 0.25 before anything is removed. At or
 * above 80% those checks are skipped, and the amount removed grows with population density.
 */
using System;

namespace RealSmoke.Smoke.Simulation;

/// <summary>The decision only: whether a parcel disappears this step and how much of it, leaving the parcel state edit to the store.</summary>
public readonly struct SmokeParcelDissipationDecision
{
    public SmokeParcelDissipationDecision(bool shouldDeactivate, int amountToRemove, bool resetDissipationTimer)
    {
        ShouldDeactivate = shouldDeactivate;
        AmountToRemove = amountToRemove;
        ResetDissipationTimer = resetDissipationTimer;
    }

    public bool ShouldDeactivate { get; }
    public int AmountToRemove { get; }
    public bool ResetDissipationTimer { get; }
}

public static class SmokeParcelDissipation
{
    internal const int DissipationThreshold = 3;
    private const float PopulationSoftLimit = 0.8f;
    private const double RainfallRetentionChance = 0.7;
    private const double InteractionRetentionChance = 0.7;
    private const double MotionOffset = 0.05;
    private const double DissipationDecisionThreshold = 0.25;

    /// <summary>
    /// Dissipation is a decision per parcel against the current net population; the parcel state
    /// itself changes only when the store writes the decision back.
    /// </summary>
    public static SmokeParcelDissipationDecision Decide(
        float amount,
        double velocityX,
        double velocityY,
        double velocityZ,
        float timeSinceDissipation,
        int smokeCount,
        int maximumSmokeCount,
        int rainfallDistance,
        bool hasRecentInteraction,
        float dissipationRate,
        Func<double>? nextRandom)
    {
        if (!float.IsFinite(amount) || amount < DissipationThreshold)
        {
            // Deactivation carries no amount to remove and no timer reset.
            return new SmokeParcelDissipationDecision(true, 0, false);
        }

        // Clamping the maximum to at least 1 keeps the density division finite when the maximum is
        // zero or negative.
        var maximum = Math.Max(maximumSmokeCount, 1);
        if (smokeCount < PopulationSoftLimit * maximum)
        {
            // The default decision means no deactivation, nothing removed and no timer reset.
            if (rainfallDistance > 0 && NextRandom(nextRandom) < RainfallRetentionChance) return default;
            if (hasRecentInteraction && NextRandom(nextRandom) < InteractionRetentionChance) return default;

            var sampleVelocity = double.IsFinite(velocityX) && double.IsFinite(velocityY) && double.IsFinite(velocityZ)
                ? Math.Sqrt(velocityX * velocityX + velocityY * velocityY + velocityZ * velocityZ)
                : 0d;
            // For example, speed 0.55, random 0.5, time 2 and rate 1 give 0.5×0.5×2×1 = 0.5, which
            // dissipates. Any speed at or below 0.05 gives a score of zero or less, so it never
            // dissipates here.
            var dissipationValue = (sampleVelocity - MotionOffset) * NextRandom(nextRandom) *
                Math.Max(timeSinceDissipation, 0f) * Math.Max(dissipationRate, 0f);
            if (dissipationValue < DissipationDecisionThreshold) return default;
        }

        var density = Math.Max(smokeCount, 0) / (float)maximum;
        // For example, density 0.9 gives ceil(e^0.9 − 1) = ceil(1.46) = 2, so 3 is removed.
        // Density 0 removes 1. Density rises above 1 once the count exceeds the maximum.
        var amountToRemove = 1 + (int)Math.Ceiling(Math.Exp(density) - 1d);
        return new SmokeParcelDissipationDecision(false, amountToRemove, true);
    }

    private static double NextRandom(Func<double>? nextRandom)
    {
        // With no random source the value is 1. Both retention checks then fail, and the motion
        // score uses its full factor.
        var value = nextRandom is null ? 1d : nextRandom();
        return !double.IsFinite(value) ? 1d : Math.Clamp(value, 0d, 1d);
    }
}
