/*
 * Decides whether two parcels may combine into one. CanMerge tests a single host against an amount
 * ceiling. The host must also have settled, be indoors and not sit in a semiporous cell.
 * ShouldMerge applies that test to both parcels at half the limit; only if that fails and both
 * callbacks report trapped does it retry at the full limit. The obstruction callback is consulted
 * last. IsTrapped turns buoyancy sign, chosen flow face and stagnation into the flag such a
 * callback can return.
 */
namespace RealSmoke.Smoke.Simulation;

using System;

/// <summary>
/// Owns pure rules for parcels competing for a small amount of space.
/// </summary>
/// <remarks>
/// Keeps high-dimensional merge decisions away from command recording and storage ownership.
/// </remarks>
public static class SmokeParcelInteraction
{
    /// <summary>
    /// Determines whether one parcel is eligible to receive another parcel.
    /// </summary>
    /// <param name="state">The host parcel candidate.</param>
    /// <param name="maximumMergeAmount">The amount the host must stay below before the combination.</param>
    /// <returns><see langword="true"/> if the amount and containment rules allow merging.</returns>
    public static bool CanMerge(SmokeParcelState state, float maximumMergeAmount)
    {
        // The ceiling is strict: with a ceiling of 32, a host holding exactly 32 fails.
        return state.Amount < maximumMergeAmount
            && SmokeParcelSpread.HasSettled(state.TimeSinceSpread)
            && !state.IsOutside
            && !state.IsSemiporous;
    }

    /// <summary>
    /// Determines whether two parcels may combine after their amounts and geometry are checked.
    /// </summary>
    /// <param name="first">The parcel whose occupied cell remains a merge candidate.</param>
    /// <param name="second">The incoming parcel.</param>
    /// <param name="maximumParcelAmount">The largest combined amount that still allows merging.</param>
    /// <param name="isObstructed">Reports whether physics can reject the frozen level change.</param>
    /// <param name="isTrapped">Reports whether a candidate may use the stricter trapped merge limit.</param>
    /// <returns><see langword="true"/> if every structural merge rule is satisfied.</returns>
    public static bool ShouldMerge(SmokeParcelState first, SmokeParcelState second, float maximumParcelAmount, Func<SmokeParcelState, SmokeParcelState, bool> isObstructed, Func<SmokeParcelState, bool> isTrapped)
    {
        // Written as a negated comparison so a NaN sum also fails; parcels of 40 and 30 against a
        // limit of 64 stop here.
        if (!(first.Amount + second.Amount <= maximumParcelAmount))
        {
            return false;
        }

        var regularMerge = CanMerge(first, maximumParcelAmount / 2f) && CanMerge(second, maximumParcelAmount / 2f);
        // With a limit of 64, parcels of 40 and 20 fail the regular rule. They can still merge
        // here if both are below 64 and both are trapped. The trapped callbacks run only after
        // every amount check has passed.
        var trappedMerge = !regularMerge
            && CanMerge(first, maximumParcelAmount)
            && CanMerge(second, maximumParcelAmount)
            && isTrapped(first)
            && isTrapped(second);
        return (regularMerge || trappedMerge) && !isObstructed(first, second);
    }

    /// <summary>
    /// Determines whether a parcel has no vertical escape and no selected shelter path.
    /// </summary>
    /// <param name="buoyancySign">The vertical motion sign, where zero means neutral buoyancy.</param>
    /// <param name="flowFace">The selected shelter path, or <c>-1</c> when none exists.</param>
    /// <param name="isStagnant">Whether movement has remained inside its anchor for the trap period.</param>
    /// <returns><see langword="true"/> when the parcel is stagnant, or buoyant with no flow path.</returns>
    public static bool IsTrapped(int buoyancySign, int flowFace, bool isStagnant)
    {
        // && binds tighter than ||, so stagnation alone suffices, while neutral buoyancy without a
        // flow face is not trapped.
        return isStagnant || buoyancySign != 0 && flowFace == -1;
    }
}
