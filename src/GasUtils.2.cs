/*
 * Holds gas helpers. NearbyGasExceeds sums the gas amount of entities in the chunks overlapping a
 * box around a position and stops as soon as the limit is reached. IsAdjacentSidePorous checks
 * whether the face of an adjacent block that faces the source block is not solid.
 */
using System;

using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RealSmoke;

public static class GasUtils
{
    public static bool NearbyGasExceeds(IWorldAccessor world, Vec3d position, float horRange, float vertRange, int gasLimit)
    {
        // Chunk indices come from dividing block coordinates by the 32-block chunk size.
        int minXi = (int)((position.X - horRange) / 32d);
        int maxXi = (int)((position.X + horRange) / 32d);
        int minYi = (int)((position.Y - vertRange) / 32d);
        int maxYi = (int)((position.Y + vertRange) / 32d);
        int minZi = (int)((position.Z - horRange) / 32d);
        int maxZi = (int)((position.Z + horRange) / 32d);

        float horRangeSq = horRange * horRange;

        int totalAmount = 0;
        for (var cx = minXi; cx <= maxXi; cx++)
            for (var cy = minYi; cy <= maxYi; cy++)
                for (var cz = minZi; cz <= maxZi; cz++)
                {
                    IWorldChunk chunk = world.BlockAccessor.GetChunk(cx, cy, cz);
                    if (chunk == null)
                        continue;
                    Entity[] chunkEntities = chunk.Entities;
                    if (chunkEntities == null)
                        continue;

                    for (int i = 0; i < chunkEntities.Length; i++)
                    {
                        var entity = chunkEntities[i];
                        if (entity == null)
                        {
                            // Null slots below EntitiesCount are gaps and are skipped; a null at
                            // or past the count ends that chunk's scan.
                            if (i < chunk.EntitiesCount)
                                continue;
                            break;
                        }
                        if (entity.State == EnumEntityState.Despawned)
                            continue;
                        // Uses a squared horizontal radius and a separate vertical range.
                        if (!entity.ServerPos.InRangeOf(position, horRangeSq, vertRange))
                            continue;

                        var gasEntity = entity as EntityGasBase;
                        if (gasEntity == null)
                            continue;

                        totalAmount += gasEntity.Amount;
                        // Returns as soon as the running total reaches the limit, without scanning
                        // the remaining chunks.
                        if (totalAmount >= gasLimit)
                            return true;
                    }
                }
        return false;
    }

    public static bool IsAdjacentSidePorous(IBlockAccessor ba, BlockPos fromBlockPos, BlockPos adjacentBlockPos)
    {
        // The face chosen is the one of the adjacent block that faces fromBlockPos. DOWN is the
        // default when the adjacent block is above, or the positions are equal.
        var side = BlockFacing.DOWN;
        if (fromBlockPos.X > adjacentBlockPos.X)
            side = BlockFacing.EAST;
        else if (fromBlockPos.X < adjacentBlockPos.X)
            side = BlockFacing.WEST;
        else if (fromBlockPos.Z > adjacentBlockPos.Z)
            side = BlockFacing.SOUTH;
        else if (fromBlockPos.Z < adjacentBlockPos.Z)
            side = BlockFacing.NORTH;
        else if (fromBlockPos.Y > adjacentBlockPos.Y)
            side = BlockFacing.UP;

        return !ba.GetBlock(adjacentBlockPos).SideIsSolid(adjacentBlockPos, side.Index);
    }
}
