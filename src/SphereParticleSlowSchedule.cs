/*
 * Spreads slow ticks across spawns: ordinal 7 starts at 1.
 */
namespace RealSmoke;

public static class SphereParticleSlowSchedule
{
    public const byte TickInterval = 3;

    public static byte InitialCounter(long spawnOrdinal) => (byte)(spawnOrdinal % TickInterval);
}
