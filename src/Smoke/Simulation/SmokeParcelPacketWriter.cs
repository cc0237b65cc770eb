using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace RealSmoke.Smoke.Simulation
{
    // Owns the server's encoded-record store and the parcel-part packet
    // assembly. The encoding cache is deliberately outside any retracted
    // revision: it is keyed by the parcel handle's dense slot and survives
    // retraction, so a part that travels several times while a fast-moving
    // viewer crosses parcels is never re-encoded. Reuse is keyed by the
    // handle's whole identity (slot, generation, sphere, fraction), which
    // invalidates exactly when Bake or a re-seed changed the record's bytes.
    public sealed class SmokeParcelPacketWriter
    {
        /// <summary>
        /// Counts only the packed record bytes; the header and field prefix are extra. With the
        /// default and a record length of 40 bytes, a part holds 819 records.
        /// </summary>
        public const int DefaultPartRecordByteBudget = 32 * 1024;

        // Protobuf wire types and the part's one-byte tag encodings
        // (field numbers 1, 4, 5, 7 and 8).
        private const int VarintWireType = 0;
        private const int LengthDelimitedWireType = 2;
        private const int Fixed32WireType = 5;
        private const int VarintPayloadBits = 7;
        private const int VarintContinuationBit = 0x80;
        /// <summary>
        /// A tag byte is (field number &lt;&lt; 3) | wire type. Every field number here is below
        /// 16, so each tag fits in one byte, which the header length arithmetic assumes.
        /// </summary>
        private const byte RevisionTag = 1 << 3;                                  // varint field 1
        private const byte PartIndexTag = 4 << 3;                                 // varint field 4
        private const byte PartCountTag = 5 << 3;                                 // varint field 5
        private const byte EffectiveDistanceTag = 7 << 3 | Fixed32WireType;       // fixed32 field 7
        private const byte PackedRecordsTag = 8 << 3 | LengthDelimitedWireType;   // bytes field 8
        private const int HeaderTagCount = 4;                                     // tags 1, 4, 5, 7

        private readonly int partRecordByteBudget;

        private byte[] encodedRecords = Array.Empty<byte>();
        private SmokeParcelHandle[] encodedParcels = Array.Empty<SmokeParcelHandle>();
        private SmokeParcelReplicationSource[] encodedSources = Array.Empty<SmokeParcelReplicationSource>();
        private bool[] isSlotEncoded = Array.Empty<bool>();

        private readonly List<int> revisionRecordOffsets = new List<int>();
        private readonly List<byte[]> packetsByPartIndex = new List<byte[]>();

        public SmokeParcelPacketWriter(int partRecordByteBudget = DefaultPartRecordByteBudget)
        {
            if (partRecordByteBudget < 1)
                throw new ArgumentOutOfRangeException(nameof(partRecordByteBudget));

            this.partRecordByteBudget = partRecordByteBudget;
        }

        public long EncodedRecordCount { get; private set; }

        // The whole number of records that keeps every part at or under the
        // record budget, never below one record — even on the pathological
        // configuration where the budget is smaller than one record. The owner
        // divides its interest by this to get parcel parts, so a record's
        // encoding and its packing agree on one byte budget by construction.
        public int RecordsPerPart => Math.Max(1, partRecordByteBudget / SmokeParcelRecordCodec.RecordLength);

        // Encode a revision as its constant-size parts, replacing the
        // caller's packet list. Each part carries the same revision,
        // part count, and effective distance, so a receiver can detect
        // divergence without waiting for the whole set.
        public void Write(
            uint revision,
            float effectiveDistance,
            List<SmokeParcelHandle> parcels,
            List<SmokeParcelReplicationSource> sources,
            List<byte[]> packets)
        {
            // The count is computed before the list is cleared, so a count mismatch throws while
            // the caller's previous packets are still intact.
            int partCount = PartCount(parcels, sources);
            packets.Clear();
            for (int partIndex = 0; partIndex < partCount; partIndex++)
                packets.Add(WritePart(revision, effectiveDistance, parcels, sources, partIndex));
        }

        public int PartCount(
            List<SmokeParcelHandle> parcels,
            List<SmokeParcelReplicationSource> sources)
        {
            if (parcels.Count != sources.Count)
                throw new ArgumentException("Parcel handles and sources must have matching counts.");

            // An empty interest set still yields one part, so the client always receives a header
            // with the new revision and distance. For example, 1000 records at 819 per part give 2
            // parts.
            return Math.Max(1, (parcels.Count + RecordsPerPart - 1) / RecordsPerPart);
        }

        // One part ready to transmit. The array is shared with the writer's
        // packet store and overwritten by the next revision that assembles
        // this part, so the caller must serialize it before then.
        public byte[] WritePart(
            uint revision,
            float effectiveDistance,
            List<SmokeParcelHandle> parcels,
            List<SmokeParcelReplicationSource> sources,
            int partIndex)
        {
            int partCount = PartCount(parcels, sources);
            if (partIndex < 0 || partIndex >= partCount)
                throw new ArgumentOutOfRangeException(nameof(partIndex));

            // Only the last part can be short; every earlier part holds exactly RecordsPerPart
            // records.
            int first = partIndex * RecordsPerPart;
            int end = Math.Min(first + RecordsPerPart, parcels.Count);

            // The offsets are indices into the encoded store, rebuilt for each part, so a part
            // copies only its own records.
            revisionRecordOffsets.Clear();
            for (int index = first; index < end; index++)
                revisionRecordOffsets.Add(GetOrEncode(parcels[index], sources[index]));

            // The offsets list was rebuilt for this part alone, so the range always starts at 0.
            return AssemblePart(revision, effectiveDistance, partIndex, partCount, 0, revisionRecordOffsets.Count);
        }

        // Serves a record already in the encoded store if its entry still
        // describes the record's current bytes; otherwise encodes it once and
        // records the identity it will still hold for. The guarded read is
        // what keeps packet reuse safe: a parcel that was retracted and
        // refilled, or re-seeded, fails the equality check and is re-encoded
        // rather than served stale.
        private int GetOrEncode(SmokeParcelHandle parcel, in SmokeParcelReplicationSource source)
        {
            // The slot doubles as the record's index in the byte store, so store size grows with
            // the largest slot seen, not with the number of parcels.
            int slot = (int)parcel.SlotId;
            EnsureSlotCapacity(slot);

            int offset = slot * SmokeParcelRecordCodec.RecordLength;
            // Both the handle and the source must match. A same-slot handle with a new generation
            // or fraction, or a changed source, falls through and overwrites the bytes in place.
            if (isSlotEncoded[slot]
                && encodedParcels[slot].Equals(parcel)
                && encodedSources[slot].Equals(source))
            {
                return offset;
            }

            SmokeParcelRecordCodec.Write(
                encodedRecords.AsSpan(offset, SmokeParcelRecordCodec.RecordLength),
                parcel,
                source);

            isSlotEncoded[slot] = true;
            encodedParcels[slot] = parcel;
            encodedSources[slot] = source;
            // Counts actual encodes, not cache hits, so it measures how often reuse failed.
            EncodedRecordCount++;
            return offset;
        }

        private void EnsureSlotCapacity(int slot)
        {
            if (slot < isSlotEncoded.Length)
                return;

            // Growth at least doubles, so a run of ascending slots resizes only a logarithmic
            // number of times. All four arrays are resized together to keep them indexed by the
            // same slot.
            int newCapacity = Math.Max(slot + 1, isSlotEncoded.Length * 2);
            Array.Resize(ref isSlotEncoded, newCapacity);
            Array.Resize(ref encodedParcels, newCapacity);
            Array.Resize(ref encodedSources, newCapacity);
            Array.Resize(ref encodedRecords, newCapacity * SmokeParcelRecordCodec.RecordLength);
        }

        // Writes the four header tags, then one contiguous packed-records
        // field covering the part's records in revision order.
        private byte[] AssemblePart(
            uint revision, float effectiveDistance, int partIndex, int partCount, int startIndex, int endIndex)
        {
            int partRecordCount = endIndex - startIndex;
            // Four tag bytes, the four fixed32 bytes of the distance, and the three varints.
            int headerLength = HeaderTagCount + sizeof(float)
                + VarintLength(revision)
                + VarintLength((uint)partIndex)
                + VarintLength((uint)partCount);
            int recordsByteCount = partRecordCount * SmokeParcelRecordCodec.RecordLength;
            // An empty part omits field 8 entirely rather than writing a zero-length field. The
            // prefix is one tag byte plus the length varint.
            int recordFieldPrefixLength = recordsByteCount == 0 ? 0 : 1 + VarintLength((uint)recordsByteCount);

            // The exact length is known before writing, so the buffer is sized once and the cursor
            // ends exactly at its end.
            byte[] packet = PartBuffer(partIndex, headerLength + recordFieldPrefixLength + recordsByteCount);
            int cursor = WriteHeader(packet, revision, effectiveDistance, partIndex, partCount);

            if (recordsByteCount == 0)
                return packet;

            packet[cursor++] = PackedRecordsTag;
            cursor = WriteVarint(packet, cursor, (uint)recordsByteCount);

            byte[] store = encodedRecords;
            for (int index = startIndex; index < endIndex; index++)
            {
                Buffer.BlockCopy(
                    store, revisionRecordOffsets[index],
                    packet, cursor, SmokeParcelRecordCodec.RecordLength);
                cursor += SmokeParcelRecordCodec.RecordLength;
            }

            return packet;
        }

        private static int WriteHeader(
            byte[] packet, uint revision, float effectiveDistance, int partIndex, int partCount)
        {
            int cursor = 0;
            packet[cursor++] = RevisionTag;
            cursor = WriteVarint(packet, cursor, revision);
            packet[cursor++] = PartIndexTag;
            cursor = WriteVarint(packet, cursor, (uint)partIndex);
            packet[cursor++] = PartCountTag;
            cursor = WriteVarint(packet, cursor, (uint)partCount);

            packet[cursor++] = EffectiveDistanceTag;
            // Protobuf's fixed32 float is little-endian on the wire, independent of host order.
            BinaryPrimitives.WriteSingleLittleEndian(packet.AsSpan(cursor), effectiveDistance);
            return cursor + sizeof(float);
        }

        // One packet array per part index, grown as the interest set grows and
        // kept across revisions as long as the length still matches.
        private byte[] PartBuffer(int partIndex, int packetLength)
        {
            // Parts are assembled in index order from zero, so a new index is always exactly one
            // past the end. Skipping an index would make the indexer throw.
            if (partIndex == packetsByPartIndex.Count)
                packetsByPartIndex.Add(null!);

            byte[] packet = packetsByPartIndex[partIndex];
            // A buffer is reused only when the length matches exactly. Any change in varint width
            // or record count allocates a new array, so a previously returned array is never
            // resized under its holder.
            if (packet is null || packet.Length != packetLength)
            {
                packet = new byte[packetLength];
                packetsByPartIndex[partIndex] = packet;
            }

            return packet;
        }

        /// <summary>
        /// Seven payload bits per byte: values below 128 take 1 byte, 300 takes 2, and
        /// uint.MaxValue takes 5.
        /// </summary>
        private static int VarintLength(uint value)
        {
            int byteCount = 1;
            while ((value >>= VarintPayloadBits) != 0)
                byteCount++;
            return byteCount;
        }

        private static int WriteVarint(byte[] destination, int cursor, uint value)
        {
            while (value >= VarintContinuationBit)
            {
                // The low seven bits are written with the continuation bit set. The byte cast
                // drops the higher bits, which later bytes carry.
                destination[cursor++] = (byte)(value | VarintContinuationBit);
                value >>= VarintPayloadBits;
            }

            destination[cursor++] = (byte)value;
            return cursor;
        }
    }
}
