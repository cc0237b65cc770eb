/*
 * Packs one parcel into a fixed 40-byte little-endian record and unpacks it again. Write and Read
 * step through the same field order with a shared offset, so every field must be added or moved in
 * both. Position is stored as fixed point at 1/256 block. Velocity, amount, temperature and
 * environment temperature are stored as halves, content shares as single bytes, and the two
 * heights as 16-bit offsets from the floor of Y. Energy is sent as a temperature and turned back
 * into energy on Read. NaN inputs become 0, and values outside the storable range are clamped
 * instead of wrapping.
 */
using System;
using System.Buffers.Binary;

namespace RealSmoke.Smoke.Simulation;

public static class SmokeParcelRecordCodec
{
    public const int RevisionFieldNumber = 1;
    public const int PartIndexFieldNumber = 4;
    public const int PartCountFieldNumber = 5;
    public const int EffectiveDistanceFieldNumber = 7;
    public const int PackedRecordsFieldNumber = 8;
    /// <summary>
    /// One fixed-point step is 1/256 block (about 0.0039), the same scale as PositionStepsPerBlock.
    /// </summary>
    public const double PositionResolution = 1.0 / (1 << 8);

    /// <summary>
    /// Adds up to 40 bytes: 4+4+12+12+3+4+1. Batch payloads must be a whole multiple of this
    /// length.
    /// </summary>
    public const int RecordLength =
        sizeof(uint) +              // Handle.SlotId
        sizeof(uint) +              // Handle.Generation
        sizeof(int) * 3 +           // Fixed-point position components.
        sizeof(ushort) * 6 +        // Half velocity and scalar components.
        sizeof(byte) * 3 +          // Carbon, moisture, unburnt content.
        sizeof(short) * 2 +         // Source and peak heights.
        sizeof(byte);               // Outside and semiporous flags.

    private const int PositionStepsPerBlock = 1 << 8;
    private const int PositionAxisCount = 3;
    private const int VelocityComponentCount = 3;
    private const int HeatHalfCount = 3;
    private const int HalfLength = sizeof(ushort);
    private const int ContentShareCount = 3;
    private const int PlumeHeightCount = 2;
    /// <summary>
    /// Source height is stored in eighths of a block, while the highest height reached is stored in
    /// whole blocks.
    /// </summary>
    private const float SourceHeightStepsPerBlock = 1 << 3;
    private const float UnknownEnvironmentTemperature = 0f;
    private const byte IsOutsideFlag = 1;
    private const byte IsSemiporousFlag = 1 << 1;

    /// <summary>
    /// A null payload counts as zero records. For example, 80 bytes passes as two records and 81
    /// bytes fails.
    /// </summary>
    public static bool IsWholeRecords(byte[]? packed) => packed == null || packed.Length % RecordLength == 0;

    public static void Write(
        Span<byte> record, SmokeParcelHandle handle, in SmokeParcelReplicationSource source)
    {
        // Fixed-point Y is computed first so the reference height comes from the rounded value.
        // Read rebuilds the same reference from the decoded Y, so both sides subtract and add the
        // same base.
        int fixedY = ToFixedPoint(source.PositionY);
        int reference = PlumeReferenceHeight(fixedY);
        // A parcel without captured environment heat cannot mimic equilibrium in
        // a non-zero neighbourhood: its Local assumption would make it cool.
        float environment = float.IsFinite(source.EnvironmentTemperature)
            ? source.EnvironmentTemperature : UnknownEnvironmentTemperature;
        // A non-finite source height falls back to the highest block height reached.
        float sourceHeight = float.IsFinite(source.SourceBlockHeight)
            ? source.SourceBlockHeight : source.HighestBlockHeightReached;
        int offset = 0;
        WriteUInt32(record, ref offset, handle.SlotId);
        WriteUInt32(record, ref offset, handle.Generation);
        WriteInt32(record, ref offset, ToFixedPoint(source.PositionX));
        WriteInt32(record, ref offset, fixedY);
        WriteInt32(record, ref offset, ToFixedPoint(source.PositionZ));
        WriteHalf(record, ref offset, source.VelocityX);
        WriteHalf(record, ref offset, source.VelocityY);
        WriteHalf(record, ref offset, source.VelocityZ);
        // The amount is clamped to the range 0 to MaximumAmount, and NaN becomes 0.
        WriteHalf(record, ref offset, Math.Clamp(ZeroIfNaN(source.Amount), 0, SmokeParcelLimits.MaximumAmount));
        // The temperature is derived from the unclamped amount and energy. Read rebuilds the
        // energy from this temperature and the clamped, half-precision amount.
        WriteHalf(record, ref offset, SmokeThermodynamics.Temperature(
            source.Amount, source.Energy, environment));
        WriteHalf(record, ref offset, environment);
        record[offset++] = ToShareByte(source.CarbonContent);
        record[offset++] = ToShareByte(source.MoistureContent);
        record[offset++] = ToShareByte(source.UnburntContent);
        // Worked example: with Y = 64.3, fixedY is 16461 and the reference is 64. A source height
        // of 62.5 is written as (62.5-64)*8 = -12, and Read gives back 64 + (-12)/8 = 62.5.
        WriteInt16(record, ref offset, (sourceHeight - reference) * SourceHeightStepsPerBlock);
        // Stored as whole blocks above the reference. For example, a highest height of 70 at
        // reference 64 is written as 6.
        WriteInt16(record, ref offset, source.HighestBlockHeightReached - reference);
        // Bit 0 marks outside and bit 1 marks semiporous. This is the last byte, so the offset is
        // not advanced.
        record[offset] = (byte)((source.IsOutside ? IsOutsideFlag : 0) |
                               (source.IsSemiporous ? IsSemiporousFlag : 0));
    }

    /// <summary>
    /// The caller must pass at least RecordLength bytes. The Read helpers slice from the current
    /// offset and throw on a short span.
    /// </summary>
    public static SmokeParcelReplica Read(ReadOnlySpan<byte> record)
    {
        int offset = 0;
        // C# evaluates arguments left to right, so SlotId is read before Generation, matching the
        // write order.
        var handle = new SmokeParcelHandle(ReadUInt32(record, ref offset), ReadUInt32(record, ref offset));
        int fixedX = ReadInt32(record, ref offset), fixedY = ReadInt32(record, ref offset), fixedZ = ReadInt32(record, ref offset);
        float velocityX = ReadHalf(record, ref offset), velocityY = ReadHalf(record, ref offset), velocityZ = ReadHalf(record, ref offset);
        float amount = ReadHalf(record, ref offset), temperature = ReadHalf(record, ref offset), environment = ReadHalf(record, ref offset);
        float carbon = FromShareByte(record[offset++]), moisture = FromShareByte(record[offset++]), unburnt = FromShareByte(record[offset++]);
        int reference = PlumeReferenceHeight(fixedY);
        float sourceHeight = reference + ReadInt16(record, ref offset) / SourceHeightStepsPerBlock;
        int highest = reference + ReadInt16(record, ref offset);
        byte flags = record[offset];

        return new SmokeParcelReplica(
            FromFixedPoint(fixedX), FromFixedPoint(fixedY), FromFixedPoint(fixedZ),
            velocityX, velocityY, velocityZ, amount,
            SmokeThermodynamics.Energy(temperature, amount),
            carbon, moisture, unburnt, (flags & IsOutsideFlag) != 0,
            environment, sourceHeight, highest, (flags & IsSemiporousFlag) != 0, handle);
    }

    private static double ZeroIfNaN(double value) => double.IsNaN(value) ? 0 : value;
    /// <summary>
    /// Rounds to the nearest 1/256 step using Math.Round's default half-to-even rule. For example,
    /// 10.3 gives 2637. NaN becomes 0 and out-of-range values saturate at the int limits.
    /// </summary>
    private static int ToFixedPoint(double coordinate) =>
        (int)Math.Clamp(Math.Round(ZeroIfNaN(coordinate) * PositionStepsPerBlock),
            int.MinValue, int.MaxValue);

    private static double FromFixedPoint(int fixedPoint) =>
        fixedPoint * PositionResolution;

    /// <summary>
    /// Uses floor, so a negative Y maps downward. For example, fixed -1 (about -0.004) gives a
    /// reference of -1, not 0.
    /// </summary>
    private static int PlumeReferenceHeight(int fixedPointY) =>
        (int)Math.Floor(FromFixedPoint(fixedPointY));

    /// <summary>
    /// Maps the range 0 to 1 onto 0 to 255. For example, 0.5 gives round(127.5) = 128. Values
    /// outside the range and NaN are clamped first.
    /// </summary>
    private static byte ToShareByte(float share) =>
        (byte)Math.Round(Math.Clamp(ZeroIfNaN(share), 0, 1) * 255);

    private static float FromShareByte(byte share) => share / 255f;

    private static void WriteUInt32(Span<byte> record, ref int offset, uint value)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(record.Slice(offset), value);
        offset += sizeof(uint);
    }

    private static void WriteInt32(Span<byte> record, ref int offset, int value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(record.Slice(offset), value);
        offset += sizeof(int);
    }

    private static void WriteInt16(Span<byte> record, ref int offset, double value)
    {
        // Rounds, then clamps to the short range before the cast, so large offsets saturate at
        // ±32767 instead of wrapping.
        short encoded = (short)Math.Clamp(
            Math.Round(ZeroIfNaN(value)), short.MinValue, short.MaxValue);
        BinaryPrimitives.WriteInt16LittleEndian(record.Slice(offset), encoded);
        offset += sizeof(short);
    }

    private static void WriteHalf(Span<byte> record, ref int offset, double value)
    {
        // Clamps to ±Half.MaxValue (65504) so large magnitudes stay finite instead of turning into
        // infinity. NaN becomes 0.
        double encoded = Math.Clamp(ZeroIfNaN(value), -(double)Half.MaxValue, (double)Half.MaxValue);
        BinaryPrimitives.WriteHalfLittleEndian(record.Slice(offset), (Half)encoded);
        offset += HalfLength;
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> record, ref int offset)
    {
        uint value = BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(offset));
        offset += sizeof(uint);
        return value;
    }

    private static int ReadInt32(ReadOnlySpan<byte> record, ref int offset)
    {
        int value = BinaryPrimitives.ReadInt32LittleEndian(record.Slice(offset));
        offset += sizeof(int);
        return value;
    }

    private static short ReadInt16(ReadOnlySpan<byte> record, ref int offset)
    {
        short value = BinaryPrimitives.ReadInt16LittleEndian(record.Slice(offset));
        offset += sizeof(short);
        return value;
    }

    private static float ReadHalf(ReadOnlySpan<byte> record, ref int offset)
    {
        float value = (float)BinaryPrimitives.ReadHalfLittleEndian(record.Slice(offset));
        offset += HalfLength;
        return value;
    }
}
