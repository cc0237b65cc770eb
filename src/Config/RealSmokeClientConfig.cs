/*
 * The client's own preferences, stored in ModConfig/realsmoke-client.json and kept by
 * ClientConfigManager. Instance is never null.
 */
namespace RealSmoke.Config;

public class RealSmokeClientConfig
{
    public static RealSmokeClientConfig Instance { get; set; } = new();

    /// <summary>Sphere spawn rate is thickness / 5.</summary>
    public float ClientSmokeThickness { get; set; } = 5f;
    /// <summary>Draws puffs as camera-facing squares instead of shaded spheres.</summary>
    public bool SquareSmokeParticles { get; set; }
}
