/*
 * Clamps the three velocity components in place: the horizontal ones symmetrically, the vertical
 * one into an uneven band that lets smoke rise up to twice as fast as it sinks.
 */
namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Pure rules for smoke velocity inside semiporous blocks: each component is
/// bounded, and a component that is not finite becomes zero.
/// </summary>
public static class SmokeCollisionRules
{
    private const double SemiporousHorizontalSpeed = 0.2;
    private const double SemiporousDownwardSpeed = -0.03;
    private const double SemiporousUpwardSpeed = 0.06;

    public static void ClampSemiporousVelocity(
        ref double velocityX,
        ref double velocityY,
        ref double velocityZ)
    {
        // Finiteness is checked before clamping because Math.Min and Math.Max pass NaN through. An
        // infinite component also becomes 0 rather than the bound, so velocityY = +infinity ends
        // as 0, not 0.06.
        velocityX = Clamp(
            FiniteComponent(velocityX),
            -SemiporousHorizontalSpeed,
            SemiporousHorizontalSpeed);
        velocityY = Clamp(
            FiniteComponent(velocityY),
            SemiporousDownwardSpeed,
            SemiporousUpwardSpeed);
        velocityZ = Clamp(
            FiniteComponent(velocityZ),
            -SemiporousHorizontalSpeed,
            SemiporousHorizontalSpeed);
    }

    private static double Clamp(
        double value,
        double minimum,
        double maximum)
    {
        return Math.Max(minimum, Math.Min(maximum, value));
    }

    private static double FiniteComponent(double value)
    {
        if (!double.IsFinite(value))
        {
            return 0.0;
        }

        return value;
    }
}
