/*
 * Identifies a parcel by a slot id plus a generation count. Equality and hashing use both values,
 * so two handles to the same slot with different generations are different keys. Invalid uses slot
 * uint.MaxValue with generation 0.
 */
using System;

namespace RealSmoke.Smoke.Simulation;

public readonly struct SmokeParcelHandle : IEquatable<SmokeParcelHandle>
{
    private const uint InvalidSlotId = uint.MaxValue;

    public static readonly SmokeParcelHandle Invalid = new SmokeParcelHandle(InvalidSlotId, 0);

    internal SmokeParcelHandle(uint slotId, uint generation)
    {
        SlotId = slotId;
        Generation = generation;
    }

    public uint SlotId { get; }
    public uint Generation { get; }

    public bool Equals(SmokeParcelHandle other)
    {
        return SlotId == other.SlotId && Generation == other.Generation;
    }

    public override bool Equals(object? obj)
    {
        return obj is SmokeParcelHandle handle && Equals(handle);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(SlotId, Generation);
    }
}
