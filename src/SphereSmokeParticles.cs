/*
 * Turns one simulated smoke parcel into sphere particles in two stages. PlanSpheres first reads
 * the parcel through Appear, which splits its capped amount into persistent soot-and-tar matter
 * and condensed steam according to temperature. From that it derives a capped velocity with
 * buoyant rise, a start radius widened by the plume's climb, a sphere count, per-sphere optical
 * depths, a growth rate and a life found by bisection. CreateSpawn then varies that shared plan
 * once per sphere with a caller's Random, while ShouldSpawn paces how often this runs using
 * elapsed time the caller keeps between ticks. Every member is static, and most non-finite inputs
 * fall back to fixed defaults instead of spreading.
 */
using System;
using RealSmoke.Smoke;
using RealSmoke.Smoke.Simulation;

namespace RealSmoke;

/// <summary>
/// Sphere smoke: each simulated smoke parcel replica is shown as a few
/// spheres of common size. Soot, tar and steam are spread as optical depth
/// over the spheres; soot tints the base colour, tar and steam the highlight.
/// <see cref="MaximumSpheresPerTick"/> and <see cref="MaximumParticleSeconds"/>
/// bound the particle budget.
/// </summary>
public static class SphereSmokeParticles
{
    /// <summary>
    /// Upper clamp on the sphere count that SphereCountFor returns for one plan.
    /// </summary>
    public const int MaximumSpheresPerTick = 24;
    /// <summary>
    /// Rise saturates at this speed, in blocks per second, upward or downward.
    /// </summary>
    public const float MaximumSpeed = 0.9f;

    /// <summary>
    /// A new parcel emits its first sphere almost at once instead of waiting
    /// out a full emission period.
    /// </summary>
    public const float InitialSpawnElapsed = 0.75f;
    /// <summary>
    /// Longest sphere life: the clamp ceiling in MeanLifeLength and CreateSpawn, and the upper
    /// bound of the life search.
    /// </summary>
    public const float MaximumParticleSeconds = 8f;
    /// <summary>
    /// Grey level given to all three base colour channels before ContentTint scales it.
    /// </summary>
    public const byte SootChannel = 75;
    // Tar is brown-black: its channel ratios, not its level, carry the hue.
    public const byte TarRed = 162;
    public const byte TarGreen = 164;
    public const byte TarBlue = 180;
    /// <summary>
    /// Grey level of steam's highlight colour before tint; at the top tint, 215 × 1.33 saturates at
    /// 255.
    /// </summary>
    public const byte SteamChannel = 215;
    /// <summary>
    /// Fade-out after the source is lost; CreateSpawn varies it by up to ±0.5 s, so it runs from
    /// 1.25 s to 2.25 s.
    /// </summary>
    public const float SourceLossFadeOutSeconds = 1.75f;
    public const float SourceLossFadeOutVarianceSeconds = 0.5f;
    /// <summary>
    /// The ContentTint range: after rounding, soot's 75 becomes 45 at the low end and 100 at the
    /// high end.
    /// </summary>
    public const float MinimumContentTint = 0.6f;
    public const float MaximumContentTint = 1.33f;

    /// <summary>
    /// Emission period at thickness 1; SpawnIntervalFor divides it by the thickness, so thickness 2
    /// gives 0.4 s.
    /// </summary>
    private const float SpawnIntervalSeconds = 0.8f;
    /// <summary>
    /// Per-axis velocity spread is 0.3 plus 0.006 per amount unit; at the amount cap of 64 that is
    /// about 0.68.
    /// </summary>
    private const float BaseDriftSpread = 0.3f;
    private const float DriftSpreadPerAmount = 0.006f;
    private const float RollReferenceTilt = 0.5f;
    private const float RollMultiplier = 0.5f;
    private const float RollMultiplierVariance = 0.1f;
    private const float Bounciness = 0.25f;
    /// <summary>
    /// Start radius varies by ±25%, so a plan radius of 0.4 gives 0.3 to 0.5.
    /// </summary>
    private const float RadiusVarianceShare = 0.25f;
    /// <summary>
    /// Life is shortened by up to 25%, so a sphere lives 75% to 100% of the planned life before
    /// clamping.
    /// </summary>
    private const float LifeVarianceShare = 0.25f;
    // Above this temperature moisture stays invisible vapour; below it,
    // steam starts condensing out.
    private const float SteamVisibleBelow = 200f;
    // Fully water droplets at and below here.
    private const float SteamFullyCondensedAt = 60f;
    // Tar's extinction scale relative to soot.
    private const float TarExtinctionShare = 0.6f;
    /// <summary>
    /// Base steam evaporation time. EvaporationSeconds divides it by 1 plus one for each 20 degrees
    /// above 10, scales it by 0.7 outdoors and floors it at 0.1 s.
    /// </summary>
    private const float SteamEvaporationSeconds = 2.5f;
    private const float EvaporationNeutralTemperature = 10f;
    private const float EvaporationDoublingDegrees = 20f;
    private const float OutdoorEvaporationShare = 0.7f;
    private const float ShortestEvaporationSeconds = 0.1f;
    /// <summary>
    /// Parcel radius is 0.1 × the cube root of the amount: 27 gives 0.3 and 64 gives 0.4.
    /// </summary>
    private const float ParcelRadiusPerCubeRootAmount = 0.1f;
    private const float SpawnSiteSpacingPerParcelRadius = 1f;
    /// <summary>
    /// One sphere per ten amount units before the density limit, so amount 40 asks for 4.
    /// </summary>
    private const float ParticlesPerAmount = 0.1f;
    /// <summary>
    /// Outdoors, each block risen widens the start radius by 60% of the parcel radius.
    /// </summary>
    private const float PlumeWideningPerBlock = 0.6f;
    /// <summary>
    /// Optical depth per sphere is 0.105 × matter / (count × radius²).
    /// </summary>
    private const float MassExtinction = 0.105f;
    /// <summary>
    /// Each sphere must get at least this depth, which caps the sphere count.
    /// </summary>
    private const float FaintestParticleDepth = 0.3f;
    // How fast the aerosol spreads, relative to how fast it is rising. The two
    // outdoor coefficients sum to the former single rate (0.9).
    private const float ParcelRadiiPerBlockRisen = 0.65f;
    /// <summary>
    /// Growth per second in still air, in parcel radii; ParcelRadiiPerBlockRisen adds growth per
    /// unit of vertical speed.
    /// </summary>
    private const float StillAirParcelRadiiPerSecond = 0.25f;
    /// <summary>
    /// Indoor scale applied both to the growth rate and to plume widening.
    /// </summary>
    private const float IndoorGrowthShare = 0.7f;
    /// <summary>
    /// Semiporous sources keep only 10% of their buoyancy, for both rise and sustained
    /// acceleration.
    /// </summary>
    private const float SemiporousBuoyancyShare = 0.1f;
    // Optical depth below which a sphere counts as invisible.
    private const float InvisibleDepth = 0.02f;
    /// <summary>
    /// Shortest sphere life: the life search is floored here, and GrowthForMinimumLife keeps
    /// spheres visible at least this long.
    /// </summary>
    private const float ShortestParticleSeconds = 4f;
    // Binary search steps for the life and growth rate searches.
    private const int LifeSearchSteps = 12;
    /// <summary>
    /// Horizontal drift cap indoors; vertical drift always uses the outdoor cap.
    /// </summary>
    private const float IndoorDriftCap = 0.4f;
    private const float OutdoorDriftCap = 0.9f;
    // Smoke far hotter than the air rises at full speed.
    private const float FullRiseSmokeTemperature = 300f;
    // Sustained upward acceleration per unit of buoyancy.
    private const float BuoyancyAccelerationScale = 0.00045454546f;

    /// <summary>
    /// Whether enough time has accumulated to emit one sphere.
    /// <paramref name="thickness"/> multiplies how often a sphere is emitted.
    /// The time carried past the interval is capped at one interval so a
    /// starved tick does not release a burst.
    /// </summary>
    public static bool ShouldSpawn(ref float elapsed, float deltaTime, float thickness = 1f)
    {
        // Invalid time or thickness leaves elapsed untouched, and it also keeps SpawnIntervalFor
        // from dividing by zero.
        if (!float.IsFinite(deltaTime)
            || deltaTime <= 0
            || !float.IsFinite(thickness)
            || thickness <= 0) return false;
        float interval = SpawnIntervalFor(thickness);

        // The sum is taken in double. A new parcel starting at InitialSpawnElapsed 0.75 with a
        // 0.05 s tick reaches 0.8 and spawns at once.
        double timeUntilSpawn = elapsed + deltaTime;
        if (timeUntilSpawn < interval)
        {
            // Not due yet: bank the time and wait.
            elapsed = (float)timeUntilSpawn;
            return false;
        }

        double carriedTime = timeUntilSpawn - interval;
        // The overshoot is carried but capped at one interval. With elapsed 0 and a 2 s tick, 1.2
        // s is left over but only 0.8 is kept, so the next positive tick spawns once more and the
        // rest is dropped.
        elapsed = (float)Math.Min(carriedTime, interval);
        return true;
    }

    /// <summary>
    /// The interval between sphere emissions: SpawnIntervalSeconds shortens
    /// as the thickness grows.
    /// </summary>
    public static float SpawnIntervalFor(float thickness) =>
        SpawnIntervalSeconds / thickness;

    /// <summary>
    /// Mean of the spread lives <see cref="CreateSpawn"/> draws from a planned
    /// life, within the particle life bounds.
    /// </summary>
    public static float MeanLifeLength(float plannedLife)
    {
        // CreateSpawn scales life by 1 − 0.25u, with u uniform on [0, 1), so the mean factor is 1
        // − 0.125.
        const float lifeSpread = LifeVarianceShare * 0.5f;
        // A planned 8 s gives a mean of 7 s. A planned 4 s gives 3.5, which is lifted to the 4 s
        // floor. A non-finite plan counts as the maximum.
        return Math.Clamp(
            float.IsFinite(plannedLife) ? plannedLife * (1 - lifeSpread) : MaximumParticleSeconds,
            ShortestParticleSeconds,
            MaximumParticleSeconds);
    }

    /// <summary>
    /// Semiporous sources emit no embers.
    /// </summary>
    public static bool ShouldSpawnEmbers(bool isSemiporous) => !isSemiporous;

    /// <summary>
    /// Builds the shared plan for one parcel, and the order of steps matters. The count needs the
    /// start radius, the depths are split over the count, the growth rate is cut back before the
    /// life is searched, and the life depends on that final rate.
    /// </summary>
    public static SphereParticlePlan PlanSpheres(in SmokeParcelReplica replica)
    {
        var appearance = Appear(replica);
        float usedBuoyancy = replica.IsSemiporous
            ? appearance.Buoyancy * SemiporousBuoyancyShare
            : appearance.Buoyancy;
        // With zero spread, the plan's horizontal speed is the capped drift alone; CreateSpawn
        // adds random spread per sphere.
        Velocity(
            replica.VelocityX,
            replica.VelocityY,
            replica.VelocityZ,
            usedBuoyancy,
            replica.EnvironmentTemperature,
            replica.IsOutside,
            spread: 0f,
            out float sphereSpeedX,
            out float sphereSpeedY,
            out float sphereSpeedZ);
        // Indoors the plume widens at 70% of the outdoor rate.
        float confinement = replica.IsOutside ? 1f : IndoorGrowthShare;
        float parcelRadius = ParcelRadius(appearance.Amount);
        float startRadius = StartRadius(parcelRadius, replica.SourceBlockHeight, replica.HighestBlockHeightReached, confinement);
        int sphereCount = SphereCountFor(in appearance, startRadius);
        // Steam depth is kept apart from persistent depth because only steam evaporates over the
        // sphere's life.
        float persistentDepth = DepthPerSphere(appearance.PersistentMatter, sphereCount, startRadius);
        float steamDepth = DepthPerSphere(appearance.SteamMatter, sphereCount, startRadius);
        // Growth follows the capped vertical speed, so a faster rise makes spheres swell faster.
        float growthRate = GrowthRateFor(parcelRadius, sphereSpeedY, replica.IsOutside);
        // A sphere whose growth would thin it to invisibility too early grows
        // just slowly enough to stay visible for the shortest life.
        growthRate = GrowthForMinimumLife(
            persistentDepth,
            steamDepth,
            startRadius,
            growthRate,
            appearance.SteamEvaporationSeconds);
        // ContentLayer weighs soot (the persistent matter that is not tar) against tar and steam.
        // SpawnSiteSpacing is never below SphereSpawnSites.MinimumSiteSpacing.
        return new SphereParticlePlan
        {
            Count = sphereCount,
            DriftSpread = BaseDriftSpread + DriftSpreadPerAmount * appearance.Amount,
            SpawnSiteSpacing =
                Math.Max(parcelRadius * SpawnSiteSpacingPerParcelRadius, (float)SphereSpawnSites.MinimumSiteSpacing),
            StartRadius = startRadius,
            PersistentDepth = persistentDepth,
            SteamDepth = steamDepth,
            GrowthRate = growthRate,
            LifeLength = LifeFromVisibility(
                persistentDepth,
                steamDepth,
                startRadius,
                growthRate,
                appearance.SteamEvaporationSeconds),
            SteamEvaporationSeconds = appearance.SteamEvaporationSeconds,
            Buoyancy = BuoyancyAcceleration(usedBuoyancy),
            VelocityX = sphereSpeedX,
            VelocityY = sphereSpeedY,
            VelocityZ = sphereSpeedZ,
            TarShare = appearance.TarShare,
            ContentLayer = (byte)DominantNoiseLayer(
                appearance.PersistentMatter * (1 - appearance.TarShare),
                appearance.PersistentMatter * appearance.TarShare,
                appearance.SteamMatter)
        };
    }

    /// <summary>
    /// The noise layer of the matter the particle carries most (ties go to
    /// soot, then tar).
    /// </summary>
    public static SmokeNoiseLayer DominantNoiseLayer(
        float sootMatter,
        float tarMatter,
        float steamMatter)
    {
        float soot = SphereParticleMotion.NonNegativeFinite(sootMatter);
        float tar = SphereParticleMotion.NonNegativeFinite(tarMatter);
        float steam = SphereParticleMotion.NonNegativeFinite(steamMatter);
        // Steam wins only when it is strictly larger than both soot and tar; a tie falls through
        // to soot or tar.
        if (steam > soot && steam > tar) return SmokeNoiseLayer.Steam;
        // Tar must strictly exceed soot, so all-zero matter gives soot.
        if (tar > soot) return SmokeNoiseLayer.Tar;
        return SmokeNoiseLayer.Soot;
    }

    /// <summary>
    /// Radius of a parcel of the given amount, growing with the amount's cube
    /// root.
    /// </summary>
    public static float ParcelRadius(float amount) =>
        ParcelRadiusPerCubeRootAmount * MathF.Cbrt(SphereParticleMotion.NonNegativeFinite(amount));

    /// <summary>
    /// Expansion rate of one sphere: a still-air rate plus a rate per block of
    /// rise, scaled down indoors and by the parcel radius.
    /// </summary>
    public static float GrowthRateFor(float parcelRadius, float velocityY, bool outside)
    {
        // A non-finite speed counts as still air, and the absolute value means sinking also drives
        // growth.
        float sustainedRise = float.IsFinite(velocityY) ? velocityY : 0f;
        float confinement = outside ? 1f : IndoorGrowthShare;
        // Outdoors, with parcel radius 0.4 and rise 0.9: (0.25 + 0.585) × 0.4 ≈ 0.33 per second.
        float rate = (StillAirParcelRadiiPerSecond
                      + ParcelRadiiPerBlockRisen * Math.Abs(sustainedRise))
                     * confinement
                     * SphereParticleMotion.NonNegativeFinite(parcelRadius);
        // An overflow to positive infinity comes back as float.MaxValue.
        return Math.Min(rate, float.MaxValue);
    }

    /// <summary>
    /// The replica's contents by temperature: soot and tar stay visible at
    /// any temperature, while moisture only shows as steam once it cools
    /// enough to condense.
    /// </summary>
    public static SmokeParcelAppearance Appear(in SmokeParcelReplica replica)
    {
        // A non-finite air temperature falls back to 10 degrees, the evaporation neutral point.
        float environment = float.IsFinite(replica.EnvironmentTemperature)
            ? replica.EnvironmentTemperature
            : EvaporationNeutralTemperature;
        // The amount is capped at 64 before temperature, buoyancy and matter are worked out.
        float amount = Math.Min(SphereParticleMotion.NonNegativeFinite(replica.Amount), SmokeParcelLimits.MaximumAmount);
        float temperature = SmokeThermodynamics.Temperature(amount, replica.Energy, environment);
        // A non-finite temperature counts as the surrounding air's.
        if (!float.IsFinite(temperature)) temperature = environment;

        float sootShare = SphereParticleMotion.UnitShare(replica.CarbonContent);
        // Tar's share is weighted to 0.6 of soot's extinction.
        float tarShare = SphereParticleMotion.UnitShare(replica.UnburntContent) * TarExtinctionShare;
        float moistureShare = SphereParticleMotion.UnitShare(replica.MoistureContent);
        // Fraction of moisture condensed: 0 at 200 degrees and above, 1 at 60 and below.
        float steamShare = CondensedShare(temperature);
        float steamContent = moistureShare * steamShare;
        // Uncondensed moisture is removed from the visible matter. With amount 40 and moisture 0.5
        // at 130 degrees, the condensed share is 0.5, steam content is 0.25, and the total is 40 ×
        // (1 − 0.25) = 30.
        float totalMatter = amount * (1 - moistureShare * (1 - steamShare));
        // Continuing with soot 0.3 and no tar, visible is 0.55, so steam takes 0.25 / 0.55 ≈ 45% of
        // the 30 and persistent matter about 55%.
        float visibleContent = sootShare + tarShare + steamContent;
        // When nothing is visible, both shares stay at zero, and so do both matters.
        float steamShareOfVisible = visibleContent > 0 ? steamContent / visibleContent : 0f;
        float persistentShareOfVisible = visibleContent > 0 ? 1 - steamShareOfVisible : 0f;
        return new SmokeParcelAppearance
        {
            Amount = amount,
            Temperature = temperature,
            Buoyancy = FiniteOrZero(SmokeThermodynamics.Buoyancy(amount, replica.Energy, environment)),
            PersistentMatter = totalMatter * persistentShareOfVisible,
            SteamMatter = totalMatter * steamShareOfVisible,
            SteamEvaporationSeconds = EvaporationSeconds(environment, replica.IsOutside),
            // Tar's share of the persistent soot and tar matter.
            TarShare = sootShare + tarShare > 0f ? tarShare / (sootShare + tarShare) : 0f
        };
    }

    /// <summary>
    /// Randomises one sphere from the plan: drift, start radius, life, roll,
    /// fade-out and the soot, tar and steam tints. Optical depths are
    /// conserved across the varied radius.
    /// </summary>
    public static SphereParticleSpawn CreateSpawn(in SphereParticlePlan plan, Random random)
    {
        // A non-finite or negative spread falls back to the 0.3 base.
        float spread = float.IsFinite(plan.DriftSpread) && plan.DriftSpread >= 0f
            ? plan.DriftSpread
            : BaseDriftSpread;
        // After varying, the radius is clamped to the range 0.02 to 2.
        float radius = Math.Clamp(
            Vary(plan.StartRadius, plan.StartRadius * RadiusVarianceShare, random.NextDouble()),
            SphereParticleMotion.SmallestVisibleRadius,
            SphereParticleMotion.MaximumRadius);
        // Life is 75% to 100% of the plan, then clamped to 4–8 s.
        float life = Math.Clamp(
            plan.LifeLength * (1f - LifeVarianceShare * (float)random.NextDouble()),
            ShortestParticleSeconds,
            MaximumParticleSeconds);
        // The plan's depths belong to plan.StartRadius. ConservedDepth carries them to this
        // sphere's varied radius, and the colour shares below need those carried values.
        float persistentDepth = SphereParticleMotion.ConservedDepth(plan.PersistentDepth, plan.StartRadius, radius);
        float steamDepth = SphereParticleMotion.ConservedDepth(plan.SteamDepth, plan.StartRadius, radius);
        float steamShare = SphereParticleMotion.SteamShareOfPale(persistentDepth, plan.TarShare, steamDepth);
        float paleShare = SphereParticleMotion.PaleShare(persistentDepth, plan.TarShare, steamDepth);
        // Soot, tar and steam each roll their own tint. Tar's single tint scales all three of its
        // channels, so its hue ratio holds.
        byte sootChannel = TintedChannel(SootChannel, ContentTint(random.NextDouble()));
        float tarTint = ContentTint(random.NextDouble());
        byte tarRed = TintedChannel(TarRed, tarTint);
        byte tarGreen = TintedChannel(TarGreen, tarTint);
        byte tarBlue = TintedChannel(TarBlue, tarTint);
        byte steamChannel = TintedChannel(SteamChannel, ContentTint(random.NextDouble()));
        // The random.NextDouble calls run in a fixed order, so a seeded Random repeats the same
        // spheres only while that order is unchanged. Each velocity axis gets up to ± half the
        // spread, and HighlightShare rounds paleShare × 255 to the nearest byte.
        return new SphereParticleSpawn
        {
            VelocityX = plan.VelocityX + (float)(random.NextDouble() - 0.5) * spread,
            VelocityY = plan.VelocityY + (float)(random.NextDouble() - 0.5) * spread,
            VelocityZ = plan.VelocityZ + (float)(random.NextDouble() - 0.5) * spread,
            // The roll axis points up, tilted at random sideways.
            RollAxisX = (float)(random.NextDouble() - 0.5) * RollReferenceTilt,
            RollAxisY = 1f,
            RollAxisZ = (float)(random.NextDouble() - 0.5) * RollReferenceTilt,
            RollMultiplier = Vary(RollMultiplier, RollMultiplierVariance, random.NextDouble()),
            Radius = radius,
            GrowthRate = plan.GrowthRate,
            PersistentDepth = persistentDepth,
            SteamDepth = steamDepth,
            SteamEvaporationSeconds = plan.SteamEvaporationSeconds,
            Buoyancy = plan.Buoyancy,
            Bounciness = Bounciness,
            LifeLength = life,
            // Staggered per particle so a source's fade-out is not one event
            // spreading outward at one speed.
            SourceLossFadeOutSeconds = Vary(
                SourceLossFadeOutSeconds,
                SourceLossFadeOutVarianceSeconds,
                random.NextDouble()),
            ContentLayer = plan.ContentLayer,
            // Soot tints the base colour; tar and steam, each with its own
            // tint, mix into the highlight.
            ColorRed = sootChannel,
            ColorGreen = sootChannel,
            ColorBlue = sootChannel,
            HighlightRed = SphereParticleMotion.MixChannel(tarRed, steamChannel, steamShare),
            HighlightGreen = SphereParticleMotion.MixChannel(tarGreen, steamChannel, steamShare),
            HighlightBlue = SphereParticleMotion.MixChannel(tarBlue, steamChannel, steamShare),
            HighlightShare = (byte)(paleShare * 255f + 0.5f)
        };
    }

    /// <summary>
    /// A per-particle brightness multiplier between
    /// <see cref="MinimumContentTint"/> and <see cref="MaximumContentTint"/>.
    /// </summary>
    public static float ContentTint(double roll)
    {
        // A NaN roll uses the midpoint, giving tint 0.965; rolls outside 0–1 are clamped.
        double clamped = double.IsNaN(roll) ? 0.5 : Math.Clamp(roll, 0.0, 1.0);
        return MinimumContentTint + (MaximumContentTint - MinimumContentTint) * (float)clamped;
    }

    /// <summary>
    /// Scales one colour channel by a tint, with rounding, saturating at 255. A negative tint gives
    /// 0, and a non-finite tint leaves the channel as is. For example, tar red 162 × 1.33 + 0.5
    /// truncates to 215.
    /// </summary>
    public static byte TintedChannel(byte channel, float tint)
    {
        float multiplier = float.IsFinite(tint) ? Math.Max(tint, 0f) : 1f;
        return (byte)Math.Clamp(channel * multiplier + 0.5f, 0f, 255f);
    }

    /// <summary>
    /// Extinction depth one sphere gets when the matter is split over
    /// <paramref name="count"/> spheres of radius <paramref name="radius"/>;
    /// zero without spheres or without a valid radius.
    /// </summary>
    public static float DepthPerSphere(float matter, int count, float radius)
    {
        // The negated comparison also rejects a NaN radius.
        if (count <= 0 || !(radius > 0f) || !float.IsFinite(radius)) return 0f;
        float safeMatter = SphereParticleMotion.NonNegativeFinite(matter);
        // Matter 16.4 in one sphere of radius 0.4 gives 0.105 × 16.4 / 0.16 ≈ 10.8.
        return MassExtinction * safeMatter / (count * radius * radius);
    }

    /// <summary>
    /// The sphere's life from how long it stays visible: the maximum life when
    /// it is still visible then, otherwise the age at which it turns
    /// invisible, found by bisection and floored at the shortest particle.
    /// </summary>
    public static float LifeFromVisibility(
        float persistentDepth,
        float steamDepth,
        float startRadius,
        float growthRate,
        float steamEvaporationSeconds)
    {
        // Soot and tar stay; only steam evaporates.
        if (DepthAfter(
            MaximumParticleSeconds,
            persistentDepth,
            steamDepth,
            startRadius,
            growthRate,
            steamEvaporationSeconds) >= InvisibleDepth) return MaximumParticleSeconds;
        // Bisect over 0–8 s. lowSeconds stays an age that is still visible and highSeconds one
        // already invisible, which holds as long as depth only falls with age.
        float lowSeconds = 0f;
        float highSeconds = MaximumParticleSeconds;
        for (int step = 0; step < LifeSearchSteps; step++)
        {
            float middle = (lowSeconds + highSeconds) / 2f;
            if (DepthAfter(
                middle,
                persistentDepth,
                steamDepth,
                startRadius,
                growthRate,
                steamEvaporationSeconds) >= InvisibleDepth) lowSeconds = middle;
            else highSeconds = middle;
        }
        // The invisible bound is returned and floored at 4 s, so even a faint sphere lives the
        // shortest life.
        return Math.Max(highSeconds, ShortestParticleSeconds);
    }

    /// <summary>
    /// The growth rate that keeps a sphere visible for at least the shortest
    /// particle life. A rate that already does passes through unchanged; zero
    /// when even no growth keeps it visible; otherwise the largest rate that
    /// does is found by bisection.
    /// </summary>
    public static float GrowthForMinimumLife(
        float persistentDepth,
        float steamDepth,
        float startRadius,
        float growthRate,
        float steamEvaporationSeconds)
    {
        // A zero, negative or NaN rate comes back as zero growth.
        if (!(growthRate > 0f) || !float.IsFinite(growthRate)) return 0f;
        if (!(startRadius > 0f) || !float.IsFinite(startRadius)) return 0f;
        if (!float.IsFinite(persistentDepth)
            || !float.IsFinite(steamDepth)
            || !float.IsFinite(steamEvaporationSeconds)) return 0f;
        // If the sphere is still visible at 4 s with the given rate, the rate is kept.
        if (DepthAfter(
            ShortestParticleSeconds,
            persistentDepth,
            steamDepth,
            startRadius,
            growthRate,
            steamEvaporationSeconds) >= InvisibleDepth) return growthRate;
        // Even without growth the sphere turns invisible too soon.
        if (DepthAfter(
            ShortestParticleSeconds,
            persistentDepth,
            steamDepth,
            startRadius,
            0f,
            steamEvaporationSeconds) < InvisibleDepth) return 0f;
        // Bisect between zero, known to be visible at 4 s, and the given rate, known to be
        // invisible; 12 halvings pin the rate to 1/4096 of it.
        float lowRate = 0f;
        float highRate = growthRate;
        for (int step = 0; step < LifeSearchSteps; step++)
        {
            float middle = (lowRate + highRate) / 2f;
            if (DepthAfter(
                ShortestParticleSeconds,
                persistentDepth,
                steamDepth,
                startRadius,
                middle,
                steamEvaporationSeconds) >= InvisibleDepth)
                lowRate = middle;
            else highRate = middle;
        }
        // The lower bound is returned, so the result always still passes the 4 s check.
        return lowRate;
    }

    private static float DepthAfter(
        float seconds,
        float persistentDepth,
        float steamDepth,
        float startRadius,
        float growthRate,
        float steamEvaporationSeconds)
    {
        // The radius grows by the rate, and the steam depth is reduced by the fraction left after
        // evaporation; OpticalDepth then combines both with the start radius.
        float radius = SphereParticleMotion.RadiusAt(startRadius, growthRate, seconds);
        float remaining = SphereParticleMotion.SteamRemaining(seconds, steamEvaporationSeconds);
        float steam = SphereParticleMotion.NonNegativeFinite(steamDepth) * remaining;
        return SphereParticleMotion.OpticalDepth(
            persistentDepth,
            steam,
            startRadius,
            radius);
    }

    /// <summary>
    /// The start radius widens with the blocks the plume has risen above its
    /// source, less so when confined.
    /// </summary>
    private static float StartRadius(
        float parcelRadius,
        float sourceHeight,
        int highestHeight,
        float confinement)
    {
        // A non-finite source height gives no widening, and a highest point below the source
        // counts as zero rise.
        float blocksRisen = float.IsFinite(sourceHeight)
            ? Math.Max(highestHeight - sourceHeight, 0f)
            : 0f;
        // A parcel radius of 0.4 risen 2 blocks outdoors gives 0.4 × (1 + 0.6 × 2) = 0.88 before
        // ClampedRadius.
        return SphereParticleMotion.ClampedRadius(parcelRadius * (1f
            + PlumeWideningPerBlock * blocksRisen * confinement));
    }

    /// <summary>
    /// Number of spheres: one per ten amount units, but no more than keeps
    /// each sphere at least faintly dense, and between one and
    /// <see cref="MaximumSpheresPerTick"/>.
    /// </summary>
    private static int SphereCountFor(
        in SmokeParcelAppearance appearance,
        float startRadius)
    {
        float matter = appearance.PersistentMatter + appearance.SteamMatter;
        // Amount 40 rounds to 4 spheres.
        float sizeOrder = MathF.Round(appearance.Amount * ParticlesPerAmount);
        // This is how many spheres the matter could fill at 0.3 depth each. Matter 30 at radius
        // 0.88 gives about 4.07 depth for one sphere, so 13.
        float budgetOrder =
            MathF.Floor(DepthPerSphere(matter, 1, startRadius) / FaintestParticleDepth);
        // The smaller count wins, here 4.
        float count = Math.Min(sizeOrder, budgetOrder);
        if (!float.IsFinite(count)) return 1;
        // At least one sphere even with no matter, and at most 24.
        return (int)Math.Clamp(count, 1f, MaximumSpheresPerTick);
    }

    private static float CondensedShare(float temperature)
    {
        // Position from 200 down to 60 degrees, mapped to 0–1; 95 degrees gives 0.75.
        float hotShare = Math.Clamp(
            (SteamVisibleBelow - temperature)
            / (SteamVisibleBelow - SteamFullyCondensedAt),
            0f, 1f);
        // Smoothstep eases both ends, turning 0.75 into 0.84.
        return hotShare * hotShare * (3f - 2f * hotShare);
    }

    private static float EvaporationSeconds(float environment, bool outside)
    {
        // Air at or below 10 degrees adds nothing; 30 degrees adds 1.
        float vaporPressure = Math.Max(environment - EvaporationNeutralTemperature, 0f)
            / EvaporationDoublingDegrees;
        // So 30 degrees gives 2.5 / 2 = 1.25 s indoors and 0.875 s outdoors.
        float evaporation = SteamEvaporationSeconds
            / (1f + vaporPressure)
            * (outside ? OutdoorEvaporationShare : 1f);
        // A non-finite result falls to the 0.1 s floor.
        if (!float.IsFinite(evaporation)) return ShortestEvaporationSeconds;
        return Math.Max(evaporation, ShortestEvaporationSeconds);
    }

    private static float FiniteOrZero(float value)
    {
        if (!float.IsFinite(value)) return 0f;
        return value;
    }

    /// <summary>
    /// Maps a 0–1 roll to the range base − variance to base + variance, never below zero. A
    /// non-finite base gives 0; a NaN roll or non-finite variance gives the base itself.
    /// </summary>
    public static float Vary(float baseValue, float variance, double roll)
    {
        if (!float.IsFinite(baseValue)) return 0f;
        if (!float.IsFinite(variance) || double.IsNaN(roll)) return baseValue;
        float signed = variance * (float)(Math.Clamp(roll, 0.0, 1.0) * 2.0 - 1.0);
        return Math.Max(baseValue + signed, 0f);
    }

    /// <summary>
    /// Sphere velocity: the parcel's drift capped per axis — 0.4 horizontally
    /// indoors, 0.9 outdoors and vertically — plus the spread horizontally,
    /// with the buoyant rise combined into the vertical axis.
    /// </summary>
    public static void Velocity(
        double motionX,
        double motionY,
        double motionZ,
        float buoyancy,
        float environmentTemperature,
        bool outside,
        float spread,
        out float velocityX,
        out float velocityY,
        out float velocityZ)
    {
        float horizontal = outside ? OutdoorDriftCap : IndoorDriftCap;
        // Spread is added as the same constant to X and Z; PlanSpheres passes zero.
        float spreadHorizontal = float.IsFinite(spread) ? spread : 0f;
        velocityX = Drift(motionX, horizontal) + spreadHorizontal;
        // A drift may add to the buoyant rise but never hold it back.
        velocityY = StrongerAlongBuoyancy(
            Drift(motionY, OutdoorDriftCap),
            Rise(buoyancy, environmentTemperature));
        velocityZ = Drift(motionZ, horizontal) + spreadHorizontal;
    }

    /// <summary>
    /// The sustained upward acceleration a sphere gets from its buoyancy.
    /// </summary>
    public static float BuoyancyAcceleration(float buoyancy)
    {
        // Non-finite buoyancy gives no acceleration.
        if (!float.IsFinite(buoyancy)) return 0f;
        return buoyancy * BuoyancyAccelerationScale;
    }

    // NaN drift counts as none.
    private static float Drift(double component, float cap) =>
        double.IsNaN(component) ? 0f : (float)Math.Clamp(component, -cap, cap);

    /// <summary>
    /// Buoyant rise in blocks per second, linear in buoyancy and saturating at
    /// <see cref="MaximumSpeed"/>; the ramp shortens as the air warms towards
    /// <see cref="FullRiseSmokeTemperature"/>.
    /// </summary>
    private static float Rise(float buoyancy, float environmentTemperature)
    {
        if (!float.IsFinite(buoyancy)) return 0f;
        // This is the buoyancy needed for full speed. In 20-degree air it is (300 − 20) / 1.3 ≈
        // 215, so buoyancy 107.7 rises at 0.45.
        float rampHeight = (FullRiseSmokeTemperature - environmentTemperature) / 1.3f;
        // Air at 300 degrees or above, or a NaN temperature, gives full speed in buoyancy's
        // direction, and none at zero buoyancy.
        if (!(rampHeight > 0)) return Math.Sign(buoyancy) * MaximumSpeed;
        return Math.Clamp(
            MaximumSpeed * buoyancy / rampHeight,
            -MaximumSpeed,
            MaximumSpeed);
    }

    /// <summary>
    /// The larger axis speed in the rise's direction: an opposing drift must
    /// not tilt a rising particle downward.
    /// </summary>
    private static float StrongerAlongBuoyancy(float drift, float rise)
    {
        // Without rise, the drift alone sets the speed.
        if (rise == 0f) return drift;
        if (!(rise > 0f)) return Math.Min(drift, rise);
        // A rise of 0.3 with drift −0.5 gives 0.3; with drift 0.8 it gives 0.8.
        return Math.Max(drift, rise);
    }
}
