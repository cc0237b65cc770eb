/*
 * Keeps ModConfig/realsmoke-client.json and RealSmokeClientConfig.Instance in step. The file is
 * loaded and written back at client start so it exists, re-read by the one-second poll only when it
 * changed on disk, and written when a client command changes a preference; after each own write the
 * stamp is refreshed so the poll does not take the write for an edit.
 */
using Vintagestory.API.Client;

namespace RealSmoke.Config;

public static class ClientConfigManager
{
    private const string FileName = "realsmoke-client.json";

    private static (DateTime WriteTime, long Length) fileStamp;

    /// <summary>False when the file was missing or unreadable and the defaults are used.</summary>
    public static bool TryToLoadClientConfig(ICoreClientAPI api)
    {
        RealSmokeClientConfig? config = null;
        try
        {
            config = api.LoadModConfig<RealSmokeClientConfig>(FileName);
            if (config == null) api.Logger.Warning("[RealSmoke] No {0}; writing the defaults", FileName);
        }
        catch (Exception e)
        {
            api.Logger.Warning("[RealSmoke] Could not read {0}, using the defaults: {1}", FileName, e.Message);
        }
        RealSmokeClientConfig.Instance = config ?? new RealSmokeClientConfig();
        Store(api);
        return config != null;
    }

    public static void PollClientConfig(ICoreClientAPI api)
    {
        var stamp = ConfigManager.FileStamp(api, FileName);
        if (stamp == fileStamp) return;
        fileStamp = stamp;
        try
        {
            if (api.LoadModConfig<RealSmokeClientConfig>(FileName) is { } config) RealSmokeClientConfig.Instance = config;
        }
        catch (Exception e)
        {
            api.Logger.Warning("[RealSmoke] Could not read the edited {0}, keeping the current values: {1}", FileName, e.Message);
        }
    }

    public static void SetSquareSmokeParticles(ICoreClientAPI api, bool square)
    {
        RealSmokeClientConfig.Instance.SquareSmokeParticles = square;
        Store(api);
    }

    public static void UnloadModClientConfig() => fileStamp = default;

    private static void Store(ICoreClientAPI api)
    {
        api.StoreModConfig(RealSmokeClientConfig.Instance, FileName);
        fileStamp = ConfigManager.FileStamp(api, FileName);
    }
}
