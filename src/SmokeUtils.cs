/*
 * Turns emitter heat into a smoke mixture, meters how much smoke an emitter stores each tick and
 * when it may leave, and places that smoke into the simulation. A caller adds each tick's
 * production to a stored int through AccumulateCappedAtOneParcel, checks the hold-back and
 * extinguish bars, then passes the stored amount by ref to a vent method. A vent method checks its
 * target cell, works out release position and velocity, and hands off to Release. Release measures
 * smoke already at the vent, plans transfer versus new parcels with SmokeEmissionPlan, and deducts
 * what was placed. Vent methods return true once fewer than MinimumVentAmount units remain, false
 * when this vent was refused.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using RealSmoke.Smoke;
using RealSmoke.Smoke.Simulation;

namespace RealSmoke
{
    /// <summary>
    /// Releasing smoke into the environment.
    /// </summary>
    public static class SmokeUtils
    {
        /// <summary>
        /// Any amount below this counts as nothing left to vent: the vent methods return true and
        /// send nothing.
        /// </summary>
        public const int MinimumVentAmount = 3;
        /// <summary>
        /// Passed as both size arguments of the query cylinder built around a point vent.
        /// </summary>
        public const float NearbyParcelRange = 0.615f;

        /// <summary>
        /// Cold burn: three-quarters of the fuel energy left for smoke is unburnt gas
        /// (full burn is ~2x the fuel's charcoal as CO).
        /// </summary>
        private const float UnburntShareOfRemainingFuel = 0.75f;

        /// <summary>
        /// Emitters at or below this production emit in bursts rather than holding to
        /// whole numbers ("catch up to fractional production").
        /// </summary>
        private const int SmallEmitterMaximumProduction = 2;

        /// <summary>
        /// Chance of catching up early — kept per flip, so the re-flip alone could
        /// never reach 50%.
        /// </summary>
        private const float SmallEmitterCatchUpChance = 0.33f;

        /// <summary>
        /// Two ticks' production is left for the next tick, so each tick's vent meets
        /// a minimum of 3 instead of a 1-3 coin flip.
        /// </summary>
        private const int ReleaseAfterProductionTicks = 2;

        /// <summary>
        /// A multivent holds back until this many ticks of its production are stored, so
        /// the vent it opens sends a real burst instead of scattering a trickle down
        /// every shaft.
        /// </summary>
        private const int MultiVentHoldBackProductionTicks = 6;

        /// <summary>
        /// The floor under the hold-back bar. Without it a small multivent would send
        /// 1-2 parcels down its shafts instead of holding until a real burst is there.
        /// </summary>
        private const int MultiVentHoldBackMinimumVents = 4;

        /// <summary>
        /// Ticks of production a single-vent emitter may store before ShouldExtinguish fires;
        /// multivents get 24.
        /// </summary>
        private const int SingleVentBacklogTicks = 6;
        private const int MultiVentBacklogTicks = 24;
        /// <summary>
        /// Caps stored smoke and is the per-vent amount used for single vents.
        /// </summary>
        private const int ParcelAmountLimit = 64;
        /// <summary>
        /// Upper clamp on the release bar, so even a large emitter releases at 32 stored.
        /// </summary>
        private const int MaximumReleaseBar = 32;
        /// <summary>
        /// Release refuses a vent region already holding more than 16 units.
        /// </summary>
        private const int MaximumExistingSmokeAtVent = 16;
        /// <summary>
        /// These constants shape ContentAtTemperature: moisture falls from 0.8 to zero by 700.
        /// Carbon climbs from 250 to a 0.9 peak at 800, then falls to 0.25 by 1400, while
        /// combustion rises to 0.8 over that same 800 to 1400 span.
        /// </summary>
        private const float MaximumMoisture = 0.8f;
        private const float FuelDriedTemperature = 700f;
        private const float SootOnsetTemperature = 250f;
        private const float MaximumCarbonTemperature = 800f;
        private const float MaximumCarbon = 0.9f;
        private const float CleanBurnTemperature = 1400f;
        private const float CleanBurnCarbon = 0.25f;
        private const float MaximumCombustion = 0.8f;
        /// <summary>
        /// Multivent parcels are offset by up to ±0.45 on X and Z.
        /// </summary>
        private const double MultiVentScatter = 0.9;
        /// <summary>
        /// Base release height below the target's Y, before the sideways and upward adjustments.
        /// </summary>
        private const double VentHeightBelowTarget = 0.35;
        /// <summary>
        /// Margin kept above a solid top so the release point sits clear of it.
        /// </summary>
        private const double VentClearanceAboveSolid = 0.125;
        /// <summary>
        /// Per-axis speed for a one-block step; vertical release reuses the same value.
        /// </summary>
        private const double VentHorizontalSpeed = 0.35;
        /// <summary>
        /// How far past the shared face a sideways release sits inside the target.
        /// </summary>
        private const double VentInsetIntoTarget = 0.0625;
        public const double VentVerticalSpeed = VentHorizontalSpeed;

        /// <summary>
        /// Converts the emitter's fuel burn into a smoke mixture. Colder smoke keeps
        /// more water and carbon; hotter smoke keeps less of both and includes incomplete
        /// combustion. This boundary knows fuel and smoke, so it stays outside the
        /// simulation's smoke-agnostic API.
        /// </summary>
        public static float CalculateUnburntContent(float carbonContent, float moistureContent)
        {
            // Worked numbers: carbon 0.2 and moisture 0.3 leave 0.5, giving 0.375 unburnt. When
            // carbon and moisture together exceed 1, the negative result clamps to 0.
            return GameMath.Clamp(
                UnburntShareOfRemainingFuel * (1f - carbonContent - moistureContent),
                0f,
                1f);
        }

        /// <summary>
        /// Worked numbers: at 150, moisture ≈ 0.63, carbon 0 and unburnt ≈ 0.28. At 500, moisture ≈
        /// 0.23, carbon ≈ 0.41 and unburnt ≈ 0.27. From 1400 up, moisture is 0, carbon 0.25 and
        /// combustion 0.8, so unburnt is 0.75 × 0.75 × 0.2 ≈ 0.11.
        /// </summary>
        public static SmokeContent ContentAtTemperature(int smokeTemperature)
        {
            float moistureContent =
                MaximumMoisture * (1f - Progress(smokeTemperature, 0f, FuelDriedTemperature));
            // Two branches meet at 800, where both give 0.9, so carbon has no jump at the peak.
            float carbonContent = smokeTemperature <= MaximumCarbonTemperature
                ? MaximumCarbon * Progress(smokeTemperature, SootOnsetTemperature, MaximumCarbonTemperature)
                : GameMath.Lerp(MaximumCarbon, CleanBurnCarbon, Progress(smokeTemperature, MaximumCarbonTemperature, CleanBurnTemperature));
            // Combustion is zero up to 800 and scales down the unburnt share as it grows.
            float combustionContent =
                MaximumCombustion * Progress(smokeTemperature, MaximumCarbonTemperature, CleanBurnTemperature);
            return new SmokeContent(
                carbonContent,
                moistureContent,
                CalculateUnburntContent(carbonContent, moistureContent) * (1f - combustionContent));
        }

        /// <summary>
        /// Fraction of the way from `from` to `to`, clamped to 0..1. Every call here passes from
        /// &lt; to, so the divisor is never zero.
        /// </summary>
        private static float Progress(float value, float from, float to)
        {
            return GameMath.Clamp((value - from) / (to - from), 0f, 1f);
        }

        /// <summary>
        /// Also true for zero and negative values; AccumulateCappedAtOneParcel returns before that
        /// matters.
        /// </summary>
        public static bool IsSmallEmitter(int baseSmokeProduction)
        {
            return baseSmokeProduction <= SmallEmitterMaximumProduction;
        }

        /// <summary>
        /// One tick's production, rounded up. Ceiling rather than rounding
        /// half-to-even so a half always releases an extra parcel instead of
        /// holding smoke back.
        /// </summary>
        public static int SmokeProduction(int baseSmokeProduction, float smokeMultiplier)
        {
            if (IsSmallEmitter(baseSmokeProduction))
            {
                // Small emitters ignore the multiplier; their tick amount comes from
                // SmallEmitterProduction.
                return baseSmokeProduction;
            }

            // 5 × 1.1 = 5.5 becomes 6, while 4 × 1.0 stays 4.
            return (int)Math.Ceiling(baseSmokeProduction * smokeMultiplier);
        }

        /// <summary>
        /// Production for a small emitter's tick: one parcel worth, except that a flip
        /// that would leave less than a minimum vent holds two instead — the chance to
        /// build up without pausing.
        /// </summary>
        public static int SmallEmitterProduction(int storedSmoke, Func<float> nextRandom)
        {
            // The roll happens only when one more unit would still leave the store below 3, that
            // is from 0 or 1 stored. From 1 stored, a roll under 0.33 adds 2 and reaches the
            // minimum vent in one tick.
            bool catchUp = storedSmoke + 1 < MinimumVentAmount
                && nextRandom() < SmallEmitterCatchUpChance;

            return catchUp ? 2 : 1;
        }

        /// <summary>
        /// Whether a whole minimum vent has built up and the smoke may be released.
        /// The bar scales with production, so a bigger emitter releases a larger burst
        /// rather than vent after vent that stay pinned at the minimum — the
        /// starvation where the controller could not grow the last bits it stored.
        /// </summary>
        public static bool HasEnoughToRelease(int storedSmoke, int smokeProduction)
        {
            // Twice the production, clamped to 3..32. Production 1 gives 2, raised to 3;
            // production 10 gives 20; production 20 gives 40, cut to 32.
            int ventBar = GameMath.Clamp(
                smokeProduction * ReleaseAfterProductionTicks,
                MinimumVentAmount,
                MaximumReleaseBar);

            return storedSmoke >= ventBar;
        }

        /// <summary>
        /// The whole amount of smoke to produce this tick: the production rounded
        /// and capped at one parcel, or zero when it is not a positive number.
        /// </summary>
        public static int WholeSmokeProduction(float smokeProduction)
        {
            // NaN, infinity, zero and negative values all produce nothing.
            if (!float.IsFinite(smokeProduction) || smokeProduction <= 0f)
            {
                return 0;
            }

            // MathF.Round uses banker's rounding, so 2.5 gives 2 and 3.5 gives 4. Values above 64
            // are cut to 64 first.
            return (int)MathF.Round(Math.Min(smokeProduction, ParcelAmountLimit));
        }

        /// <summary>
        /// Adds this tick's production to the emitter's stored smoke, capped at one
        /// parcel. Returns whether enough has built up to release, as judged by
        /// <see cref="HasEnoughToRelease"/>.
        /// </summary>
        public static bool AccumulateCappedAtOneParcel(
            ref int storedSmoke,
            int baseSmokeProduction,
            float smokeMultiplier,
            Func<float> nextRandom)
        {
            // No production means nothing is stored and nothing is released.
            if (baseSmokeProduction <= 0)
            {
                return false;
            }

            // The bar is still judged on this value for small emitters, which is their unscaled
            // base production.
            int smokeProduction = SmokeProduction(baseSmokeProduction, smokeMultiplier);
            int productionThisTick = IsSmallEmitter(baseSmokeProduction)
                ? SmallEmitterProduction(
                    storedSmoke,
                    nextRandom)
                : smokeProduction;

            // Base 10 at multiplier 1 adds 10 per tick against a bar of 20. From empty, the second
            // tick reaches 20 and returns true, and the store never passes 64.
            storedSmoke = Math.Min(storedSmoke + productionThisTick, ParcelAmountLimit);
            return HasEnoughToRelease(storedSmoke, smokeProduction);
        }

        /// <summary>
        /// Whether a multivent should keep building instead of spilling into its shafts.
        /// </summary>
        public static bool MultiVentMayHoldBack(int storedSmoke, int smokeProduction)
        {
            // Six ticks of production, clamped to 12..64. Production 1 gives 6, raised to 12;
            // production 3 gives 18; production 15 gives 90, cut to 64. A store of 64 never holds
            // back.
            int holdBackBar = GameMath.Clamp(
                smokeProduction * MultiVentHoldBackProductionTicks,
                MinimumVentAmount * MultiVentHoldBackMinimumVents,
                ParcelAmountLimit);

            return storedSmoke < holdBackBar;
        }

        /// <summary>
        /// Extinguishes an emitter that produces smoke but has nowhere to send it.
        /// The backlog budget is the ticks of production equal to what a single-vent
        /// emitter may store before blocking. A multivent's scatter shafts are all at
        /// the same spot, so each needing nearly the same mixture, they absorb more
        /// parcels at once than one vent does — which is why it gets a longer budget.
        /// The floor keeps a tiny emitter's priming window from looking like stopped output.
        /// </summary>
        public static bool ShouldExtinguish(int storedSmoke, int smokeProduction, bool isMultiVent)
        {
            int backlogTicks = isMultiVent ? MultiVentBacklogTicks : SingleVentBacklogTicks;
            // Worked numbers for a single vent: production 2 gives max(18, 12) = 18 and production
            // 5 gives max(18, 30) = 30. The store must exceed that bar, not just reach it.
            int extinguishBar = Math.Max(
                MinimumVentAmount * backlogTicks,
                smokeProduction * backlogTicks);

            return storedSmoke > extinguishBar;
        }

        /// <summary>
        /// Vents into one of a multivent's target cells, scattering the released
        /// parcels and sending at least a minimum vent per parcel.
        /// <paramref name="releasableSmoke"/> conserves particle amount: every unit
        /// given is either transferred into an existing parcel or released into a new
        /// one, never both.
        /// </summary>
        public static bool TryMultiVentSmoke(
            IBlockAccessor blockAccessor,
            SmokeController controller,
            Random random,
            BlockPos sourcePosition,
            double solidTopBelowTarget,
            Vec3d emitFrom,
            BlockPos targetPosition,
            int temperature,
            int eachVentAmount,
            SmokeContent content,
            ref int releasableSmoke)
        {
            // Each vent sends at least the minimum amount, even when the caller asks for less.
            return TryVent(
                blockAccessor,
                controller,
                random,
                sourcePosition,
                solidTopBelowTarget,
                emitFrom,
                targetPosition,
                temperature,
                Math.Max(eachVentAmount, MinimumVentAmount),
                content,
                isMultiVent: true,
                ref releasableSmoke);
        }

        /// <summary>
        /// Vents into a target parcel only when the cell exists in a loaded chunk and
        /// can absorb the configured amount. Preserve <paramref name="releasableSmoke"/>
        /// on failure so the caller can retry another column or out-vent elsewhere.
        /// Full columns are skipped before allocation work because they are common near
        /// hot clusters.
        /// </summary>
        public static bool TryVentSmoke(
            IBlockAccessor blockAccessor,
            SmokeController controller,
            Random random,
            BlockPos sourcePosition,
            double solidTopBelowTarget,
            Vec3d emitFrom,
            BlockPos targetPosition,
            int temperature,
            SmokeContent content,
            ref int releasableSmoke)
        {
            // A single vent may send up to a full parcel at once.
            return TryVent(
                blockAccessor,
                controller,
                random,
                sourcePosition,
                solidTopBelowTarget,
                emitFrom,
                targetPosition,
                temperature,
                ParcelAmountLimit,
                content,
                isMultiVent: false,
                ref releasableSmoke);
        }

        /// <summary>
        /// The position the gas pump behind a chimney would output into, for smoke
        /// venting at <paramref name="targetPosition"/>. Walks
        /// up the block column: the pump raises its own output by moving the smoke a
        /// block higher, so the venting block must be smoke permeable — a solid top or
        /// an unloaded chunk means nothing vents. Returns null when there is no pump.
        /// </summary>
        public static BlockPos ChimneyOutputPosition(
            IBlockAccessor blockAccessor,
            BlockPos targetPosition,
            int maxChimneyHeight)
        {
            // A missing target or an unloaded starting chunk means there is no chimney output.
            if (targetPosition == null || blockAccessor.GetChunkAtBlockPos(targetPosition) == null)
            {
                return null;
            }

            var inspectedPosition = targetPosition.Copy();
            // The walk starts at the target block itself (height 0) and checks at most
            // maxChimneyHeight blocks.
            for (int height = 0; height < maxChimneyHeight; height++)
            {
                inspectedPosition.Y = targetPosition.Y + height;
                // An unloaded block partway up ends the search with no output.
                if (blockAccessor.GetChunkAtBlockPos(inspectedPosition) == null)
                {
                    return null;
                }

                Block inspectedBlock = blockAccessor.GetBlock(inspectedPosition);
                var pump = inspectedBlock.GetBEBehavior<BlockEntityBehaviorRealGasPump>(inspectedPosition);
                // The first pump found decides the output; blocks above it are not inspected.
                if (pump != null)
                {
                    return pump.NextOutputLocation();
                }

                // A fully solid block caps the chimney, so smoke below it has no pump output.
                if (inspectedBlock.SideSolid.All)
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// The half of the target block on the emitter's side, used as the region
        /// in which smoke already at the vent is measured.
        /// </summary>
        public static SmokeQueryBox EmitterSideHalf(
            BlockPos sourcePosition,
            BlockPos targetPosition)
        {
            // Each component is -1, 0 or 1. For a source one block west of the target, X is -1, so
            // the box spans [x, x+0.5) while Y and Z keep the whole block.
            int towardSourceX = GasUtils.FacingTowardSource(sourcePosition, targetPosition).Normali.X;
            int towardSourceY = GasUtils.FacingTowardSource(sourcePosition, targetPosition).Normali.Y;
            int towardSourceZ = GasUtils.FacingTowardSource(sourcePosition, targetPosition).Normali.Z;

            return new SmokeQueryBox(
                HalfStart(targetPosition.X, towardSourceX),
                HalfStart(targetPosition.Y, towardSourceY),
                HalfStart(targetPosition.Z, towardSourceZ),
                HalfEnd(targetPosition.X, towardSourceX),
                HalfEnd(targetPosition.Y, towardSourceY),
                HalfEnd(targetPosition.Z, towardSourceZ));
        }

        private static double HalfStart(int blockCoordinate, int towardSource)
        {
            // Start moves to the block's middle only when the source lies on the positive side.
            return blockCoordinate + (towardSource > 0 ? 0.5f : 0f);
        }

        private static double HalfEnd(int blockCoordinate, int towardSource)
        {
            // End stops at the middle only when the source lies on the negative side; otherwise
            // the box reaches the block's far face.
            return blockCoordinate + (towardSource < 0 ? 0.5f : 1f);
        }

        private static bool TryVent(
            IBlockAccessor blockAccessor,
            SmokeController controller,
            Random random,
            BlockPos sourcePosition,
            double solidTopBelowTarget,
            Vec3d emitFrom,
            BlockPos targetPosition,
            int temperature,
            int eachVentAmount,
            SmokeContent content,
            bool isMultiVent,
            ref int releasableSmoke)
        {
            // Too little left to vent counts as done; the amount is left unchanged.
            if (releasableSmoke < MinimumVentAmount)
            {
                return true;
            }

            // Rejected targets return false with releasableSmoke unchanged, so the caller can try
            // another cell.
            if (targetPosition == null
                || blockAccessor.GetChunkAtBlockPos(targetPosition) == null
                || !GasUtils.IsAdjacentSidePorous(blockAccessor, sourcePosition, targetPosition))
            {
                return false;
            }

            // Existing smoke is measured only in the half of the target nearest the source.
            SmokeQueryBox ventRegion = EmitterSideHalf(sourcePosition, targetPosition);
            VentPosition(
                sourcePosition,
                targetPosition,
                solidTopBelowTarget,
                emitFrom,
                out double ventX,
                out double ventY,
                out double ventZ);
            VentVelocity(sourcePosition, targetPosition, out double velocityX, out double velocityY, out double velocityZ);

            return Release(
                controller,
                random,
                ventRegion,
                new FastVec3d(ventX, ventY, ventZ),
                new FastVec3d(velocityX, velocityY, velocityZ),
                temperature,
                eachVentAmount,
                content,
                isMultiVent,
                ref releasableSmoke);
        }

        /// <summary>
        /// Vents a point that is not a block centre — a chimney's own top — through
        /// the world queries the simulation provides. The
        /// source block is attached, so it is normally never a queryable target:
        /// without this, under pressure each parcel scatters 0.45 in every direction
        /// and often lands in the chimney, overflowing it sideways. The query region
        /// is a small cylinder so its containing block is the point's own cell.
        /// Returning false leaves the caller's transfer budget untouched, so the
        /// caller may try its other vents afterwards.
        /// </summary>
        public static bool TryVentAtPoint(
            IBlockAccessor blockAccessor,
            SmokeController controller,
            Random random,
            Vec3d point,
            FastVec3d velocity,
            int temperature,
            SmokeContent content,
            ref int releasableSmoke)
        {
            // Too little left to vent counts as done; the amount is left unchanged.
            if (releasableSmoke < MinimumVentAmount)
            {
                return true;
            }

            // The block the point lies in is already full of smoke — the chimney body
            // itself. AABB queries do not widen the parcel geometry, so nothing in
            // front of the point would ever match and every parcel would be displaced
            // sideways instead. Against the point, more matter is more
            // matter, whatever it is made of.
            BlockPos pointBlock = ScratchPointBlock.Set(point);
            // An unloaded or fully solid cell at the point refuses the vent and leaves the amount
            // unchanged.
            if (blockAccessor.GetChunkAtBlockPos(pointBlock) == null
                || blockAccessor.GetBlock(pointBlock).SideSolid.All)
            {
                return false;
            }

            return Release(
                controller,
                random,
                new SmokeQueryCylinder(
                    point,
                    NearbyParcelRange,
                    NearbyParcelRange),
                new FastVec3d(point.X, point.Y, point.Z),
                velocity,
                temperature,
                ParcelAmountLimit,
                content,
                isMultiVent: false,
                ref releasableSmoke);
        }

        /// <summary>
        /// Vents a chimney's own smoke from a point that moves while the chimney does,
        /// taking the column's motion as the release velocity so the parcel rides the
        /// model instead of being torn away from it.
        /// </summary>
        public static bool TryVentFromMovingSource(
            IBlockAccessor blockAccessor,
            SmokeController controller,
            Random random,
            Vec3d modelTop,
            Vec3d sourceMotion,
            int temperature,
            ref int releasableSmoke)
        {
            // The model's own top collides with the model the parcel is rendered on,
            // so the parcel sinks to the model and reads as smoke inside it.
            modelTop.Y += VentClearanceAboveSolid;
            // The mixture is derived from the temperature, so a caller of this overload passes no
            // content.
            return TryVentAtPoint(
                blockAccessor,
                controller,
                random,
                modelTop,
                CarriedSmokePlacement.ReleaseVelocity(sourceMotion.X, sourceMotion.Y, sourceMotion.Z),
                temperature,
                ContentAtTemperature(temperature),
                ref releasableSmoke);
        }

        private static bool Release<TRegion>(
            SmokeController controller,
            Random random,
            in TRegion ventRegion,
            FastVec3d ventPosition,
            FastVec3d velocity,
            int temperature,
            int eachVentAmount,
            SmokeContent content,
            bool isMultiVent,
            ref int releasableSmoke)
            where TRegion : struct, ISmokeQueryRegion
        {
            // With no capacity at all the stored smoke is thrown away and the vent reports done,
            // so the emitter does not back up.
            if (controller.CapacityLimit == 0)
            {
                releasableSmoke = 0;
                return true;
            }

            // A crowded vent region refuses the vent before any transfer or parcel is made.
            int existingSmoke = controller.GetSmokeAmount(ventRegion);
            if (existingSmoke > MaximumExistingSmokeAtVent)
            {
                return false;
            }

            // An empty region is passed as null rather than zero.
            int? venterExistingSmoke = existingSmoke > 0 ? existingSmoke : (int?)null;
            SmokeEmissionPlan emissionPlan = SmokeEmissionPlan.Calculate(
                releasableSmoke,
                venterExistingSmoke,
                isMultiVent,
                eachVentAmount,
                controller.CapacityLimit);

            int transferredSmoke = 0;
            // A failed transfer returns before any parcel is created, so releasableSmoke is still
            // untouched.
            if (emissionPlan.TransferAmount > 0)
            {
                if (!controller.TryTransferIntoNearestParcel(
                        ventRegion,
                        emissionPlan.TransferAmount,
                        temperature,
                        content,
                        out int movedSmoke,
                        out _))
                {
                    return false;
                }

                // transferredSmoke totals both the amount merged into an existing parcel and the
                // amount placed in new ones.
                transferredSmoke += movedSmoke;
            }

            for (int parcelIndex = 0; parcelIndex < emissionPlan.CreatedParcelCount; parcelIndex++)
            {
                int createdSmoke = emissionPlan.GetCreatedAmount(parcelIndex);
                var releasePosition = ventPosition;
                if (isMultiVent)
                {
                    // Random offsets in ±0.45 on X and Z spread multivent parcels apart; Y is left
                    // unchanged.
                    releasePosition.X += (random.NextDouble() - 0.5) * MultiVentScatter;
                    releasePosition.Z += (random.NextDouble() - 0.5) * MultiVentScatter;
                }

                if (!controller.TryEmitParcel(
                        SmokeParcelOperations.Create(
                            releasePosition,
                            velocity,
                            createdSmoke,
                            temperature,
                            content,
                            (float)releasePosition.Y,
                            (int)releasePosition.Y),
                        out _))
                {
                    // Emission stops at the first refused parcel, but parcels already placed are
                    // still deducted below.
                    break;
                }

                transferredSmoke += createdSmoke;
            }

            releasableSmoke -= transferredSmoke;
            // Releasable 20 with 5 transferred and 10 in new parcels leaves 5, which returns false
            // so the caller may try another vent. A remainder of 2 returns true.
            return releasableSmoke < MinimumVentAmount;
        }

        public static double SolidTop(IBlockAccessor blockAccessor, BlockPos position)
        {
            Block block = blockAccessor.GetBlock(position);
            // Combines the block's collision, selection and particle boxes at this position into
            // one top height.
            return SolidTop(
                block.GetCollisionBoxes(blockAccessor, position),
                block.GetSelectionBoxes(blockAccessor, position),
                block.GetParticleCollisionBoxes(blockAccessor, position));
        }

        /// <summary>
        /// Prefer collision boxes because the release point must clear what can stop
        /// gas. Use particle and selection boxes only when collision has no upper edge,
        /// as gas can ride partial blocks such as bars, chains, and light hooks.
        /// </summary>
        public static double SolidTop(
            Cuboidf[] collisionBoxes,
            Cuboidf[] selectionBoxes,
            Cuboidf[] particleBoxes)
        {
            // Selection boxes stand in only when there are no collision boxes; particle boxes
            // always count, and the higher top wins.
            return Math.Max(
                SolidTop(collisionBoxes == null || collisionBoxes.Length == 0
                    ? selectionBoxes
                    : collisionBoxes),
                SolidTop(particleBoxes));
        }

        public static double SolidTop(Cuboidf[] collisionBoxes)
        {
            // No boxes, or only null entries, give a top of 0, meaning an open cell.
            double solidTop = 0;
            if (collisionBoxes == null)
            {
                return solidTop;
            }

            foreach (Cuboidf collisionBox in collisionBoxes)
            {
                if (collisionBox != null)
                {
                    solidTop = Math.Max(solidTop, collisionBox.Y2);
                }
            }

            // Capped at 1, so a box rising above its block counts as a full-height top; a half
            // slab gives 0.5.
            return Math.Min(solidTop, 1);
        }

        /// <summary>
        /// The release point between source and target. Sideways vents sit just inside
        /// the target at the source's height; downward vents sit below the target's top.
        /// Upward vents are raised to clear the solid top beneath the target, and use
        /// <paramref name="emitFrom"/> instead when the emitter has one.
        /// </summary>
        public static void VentPosition(
            BlockPos sourcePosition,
            BlockPos targetPosition,
            double solidTopBelowTarget,
            Vec3d emitFrom,
            out double x,
            out double y,
            out double z)
        {
            // Centre of the shared face on X and Z: source X 10 and target X 11 give 11.0, while
            // the same column gives 10.5.
            x = CenterBetween(sourcePosition.X, targetPosition.X);
            y = targetPosition.Y - VentHeightBelowTarget;
            z = CenterBetween(sourcePosition.Z, targetPosition.Z);

            // Sideways vents from source (10,5,7) to target (11,5,7) release at (11.0625, 5.65,
            // 7.5).
            if (targetPosition.Y == sourcePosition.Y)
            {
                x += (targetPosition.X - sourcePosition.X) * VentInsetIntoTarget;
                y += 1.0;
                z += (targetPosition.Z - sourcePosition.Z) * VentInsetIntoTarget;
                return;
            }

            // Downward vents keep the face centre and the base height.
            if (targetPosition.Y < sourcePosition.Y)
            {
                return;
            }

            // A non-finite top skips the raise. Target Y 6 with a full block top below gives
            // max(5.65, 6.125) = 6.125.
            if (double.IsFinite(solidTopBelowTarget))
            {
                y = Math.Max(
                    y,
                    targetPosition.Y - 1 + solidTopBelowTarget + VentClearanceAboveSolid);
            }

            // emitFrom is used for the upward position after all safety checks since it can be
            // significantly lower than standard gas emission.
            if (emitFrom == null)
            {
                return;
            }

            // An emit point replaces all three coordinates, measured from the source block's
            // corner, even when it lies below the raised height.
            x = sourcePosition.X + emitFrom.X;
            y = sourcePosition.Y + emitFrom.Y;
            z = sourcePosition.Z + emitFrom.Z;
        }

        /// <summary>
        /// The release velocity, pointing from the source block towards the target.
        /// </summary>
        public static void VentVelocity(
            BlockPos sourcePosition,
            BlockPos targetPosition,
            out double x,
            out double y,
            out double z)
        {
            // One block of offset per axis becomes 0.35 speed on that axis, so a block above gives
            // (0, 0.35, 0).
            x = (targetPosition.X - sourcePosition.X) * VentHorizontalSpeed;
            y = (targetPosition.Y - sourcePosition.Y) * VentVerticalSpeed;
            z = (targetPosition.Z - sourcePosition.Z) * VentHorizontalSpeed;
        }

        private static double CenterBetween(int sourceBlock, int targetBlock)
        {
            // Worked numbers: blocks 10 and 11 give 11.0, the shared face; equal blocks give the
            // centre, 10.5.
            return (sourceBlock + targetBlock) / 2.0 + 0.5;
        }

        /// <summary>
        /// One static BlockPos that TryVentAtPoint overwrites on every call to find the block
        /// holding the point; it carries nothing between calls.
        /// </summary>
        private static readonly BlockPos ScratchPointBlock = new BlockPos(0);
    }
}
