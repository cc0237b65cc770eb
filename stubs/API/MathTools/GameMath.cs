// Stand-in for the game's API (Vintage Story is not available here): maths helpers.
namespace Vintagestory.API.MathTools;

public static class GameMath
{
    public const float DEG2RAD = MathF.PI / 180f;

    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;

    public static float Lerp(float from, float to, float t) => from + (to - from) * t;

    /// <summary>A well-mixed hash of the three coordinates, in 0..mod-1.</summary>
    public static int MurmurHash3Mod(int x, int y, int z, int mod)
    {
        uint h = 0;
        foreach (int k in stackalloc[] { x, y, z })
        {
            uint m = (uint)k * 0xcc9e2d51;
            h ^= ((m << 15) | (m >> 17)) * 0x1b873593;
            h = ((h << 13) | (h >> 19)) * 5 + 0xe6546b64;
        }
        h ^= 12;
        h ^= h >> 16; h *= 0x85ebca6b;
        h ^= h >> 13; h *= 0xc2b2ae35;
        h ^= h >> 16;
        return (int)(h % (uint)mod);
    }
}
