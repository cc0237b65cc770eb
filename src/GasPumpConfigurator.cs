/*
 * Turns gas pump block properties into a JSON config with defaults, then the factory copies those
 * values into a compiled config and adds an isWorking factory. That factory is called later with a
 * target object and returns a bool delegate, which is either constant or a reflected getter on the
 * target.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using System;
using System.Linq;

namespace RealSmoke;

public class GasPumpJsonConfig : IJsonConfig
{
    public string ConfigType => "GasPump";

    public string InputLocation { get; }
    public string[] OutputLocations { get; }
    public int OutputDistanceFromInput { get; }
    public int AmountLimit { get; }
    public string IsWorking { get; }

    public GasPumpJsonConfig(JsonObject properties)
    {
        InputLocation = properties["inputLocation"].AsString("below");
        // A missing outputLocations array falls back to a single "above" entry.
        OutputLocations = properties["outputLocations"].AsArray()?.Select(v => v.AsString())?.ToArray() ?? ["above"];
        OutputDistanceFromInput = properties["outputDistanceFromInput"].AsInt(1);
        AmountLimit = properties["amountLimit"].AsInt(64);
        // Defaults to the string "true", so a pump without the key always reports working.
        IsWorking = properties["isWorking"].AsString("true");
    }
}

public class CompiledGasPumpConfig : ICompiledConfig
{
    public string ConfigType => "GasPump";

    public string InputLocation { get; set; }
    public string[] OutputLocations { get; set; }
    public int OutputDistanceFromInput { get; set; }
    public int AmountLimit { get; set; }
    public Func<object, Func<bool>> IsWorkingFactory { get; set; }
}

public class GasPumpConfiguratorFactory : IConfiguratorFactory<GasPumpJsonConfig, CompiledGasPumpConfig>
{
    public string ConfigType => "GasPump";

    public CompiledGasPumpConfig CreateCompiledConfig(GasPumpJsonConfig jsonConfig, BlockEntity blockEntity)
    {
        var configurator = new GasPumpConfigurator(blockEntity, jsonConfig);

        return new CompiledGasPumpConfig
        {
            InputLocation = jsonConfig.InputLocation,
            OutputLocations = jsonConfig.OutputLocations,
            OutputDistanceFromInput = jsonConfig.OutputDistanceFromInput,
            AmountLimit = jsonConfig.AmountLimit,
            IsWorkingFactory = configurator.CreateIsWorkingFactory(),
        };
    }
}

public class GasPumpConfigurator(BlockEntity blockEntity, GasPumpJsonConfig config)
{
    private readonly BlockEntity _blockEntity = blockEntity;
    private readonly GasPumpJsonConfig _config = config;

    public Func<object, Func<bool>> CreateIsWorkingFactory()
    {
        // Null, empty or any casing of "true" gives a delegate that always returns true, and
        // "false" gives one that always returns false; every other value is treated as an
        // attribute name on the target.
        if (string.IsNullOrEmpty(_config.IsWorking) || _config.IsWorking.ToLower() == "true")
        {
            return _ => () => true;
        }

        if (_config.IsWorking.ToLower() == "false")
        {
            return _ => () => false;
        }

        string attribute = _config.IsWorking;

        // The getter lookup runs each time this outer function is called with a target, and a
        // missing attribute throws there rather than when the config is compiled.
        return target => ReflectionHelper.CreateBoolGetter(target, attribute) ??
                         throw new InvalidOperationException($"Cannot find isWorking attribute '{attribute}' on {target.GetType().Name}");
    }
}
