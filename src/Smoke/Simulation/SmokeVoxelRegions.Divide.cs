/*
 * Divides a block's voxel shape into the open regions smoke can reach from its faces: the boxes
 * are rasterised into a 16x16x16 solid mask, and each open face voxel not yet labelled starts a
 * flood fill with the next region id. Ids past the last one fold into it; enclosed cavities stay
 * outside any region.
 */
using System;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation;

public sealed partial class SmokeVoxelRegions
{
    /// <summary>
    /// Null when no face voxel is open (a full cube), which callers read as one undivided region.
    /// </summary>
    private static SmokeVoxelRegions? Divide(Cuboidf[] boxes)
    {
        Span<bool> solid = stackalloc bool[VoxelCount];
        foreach (Cuboidf box in boxes)
        {
            if (box != null) FillWholeVoxels(solid, box);
        }

        byte[] regionByVoxel = new byte[VoxelCount];
        Array.Fill(regionByVoxel, OutsideAnyRegion);
        Span<short> pendingVoxels = stackalloc short[VoxelCount];
        int regionCount = 0;
        for (int voxel = 0; voxel < VoxelCount; voxel++)
        {
            if (solid[voxel] || regionByVoxel[voxel] != OutsideAnyRegion || !IsOnBlockFace(voxel)) continue;
            byte region = (byte)Math.Min(regionCount++, MaximumRegions - 1);
            FloodFill(voxel, region, solid, regionByVoxel, pendingVoxels);
        }

        return regionCount == 0 ? null : new SmokeVoxelRegions(regionByVoxel, RegionsByFace(regionByVoxel));
    }
}
