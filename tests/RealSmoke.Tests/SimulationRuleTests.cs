/*
 * The rules the simulation's steps rest on, called directly where they are pure: dissipation,
 * spread, merge and transfer, stagnation and pins, wind shelter, passage columns and the voxel
 * regions of a block's shape.
 */
using RealSmoke.Smoke;
using RealSmoke.Smoke.Simulation;
using Vintagestory.API.MathTools;
using Xunit;
using static RealSmoke.Smoke.Simulation.SmokeCellFaces;

namespace RealSmoke.Tests;

public class SimulationRuleTests
{
    static SmokeParcelDissipationDecision Dissipate(float amount, float seconds, int count, int rain, bool interacted, float rate, double random)
        => SmokeParcelDissipation.Decide(amount, seconds, count, 5000, rain, interacted, rate, () => random);

    [Fact]
    public void DissipationRemovesSmallParcelsThinsByChanceUnderOpenSkyAndAlwaysWhenCrowded()
    {
        Assert.True(Dissipate(2.5f, 0, 0, 5, false, 1, 0).ShouldDeactivate);
        Assert.True(Dissipate(float.NaN, 0, 0, 5, false, 1, 0).ShouldDeactivate);
        // Below 80 % of the cap: 1.1 × 0.5 × 0.4 = 0.22 is kept under shelter, 1.85 × 0.5 × 0.4 = 0.37 thins in the open.
        Assert.Equal(0, Dissipate(30, 0.4f, 10, 5, false, 1, 0.5).AmountToRemove);
        var open = Dissipate(30, 0.4f, 10, 0, false, 1, 0.5);
        Assert.Equal((false, 2, true), (open.ShouldDeactivate, open.AmountToRemove, open.ResetDissipationTimer));
        // A rate of 0 or NaN disables thinning; a recent interaction keeps everything 70 % of the time.
        Assert.Equal(0, Dissipate(30, 100, 10, 0, false, 0, 1).AmountToRemove);
        Assert.Equal(0, Dissipate(30, 100, 10, 0, false, float.NaN, 1).AmountToRemove);
        Assert.Equal(0, Dissipate(30, 100, 10, 0, true, 1, 0.69).AmountToRemove);
        // From 80 % of the cap on, amount goes whatever the chance, more as the population grows.
        Assert.Equal(3, Dissipate(30, 0, 4000, 5, false, 0, 0).AmountToRemove);
        Assert.Equal(4, Dissipate(30, 0, 6000, 5, false, 0, 0).AmountToRemove);
    }

    [Fact]
    public void SpreadSplitsAThirdOffSemiporousOrSettledOutdoorParcelsAboveNine()
    {
        Assert.True(SmokeParcelSpread.TryGetSplitAmount(64, 1, true, false, 1, out int split));
        Assert.Equal(21, split);
        Assert.False(SmokeParcelSpread.TryGetSplitAmount(64, 2.9f, false, true, 1, out _));
        Assert.True(SmokeParcelSpread.TryGetSplitAmount(30.7f, 3, false, true, 1, out split));
        Assert.Equal(10, split);
        // Indoors, nine or less, or a low chance (0.5 × 3 × 20 / 64 ≈ 0.47): no split.
        Assert.False(SmokeParcelSpread.TryGetSplitAmount(64, 100, false, false, 1, out _));
        Assert.False(SmokeParcelSpread.TryGetSplitAmount(9, 100, true, true, 1, out _));
        Assert.False(SmokeParcelSpread.TryGetSplitAmount(20, 3, false, true, 0.5, out _));
    }

    static SmokeParcelState Parcel(float amount, double x = 0, bool outside = false, bool semiporous = false, float settled = 3)
        => new(new FastVec3d(x, 64, 0)) { Amount = amount, IsOutside = outside, IsSemiporous = semiporous, TimeSinceSpread = settled };

    [Fact]
    public void SettledIndoorParcelsMergeUnderHalfTheCapOrWhenBothAreTrapped()
    {
        bool Merge(SmokeParcelState a, SmokeParcelState b, bool trapped = false, bool obstructed = false)
            => SmokeParcelInteraction.ShouldMerge(a, b, 64, (_, _) => obstructed, _ => trapped);
        Assert.True(Merge(Parcel(20), Parcel(31)));
        Assert.False(Merge(Parcel(20), Parcel(20), obstructed: true));
        Assert.False(Merge(Parcel(20), Parcel(20, outside: true)));
        Assert.False(Merge(Parcel(20), Parcel(20, semiporous: true)));
        Assert.False(Merge(Parcel(20), Parcel(20, settled: 2.9f)));
        Assert.False(Merge(Parcel(40), Parcel(20)));
        Assert.True(Merge(Parcel(40), Parcel(20), trapped: true));
        Assert.False(Merge(Parcel(40), Parcel(30), trapped: true));
        // Trapped: stagnant, or buoyant with no way out; neutral smoke is never trapped by geometry.
        Assert.True(SmokeParcelInteraction.IsTrapped(0, 2, true));
        Assert.True(SmokeParcelInteraction.IsTrapped(-1, -1, false));
        Assert.False(SmokeParcelInteraction.IsTrapped(0, -1, false));
        Assert.False(SmokeParcelInteraction.IsTrapped(1, 4, false));
    }

    [Fact]
    public void MergingWeighsByAmountAddsEnergyAndTransferAddsWholeUnitsUpTo64()
    {
        var target = Parcel(30, x: 10) with { Energy = 900, CarbonContent = 1, SourceBlockHeight = 5, HighestBlockHeightReached = 6, WindShelteredSteps = 2 };
        var incoming = Parcel(10, x: 14) with { Energy = 100, SourceBlockHeight = 3, HighestBlockHeightReached = 9, WindShelteredSteps = 12 };
        Assert.True(SmokeParcelOperations.TryMerge(target, incoming, out var merged));
        Assert.Equal((11.0, 40f, 1000f, 0.75f), (merged.Position.X, merged.Amount, merged.Energy, merged.CarbonContent));
        Assert.Equal((3f, 9, (byte)12), (merged.SourceBlockHeight, merged.HighestBlockHeightReached, merged.WindShelteredSteps));
        Assert.False(SmokeParcelOperations.TryMerge(target, Parcel(35), out merged));
        Assert.Equal(target.Amount, merged.Amount);

        var result = SmokeParcelOperations.TransferInto(Parcel(50.7f) with { Energy = 0 }, 20, 20, new SmokeContent(1, 0, 0));
        // The target keeps its 0.7; 13 whole units fit beside it.
        Assert.Equal((63.7f, 13, 7), (result.State.Amount, result.TransferredAmount, result.RemainingAmount));
        Assert.Equal(13 / 63f, result.State.CarbonContent, 5);
        Assert.Equal(SmokeThermodynamics.Energy(20, 13), result.State.Energy);
    }

    [Fact]
    public void StagnationCountsFiveSecondsAtAnAnchorAndPinsHoldForOneSecondWithinAQuarterBlock()
    {
        Assert.False(SmokeParcelStagnation.IsStagnant(SmokeParcelStagnation.Unanchored, 1000, 0.1f));
        Assert.False(SmokeParcelStagnation.IsStagnant(100, 149, 0.1f));
        Assert.True(SmokeParcelStagnation.IsStagnant(100, 150, 0.1f));
        Assert.False(SmokeParcelStagnation.IsStagnant(100, 99, 0.1f));
        Assert.False(SmokeParcelStagnation.HasLeftAnchor(0.6, 0.8, 0));
        Assert.True(SmokeParcelStagnation.HasLeftAnchor(0.6, 0.81, 0));
        Assert.True(SmokeParcelStagnation.HasLeftAnchor(double.NaN, 0, 0));

        Assert.Equal((short)2688, SmokeParcelStagnation.PinCoordinate(10.5));
        Assert.Equal((short)-14336, SmokeParcelStagnation.PinCoordinate(200));
        short pin = SmokeParcelStagnation.PinCoordinate(10.5);
        Assert.False(SmokeParcelStagnation.HasLeftPin(pin, pin, pin, 10.75, 10.5, 10.5));
        Assert.True(SmokeParcelStagnation.HasLeftPin(pin, pin, pin, 10.76, 10.5, 10.5));
        // Pins either side of the short wrap are still neighbours.
        Assert.False(SmokeParcelStagnation.HasLeftPin(short.MaxValue, 0, 0, 128.0, 0, 0));
        Assert.False(SmokeParcelStagnation.IsPinned(9, 0.1f));
        Assert.True(SmokeParcelStagnation.IsPinned(10, 0.1f));
        Assert.Equal(byte.MaxValue, SmokeParcelStagnation.CountPinnedStep(byte.MaxValue));
    }

    [Fact]
    public void WindShelterComesAfterASecondPinnedAndStoppedAndAnyFreeStepEndsIt()
    {
        byte steps = 0;
        for (int step = 0; step < 10; step++)
        {
            Assert.False(SmokeWindShelter.IsSheltered(steps));
            steps = SmokeWindShelter.NextShelteredSteps(steps, 10, true, 0.1f);
        }
        Assert.True(SmokeWindShelter.IsSheltered(steps));
        Assert.Equal(0, SmokeWindShelter.NextShelteredSteps(steps, 10, false, 0.1f));
        Assert.Equal(0, SmokeWindShelter.NextShelteredSteps(steps, 9, true, 0.1f));
        Assert.Equal(byte.MaxValue, SmokeWindShelter.NextShelteredSteps(byte.MaxValue, 10, true, 0.1f));
    }

    [Fact]
    public void PassageColumnsSteerABlockedSampleToTheNearestColumnClearOfTheObstruction()
    {
        // Boxes of the block above reaching down to the shared face, over x 0..0.5 or x 0..0.75.
        Cuboidf[] Above(float x2) => [new Cuboidf(0, 1, 0, x2, 1.5f, 1)];
        var half = SmokePassageColumns.Build(PositiveY, Above(0.5f), AllFaces);
        Assert.True(half.TryFindDetour(0.25, 0.5, 0.5, out double x, out double y, out double z));
        // Three columns clear of the blocked ones: voxel 10 across x, the sample's own voxel 8 across z.
        Assert.Equal((10.5 / 16, 0.5, 8.5 / 16), (x, y, z));
        Assert.False(half.TryFindDetour(0.8, 0.5, 0.5, out _, out _, out _));
        // A narrow gap against a closed east side lowers the margin to the gap's own width.
        Assert.True(SmokePassageColumns.Build(PositiveY, Above(0.75f), AllFaces).TryFindDetour(0.25, 0.5, 0.5, out x, out _, out _));
        Assert.Equal(14.5 / 16, x);
        Assert.True(SmokePassageColumns.Build(PositiveY, Above(0.75f), AllFaces & ~SealedBit(PositiveX)).TryFindDetour(0.25, 0.5, 0.5, out x, out _, out _));
        Assert.Equal(13.5 / 16, x);
        // Nothing covered, or everything covered: no detour.
        Assert.Same(SmokePassageColumns.AllClear, SmokePassageColumns.Build(PositiveY, [new Cuboidf(0, -1, 0, 1, 0, 1)], AllFaces));
        Assert.False(SmokePassageColumns.Build(PositiveY, Above(1), AllFaces).TryFindDetour(0.25, 0.5, 0.5, out _, out _, out _));
    }

    [Fact]
    public void VoxelRegionsSplitAShapeIntoTheOpenPartsItsFacesReach()
    {
        Assert.Null(SmokeVoxelRegions.Of([new Cuboidf(0, 0, 0, 1, 1, 1)]));
        Assert.Null(SmokeVoxelRegions.Of([]));

        var slab = SmokeVoxelRegions.Of([new Cuboidf(0, 0, 0, 1, 0.5f, 1)])!;
        Assert.Equal((0, 1, 1), (slab.OnFace(NegativeY), slab.OnFace(PositiveY), slab.OnFace(NegativeX)));
        Assert.Equal(0, slab.At(0.5, 0.75, 0.5));
        Assert.Equal(0, slab.At(0.5, 0.25, 0.5));

        // A wall down the middle along z parts a west and an east region; both reach the north face.
        var wall = SmokeVoxelRegions.Of([new Cuboidf(0.4375f, 0, 0, 0.5625f, 1, 1)])!;
        int west = wall.At(0.2, 0.5, 0.5), east = wall.At(0.8, 0.5, 0.5);
        Assert.NotEqual(west, east);
        Assert.Equal((1 << west, 1 << east, (1 << west) | (1 << east)), (wall.OnFace(NegativeX), wall.OnFace(PositiveX), wall.OnFace(NegativeZ)));
        // A point inside the wall falls back to the nearest face with a region.
        Assert.Equal(west, wall.At(0.45, 0.5, 0.01));

        // Eight walls across x and one across z cut 16 pockets; ids past the eighth fold into 7.
        var comb = SmokeVoxelRegions.Of(Enumerable.Range(0, 8).Select(i => new Cuboidf((2 * i + 1) / 16f, 0, 0, (2 * i + 2) / 16f, 1, 1))
            .Append(new Cuboidf(0, 0, 0.4375f, 1, 1, 0.5625f)).ToArray())!;
        Assert.Equal(0xFF, comb.OnFace(PositiveY));
        Assert.All(Enumerable.Range(0, 8), i => Assert.InRange(comb.At((2 * i + 0.5) / 16, 0.5, 0.9), 0, 7));
    }
}
