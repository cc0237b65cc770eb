/*
 * The matter a smoke particle's noise is read for. Each value is the channel of the shared noise
 * volume it samples, so there are exactly as many layers as the texture has channels.
 */
namespace RealSmoke;

public enum SmokeNoiseLayer
{
    Soot = 0,
    Tar = 1,
    Steam = 2
}
