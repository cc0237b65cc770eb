using System;
using System.Collections.Generic;

namespace RealSmoke;

/// <summary>
/// Compiles each configuration once per key and hands the cached result to every later request, so
/// blocks sharing a configuration do not compile it again.
/// </summary>
public static class ConfigCache<TCompiledConfig> where TCompiledConfig : class
{
    /// <summary>
    /// Static per closed type, so each compiled config type has its own cache; it is never cleared.
    /// </summary>
    private static readonly Dictionary<string, TCompiledConfig> compiledByBlockCode =
        new Dictionary<string, TCompiledConfig>();

    /// <summary>
    /// A null key throws from the dictionary; a compile returning null is cached as null.
    /// </summary>
    public static TCompiledConfig GetOrCreate(string configKey, Func<TCompiledConfig> compile)
    {
        if (!compiledByBlockCode.TryGetValue(configKey, out var compiled))
        {
            // If compiling throws, nothing is cached, so a later request retries it.
            compiled = compile();
            compiledByBlockCode[configKey] = compiled;
        }

        return compiled;
    }
}
