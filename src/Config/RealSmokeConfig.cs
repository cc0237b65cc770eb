/*
 * The server-side settings, stored in ModConfig/realsmoke.json. ConfigManager loads the file into
 * Instance and re-reads it when it changes on disk; Instance is never null, so code may read it
 * before the file is loaded or after it is unloaded and gets the defaults.
 */
namespace RealSmoke.Config;

public class RealSmokeConfig
{
    public static RealSmokeConfig Instance { get; set; } = new();

    /// <summary>Master switch; false stops emission, pumps, asphyxiation and replication and drops every parcel.</summary>
    public bool Enabled { get; set; } = true;
    public bool Asphyxiation { get; set; } = true;
    /// <summary>Turns off sources whose base production is 2 or less.</summary>
    public bool DisableSmallEmitters { get; set; }
    /// <summary>Turns off held and worn smoke; items on the ground still smoke.</summary>
    public bool DisableEquippedEmitters { get; set; }
    /// <summary>Production becomes ceil(base × multiplier) for bases above 2.</summary>
    public float SmokeMultiplier { get; set; } = 1f;
    public int MaxChimneyHeight { get; set; } = 16;
    /// <summary>Replication radius in blocks.</summary>
    public int MaxSmokeDistanceToPlayer { get; set; } = 128;
    public int MaxSmokeParcels { get; set; } = 5000;
    /// <summary>Dissipation multiplier; 0 or less disables dissipation.</summary>
    public float DissipationRate { get; set; } = 1f;
    /// <summary>Replication budget of the whole server; 0 means uncapped.</summary>
    public float MaxBandwidthMegabitsPerSecond { get; set; }
}
