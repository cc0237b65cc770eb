/*
 * Builds per-block smoke field answers for the simulation from two layered caches: a cell cache
 * that reads blocks through ReadCell, and a block-field layer that derives fields from those cells
 * and follows the cell cache's change feed. Chunk edits, chunk column unloads and block entity
 * updates are reported to the cell cache as block boxes, so stale cells are read again before
 * fields use them. Each step the caller runs the upkeep passes this class supplies. Dispose must
 * be called to drop the three event subscriptions taken in the constructor.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RealSmoke.Smoke.Simulation
{
    /// <summary>
    /// Answers hot paths from bounded block-change caches. A wrong answer is always the boring one
    /// for that surface: no cached certainty about doors or uncached chunks means solid or absent.
    /// </summary>
    public sealed partial class SmokeFlowField : IDisposable
    {
        /// <summary>
        /// Both reach limits are passed unchanged to SmokeBlockFields as its horizontal reach and
        /// climb goal arguments.
        /// </summary>
        private const int EscapeHorizontalReach = 8;
        private const int EscapeClimbGoal = 3;
        /// <summary>
        /// A side counts as sealed only when its liquid barrier is at least one full block high, so
        /// a barrier of 0.5 leaves that side open.
        /// </summary>
        private const float SealingBarrierHeight = 1f;
        private const int ReadingLifetimeMilliseconds = 3000;
        /// <summary>
        /// Passed to the cell cache as the number of simulation steps a reading is kept.
        /// </summary>
        private const int ReadingLifetimeSteps = 30;

        private readonly IBlockAccessor blockAccessor;
        private readonly SmokeChunkReads chunkReads;
        private readonly TagSet porousTags;
        private readonly TagSet semiporousTags;
        private readonly IServerEventAPI serverEvents;
        private readonly SmokeCellCache cells;
        private readonly SmokeBlockFields fields;
        private readonly BlockPos probe = new(0);
        /// <summary>
        /// ControlBlockOf reuses this position so each lookup allocates no new BlockPos, and every
        /// call overwrites it.
        /// </summary>
        private readonly BlockPos controlProbe = new(0);

        public SmokeFlowField(ICoreServerAPI serverApi, SmokeChunkReads chunkReads)
        {
            if (serverApi == null) throw new ArgumentNullException(nameof(serverApi));
            this.chunkReads = chunkReads ?? throw new ArgumentNullException(nameof(chunkReads));

            blockAccessor = serverApi.World.BlockAccessor;
            porousTags = serverApi.CollectibleTagRegistry.CreateTagSet("porous");
            semiporousTags = serverApi.CollectibleTagRegistry.CreateTagSet("semiporous");

            // The cell cache fills its cells through ReadCell, with ReadingLifetimeSteps as the
            // reading lifetime.
            cells = new SmokeCellCache(ReadCell, ReadingLifetimeSteps, SmokeCachePhases.Cells);
            // The field layer reads cells only through cells.CellAt and watches cells.Changes, so
            // any box reported to the cell cache also reaches the fields derived from it.
            fields = new SmokeBlockFields(
                cells.CellAt,
                cells.Changes,
                EscapeHorizontalReach,
                EscapeClimbGoal,
                SmokeCachePhases.Fields);
            // The delegate is created once here, so callers that pass FieldAtLookup around share
            // one instance instead of making a new method-group delegate each time.
            FieldAtLookup = fields.FieldAt;

            serverEvents = serverApi.Event;
            // Every handler subscribed here is removed again in Dispose, and a flow field dropped
            // without Dispose stays reachable through these events.
            serverEvents.ChunkDirty += OnChunkDirty;
            serverEvents.ChunkColumnUnloaded += OnChunkColumnUnloaded;
            Harmony_ServerWorldMap.BlockEntityMarkedDirty += OnBlockEntityMarkedDirty;
            if (!Harmony_ServerWorldMap.IsTargetPresent)
            {
                // Doors change without replacing them. Without this hook, smoke remembers their
                // shape until that chunk leaves ServerWorldMap's cache.
                serverApi.Logger.Warning(
                    "[RealSmoke] ServerWorldMap.MarkBlockEntityDirty not found; smoke will not " +
                    "notice doors or chiseling until the blocks leave its cache.");
            }
        }

        /// <summary>Shared read-only view of this step's field reads.</summary>
        public Func<int, int, int, SmokeBlockField> FieldAtLookup { get; }

        public void AddUpkeepPasses(List<Action> passes)
        {
            // Cells begin their step before fields, so a caller that runs the list in order lets
            // fields see the cell cache's new step.
            passes.Add(cells.BeginStep);
            passes.Add(fields.BeginStep);
        }

        public SmokeBlockField FieldAt(int x, int y, int z)
        {
            return fields.FieldAt(x, y, z);
        }

        public SmokeFlow FlowOf(SmokeBlockField field, int buoyancySign, int region)
        {
            return fields.FlowOf(field, buoyancySign, region);
        }

        public void Dispose()
        {
            serverEvents.ChunkDirty -= OnChunkDirty;
            serverEvents.ChunkColumnUnloaded -= OnChunkColumnUnloaded;
            Harmony_ServerWorldMap.BlockEntityMarkedDirty -= OnBlockEntityMarkedDirty;
        }

        private void OnChunkDirty(Vec3i chunkCoord, IWorldChunk chunk, EnumChunkDirtyReason reason)
        {
            // Every dirty reason is treated alike, and the whole chunk is reported rather than the
            // changed block.
            cells.Report(BlockBox.OfChunk(chunkCoord.X, chunkCoord.Y, chunkCoord.Z));
        }

        private void OnChunkColumnUnloaded(Vec3i chunkCoord)
        {
            // An unloaded column is reported across its full height, because every chunk in that
            // column is gone.
            cells.Report(BlockBox.OfChunkColumn(chunkCoord.X, chunkCoord.Z));
        }

        private void OnBlockEntityMarkedDirty(int x, int y, int z)
        {
            // Only the one block is reported, so a door swing or chisel edit refreshes a single
            // cell.
            cells.Report(BlockBox.OfBlock(x, y, z));
        }

        private int PumpIntakeFaces(Block block, BlockPos position)
        {
            // Blocks without pump behavior return zero without a block entity lookup, and a pump
            // whose entity or behavior is missing also yields zero.
            if (!BlockEntityBehaviorRealGasPump.IsPumpBlock(block.BlockEntityBehaviors)) return 0;
            BlockEntity entity = blockAccessor.GetBlockEntity(position);
            return entity?.GetBehavior<BlockEntityBehaviorRealGasPump>()?.PumpIntakeFaces ?? 0;
        }

        private static int SealedByLiquidBarrier(Block block, BlockPos position)
        {
            int sealedFaces = 0;
            // Sides are visited in BlockFacing.ALLFACES order, so bit positions follow that face
            // order through SmokeCellFaces.SealedBit.
            for (int side = 0; side < SmokeCellFaces.FaceCount; side++)
            {
                if (block.GetLiquidBarrierHeightOnSide(BlockFacing.ALLFACES[side], position)
                    >= SealingBarrierHeight)
                {
                    sealedFaces |= SmokeCellFaces.SealedBit(side);
                }
            }

            return sealedFaces;
        }

        /// <summary>
        /// Multiblock parts aren't real blocks: they carry no door and no pump behavior of their
        /// own. Every part asks the control block.
        /// </summary>
        private Block ControlBlockOf(BlockMultiblock multiblock, BlockPos partPosition)
        {
            controlProbe.Set(
                partPosition.X,
                partPosition.Y,
                partPosition.Z);
            // OffsetInv moves the part position onto the control block.
            controlProbe.Add(multiblock.OffsetInv);
            // The control block may sit in a different chunk from the part, so its own chunk is
            // prepared first and then handed to GetBlock.
            IWorldChunk controlChunk = chunkReads.PrepareChunkAt(
                controlProbe.X,
                controlProbe.Y,
                controlProbe.Z);
            return chunkReads.GetBlock(controlChunk, controlProbe, 0);
        }
    }
}
