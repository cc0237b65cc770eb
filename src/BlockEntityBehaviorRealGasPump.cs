/*
 * Server-side pump that takes smoke parcels found around the center of the neighboring block on
 * its input side and re-emits them beside the top of an upward output column. Initialize compiles
 * the settings once per block code, caches the intake position and faces, and joins the shared
 * EmitterTickSchedule; removing or unloading the block leaves it again. Each scheduled tick
 * refreshes the valid outputs every five seconds, then pumps while the working condition holds.
 * Each moved parcel goes to a randomly chosen valid output.
 */
using System;
using System.Collections.Generic;
using RealSmoke.Config;
using RealSmoke.Smoke.Simulation;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace RealSmoke;

/// <summary>
/// Moves concentrated smoke from an intake cell to its outputs.
/// </summary>
public class BlockEntityBehaviorRealGasPump : BlockEntityBehavior
{
    public const string ClassName = "BlockEntityBehaviorRealGasPump";

    private const float OutputCheckIntervalSeconds = 5f;
    private const float FirstOutputCheckDelaySeconds = 0.1f;
    private const float InputSearchRange = 0.5f;
    /// <summary>
    /// Output points are scattered by up to ±0.125 blocks horizontally and ±0.25 vertically.
    /// </summary>
    private const double OutputHorizontalScatter = 0.25;
    private const double OutputVerticalScatter = 0.5;
    private const double OutputSpeed = 0.5;

    private static readonly Vec3d BlockCenter = new Vec3d(0.5, 0.5, 0.5);

    /// <summary>The pump's working condition. Null when the block cannot pump.</summary>
    private Func<bool>? isWorking;

    /// <summary>Input face, named for the block's facing.</summary>
    private string? inputLocation;

    /// <summary>Output faces, named for the block's facing.</summary>
    private string[] outputLocations = null!;

    /// <summary>Number of blocks upward before the output end.</summary>
    private int outputDistanceFromInput;

    /// <summary>Maximum pumped volume per tick.</summary>
    private int amountLimit;

    /// <summary>Intake face bits relative to the block's facing.</summary>
    private int intakeFaces;

    /// <summary>Input face center. Cached to avoid a per-tick allocation.</summary>
    private Vec3d inputCenter = null!;

    /// <summary>Last upward step of the output column.</summary>
    private BlockPos endPos = null!;

    /// <summary>
    /// Starting at 4.9 s makes the first output refresh come after just over 0.1 s of ticks instead
    /// of 5 s; until then validOutputLocations is empty and nothing pumps.
    /// </summary>
    private float timeSinceOutputCheck = OutputCheckIntervalSeconds
                                         - FirstOutputCheckDelaySeconds;

    /// <summary>
    /// Set only on the server in Initialize; on a client these stay unset.
    /// </summary>
    private IBlockAccessor _ba = null!;
    private ICoreServerAPI? _sapi;
    private SmokeController smokeController = null!;
    private EmitterTickSchedule tickSchedule = null!;
    /// <summary>
    /// Holds the delegate passed to both Add and Remove. It stays null on a client, where nothing
    /// was added.
    /// </summary>
    private Action<float>? scheduledTick;

    /// <summary>
    /// Re-validated output positions.
    ///
    /// <para>
    /// Stays empty when no output has been accepted. Nothing pumps.
    /// </para>
    /// </summary>
    private readonly List<BlockPos> validOutputLocations = new();

    /// <summary>Reused buffers to avoid per-tick allocations.</summary>
    private readonly List<SmokeParcelHandle> nearbyParcels = new();
    private readonly Vec3d outputPosition = new();
    private readonly Vec3d outputMotion = new();

    public BlockEntityBehaviorRealGasPump(BlockEntity blockentity) : base(blockentity) { }

    public override void Initialize(ICoreAPI api, JsonObject properties)
    {
        base.Initialize(api, properties);

        // Everything below is server-only; on a client the behavior returns here and never joins
        // the tick schedule.
        _sapi = api as ICoreServerAPI;
        if (_sapi == null) return;

        _ba = _sapi.World.BlockAccessor;
        var modSystem = _sapi.ModLoader.GetModSystem<ModSystem>();
        smokeController = modSystem.SmokeController!;

        // Compiled pump settings are shared per block code.
        var compiled = ConfigCache<CompiledGasPumpConfig>.GetOrCreate(
            Blockentity.Block.Code.ToString()!,
            () => CompiledGasPumpConfig.Compile(new GasPumpJsonConfig(properties)));

        inputLocation = compiled.InputLocation;
        outputLocations = compiled.OutputLocations;
        outputDistanceFromInput = compiled.OutputDistanceFromInput;
        amountLimit = compiled.AmountLimit;
        // The factory is shared per block code but invoked per block entity, so each pump gets its
        // own condition. Without a factory, isWorking stays null and the pump never pumps.
        isWorking = compiled.IsWorkingFactory?.Invoke(Blockentity);

        // With input "below" on a pump at (10,64,10), this gives (10.5,63.5,10.5). An unrecognized
        // input leaves the pump's own center.
        inputCenter = GetOffsetPos(Pos, inputLocation!, 1).ToVec3d() + BlockCenter;
        // Unknown or unresolved input names give all six faces (63).
        intakeFaces = IntakeFaces(inputLocation!, GasUtils.HorizontalFacing(Block));

        // With outputDistanceFromInput 3 the column top is two blocks above the pump; with 1 it is
        // the pump itself.
        endPos = Pos.UpCopy(outputDistanceFromInput - 1);

        tickSchedule = modSystem.EmitterTickSchedule;
        scheduledTick = OnGameTick;
        tickSchedule.Add(scheduledTick);
    }

    public override void OnBlockRemoved()
    {
        // tickSchedule is null on a client, hence the conditional call.
        tickSchedule?.Remove(scheduledTick);
        base.OnBlockRemoved();
    }

    public override void OnBlockUnloaded()
    {
        tickSchedule?.Remove(scheduledTick);
        base.OnBlockUnloaded();
    }

    /// <summary>Maintenance (output refresh) and, when working, pumping.</summary>
    public void OnGameTick(float deltaTime)
    {
        // While disabled, outputs are neither refreshed nor pumped, and the refresh timer does not
        // advance.
        if (!RealSmokeConfig.Instance.Enabled) return;

        // Defensive. The schedule already limits ticks to loaded chunks.
        if (!_sapi!.World.IsFullyLoadedChunk(Pos)) return;

        timeSinceOutputCheck += deltaTime;
        // Strictly greater than, so the timer must pass 5 s before a refresh.
        if (timeSinceOutputCheck > OutputCheckIntervalSeconds) {
            DetermineValidOutputLocations();
            timeSinceOutputCheck = 0;
        }

        // isWorking is evaluated on every tick, so a change in the block's state takes effect on
        // the next tick.
        if (isWorking != null && isWorking()) {
            PumpGas();
        }
    }

    /// <summary>
    /// Rebuilds the list of outputs that are open and not crowded with smoke.
    /// </summary>
    private void DetermineValidOutputLocations()
    {
        // Cleared first, so an output that fails either check drops out until a later pass accepts
        // it.
        validOutputLocations.Clear();

        foreach (var loc in outputLocations) {
            // Each candidate is one block beside the column top in a named output direction,
            // resolved against the block's facing at the time of the check.
            var candidate = GetOffsetPos(endPos, loc, 1);

            // Re-checked on every pass, so an opened side becomes valid again.
            if (!GasUtils.IsAdjacentSidePorous(_ba, endPos, candidate)) continue;

            // Skip outputs already crowded with smoke.
            var cylinder = new SmokeQueryCylinder(
                candidate.ToVec3d() + BlockCenter, 0.615f, 0.615f);
            // An output counts as crowded when more than 64 units of smoke lie inside a 0.615
            // cylinder centered on the candidate cell.
            if (smokeController.SmokeAmountExceeds(in cylinder, 64)) continue;

            validOutputLocations.Add(candidate);
        }
    }

    /// <summary>
    /// Allowed intake face bits, relative to the block's facing.
    ///
    /// <para>
    /// Zero while the pump cannot pump.
    /// </para>
    /// </summary>
    public int PumpIntakeFaces => CanPump ? intakeFaces : 0;

    /// <summary>True if the block can pump in its current state.</summary>
    private bool CanPump
        => amountLimit > 0
           && validOutputLocations.Count > 0
           && isWorking != null && isWorking();

    /// <summary>Pure mapping from input name and block-local facing to faces.</summary>
    public static int IntakeFaces(string inputLocation, BlockFacing horizontalFacing)
    {
        // Faces follow the block's own facing: a pump facing north with input "front" takes only
        // the south face bit.
        var facing = FacingToward(inputLocation, horizontalFacing);
        // 63: all six faces.
        return facing == null ? SmokeCellFaces.AllFaces
            : SmokeCellFaces.SealedBit(facing.Index);
    }

    /// <summary>True when the block entity has RealSmoke's pump behavior.</summary>
    public static bool IsPumpBlock(BlockEntityBehaviorType[]? behaviorTypes)
    {
        if (behaviorTypes == null) return false;
        // Matches by the registered class name, so it needs only block type data and no live
        // behavior instance.
        foreach (var type in behaviorTypes)
            if (type.Name == ClassName) return true;
        return false;
    }

    /// <summary>Picks an output. Null with none valid.</summary>
    public BlockPos? NextOutputLocation()
        => SelectOutput(validOutputLocations, validOutputLocations.Count == 0
            ? 0 : _sapi!.World.Rand.Next(validOutputLocations.Count));

    /// <summary>Output at <paramref name="outputIndex"/>. Null when empty.</summary>
    public static BlockPos? SelectOutput(
        IReadOnlyList<BlockPos>? outputs, int outputIndex)
        => outputs == null || outputs.Count == 0 ? null : outputs[outputIndex];

    /// <summary>Moves smoke from the nearby parcels to the valid output columns.</summary>
    public void PumpGas()
    {
        // Returns when there is no throughput or no output, which also covers the window before
        // the first refresh.
        if (amountLimit <= 0 || validOutputLocations.Count <= 0) return;

        // nearbyParcels is reused across ticks to avoid allocating a list on every pump tick.
        smokeController.QueryParcels(
            inputCenter, InputSearchRange, InputSearchRange, nearbyParcels);
        var remaining = amountLimit;
        for (var index = 0; index < nearbyParcels.Count && remaining > 0; ++index)
        {
            var source = nearbyParcels[index];
            // Parcels whose amount cannot be read are skipped and take nothing from the budget.
            if (!smokeController.TryGetParcelAmount(
                    source, out var availableAmount)) continue;

            // A fresh random output is picked for each parcel, which spreads the smoke across all
            // valid outputs.
            var outputLoc = NextOutputLocation();
            if (outputLoc == null) return;

            // Y gets no center offset, unlike X and Z, so parcels appear between 0.25 below and
            // 0.25 above the output cell's lower face.
            outputPosition.Set(
                outputLoc.X + (_sapi!.World.Rand.NextDouble() - 0.5)
                    * OutputHorizontalScatter + BlockCenter.X,
                outputLoc.Y + (_sapi.World.Rand.NextDouble() - 0.5) * OutputVerticalScatter,
                outputLoc.Z + (_sapi.World.Rand.NextDouble() - 0.5)
                    * OutputHorizontalScatter + BlockCenter.Z);
            // Motion points from the column top toward the output: an output one block east gives
            // (0.5, 0, 0).
            outputMotion.Set(
                (outputLoc.X - endPos.X) * OutputSpeed,
                (outputLoc.Y - endPos.Y) * OutputSpeed,
                (outputLoc.Z - endPos.Z) * OutputSpeed);

            // The amount is truncated to an int. Budget example: a limit of 100 with parcels of 30
            // and 90 moves 30, then 70. Only successful moves reduce the budget.
            var amount = Math.Min((int)availableAmount, remaining);
            if (smokeController.TryMoveParcel(
                    source, amount, outputPosition, outputMotion)) remaining -= amount;
        }
    }

    private BlockPos GetOffsetPos(BlockPos pos, string direction, int distance)
    {
        var facing = FacingToward(direction, GasUtils.HorizontalFacing(Block));
        // An unknown direction leaves the position unchanged.
        return facing == null ? pos : pos.AddCopy(facing.Normali * distance);
    }

    /// <summary>
    /// Block-local face for a location named relative to the block's facing.
    ///
    /// <para>
    /// "above" and "below" map directly. Side names need the horizontal
    /// facing and return null without it. Unknown names return null.
    /// </para>
    /// </summary>
    private static BlockFacing? FacingToward(
        string? location, BlockFacing? horizontalFacing)
        => (location?.ToLowerInvariant()) switch {
            "below" => BlockFacing.DOWN,
            "above" => BlockFacing.UP,
            "front" => horizontalFacing?.Opposite,
            "back" => horizontalFacing,
            "left" => horizontalFacing?.GetCCW(),
            "right" => horizontalFacing?.GetCW(),
            _ => null,
        };
}
