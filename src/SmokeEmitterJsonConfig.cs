/*
 * Reads a smoke emitter's block JSON once into fixed settings, then turns those settings into
 * delegates bound to each block object at run time. SmokeEmitterJsonConfig parses the plain values
 * and an ordered list of emit points keyed by block code path. SmokeEmitterConfigurator.Compile
 * copies the plain values into a CompiledSmokeConfig and resolves the emit point for one code path
 * and facing. It also builds three factories; each takes a target object later, finds the named
 * member by reflection and throws when it is absent. Every temperature, fixed or read live, passes
 * through SmokeTemperature, so all emitters share one heat-to-smoke mapping.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace RealSmoke
{
    /// <summary>
    /// Configuration parser and processor for the RealSmoke mod.
    /// Parses JSON configuration for smoke emitter blocks (e.g., bucket fire, gas pump).
    /// </summary>
    public class SmokeEmitterJsonConfig
    {
        /// <summary>
        /// emitFrom values are written in voxels; dividing by 16 turns a voxel coordinate of 8 into
        /// half a block.
        /// </summary>
        private const float VoxelsPerBlock = 16f;
        /// <summary>
        /// Key given to the plain emitFrom point. It is appended after every emitFromByType entry,
        /// so the per-type entries come earlier in the array that FirstMatch searches.
        /// </summary>
        private const string AnyBlockCode = "*";

        /// <summary>
        /// Pairs of block code path and raw voxel point, kept in the order they were read;
        /// EmitFromFor takes the first match.
        /// </summary>
        private readonly (string BlockCodePath, Vec3f EmitPoint)[] emitFromByType;

        /// <summary>
        /// Number of smoke particles produced per game second (e.g., 4 = slow smoky, 10 = real fire).
        /// </summary>
        public int SmokeProduction { get; }

        /// <summary>
        /// Attribute path that returns true when the emitter should produce smoke.
        /// Example: "isBurning" for bucket fire, "isWorking" for gas pump.
        /// </summary>
        public string IsSmoking { get; }

        /// <summary>
        /// Constant temperature to use for smoke (if specified).
        /// Cannot be used with TemperatureFunction.
        /// </summary>
        public int? ConstantTemperature { get; }

        /// <summary>
        /// Attribute path or method that returns the temperature (float) dynamically.
        /// Example: "fireTemperature" for bucket fire, "exhaustTemperature" for gas pump.
        /// </summary>
        public string TemperatureFunction { get; }

        /// <summary>
        /// How many blocks above the parcel to release smoke at.
        /// -1 = at center, 1 = one block above, etc.
        /// </summary>
        public int VentAbove { get; }

        /// <summary>
        /// When true, ventAbove is tried downward only after that column has no
        /// smoke-passable block above the emitter. If upward is impossible, sideways
        /// remains possible when configured.
        /// </summary>
        public bool MultiVent { get; }

        /// <summary>
        /// Whether the emitter can vent horizontally when above is not usable.
        /// </summary>
        public bool CanVentSideways { get; }

        /// <summary>
        /// Whether the emitter can vent through the wall directly in front of it.
        /// </summary>
        public bool CanVentFront { get; }

        /// <summary>
        /// Method on the block class that extinguishes the emitter.
        /// Example: "CoolNow" for bucket fire, "KillFire" for gas pump.
        /// </summary>
        public string ExtinguishFunction { get; }

        /// <summary>
        /// Whether <see cref="VentAbove"/> may vent through a solid cover directly above the emitter.
        /// The raised release point keeps the exit clear of the cover's top face.
        /// </summary>
        public bool VentAboveCover { get; }

        /// <summary>
        /// Attribute holding the facing variant, e.g. the bucket's "orientation".
        /// </summary>
        public string FacingVariant { get; }

        /// <summary>
        /// Constructs a SmokeEmitterJsonConfig from block properties.
        /// Reads and validates all configuration values from the JSON.
        /// </summary>
        /// <param name="properties">Block configuration JSON object</param>
        public SmokeEmitterJsonConfig(JsonObject properties)
        {
            // An absent smokeProduction reads as 0; AccumulateCappedAtOneParcel returns false for
            // any production of zero or less, so such an emitter never builds up smoke.
            SmokeProduction = properties["smokeProduction"].AsInt(0);
            IsSmoking = properties["isSmoking"].AsString(null);

            // Temperature settings - only one should be specified
            ConstantTemperature = properties["temperature"].Exists
                ? properties["temperature"].AsInt(0)
                : (int?)null;
            // Both temperature keys may be present; CreateTemperatureFunctionFactory then uses the
            // constant and ignores this one.
            TemperatureFunction = properties["temperatureFunction"].AsString(null);
            // Left null when absent; CreateExtinguishActionFactory then yields factories that
            // return a null action.
            ExtinguishFunction = properties["extinguishFunction"].AsString(null);
            // Defaults to 1, so an emitter with no ventAbove tries the block directly above it.
            VentAbove = properties["ventAbove"].AsInt(1);
            // multiVent, canVentFront and ventAboveCover default to false, while canVentSideways
            // defaults to true.
            MultiVent = properties["multiVent"].AsBool();
            CanVentSideways = properties["canVentSideways"].AsBool(true);
            CanVentFront = properties["canVentFront"].AsBool();
            VentAboveCover = properties["ventAboveCover"].AsBool();
            FacingVariant = properties["facingVariant"].AsString(null);
            // Read last because a malformed point throws, so a bad emitFrom fails while the config
            // is being built.
            emitFromByType = ReadEmitPoints(properties);
        }

        /// <summary>
        /// The voxel the smoke is released from for this block; null when only
        /// the block's center will do. Rotated with the facing when one is
        /// configured.
        /// </summary>
        public Vec3d EmitFromFor(string blockCodePath, string facing)
        {
            // Null when neither emitFromByType nor emitFrom matched this code path; the vent
            // position then uses its standard placement.
            Vec3f rawPoint = BlockVariantPoints.FirstMatch<Vec3f>(emitFromByType, blockCodePath, null);
            if (rawPoint == null) return null;

            (float blocksX, float blocksZ) = BlockVariantPoints.RotateToFacing(
                rawPoint.X / VoxelsPerBlock, rawPoint.Z / VoxelsPerBlock, facing);
            // Only X and Z are rotated, because a horizontal facing turns about the vertical axis.
            // Voxel (8, 4, 2) becomes (0.5, 0.25, 0.125) before rotation.
            return new Vec3d(blocksX, rawPoint.Y / VoxelsPerBlock, blocksZ);
        }

        /// <summary>
        /// Per-type entries are added first and the plain emitFrom last, which fixes the search
        /// order.
        /// </summary>
        private static (string BlockCodePath, Vec3f EmitPoint)[] ReadEmitPoints(JsonObject properties)
        {
            var points = new List<(string BlockCodePath, Vec3f EmitPoint)>();

            // Only a JSON object is read here; a missing key or any other token shape adds
            // nothing. Properties keep their document order.
            if (properties["emitFromByType"].Token is JObject byType)
            {
                foreach (JProperty variant in byType.Properties())
                {
                    points.Add((variant.Name, ReadEmitPoint(variant.Value)));
                }
            }

            JToken emitFrom = properties["emitFrom"].Token;
            if (emitFrom != null)
            {
                // Appended after the per-type entries, so a matching per-type point takes priority
                // over this one.
                points.Add((AnyBlockCode, ReadEmitPoint(emitFrom)));
            }

            return points.ToArray();
        }

        private static Vec3f ReadEmitPoint(JToken pointToken)
        {
            var rawPoint = new Vec3f();
            // TryReadPoint fills rawPoint in place; a false result means the token did not give
            // usable x, y and z.
            if (!CarriedSmokeConfig.TryReadPoint(pointToken, rawPoint))
            {
                throw new InvalidOperationException(
                    $"emitFrom needs finite voxel numbers for x, y and z, not {pointToken}");
            }

            return rawPoint;
        }
    }

    /// <summary>
    /// Compiled configuration for a smoke emitter block.
    /// Contains all runtime-ready configuration for creating smoke.
    /// </summary>
    public class CompiledSmokeConfig
    {
        /// <summary>
        /// Init-only values copied from the JSON config by Compile.
        /// </summary>
        public int SmokeProduction { get; init; }
        public int VentAbove { get; init; }
        public bool MultiVent { get; init; }
        public bool CanVentSideways { get; init; }
        public bool CanVentFront { get; init; }
        public bool VentAboveCover { get; init; }
        public Vec3d EmitFrom { get; init; }

        /// <summary>
        /// Each factory takes the block or block entity object and returns a delegate bound to it.
        /// Reflection runs once per target, and only the returned delegate runs on every tick.
        /// </summary>
        public Func<object, Func<bool>> IsSmokingFactory { get; init; }
        public Func<object, Func<int>> TemperatureFunctionFactory { get; init; }
        public Func<object, Action> ExtinguishActionFactory { get; init; }
        public CompiledSmokeConfig() { }
    }

    /// <summary>
    /// Configurator for smoke emitter blocks.
    /// Prepares runtime-ready getters and small extinguish actions.
    /// </summary>
    public class SmokeEmitterConfigurator
    {
        /// <summary>
        /// Floor for every smoke temperature and the block temperature at which the mapping starts.
        /// </summary>
        private const int MinimumSmokeTemperature = 150;
        /// <summary>
        /// Block heat above the 150 floor is divided by this factor.
        /// </summary>
        private const float BlockToSmokeTemperatureRatio = 3f;
        /// <summary>
        /// First argument passed to the block's CoolNow method.
        /// </summary>
        private const float CoolNowAmount = 1f;
        /// <summary>
        /// Passed to KillFire as its only argument.
        /// </summary>
        private const bool KillFireConsumesFuel = false;

        private readonly SmokeEmitterJsonConfig _config;

        /// <summary>
        /// Constructs a SmokeEmitterConfigurator.
        /// Stores configuration for runtime smoke-source preparation.
        /// </summary>
        /// <param name="config">Configuration for the smoke emitter block</param>
        public SmokeEmitterConfigurator(SmokeEmitterJsonConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Compiles the smoke emitter configuration into a CompiledSmokeConfig.
        /// Creates all runtime-ready factories and getters for smoke creation.
        /// Call this during block OnLoaded lifecycle.
        /// </summary>
        /// <param name="jsonConfig">JSON configuration to compile</param>
        /// <param name="blockCodePath">The emitter's block code path</param>
        /// <param name="facing">The emitter's resolved horizontal facing (N/E/S/W)</param>
        /// <returns>Compiled configuration with all runtime getters</returns>
        public static CompiledSmokeConfig Compile(
            SmokeEmitterJsonConfig jsonConfig,
            string blockCodePath, string facing)
        {
            // Exists only to build the three factories; each factory captures what it needs from
            // the config.
            var configurator = new SmokeEmitterConfigurator(jsonConfig);

            return new CompiledSmokeConfig
            {
                SmokeProduction = jsonConfig.SmokeProduction,
                VentAbove = jsonConfig.VentAbove,
                MultiVent = jsonConfig.MultiVent,
                CanVentSideways = jsonConfig.CanVentSideways,
                CanVentFront = jsonConfig.CanVentFront,
                VentAboveCover = jsonConfig.VentAboveCover,
                EmitFrom = jsonConfig.EmitFromFor(blockCodePath, facing),

                IsSmokingFactory = configurator.CreateIsSmokingFactory(),
                TemperatureFunctionFactory = configurator.CreateTemperatureFunctionFactory(),
                ExtinguishActionFactory = configurator.CreateExtinguishActionFactory()
            };
        }

        /// <summary>
        /// Maps a fire's block temperature onto smoke temperature (150 → 3× knee at 600).
        /// Shared by bucket fire, gas pump, and smokestack fuel-free heat sources.
        /// </summary>
        public static int SmokeTemperature(float blockTemperature)
        {
            // NaN and infinity fall back to the floor instead of reaching the cast.
            if (!float.IsFinite(blockTemperature))
            {
                return MinimumSmokeTemperature;
            }

            // Worked numbers: 600 gives (600 − 150) / 3 = 150, which equals the floor, so
            // everything up to 600 maps to 150. 900 gives 250 and 1200 gives 350. The cast
            // truncates, so 901 gives 250.
            return (int)Math.Max(
                MinimumSmokeTemperature,
                (blockTemperature - MinimumSmokeTemperature) / BlockToSmokeTemperatureRatio);
        }

        /// <summary>
        /// Creates a factory function for checking if the emitter is smoking.
        /// Uses the IsSmoking attribute path from configuration.
        /// </summary>
        public Func<object, Func<bool>> CreateIsSmokingFactory()
        {
            // The path is captured once; lookup happens each time the factory is given a target.
            string attribute = _config.IsSmoking;
            return (target) =>
            {
                // A null predicate throws, naming the target's type, so a misspelled attribute
                // shows up when the target is bound rather than at parse time.
                return BlockStatePredicate.Create(target, attribute)
                    ?? throw new InvalidOperationException(
                        $"Cannot find isSmoking attribute '{attribute}' on {target.GetType().Name} or its behaviors");
            };
        }

        /// <summary>
        /// Creates a factory function that returns a temperature getter.
        /// Supports both constant temperature and dynamic temperature function.
        /// </summary>
        public Func<object, Func<int>> CreateTemperatureFunctionFactory()
        {
            // The constant wins whenever temperature is present, even if temperatureFunction is
            // also set.
            if (_config.ConstantTemperature.HasValue)
            {
                // Mapped once here; temperature 900 becomes a fixed 250 for every target.
                int temperature = SmokeTemperature(_config.ConstantTemperature.Value);
                // The target is ignored because the value never changes.
                return (_) => () => temperature;
            }
            else if (!string.IsNullOrEmpty(_config.TemperatureFunction))
            {
                string fieldPath = _config.TemperatureFunction;
                return (targetObject) =>
                {
                    // Resolved once per target; the returned delegate maps the live reading on
                    // every call.
                    Func<float> realGetter = ReflectionHelper.CreateNumberGetter(targetObject, fieldPath);

                    if (realGetter != null)
                    {
                        return () => SmokeTemperature(realGetter());
                    }
                    else
                    {
                        throw new InvalidOperationException(
                            $"Cannot find temperatureFunction '{fieldPath}' on {targetObject.GetType().Name}");
                    }
                };
            }
            else
            {
                // Thrown while Compile runs, so an emitter with neither key cannot be compiled.
                throw new InvalidOperationException(
                    "Either 'temperature' or 'temperatureFunction' must be specified in JSON");
            }
        }

        /// <summary>
        /// Creates a factory function that extinguishes the emitter.
        /// Supports CoolNow (cool burning bucket fire) and KillFire (extinguish gas pump) methods.
        /// </summary>
        public Func<object, Action> CreateExtinguishActionFactory()
        {
            if (string.IsNullOrEmpty(_config.ExtinguishFunction))
            {
                // The factory itself exists, but it hands back a null action instead of a
                // delegate.
                return (targetObject) => null;
            }

            // Only these two method names are supported; any other value throws during Compile.
            switch (_config.ExtinguishFunction)
            {
                case "CoolNow":
                    return CreateCoolNowActionFactory();

                case "KillFire":
                    return CreateKillFireActionFactory();

                default:
                    throw new InvalidOperationException(
                        "Unknown extinguishFunction: " + _config.ExtinguishFunction);
            }
        }

        private static Func<object, Action> CreateCoolNowActionFactory()
        {
            return (targetObject) =>
            {
                // Looks up the overload that takes a float amount and an OnStackToCool callback.
                System.Reflection.MethodInfo method = ReflectionHelper.GetMethod(
                    targetObject, "CoolNow",
                    new Type[] { typeof(float), typeof(Vintagestory.GameContent.OnStackToCool) });

                if (method == null)
                {
                    throw new InvalidOperationException(
                        "Cannot find CoolNow function on " + targetObject.GetType().Name);
                }

                // The callback given to CoolNow ignores all of its arguments, so only the cooling
                // itself has an effect.
                return () => method.Invoke(targetObject, new object[]
                {
                    CoolNowAmount,
                    (Vintagestory.GameContent.OnStackToCool)((ItemSlot slot, Vec3d pos, float targettemp, bool sizzle) => { })
                });
            };
        }

        private static Func<object, Action> CreateKillFireActionFactory()
        {
            return (targetObject) =>
            {
                // Looks up the KillFire overload that takes a single bool.
                System.Reflection.MethodInfo method = ReflectionHelper.GetMethod(
                    targetObject, "KillFire", new Type[] { typeof(bool) });

                if (method == null)
                {
                    throw new InvalidOperationException(
                        "Cannot find KillFire function on " + targetObject.GetType().Name);
                }

                return () => method.Invoke(targetObject, new object[] { KillFireConsumesFuel });
            };
        }
    }
}
