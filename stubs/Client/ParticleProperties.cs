// Stand-in for the game's particle properties (Vintage Story is not available here): what an emitter asks the particle manager for.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

public enum EnumParticleModel { Quad, Cube }

/// <summary>
/// Only Quantity is declared here; the game's provider interface also supplies position, velocity,
/// colour, size and other per-particle values.
/// </summary>
public interface IParticlePropertiesProvider
{
    /// <summary>How many particles one spawn makes.</summary>
    float Quantity { get; }
}

public class AdvancedParticleProperties : IParticlePropertiesProvider
{
    public Vec3d basePos = new();
    public NatFloat[] HsvaColor = { NatFloat.createUniform(0, 0), NatFloat.createUniform(0, 0), NatFloat.createUniform(255, 0), NatFloat.createUniform(255, 0) };
    public NatFloat[] PosOffset = { NatFloat.createUniform(0, 0), NatFloat.createUniform(0, 0), NatFloat.createUniform(0, 0) };
    public NatFloat[] Velocity = { NatFloat.createUniform(0, 0), NatFloat.createUniform(0, 0), NatFloat.createUniform(0, 0) };
    public NatFloat Quantity = NatFloat.createUniform(1, 0);
    public NatFloat Size = NatFloat.createUniform(1, 0);
    public NatFloat GravityEffect = NatFloat.createUniform(1, 0);
    public NatFloat LifeLength = NatFloat.createUniform(1, 0);
    public NatFloat SecondarySpawnInterval = NatFloat.createUniform(0, 0);
    public EvolvingNatFloat? OpacityEvolve;
    public EvolvingNatFloat? SizeEvolve;
    public EnumParticleModel ParticleModel = EnumParticleModel.Quad;
    public int VertexFlags;
    public bool DieInLiquid;
    public bool TerrainCollision = true;
    public float WindAffectednes;

    float IParticlePropertiesProvider.Quantity => Quantity.nextFloat();
}
