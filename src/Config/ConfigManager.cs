/*
 * Loads ModConfig/realsmoke.json into RealSmokeConfig.Instance once per process, writes it back so
 * new fields appear, and re-reads it on the server's one-second poll only when the file changed on
 * disk (last write time and length), so in-memory changes such as /realsmoke disable survive until
 * the file is edited. A file that fails to parse keeps the current values and warns once per edit.
 * The published Enabled flag lets the server broadcast only real changes.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RealSmoke.Config;

public static class ConfigManager
{
    private const string FileName = "realsmoke.json";

    private static bool loaded;
    private static bool publishedEnabled;
    private static (DateTime WriteTime, long Length) fileStamp;

    public static void EnsureModConfigLoaded(ICoreAPI api)
    {
        // Both sides call this, and in single player they share the statics.
        if (loaded) return;
        loaded = true;
        RealSmokeConfig.Instance = Load<RealSmokeConfig>(api, FileName) ?? new RealSmokeConfig();
        api.StoreModConfig(RealSmokeConfig.Instance, FileName);
        fileStamp = FileStamp(api, FileName);
    }

    public static void PublishEnabled(ICoreAPI api) => publishedEnabled = RealSmokeConfig.Instance.Enabled;

    public static void PollModConfig(ICoreServerAPI api)
    {
        if (Reload<RealSmokeConfig>(api, FileName, ref fileStamp) is { } config) RealSmokeConfig.Instance = config;
    }

    /// <summary>True, once, after Enabled has changed from the value last published.</summary>
    public static bool PublishIfChanged(ICoreAPI? api)
    {
        if (RealSmokeConfig.Instance.Enabled == publishedEnabled) return false;
        publishedEnabled = RealSmokeConfig.Instance.Enabled;
        return true;
    }

    /// <summary>Instance is kept: the other side may still tick.</summary>
    public static void UnloadModConfig()
    {
        loaded = false;
        publishedEnabled = false;
        fileStamp = default;
    }

    /// <summary>The file's values, or null, with a warning, when it is missing or unreadable.</summary>
    internal static T? Load<T>(ICoreAPI api, string fileName) where T : class
    {
        try
        {
            T? config = api.LoadModConfig<T>(fileName);
            if (config == null) api.Logger.Warning("[RealSmoke] No {0}; writing the defaults", fileName);
            return config;
        }
        catch (Exception e)
        {
            api.Logger.Warning("[RealSmoke] Could not read {0}, using the defaults: {1}", fileName, e.Message);
            return null;
        }
    }

    /// <summary>
    /// The file's values when it changed on disk since <paramref name="stamp"/>, else null. The new
    /// stamp is remembered even when the read fails, so a broken file warns once, not every second.
    /// </summary>
    internal static T? Reload<T>(ICoreAPI api, string fileName, ref (DateTime WriteTime, long Length) stamp)
        where T : class
    {
        var current = FileStamp(api, fileName);
        if (current == stamp) return null;
        stamp = current;
        try
        {
            return api.LoadModConfig<T>(fileName);
        }
        catch (Exception e)
        {
            api.Logger.Warning("[RealSmoke] Could not read the edited {0}, keeping the current values: {1}", fileName, e.Message);
            return null;
        }
    }

    /// <summary>Last write time and length of a ModConfig file; default when it does not exist.</summary>
    internal static (DateTime WriteTime, long Length) FileStamp(ICoreAPI api, string fileName)
    {
        var file = new FileInfo(Path.Combine(api.GetOrCreateDataPath("ModConfig"), fileName));
        return file.Exists ? (file.LastWriteTimeUtc, file.Length) : default;
    }
}
