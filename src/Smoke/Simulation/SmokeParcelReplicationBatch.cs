using ProtoBuf;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Complete parcel state needed by the local Doom simulation and the parcel
/// spawner. A revision may be split across whole-record batches; the client
/// commits it only after every part has been decoded.
/// </summary>
[ProtoContract]
public sealed class SmokeParcelReplicationBatch
{
    /// <summary>
    /// Field numbers come from the codec constants so they stay in step with the wire format.
    /// </summary>
    [ProtoMember(SmokeParcelRecordCodec.RevisionFieldNumber)]
    public uint Revision { get; set; }
    [ProtoMember(SmokeParcelRecordCodec.PartIndexFieldNumber)]
    public int PartIndex { get; set; }
    [ProtoMember(SmokeParcelRecordCodec.PartCountFieldNumber)]
    public int PartCount { get; set; }
    [ProtoMember(SmokeParcelRecordCodec.EffectiveDistanceFieldNumber)]
    public float EffectiveDistance { get; set; }
    /// <summary>
    /// Packed fixed-length records; length must be a multiple of RecordLength or the batch is
    /// rejected.
    /// </summary>
    [ProtoMember(SmokeParcelRecordCodec.PackedRecordsFieldNumber)]
    public byte[]? PackedRecords { get; set; }
}
