/*
 * Builds one ember particle description per call. The fixed ranges below are shared static
 * instances, and only the hue, the quantity and a velocity taken from the caller's motion and
 * buoyancy change between calls.
 */
namespace RealSmoke;

using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

/// <summary>
/// The glowing motes drifting up from a fire.
/// </summary>
public static class EmberParticles
{
    private static readonly NatFloat emberSaturation = NatFloat.createUniform(255f, 80);
    private static readonly NatFloat emberBrightness = NatFloat.createUniform(255f, 50);
    private static readonly NatFloat emberOpacity = NatFloat.createUniform(255f, 0);
    /// <summary>
    /// The size is uniform around 0.2 with 0.12 either side, so embers start between 0.08 and 0.32
    /// and then shrink quadratically.
    /// </summary>
    private static readonly NatFloat emberSize = NatFloat.createUniform(0.2f, 0.12f);
    private static readonly NatFloat emberGravity = NatFloat.createUniform(0, 0.35f);
    private static readonly EvolvingNatFloat emberOpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -255f);
    private static readonly EvolvingNatFloat emberSizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, -0.5f);
    private static readonly NatFloat[] emberPosOffset =
    {
        NatFloat.createUniform(0, 0.125f),
        NatFloat.createUniform(0, 0.125f),
        NatFloat.createUniform(0, 0.125f),
    };
    private static readonly NatFloat emberSecondarySpawnInterval = NatFloat.createUniform(0.2f, 0.1f);
    /// <summary>
    /// Lives range from 0 to 0.4 seconds, so embers are brief flickers.
    /// </summary>
    private static readonly NatFloat emberLifeLength = NatFloat.createUniform(0.2f, 0.2f);

    /// <summary>
    /// Horizontal speed is 1.5 times the motion, clamped to ±2, with ±0.5 spread. For example, a
    /// motion.X of 2 gives 3, which is clamped to 2, so the speed falls between 1.5 and 2.5.
    /// Vertical speed is buoyancy/80 with half of that as spread, so a buoyancy of 40 gives 0.25 to
    /// 0.75.
    /// </summary>
    public static AdvancedParticleProperties[] Create(Vec3d motion, float buoyancy, NatFloat emberHue, NatFloat emberQuantity)
    {
        return new AdvancedParticleProperties[]
        {
            new AdvancedParticleProperties
            {
                // The hue comes from the caller, while saturation 255±80 and brightness 255±50
                // keep embers vivid and bright.
                HsvaColor = new[] { emberHue, emberSaturation, emberBrightness, emberOpacity },
                Size = emberSize,
                GravityEffect = emberGravity,
                OpacityEvolve = emberOpacityEvolve,
                SizeEvolve = emberSizeEvolve,
                Quantity = emberQuantity,
                DieInLiquid = true,
                SecondarySpawnInterval = emberSecondarySpawnInterval,
                Velocity = new[]
                {
                    NatFloat.createUniform((float)GameMath.Clamp(motion.X * 1.5f, -2, 2), 0.5f),
                    NatFloat.createUniform(buoyancy / 80f, buoyancy / 80f / 2f),
                    NatFloat.createUniform((float)GameMath.Clamp(motion.Z * 1.5f, -2, 2), 0.5f),
                },
                PosOffset = emberPosOffset,
                ParticleModel = EnumParticleModel.Cube,
                VertexFlags = 255,
                TerrainCollision = true,
                WindAffectednes = 0,
                LifeLength = emberLifeLength,
            }
        };
    }
}
