using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Block-resident memo for smoke evacuation maps, built from its cell and the
/// cells around it.
/// </summary>
public sealed class SmokeBlockField
{
    internal SmokeBlockField(int x, int y, int z, SmokeCell cell, int openFaces, Cuboidf[] nearBoxes,
        Cuboidf[][] neighborBoxesByFace)
    {
        // Kept by reference so a later check can compare the neighbor arrays by identity.
        this.neighborBoxesByFace = neighborBoxesByFace;
        X = x;
        Y = y;
        Z = z;
        Cell = cell;
        OpenFaces = openFaces;
        NearBoxes = nearBoxes;
    }

    private readonly Cuboidf[][] neighborBoxesByFace;
    private SmokePassageColumns[] passageColumnsByFace;

    /// <summary>Containing block position.</summary>
    public int X { get; }

    /// <summary>Containing block position.</summary>
    public int Y { get; }

    /// <summary>Containing block position.</summary>
    public int Z { get; }

    /// <summary>The containing cell as this field was built from it.</summary>
    public SmokeCell Cell { get; }

    /// <summary>Bit set of faces open between this cell and its neighbors.</summary>
    public int OpenFaces { get; }

    /// <summary>
    /// Collision boxes within a block of this cell's volume, shifted into its
    /// local space.
    /// </summary>
    public Cuboidf[] NearBoxes { get; }

    /// <summary>Whether any input of a later clearance query differs from air.</summary>
    public bool NeedsClearance => OpenFaces != SmokeCellFaces.AllFaces || NearBoxes != null;

    internal SmokeFlow? RisingFlow { get; set; }

    internal SmokeFlow? SinkingFlow { get; set; }

    internal SmokeFlow?[] FlowByRegion { get; set; }

    /// <summary>Whether this cell shares an unobstructed face on the given side.</summary>
    /// <param name="face">Block face ordinal to inspect.</param>
    /// <returns><see langword="true"/> when that face is open through this cell.</returns>
    public bool IsOpen(int face) => (OpenFaces & (1 << face)) != 0;

    /// <summary>Confinement region under a fractional local point, 0 for unconfined cells.</summary>
    /// <param name="localX">X coordinate local to the containing block.</param>
    /// <param name="localY">Y coordinate local to the containing block.</param>
    /// <param name="localZ">Z coordinate local to the containing block.</param>
    /// <returns>Region ordinal permitted by the supplied local position.</returns>
    public int RegionAt(double localX, double localY, double localZ) =>
        Cell.Regions?.At(localX, localY, localZ) ?? 0;

    internal Cuboidf[] NeighborBoxes(int face) => neighborBoxesByFace?[face];

    /// <summary>
    /// Collision footprint on one of this cell's faces, computed once per
    /// stored field and reused by every smoke drawn through it.
    /// </summary>
    /// <param name="face">Block face ordinal to inspect.</param>
    /// <returns>Shared footprint for the requested face.</returns>
    public SmokePassageColumns PassageColumns(int face)
    {
        // With no nearby boxes every face footprint is clear, so the shared empty result is
        // returned without allocating.
        if (NearBoxes == null)
        {
            return SmokePassageColumns.AllClear;
        }

        passageColumnsByFace ??= new SmokePassageColumns[SmokeCellFaces.FaceCount];
        // Built lazily per face and cached for the life of this field.
        return passageColumnsByFace[face] ??= SmokePassageColumns.Build(face, NearBoxes, OpenFaces);
    }
}
