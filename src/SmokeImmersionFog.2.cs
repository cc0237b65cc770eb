namespace RealSmoke;

using Vintagestory.API.MathTools;

/// <summary>
/// The fog drawn while the camera is inside smoke: a level that follows the smoke thickness at the eye,
/// fading in quickly and clearing more slowly.
/// </summary>
public sealed class SmokeImmersionFog
{
    /// <summary>The distance in blocks the fog reaches.</summary>
    public const float ReachBlocks = 10f;

    /// <summary>Light extinction per block of smoke.</summary>
    public const float ExtinctionPerBlock = 0.9f;

    /// <summary>Seconds the fog takes to rise from clear to full.</summary>
    public const float FadeInSeconds = 0.25f;

    /// <summary>Seconds the fog takes to clear from full.</summary>
    public const float FadeOutSeconds = 1f;

    /// <summary>The share of full smoke density typical of a smoke cloud.</summary>
    private const float TypicalDensityShare = 0.6f;

    /// <summary>Fog per unit of optical thickness.</summary>
    private const float FogPerThickness = 0.6f;

    /// <summary>Below this transmittance, puffs count as hidden by the fog.</summary>
    private const float HiddenBelowTransmittance = 0.05f;

    /// <summary>
    /// The light the smoke shows at the eye: the ambient colour lit by the sunlight level, blended with the block
    /// light, and scaled to the brighter of the two brightnesses.
    /// </summary>
    public static Vec3f LightAtEye(Vec3f ambient, Vec4f light, Vec3f output = null)
    {
        output ??= new Vec3f();

        // Sunlight is held at 0.001 or more, so the ambient term keeps its hue even in full
        // darkness.
        float sun = System.Math.Max(SmallestSunlight, light.W);
        float redAmbientLit = ambient.X * sun;
        float greenAmbientLit = ambient.Y * sun;
        float blueAmbientLit = ambient.Z * sun;
        float baseBrightness = (redAmbientLit + greenAmbientLit + blueAmbientLit) / 3f;
        float sunBrightness = (light.X + light.Y + light.Z) / 3f;
        float scaledAmbientBrightness = SunlightInfluence * baseBrightness;
        // Ambient counts twice over block light: an ambient brightness of 0.3 weighs 0.6 against
        // block light of 0.6.
        float combinedBrightness = scaledAmbientBrightness + sunBrightness;
        // The negated comparison also stops NaN, not only zero, and leaves black.
        if (!(combinedBrightness > 0)) return output.Set(0, 0, 0);

        float inverseCombinedBrightness = 1f / combinedBrightness;
        float redDimmed = (redAmbientLit * scaledAmbientBrightness + light.X * sunBrightness) * inverseCombinedBrightness;
        float greenDimmed = (greenAmbientLit * scaledAmbientBrightness + light.Y * sunBrightness) * inverseCombinedBrightness;
        float blueDimmed = (blueAmbientLit * scaledAmbientBrightness + light.Z * sunBrightness) * inverseCombinedBrightness;
        float dimmedBrightness = (redDimmed + greenDimmed + blueDimmed) / 3f;
        if (!(dimmedBrightness > 0)) return output.Set(0, 0, 0);

        // The weighted blend sets the hue only; it is rescaled so its brightness matches the
        // brighter of the two sources.
        float gradedLevel = System.Math.Max(baseBrightness, sunBrightness) / dimmedBrightness;
        return output.Set(redDimmed * gradedLevel, greenDimmed * gradedLevel, blueDimmed * gradedLevel);
    }

    /// <summary>The smallest sunlight level the ambient light is lit by.</summary>
    private const float SmallestSunlight = 0.001f;

    /// <summary>The weight of the ambient light against the block light in <see cref="LightAtEye"/>.</summary>
    private const float SunlightInfluence = 2f;

    /// <summary>
    /// The fog level for an optical thickness at the eye.
    /// </summary>
    public static float TargetLevel(float thickness)
    {
        // Zero, negative and NaN thickness all give no fog.
        if (!(thickness > 0)) return 0;
        // A thickness of 1 gives 1 − e^−0.6 ≈ 0.45; the level nears 1 but never reaches it.
        return 1 - System.MathF.Exp(-thickness * FogPerThickness);
    }

    /// <summary>The current fog level.</summary>
    public float Level { get; private set; }

    /// <param name="thicknessAtEye">Optical thickness of the smoke at the eye.</param>
    public void Advance(float thicknessAtEye, float frameSeconds)
    {
        // A zero, negative or NaN frame time leaves the level unchanged.
        if (!(frameSeconds > 0)) return;

        float target = TargetLevel(thicknessAtEye);
        // The level rises at 4 per second and falls at 1 per second, and never passes the target
        // in either direction.
        Level = target > Level
            ? System.Math.Min(target, Level + frameSeconds / FadeInSeconds)
            : System.Math.Max(target, Level - frameSeconds / FadeOutSeconds);
    }

    /// <summary>
    /// How far puffs can sit before fog of the given level hides them below
    /// <see cref="HiddenBelowTransmittance"/>, or infinity where that lies past <see cref="ReachBlocks"/>.
    /// </summary>
    public static float PuffsHiddenBeyondBlocks(float level)
    {
        // 0.54 equals ExtinctionPerBlock × TypicalDensityShare (0.9 × 0.6) per block, scaled by
        // the fog level.
        float courseOpticalThickness = 0.54f * level;
        if (!(courseOpticalThickness > 0)) return float.PositiveInfinity;

        // The distance at which the transmittance falls to HiddenBelowTransmittance.
        float distance = -System.MathF.Log(HiddenBelowTransmittance) / courseOpticalThickness;
        // At level 1, ln(20) / 0.54 ≈ 5.5 blocks, within reach; at level 0.2 it is ≈ 27.7, so it
        // gives infinity.
        return distance <= ReachBlocks ? distance : float.PositiveInfinity;
    }

    /// <summary>
    /// Wraps a coordinate into the noise volume's period, so the noise coordinates handed to the shader keep
    /// their precision however far the camera travels.
    /// </summary>
    public static float NoiseOrigin(double coordinate, float period)
    {
        if (!(period > 0) || !double.IsFinite(coordinate)) return 0;
        // The % operator keeps the sign, so negatives are shifted up: −10 with a period of ≈ 45.7
        // becomes ≈ 35.7.
        double wrapped = coordinate % period;
        return (float)(wrapped < 0 ? wrapped + period : wrapped);
    }
}
