/*
 * Two separate stillness tests for a parcel. The anchor test counts a parcel stagnant once five
 * seconds of steps have passed since its anchor step. Leaving a one-block radius around the anchor
 * is the exit condition. The pin test quantizes coordinates to 1/256 block in shorts and counts a
 * parcel pinned after one second within a quarter block of its committed pin. Elapsed time is
 * always steps multiplied by a caller-supplied step duration.
 */
namespace RealSmoke.Smoke.Simulation;

using System;

/// <summary>
/// Determines whether a parcel has stayed within its exact anchor position for the trap period.
/// </summary>
/// <remarks>
/// Separates exact stationary elapsed time from visible-particle pinning.
/// </remarks>
public static class SmokeParcelStagnation
{
    /// <summary>
    /// Sentinel for no anchor; IsStagnant treats it as never stagnant.
    /// </summary>
    public const long Unanchored = long.MinValue;
    private const float StagnantSeconds = 5f;
    private const double AnchorRadius = 1d;
    private const float PinnedSeconds = 1f;
    private const double PinRadius = 0.25;
    private const double PinUnitsPerBlock = 256d;

    /// <summary>
    /// Determines whether position has left the portable exact-anchor radius.
    /// </summary>
    /// <param name="offsetX">Position minus anchor along one block.</param>
    /// <param name="offsetY">Position minus anchor along another block.</param>
    /// <param name="offsetZ">Position minus anchor along the remaining block.</param>
    /// <returns><see langword="true"/> when the squared distance exceeds <c>1.0</c> or offset is non-finite.</returns>
    public static bool HasLeftAnchor(double offsetX, double offsetY, double offsetZ)
    {
        // A distance of exactly one block still counts as inside.
        return HasLeft(AnchorRadius, offsetX, offsetY, offsetZ);
    }

    /// <summary>
    /// Determines whether the exact anchor has represented five seconds.
    /// </summary>
    /// <param name="anchoredAtStep">The anchor step, or <see cref="Unanchored"/>.</param>
    /// <param name="currentStep">The current physics step.</param>
    /// <param name="stepSeconds">The physics step duration.</param>
    /// <returns><see langword="true"/> once elapsed time reaches five seconds.</returns>
    public static bool IsStagnant(long anchoredAtStep, long currentStep, float stepSeconds)
    {
        // Both a missing anchor and a current step earlier than the anchor read as not stagnant,
        // instead of producing a negative span.
        if (anchoredAtStep == Unanchored || currentStep < anchoredAtStep)
        {
            return false;
        }

        return HasLasted(StagnantSeconds, currentStep - anchoredAtStep, stepSeconds);
    }

    /// <summary>
    /// Quantizes one coordinate into the replicated pin unit.
    /// </summary>
    /// <param name="coordinate">The block-space coordinate.</param>
    /// <returns>The rounded-down 1/256-block unit, wrapped into <see cref="short"/>.</returns>
    public static short PinCoordinate(double coordinate)
    {
        // Floors before casting: 10.5 gives 2688 and -0.001 gives -1. Beyond about 128 blocks the
        // value wraps; for example, 200 gives 51200 - 65536 = -14336. Non-finite input gives 0.
        return double.IsFinite(coordinate) ? (short)(long)Math.Floor(coordinate * PinUnitsPerBlock) : (short)0;
    }

    /// <summary>
    /// Determines whether position is strictly outside the portable visual-pin radius.
    /// </summary>
    /// <param name="pinX">The committed X pin.</param>
    /// <param name="pinY">The committed Y pin.</param>
    /// <param name="pinZ">The committed Z pin.</param>
    /// <param name="x">Current X position.</param>
    /// <param name="y">Current Y position.</param>
    /// <param name="z">Current Z position.</param>
    /// <returns><see langword="true"/> for invalid current coordinates or quantized distance above <c>0.25</c>.</returns>
    public static bool HasLeftPin(short pinX, short pinY, short pinZ, double x, double y, double z)
    {
        // Non-finite positions always count as having left.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
        {
            return true;
        }

        return HasLeft(
            PinRadius,
            PinOffset(pinX, x),
            PinOffset(pinY, y),
            PinOffset(pinZ, z));
    }

    /// <summary>
    /// Advances a per-step unpinned counter with a saturating maximum.
    /// </summary>
    /// <param name="stepsSincePinned">The current unpinned-step count, where zero means committed-pin current.</param>
    /// <returns>The previous value plus one, or <see langword="byte.MaxValue"/> at the boundary.</returns>
    public static byte CountPinnedStep(byte stepsSincePinned)
    {
        // Saturates at 255 rather than wrapping to 0, which would read as a freshly committed pin.
        return stepsSincePinned == byte.MaxValue ? byte.MaxValue : (byte)(stepsSincePinned + 1);
    }

    /// <summary>
    /// Determines whether the parcel has remained within its visual pin for one second.
    /// </summary>
    /// <param name="stepsSincePinned">The elapsed counter from committed-pin currentness.</param>
    /// <param name="stepSeconds">The physics step duration.</param>
    /// <returns><see langword="true"/> when elapsed time reaches one second.</returns>
    public static bool IsPinned(byte stepsSincePinned, float stepSeconds)
    {
        return HasLasted(PinnedSeconds, stepsSincePinned, stepSeconds);
    }

    private static double PinOffset(short pin, double coordinate)
    {
        // The difference is wrapped back to short, so pins on either side of the wrap still
        // compare as neighbors. Pin 32767 and a new unit of -32768 differ by 1, which is 1/256
        // block.
        return (short)(PinCoordinate(coordinate) - pin) / PinUnitsPerBlock;
    }

    private static bool HasLeft(double radius, double offsetX, double offsetY, double offsetZ)
    {
        // The negated <= makes a NaN distance count as left; points exactly on the radius stay
        // inside.
        return !(offsetX * offsetX + offsetY * offsetY + offsetZ * offsetZ <= radius * radius);
    }

    private static bool HasLasted(float seconds, long steps, float stepSeconds)
    {
        // Steps are widened to double before the product. Ten steps of 0.1 reach the one-second
        // pin period and fifty reach five seconds, while a zero, negative or non-finite duration
        // never lasts.
        return float.IsFinite(stepSeconds) && stepSeconds > 0f && (double)steps * stepSeconds >= seconds;
    }
}
