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
        RealSmokeClientConfig? config = ConfigManager.Load<RealSmokeClientConfig>(api, FileName);
        RealSmokeClientConfig.Instance = config ?? new RealSmokeClientConfig();
        Store(api);
        return config != null;
    }

    public static void PollClientConfig(ICoreClientAPI api)
    {
        if (ConfigManager.Reload<RealSmokeClientConfig>(api, FileName, ref fileStamp) is { } config)
        {
            RealSmokeClientConfig.Instance = config;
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
