// Stand-in for the game's API (Vintage Story is not available here): an item's placement transform.
namespace Vintagestory.API.MathTools;

/// <summary>A transform whose unset parts hold defaultTf.</summary>
public class ModelTransformNoDefaults
{
    /// <summary>The value of a translation or rotation that was never set.</summary>
    public static readonly FastVec3f defaultTf = default;

    /// <summary>Blocks.</summary>
    public FastVec3f Translation = defaultTf;
    /// <summary>Degrees about X, Y, Z.</summary>
    public FastVec3f Rotation = defaultTf;
    /// <summary>The point rotation and scale act about, in blocks.</summary>
    public FastVec3f Origin = defaultTf;
    public FastVec3f ScaleXYZ = defaultTf;

    /// <summary>JSON "scale": one factor for all three axes.</summary>
    public float Scale
    {
        get => ScaleXYZ.X;
        set => ScaleXYZ = new FastVec3f(value, value, value);
    }
}

/// <summary>A transform with the usual defaults: origin at the block centre, scale 1.</summary>
public class ModelTransform : ModelTransformNoDefaults
{
    public ModelTransform()
    {
        Origin = new FastVec3f(0.5f, 0.5f, 0.5f);
        ScaleXYZ = new FastVec3f(1f, 1f, 1f);
    }
}
