/*
 * Reads smoke emitter block properties and compiles them into plain vent settings plus three
 * factories. Each factory takes the target object later and returns a delegate: whether it is
 * smoking, its temperature, and an extinguish action. Which delegate is produced depends on which
 * JSON keys are set; reflection lookups happen when a factory is applied to a target, so a bad
 * attribute name throws then, while a missing temperature or unknown extinguish function throws
 * during compilation.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using System;

namespace RealSmoke;

public class SmokeEmitterJsonConfig : IJsonConfig
{
    public string ConfigType => "SmokeEmitter";

    public int SmokeProduction { get; }
    public string IsSmoking { get; }
    public int? ConstantTemperature { get; }
    public string TemperatureFunction { get; }
    public int VentAbove { get; }
    public bool MultiVent { get; }
    public bool CanVentSideways { get; }
    public bool CanVentFront { get; }
    public string ExtinguishFunction { get; }
    public int? ExtinguishParameter { get; }

    public SmokeEmitterJsonConfig(JsonObject properties)
    {
        // Without defaults, a missing smokeProduction reads as 0 and a missing isSmoking as null.
        SmokeProduction = properties["smokeProduction"].AsInt();
        IsSmoking = properties["isSmoking"].AsString();
        // Checked with Exists so an absent temperature stays null, distinct from an explicit 0.
        ConstantTemperature = properties["temperature"].Exists ? properties["temperature"].AsInt() : null;
        TemperatureFunction = properties["temperatureFunction"].AsString();
        ExtinguishFunction = properties["extinguishFunction"].AsString();
        VentAbove = properties["ventAbove"].AsInt(1);
        MultiVent = properties["multiVent"].AsBool(false);
        CanVentSideways = properties["canVentSideways"].AsBool(true);
        CanVentFront = properties["canVentFront"].AsBool(false);

        // Fixes the parameter per function, 1 for CoolNow and 0 for KillFire, and leaves it null
        // otherwise; the action factories read it.
        if (ExtinguishFunction == "CoolNow")
        {
            ExtinguishParameter = 1;
        }
        else if (ExtinguishFunction == "KillFire")
        {
            ExtinguishParameter = 0;
        }
    }
}

public class CompiledSmokeConfig : ICompiledConfig
{
    public string ConfigType => "SmokeEmitter";

    public int SmokeProduction { get; set; }
    public int VentAbove { get; set; }
    public bool MultiVent { get; set; }
    public bool CanVentSideways { get; set; }
    public bool CanVentFront { get; set; }

    public Func<object, Func<bool>> IsSmokingFactory { get; set; }
    public Func<object, Func<int>> TemperatureFunctionFactory { get; set; }
    public Func<object, Action> ExtinguishActionFactory { get; set; }
}


public class SmokeEmitterConfiguratorFactory : IConfiguratorFactory<SmokeEmitterJsonConfig, CompiledSmokeConfig>
{
    public string ConfigType => "SmokeEmitter";

    public CompiledSmokeConfig CreateCompiledConfig(SmokeEmitterJsonConfig jsonConfig, BlockEntity blockEntity)
    {
        var configurator = new SmokeEmitterConfigurator(blockEntity, jsonConfig);

        return new CompiledSmokeConfig
        {
            SmokeProduction = (int)Math.Ceiling((double)jsonConfig.SmokeProduction),
            VentAbove = jsonConfig.VentAbove,
            MultiVent = jsonConfig.MultiVent,
            CanVentSideways = jsonConfig.CanVentSideways,
            CanVentFront = jsonConfig.CanVentFront,
            IsSmokingFactory = configurator.CreateIsSmokingFactory(),
            TemperatureFunctionFactory = configurator.CreateTemperatureFunctionFactory(),
            ExtinguishActionFactory = configurator.CreateExtinguishActionFactory()
        };
    }
}

public class SmokeEmitterConfigurator(BlockEntity blockEntity, SmokeEmitterJsonConfig config)
{
    private readonly BlockEntity _blockEntity = blockEntity;
    private readonly SmokeEmitterJsonConfig _config = config;

    public Func<object, Func<bool>> CreateIsSmokingFactory()
    {
        // No isSmoking attribute means the emitter always smokes.
        if (string.IsNullOrEmpty(_config.IsSmoking))
        {
            return _ => () => true;
        }

        string attribute = _config.IsSmoking;

        // Hardcoded handling for TorchHolders
        if (this._blockEntity.GetType() == typeof(BlockEntityTorchHolder) && attribute == "Filled")
        {
            return target => () =>
                    ((target as BlockEntityTorchHolder)?.Block as BlockTorchHolder)?.Empty == false;
        }

        // Generic reflection-based approach for other cases
        return target => ReflectionHelper.CreateBoolGetter(target, attribute) ??
                         throw new InvalidOperationException($"Cannot find isSmoking attribute '{attribute}' on {target.GetType().Name} or its behaviors");
    }

    public Func<object, Func<int>> CreateTemperatureFunctionFactory()
    {
        if (_config.ConstantTemperature.HasValue)
        {
            // Quarters the configured value with integer division and floors it at 150: 1100 gives
            // 275, while 400 gives 100 and so 150.
            var temp = Math.Max(150, _config.ConstantTemperature.Value / 4);
            return _ => () => temp;
        }

        if (!string.IsNullOrEmpty(_config.TemperatureFunction))
        {
            string tempFunc = _config.TemperatureFunction;
            return targetObject =>
            {
                // The getter is resolved once per target; each call of the returned delegate
                // rereads it, quarters it, floors it at 150 and truncates to int.
                var getter = ReflectionHelper.CreateFloatGetter(targetObject, tempFunc)
                             ?? throw new InvalidOperationException($"Cannot find temperatureFunction '{tempFunc}' on {targetObject.GetType().Name}");
                return () => (int)Math.Max(150f, getter() / 4f);
            };
        }

        // Thrown while compiling, so ConfigCache stores nothing for that key and the next request
        // tries again.
        throw new InvalidOperationException("Either 'temperature' or 'temperatureFunction' must be specified in JSON");
    }

    public Func<object, Action> CreateExtinguishActionFactory()
    {
        if (string.IsNullOrEmpty(_config.ExtinguishFunction))
        {
            // The applied factory yields null instead of an action, so callers check for null
            // before invoking.
            return _ => null;
        }

        // Unknown names throw during compilation, before any target is seen.
        return _config.ExtinguishFunction switch
        {
            "CoolNow" => CreateCoolNowActionFactory(),
            "KillFire" => CreateKillFireActionFactory(),
            _ => throw new InvalidOperationException($"Unknown extinguishFunction: {_config.ExtinguishFunction}"),
        };
    }

    private Func<object, Action> CreateCoolNowActionFactory()
    {
        // The constructor sets the parameter to 1 for CoolNow, so the fallback matches it.
        int coolValue = _config.ExtinguishParameter ?? 1;
        return targetObject =>
        {
            var coolMethod = ReflectionHelper.GetMethod(targetObject, "CoolNow", new[] { typeof(int) })
                             ?? throw new InvalidOperationException($"Cannot find CoolNow function on {targetObject.GetType().Name}");
            // Invokes the target's CoolNow(int) through reflection on every run of the action.
            return () => coolMethod.Invoke(targetObject, new object[] { coolValue });
        };
    }

    private Func<object, Action> CreateKillFireActionFactory()
    {
        // KillFire's parameter is 0, so useFuel is false and KillFire(false) is invoked.
        bool useFuel = (_config.ExtinguishParameter ?? 0) != 0;
        return targetObject =>
        {
            var killFireMethod = ReflectionHelper.GetMethod(targetObject, "KillFire", new[] { typeof(bool) })
                                 ?? throw new InvalidOperationException($"Cannot find KillFire function on {targetObject.GetType().Name}");
            return () => killFireMethod.Invoke(targetObject, new object[] { useFuel });
        };
    }
}
