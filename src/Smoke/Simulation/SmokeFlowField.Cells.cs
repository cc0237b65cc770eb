/*
 * Reads one block into the smoke cell the cell cache keeps. An unloaded chunk reads as a cell
 * sealed on every face. Porous blocks are open, semiporous ones open but seeping; any other block
 * seals the faces its collision boxes cover fully or its liquid barrier closes, less the faces a
 * working pump draws through. A multiblock part answers tags and pumps from its control block.
 * The box array is the block's own, so an unchanged block reads as the same instance.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RealSmoke.Smoke.Simulation
{
    public sealed partial class SmokeFlowField
    {
        private SmokeCell ReadCell(int x, int y, int z)
        {
            IWorldChunk? chunk = chunkReads.PrepareChunkAt(x, y, z);
            if (chunk == null) return SmokeCell.Unloaded;

            probe.Set(x, y, z);
            Block block = chunkReads.GetBlock(chunk, probe, 0);
            // ControlBlockOf leaves controlProbe on the control block, where its entity sits.
            Block control = block is BlockMultiblock multiblock ? ControlBlockOf(multiblock, probe) : block;
            BlockPos controlPosition = ReferenceEquals(control, block) ? probe : controlProbe;

            bool isSemiporous = control.Tags.Overlaps(semiporousTags);
            if (isSemiporous || control.Tags.Overlaps(porousTags))
            {
                // No boxes: a parcel inside a box is pushed out, so seeping needs none.
                return new SmokeCell(0, null, isSemiporous);
            }

            Cuboidf[] boxes = block.GetCollisionBoxes(blockAccessor, probe);
            int intakeFaces = PumpIntakeFaces(control, controlPosition);
            int sealedFaces = (SmokeCellFaces.SealedByVoxels(boxes) | SealedByLiquidBarrier(block, probe))
                & ~intakeFaces;
            bool drawsFromBelow = (intakeFaces & SmokeCellFaces.SealedBit(SmokeCellFaces.NegativeY)) != 0;
            return new SmokeCell(sealedFaces, boxes, false, drawsFromBelow, SmokeVoxelRegions.Of(boxes));
        }
    }
}
