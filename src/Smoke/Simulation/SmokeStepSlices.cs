/*
 * Picks which of five slices a parcel steps in from its slot id.
 */
namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Spreads physics steps across fixed 20 ms slices so a busy frame cannot
/// step every parcel in the same server update.
/// </summary>
/// <remarks>
/// Slices are grouped by <c>SlotId / SliceCount</c> rather than taken directly
/// from <c>SlotId</c>, so a parcel's step slice follows the second base-five digit
/// of its slot id while its slow-work slice follows the first.
/// </remarks>
public static class SmokeStepSlices
{
    /// <summary>
    /// Slot 38 gives 38 / 5 = 7 and 7 mod 5 = 2, so it steps in slice 2, while its slow work
    /// follows 38 mod 5 = 3.
    /// </summary>
    public const int SliceCount = 5;
    public const int SliceMilliseconds = 20;

    /// <summary>Whether the parcel with this slot id may step in this slice.</summary>
    public static bool IsDue(uint slotId, int slice) =>
        slotId / SliceCount % SliceCount == (ulong)slice;
}
