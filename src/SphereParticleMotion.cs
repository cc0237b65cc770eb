/*
 * Pure float functions, sharing no state, that turn a particle's age, size and carried smoke into
 * what it is drawn with. OpacityAt returns opacity on the same 0-255 scale that ShouldDraw and
 * DrawnAlpha judge. OpticalDepth runs its sum through ConservedDepth, which clamps radii through
 * ClampedRadius, and AdvanceRoll ends in AdvanceSpin to wrap its angle. Every entry point guards
 * its inputs: NaN, infinities and negative or out-of-range values fall back to fixed values
 * through NonNegativeFinite, UnitShare and the radius clamps instead of flowing into results.
 */
using System;

namespace RealSmoke;

/// <summary>
/// Derives a <see cref="SphereParticle"/> instance's attributes from a particle's own
/// lifecycle state -- the life-fraction opacity and radius curves, the optical depth it
/// carries, the draw hysteresis, and its spin and roll -- purely and in floating point.
/// </summary>
public static class SphereParticleMotion
{
    public const float FullByte = 255f;
    public const float MaximumOpacity = 255f;
    public const float MaximumRadius = 2f;
    public const float SmallestVisibleRadius = 0.02f;
    /// <summary>
    /// A hysteresis band: a silhouette starts being drawn at alpha 6 and stops only below 3, and a
    /// drawn one is never uploaded below 6.
    /// </summary>
    public const byte TurnOnAlpha = 6;
    public const byte TurnOffAlpha = 3;
    public const byte MinimumDrawnAlpha = TurnOnAlpha;
    public const float CollisionSize = 0.02f;
    /// <summary>
    /// The roll, in radians per second, a particle keeps on top of what its travel
    /// rolls it by.
    /// </summary>
    const float IdleRollSpeed = 0.05f;

    /// <summary>
    /// The fastest the roll may turn, in radians per second.
    /// </summary>
    const float MaximumRollRadiansPerSecond = 1f;
    /// <summary>
    /// The first and the last fifth of a life are the fade-in and the fade-out.
    /// </summary>
    const float FadeInShare = 0.2f;
    const float FadeOutShare = 0.2f;

    /// <summary>
    /// The deepest optical depth a particle carries.
    /// </summary>
    const float MaximumOpticalDepth = 1e6f;

    /// <summary>
    /// Standard round-half-up offset for a non-negative float.
    /// </summary>
    internal const float RoundingOffset = 0.5f;

    /// <summary>
    /// The fractional part of the golden ratio; stepping by it spreads consecutive ordinals evenly
    /// across [0, 1).
    /// </summary>
    const double NoiseSeedStep = 0.6180339887498949;

    /// <summary>
    /// How far through its life a particle is, [0, 1]; 1 when either value is
    /// unusable.
    /// </summary>
    public static float AgeFraction(float secondsAlive, float lifeLength)
    {
        // E.g. 3 s of a 10 s life gives 0.3. A negative age clamps to 0, and an age past the life
        // clamps to 1.
        if (!float.IsFinite(lifeLength) || lifeLength <= 0f)
        {
            return 1f;
        }
        if (!float.IsFinite(secondsAlive))
        {
            return 1f;
        }
        return Math.Clamp(secondsAlive / lifeLength, 0f, 1f);
    }

    /// <summary>
    /// The opacity, on a 0-255 scale, of a particle of <paramref name="opticalDepth"/>
    /// at <paramref name="ageFraction"/> of its life: <c>1 - 1 / (1 + d + d^2 / 2)</c>,
    /// faded in over the first and out over the last fifth of its life.
    /// </summary>
    public static float OpacityAt(float opticalDepth, float ageFraction)
    {
        float depth = NonNegativeFinite(opticalDepth);
        // Infinite depth is handled apart because NonNegativeFinite maps it to zero, which would
        // make the thickest smoke transparent.
        float attenuation = float.IsPositiveInfinity(opticalDepth)
            ? 1f
            : 1f - 1f / (1f + depth + depth * depth * 0.5f);
        return Math.Clamp(MaximumOpacity * attenuation * LifetimeFade(ageFraction), 0f, MaximumOpacity);
    }

    /// <summary>
    /// Whether a silhouette of <paramref name="opacity"/> earns a draw,
    /// judged against whether it was drawn last frame -- on a 0-255
    /// alpha scale, kept from <see cref="TurnOffAlpha"/> up and started from
    /// <see cref="TurnOnAlpha"/> up, so a silhouette near the cut does not flicker.
    /// </summary>
    public static bool ShouldDraw(bool wasDrawn, float opacity)
    {
        // E.g. opacity 4 keeps a silhouette that was drawn last frame but does not start one that
        // was not.
        if (!float.IsFinite(opacity))
        {
            return false;
        }
        return wasDrawn ? opacity >= TurnOffAlpha : opacity >= TurnOnAlpha;
    }

    /// <summary>
    /// The alpha a silhouette is uploaded with: at least
    /// <see cref="MinimumDrawnAlpha"/> while it is drawn, and zero once it is not.
    /// </summary>
    public static byte DrawnAlpha(bool drawn, float opacity)
    {
        if (!drawn)
        {
            return 0;
        }
        // Raised to 6, capped at 255, then truncated by the cast: 4 while drawn uploads 6, and
        // 153.7 uploads 153.
        return (byte)Math.Clamp(
            Math.Max(float.IsFinite(opacity) ? opacity : 0f, MinimumDrawnAlpha),
            MinimumDrawnAlpha, (int)MaximumOpacity);
    }

    /// <summary>
    /// The radius a particle has grown to after <paramref name="secondsAlive"/>, from
    /// <paramref name="startRadius"/> at <paramref name="growthRate"/>, kept between
    /// <see cref="SmallestVisibleRadius"/> and <see cref="MaximumRadius"/>.
    /// </summary>
    public static float RadiusAt(float startRadius, float growthRate, float secondsAlive)
    {
        // A non-finite start counts as the smallest radius, and negative growth or age counts as
        // zero, so the radius never shrinks with age. E.g. 0.1 + 0.05 × 10 s = 0.6.
        if (!float.IsFinite(startRadius))
        {
            startRadius = SmallestVisibleRadius;
        }
        return Math.Clamp(Math.Max(startRadius, SmallestVisibleRadius)
            + NonNegativeFinite(growthRate) * NonNegativeFinite(secondsAlive),
            SmallestVisibleRadius, MaximumRadius);
    }

    /// <summary>
    /// The conserved optical depth a particle contributed at
    /// <paramref name="fromRadius"/> is worth at <paramref name="toRadius"/>:
    /// depth scales with <c>(from/to)^2</c>, capped at <see cref="MaximumOpticalDepth"/>.
    /// </summary>
    public static float ConservedDepth(float depth, float fromRadius, float toRadius)
    {
        // Both radii are clamped first, so the ratio is finite and positive. E.g. depth 4 carried
        // from radius 0.5 to 1 becomes 4 × 0.25 = 1: the same smoke spread over four times the
        // cross-section.
        float fromRatio = ClampedRadius(fromRadius) / ClampedRadius(toRadius);
        return Math.Min(NonNegativeFinite(depth) * fromRatio * fromRatio, MaximumOpticalDepth);
    }

    /// <summary>
    /// The optical depth a particle renders with: its persistent depth plus the steam
    /// depth it still carries, conserved from <paramref name="startRadius"/> to
    /// <paramref name="radius"/>.
    /// </summary>
    public static float OpticalDepth(float persistentDepth, float remainingSteamDepth,
        float startRadius, float radius)
    {
        // Steam and persistent depth are summed before scaling, so both thin together as the
        // particle grows.
        return ConservedDepth(
            NonNegativeFinite(persistentDepth) + NonNegativeFinite(remainingSteamDepth),
            startRadius, radius);
    }

    /// <summary>
    /// The share of its steam a particle still carries after
    /// <paramref name="secondsAlive"/>: all of it when it never evaporates, none
    /// when it evaporates at once.
    /// </summary>
    public static float SteamRemaining(float secondsAlive, float evaporationSeconds)
    {
        // Infinite time means nothing evaporates; zero, negative and NaN mean it all has.
        // Otherwise half remains after evaporationSeconds and a third after twice that.
        if (float.IsPositiveInfinity(evaporationSeconds))
        {
            return 1f;
        }
        if (!(evaporationSeconds > 0f))
        {
            return 0f;
        }
        return 1f / (1f + NonNegativeFinite(secondsAlive) / evaporationSeconds);
    }

    /// <summary>
    /// The pale share of a particle's total optical depth: its steam, plus
    /// <paramref name="tarShare"/> of its persistent depth.
    /// </summary>
    public static float PaleShare(float persistentDepth, float tarShare, float remainingSteamDepth)
    {
        float persistent = NonNegativeFinite(persistentDepth);
        float steam = NonNegativeFinite(remainingSteamDepth);
        float total = persistent + steam;
        if (!(total > 0f) || !float.IsFinite(total))
        {
            return 0f;
        }
        // E.g. persistent 3, tar share 0.5 and steam 1 give (1.5 + 1) / 4 = 0.625.
        return Math.Clamp((persistent * UnitShare(tarShare) + steam) / total, 0f, 1f);
    }

    /// <summary>
    /// The steam's share of the pale depth <see cref="PaleShare"/> counts.
    /// </summary>
    public static float SteamShareOfPale(float persistentDepth, float tarShare, float remainingSteamDepth)
    {
        float steam = NonNegativeFinite(remainingSteamDepth);
        float pale = NonNegativeFinite(persistentDepth) * UnitShare(tarShare) + steam;
        if (!(pale > 0f) || !float.IsFinite(pale))
        {
            return 0f;
        }
        // The same inputs give 1 / 2.5 = 0.4.
        return steam / pale;
    }

    /// <summary>
    /// A color channel mixed from <paramref name="persistent"/> towards
    /// <paramref name="steam"/> by <paramref name="steamShare"/>, rounded.
    /// </summary>
    public static byte MixChannel(byte persistent, byte steam, float steamShare)
    {
        float share = float.IsFinite(steamShare) ? Math.Clamp(steamShare, 0f, 1f) : 0f;
        // Adding 0.5 before the truncating cast rounds to nearest. The result lies between the two
        // bytes, so it fits: 10 towards 15 by 0.3 is 11.5, stored as 12.
        return (byte)(persistent + (steam - persistent) * share + RoundingOffset);
    }

    public static float UnitShare(float share)
    {
        if (!float.IsFinite(share))
        {
            return 0f;
        }
        return Math.Clamp(share, 0f, 1f);
    }

    public static float NonNegativeFinite(float value)
    {
        // Written as not-greater-than so that NaN maps to 0 along with infinities, negatives and
        // zero.
        if (!float.IsFinite(value) || !(value > 0f))
        {
            return 0f;
        }
        return value;
    }

    public static float FadeOutRemaining(float ageFraction)
    {
        if (!float.IsFinite(ageFraction))
        {
            return 0f;
        }
        // 1 until the last fifth of life, then falling linearly: 0.9 gives 0.5 and 1 gives 0.
        return Math.Min((1f - Math.Clamp(ageFraction, 0f, 1f)) / FadeOutShare, 1f);
    }

    /// <summary>
    /// Fades a particle in over the first <see cref="FadeInShare"/> of its life and out
    /// over the last <see cref="FadeOutShare"/>.
    /// </summary>
    static float LifetimeFade(float ageFraction)
    {
        if (!float.IsFinite(ageFraction))
        {
            return 0f;
        }
        float age = Math.Clamp(ageFraction, 0f, 1f);
        // age / 0.2 passes 1 in mid-life, but FadeOutRemaining is at most 1, so the minimum stays
        // in 0-1: 0.1 gives 0.5, 0.5 gives 1 and 0.9 gives 0.5.
        return Math.Min(age / FadeInShare, FadeOutRemaining(age));
    }

    /// <summary>
    /// <paramref name="radius"/> kept between <see cref="SmallestVisibleRadius"/> and
    /// <see cref="MaximumRadius"/>; the smallest when it is not finite.
    /// </summary>
    public static float ClampedRadius(float radius)
    {
        if (!float.IsFinite(radius))
        {
            return SmallestVisibleRadius;
        }
        return Math.Clamp(radius, SmallestVisibleRadius, MaximumRadius);
    }

    /// <summary>
    /// <paramref name="spinAngle"/> advanced by <paramref name="spinRate"/> over
    /// <paramref name="dt"/>, wrapped into [0, 2 pi); zero when it is not finite.
    /// </summary>
    public static float AdvanceSpin(float spinAngle, float spinRate, float dt)
    {
        // E.g. 6 rad advanced at 1 rad/s for 0.5 s is 6.5, which wraps to about 0.217; a negative
        // result such as -0.5 becomes about 5.78.
        float next = spinAngle + spinRate * dt;
        if (!float.IsFinite(next))
        {
            return 0f;
        }
        next %= 2f * MathF.PI;
        return next < 0f ? next + 2f * MathF.PI : next;
    }

    /// <summary>
    /// <paramref name="angle"/> advanced by the roll of travelling
    /// <paramref name="travelDistance"/> at <paramref name="radius"/> plus the idle roll
    /// over <paramref name="dt"/>, scaled by <paramref name="rollMultiplier"/> and capped
    /// at <see cref="MaximumRollRadiansPerSecond"/>.
    /// </summary>
    public static float AdvanceRoll(float angle, float travelDistance, float radius,
        float rollMultiplier, float dt)
    {
        if (!float.IsFinite(travelDistance) || travelDistance < 0f)
        {
            travelDistance = 0f;
        }
        if (!float.IsFinite(rollMultiplier))
        {
            rollMultiplier = 0f;
        }
        if (!float.IsFinite(dt) || dt < 0f)
        {
            dt = 0f;
        }
        if (!float.IsFinite(radius) || radius <= 0f)
        {
            radius = SmallestVisibleRadius;
        }
        // Distance over radius gives radians rolled, as for a wheel, and the idle term adds 0.05
        // rad/s. The total is capped at 1 rad/s in either direction and applied as a rate over one
        // second, so AdvanceSpin only wraps it. E.g. travelling 0.1 at radius 0.5 in 0.1 s gives
        // 0.205, capped to 0.1.
        double rollRadians = rollMultiplier *
            ((double)travelDistance / radius + IdleRollSpeed * dt);
        double cap = MaximumRollRadiansPerSecond * dt;
        return AdvanceSpin(angle, (float)Math.Clamp(rollRadians, -cap, cap), 1f);
    }

    /// <summary>
    /// A per-particle noise seed in [0, 1): the ordinal's place in a cycle of 1024,
    /// spread by the golden ratio.
    /// </summary>
    public static float NoiseSeedFor(long spawnOrdinal)
    {
        // The modulo is made non-negative for negative ordinals. E.g. ordinal 2 gives 1.236, whose
        // fractional part, 0.236, is the seed.
        double seed = (spawnOrdinal % 1024 + 1024) % 1024 * NoiseSeedStep;
        return (float)(seed - Math.Floor(seed));
    }

    public static float RenderDiameter(float radius)
    {
        if (!float.IsFinite(radius))
        {
            return SmallestVisibleRadius * 2f;
        }
        // Twice the clamped radius, e.g. 3 becomes 4 and 0.01 becomes 0.04.
        return ClampedRadius(radius) * 2f;
    }
}
