/*
 * Decides whether a parcel splits off part of itself. A parcel above 9 units that is either in a
 * semiporous block, or outside with at least 3 seconds since its last spread, splits when a random
 * roll scaled by time and amount clears a threshold.
 */
namespace RealSmoke.Smoke.Simulation;

public static class SmokeParcelSpread
{
    public const float SettleSeconds = 3f;
    private const int SplitAmountDivisor = 3;
    private const double SpreadThreshold = 0.6d;
    private const double MaximumAmount = 64d;
    private const float MinimumAmountToSpread = 9f;

    /// <summary>
    /// Example: amount 20, 4 seconds and roll 0.5 give 0.5 * 4 * 20 / 64 = 0.625, which is above
    /// 0.6, so splitAmount is 20 / 3 = 6. Rolls are clamped to 0..1, and non-finite rolls fail.
    /// </summary>
    public static bool TryGetSplitAmount(
        float amount,
        float timeSinceSpread,
        bool isSemiporous,
        bool isOutside,
        double randomValue,
        out int splitAmount)
    {
        splitAmount = 0;
        if (!CanSpread(amount, timeSinceSpread, isSemiporous, isOutside) || !double.IsFinite(randomValue))
        {
            return false;
        }

        double roll = System.Math.Clamp(randomValue, 0d, 1d);
        if (roll * timeSinceSpread * amount / MaximumAmount <= SpreadThreshold)
        {
            return false;
        }

        splitAmount = (int)amount / SplitAmountDivisor;
        return splitAmount > 0;
    }

    public static bool HasSettled(float timeSinceSpread)
    {
        return timeSinceSpread >= SettleSeconds;
    }

    private static bool CanSpread(float amount, float timeSinceSpread, bool isSemiporous, bool isOutside)
    {
        return float.IsFinite(amount)
                && amount > MinimumAmountToSpread
                && float.IsFinite(timeSinceSpread)
                && (isSemiporous || (HasSettled(timeSinceSpread) && isOutside));
    }
}
