/*
 * Smoke parcel constants: at the maximum amount of 64, the volume per amount gives 0.512.
 */
namespace RealSmoke.Smoke;

public static class SmokeParcelLimits
{
    public const int   MaximumAmount = 64;
    public const float VolumePerAmount = 0.008f;
}
