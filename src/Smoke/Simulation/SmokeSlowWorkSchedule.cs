/*
 * Decides whether an owner's slow work runs at a given physics step, keyed by parcel slot id or by
 * a block hash.
 */
namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Spreads slow per-owner work across fixed physics slices so a busy frame
/// cannot process every owner in the same instant.
/// </summary>
/// <remarks>
/// Work is due when its key and the physics step index agree modulo
/// <see cref="SliceCount"/>.
/// </remarks>
public static class SmokeSlowWorkSchedule
{
    public const int SliceCount = 5;

    public static bool IsDue(SmokeParcelHandle parcel, long physicsStepIndex) =>
        IsDue(parcel.SlotId, physicsStepIndex);

    public static bool IsDue(int blockX, int blockY, int blockZ, long physicsStepIndex) =>
        IsDue(BlockHash.Of(blockX, blockY, blockZ), physicsStepIndex);

    /// <summary>
    /// Owners whose keys share a remainder mod 5 run together; each owner is due at one step in
    /// every five consecutive non-negative step indices.
    /// </summary>
    public static bool IsDue(uint slotId, long physicsStepIndex) =>
        slotId % SliceCount == (ulong)physicsStepIndex % SliceCount;
}
