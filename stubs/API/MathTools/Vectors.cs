// Stand-in for the game's API (Vintage Story is not available here): vector types.
namespace Vintagestory.API.MathTools;

public class Vec2f
{
    public float X, Y;

    public Vec2f() { }

    public Vec2f(float x, float y) { X = x; Y = y; }
}

/// <summary>
/// The game's Vec3d offers more than these members, such as Add and Normalize, which this stub
/// leaves out.
/// </summary>
public class Vec3d
{
    public double X, Y, Z;

    public Vec3d() { }

    public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }

    public Vec3d Set(Vec3d other) => Set(other.X, other.Y, other.Z);

    public static Vec3d operator +(Vec3d a, Vec3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
}

/// <summary>
/// This stub has only these members. The game's Vec3f has further arithmetic, Normalize among it,
/// which is missing here.
/// </summary>
public class Vec3f
{
    public float X, Y, Z;

    public Vec3f() { }

    public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }

    public Vec3f Set(float x, float y, float z) { X = x; Y = y; Z = z; return this; }

    public Vec3f Set(Vec3f other) => Set(other.X, other.Y, other.Z);

    public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);

    public float Dot(Vec3f b) => X * b.X + Y * b.Y + Z * b.Z;

    public Vec3f Cross(Vec3f b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);

    public static Vec3f operator +(Vec3f a, Vec3f b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static Vec3f operator -(Vec3f a, Vec3f b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public override string ToString() => $"x={X}, y={Y}, z={Z}";
}

/// <summary>Integer vector; equal vectors are equal and hash alike (chunk coordinates are keys).</summary>
public class Vec3i : IEquatable<Vec3i>
{
    public int X, Y, Z;

    public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }

    public static Vec3i operator *(Vec3i a, int factor) => new(a.X * factor, a.Y * factor, a.Z * factor);

    public bool Equals(Vec3i? other) => other is not null && X == other.X && Y == other.Y && Z == other.Z;

    public override bool Equals(object? obj) => Equals(obj as Vec3i);

    public override int GetHashCode() => HashCode.Combine(X, Y, Z);

    public override string ToString() => $"{X}, {Y}, {Z}";
}

public class Vec4f
{
    public float X, Y, Z, W;

    public Vec4f(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
}

public struct FastVec3d
{
    public double X, Y, Z;

    public FastVec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
}

public struct FastVec3f : IEquatable<FastVec3f>
{
    public float X, Y, Z;

    public FastVec3f(float x, float y, float z) { X = x; Y = y; Z = z; }

    public readonly bool Equals(FastVec3f other) => X == other.X && Y == other.Y && Z == other.Z;

    public override readonly bool Equals(object? obj) => obj is FastVec3f other && Equals(other);

    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
}
