// Stand-in for the game's API (Vintage Story is not available here): shapes, attachable items and animation poses.
namespace Vintagestory.API.Common;

/// <summary>A shape file reference with its rotations (degrees), as JSON "shape" gives it.</summary>
public class CompositeShape
{
    public AssetLocation? Base;
    public float rotateX, rotateY, rotateZ;
}

public class ShapeElement
{
    public string? StepParentName;
}

public class Shape
{
    /// <summary>The shapes the host has loaded, by full path (e.g. "game:shapes/item/lantern.json").</summary>
    public static readonly Dictionary<AssetLocation, Shape> Loaded = new();

    public ShapeElement[]? Elements;

    /// <summary>The loaded shape at the location, or null.</summary>
    public static Shape? TryGet(ICoreAPI api, AssetLocation shapePath) => Loaded.GetValueOrDefault(shapePath);
}

/// <summary>A collectible (or one of its behaviours) that can be worn.</summary>
public interface IAttachableToEntity
{
    CompositeShape? GetAttachedShape(ItemStack stack, string slotCode);

    static IAttachableToEntity? FromCollectible(CollectibleObject collectible)
        => collectible as IAttachableToEntity ?? collectible.CollectibleBehaviors.OfType<IAttachableToEntity>().FirstOrDefault();
}

/// <summary>A shape's named attachment point, in model units and degrees.</summary>
public class AttachmentPoint
{
    public double PosX, PosY, PosZ;
    public double RotationX, RotationY, RotationZ;
}

/// <summary>An element's animated model matrix (16 floats).</summary>
public class ElementPose
{
    public float[] AnimModelMatrix = new float[16];
}

public class AttachmentPointAndPose
{
    public AttachmentPoint? AttachPoint;
    public float[] AnimModelMatrix = new float[16];
}

public interface IAnimator
{
    AttachmentPointAndPose? GetAttachmentPointPose(string code);
    ElementPose? GetPosebyName(string name, StringComparison stringComparison = StringComparison.InvariantCultureIgnoreCase);
}

public interface IAnimationManager
{
    /// <summary>Null while the entity has no animator.</summary>
    IAnimator? Animator { get; set; }
}
