/*
 * Runs on the server only, turning a block entity's burning state into stored smoke that is
 * released as gas through vents. Initialize reads a configuration looked up by the block code and
 * builds three delegates from it: whether the block is smoking, the smoke temperature, and an
 * optional extinguish action. These are built from either the block entity or its burning
 * behavior. OnGameTick runs about once a second, adds production to StoredSmoke, and calls
 * ReleaseSmoke. ReleaseSmoke tries a cached chimney, then the configured upward or multi vent,
 * then sideways or front vents, and stores back whatever could not be vented. When stored smoke
 * backs up past a threshold while the block is still smoking, the extinguish action runs.
 */
using System;
using Newtonsoft.Json;
using RealSmoke.Config;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RealSmoke;

public partial class BlockEntityBehaviorRealSmokeEmitter : BlockEntityBehavior
{
    private const int TICK_FREQ = 1;
    /// <summary>
    /// Shared by every emitter instance, so each new emitter gets a different start offset for its
    /// tick listener.
    /// </summary>
    private static int globalTickOffset = 0;
    private static readonly BlockFacing[] directions = { BlockFacing.EAST, BlockFacing.WEST, BlockFacing.NORTH, BlockFacing.SOUTH };
    private Func<bool> _isSmoking;
    private Action _extinguish;
    private Func<int> _getSmokeTemperature;
    private int _baseSmokeProduction;
    private int _smokeProduction;
    private float _carbonContent;
    private float _moistureContent;
    private int _ventAboveHeight;
    private bool _multiVent;
    private bool _canVentSideways;
    private bool _canVentFront;
    private BlockPos _chimneyDirection;
    /// <summary>
    /// Starts at the interval so that the first release on a sideways-venting emitter runs
    /// ChimneySearch at once.
    /// </summary>
    private float _chimneyRecheckTimer = CHIMNEY_CHECK_INTERVAL;
    private const float CHIMNEY_CHECK_INTERVAL = 10;
    private const float _settingsCheckInterval = 5;
    private float _settingsCheckTimer = 0f;
    private int _storedSmoke;
    public int StoredSmoke
    {
        get { return _storedSmoke; }
        // Clamping at zero keeps the later subtractions and additions from leaving a negative
        // stock.
        set { _storedSmoke = Math.Max(value, 0); }
    }
    private IBlockAccessor _ba;
    private ICoreServerAPI _sapi;
    public BlockEntityBehaviorRealSmokeEmitter(BlockEntity blockentity) : base(blockentity)
    {
    }
    public override void Initialize(ICoreAPI api, JsonObject properties)
    {
        base.Initialize(api, properties);

        _sapi = api as ICoreServerAPI;

        // On the client there is no server API, so no fields are set and no tick listener is
        // registered.
        if (_sapi is null)
        {
            return;
        }

        _ba = _sapi.World.BlockAccessor;

        var config = ConfigCache.GetOrCreate(
            Blockentity.Block.Code.ToString(),
            new SmokeEmitterJsonConfig(properties),
            Blockentity,
            new SmokeEmitterConfiguratorFactory());
        _baseSmokeProduction = config.SmokeProduction;
        // Rounds up, so any non-zero multiplier gives at least one unit; for example, a base of 3
        // with a multiplier of 0.5 yields ceil(1.5) = 2.
        _smokeProduction = (int)Math.Ceiling(_baseSmokeProduction * RealSmokeConfig.Instance.SmokeMultiplier);
        _ventAboveHeight = config.VentAbove;
        _multiVent = config.MultiVent;
        _canVentSideways = config.CanVentSideways;
        _canVentFront = config.CanVentFront;

        var targetObject = DetermineTargetObject();

        _isSmoking = config.IsSmokingFactory(targetObject);
        _getSmokeTemperature = config.TemperatureFunctionFactory(targetObject);
        // The extinguish factory is optional, so _extinguish may stay null; every call site uses
        // ?.Invoke.
        _extinguish = config.ExtinguishActionFactory?.Invoke(targetObject);

        // With TICK_FREQ 1 the interval is 1000 ms, and the nth emitter initialized gets a delay
        // offset of n mod 1000, which spreads emitters across the second.
        Blockentity.RegisterGameTickListener(OnGameTick, 1000 / TICK_FREQ, globalTickOffset++ % (1000 / TICK_FREQ));
    }

    private object DetermineTargetObject()
    {
        // For generic block entities and pit kilns that carry a burning behavior, the config
        // delegates are bound to that behavior instead of the block entity.
        if (Blockentity is BlockEntityGeneric || Blockentity is BlockEntityPitKiln)
        {
            var bebb = Blockentity.GetBehavior<BEBehaviorBurning>();
            if (bebb is object)
            {
                return bebb;
            }
        }
        return Blockentity;
    }

    private bool IsNearPlayer()
    {
        foreach (var player in _sapi.World.AllOnlinePlayers)
        {
            var entity = player.Entity;
            if (entity is null)
            {
                continue;
            }
            if (entity.Pos is null)
            {
                continue;
            }
            // The radius is never below 100 blocks; for example, a configured distance of 64 gives
            // max(48, 100) = 100.
            if (this.Pos.DistanceTo(entity.Pos.AsBlockPos) < Math.Max(RealSmokeConfig.Instance.MaxSmokeDistanceToPlayer - 16, 100))
            {
                return true;
            }
        }
        return false;
    }

    public void OnGameTick(float deltaTime)
    {
        if (!RealSmokeConfig.Instance.Enabled)
        {
            return;
        }
        if (!_sapi.World.IsFullyLoadedChunk(Pos) || !IsNearPlayer())
        {
            return;
        }
        // optimization
        if (RealSmokeConfig.Instance.DisableSmallEmitters && _baseSmokeProduction <= 2)
        {
            return;
        }
        _settingsCheckTimer += deltaTime;
        // The multiplier is re-read about every 5 seconds, so config changes take effect without
        // reinitializing.
        if (_settingsCheckTimer > _settingsCheckInterval)
        {
            _smokeProduction = (int)Math.Ceiling(_baseSmokeProduction * RealSmokeConfig.Instance.SmokeMultiplier);
            _settingsCheckTimer = 0;
        }
        if (_canVentSideways)
        {
            // The chimney timer advances only on emitters that can vent sideways, because only
            // those ever search for a chimney.
            _chimneyRecheckTimer += deltaTime;
        }
        if (_isSmoking())
        {
            StoredSmoke += _smokeProduction;
        }
        ReleaseSmoke();

        // Smoking state is queried again after the release, so extinguishing only happens if smoke
        // is still being produced and too much remains stored.
        if (_isSmoking())
        {
            if (_multiVent)
            {
                // For example, a production of 3 gives max(96, 72) = 96, while a production of 10
                // gives 240. Single vents below use max(24, production × 6).
                if (StoredSmoke > Math.Max(96, _smokeProduction * 24))
                {
                    _extinguish?.Invoke();
                }
            }
            else
            {
                if (StoredSmoke > Math.Max(24, _smokeProduction * 6))
                {
                    _extinguish?.Invoke();
                }
            }
        }
    }

    private void ReleaseSmoke()
    {
        // Nothing is released until a minimum stock builds up: a production of 1 needs 4 units,
        // and 20 or more needs 32.
        if (StoredSmoke < GameMath.Clamp(_smokeProduction * 2, 4, 32))
        {
            return;
        }

        // Multi vents below their larger clamp(production × 6, 12, 64) threshold release only on
        // about half the ticks, chosen at random.
        if (_multiVent && StoredSmoke < GameMath.Clamp(_smokeProduction * 6, 12, 64) && _sapi.World.Rand.NextDouble() < 0.5)
        {
            return;
        }

        // A single release moves at most 64 units; anything above that stays stored for later
        // ticks.
        var releasable = Math.Min(StoredSmoke, 64);

        StoredSmoke -= releasable;

        var smokeTemp = _getSmokeTemperature();
        // Carbon and moisture are derived from the temperature before any venting call, because
        // every vent call below passes them on.
        EstimateSmokeContent(smokeTemp);

        var ventPosition = Pos.UpCopy(_ventAboveHeight);
        if (_canVentSideways)
        {
            if (_chimneyRecheckTimer >= CHIMNEY_CHECK_INTERVAL)
            {
                _chimneyRecheckTimer = 0;
                ChimneySearch();
            }
            TryVentTowardChimney(smokeTemp, ref releasable);
        }

        if (_multiVent)
        {
            // A third of the releasable amount, rounded up, is passed as a per-vent figure; for
            // example, 10 releasable gives 4.
            SmokeUtils.TryMultiVentSmoke(_ba, _sapi, Pos, ventPosition, smokeTemp, (int)Math.Ceiling(releasable / 3f), _carbonContent, _moistureContent, ref releasable);
        }
        else
        {
            SmokeUtils.TryVentSmoke(_ba, _sapi, Pos, ventPosition, smokeTemp, _carbonContent, _moistureContent, ref releasable);
        }

        // Side or front venting is tried only when at least 4 units are left after the main vent.
        if (releasable >= 4)
        {
            if (_canVentSideways)
            {
                TryVentSideways(smokeTemp, ref releasable);
            }
            else if (_canVentFront)
            {
                TryVentFront(Pos, smokeTemp, ref releasable);
            }
        }
        // Whatever the vent calls left in releasable goes back into the stock.
        StoredSmoke += releasable;
    }

    private void TryVentTowardChimney(int smokeTemp, ref int releasable)
    {
        // A null direction means no chimney was found, or the last attempt failed and cleared it.
        if (_chimneyDirection is null)
        {
            return;
        }

        var success = _multiVent
        ? SmokeUtils.TryMultiVentSmoke(_ba, _sapi, Pos, _chimneyDirection, smokeTemp, (int)Math.Ceiling(releasable / 3f), _carbonContent, _moistureContent, ref releasable)
        : SmokeUtils.TryVentSmoke(_ba, _sapi, Pos, _chimneyDirection, smokeTemp, _carbonContent, _moistureContent, ref releasable);

        if (!success)
        {
            // A failed vent drops the cached target, and no new one is looked up until the recheck
            // timer reaches the interval again.
            _chimneyDirection = null;
        }
    }

    private void TryVentFront(BlockPos pos, int smokeTemp, ref int releasable)
    {
        // The facing comes from the "side" variant, or from the first letter of "orientation" when
        // that gives none. Smoke goes into the block on the opposite side.
        var blockSide = BlockFacing.FromCode(Block.Variant["side"]) ?? BlockFacing.FromFirstLetter(Block.Variant["orientation"]);
        var attachedPos = pos.AddCopy(blockSide.Opposite.Normali);

        SmokeUtils.TryVentSmoke(_ba, _sapi, Pos, attachedPos, smokeTemp, _carbonContent, _moistureContent, ref releasable);
    }

    private void ChimneySearch()
    {
        _chimneyDirection = null;

        // The block directly above is tested first and wins outright.
        var center = Pos.AddCopy(BlockFacing.UP);
        if (SmokeUtils.ChimneyOutputPosition(_ba, center, RealSmokeConfig.Instance.MaxChimneyHeight) is object)
        {
            _chimneyDirection = center;
            return;
        }

        // The chimney is tested one block above each horizontal neighbor, but the neighbor itself
        // is stored. Later matches overwrite earlier ones, so the last match in east, west, north,
        // south order is kept.
        foreach (var dir in directions)
        {
            var horizontalPos = Pos.AddCopy(dir);
            if (SmokeUtils.ChimneyOutputPosition(_ba, horizontalPos.UpCopy(1), RealSmokeConfig.Instance.MaxChimneyHeight) is object)
            {
                _chimneyDirection = horizontalPos;
            }
        }
    }

    private void EstimateSmokeContent(int smokeTemp)
    {
        // Hotter smoke carries more carbon and less moisture. At 350 °C, carbon is 1400/1750 = 0.8
        // and moisture is 350 × 0.0002 = 0.07. From 437.5 °C upward, carbon clamps to 1 and
        // moisture to 0.
        _carbonContent = GameMath.Clamp(smokeTemp * 4 / 1750f, 0f, 1f);
        _moistureContent = GameMath.Clamp((1750 - smokeTemp * 4) * 0.0002f, 0f, 1f);
    }
}
