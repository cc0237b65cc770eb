/*
 * Shared constants for splitting a block into 16 voxels per axis, with indices 0 through 15.
 */
namespace RealSmoke;

public static class BlockVoxels
{
    public const int PerBlock = 16, LastIndex = 15;
    public const float BlockCenter = 0.5f;
}
