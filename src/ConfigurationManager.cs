/*
 * Looks up a registered factory by config type string and hands it to ConfigCache, which compiles
 * and caches the result per key; the static constructor registers the smoke emitter and gas pump
 * factories before any lookup.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace RealSmoke;

public class ConfigurationManager
{
    private static readonly Dictionary<string, object> _factories = [];

    static ConfigurationManager()
    {
        RegisterFactory(new SmokeEmitterConfiguratorFactory());
        RegisterFactory(new GasPumpConfiguratorFactory());
    }

    public static void RegisterFactory<TConfig, TCompiledConfig>(
        IConfiguratorFactory<TConfig, TCompiledConfig> factory
    )
        where TConfig : IJsonConfig
        where TCompiledConfig : ICompiledConfig
    {
        // Keyed by the factory's own ConfigType, so a second factory for the same type replaces
        // the first.
        _factories[factory.ConfigType] = factory;
    }

    public static TCompiledConfig GetOrCreateConfig<TConfig, TCompiledConfig>(
        string configType,
        string configKey,
        TConfig jsonConfig,
        BlockEntity blockEntity
    )
        where TConfig : IJsonConfig
        where TCompiledConfig : ICompiledConfig
    {
        if (!_factories.TryGetValue(configType, out object factoryObj))
        {
            throw new InvalidOperationException($"No factory registered for config type: {configType}");
        }

        // This cast throws if the caller's generic arguments differ from those the factory was
        // registered with.
        var factory = (IConfiguratorFactory<TConfig, TCompiledConfig>)factoryObj;

        return ConfigCache.GetOrCreate(configKey, jsonConfig, blockEntity, factory);
    }
}
