/*
 * Gives a burning block entity a server-side smoke store. Each scheduled tick adds the scaled
 * production while the target reports it is smoking. ReleaseSmoke then takes up to 64 units out
 * and offers them first to a chimney, then to the vent above, then to the sides or front, and puts
 * back whatever none of them accepted. Production and the cached block-shape lookups are refreshed
 * every five seconds of accumulated tick time, and the lookups are also dropped whenever the fire
 * is out. Ticks come from the shared EmitterTickSchedule, and the emitter must be taken out of it
 * when the block is removed or unloaded.
 */
using System;
using RealSmoke.Config;
using RealSmoke.Smoke;
using RealSmoke.Smoke.Simulation;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RealSmoke
{
    public partial class BlockEntityBehaviorRealSmokeEmitter : BlockEntityBehavior
    {
        /// <summary>
        /// Multi-vent emitters hand each vent call a third of the releasable amount, rounded up.
        /// ReleaseSmoke also uses this as the least amount that must be left before it tries the
        /// side or front.
        /// </summary>
        const int MultiVentShareCount = 3;
        /// <summary>
        /// The highest vent height HeightAboveCover examines, and its answer when no porous pair is
        /// found within it.
        /// </summary>
        const int DeepestCover = 4;

        /// <summary>
        /// Starts at the interval so a sideways-venting emitter searches for a chimney on its first
        /// release. It only accumulates while _canVentSideways is set.
        /// </summary>
        float chimneyRecheckTimer = CHIMNEY_CHECK_INTERVAL;
        const float CHIMNEY_CHECK_INTERVAL = 10f;

        const float _settingsCheckInterval = 5;
        /// <summary>
        /// Counts tick time up to _settingsCheckInterval, when production is recalculated and the
        /// cached block-shape values are dropped.
        /// </summary>
        float _settingsCheckTimer;

        /// <summary>
        /// Built in Initialize by the compiled config's factories around DetermineTargetObject's
        /// result. _extinguish may stay null, and then the fire is never put out.
        /// </summary>
        Func<bool> _isSmoking;
        Action _extinguish;
        Func<int> _getSmokeTemperature;

        int _baseSmokeProduction;
        /// <summary>
        /// _baseSmokeProduction scaled by the configured multiplier. It is recomputed at every
        /// settings check, so a changed multiplier takes effect without a reload.
        /// </summary>
        int _smokeProduction;

        bool IsSmallEmitter => SmokeUtils.IsSmallEmitter(_baseSmokeProduction);

        /// <summary>
        /// Chosen from the smoke temperature on every release and passed to each vent call.
        /// </summary>
        SmokeContent _content;
        int _ventAboveHeight;
        bool _ventAboveCover;
        Vec3d _emitFrom;

        int _storedSmoke;
        /// <summary>
        /// Clamped at zero on write, so subtracting more than is stored leaves zero rather than a
        /// negative store.
        /// </summary>
        public int StoredSmoke
        {
            get { return _storedSmoke; }
            set { _storedSmoke = Math.Max(value, 0); }
        }

        /// <summary>
        /// Filled on first use by the properties below and cleared together by ForgetSolidTops, so
        /// all three describe the same world state.
        /// </summary>
        int? _cachedVentAboveHeight;
        double? _cachedSourceSolidTop;
        double? _cachedVentAboveSolidTop;

        bool _multiVent;
        bool _canVentSideways;
        bool _canVentFront;
        /// <summary>
        /// A vent target beside or above the emitter that ChimneySearch found leading to a chimney.
        /// It is null when there is none or when the last attempt toward it vented nothing.
        /// </summary>
        BlockPos _chimneyDirection;

        public BlockEntityBehaviorRealSmokeEmitter(BlockEntity blockentity) : base(blockentity)
        {
        }

        IBlockAccessor _ba;
        ICoreServerAPI _sapi;

        EmitterTickSchedule _tickSchedule;
        SmokeController _smokeController;
        /// <summary>
        /// The same delegate instance is handed to Add and to Remove.
        /// </summary>
        Action<float> _scheduledTick;

        /// <summary>
        /// Scratch positions reused for every lookup. Several methods move them, so the order in
        /// which they are read matters (see ReleaseSmoke and VentAboveSolidTop).
        /// </summary>
        BlockPos _ventTarget;
        BlockPos _belowVentAbove;

        public override void Initialize(ICoreAPI api, JsonObject properties)
        {
            base.Initialize(api, properties);

            _sapi = api as ICoreServerAPI;
            // The client side stops here: nothing is scheduled and _tickSchedule stays null, which
            // is why the removal handlers use ?.
            if (_sapi == null) return;
            _ba = _sapi.World.BlockAccessor;

            Block block = Blockentity.Block;
            string configKey = block.Code.ToString();
            // Compiled once per block type and shared by every block entity of that type.
            var config = ConfigCache<CompiledSmokeConfig>.GetOrCreate(configKey, () =>
            {
                var jsonConfig = new SmokeEmitterJsonConfig(properties);
                // Only block types whose config names a facing variant read that variant. The
                // value goes to Compile together with the block path.
                string variantValue = jsonConfig.FacingVariant == null
                                            ? null
                                            : block.Variant[jsonConfig.FacingVariant];

                return SmokeEmitterConfigurator.Compile(jsonConfig, block.Code.Path, variantValue);
            });

            _baseSmokeProduction = config.SmokeProduction;
            _smokeProduction = CalculateSmokeProduction();
            _ventAboveHeight = config.VentAbove;
            _ventAboveCover = config.VentAboveCover;
            _emitFrom = config.EmitFrom;
            _multiVent = config.MultiVent;
            _canVentSideways = config.CanVentSideways;
            _canVentFront = config.CanVentFront;

            object targetObject = DetermineTargetObject();
            _isSmoking = config.IsSmokingFactory(targetObject);
            _getSmokeTemperature = config.TemperatureFunctionFactory(targetObject);
            _extinguish = config.ExtinguishActionFactory?.Invoke(targetObject);

            _ventTarget = Pos.Copy();
            _belowVentAbove = Pos.Copy();

            // The emitter's own 1 Hz tick comes from the shared EmitterTickSchedule rather than
            // from RegisterGameTickListener.
            ModSystem modSystem = api.ModLoader.GetModSystem<ModSystem>(true);
            _tickSchedule = modSystem.EmitterTickSchedule;
            _smokeController = modSystem.SmokeController;
            _scheduledTick = OnGameTick;
            _tickSchedule.Add(_scheduledTick);
        }

        public override void OnBlockRemoved()
        {
            _tickSchedule?.Remove(_scheduledTick);
            base.OnBlockRemoved();
        }

        public override void OnBlockUnloaded()
        {
            _tickSchedule?.Remove(_scheduledTick);
            base.OnBlockUnloaded();
        }

        /// <summary>
        /// Pit kilns and generic block entities carrying BEBehaviorBurning are judged through that
        /// behaviour, so the smoking test, temperature and extinguish action act on its burning
        /// state. Every other block entity is passed as itself.
        /// </summary>
        private object DetermineTargetObject()
        {
            if (Blockentity is BlockEntityGeneric || Blockentity is BlockEntityPitKiln)
            {
                var bh = Blockentity.GetBehavior<BEBehaviorBurning>();
                if (bh != null) return bh;
            }

            return Blockentity;
        }

        public void OnGameTick(float deltaTime)
        {
            if (!RealSmokeConfig.Instance.Enabled) return;

            // Do not emit smoke from chunks that haven't yet been loaded.
            if (!_sapi.World.IsFullyLoadedChunk(Pos)) return;

            // Small emitters, as classified from the unscaled base production, can be switched off
            // as a group.
            if (RealSmokeConfig.Instance.DisableSmallEmitters && IsSmallEmitter) return;

            //------------- settings and frame change -------------//

            _settingsCheckTimer += deltaTime;
            // The cached solid tops and vent height are dropped here too, so a block placed or
            // broken above the emitter is noticed within about five seconds of tick time.
            if (_settingsCheckTimer > _settingsCheckInterval)
            {
                _smokeProduction = CalculateSmokeProduction();

                ForgetSolidTops();

                _settingsCheckTimer = 0;
            }

            if (_canVentSideways)
            {
                chimneyRecheckTimer += deltaTime;
            }

            // An unlit emitter adds nothing and drops its caches, but it still releases what it
            // already has stored.
            if (!_isSmoking())
            {
                ForgetSolidTops();
            }
            else
            {
                //------------- store smoke -------------//

                StoredSmoke += IsSmallEmitter
                                    ? SmokeUtils.SmallEmitterProduction(StoredSmoke, _sapi.World.Rand.NextSingle)
                                    : _smokeProduction;
            }

            ReleaseSmoke();

            // Checked after the release, against what is still stored.
            if (_isSmoking() && SmokeUtils.ShouldExtinguish(StoredSmoke, _smokeProduction, _multiVent))
            {
                _extinguish?.Invoke();
            }
        }

        /// <summary>
        /// The solid top of the emitter's own block, used for chimney and front venting.
        /// </summary>
        double SourceSolidTop => _cachedSourceSolidTop ?? (double)(_cachedSourceSolidTop = SmokeUtils.SolidTop(_ba, Pos));

        double VentAboveSolidTop
        {
            get
            {
                if (_cachedVentAboveSolidTop.HasValue) return _cachedVentAboveSolidTop.Value;

                // Read into a local first: computing the height may run HeightAboveCover, which
                // moves _belowVentAbove, so the position is set only afterwards.
                int height = VentAboveHeight;
                // The solid top of the block just under the vent-above target; for example, with
                // height 1 this is the emitter's own block.
                _cachedVentAboveSolidTop = SmokeUtils.SolidTop(_ba, _belowVentAbove.Set(Pos).Up(height - 1));
                return _cachedVentAboveSolidTop.Value;
            }
        }

        /// <summary>
        /// With _ventAboveCover set, the height comes from HeightAboveCover; otherwise the
        /// configured VentAbove is used. The result is cached until ForgetSolidTops runs.
        /// </summary>
        int VentAboveHeight => _cachedVentAboveHeight ?? (_cachedVentAboveHeight = _ventAboveCover ? HeightAboveCover() : _ventAboveHeight).Value;

        /// <summary>
        /// Walks upward with sideCheck one block below target and returns the first height whose
        /// pair GasUtils.IsAdjacentSidePorous accepts. For example, if only the pair between
        /// offsets 2 and 3 passes, the answer is 3. It moves both scratch positions, so callers
        /// must not rely on their values across a call.
        /// </summary>
        int HeightAboveCover()
        {
            BlockPos target = _ventTarget.Set(Pos);
            BlockPos sideCheck = _belowVentAbove.Set(Pos);
            for (int height = 1; height <= DeepestCover; height++)
            {
                target.Up();

                if (GasUtils.IsAdjacentSidePorous(_ba, sideCheck, target))
                {
                    return height;
                }

                sideCheck.Up();
            }

            return DeepestCover;
        }

        void ForgetSolidTops()
        {
            _cachedSourceSolidTop = null;
            _cachedVentAboveSolidTop = null;
            _cachedVentAboveHeight = null;
        }

        int CalculateSmokeProduction() =>
            SmokeUtils.SmokeProduction(_baseSmokeProduction, RealSmokeConfig.Instance.SmokeMultiplier);

        void ReleaseSmoke()
        {
            // Below the release threshold, smoke simply keeps accumulating.
            if (!SmokeUtils.HasEnoughToRelease(StoredSmoke, _smokeProduction)) return;

            // When MultiVentMayHoldBack allows it, a multi-vent emitter skips the release half the
            // time at random.
            if (_multiVent &&
                SmokeUtils.MultiVentMayHoldBack(StoredSmoke, _smokeProduction) &&
                _sapi.World.Rand.NextDouble() < 0.5)
            {
                return;
            }

            // At most 64 units leave per release. They are taken out of the store now, and
            // whatever no vent accepts is added back at the end.
            int releasable = Math.Min(StoredSmoke, 64);

            StoredSmoke -= releasable;

            int smokeTemp = _getSmokeTemperature();
            _content = SmokeUtils.ContentAtTemperature(smokeTemp);

            // The chimney gets first claim on the releasable smoke. The search reruns only once
            // ten seconds of tick time have built up.
            if (_canVentSideways)
            {
                if (chimneyRecheckTimer >= CHIMNEY_CHECK_INTERVAL)
                {
                    chimneyRecheckTimer = 0;
                    ChimneySearch();
                }

                TryVentTowardChimney(smokeTemp, ref releasable);
            }

            // Read before the target is built. This fills the vent-height cache, so the
            // VentAboveHeight read below cannot run HeightAboveCover and move _ventTarget while it
            // is being set.
            double ventAboveSolidTop = VentAboveSolidTop;
            BlockPos target = _ventTarget.Set(Pos).Up(VentAboveHeight);

            // Multi-vent emitters send a third per call; for example, 64 releasable gives shares
            // of 22. The single-vent path offers everything to one target.
            if (_multiVent)
            {
                SmokeUtils.TryMultiVentSmoke(
                            _ba,
                            _smokeController,
                            _sapi.World.Rand,
                            Pos,
                            ventAboveSolidTop,
                            _emitFrom,
                            target,
                            smokeTemp,
                            MultiVentShare(releasable),
                            _content,
                            ref releasable);
            }
            else
            {
                SmokeUtils.TryVentSmoke(_ba, _smokeController, _sapi.World.Rand, Pos, ventAboveSolidTop, _emitFrom,
                                        target, smokeTemp, _content, ref releasable);
            }

            // Only when at least three units remain does the emitter try its sides or, if it
            // cannot vent sideways, its front.
            if (releasable >= MultiVentShareCount)
            {
                if (_canVentSideways)
                {
                    TryVentSideways(smokeTemp, ref releasable);
                }
                else if (_canVentFront)
                {
                    TryVentFront(smokeTemp, ref releasable);
                }
            }

            // Anything no vent took goes back into the store for the next release.
            StoredSmoke += releasable;
        }

        void TryVentTowardChimney(int smokeTemp, ref int releasable)
        {
            if (_chimneyDirection == null) return;

            bool ventedSomething = _multiVent
                                       ? SmokeUtils.TryMultiVentSmoke(
                                                _ba,
                                                _smokeController,
                                                _sapi.World.Rand,
                                                Pos,
                                                SourceSolidTop,
                                                _emitFrom,
                                                _chimneyDirection,
                                                smokeTemp,
                                                MultiVentShare(releasable),
                                                _content,
                                                ref releasable)
                                       : SmokeUtils.TryVentSmoke(
                                                _ba,
                                                _smokeController,
                                                _sapi.World.Rand,
                                                Pos,
                                                SourceSolidTop,
                                                _emitFrom,
                                                _chimneyDirection,
                                                smokeTemp,
                                                _content,
                                                ref releasable);

            // A chimney that took nothing is forgotten until the next ChimneySearch, so later
            // releases go straight to the vent above.
            if (!ventedSomething) _chimneyDirection = null;
        }

        /// <summary>
        /// Rounded up so that a small remainder is still sent: 4 gives 2, and 1 gives 1.
        /// </summary>
        static int MultiVentShare(int releasable) =>
            (int)Math.Ceiling(releasable / (double)MultiVentShareCount);

        void TryVentFront(int smokeTemp, ref int releasable)
        {
            // The target is the horizontal neighbour on the side opposite the block's facing. No
            // emit point is passed.
            BlockPos target = _ventTarget.Set(Pos).Add(GasUtils.HorizontalFacing(Blockentity.Block).Opposite);
            SmokeUtils.TryVentSmoke(_ba, _smokeController, _sapi.World.Rand, Pos, SourceSolidTop, null, target,
                                    smokeTemp, _content, ref releasable);
        }

        /// <summary>
        /// Looks for a chimney straight above first; otherwise each side neighbour is tested
        /// through the block above it. The loop does not stop at a match, so when several sides
        /// lead to chimneys the last one in directions order is kept.
        /// </summary>
        void ChimneySearch()
        {
            _chimneyDirection = null;
            BlockPos ventTarget = Pos.AddCopy(BlockFacing.UP);
            if (SmokeUtils.ChimneyOutputPosition(
                        _ba,
                        ventTarget,
                        RealSmokeConfig.Instance.MaxChimneyHeight) != null)
            {
                _chimneyDirection = ventTarget;
                return;
            }

            foreach (BlockFacing direction in directions)
            {
                BlockPos sideTarget = Pos.AddCopy(direction);
                // The side neighbour itself becomes the vent target, although the chimney test ran
                // one block above it.
                if (SmokeUtils.ChimneyOutputPosition(
                            _ba,
                            sideTarget.UpCopy(1),
                            RealSmokeConfig.Instance.MaxChimneyHeight) != null)
                {
                    _chimneyDirection = sideTarget;
                }
            }
        }

        static readonly BlockFacing[] directions =
        {
            BlockFacing.EAST,
            BlockFacing.WEST,
            BlockFacing.NORTH,
            BlockFacing.SOUTH
        };
    }
}
