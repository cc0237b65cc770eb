using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Immutable snapshot of the simulation-relevant composition of one block.
/// </summary>
/// <param name="sealedFaces">Bit set of the faces sealed by this block.</param>
/// <param name="collisionBoxes">
/// Collision boxes that can physically block air movement. Readings compare
/// the array by reference, so treat it as immutable.
/// </param>
public readonly struct SmokeCell(
    int sealedFaces,
    Cuboidf[] collisionBoxes,
    bool isSemiporous,
    bool drawsFromBelow = false,
    SmokeVoxelRegions regions = null)
{
    /// <summary>Bit set of the faces sealed by this block.</summary>
    public int SealedFaces { get; } = sealedFaces;

    /// <summary>Collision boxes that can physically block air movement.</summary>
    public Cuboidf[] CollisionBoxes { get; } = collisionBoxes;

    /// <summary>Whether the block lets smoke seep through.</summary>
    public bool IsSemiporous { get; } = isSemiporous;

    /// <summary>Whether foreign smoke rendered below the cell may draw through it.</summary>
    public bool DrawsFromBelow { get; } = drawsFromBelow;

    /// <summary>Confinement regions of a voxel shape, or <see langword="null"/> when unconfined.</summary>
    public SmokeVoxelRegions Regions { get; } = regions;

    /// <summary>Region set of this cell on a face, or 1 for an unconfined cell.</summary>
    public int RegionsOnFace(int face) => Regions?.OnFace(face) ?? SmokeVoxelRegions.UndividedRegions;

    /// <summary>Composition of a block holding no data (chunk not loaded).</summary>
    public static readonly SmokeCell Unloaded = new(SmokeCellFaces.AllFaces, null, false);

    /// <summary>Loaded block rendered as voxels; solid only inside its boxes, sealing faces its boxes cover fully.</summary>
    /// <param name="voxelBoxes">Engine voxel snapshot to classify.</param>
    /// <param name="drawsFromBelow">Whether foreign smoke rendered below the cell may draw through it.</param>
    public static SmokeCell OfVoxels(Cuboidf[] voxelBoxes, bool drawsFromBelow) =>
        new(SmokeCellFaces.SealedByVoxels(voxelBoxes), voxelBoxes, false, drawsFromBelow,
            SmokeVoxelRegions.Of(voxelBoxes));

    /// <summary>Whether two readings agree on sealing, boxes, porosity and drawing from below.</summary>
    public bool ReadsSameAs(SmokeCell other) =>
        SealedFaces == other.SealedFaces && CollisionBoxes == other.CollisionBoxes &&
        IsSemiporous == other.IsSemiporous && DrawsFromBelow == other.DrawsFromBelow;
}
