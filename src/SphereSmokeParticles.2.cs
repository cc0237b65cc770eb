using System;
using System.Numerics;
using RealSmoke.Smoke;
using RealSmoke.Smoke.Simulation;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RealSmoke;

/// <summary>
/// Turns smoke parcels into sphere particles whose radii, growth, opacity, lifetime and velocities follow
/// from the parcel's thermodynamics and content: denser matter spawns more and larger spheres, and a thin
/// parcel first issues a small wisp.
/// </summary>
public static class SphereSmokeParticles
{
    /// <summary>
    /// Upper bound on the spheres one emitter batch spawns.
    /// </summary>
    public const int MaximumSpheresPerTick = 24;

    /// <summary>
    /// Keeps sources pressed against walls, ceilings or floors from being carried through solid geometry.
    /// </summary>
    public const float MaximumSpeed = 0.9f;

    /// <summary>
    /// Starts the first emitter examination at cadence instead of inventing a full interval of history.
    /// </summary>
    public const float InitialSpawnElapsed = 0.75f;

    /// <summary>
    /// The longest any sphere lives.
    /// </summary>
    public const float MaximumPuffSeconds = 8f;

    /// <summary>
    /// Grey level given to all three colour channels of every spawned sphere.
    /// </summary>
    public const byte SootChannel = 75;
    /// <summary>
    /// The tar colour channels; they are not read in this file, which colours spheres only with the
    /// soot grey.
    /// </summary>
    public const byte TarRed = 162;
    public const byte TarGreen = 164;
    public const byte TarBlue = 170;
    public const byte SteamChannel = 215;

    /// <summary>
    /// At thickness 1 a batch is due every 0.8 s; thickness divides this, so thickness 2 gives 0.4
    /// s.
    /// </summary>
    private const float SpawnIntervalSeconds = 0.8f;
    private const float BaseDriftSpread = 0.3f;
    /// <summary>
    /// Each planned sphere widens the velocity spread: 24 spheres give 0.3 + 0.06 * 24 = 1.74.
    /// </summary>
    private const float DriftSpreadPerPuff = 0.06f;
    private const float RollReferenceTilt = 0.5f;
    private const float RollMultiplier = 0.5f;
    private const float RollMultiplierVariance = 0.1f;
    private const float Bounciness = 0.25f;
    private const float RadiusVarianceShare = 0.25f;
    private const float LifeVarianceShare = 0.25f;
    /// <summary>
    /// Steam is fully visible up to 60 degrees and fades to nothing by 100 degrees.
    /// </summary>
    private const float SteamVisibleBelow = 100f;
    private const float SteamFullyCondensedAt = 60f;
    /// <summary>
    /// Floor on the absolute temperature so the volume ratio never divides by zero or a negative
    /// value.
    /// </summary>
    private const float SmallestAbsoluteTemperature = 1f;
    private const float TarExtinctionShare = 0.6f;
    private const float SteamEvaporationSeconds = 2.5f;
    // Warmer air carries more moisture away, so steam evaporates faster above this temperature.
    private const float EvaporationNeutralTemperature = 10f;
    /// <summary>
    /// Each 20 degrees above neutral air adds one more share to the divisor: 30 degrees gives 2.5 /
    /// 2 = 1.25 s indoors.
    /// </summary>
    private const float EvaporationDoublingDegrees = 20f;
    private const float OutdoorEvaporationShare = 0.7f;
    private const float ShortestEvaporationSeconds = 0.1f;
    private const float PlumeSpreadPerBlock = 0.12f;
    private const float SourceRadius = 0.2f;
    private const float PuffFillShare = 1f;
    private const float MassExtinction = 0.14f;
    private const float FaintestPuffDepth = 0.3f;
    private const float GrowthPerBlockRisen = 0.25f;
    private const float StillAirGrowth = 0.1f;
    private const float IndoorGrowthShare = 0.7f;
    private const float SemiporousBuoyancyShare = 0.1f;
    private const float InvisibleDepth = 0.02f;
    private const float ShortestPuffSeconds = 1f;
    /// <summary>
    /// Twelve halvings of the 8 s range leave the lifetime resolved to about 2 ms.
    /// </summary>
    private const int LifeSearchSteps = 12;
    private const float IndoorDriftCap = 0.4f;
    private const float OutdoorDriftCap = 0.9f;
    private const float FullRiseSmokeTemperature = 300f;
    /// <summary>
    /// Equals 1/2200.
    /// </summary>
    private const float BuoyancyAccelerationScale = 0.00045454546f;

    /// <summary>
    /// Spends an emitter's elapsed time on at most one batch. The caller keeps the elapsed accumulator
    /// between ticks and replaces it with the value this returns: a batch leaves at most one interval of
    /// remainder in it, and a skipped tick leaves it raised.
    /// </summary>
    public static bool ShouldSpawn(ref float elapsed, float deltaTime, float thickness = 1f)
    {
        // A zero, negative or non-finite step or thickness spends nothing and leaves the
        // accumulator untouched.
        if (!float.IsFinite(deltaTime) || deltaTime <= 0f || !float.IsFinite(thickness) || thickness <= 0f) return false;

        float interval = SpawnIntervalFor(thickness);
        double due = (double)elapsed + deltaTime;
        if (due < interval)
        {
            elapsed = (float)due;
            return false;
        }

        // Carry the remainder into the next tick, retaining at most one interval of backlog.
        elapsed = (float)Math.Min(due - interval, interval);
        return true;
    }

    /// <summary>
    /// The interval the batch rate runs at for the given thickness factor; thicker emitters spawn more often.
    /// </summary>
    public static float SpawnIntervalFor(float thickness)
    {
        // Callers must pass a positive thickness; ShouldSpawn filters this before calling.
        return SpawnIntervalSeconds / thickness;
    }

    /// <summary>
    /// The mean lifetime of spheres spawned with the planned lifetime, whose life is shortened by up to a
    /// quarter at random. A non-finite plan is treated as the longest lifetime.
    /// </summary>
    public static float MeanLifeLength(float plannedLife) =>
        Math.Clamp(float.IsFinite(plannedLife) ? plannedLife * 0.875f : MaximumPuffSeconds, ShortestPuffSeconds, MaximumPuffSeconds);

    /// <summary>
    /// Semiporous blocks still evolve smoke and rise above them, so this suppresses only their slow ember
    /// motes rather than inactivating the source or changing its measured plume appearance.
    /// </summary>
    public static bool ShouldSpawnEmbers(bool isSemiporous) => !isSemiporous;

    /// <summary>
    /// Steps run in dependency order: plume radius sets the wisp radius, which sets the count,
    /// which sets the per-sphere depth, which sets the lifetime.
    /// </summary>
    public static SpherePuffPlan PlanSpheres(in SmokeParcelReplica replica)
    {
        var appearance = Appear(in replica);
        // Smoke seeping out of a semiporous block rises with only a small share of its buoyancy.
        float buoyancyShare = replica.IsSemiporous
            ? appearance.Buoyancy * SemiporousBuoyancyShare
            : appearance.Buoyancy;
        // Spread is zero here so the plan holds the shared velocity; CreateSpawn adds each
        // sphere's own spread.
        Velocity(
            replica.VelocityX, replica.VelocityY, replica.VelocityZ,
            buoyancyShare, replica.EnvironmentTemperature, replica.IsOutside,
            spread: 0f, out float velocityX, out float velocityY, out float velocityZ);
        // Indoors the plume widens and grows at 0.7 of the outdoor rate.
        var openness = replica.IsOutside ? 1f : IndoorGrowthShare;

        float plumeRadius = PlumeRadius(replica.SourceBlockHeight, replica.HighestBlockHeightReached, openness);
        float startRadius = WispRadius(in appearance, plumeRadius);
        int spheres = SphereCountFor(in appearance, startRadius);
        float persistentDepth = DepthPerSphere(appearance.PersistentMatter, spheres, startRadius);
        float steamDepth = DepthPerSphere(appearance.SteamMatter, spheres, startRadius);
        // Growth rises with vertical speed in either direction: at 0.9 upward it is (0.1 + 0.225)
        // * 1 = 0.325 per second outdoors.
        float growthRate = (StillAirGrowth + GrowthPerBlockRisen * Math.Abs(velocityY)) * openness;

        return new SpherePuffPlan
        {
            Count = spheres,
            StartRadius = startRadius,
            PersistentDepth = persistentDepth,
            SteamDepth = steamDepth,
            GrowthRate = growthRate,
            LifeLength = LifeFromVisibility(
                persistentDepth, steamDepth, startRadius, growthRate, appearance.SteamEvaporationSeconds),
            SteamEvaporationSeconds = appearance.SteamEvaporationSeconds,
            Buoyancy = BuoyancyAcceleration(buoyancyShare),
            VelocityX = velocityX,
            VelocityY = velocityY,
            VelocityZ = velocityZ,
            TarShare = appearance.TarShare,
        };
    }

    /// <summary>
    /// Derives a parcel's temperature, buoyancy, volume and visible matter from its replicated state.
    /// </summary>
    public static SmokeParcelAppearance Appear(in SmokeParcelReplica replica)
    {
        // An ambient temperature that has not arrived yet falls back to the evaporation model's neutral air.
        float environment = float.IsFinite(replica.EnvironmentTemperature)
            ? replica.EnvironmentTemperature
            : EvaporationNeutralTemperature;
        // Clamping the amount keeps the rates finite.
        float amount = Math.Min(SphereParticleMotion.NonNegativeFinite(replica.Amount), 64f);
        // A temperature the thermodynamics cannot give falls back to the ambient air, so the
        // parcel shows no excess heat.
        float temperature = SmokeThermodynamics.Temperature(amount, replica.Energy, environment);
        if (!float.IsFinite(temperature)) temperature = environment;

        float carbon = SphereParticleMotion.UnitShare(replica.CarbonContent);
        // Unburnt fuel counts at 0.6 of its share toward extinction.
        float extinction = SphereParticleMotion.UnitShare(replica.UnburntContent) * TarExtinctionShare;
        // Moisture counts only as far as it has condensed at the parcel's temperature.
        float moisture = SphereParticleMotion.UnitShare(replica.MoistureContent) * CondensedShare(temperature);

        // Volume scales with the absolute temperature ratio; a parcel at 273 C in 0 C air is 2 *
        // 0.008 * amount.
        return new SmokeParcelAppearance
        {
            Temperature = temperature,
            Buoyancy = FiniteOrZero(SmokeThermodynamics.Buoyancy(amount, replica.Energy, environment)),
            Volume = amount * 0.008f * AbsoluteTemperature(temperature)
                / AbsoluteTemperature(environment),
            PersistentMatter = Math.Min(amount * (carbon + extinction), float.MaxValue),
            SteamMatter = Math.Min(amount * moisture, float.MaxValue),
            SteamEvaporationSeconds = EvaporationSeconds(environment, replica.IsOutside),
            TarShare = carbon + extinction > 0f ? extinction / (carbon + extinction) : 0f,
        };
    }

    /// <summary>
    /// Draws one sphere's spawn inputs from a plan: a random drift spread around the planned velocity, a
    /// roll axis leaning off vertical, and a varied radius and lifetime, with the depths rescaled so the
    /// varied radius carries the same matter.
    /// </summary>
    public static SphereParticleSpawn CreateSpawn(in SpherePuffPlan plan, Random random)
    {
        // The clamp limits the spread to the 24-sphere case even if a larger count is passed.
        float spread = BaseDriftSpread + (DriftSpreadPerPuff
            * Math.Clamp(plan.Count, 1, 24));
        // The radius varies by up to a quarter either way and stays between 0.02 and 2.
        float radius = Math.Clamp(
            Vary(plan.StartRadius, plan.StartRadius * RadiusVarianceShare, random.NextDouble()),
            InvisibleDepth,
            2f);
        // Life is cut by up to a quarter and kept from 1 to 8 s.
        float life = Math.Clamp(
            plan.LifeLength * (1f - LifeVarianceShare * (float)random.NextDouble()),
            1f,
            MaximumPuffSeconds);
        return new SphereParticleSpawn
        {
            VelocityX = plan.VelocityX + ((float)random.NextDouble() - 0.5f) * spread,
            VelocityY = plan.VelocityY + ((float)random.NextDouble() - 0.5f) * spread,
            VelocityZ = plan.VelocityZ + ((float)random.NextDouble() - 0.5f) * spread,
            RollAxisX = ((float)random.NextDouble() - 0.5f) * RollReferenceTilt,
            RollAxisY = 1f,
            RollAxisZ = ((float)random.NextDouble() - 0.5f) * RollReferenceTilt,
            RollMultiplier = Vary(RollMultiplier, RollMultiplierVariance, random.NextDouble()),
            Radius = radius,
            GrowthRate = plan.GrowthRate,
            PersistentDepth = SphereParticleMotion.ConservedDepth(plan.PersistentDepth, plan.StartRadius, radius),
            SteamDepth = SphereParticleMotion.ConservedDepth(plan.SteamDepth, plan.StartRadius, radius),
            SteamEvaporationSeconds = plan.SteamEvaporationSeconds,
            Buoyancy = plan.Buoyancy,
            Bounciness = Bounciness,
            LifeLength = life,
            TarShare = plan.TarShare,
            ColorRed = SootChannel,
            ColorGreen = SootChannel,
            ColorBlue = SootChannel,
        };
    }

    /// <summary>
    /// Matter is spread over count discs of the radius squared; a zero count or a non-positive or
    /// non-finite radius gives no depth.
    /// </summary>
    public static float DepthPerSphere(float matter, int count, float radius)
    {
        if (count <= 0 || radius <= 0f || !float.IsFinite(radius)) return 0f;
        return MassExtinction * SphereParticleMotion.NonNegativeFinite(matter) / (count * radius * radius);
    }

    /// <summary>
    /// The time at which a sphere's optical depth falls below the invisible threshold, found by bisection
    /// since the depth only decreases; spheres still visible at the longest lifetime get that lifetime.
    /// </summary>
    public static float LifeFromVisibility(
        float persistentDepth, float steamDepth, float startRadius, float growthRate, float steamEvaporationSeconds)
    {
        // A sphere still visible at 8 s takes the full lifetime without a search.
        if (DepthAfter(MaximumPuffSeconds, persistentDepth, steamDepth,
                startRadius, growthRate, steamEvaporationSeconds) >= InvisibleDepth)
            return MaximumPuffSeconds;

        float lower = 0f;
        float upper = MaximumPuffSeconds;
        for (int step = 0; step < LifeSearchSteps; step++)
        {
            float midpoint = (lower + upper) * 0.5f;
            if (DepthAfter(midpoint, persistentDepth, steamDepth, startRadius, growthRate,
                    steamEvaporationSeconds) >= InvisibleDepth)
                lower = midpoint;
            else
                upper = midpoint;
        }
        // Upper is the first time known to be invisible; the floor matches the 1 s shortest
        // lifetime.
        return Math.Max(upper, 1f);
    }

    private static float DepthAfter(float seconds, float persistentDepth, float steamDepth, float startRadius,
        float growthRate, float steamEvaporationSeconds)
    {
        float radius = SphereParticleMotion.RadiusAt(startRadius, growthRate, seconds);
        float steam = SphereParticleMotion.NonNegativeFinite(steamDepth)
            * SphereParticleMotion.SteamRemaining(seconds, steamEvaporationSeconds);
        return SphereParticleMotion.OpticalDepth(persistentDepth, steam, startRadius, radius);
    }

    private static float PlumeRadius(float sourceHeight, int highestHeight, float confinement)
    {
        // A source height that is not finite, or a top below it, counts as no rise.
        float rise = float.IsFinite(sourceHeight) ? Math.Max(highestHeight - sourceHeight, 0f) : 0f;
        // A 5 block rise outdoors gives 0.2 + 0.12 * 5 = 0.8.
        return Math.Clamp(SourceRadius + PlumeSpreadPerBlock * rise * confinement,
            InvisibleDepth, 2f);
    }

    /// <summary>
    /// A thin parcel spawns a small wisp rather than the full plume: while the plume's depth per sphere falls
    /// short of <see cref="FaintestPuffDepth"/> the wisp's radius is cut to the extent that reaches it.
    /// </summary>
    private static float WispRadius(in SmokeParcelAppearance appearance, float plumeRadius)
    {
        float depthPerSphere = DepthPerSphere(
            appearance.PersistentMatter + appearance.SteamMatter, 1, plumeRadius);
        // The negated test also returns the plume radius when the depth is NaN.
        if (!(depthPerSphere < FaintestPuffDepth)) return plumeRadius;
        return Math.Clamp(
            plumeRadius * MathF.Sqrt(depthPerSphere / FaintestPuffDepth),
            InvisibleDepth,
            plumeRadius);
    }

    /// <summary>
    /// As many spheres as the parcel's volume fills, but no more than its matter keeps at least
    /// <see cref="FaintestPuffDepth"/> deep each; always between one and <see cref="MaximumSpheresPerTick"/>.
    /// </summary>
    private static int SphereCountFor(in SmokeParcelAppearance appearance, float startRadius)
    {
        float matter = appearance.PersistentMatter + appearance.SteamMatter;
        float sphereVolume = 4f / 3f * MathF.PI * startRadius * startRadius * startRadius;
        // Round and Floor of a zero-size sphere give infinity or NaN, which the finite check turns
        // into one sphere.
        float volumeMatches = MathF.Round(PuffFillShare * appearance.Volume / sphereVolume);
        float depthAffords = MathF.Floor(DepthPerSphere(matter, 1, startRadius) / FaintestPuffDepth);
        float affordable = Math.Min(volumeMatches, depthAffords);
        // The cast is safe because the clamp bounds the value to 1..24.
        return float.IsFinite(affordable) ? (int)Math.Clamp(affordable, 1f, MaximumSpheresPerTick) : 1;
    }

    /// <summary>
    /// A full share up to <see cref="SteamFullyCondensedAt"/>, then a hermite ramp to nothing at
    /// <see cref="SteamVisibleBelow"/>: only condensed vapour produces extinction, so vapour past 100
    /// degrees is transparent; the curve keeps the terms from stepping.
    /// </summary>
    private static float CondensedShare(float temperature)
    {
        float t = Math.Clamp(
            (SteamVisibleBelow - temperature) / (SteamVisibleBelow - SteamFullyCondensedAt),
            0f, 1f);
        // Smoothstep: at 80 degrees t is 0.5 and the share is 0.5.
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// How long condensed steam lasts. Ambient air warmer than the 10 degree neutral air shortens it, to half
    /// at 20 degrees above, and outdoor air shortens it further.
    /// </summary>
    private static float EvaporationSeconds(float environment, bool outside)
    {
        // Ambient air colder than the neutral air does not lengthen the time beyond 2.5 s.
        float coldest = Math.Max(environment - EvaporationNeutralTemperature, 0f);
        float seconds = SteamEvaporationSeconds
            / (1f + (coldest / EvaporationDoublingDegrees))
            * (outside ? OutdoorEvaporationShare : 1f);
        return float.IsFinite(seconds) ? Math.Max(seconds, ShortestEvaporationSeconds)
            : ShortestEvaporationSeconds;
    }

    /// <summary>
    /// A non-finite value contributes nothing to the rate it joins.
    /// </summary>
    private static float FiniteOrZero(float value) => float.IsFinite(value) ? value : 0f;

    private static float AbsoluteTemperature(float celsius)
    {
        float kelvin = celsius + 273.15f;
        return float.IsFinite(kelvin) ? Math.Max(kelvin, SmallestAbsoluteTemperature)
            : SmallestAbsoluteTemperature;
    }

    /// <summary>
    /// Spreads a value over its stated variance, taking the roll from the caller. A non-finite base yields
    /// zero, and a non-finite variance or a NaN roll leaves the base unchanged; the result is never negative.
    /// </summary>
    public static float Vary(float baseValue, float variance, double roll)
    {
        if (!float.IsFinite(baseValue)) return 0f;
        if (!float.IsFinite(variance) || double.IsNaN(roll)) return baseValue;
        // A roll of 0 gives base minus variance, 1 gives base plus, 0.5 leaves it unchanged.
        float signed = variance * (float)(Math.Clamp(roll, 0.0, 1.0) * 2.0 - 1.0);
        return Math.Max(baseValue + signed, 0f);
    }

    /// <summary>
    /// Caps the horizontal drift more tightly indoors than outdoors and adds the spread to it; the vertical
    /// velocity is the capped drift made at least as strong as the buoyant rise in the rise's direction.
    /// </summary>
    public static void Velocity(
        double motionX, double motionY, double motionZ,
        float buoyancy, float environmentTemperature, bool outside, float spread,
        out float velocityX, out float velocityY, out float velocityZ)
    {
        float planarCap = outside ? OutdoorDriftCap : IndoorDriftCap;
        float fullSpread = float.IsFinite(spread) ? spread : 0f;

        // The spread is added after the cap, so the drift plus spread can exceed the cap.
        velocityX = Drift(motionX, planarCap) + fullSpread;
        // Vertical drift always uses the outdoor cap, indoors too.
        velocityY = StrongerAlongBuoyancy(Drift(motionY, OutdoorDriftCap),
            Rise(buoyancy, environmentTemperature));
        velocityZ = Drift(motionZ, planarCap) + fullSpread;
    }

    /// <summary>
    /// Converts the parcel's buoyancy into the client's acceleration unit.
    /// </summary>
    public static float BuoyancyAcceleration(float buoyancy)
    {
        return float.IsFinite(buoyancy) ? buoyancy * BuoyancyAccelerationScale : 0f;
    }

    /// <summary>
    /// Clamps a motion component to the cap; NaN gives no drift.
    /// </summary>
    private static float Drift(double component, float cap)
    {
        return double.IsNaN(component) ? 0f : (float)Math.Clamp(component, -cap, cap);
    }

    /// <summary>
    /// Buoyant rise scaled against the temperature gap to full-rise smoke, capped at
    /// <see cref="MaximumSpeed"/>; without a positive gap the rise is the full speed in the buoyancy's direction.
    /// </summary>
    private static float Rise(float buoyancy, float environmentTemperature)
    {
        if (!float.IsFinite(buoyancy)) return 0f;
        // With 20 C air the deficit is 280 / 1.3, about 215.
        float deficit = (FullRiseSmokeTemperature - environmentTemperature) / 1.3f;
        // The negated test treats a NaN deficit, from a non-finite ambient temperature, as no gap.
        return !(deficit > 0f) ? Math.Sign(buoyancy) * MaximumSpeed
            : Math.Clamp(MaximumSpeed * buoyancy / deficit, -MaximumSpeed, MaximumSpeed);
    }

    /// <summary>
    /// A rising parcel moves up at least as fast as its rise, a sinking one moves down at least as fast as
    /// its sink.
    /// </summary>
    private static float StrongerAlongBuoyancy(float drift, float rise)
    {
        // With no rise the clamped drift is kept as it is, in either direction.
        if (rise == 0f) return drift;
        return rise > 0f ? Math.Max(drift, rise) : Math.Min(drift, rise);
    }
}

/// <summary>
/// One emitter batch: the sphere count, starting size, opacity, growth, lifetime and motion shared by
/// every sphere before each one's own random variation.
/// </summary>
public readonly struct SpherePuffPlan
{
    /// <summary>Spheres to spawn; always at least one.</summary>
    public required int Count { get; init; }

    /// <summary>Radius of each sphere as it starts growing, before any variance is applied.</summary>
    public required float StartRadius { get; init; }

    /// <summary>Optical depth of persistent matter one sphere of the starting radius carries.</summary>
    public required float PersistentDepth { get; init; }

    /// <summary>Optical depth of condensed steam one sphere of the starting radius carries.</summary>
    public required float SteamDepth { get; init; }

    /// <summary>Growth of the radius per second.</summary>
    public required float GrowthRate { get; init; }

    /// <summary>
    /// Seconds each sphere lives: until its optical depth falls below visibility, within the longest lifetime.
    /// </summary>
    public required float LifeLength { get; init; }

    /// <summary>Steam persistence in the ambient air.</summary>
    public required float SteamEvaporationSeconds { get; init; }

    /// <summary>Acceleration applied while the sphere is airborne.</summary>
    public required float Buoyancy { get; init; }

    /// <summary>Starting velocity along the x axis, before each particle's own random draw.</summary>
    public required float VelocityX { get; init; }

    /// <summary>Starting velocity along the y axis, before each particle's own random draw.</summary>
    public required float VelocityY { get; init; }

    /// <summary>Starting velocity along the z axis, before each particle's own random draw.</summary>
    public required float VelocityZ { get; init; }

    /// <summary>Fraction of persistent depth that is tar.</summary>
    public required float TarShare { get; init; }
}

/// <summary>
/// A parcel's temperature, buoyancy, volume and visible matter as derived from its replicated state.
/// </summary>
public readonly struct SmokeParcelAppearance
{
    /// <summary>Degrees Celsius.</summary>
    public required float Temperature { get; init; }

    /// <summary>Negative once the parcel has cooled below its air.</summary>
    public required float Buoyancy { get; init; }

    /// <summary>Volume the parcel occupies at its temperature.</summary>
    public required float Volume { get; init; }

    /// <summary>Extinction-weighted matter from soot and tar.</summary>
    public required float PersistentMatter { get; init; }

    /// <summary>Extinction-weighted matter from condensed moisture.</summary>
    public required float SteamMatter { get; init; }

    /// <summary>Steam persistence in the parcel's ambient air.</summary>
    public required float SteamEvaporationSeconds { get; init; }

    /// <summary>Fraction of persistent matter that is unburnt fuel.</summary>
    public required float TarShare { get; init; }
}
