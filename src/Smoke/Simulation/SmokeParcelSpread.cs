/*
 * Decides whether a parcel may split and how much moves into the child. Only parcels above 9
 * qualify, and they must be semiporous, or settled for three seconds and outside. This is the
 * opposite of the merge rule, which requires indoor, non-semiporous parcels. A qualifying parcel
 * then passes a random test scaled by settle time and amount.
 */
namespace RealSmoke.Smoke.Simulation;

using System;

/// <summary>
/// Owns pure decisions for spreading a settled parcel into one replacement child.
/// </summary>
/// <remarks>
/// Separates probabilistic eligibility from command and active-set mutation, so callers can preserve deterministic pruning order.
/// </remarks>
public static class SmokeParcelSpread
{
    public const float SettleSeconds = 3f;
    private const int SplitAmountDivisor = 3;
    private const double SpreadThreshold = 0.6;

    /// <summary>
    /// Selects the integer part of one eligible parcel amount to move into a child.
    /// </summary>
    /// <param name="amount">The finite source amount before spreading.</param>
    /// <param name="timeSinceSpread">The accumulated settle time in seconds.</param>
    /// <param name="isSemiporous">Whether the source occupies a semiporous cell.</param>
    /// <param name="isOutside">Whether the source has exterior space.</param>
    /// <param name="randomValue">A finite provider value inside <c>[0, 1)</c>.</param>
    /// <param name="splitAmount">The exact amount to move, or zero without a request.</param>
    /// <returns><see langword="true"/> when eligibility is met and a positive split amount is selected.</returns>
    public static bool TryGetSplitAmount(float amount, float timeSinceSpread, bool isSemiporous, bool isOutside, double randomValue, out int splitAmount)
    {
        splitAmount = 0;
        if (!CanSpread(amount, timeSinceSpread, isSemiporous, isOutside) || !double.IsFinite(randomValue))
        {
            return false;
        }

        // Example: random 0.5, settled 3 s and amount 64 give 1.5, which splits; amount 20 gives
        // about 0.47, which does not. The score rises with settle time.
        var probability = Math.Clamp(randomValue, 0d, 1d) * timeSinceSpread * amount / SmokeParcelLimits.MaximumAmount;
        if (probability <= SpreadThreshold)
        {
            return false;
        }

        // Truncates, then divides: 30.7 moves 10. Since the amount exceeds 9, at least 3 always
        // moves.
        splitAmount = (int)amount / SplitAmountDivisor;
        return splitAmount > 0;
    }

    /// <summary>
    /// Determines whether accumulated settle time completes this spread iteration.
    /// </summary>
    /// <param name="timeSinceSpread">The accumulated settle time in seconds.</param>
    /// <returns><see langword="true"/> when the finite accumulator has reached the fixed threshold.</returns>
    public static bool HasSettled(float timeSinceSpread)
    {
        return timeSinceSpread >= SettleSeconds;
    }

    private static bool CanSpread(float amount, float timeSinceSpread, bool isSemiporous, bool isOutside)
    {
        // && binds tighter than ||, so a semiporous parcel qualifies at any settle time and
        // location.
        return float.IsFinite(amount)
            && amount > 9f
            && float.IsFinite(timeSinceSpread)
            && (isSemiporous || HasSettled(timeSinceSpread) && isOutside);
    }
}
