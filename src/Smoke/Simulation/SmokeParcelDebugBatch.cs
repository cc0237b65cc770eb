/*
 * Protobuf messages for parcel debug output. A batch carries an enabled flag and a list of
 * records. Each record gives one parcel's position and velocity as doubles, plus its amount.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace RealSmoke.Smoke.Simulation;

[ProtoContract]
public sealed class SmokeParcelDebugBatch
{
    [ProtoMember(1)] public bool Enabled { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so a newly built batch can be filled straight
    /// away.
    /// </summary>
    [ProtoMember(2)] public List<SmokeParcelDebugRecord> Records { get; set; } =
        new List<SmokeParcelDebugRecord>();
}

[ProtoContract]
public sealed class SmokeParcelDebugRecord
{
    [ProtoMember(1)] public double PositionX { get; set; }
    [ProtoMember(2)] public double PositionY { get; set; }
    [ProtoMember(3)] public double PositionZ { get; set; }
    [ProtoMember(4)] public double VelocityX { get; set; }
    [ProtoMember(5)] public double VelocityY { get; set; }
    [ProtoMember(6)] public double VelocityZ { get; set; }
    [ProtoMember(7)] public float Amount { get; set; }
}
