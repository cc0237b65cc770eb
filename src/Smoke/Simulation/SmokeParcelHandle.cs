/*
 * Identifies one pooled parcel slot by slot id and generation. Two handles are equal only when
 * both values match, so a copy kept from an earlier generation of the same slot no longer equals
 * the current one.
 */
namespace RealSmoke.Smoke.Simulation;

using System;

/// <summary>
/// Names one pooled parcel record slot and generation without owning physics state.
/// </summary>
/// <remarks>
/// Allows update ownership, bucket membership, and batch dissolve to share one value while store release invalidates stale copies.
/// </remarks>
public readonly struct SmokeParcelHandle : IEquatable<SmokeParcelHandle>
{
    /// <summary>
    /// Uses the maximum slot id with generation 0.
    /// </summary>
    public static readonly SmokeParcelHandle Invalid = new(InvalidSlotId, 0);
    private const uint InvalidSlotId = uint.MaxValue;

    /// <summary>Gets the pooled slot identity named by this value.</summary>
    public uint SlotId { get; }

    /// <summary>Gets the generation named by this value.</summary>
    public uint Generation { get; }

    /// <summary>
    /// Internal, so only code in this assembly creates handles.
    /// </summary>
    internal SmokeParcelHandle(uint slotId, uint generation)
    {
        SlotId = slotId;
        Generation = generation;
    }

    public bool Equals(SmokeParcelHandle other)
    {
        return SlotId == other.SlotId && Generation == other.Generation;
    }

    public override bool Equals(object? obj)
    {
        return obj is SmokeParcelHandle other && Equals(other);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(SlotId, Generation);
    }
}
