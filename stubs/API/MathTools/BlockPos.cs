// Stand-in for the game's API (Vintage Story is not available here): integer block positions.
namespace Vintagestory.API.MathTools;

/// <summary>A mutable block position; equal positions are equal and hash alike. One dimension only.</summary>
public class BlockPos : IEquatable<BlockPos>
{
    public int X, Y, Z;

    /// <summary>Y as stored; with a single dimension it is Y itself.</summary>
    public int InternalY => Y;

    /// <summary>The origin of the given dimension (only dimension 0 exists here).</summary>
    public BlockPos(int dimension) { }

    public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }

    public BlockPos Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }

    /// <summary>The block containing the point.</summary>
    public BlockPos Set(double x, double y, double z) => Set((int)Math.Floor(x), (int)Math.Floor(y), (int)Math.Floor(z));

    public BlockPos Set(Vec3d pos) => Set(pos.X, pos.Y, pos.Z);

    public BlockPos Set(BlockPos pos) => Set(pos.X, pos.Y, pos.Z);

    public BlockPos Add(int dx, int dy, int dz) { X += dx; Y += dy; Z += dz; return this; }

    public BlockPos Add(Vec3i offset) => Add(offset.X, offset.Y, offset.Z);

    public BlockPos Add(BlockFacing facing, int length = 1) => Add(facing.Normali * length);

    public BlockPos Up(int dy = 1) => Add(0, dy, 0);

    public BlockPos Copy() => new(X, Y, Z);

    public BlockPos AddCopy(Vec3i offset) => Copy().Add(offset);

    public BlockPos AddCopy(BlockFacing facing, int length = 1) => Copy().Add(facing, length);

    public BlockPos UpCopy(int dy = 1) => Copy().Up(dy);

    public Vec3d ToVec3d() => new(X, Y, Z);

    public bool Equals(BlockPos? other) => other is not null && X == other.X && Y == other.Y && Z == other.Z;

    public override bool Equals(object? obj) => Equals(obj as BlockPos);

    public override int GetHashCode() => HashCode.Combine(X, Y, Z);

    public override string ToString() => $"{X}, {Y}, {Z}";
}
