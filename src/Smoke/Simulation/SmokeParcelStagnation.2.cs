/*
 * Tracks whether a parcel has stayed near the point where it was anchored for too long, measured
 * in physics steps.
 */
namespace RealSmoke.Smoke.Simulation;

public static class SmokeParcelStagnation
{
    public const long Unanchored = long.MinValue;

    private const float StagnantSeconds = 5f;
    private const double AnchorRadius = 1d;

    public static bool HasLeftAnchor(double offsetX, double offsetY, double offsetZ)
    {
        // Compares the squared offset length with AnchorRadius. An offset of (0.6, 0.8, 0) sits
        // exactly on the edge and does not count as leaving.
        return !(offsetX * offsetX + offsetY * offsetY + offsetZ * offsetZ <= AnchorRadius);
    }

    /// <summary>
    /// An Unanchored step, a current step before the anchor step, or a non-positive or non-finite
    /// step length all mean not stagnant. At 0.1 s per step, 50 steps reach the 5 second limit.
    /// </summary>
    public static bool IsStagnant(long anchoredAtStep, long currentStep, float stepSeconds)
    {
        if (anchoredAtStep == Unanchored || currentStep < anchoredAtStep)
        {
            return false;
        }

        if (!float.IsFinite(stepSeconds) || stepSeconds <= 0f)
        {
            return false;
        }

        double elapsedSeconds = (currentStep - anchoredAtStep) * (double)stepSeconds;
        return elapsedSeconds >= StagnantSeconds;
    }
}
