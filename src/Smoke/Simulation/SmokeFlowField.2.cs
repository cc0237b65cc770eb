/*
 * Reads world blocks into cached smoke cells and builds per-block smoke fields from them, so the
 * simulation can ask for the field or flow at any block. The cell cache is given the cell reader
 * and a lifetime of 30 steps. The field layer reads cells through the cache's CellAt and Changes,
 * with an escape search that reaches 8 blocks sideways and aims to climb 3. Chunk-dirty,
 * column-unload and block-entity-dirty events report the affected block box to the cell cache so
 * those readings are refreshed. Dispose detaches all three handlers.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RealSmoke.Smoke.Simulation;

public sealed partial class SmokeFlowField : IDisposable
{
    private const int EscapeHorizontalReach = 8;
    private const int EscapeClimbGoal = 3;
    /// <summary>
    /// A face counts as sealed only when its liquid barrier reaches a full block height; any lower
    /// barrier leaves that face unsealed.
    /// </summary>
    private const float SealingBarrierHeight = 1.0f;
    private const int ReadingLifetimeMilliseconds = 3000;
    private const int ReadingLifetimeSteps = 30;

    private readonly IBlockAccessor blockAccessor;
    private readonly SmokeChunkReads chunkReads;
    private readonly TagSet porousTags;
    private readonly TagSet semiporousTags;
    private readonly IServerEventAPI serverEvents;
    private readonly SmokeCellCache cells;
    private readonly SmokeBlockFields fields;
    /// <summary>
    /// Scratch positions are reused to avoid allocating on each read. ControlBlockOf overwrites
    /// controlProbe on every call, so its value must not be held across calls.
    /// </summary>
    private readonly BlockPos probe = new(0);
    private readonly BlockPos controlProbe = new(0);

    public SmokeFlowField(ICoreServerAPI serverApi, SmokeChunkReads chunkReads)
    {
        if (serverApi is null) throw new ArgumentNullException(nameof(serverApi));

        this.chunkReads = chunkReads ?? throw new ArgumentNullException(nameof(chunkReads));

        blockAccessor = serverApi.World.BlockAccessor;
        porousTags = serverApi.CollectibleTagRegistry.CreateTagSet("porous");
        semiporousTags = serverApi.CollectibleTagRegistry.CreateTagSet("semiporous");
        cells = new SmokeCellCache(ReadCell, ReadingLifetimeSteps, 0);
        // The fields read cells only through the cache's CellAt and Changes, so the cache is what
        // tells them a block has changed.
        fields = new SmokeBlockFields(cells.CellAt, cells.Changes, EscapeHorizontalReach, EscapeClimbGoal, 1);
        // The delegate is created once here, so callers can pass it around without allocating a
        // new one on each use.
        FieldAtLookup = fields.FieldAt;
        serverEvents = serverApi.Event;
        serverEvents.ChunkDirty += OnChunkDirty;
        serverEvents.ChunkColumnUnloaded += OnChunkColumnUnloaded;
        Harmony_ServerWorldMap.BlockEntityMarkedDirty += OnBlockEntityMarkedDirty;

        if (!Harmony_ServerWorldMap.IsTargetPresent)
        {
            serverApi.Logger.Warning(
                "[RealSmoke] ServerWorldMap.MarkBlockEntityDirty not found; smoke will not notice doors or chiseling until the blocks leave its cache.");
        }
    }

    public Func<int, int, int, SmokeBlockField> FieldAtLookup { get; }

    /// <summary>The smoke field's two recurring passes, in the order the simulation must run them.</summary>
    public void AddUpkeepPasses(List<Action> passes)
    {
        // fields.BeginStep consumes what the cell cache reports, so the cache's pass goes first.
        passes.Add(cells.BeginStep);
        passes.Add(fields.BeginStep);
    }

    public SmokeBlockField FieldAt(int x, int y, int z) => fields.FieldAt(x, y, z);

    public SmokeFlow FlowOf(SmokeBlockField field, int buoyancySign, int region) =>
        fields.FlowOf(field, buoyancySign, region);

    public void Dispose()
    {
        serverEvents.ChunkDirty -= OnChunkDirty;
        serverEvents.ChunkColumnUnloaded -= OnChunkColumnUnloaded;
        Harmony_ServerWorldMap.BlockEntityMarkedDirty -= OnBlockEntityMarkedDirty;
    }

    /// <summary>
    /// Whatever the reason, the whole chunk's box is reported; the chunk argument is not read.
    /// </summary>
    private void OnChunkDirty(Vec3i chunkCoord, IWorldChunk? chunk, EnumChunkDirtyReason reason) =>
        cells.Report(BlockBox.OfChunk(chunkCoord.X, chunkCoord.Y, chunkCoord.Z));

    private void OnChunkColumnUnloaded(Vec3i chunkCoord) => cells.Report(BlockBox.OfChunkColumn(chunkCoord.X, chunkCoord.Z));
    private void OnBlockEntityMarkedDirty(int x, int y, int z) => cells.Report(BlockBox.OfBlock(x, y, z));

    /// <summary>
    /// Builds a bitmask with one sealed bit per face, indexed in BlockFacing.ALLFACES order. For
    /// example, a block with full-height barriers on two faces gets exactly those two bits.
    /// </summary>
    private static int SealedByLiquidBarrier(Block block, BlockPos position)
    {
        var bits = 0;
        for (var faceIndex = 0; faceIndex < 6; faceIndex++)
        {
            if (block.GetLiquidBarrierHeightOnSide(BlockFacing.ALLFACES[faceIndex], position) >= SealingBarrierHeight)
                bits |= SmokeCellFaces.SealedBit(faceIndex);
        }

        return bits;
    }

    private Block ControlBlockOf(BlockMultiblock multiblock, BlockPos partPosition)
    {
        // The control block lies at the part's position plus OffsetInv. For example, a part at
        // (10,5,3) with OffsetInv (-1,0,0) reads the block at (9,5,3). The chunk is prepared
        // before GetBlock reads from it.
        controlProbe.Set(partPosition.X, partPosition.Y, partPosition.Z).Add(multiblock.OffsetInv);
        var chunk = chunkReads.PrepareChunkAt(controlProbe.X, controlProbe.Y, controlProbe.Z);
        return chunkReads.GetBlock(chunk, controlProbe, 0);
    }
}
