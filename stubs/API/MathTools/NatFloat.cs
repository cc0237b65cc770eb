// Stand-in for the game's API (Vintage Story is not available here): random and evolving particle values.
namespace Vintagestory.API.MathTools;

/// <summary>A random float: avg plus a uniform offset in [-var, var].</summary>
public class NatFloat
{
    public float avg;
    public float var;

    public NatFloat(float averagevalue, float variance)
    {
        avg = averagevalue;
        var = variance;
    }

    public static NatFloat createUniform(float averagevalue, float variance) => new(averagevalue, variance);

    public float nextFloat() => nextFloat(1f, Random.Shared);

    public float nextFloat(float multiplier, Random rand) => (avg + var * (2f * (float)rand.NextDouble() - 1f)) * multiplier;
}

public enum EnumTransformFunction
{
    LINEAR,
    QUADRATIC
}

/// <summary>A value that changes from its first value as the sequence (usually seconds alive) grows.</summary>
public class EvolvingNatFloat
{
    public EvolvingNatFloat(EnumTransformFunction transform, float factor) { }

    public static EvolvingNatFloat create(EnumTransformFunction transform, float factor) => new(transform, factor);
}
