using System;
using System.Collections.Generic;

using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RealSmoke.Smoke.Simulation
{
    public readonly struct SmokeEnvironmentSample
    {
        internal const int WindExposureDistance = 10;
        private const int OutsideDistance = 2;

        public SmokeEnvironmentSample(
            float temperature,
            double windSpeedX,
            double windSpeedZ,
            bool isOutside,
            int rainfallDistance = 0,
            bool isInLoadedChunk = true)
        {
            // A non-finite temperature is recorded as absent, not as zero, so consumers can tell
            // "no reading" from 0 degrees.
            HasTemperature = float.IsFinite(temperature);
            Temperature = HasTemperature ? temperature : 0;
            WindSpeedX = double.IsFinite(windSpeedX) ? windSpeedX : 0;
            WindSpeedZ = double.IsFinite(windSpeedZ) ? windSpeedZ : 0;
            IsOutside = isOutside;
            RainfallDistance = rainfallDistance;
            IsInLoadedChunk = isInLoadedChunk;
        }

        public bool HasTemperature { get; }

        // Whether the sample's query position lay in a chunk the world has
        // loaded. Chunks stream asynchronously, so the first bake that
        // reaches a position need not see its real environment.
        public bool IsInLoadedChunk { get; }

        public float Temperature { get; }

        // Wind velocity components on the X/Z plane. Zero when the position
        // is not exposed to the wind.
        public double WindSpeedX { get; }
        public double WindSpeedZ { get; }

        // Derived from the distance to open rainfall.
        public bool IsOutside { get; }

        public int RainfallDistance { get; }

        // Gates the wind on the rainfall distance, so a sheltered site reads
        // no wind, and derives whether the site is outside from the same
        // distance.
        public static SmokeEnvironmentSample FromWorldReadings(
            float climateTemperature,
            int distanceToRainfall,
            int dissipationRainfallDistance,
            double windSpeedX,
            double windSpeedZ)
        {
            // Exposure and outside share one distance with different thresholds, so every outside
            // site (distance below 2) is also wind-exposed (below 10).
            bool windExposed = distanceToRainfall < WindExposureDistance;
            return new SmokeEnvironmentSample(
                climateTemperature,
                windExposed ? windSpeedX : 0,
                windSpeedZ: windExposed ? windSpeedZ : 0,
                isOutside: distanceToRainfall < OutsideDistance,
                dissipationRainfallDistance,
                isInLoadedChunk: true);
        }

        // A position whose chunk is not loaded yet: no temperature, no wind,
        // and marked as lying outside a loaded chunk.
        public static readonly SmokeEnvironmentSample Unloaded = new SmokeEnvironmentSample(
            float.NaN, 0, 0, isOutside: false, 0, isInLoadedChunk: false);
    }

    // One environment read per lifetime per block.
    //
    // Temperature and wind are sampled once per climate grid cell, at the
    // cell's centre, and reused for every block in that cell. Rainfall and
    // shelter distances are searched per block.
    public sealed class EnvironmentSampler
    {
        private const int RainfallSearchHorizontalDistance = 6;
        private const int RainfallSearchVerticalDistance = 1;
        private const int DissipationRainfallSearchHorizontalDistance = 2;
        private const int DissipationRainfallSearchVerticalDistance = 1;

        private const int ClimateLifetimeMilliseconds = 3000;
        private const int ClimateLifetimeSteps = 30;

        private readonly IBlockAccessor blockAccessor;
        private readonly SmokeChunkReads chunkReads;
        private readonly BlockPos blockPositionScratch = new BlockPos(0);
        private readonly BlockPos rainfallProbeScratch = new BlockPos(0);
        private readonly Vec3d windProbeScratch = new Vec3d();

        // Both rainfall distances walk the same search over one
        // face-passability predicate, so they agree on what counts as a wall.
        private readonly RainfallSearch rainfallSearch;

        private readonly SmokeEnvironmentCache cache;
        private readonly ResampledBlockCache<float> temperatures;
        private readonly ResampledBlockCache<(double X, double Z)> windSpeeds;

        public EnvironmentSampler(IBlockAccessor blockAccessor, SmokeChunkReads chunkReads)
        {
            this.blockAccessor = blockAccessor ?? throw new ArgumentNullException(nameof(blockAccessor));
            this.chunkReads = chunkReads ?? throw new ArgumentNullException(nameof(chunkReads));
            // The three caches use distinct phase offsets. Ticked together, they sweep different
            // cohorts on the same step rather than bunching work.
            cache = new SmokeEnvironmentCache(SampleBlock, phaseOffset: SmokeCachePhases.Environment);
            temperatures = new ResampledBlockCache<float>(
                SampleTemperatureCell,
                ClimateLifetimeSteps,
                phaseOffset: SmokeCachePhases.Temperature);
            windSpeeds = new ResampledBlockCache<(double X, double Z)>(
                SampleWindCell,
                ClimateLifetimeSteps,
                phaseOffset: SmokeCachePhases.Wind);
            rainfallSearch = new RainfallSearch(
                IsRainfallPassable,
                blockAccessor.GetRainMapHeightAt);
        }

        public void AddUpkeepPasses(List<Action> passes)
        {
            // The order of passes is the order of sweeps within a step.
            passes.Add(temperatures.BeginStep);
            passes.Add(windSpeeds.BeginStep);
            passes.Add(cache.BeginStep);
        }

        public SmokeEnvironmentSample Sample(double x, double y, double z)
        {
            return cache.Sample(x, y, z);
        }

        private SmokeEnvironmentSample SampleBlock(int x, int y, int z)
        {
            // An unloaded chunk returns the Unloaded sample, which is cached like any other, so it
            // is replaced only after its lifetime expires.
            if (chunkReads.PrepareChunkAt(x, y, z) is null)
                return SmokeEnvironmentSample.Unloaded;

            (int X, int Y, int Z) cell = ClimateSampleGrid.CellOf(x, y, z);
            float temperature = temperatures.Sample(cell.X, cell.Y, cell.Z);
            int distanceToRainfall = rainfallSearch.DistanceToRainfall(
                x,
                y,
                z,
                RainfallSearchHorizontalDistance,
                RainfallSearchVerticalDistance);
            // The narrower search (2 horizontal, 1 vertical) feeds dissipation; the wider one (6,
            // 1) feeds exposure and outside.
            int dissipationDistanceToRainfall = rainfallSearch.DistanceToRainfall(
                x,
                y,
                z,
                DissipationRainfallSearchHorizontalDistance,
                DissipationRainfallSearchVerticalDistance);

            // Wind is only read where it can be felt; elsewhere it would be
            // zeroed by the exposure gate regardless.
            double windSpeedX = 0;
            double windSpeedZ = 0;

            if (distanceToRainfall < SmokeEnvironmentSample.WindExposureDistance)
            {
                (double X, double Z) windSpeed = windSpeeds.Sample(cell.X, cell.Y, cell.Z);
                windSpeedX = windSpeed.X;
                windSpeedZ = windSpeed.Z;
            }

            return SmokeEnvironmentSample.FromWorldReadings(
                temperature,
                distanceToRainfall,
                dissipationDistanceToRainfall,
                windSpeedX,
                windSpeedZ);
        }

        private float SampleTemperatureCell(int cellX, int cellY, int cellZ)
        {
            (double x, double y, double z) = ClimateSampleGrid.CenterOf(cellX, cellY, cellZ);
            BlockPos probe = blockPositionScratch.Set(
                (int)Math.Floor(x),
                (int)Math.Floor(y),
                (int)Math.Floor(z));
            ClimateCondition? climate = blockAccessor.GetClimateAt(probe, EnumGetClimateMode.NowValues, 0);
            // A missing climate reading becomes NaN, which the sample constructor turns into
            // HasTemperature false.
            return climate is not null ? climate.Temperature : float.NaN;
        }

        private (double X, double Z) SampleWindCell(int cellX, int cellY, int cellZ)
        {
            (double x, double y, double z) = ClimateSampleGrid.CenterOf(cellX, cellY, cellZ);
            Vec3d windSpeed = blockAccessor.GetWindSpeedAt(windProbeScratch.Set(x, y, z));
            return windSpeed is not null ? (windSpeed.X, windSpeed.Z) : (0, 0);
        }

        // Rain passes through a block between two opposite faces only when
        // neither face is solid and neither retains.
        private bool IsRainfallPassable(int x, int y, int z, int enteredFaceIndex)
        {
            BlockPos probe = rainfallProbeScratch.Set(x, y, z);
            IWorldChunk? chunk = chunkReads.PrepareChunkAt(x, y, z);
            Block block = chunkReads.GetBlock(chunk, probe, 0);

            BlockFacing enteredFace = BlockFacing.ALLFACES[enteredFaceIndex];
            BlockFacing exitedFace = enteredFace.Opposite;

            // Sound retention is used as the blocking test, and must be zero on both faces.
            return !block.SideSolid[enteredFace.Index]
                && !block.SideSolid[exitedFace.Index]
                && block.GetRetention(
                    probe,
                    enteredFace,
                    EnumRetentionType.Sound) == 0
                && block.GetRetention(
                    probe,
                    exitedFace,
                    EnumRetentionType.Sound) == 0;
        }
    }
}
