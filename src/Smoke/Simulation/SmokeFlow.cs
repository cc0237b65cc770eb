using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// The direction a parcel's escape runs in: the block face it leaves through and a unit direction,
/// or no flow at all.
/// </summary>
public readonly struct SmokeFlow
{
    /// <summary>No flow: the parcel has no escape.</summary>
    public static readonly SmokeFlow None = new(SmokeEscapeSearch.NoFlow, 0, 0, 0);

    /// <summary>
    /// The components are taken as given. Only AlongFace and the search guarantee a unit vector.
    /// </summary>
    public SmokeFlow(int face, float x, float y, float z)
    {
        Face = face;
        X = x;
        Y = y;
        Z = z;
    }

    /// <summary>The block face the escape runs through, or no face.</summary>
    public int Face { get; }

    /// <summary>The unit vector of the escape, zero where there is none.</summary>
    public float X { get; }

    public float Y { get; }

    public float Z { get; }

    /// <summary>
    /// Gives the face's block normal as the direction, or None for NoFlow.
    /// </summary>
    public static SmokeFlow AlongFace(int face)
    {
        if (face == SmokeEscapeSearch.NoFlow)
        {
            return SmokeFlow.None;
        }

        Vec3i normal = BlockFacing.ALLFACES[face].Normali;
        return new SmokeFlow(face, normal.X, normal.Y, normal.Z);
    }
}
