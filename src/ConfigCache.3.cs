/*
 * Memoizes compiled configs in a static dictionary keyed by configKey, so each key is compiled
 * once and all later callers share that instance.
 */
using Vintagestory.GameContent;

namespace RealSmoke;

using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

public class ConfigCache
{
    private static readonly Dictionary<string, ICompiledConfig> _cache = new();

    public static TCompiledConfig GetOrCreate<TConfig, TCompiledConfig>(
        string configKey,
        TConfig jsonConfig,
        BlockEntity blockEntity,
        IConfiguratorFactory<TConfig, TCompiledConfig> factory
    )
        where TConfig : IJsonConfig
        where TCompiledConfig : ICompiledConfig
    {
        // Only the first call for a key uses its jsonConfig and blockEntity; later calls ignore
        // both.
        if (!_cache.TryGetValue(configKey, out var compiledConfig))
        {
            compiledConfig = factory.CreateCompiledConfig(jsonConfig, blockEntity);
            _cache[configKey] = compiledConfig;
        }

        return (TCompiledConfig)compiledConfig;
    }
}
