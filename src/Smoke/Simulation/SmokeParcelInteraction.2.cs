using System;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Neighbouring parcels merge when both have settled, neither is outside, their combined amount
/// fits the parcel cap, and either both are at most half full or both are trapped, provided
/// nothing obstructs the pair.
/// </summary>
public static class SmokeParcelInteraction
{
    public static bool CanMerge(SmokeParcelState state, float maximumMergeAmount)
    {
        // The cap is exclusive, so a parcel exactly at it cannot merge.
        return state.Amount < maximumMergeAmount &&
               SmokeParcelSpread.HasSettled(state.TimeSinceSpread) &&
               !state.IsOutside;
    }

    /// The obstruction check runs last because it is the expensive half.
    public static bool ShouldMerge(
        SmokeParcelState first,
        SmokeParcelState second,
        float maximumParcelAmount,
        Func<SmokeParcelState, SmokeParcelState, bool> isObstructed,
        Func<SmokeParcelState, bool> isTrapped)
    {
        // The negated comparison also rejects NaN amounts.
        if (!(first.Amount + second.Amount <= maximumParcelAmount)) return false;

        // Soft consent asks for both parcels below half the cap; trapped pairs may merge up to the
        // full cap.
        var softConsent = CanMerge(first, maximumParcelAmount / 2f) && CanMerge(second, maximumParcelAmount / 2f);
        var trapConsent = !softConsent &&
                          CanMerge(first, maximumParcelAmount) &&
                          CanMerge(second, maximumParcelAmount) &&
                          isTrapped(first) && isTrapped(second);

        return (softConsent || trapConsent) && !isObstructed(first, second);
    }

    /// <summary>
    /// A parcel is trapped when it is stagnant, or when it is buoyant (rising or falling) and its
    /// flow has no face to move through.
    /// </summary>
    public static bool IsTrapped(int buoyancySign, int flowFace, bool isStagnant)
    {
        // A flow face of -1 means no face; a neutral parcel with no face is not trapped unless it
        // is stagnant.
        return isStagnant || (buoyancySign != 0 && flowFace == -1);
    }
}
