/*
 * Caches one compiled config per key, compiling only on the first request for that key. Each
 * generic type argument has its own static dictionary. A null result is cached too, so the compile
 * delegate and any warnings it logs run once per key.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;

namespace RealSmoke;

/// <summary>
/// Compiled smoke config keyed by block or entity code, compiled once per
/// code and reused afterward.
/// </summary>
public static class ConfigCache<TCompiledConfig> where TCompiledConfig : class {
    private static readonly Dictionary<string, TCompiledConfig> compiledByCode =
        new();

    public static TCompiledConfig GetOrCreate(
        string configKey,
        Func<TCompiledConfig> compile) {
        if (!compiledByCode.TryGetValue(configKey, out var compiled)) {
            // No locking: two callers that miss at the same time can both compile, and the later
            // result overwrites the earlier one.
            compiled = compile();
            compiledByCode[configKey] = compiled;
        }
        return compiled;
    }
}
