/*
 * Builds the particle property sets for smoke: a pilot particle carries three smoke kinds (steam,
 * fire smoke, unburnt) as secondary particles, and the fire smoke kind carries the ember
 * particles. Callers therefore build embers first, pass them into CreateSmokeParticles, and pass
 * that result into CreatePilotParticles. Constant and frequently used NatFloat values are static
 * and shared by reference across every returned property set.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RealSmoke;

public static class Particles
{
    /// <summary>
    /// Uniform with zero variance, so these always yield exactly 0 and 1; the same instances are
    /// placed in many arrays and must not be altered.
    /// </summary>
    private static readonly NatFloat ZERO = NatFloat.createUniform(0f, 0f);
    private static readonly NatFloat ONE = NatFloat.createUniform(1f, 0f);

    /// <summary>
    /// One array instance is assigned as Velocity or PosOffset of the pilot, steam and fire smoke
    /// properties.
    /// </summary>
    private static readonly NatFloat[] ZEROES = { ZERO, ZERO, ZERO };

    private static readonly NatFloat pilotSize = NatFloat.createUniform(0.05f, 0f);
    private static readonly NatFloat pilotLifeLength = NatFloat.createUniform(0.4f, 0f);

    // All
    private static readonly NatFloat smokeSecondarySpawnInterval = NatFloat.createUniform(0.5f, 0f);

    // Smoke
    private static readonly NatFloat steamLifeLength = NatFloat.createUniform(1.1f, 0.3f);
    private static readonly NatFloat smokeLifeLength = NatFloat.createUniform(1, 0.2f);

    private static readonly NatFloat unburntHue = NatFloat.createUniform(158f, 4f);
    private static readonly NatFloat unburntSaturation = NatFloat.createUniform(27f, 8f);
    private static readonly NatFloat unburntBrightness = NatFloat.createUniform(80f, 13.3333333f);
    private static readonly NatFloat steamBrightness = NatFloat.createUniform(145f, 18.125f);

    // Ember
    private static readonly NatFloat emberSaturation = NatFloat.createUniform(255, 80);
    private static readonly NatFloat emberBrightness = NatFloat.createUniform(255, 50);
    private static readonly NatFloat emberOpacity = NatFloat.createUniform(255f, 0f);
    private static readonly NatFloat emberSize = NatFloat.createUniform(0.2f, 0.12f);
    private static readonly NatFloat emberGravity = NatFloat.createUniform(0, 0.35f);
    private static readonly EvolvingNatFloat emberOpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -255f);
    private static readonly EvolvingNatFloat emberSizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, -0.5f);

    /// <summary>
    /// Each axis spreads embers by up to 0.125 around the spawn point.
    /// </summary>
    private static readonly NatFloat[] emberPosOffset = { NatFloat.createUniform(0, 0.125f), NatFloat.createUniform(0, 0.125f), NatFloat.createUniform(0, 0.125f) };

    private static readonly NatFloat emberSecondarySpawnInterval = NatFloat.createUniform(0.2f, 0.1f);
    private static readonly NatFloat emberLifeLength = NatFloat.createUniform(0.2f, 0.2f);

    /// <summary>
    /// Offsets the pilot against the direction of motion: motion (1, 0, -1) gives offsets (-0.15,
    /// -0.3, 0.15), and upward motion lowers the Y offset to -0.4. The 0.01 in the spawn interval
    /// avoids dividing by zero: 0 particles gives 40, 4 particles about 0.1.
    /// </summary>
    public static AdvancedParticleProperties CreatePilotParticles(Vec3d motion, AdvancedParticleProperties[] smokeParticles, int particleCount)
    {
        return new AdvancedParticleProperties
        {
            HsvaColor = new[] { ZERO, ZERO, ZERO, ONE },
            Size = pilotSize,
            DieInLiquid = true,
            Quantity = ONE,
            LifeLength = pilotLifeLength,
            Velocity = ZEROES,
            PosOffset = new[]
            {
                NatFloat.createUniform(-Math.Sign(motion.X) * 0.15f, 0f),
                NatFloat.createUniform(-Math.Sign(motion.Y) * 0.1f - 0.3f, 0f),
                NatFloat.createUniform(-Math.Sign(motion.Z) * 0.15f, 0f)
            },
            GravityEffect = ZERO,
            ParticleModel = EnumParticleModel.Quad,
            WindAffectednes = 0f,
            TerrainCollision = true,
            SecondarySpawnInterval = NatFloat.createUniform(0.4f / (0.01f + particleCount), 0f),
            SecondaryParticles = smokeParticles,
        };
    }

    public static AdvancedParticleProperties[] CreateSmokeParticles(
        float moistureContent,
        float carbonContent,
        float unburntContent,
        Vec3d motion,
        float sizeModifier,
        float sizeEvolveModifier,
        bool isOutside,
        bool inSemiporousBlock,
        float temperature,
        float buoyancy,
        AdvancedParticleProperties[] emberParticles
    )
    {
        // The client's thickness setting scales the velocity spread and the quantity of all three
        // smoke kinds.
        float clientThickness = RealSmoke.Config.RealSmokeClientConfig.Instance.ClientSmokeThickness;
        float vPosSpread = sizeModifier * 0.03f * clientThickness;

        // hack buoyancy into smoke motion so they move independent of block temperature
        float adjustedMotionY = (float)motion.Y * 0.5f;
        // Halved vertical motion above 0.1 in magnitude is pushed 0.2 further in the sign of
        // buoyancy, then clamped to ±0.7: motion.Y 0.4 with buoyancy 100 gives 0.2 + 0.2 = 0.4,
        // while motion.Y 0.1 stays 0.05; zero buoyancy adds nothing.
        adjustedMotionY += Math.Abs(adjustedMotionY) > 0.1 ? Math.Sign(buoyancy) * 0.2f : 0;
        adjustedMotionY = GameMath.Clamp(adjustedMotionY, -0.7f, 0.7f);
        // smoke outside ignores thresholds make it wafty.
        float adjustedMotionX;
        float adjustedMotionZ;
        // Outside, horizontal motion is clamped to ±0.5; inside, to ±0.25.
        if (isOutside)
        {
            adjustedMotionX = (float)GameMath.Clamp(motion.X, -0.5, 0.5);
            adjustedMotionZ = (float)GameMath.Clamp(motion.Z, -0.5, 0.5);
        }
        else
        {
            adjustedMotionX = (float)GameMath.Clamp(motion.X, -0.25, 0.25);
            adjustedMotionZ = (float)GameMath.Clamp(motion.Z, -0.25, 0.25);
        }

        // Hacky.
        // This "double gravity" correctly "cancels" gravity at -1 but inverses at -2.
        // So don't allow buoyancy to be lower to ensure smoke either rises or falls at a normal speed.
        float smokeGravity = -buoyancy / 8000f + 0.01f;

        // Dirty semi porous blocks shouldn't affect their immediate surrounding
        // This stops stopped air blocks of wood chambers getting filled by the gravity floor trapping the fire smoke
        if (inSemiporousBlock) { smokeGravity = -buoyancy / 8000f; }
        
        // smoke density
        float maxSmokeDensity = 0.2f + sizeModifier;
        // Size growth for steam: sizeModifier 0.2 and sizeEvolveModifier 0.1 give 0.1 + 0.2 + 0.25
        // = 0.55.
        float smokeSizeGrowth = 0.1f + sizeModifier + 2.5f * sizeEvolveModifier;


        // fire smoke is strong enough to rise far and mix with ambient air, this adjusts the fade so ambient smoke are more comparable.
        float smokeDensityFade = GameMath.Clamp(
            60f + (250f - temperature) / 2.6f,
            60f,
            135f
        );
        // Steam quantity follows moisture; the fade value just above is 135 for temperatures up to
        // about 55, falls as temperature rises, and is floored at 60 from 250 up (for example 120
        // gives 110).
        float smokeDensity = moistureContent * clientThickness;

        // Temperature leading to smoke should be noticeably thinner
        // Approx 4 seconds of fire for max slow smoke.
        float fireSmokeSize = Math.Min(1.5f, 0.5f + 2.5f * sizeModifier + 0.5f * sizeEvolveModifier);
        // Darker with more carbon: carbonContent 0.1 clamps to 1 and gives brightness 100, 0.5
        // gives 50, and 1 or more gives 25.
        float fireSmokeBrightness = 100 / GameMath.Clamp(4 * carbonContent, 1, 4);
        // Used below as (int)fireSmokeAlpha * fireSmokeAlpha, where the cast truncates only the
        // first factor: carbonContent 0.5 gives 95 * 95 = 9025.
        float fireSmokeAlpha = 190 * carbonContent;
        // Fire smoke quantity is carbon times two thirds of the client thickness; its size above
        // caps at 1.5, for example sizeModifier 0.2 and sizeEvolveModifier 0.1 give 1.05.
        float fireSmokeDensity = carbonContent * (clientThickness / 1.5f);
        float unburntSmokeSize = 0.1f + sizeModifier;
        // Unburnt growth uses a factor of 2 on sizeEvolveModifier where steam uses 2.5.
        float unburntSizeGrowth = 0.1f + sizeModifier + 2f * sizeEvolveModifier;

        // Constant 145 serves as the unburnt alpha centre and as the base of its opacity fade.
        float unburntSmokeBrightness = 145;
        float unburntTrueSmokeDensity = unburntContent * clientThickness;

        // Constant for now to keep it simple.
        EvolvingNatFloat steamSmokeDensityFade = CustomEvolvingNatFloat.CreateSinusoidal(smokeDensityFade, 1);
        // Steam fades from the temperature-derived value, unburnt from the constant 145.
        EvolvingNatFloat unburntSmokeDensityFade = CustomEvolvingNatFloat.CreateSinusoidal(unburntSmokeBrightness, 1);

        // Order is steam, fire smoke, unburnt. Fire smoke alone uses smokeGravity, which at
        // buoyancy 80 is -0.01 + 0.01 = 0 (or -0.01 in a semiporous block), has a fixed size,
        // shrinks by the square root of that size, and spawns the embers; the other two use
        // -buoyancy / 8000 directly.
        return new AdvancedParticleProperties[]
        {
            new AdvancedParticleProperties // Steam
            {
                // Steam is grey, with brightness 145 ± 18.125 and alpha centred on
                // smokeDensityFade ± a sixth of it. The velocity spread shared by all three kinds
                // grows with positive motion and shrinks with negative: adjustedMotionX 0.2 and
                // vPosSpread 0.006 give 0.1 + 0.006 + 0.05 = 0.156, while the vertical spread adds
                // buoyancy / 512 clamped to ±0.2.
                HsvaColor =
                [
                    ZERO, ZERO, steamBrightness,
                    NatFloat.createUniform(smokeDensityFade, smokeDensityFade / 6f)
                ],
                Size = NatFloat.createUniform(maxSmokeDensity, maxSmokeDensity / 4f),
                GravityEffect = NatFloat.createUniform(-buoyancy / 8000f, buoyancy / 16000f),
                PosOffset = ZEROES,
                Velocity = new[]
                {
                    NatFloat.createUniform(adjustedMotionX, 0.1f + vPosSpread + adjustedMotionX / 4f),
                    NatFloat.createUniform(adjustedMotionY, vPosSpread + adjustedMotionY / 4f + GameMath.Clamp(buoyancy / 512f, -0.2f, 0.2f)),
                    NatFloat.createUniform(adjustedMotionZ, 0.1f + vPosSpread + adjustedMotionZ / 4f)
                },
                Quantity = NatFloat.createUniform(smokeDensity, smokeDensity / 4f),
                SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, smokeSizeGrowth),
                OpacityEvolve = steamSmokeDensityFade,
                DieInLiquid = true,
                Bounciness = 0.2f,
                ParticleModel = EnumParticleModel.Quad,
                SecondarySpawnInterval = smokeSecondarySpawnInterval,
                LifeLength = steamLifeLength,
                TerrainCollision = true,
                VertexFlags = 0b00000000,
                WindAffectednes = 0,
            },
            new AdvancedParticleProperties // Fire
            {
                HsvaColor =
                [
                    ZERO, ZERO, NatFloat.createUniform(fireSmokeBrightness, fireSmokeBrightness / 6f),
                    ONE
                ],
                Size = NatFloat.createUniform(fireSmokeSize, 0),
                GravityEffect = NatFloat.createUniform(smokeGravity, buoyancy / 16000f),
                PosOffset = ZEROES,
                Velocity = new[]
                {
                    NatFloat.createUniform(adjustedMotionX, 0.1f + vPosSpread + adjustedMotionX / 4f),
                    NatFloat.createUniform(adjustedMotionY, vPosSpread + adjustedMotionY / 4f + GameMath.Clamp(buoyancy / 512f, -0.2f, 0.2f)),
                    NatFloat.createUniform(adjustedMotionZ, 0.1f + vPosSpread + adjustedMotionZ / 4f)
                },
                Quantity = NatFloat.createUniform(fireSmokeDensity, fireSmokeDensity / 4f),
                SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, -MathF.Sqrt(fireSmokeSize)),
                OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.ROOT,
                    (int)fireSmokeAlpha * fireSmokeAlpha),
                DieInLiquid = true,
                Bounciness = 0.35f,
                ParticleModel = EnumParticleModel.Quad,
                SecondarySpawnInterval = smokeSecondarySpawnInterval,
                LifeLength = smokeLifeLength,
                TerrainCollision = true,
                VertexFlags = 0b00000000,
                WindAffectednes = 0,
                SecondaryParticles = emberParticles
            },
            new AdvancedParticleProperties // Unburnt 
            {
                HsvaColor =
                [
                    unburntHue, unburntSaturation, unburntBrightness, // green ish
                    NatFloat.createUniform(unburntSmokeBrightness, unburntSmokeBrightness / 6f)
                ],
                Size = NatFloat.createUniform(unburntSmokeSize, unburntSmokeSize / 4f),
                GravityEffect = NatFloat.createUniform(-buoyancy / 8000f, buoyancy / 16000f),
                Velocity = new[]
                {
                    NatFloat.createUniform(adjustedMotionX, 0.1f + vPosSpread + adjustedMotionX / 4f),
                    NatFloat.createUniform(adjustedMotionY, vPosSpread + adjustedMotionY / 4f + GameMath.Clamp(buoyancy / 512f, -0.2f, 0.2f)),
                    NatFloat.createUniform(adjustedMotionZ, 0.1f + vPosSpread + adjustedMotionZ / 4f)
                },
                Quantity = NatFloat.createUniform(unburntTrueSmokeDensity,
                    unburntTrueSmokeDensity / 4f),
                SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, unburntSizeGrowth),
                OpacityEvolve = unburntSmokeDensityFade,
                DieInLiquid = true,
                Bounciness = 0.2f,
                ParticleModel = EnumParticleModel.Quad,
                SecondarySpawnInterval = smokeSecondarySpawnInterval,
                LifeLength = smokeLifeLength,
                TerrainCollision = true,
                VertexFlags = 0b00000000,
                WindAffectednes = 0
            }
        };
    }

    /// <summary>
    /// Embers drift horizontally at 1.5 times the motion, clamped to ±2 with 0.5 spread, and rise
    /// at buoyancy / 80 with half that as spread: buoyancy 40 gives 0.5 ± 0.25. Hue and quantity
    /// come from the caller; the rest is shared statics.
    /// </summary>
    public static AdvancedParticleProperties[] CreateEmberParticles(Vec3d motion, float buoyancy, NatFloat emberHue, NatFloat emberQuantity)
    {
        return new AdvancedParticleProperties[]
        {
            new()
            {
                // Embers fade linearly toward zero opacity and shrink quadratically over a life of
                // 0.2 ± 0.2, and unlike the smoke kinds are cubes with the low eight vertex flag
                // bits set.
                HsvaColor = [emberHue, emberSaturation, emberBrightness, emberOpacity],
                Size = emberSize,
                GravityEffect = emberGravity,
                OpacityEvolve = emberOpacityEvolve,
                SizeEvolve = emberSizeEvolve,
                Quantity = emberQuantity,
                DieInLiquid = true,
                SecondarySpawnInterval = emberSecondarySpawnInterval,
                Velocity = new[]
                {
                    NatFloat.createUniform(
                        (float)GameMath.Clamp(motion.X * 1.5f, -2, 2),
                        0.5f),
                    NatFloat.createUniform(
                        buoyancy / 80f,
                        (buoyancy / 80f) / 2),
                    NatFloat.createUniform(
                        (float)GameMath.Clamp(motion.Z * 1.5f, -2, 2),
                        0.5f)
                },

                PosOffset = emberPosOffset,
                ParticleModel = EnumParticleModel.Cube,
                VertexFlags = 0b11111111,
                TerrainCollision = true,
                WindAffectednes = 0,
                LifeLength = emberLifeLength
            }
        };
    }
}
