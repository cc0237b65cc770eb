/*
 * Parses a gas pump's JSON into settings with defaults, and Compile copies them into a
 * CompiledGasPumpConfig. During compilation the isWorking string becomes a factory that is later
 * given the pump object. The literals "true" and "false", matched without regard to case, become
 * constant answers. Any other value is treated as a member path and resolved by reflection on that
 * target, throwing when nothing matches.
 */
using System;
using System.Linq;
using Vintagestory.API.Datastructures;

namespace RealSmoke
{
    /// <summary>
    /// Configuration for gas pump blocks.
    /// Parses and processes JSON configuration for gas pump behavior.
    /// </summary>
    public class GasPumpJsonConfig
    {
        /// <summary>
        /// Key and default for the input side; an absent inputLocation means "below".
        /// </summary>
        private const string InputLocationKey = "inputLocation";
        private const string BelowInputLocation = "below";

        /// <summary>
        /// Location relative to the gas pump where fluid is placed.
        /// </summary>
        public string InputLocation { get; }

        /// <summary>
        /// Locations where fluid is output from the gas pump (can be multiple for branching).
        /// </summary>
        public string[] OutputLocations { get; }

        /// <summary>
        /// Distance from the gas pump to output the fluid.
        /// </summary>
        public int OutputDistanceFromInput { get; }

        /// <summary>
        /// Maximum amount of gas the pump can hold.
        /// </summary>
        public int AmountLimit { get; }

        /// <summary>
        /// Attribute path or method name that indicates if the gas pump is working.
        /// </summary>
        public string IsWorking { get; }

        /// <summary>
        /// Constructs a GasPumpJsonConfig from block properties.
        /// Reads and validates all configuration values from the JSON.
        /// </summary>
        /// <param name="properties">Block configuration JSON object</param>
        public GasPumpJsonConfig(JsonObject properties)
        {
            InputLocation = properties[InputLocationKey].AsString(BelowInputLocation);

            // AsArray gives null when the key is absent, which falls back to a single "above"
            // output. A present array keeps its order.
            JsonObject[] outputLocationsArray = properties["outputLocations"].AsArray();
            OutputLocations = outputLocationsArray?.Select(v => v.AsString(null)).ToArray()
                ?? new[] { "above" };
            // Defaults to one block between input and output.
            OutputDistanceFromInput = properties["outputDistanceFromInput"].AsInt(1);
            // Defaults to 64 when amountLimit is absent.
            AmountLimit = properties["amountLimit"].AsInt(64);
            // Defaults to the literal "true", so a pump without isWorking always counts as
            // working.
            IsWorking = properties["isWorking"].AsString("true");
        }
    }

    /// <summary>
    /// Compiled configuration for a gas pump block.
    /// Contains runtime-ready getters for isWorking.
    /// </summary>
    public class CompiledGasPumpConfig
    {
        public string InputLocation { get; init; }
        public string[] OutputLocations { get; init; }
        public int OutputDistanceFromInput { get; init; }
        public int AmountLimit { get; init; }
        public Func<object, Func<bool>> IsWorkingFactory { get; init; }

        /// <summary>
        /// Creates a compiled configuration from a JSON configuration.
        /// </summary>
        public static CompiledGasPumpConfig Compile(GasPumpJsonConfig jsonConfig)
        {
            return new CompiledGasPumpConfig
            {
                InputLocation = jsonConfig.InputLocation,
                OutputLocations = jsonConfig.OutputLocations,
                OutputDistanceFromInput = jsonConfig.OutputDistanceFromInput,
                AmountLimit = jsonConfig.AmountLimit,
                IsWorkingFactory = CreateIsWorkingFactory(jsonConfig.IsWorking)
            };
        }

        private static Func<object, Func<bool>> CreateIsWorkingFactory(string isWorking)
        {
            // Null, empty and any casing of "true" all produce a getter that always answers true.
            if (string.IsNullOrEmpty(isWorking) || isWorking.ToLower() == "true")
            {
                return (target) => () => true;
            }

            // Any casing of "false" produces a getter that always answers false.
            if (isWorking.ToLower() == "false")
            {
                return (target) => () => false;
            }

            return (target) =>
            {
                // Resolved once per target; a path that finds no bool member throws, naming the
                // target's type.
                return ReflectionHelper.CreateGetter<bool>(target, isWorking)
                    ?? throw new InvalidOperationException(
                        $"Cannot find isWorking attribute '{isWorking}' on {target.GetType().Name}");
            };
        }
    }
}
