// Stand-in for the game's API (Vintage Story is not available here): world, block access and chunk interfaces.
#nullable disable
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

public enum EnumChunkDirtyReason { MarkedDirty }

public enum EnumRetentionType { Sound }

public enum EnumGetClimateMode { NowValues }

/// <summary>Which block of a position's layers GetBlock(pos, layer) answers. The stand-in keeps one layer:
/// Fluid answers the block only when it is a liquid.</summary>
public static class BlockLayersAccess
{
    public const int Fluid = 2;
    public const int MostSolid = 4;
}

public class ClimateCondition
{
    public float Temperature;
}

public interface IWorldAccessor
{
    IBlockAccessor BlockAccessor { get; }
    Random Rand { get; }
    /// <summary>Every block (air included) and item type.</summary>
    List<CollectibleObject> Collectibles { get; }
    IPlayer[] AllOnlinePlayers { get; }
    IPlayer PlayerByUid(string playerUid);
    bool IsFullyLoadedChunk(BlockPos pos);
    void SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer dualCallByPlayer = null);
}

public interface IBlockAccessor
{
    /// <summary>The chunk at chunk coordinates, null when it is not loaded.</summary>
    IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ);
    IWorldChunk GetChunkAtBlockPos(BlockPos pos);
    Block GetBlock(int blockId);
    Block GetBlock(BlockPos pos);
    Block GetBlock(BlockPos pos, int layer);
    BlockEntity GetBlockEntity(BlockPos position);
    /// <summary>Y of the column's top non-air block (0 when there is none).</summary>
    int GetRainMapHeightAt(int posX, int posZ);
    ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0);
    Vec3d GetWindSpeedAt(Vec3d pos);
    /// <summary>Block light r, g, b and sun light packed in the four bytes (low to high).</summary>
    int GetLightRGBsAsInt(int posX, int posY, int posZ);
    Vec4f GetLightRGBs(BlockPos pos);
}

/// <summary>32 x 32 x 32 blocks.</summary>
public interface IWorldChunk
{
    IChunkBlocks Data { get; }
    void Unpack_ReadOnly();
}

public interface IChunkBlocks
{
    /// <summary>Block id at index (y * 32 + z) * 32 + x; 0 is air.</summary>
    int GetBlockId(int index3d, int layer);
}
