namespace RealSmoke;

/// <summary>
/// Staggers the slow per-puff work — reading the block it sits in and its light — so that puffs released together
/// do not all do it on the same tick.
/// </summary>
public static class SphereParticleSlowSchedule {
    /// <summary>A puff reads collision boxes and light once per this many ticks.</summary>
    public const byte TickInterval = 3;
    /// <summary>The starting phase of a puff's slow-tick counter, taken from its spawn ordinal.</summary>
    public static byte InitialCounter(long spawnOrdinal) => (byte)(spawnOrdinal % TickInterval);
}
