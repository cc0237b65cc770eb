/*
 * Decides, for one parcel per call, whether it vanishes, loses some amount, or stays as it is,
 * without changing any state itself. Small or non-finite amounts deactivate outright. Below 80% of
 * the population limit, a parcel survives by chance or by a low decision score. Otherwise the
 * amount removed grows with how full the population is.
 */
using System;

namespace RealSmoke.Smoke.Simulation
{
    /// <summary>
    /// One parcel's non-mutating render/deactivation decision. Lifecycle code applies the result
    /// through ordinary removal or state-transition APIs.
    /// </summary>
    public readonly struct SmokeParcelDissipationDecision
    {
        public SmokeParcelDissipationDecision(
            bool shouldDeactivate,
            int amountToRemove,
            bool resetDissipationTimer)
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
        private const double InteractionRetentionChance = 0.7;
        private const double DissipationDecisionThreshold = 0.25;
        private const double BaseDissipationRate = 1.1;
        private const double OpenSkyDissipationRate = 0.75;

        public static SmokeParcelDissipationDecision Decide(
            float amount,
            float timeSinceDissipation,
            int smokeCount,
            int maximumSmokeCount,
            int rainfallDistance,
            bool hasRecentInteraction,
            float dissipationRate,
            Func<double> nextRandom)
        {
            // Example: an amount of 2.5, or NaN, deactivates at once with nothing removed.
            if (!float.IsFinite(amount) || amount < DissipationThreshold)
            {
                return new SmokeParcelDissipationDecision(true, 0, false);
            }

            // Clamping the limit to at least 1 avoids dividing by zero below.
            int softLimit = Math.Max(maximumSmokeCount, 1);
            if (smokeCount < PopulationSoftLimit * softLimit)
            {
                // A parcel that interacted recently keeps everything 70% of the time.
                if (hasRecentInteraction
                    && NextRandom(nextRandom) < InteractionRetentionChance)
                {
                    return default;
                }

                // Example: rate 1 under shelter gives 1.1. With random 0.5 and 0.4 seconds since
                // the last dissipation, the score is 0.22, under 0.25, so the parcel is kept.
                // Under open sky, 1.85 × 0.5 × 0.4 = 0.37, so amount is removed.
                double decisionScore = ParcelDissipationRate(rainfallDistance, dissipationRate)
                    * NextRandom(nextRandom)
                    * Math.Max(timeSinceDissipation, 0f);
                if (decisionScore < DissipationDecisionThreshold) return default;
            }

            // At or above 80% of the limit no random check runs, and amount is always removed.
            float occupancyRatio = (float)Math.Max(smokeCount, 0) / softLimit;
            // Example: occupancy 0 removes 1, 0.5 removes 1 + ceil(0.65) = 2, and 1.0 removes 1 +
            // ceil(1.72) = 3.
            int amountToRemove = 1 + (int)Math.Ceiling(Math.Exp(occupancyRatio) - 1.0);
            return new SmokeParcelDissipationDecision(false, amountToRemove, true);
        }

        private static double ParcelDissipationRate(int rainfallDistance, float dissipationRate)
        {
            if (!float.IsFinite(dissipationRate)) return 0.0;
            // Only a rainfall distance of exactly 0 counts as open sky.
            bool hasOpenSky = rainfallDistance == 0;
            return (BaseDissipationRate + (hasOpenSky ? OpenSkyDissipationRate : 0.0))
                * Math.Max(dissipationRate, 0f);
        }

        private static double NextRandom(Func<double> nextRandom)
        {
            // A missing generator or a NaN reads as 1.0. That blocks interaction retention and
            // gives the highest decision score.
            double value = nextRandom != null ? nextRandom() : 1.0;
            return double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 1.0;
        }
    }
}
