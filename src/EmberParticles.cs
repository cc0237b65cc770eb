/*
 * Builds the particle properties for one ember emitter that rises and fades. The spread values for
 * colour, size, gravity, life and spawn timing are built once as static fields and shared by every
 * call. Only the hue, the quantity and the velocity come from the caller, and the velocity is
 * derived from the source's motion and buoyancy.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RealSmoke;

/// <summary>
/// Small glowing embers – bright particles that rise a short way and fade out.
/// </summary>
public static class EmberParticles
{
    /// <summary>
    /// Each NatFloat here is an average and a variance; saturation, brightness and opacity form the
    /// HSVA colour together with the caller's hue.
    /// </summary>
    static readonly NatFloat emberSaturation = NatFloat.createUniform(255f, 80f);
    static readonly NatFloat emberBrightness = NatFloat.createUniform(255f, 50f);
    static readonly NatFloat emberOpacity = NatFloat.createUniform(255f, 0f);
    static readonly NatFloat emberSize = NatFloat.createUniform(0.2f, 0.12f);
    /// <summary>
    /// A small, uneven pull, so embers differ in how far they rise.
    /// </summary>
    static readonly NatFloat emberGravity = NatFloat.createUniform(0f, 0.35f);
    /// <summary>
    /// The opacity drops linearly by 255 over the particle's life, so each ember fades out
    /// completely.
    /// </summary>
    static readonly EvolvingNatFloat emberOpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -255);
    /// <summary>
    /// The size shrinks along a quadratic curve as the ember ages.
    /// </summary>
    static readonly EvolvingNatFloat emberSizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, -0.5f);
    /// <summary>
    /// Spawns scatter up to an eighth of a block on each axis.
    /// </summary>
    static readonly NatFloat[] emberPosOffset = { NatFloat.createUniform(0, 0.125f), NatFloat.createUniform(0, 0.125f), NatFloat.createUniform(0, 0.125f) };
    static readonly NatFloat emberSecondarySpawnInterval = NatFloat.createUniform(0.2f, 0.1f);
    static readonly NatFloat emberLifeLength = NatFloat.createUniform(0.2f, 0.2f);

    /// <summary>A single ember emitter's particle properties, inheriting the source's horizontal motion and rising by its buoyancy.</summary>
    public static AdvancedParticleProperties[] Create(Vec3d motion, float buoyancy, NatFloat emberHue, NatFloat emberQuantity)
    {
        // A one-element array: the caller gets a single emitter.
        return new[]
        {
            new AdvancedParticleProperties
            {
                HsvaColor = new[] { emberHue, emberSaturation, emberBrightness, emberOpacity },
                Size = emberSize,
                GravityEffect = emberGravity,
                OpacityEvolve = emberOpacityEvolve,
                SizeEvolve = emberSizeEvolve,
                Quantity = emberQuantity,
                DieInLiquid = true,
                SecondarySpawnInterval = emberSecondarySpawnInterval,
                // Inherit the source's horizontal motion and rise by its buoyancy
                Velocity = new[]
                {
                    NatFloat.createUniform((float)GameMath.Clamp(motion.X * 1.5, -2.0, 2.0), 0.5f),
                    NatFloat.createUniform(buoyancy / 80f, buoyancy / 80f / 2f),
                    NatFloat.createUniform((float)GameMath.Clamp(motion.Z * 1.5, -2.0, 2.0), 0.5f)
                },
                PosOffset = emberPosOffset,
                ParticleModel = EnumParticleModel.Cube,
                VertexFlags = 0xFF,
                TerrainCollision = true,
                WindAffectednes = 0f,
                LifeLength = emberLifeLength
            }
        };
    }
}
