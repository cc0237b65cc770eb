/*
 * Vents smoke from an entity configured through this behavior's attributes, on the server only.
 * Initialize parses the attributes once per entity code into a cached config. AfterInitialized
 * then binds the named members of the entity or its behaviors into delegates and schedules the
 * tick only when every binding succeeds. Each tick checks the switches and the chunk, turns the
 * production getter into a whole amount and accumulates it. Once a parcel is stored, it samples
 * the temperature and vents from a model point or from the top of the selection box.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using RealSmoke.Config;

namespace RealSmoke;

/// <summary>
/// Vents smoke from an entity configured through the behavior's attributes
/// (<see cref="EntitySmokeEmitterConfig"/>). The rate, the temperature and
/// whether it smokes may be read from named members of the entity or of its
/// <see cref="Entity.SidedProperties"/> behaviors, bound once after
/// initialization. Server side only.
/// </summary>
public class EntityBehaviorRealSmokeEmitter : EntityBehavior {
    public const string Code = "realsmokeemitter";

    private const float DefaultEntitySize = 1f;

    /// <summary>
    /// The share of the selection box height the model matrix pivots at.
    /// </summary>
    private const float PivotShareOfSelectionHeight = 0.5f;

    private const int MatrixSize = 16;

    /// <summary>
    /// These static scratch objects are shared by all instances and are fully rewritten before
    /// every use.
    /// </summary>
    private static readonly float[] ModelMatrix = new float[MatrixSize];
    private static readonly Vec3d EmitPoint = new Vec3d();
    // Scratch for the host chunk check; see EntityBehaviorRealSmokeCarried.
    private static readonly BlockPos EmitterBlock = new BlockPos(0);

    /// <summary>
    /// Each entity code and field is warned about once per session: naming
    /// its missing or mistyped member for every entity would flood the log.
    /// </summary>
    private static readonly HashSet<string> WarnedMissingMembers = new HashSet<string>();

    private Vintagestory.API.Server.ICoreServerAPI sapi;
    private EmitterTickSchedule tickSchedule;
    private RealSmoke.Smoke.Simulation.SmokeController smokeController;
    private System.Action<float> scheduledTick;
    // The parsed attribute config and the getters bound from it in
    // AfterInitialized. The tick reads no attribute and does no reflection.
    private EntitySmokeEmitterConfig config;
    /// <summary>
    /// Set only by TryBindMembers; when any binding fails the tick is never scheduled, so these are
    /// not null when OnScheduledTick runs.
    /// </summary>
    private System.Func<bool> isSmoking;
    // The production member, or the configured constant.
    private System.Func<float> smokeProduction;
    // The configured constant, or the mapped temperature member.
    private System.Func<int> smokeTemperature;
    // Smoke made but not yet emitted, carried between ticks.
    private int storedSmoke;

    public EntityBehaviorRealSmokeEmitter(Entity entity) : base(entity) { }

    public override string PropertyName() => Code;

    public override void Initialize(EntityProperties properties, JsonObject attributes) {
        base.Initialize(properties, attributes);
        sapi = entity.Api as ICoreServerAPI;
        if (sapi == null)
            return;

        string entityCode = entity.Code.ToString();
        // A parse failure caches null, so an entity type with a bad config warns once and is never
        // parsed again this session.
        config = ConfigCache<EntitySmokeEmitterConfig>.GetOrCreate(entityCode, () => {
            EntitySmokeEmitterConfig.TryParse(
                attributes, entityCode, message => sapi.Logger.Warning(message), out var compiled);
            // Null on purpose: config == null is "not configured" below.
            return compiled;
        });
    }

    public override void AfterInitialized(bool onFirstSpawn) {
        base.AfterInitialized(onFirstSpawn);
        // Without a config, or with a member that cannot be bound, no tick is scheduled. The
        // despawn removal then does nothing because tickSchedule is still null.
        if (config == null || !TryBindMembers())
            return;

        var modSystem = sapi.ModLoader.GetModSystem<ModSystem>(true);
        tickSchedule = modSystem.EmitterTickSchedule;
        smokeController = modSystem.SmokeController;
        scheduledTick = OnScheduledTick;
        tickSchedule.Add(scheduledTick);
    }

    public override void OnEntityDespawn(EntityDespawnData despawn) {
        tickSchedule?.Remove(scheduledTick);
        base.OnEntityDespawn(despawn);
    }

    private void OnScheduledTick(float deltaTime) {
        // isSmoking runs first, before the chunk check, on every tick. A smoking entity whose
        // chunk is not fully loaded keeps its stored smoke until the chunk loads.
        if (!RealSmokeConfig.Instance.Enabled || !entity.Alive ||
            !isSmoking.Invoke()) {
            return;
        }
        if (!sapi.World.IsFullyLoadedChunk(EmitterBlock.Set(
                entity.Pos.X, entity.Pos.Y, entity.Pos.Z))) {
            return;
        }

        // The getter may return a fraction, which WholeSmokeProduction turns into a whole amount.
        // The small emitter test below therefore sees the same number that is accumulated.
        int production = SmokeUtils.WholeSmokeProduction(smokeProduction.Invoke());
        if (RealSmokeConfig.Instance.DisableSmallEmitters &&
            SmokeUtils.IsSmallEmitter(production)) {
            return;
        }

        // Accumulated per tick while smoking, vented once a whole parcel is
        // stored.
        if (!SmokeUtils.AccumulateCappedAtOneParcel(
                ref storedSmoke,
                production,
                RealSmokeConfig.Instance.SmokeMultiplier,
                sapi.World.Rand.NextSingle)) {
            return;
        }

        SetEmitPoint();
        // The temperature getter runs only on ticks that actually vent.
        SmokeUtils.TryVentFromMovingSource(
            sapi.World.BlockAccessor,
            smokeController,
            sapi.World.Rand,
            EmitPoint,
            entity.Pos.Motion,
            smokeTemperature.Invoke(),
            ref storedSmoke);
    }

    /// <summary>
    /// Binds the configured members on the entity or one of its
    /// <see cref="Entity.SidedProperties"/> behaviors: <c>isSmoking</c> to a
    /// bool getter (the entity smokes always when none is configured), the
    /// smoke production to its constant or to a number getter, and the
    /// temperature through <see cref="SmokeTemperatureGetter"/>. False, with a
    /// warning, when a configured member is not found.
    /// </summary>
    private bool TryBindMembers() {
        // The entity comes first, so a member on the entity wins over a member of the same name on
        // one of its behaviors.
        var targets = new List<object> { entity };
        targets.AddRange(entity.SidedProperties.Behaviors);

        isSmoking = config.IsSmoking != null
            ? ReflectionHelper.FirstGetter<System.Func<bool>>(
                targets, target => ReflectionHelper.CreateGetter<bool>(target, config.IsSmoking))
            : () => true;
        // A configured constant is captured in a lambda, so the tick calls a delegate either way
        // and never branches on the config.
        smokeProduction = config.SmokeProduction is { } production
            ? () => production
            : ReflectionHelper.FirstGetter<System.Func<float>>(
                targets, target => ReflectionHelper.CreateNumberGetter(target, config.SmokeProductionFunction));
        smokeTemperature = SmokeTemperatureGetter(targets);

        // A single & is used, not &&, so all three checks run and a config with several bad names
        // warns about every one of them in one pass. A field given as a constant has a non-null
        // getter, so it never warns.
        return IsBound(
                isSmoking,
                "isSmoking",
                config.IsSmoking) &
            IsBound(
                smokeProduction,
                "smokeProductionFunction",
                config.SmokeProductionFunction) &
            IsBound(
                smokeTemperature,
                "temperatureFunction",
                config.TemperatureFunction);
    }

    /// <summary>
    /// The configured constant temperature, else the first number getter
    /// named by <c>temperatureFunction</c>, mapped through
    /// <see cref="SmokeEmitterConfigurator.SmokeTemperature"/>; null when
    /// no such member is found.
    /// </summary>
    private System.Func<int> SmokeTemperatureGetter(List<object> targets) {
        if (config.SmokeTemperature is { } constantTemperature)
            return () => constantTemperature;

        var fireTemperature = ReflectionHelper.FirstGetter<System.Func<float>>(
            targets, target => ReflectionHelper.CreateNumberGetter(target, config.TemperatureFunction));
        return fireTemperature == null
            ? null
            : () => SmokeEmitterConfigurator.SmokeTemperature(fireTemperature());
    }

    /// <summary>
    /// Warns, once per entity code and field, when a configured member names
    /// neither the entity nor any of its behaviors: a mistyped name would
    /// otherwise leave the entity smokeless with nothing to show why.
    /// </summary>
    private bool IsBound(System.Delegate getter, string field, string memberName) {
        if (getter != null)
            return true;

        string entityCode = entity.Code.ToString();
        // HashSet.Add returns false for a key already present, which stops the warning from
        // repeating for later entities of the same type.
        if (WarnedMissingMembers.Add($"{entityCode} {field}")) {
            sapi.Logger.Warning(
                $"RealSmoke: {Code}.{field} on {entityCode} names '{memberName}', " +
                "which neither the entity nor any of its behaviors has as a member of " +
                "the right type; the entity gives no smoke.");
        }
        return false;
    }

    /// <summary>
    /// Emits from the configured model point, falling back to the top of the
    /// selection box when none is configured or it does not resolve. Read
    /// every tick, so it follows the entity's movement and rotation.
    /// </summary>
    private void SetEmitPoint() {
        // A configured point that fails to transform falls back to the selection box top on that
        // tick, and the next tick tries the model point again.
        if (config.EmitFrom == null || !TrySetModelEmitPoint())
            SetSelectionTopEmitPoint();
    }

    /// <summary>
    /// Builds the entity's model matrix from its yaw, pitch and roll, its
    /// shape's rotations, its size and the pivot height, and transforms the
    /// configured <c>emitFrom</c> point through it. Returns false for a point
    /// that does not resolve, so the caller falls back.
    /// </summary>
    private bool TrySetModelEmitPoint() {
        var entityPos = entity.Pos;
        var client = entity.Properties.Client;
        var shape = client?.Shape;
        // Yaw, pitch and roll come from the live position, so the point follows the entity's
        // rotation. Shape rotations default to 0 and size defaults to 1 when there is no client
        // shape.
        CarriedSmokePlacement.LoadEntityModelMatrix(ModelMatrix,
            entityPos.Yaw, entityPos.Pitch, entityPos.Roll,
            shape?.rotateX ?? 0, shape?.rotateY ?? 0, shape?.rotateZ ?? 0,
            client?.Size ?? DefaultEntitySize,
            entity.SelectionBox.Y2 * PivotShareOfSelectionHeight);
        if (!CarriedSmokePlacement.TryTransformModelPoint(
                ModelMatrix, config.EmitFrom,
                out double dx, out double dy, out double dz)) {
            return false;
        }
        EmitPoint.Set(entityPos.X + dx, entityPos.Y + dy, entityPos.Z + dz);
        return true;
    }

    /// <summary>
    /// The emit point at the top of the entity's selection box, the point
    /// <see cref="SetEmitPoint"/> falls back to.
    /// </summary>
    private void SetSelectionTopEmitPoint() {
        var entityPos = entity.Pos;
        // Example: an entity standing at Y 64 with a selection box 1.8 high emits at Y 65.8.
        EmitPoint.Set(entityPos.X, entityPos.Y + entity.SelectionBox.Y2, entityPos.Z);
    }
}
