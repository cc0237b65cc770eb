// Stand-in for the game's API (Vintage Story is not available here): the six block faces.
namespace Vintagestory.API.MathTools;

/// <summary>One of the six faces, indexed in ALLFACES order N, E, S, W, U, D.</summary>
public class BlockFacing
{
    public const int NumberOfFaces = 6;

    public static readonly BlockFacing NORTH = new(0, "north", 0, 0, -1);
    public static readonly BlockFacing EAST = new(1, "east", 1, 0, 0);
    public static readonly BlockFacing SOUTH = new(2, "south", 0, 0, 1);
    public static readonly BlockFacing WEST = new(3, "west", -1, 0, 0);
    public static readonly BlockFacing UP = new(4, "up", 0, 1, 0);
    public static readonly BlockFacing DOWN = new(5, "down", 0, -1, 0);

    public static readonly BlockFacing[] ALLFACES = { NORTH, EAST, SOUTH, WEST, UP, DOWN };

    public int Index { get; }
    public string Code { get; }
    /// <summary>The outward unit normal.</summary>
    public Vec3i Normali { get; }

    BlockFacing(int index, string code, int x, int y, int z)
    {
        Index = index;
        Code = code;
        Normali = new Vec3i(x, y, z);
    }

    public BlockFacing Opposite => ALLFACES[Index < 4 ? (Index + 2) % 4 : 9 - Index];

    /// <summary>The next horizontal face clockwise seen from above (N to E); UP and DOWN stay.</summary>
    public BlockFacing GetCW() => Index < 4 ? ALLFACES[(Index + 1) % 4] : this;

    /// <summary>The next horizontal face counter-clockwise seen from above (N to W); UP and DOWN stay.</summary>
    public BlockFacing GetCCW() => Index < 4 ? ALLFACES[(Index + 3) % 4] : this;

    /// <summary>The face named by its code ("north" ...), or null.</summary>
    public static BlockFacing? FromCode(string? code) =>
        Array.Find(ALLFACES, f => string.Equals(f.Code, code, StringComparison.OrdinalIgnoreCase));

    /// <summary>The face whose code starts with the text's first letter ("n", "east" ...), or null.</summary>
    public static BlockFacing? FromFirstLetter(string text) =>
        text.Length == 0 ? null : Array.Find(ALLFACES, f => f.Code[0] == char.ToLowerInvariant(text[0]));
}
