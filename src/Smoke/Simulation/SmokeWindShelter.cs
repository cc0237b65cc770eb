/*
 * Wind shelter for a parcel held against geometry: a parcel that stays pinned while its travel is
 * stopped by a face or box counts those steps, and after a second of them it stops feeling wind.
 * Jitter and settling still apply. Any free step resets the count.
 */
namespace RealSmoke.Smoke.Simulation;

public static class SmokeWindShelter
{
    private const byte ShelteredAfterSteps = 10;

    public static bool IsSheltered(byte windShelteredSteps)
    {
        return windShelteredSteps >= ShelteredAfterSteps;
    }

    /// <param name="stoppedThisStep">Whether the step's travel was stopped by a face or box.</param>
    public static byte NextShelteredSteps(
        byte windShelteredSteps, byte stepsSincePinned, bool stoppedThisStep, float stepSeconds)
    {
        if (!stoppedThisStep || !SmokeParcelStagnation.IsPinned(stepsSincePinned, stepSeconds))
        {
            return 0;
        }

        // Saturates rather than wrapping back to unsheltered.
        return windShelteredSteps == byte.MaxValue ? byte.MaxValue : (byte)(windShelteredSteps + 1);
    }
}
