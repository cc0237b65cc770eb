/*
 * Server-side block behavior that moves gas entities from the cell next to the block to free
 * output cells. Initialize reads its settings from a config cache keyed by the block code, then
 * registers a one-second tick. Each tick refreshes ValidOutputLocations about every five seconds
 * and, when the working check passes, PumpGas relocates gas entities found at the input cell.
 * PumpGas reads the list that DetermineValidOutputLocations writes, so a refresh has to happen
 * before the first pump.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RealSmoke.Config;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RealSmoke;

public class BlockEntityBehaviorRealGasPump : BlockEntityBehavior
{
    private const int TICK_FREQ = 1;
    /// <summary>
    /// Starting at 4.9 means the first tick, with a delta of about one second, passes the 5-second
    /// threshold, so outputs are computed before PumpGas first reads them.
    /// </summary>
    private float TimeSinceOutputCheck = 4.9f;
    private float OutputCheckFrequency = 5f;

    private Func<bool> IsWorking;
    private string InputLocation;
    private string[] OutputLocations;
    private int OutputDistanceFromInput;
    private int AmountLimit;

    private List<BlockPos> ValidOutputLocations;
    private IBlockAccessor _ba;
    private ICoreServerAPI _sapi;

    public BlockEntityBehaviorRealGasPump(BlockEntity blockentity) : base(blockentity) { }

    public override void Initialize(ICoreAPI api, JsonObject properties)
    {
        base.Initialize(api, properties);
        _sapi = api as ICoreServerAPI;
        // On the client the method returns here and registers no tick listener, so OnGameTick only
        // ever runs with _sapi and _ba set.
        if (_sapi == null)
        {
            return;
        }

        _ba = _sapi.World.BlockAccessor;

        var gasPumpConfig = ConfigCache.GetOrCreate(Blockentity.Block.Code.ToString(),
            new GasPumpJsonConfig(properties),
            Blockentity,
            new GasPumpConfiguratorFactory());

        InputLocation = gasPumpConfig.InputLocation;
        OutputLocations = gasPumpConfig.OutputLocations;
        OutputDistanceFromInput = gasPumpConfig.OutputDistanceFromInput;
        AmountLimit = gasPumpConfig.AmountLimit;
        // IsWorking stays null when the config gives no factory, and OnGameTick then never pumps.
        IsWorking = gasPumpConfig.IsWorkingFactory?.Invoke(Blockentity);

        // The static counter gives each new instance a different phase between 0 and 999 ms; for
        // example, the third pump gets offset 2, so pumps do not all fire in the same frame.
        Blockentity.RegisterGameTickListener(OnGameTick, TICK_FREQ * 1000, globalTickOffset++ % (TICK_FREQ * 1000));
    }

    private static int globalTickOffset = 0;
    private static readonly Vec3d BlockCenter = new Vec3d(0.5, 0.5, 0.5);

    public void OnGameTick(float deltaTime)
    {
        if (!RealSmokeConfig.Instance.Enabled) return;
        if (!_sapi.World.IsFullyLoadedChunk(Pos)) return;

        TimeSinceOutputCheck += deltaTime;
        if (TimeSinceOutputCheck > OutputCheckFrequency)
        {
            DetermineValidOutputLocations();
            TimeSinceOutputCheck = 0;
        }

        if (IsWorking != null && IsWorking()) PumpGas();
    }

    private void DetermineValidOutputLocations()
    {
        ValidOutputLocations = new List<BlockPos>();
        // The reference cell lies OutputDistanceFromInput - 1 above the pump, so with a distance
        // of 1 it is the pump's own position. Each output is one step from that cell and is kept
        // only if the side between them is porous and nearby gas does not exceed 0.615.
        var refPos = Pos.UpCopy(OutputDistanceFromInput - 1);

        foreach (var loc in OutputLocations)
        {
            var pos = GetOffsetPos(refPos, loc, 1);
            if (GasUtils.IsAdjacentSidePorous(_ba, refPos, pos) && !GasUtils.NearbyGasExceeds(_sapi.World, pos.ToVec3d(), maxGasToAllow: 0.615f, detectionRadius: 0.615f, range: 64))
            {
                ValidOutputLocations.Add(pos);
            }
        }
    }

    public BlockPos NextOutputLocation()
    {
        // Ordering by a random key and taking the first picks one valid output at random. An empty
        // list gives null, but PumpGas returns before calling this when the list is empty.
        return ValidOutputLocations.OrderBy(x => _sapi.World.Rand.Next()).FirstOrDefault();
    }

    public void PumpGas()
    {
        if (AmountLimit <= 0 || ValidOutputLocations.Count <= 0) return;

        BlockPos inputPos = GetOffsetPos(Pos, InputLocation, distance: 1);
        var detectorPos = Pos.UpCopy(OutputDistanceFromInput - 1);

        var centerPos = inputPos.ToVec3d() + BlockCenter;

        // Only gas entities within 0.5 blocks of the input cell's center are pumped.
        var entities = _sapi.World.GetEntitiesAround(centerPos, 0.5f, 0.5f, e => e is EntityGasBase).Cast<EntityGasBase>().ToList();
        if (entities.Count == 0) return;

        // AmountLimit is a budget per tick, but each entity is moved whole. For example, with a
        // limit of 10 and amounts 6, 7 and 3, the first uses 6, the second is moved and uses the
        // remaining 4, and the third stays.
        var outstanding = AmountLimit;
        foreach (var entity in entities)
        {
            if (outstanding <= 0) return;
            int transfered = Math.Min(entity.Amount, outstanding);

            var outputPos = NextOutputLocation();
            var changePos = outputPos.ToVec3d();
            // X and Z land within ±0.125 of the output block's center, and Y lands within ±0.25 of
            // its lower face.
            changePos.X += (_sapi.World.Rand.NextDouble() - 0.5) * 0.25 + 0.5;
            changePos.Y += (_sapi.World.Rand.NextDouble() - 0.5) * 0.5;
            changePos.Z += (_sapi.World.Rand.NextDouble() - 0.5) * 0.25 + 0.5;

            entity.ServerPos = new EntityPos().SetFrom(changePos);
            // The motion is half the step from the reference cell to the output; an output one
            // block east gives (0.5, 0, 0).
            entity.ServerPos.Motion = (outputPos.ToVec3d() - detectorPos.ToVec3d()) * 0.5;

            outstanding -= transfered;
        }
    }

    /// <summary>
    /// "below", "above" and "within" ignore the block's orientation. "front", "back", "left" and
    /// "right" are taken from the "side" variant, or else the first letter of "orientation", with
    /// front being opposite the facing. An unknown word returns pos unchanged.
    /// </summary>
    private BlockPos GetOffsetPos(BlockPos pos, string direction, int distance)
    {
        switch (direction.ToLowerInvariant())
        {
            case "below":
                return pos.DownCopy(distance);
            case "above":
                return pos.UpCopy(distance);
            case "within":
                return pos;
            default:
                var facing = BlockFacing.FromCode(Block.Variant["side"]) ?? BlockFacing.FromFirstLetter(Block.Variant["orientation"]);
                switch (direction.ToLowerInvariant())
                {
                    case "front":
                        return pos.AddCopy(facing.Opposite.Normali * distance);
                    case "back":
                        return pos.AddCopy(facing.Normali * distance);
                    case "left":
                        return pos.AddCopy(facing.GetCCW().Normali * distance);
                    case "right":
                        return pos.AddCopy(facing.GetCW().Normali * distance);
                }
                break;
        }
        return pos;
    }
}
