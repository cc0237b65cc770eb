/*
 * Works out the fog level for a camera inside smoke and the values the fog shader needs.
 * TargetLevel turns the smoke column thickness at the eye into a fog level. Advance then eases the
 * stored Level toward that target each frame, faster going in than coming out. The static helpers
 * derive the smoke's light colour at the eye, the distance past which particles count as hidden,
 * and a noise origin wrapped into one period. None of the helpers share any state.
 */
using System;
using System.Runtime.CompilerServices;

using Vintagestory.API.MathTools;

namespace RealSmoke;

/// <summary>
/// The shade of the smoke the camera has drifted into – eased over a quarter second on the way
/// in and a second on the way out, so crossing a band's edge shades the view without flicker.
/// </summary>
public sealed class SmokeImmersionFog
{
    /// <summary>To full shade, in seconds.</summary>
    public const float FadeInSeconds = 0.25f;

    /// <summary>To clear, in seconds – slower than the fade-in.</summary>
    public const float FadeOutSeconds = 1f;

    /// <summary>Extinction per thickness unit, so the shade opens gently and saturates by a block or two.</summary>
    const float FogPerThickness = 0.6f;

    /// <summary>How far, in blocks, the smoke is considered to hide a particle at most.</summary>
    public const float ReachBlocks = 10f;

    /// <summary>Extinction per block of smoke between a particle and the camera.</summary>
    public const float ExtinctionPerBlock = 0.9f;

    /// <summary>The share of full density assumed for typical smoke.</summary>
    const float TypicalDensityShare = 0.6f;

    /// <summary>The transmittance below which a particle counts as hidden – about exp(−3).</summary>
    const float HiddenBelowTransmittance = 0.05f;

    /// <summary>How strongly the ambient tint is weighted against the light at the eye.</summary>
    const float SunlightInfluence = 2f;

    /// <summary>The smallest light level the ambient tint is scaled by.</summary>
    const float SmallestSunlight = 0.001f;

    /// <summary>
    /// The shade in play, 0 = clear and 1 = fully shaded.
    /// </summary>
    public float Level { get; private set; }

    /// <summary>The fog a camera at this column thickness settles toward.</summary>
    public static float TargetLevel(float thickness)
    {
        // Beer–Lambert style saturation: thickness 1 gives 1 − e^−0.6 ≈ 0.45, thickness 4 gives ≈
        // 0.91, and zero or negative thickness gives 0.
        return thickness > 0f ? 1f - MathF.Exp(-thickness * FogPerThickness) : 0f;
    }

    /// <summary>
    /// The light scattering toward the eye through the smoke at it: the ambient tint, scaled by
    /// the light level, blended with the light at the eye, each weighted by its mean brightness,
    /// then rescaled to the brighter of the two means. Where nothing is lit the result is black.
    /// </summary>
    public static Vec3f LightAtEye(Vec3f ambient, Vec4f light, Vec3f output = null)
    {
        // Callers can pass a reused vector to avoid allocating one each frame.
        output ??= new Vec3f();

        // The light level never drops below the smallest cap, so the ambient tint keeps a trace
        float level = Math.Max(SmallestSunlight, light.W);
        float ambientR = ambient.X * level;
        float ambientG = ambient.Y * level;
        float ambientB = ambient.Z * level;
        float ambientMean = (ambientR + ambientG + ambientB) / 3f;
        float lightMean = (light.X + light.Y + light.Z) / 3f;

        // Each colour weighted by its own mean brightness, the ambient's counted double
        float twice = SunlightInfluence * ambientMean;
        float denominator = twice + lightMean;
        // The negated comparison also catches NaN, which would otherwise spread into the result.
        if (!(denominator > 0f)) return output.Set(0f, 0f, 0f);

        float scale = 1f / denominator;
        float smokeR = (ambientR * twice + light.X * lightMean) * scale;
        float smokeG = (ambientG * twice + light.Y * lightMean) * scale;
        float smokeB = (ambientB * twice + light.Z * lightMean) * scale;

        // Rescaled so the blend's mean matches the brighter of the two sources
        float smokeMean = (smokeR + smokeG + smokeB) / 3f;
        if (!(smokeMean > 0f)) return output.Set(0f, 0f, 0f);

        // Example: ambient (1,1,1) at level 0.5 with light (0.2,0.2,0.2) gives a blend of 0.45 per
        // channel; scaling by 0.5/0.45 brings the mean back to 0.5.
        float lightScale = Math.Max(ambientMean, lightMean) / smokeMean;
        return output.Set(smokeR * lightScale, smokeG * lightScale, smokeB * lightScale);
    }

    /// <summary>
    /// How far, in blocks, until the smoke's transmittance falls to HiddenBelowTransmittance.
    /// Infinite where there is no smoke or where that distance lies past ReachBlocks.
    /// </summary>
    public static float ParticlesHiddenBeyondBlocks(float level)
    {
        // At level 1 this is 0.54, so sigma = ln 20 / 0.54 ≈ 5.5 blocks; at level 0.5 it is ≈
        // 11.1, which is past ReachBlocks and so infinite.
        float kappaRho = ExtinctionPerBlock * TypicalDensityShare * level;
        if (!(kappaRho > 0f)) return float.PositiveInfinity;

        float sigma = -MathF.Log(HiddenBelowTransmittance) / kappaRho;
        return sigma <= ReachBlocks ? sigma : float.PositiveInfinity;
    }

    /// <summary>
    /// A noise volume's local origin for a camera coordinate – the coordinate wrapped into
    /// [0, period), as in the shader's noiseOrigin uniform. A plain fmod of a negative
    /// coordinate would come out negative.
    /// </summary>
    public static float NoiseOrigin(double coordinate, float period)
    {
        // A non-positive or NaN period, or an infinite or NaN coordinate, gives 0.
        if (!(period > 0f) || !double.IsFinite(coordinate)) return 0f;

        double local = coordinate % period;
        // Example: coordinate −3 with period 45.7 gives −3 from %, which is shifted to 42.7.
        return local < 0 ? (float)(local + period) : (float)local;
    }

    public void Advance(float thicknessAtEye, float frameSeconds)
    {
        // A zero, negative or NaN frame time leaves Level unchanged.
        if (!(frameSeconds > 0f)) return;

        float target = TargetLevel(thicknessAtEye);
        // Each step is capped by the fade rate: from 0 toward 1 with a 0.05 s frame, Level goes to
        // 0.2; on the way down it goes 0.05 per such frame.
        Level = target > Level
            ? Math.Min(target, Level + frameSeconds / FadeInSeconds)
            : Math.Max(target, Level - frameSeconds / FadeOutSeconds);
    }
}
